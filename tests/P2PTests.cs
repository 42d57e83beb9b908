/*
 * Runs three P2P ends over loopback. The host and the viewer share a key, and once both are Ready
 * a 100,000-byte message must arrive whole. A stranger with a different key probes the host but
 * must never become Ready or get a message.
 */
using System.Collections.Generic;
using Xunit;

namespace VeldaFen.Tests
{
    public class P2PTests
    {
        static List<string> Loopback(List<string> cands) { return cands.FindAll(c => c.StartsWith("127.0.0.1:")); }

        [Fact]
        public void TwoEndsBecomeReadyAndPassALargeMessageWhole()
        {
            byte[] shared = Secure.Random(32), transcript = Secure.Random(64);
            using (var host = new P2P(shared, transcript, true))
            using (var viewer = new P2P(shared, transcript, false))
            using (var stranger = new P2P(Secure.Random(32), transcript, false))
            {
                byte[] got = null;
                int strangerGot = 0;
                host.OnMessage = m => got = m;
                viewer.OnMessage = m => got = m;
                stranger.OnMessage = m => strangerGot++;
                List<string> h = null, v = null, s = null;
                host.Start(c => h = c); viewer.Start(c => v = c); stranger.Start(c => s = c);
                Relay.Until(() => h != null && v != null && s != null, 5000);
                host.SetRemote(Loopback(v));
                viewer.SetRemote(Loopback(h));
                // The stranger learns the host's candidates, but the host is never given the
                // stranger's.
                stranger.SetRemote(Loopback(h));
                Relay.Until(() => host.Ready && viewer.Ready, 5000);
                var big = Secure.Random(100000);
                big[0] = 2;
                host.SendVideo(big);
                Relay.Until(() => got != null, 5000);
                // The message is larger than one datagram, so it must arrive reassembled, byte for
                // byte.
                Assert.Equal(big, got);
                // 다른 세션의 키로 봉한 탐색은 답을 받지 못한다.
                Assert.False(stranger.Ready);
                Assert.Equal(0, strangerGot);
            }
        }
    }
}
