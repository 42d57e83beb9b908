using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace VeldaFen.Tests
{
    public class HelpTests : IClassFixture<Relay>
    {
        readonly Relay relay;
        public HelpTests(Relay r) { relay = r; }

        [Fact]
        public void KnockReachesAnOnlineInstructorAndTellsWhenNobodyIsThere()
        {
            Hub teacher = Relay.Online("t", true, relay.Url);
            Hub learner = Relay.Online("l", false, relay.Url);
            try
            {
                string from = null, name = null;
                teacher.Knocked = (f, n) => { from = f; name = n; };
                bool? answer = null;
                // The relay passes the knock to the instructor with the sender's id and name, and
                // answers the learner with ok. The name that arrives here is the learner's machine
                // name.
                learner.Knock(teacher.Id, ok => answer = ok);
                Relay.Until(() => answer != null && from != null, 5000);
                Assert.True(answer.Value);
                Assert.Equal(learner.Id, from);
                Assert.Equal(Environment.MachineName, name);
                answer = null;
                // No Hub in this test holds this number, so the relay's lookup fails and ok comes
                // back false.
                learner.Knock("999999999", ok => answer = ok);
                Relay.Until(() => answer != null, 5000);
                Assert.False(answer.Value);
            }
            finally { teacher.Stop(); learner.Stop(); }
        }

        [Fact]
        public void UpdateCheckTellsOnlyOfAHigherVersion()
        {
            Relay.AsPc("u", false, relay.Url);
            // Check is non-public and static, so the test reaches it through reflection and calls
            // it directly.
            MethodInfo check = typeof(Updater).GetMethod("Check", BindingFlags.NonPublic | BindingFlags.Static);
            string file = Path.Combine(relay.Download, "version.json");
            File.WriteAllText(file, "{\"version\":\"1.3.5\"}");
            // Newer is cleared first, so 1.3.5 must leave it empty while 9.9.9 must set it.
            Updater.Newer = "";
            check.Invoke(null, null);
            Assert.Equal("", Updater.Newer);
            File.WriteAllText(file, "{\"version\":\"9.9.9\"}");
            check.Invoke(null, null);
            Assert.Equal("9.9.9", Updater.Newer);
        }

        [Fact]
        public void RecentsKeepTheNewestThirtyAndRenamesAcrossALoad()
        {
            Relay.AsPc("s", false, "");
            // The ids 100000000 to 100000030 are remembered in order. The newest comes first, and
            // the oldest, 100000000, falls off at thirty.
            for (int i = 0; i < 31; i++) Settings.Remember((100000000 + i).ToString(), "pc" + i, "");
            Assert.Equal(30, Settings.Recents.Count);
            Assert.Equal("100000030", Settings.Recents[0].Id);
            Assert.DoesNotContain(Settings.Recents, r => r.Id == "100000000");
            // 이미 있는 이름은 다시 기억해도 바뀌지 않는다.
            Settings.Remember("100000030", "other", null);
            Assert.Equal("pc30", Settings.Recents[0].Name);
            Settings.Recents[1].Name = "교실 3번";
            // Removing index 2, which is 100000028, leaves 29 entries. After Load, index 2 must be
            // 100000027 and the rename must still be there.
            Settings.Recents.RemoveAt(2);
            Settings.Save();
            Settings.Recents.Clear();
            Settings.Load();
            Assert.Equal(29, Settings.Recents.Count);
            Assert.Equal("교실 3번", Settings.Recents[1].Name);
            Assert.Equal("100000027", Settings.Recents[2].Id);
        }
    }
}
