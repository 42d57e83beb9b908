/*
 * Checks that a key exchange through Peer gives both ends the same secret. Secure ends built on
 * that secret must open each other's sealed messages and refuse a tampered one.
 */
using System.Security.Cryptography;
using Xunit;

namespace VeldaFen.Tests
{
    public class SecureTests
    {
        /// <summary>
        /// Derives from Peer to reach its NewKeyPair and Shared helpers.
        /// </summary>
        class Keys : Peer
        {
            // 두 끝이 서로의 공개 키로 구한 비밀: 공개 키 둘과 각 끝의 비밀.
            public static byte[][] Exchange()
            {
                byte[] hp = NewKeyPair(out var h), vp = NewKeyPair(out var v);
                return new[] { hp, vp, Shared(h, vp), Shared(v, hp) };
            }
        }

        [Fact]
        public void KeyExchangeGivesBothEndsKeysThatOpenEachOthersMessages()
        {
            byte[][] k = Keys.Exchange();
            Assert.Equal(k[2], k[3]);
            // Both ends must use the same transcript. Here it is two random 16-byte parts followed
            // by both public keys.
            byte[] transcript = Bytes.Join(Secure.Random(16), Secure.Random(16), k[1], k[0]);
            var host = new Secure(k[2], transcript, true);
            var viewer = new Secure(k[3], transcript, false);
            byte[] m = { 4, 65, 66 };
            Assert.Equal(m, viewer.Open(host.Seal(m)));
            Assert.Equal(m, host.Open(viewer.Seal(m)));
            byte[] tampered = host.Seal(m);
            // One bit is flipped in the middle of the sealed bytes, and Open must throw a
            // CryptographicException.
            tampered[tampered.Length / 2] ^= 1;
            Assert.ThrowsAny<CryptographicException>(() => viewer.Open(tampered));
        }
    }
}
