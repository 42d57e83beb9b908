/*
 * Checks that the Encoder's frame size follows SetBitrate. The same random 320x240 picture, seeded
 * with 7 so each run matches, is encoded at a low and a high bitrate, and the size of the last
 * frame from each is compared.
 */
using System;
using System.Runtime.InteropServices;
using Xunit;

namespace VeldaFen.Tests
{
    public class EncoderTests
    {
        static int SizeAfterSettling(int bitrate)
        {
            int w = 320, h = 240, stride = w * 4;
            byte[] px = new byte[stride * h];
            new Random(7).NextBytes(px);
            IntPtr bits = Marshal.AllocHGlobal(px.Length);
            try
            {
                Marshal.Copy(px, 0, bits, px.Length);
                using (var e = new Encoder(w, h, 30, 8000000))
                {
                    e.SetBitrate(bitrate);
                    byte[] f = null;
                    bool key;
                    // Twenty encodes give the rate control time to settle. Only the last frame's
                    // size is returned, whether or not it is a key frame.
                    for (int i = 0; i < 20; i++) f = e.Encode(bits, stride, out key);
                    return f.Length;
                }
            }
            finally { Marshal.FreeHGlobal(bits); }
        }

        [Fact]
        public void FrameSizeFollowsTheBitrate()
        {
            int small = SizeAfterSettling(2000000), large = SizeAfterSettling(20000000);
            // The budget is 2000000 / 8 / 30 = 8333 bytes for one frame at 30 frames a second. The
            // larger bitrate must give more than twice the small size.
            Assert.True(small <= 2000000 / 8 / 30, "small " + small);
            Assert.True(large > small * 2, "large " + large + " small " + small);
        }
    }
}
