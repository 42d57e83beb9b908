using System.Collections.Generic;
using System.Text.RegularExpressions;
using Xunit;

namespace VeldaFen.Tests
{
    public class OnlineTests : IClassFixture<Relay>
    {
        readonly Relay relay;
        public OnlineTests(Relay r) { relay = r; }

        [Fact]
        public void ComesOnlineWithNumberAndRole()
        {
            Hub teacher = Relay.Online("t", true, relay.Url);
            string secret = Settings.Secret;
            Hub learner = Relay.Online("l", false, relay.Url);
            try
            {
                // The relay computes the id as 100000000 plus the secret's hash mod 900000000. It
                // is always nine digits and never starts with 0.
                Assert.Matches(new Regex("^[1-9][0-9]{8}$"), teacher.Id);
                // Only the teacher was set up with Relay.Code, the code the relay was started
                // with.
                Assert.True(teacher.Instructor);
                Assert.False(learner.Instructor);
                Assert.NotEqual(teacher.Id, learner.Id);
                // 같은 비밀이면 다시 연결해도 같은 번호다.
                Settings.Secret = secret;
                string id = teacher.Id;
                teacher.Restart();
                // The test waits first for the teacher to drop offline. Otherwise the second wait
                // could pass on the old connection.
                Relay.Until(() => !teacher.Online, 5000);
                Relay.Until(() => teacher.Online, 10000);
                Assert.Equal(id, teacher.Id);
            }
            finally { teacher.Stop(); learner.Stop(); }
        }

        [Fact]
        public void CallErrorsComeBackAsCodes()
        {
            Hub learner = Relay.Online("l", false, relay.Url);
            Hub teacher = Relay.Online("t", true, relay.Url);
            try
            {
                var got = new List<string>();
                // Each call fails for its own reason: the caller is a learner, the caller is
                // calling itself, or the target is offline. The replies can come back in any
                // order, so the test only checks that each code is present.
                learner.Call(teacher.Id, (sid, err) => { lock (got) got.Add(err); });
                teacher.Call(teacher.Id, (sid, err) => { lock (got) got.Add(err); });
                teacher.Call("999999999", (sid, err) => { lock (got) got.Add(err); });
                Relay.Until(() => { lock (got) return got.Count == 3; }, 5000);
                Assert.Contains("student", got);
                Assert.Contains("self", got);
                Assert.Contains("offline", got);
                // ErrorText turns the "student" code into the text shown to the user.
                Assert.Contains("강사만", Hub.ErrorText("student"));
            }
            finally { teacher.Stop(); learner.Stop(); }
        }
    }

    public class JsonTests
    {
        [Fact]
        public void ReadsAndWritesTheShapesTheMessagesUse()
        {
            // The input mixes a number, a float, a bool, an escaped string, a list holding null,
            // and an empty object.
            var d = Json.From("{\"t\":\"id\",\"n\":12,\"f\":1.5,\"ok\":true,\"s\":\"a\\\"b\\u00e9\\n\",\"l\":[1,\"x\",null],\"o\":{}}");
            // Read through Str, numbers and booleans give their JSON text.
            Assert.Equal("12", Json.Str(d, "n"));
            Assert.Equal(12, Json.Int(d, "n", -1));
            Assert.Equal(-1, Json.Int(d, "missing", -1));
            Assert.Equal("true", Json.Str(d, "ok"));
            Assert.Equal("", Json.Str(d, "missing"));
            Assert.Equal("a\"b\u00e9\n", Json.Str(d, "s"));
            Assert.Equal(3, ((List<object>)d["l"]).Count);
            var back = Json.From(Json.To(d));
            Assert.Equal(Json.Str(d, "s"), Json.Str(back, "s"));
            // After writing and reading back, 1.5 still reads as "1.5".
            Assert.Equal("1.5", Json.Str(back, "f"));
            // Only a top-level object is accepted, so an array throws FormatException.
            Assert.Throws<System.FormatException>(() => Json.From("[1,2]"));
        }
    }
}
