/*
 * Turns captured pixels into frames for the viewer. Each frame is a JPEG, so every frame is a key
 * frame; the JPEG quality moves after each frame so that frames stay near the size the bit rate
 * allows at the frame rate.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace VeldaFen
{
    internal sealed class Encoder : IDisposable
    {
        public readonly int W, H;
        public int Bitrate { get; private set; }
        private readonly int fps;
        private long quality = 60;
        private static readonly ImageCodecInfo jpeg = Array.Find(ImageCodecInfo.GetImageEncoders(), c => c.FormatID == ImageFormat.Jpeg.Guid);

        public Encoder(int w, int h, int fps, int bitrate) { W = w; H = h; this.fps = fps; Bitrate = bitrate; }

        public void SetBitrate(int bps) { Bitrate = bps; }

        // JPEG은 모든 장이 키 프레임이라 따로 할 일이 없다.
        public void ForceKeyFrame() { }

        public byte[] Encode(IntPtr bits, int stride, out bool key)
        {
            key = true;
            var ps = new EncoderParameters(1);
            ps.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
            byte[] data;
            using (var b = new Bitmap(W, H, stride, PixelFormat.Format32bppRgb, bits))
            using (var m = new MemoryStream())
            {
                b.Save(m, jpeg, ps);
                data = m.ToArray();
            }
            // 한 장에 쓸 수 있는 바이트보다 크면 화질을 낮추고, 많이 남으면 올린다.
            long target = Bitrate / 8 / fps;
            if (data.Length > target) quality = Math.Max(5, quality - 5);
            else if (data.Length < target * 3 / 4) quality = Math.Min(90, quality + 5);
            return data;
        }

        public void Dispose() { }
    }
}
