/*
 * Captures the pixels of one monitor through DXGI desktop duplication, calling Direct3D 11 and
 * DXGI COM methods directly through their vtables. The constructor finds the output whose top-left
 * corner matches the given bounds. On that adapter it builds a device, a duplication and a
 * CPU-readable staging texture, and caches the method pointers it needs. After that the caller
 * loops on Next, which copies a changed frame into the staging texture, then Lock to read the
 * pixels and Unlock to hand them back. All of these calls share one device context and one staging
 * texture.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace VeldaFen {

    // 그림을 가져오는 도구. DXGI는 화면이 바뀔 때만 받는다.
    internal interface IGrabber : IDisposable {
        /// <summary>
        /// W and H are the output size rounded down to an even number, but the staging texture and
        /// the rows returned by Lock keep the full size, so a reader taking W pixels per row must
        /// still step by stride.
        /// </summary>
        int W { get; }
        int H { get; }
        bool Next(int timeoutMs);               // 새 그림이 있으면 true. 없어도 끝나지 않는다
        bool Lock(out IntPtr bits, out int stride); // 압축할 때까지 손대지 않는다. 받은 그림이 없으면 false
        void Unlock();
    }

    /// <summary>
    /// Holds the raw COM pointers it created (dev, ctx, dup, staging) until Dispose; have turns
    /// true after the first frame is copied, and Lock refuses to map until then.
    /// </summary>
    internal sealed class DxgiGrabber : IGrabber {
        [DllImport("dxgi.dll", EntryPoint = "CreateDXGIFactory1")]
        static extern int CreateDXGIFactory1(ref Guid iid, out IntPtr factory);
        [DllImport("d3d11.dll", EntryPoint = "D3D11CreateDevice")]
        static extern int D3D11CreateDevice(IntPtr adapter, int driverType, IntPtr sw, uint flags,
                                            IntPtr levels, uint nLevels, uint sdk, out IntPtr dev, out int level, out IntPtr ctx);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int EnumFn(IntPtr self, uint i, out IntPtr o);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int OutDescFn(IntPtr self, out OutputDesc d);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int DuplicateFn(IntPtr self, IntPtr dev, out IntPtr dup);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int CreateTexFn(IntPtr self, ref TexDesc d, IntPtr init, out IntPtr tex);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int AcquireFn(IntPtr self, uint timeout, out FrameInfo fi, out IntPtr res);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int ReleaseFrameFn(IntPtr self);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate void CopyFn(IntPtr self, IntPtr dst, IntPtr src);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int MapFn(IntPtr self, IntPtr res, uint sub, int type, uint flags, out Mapped m);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate void UnmapFn(IntPtr self, IntPtr res, uint sub);

        [StructLayout(LayoutKind.Sequential)]
        struct RECT { public int L, T, R, B; }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct OutputDesc {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Name;
            public RECT Rect;
            public int Attached;
            public int Rotation;
            public IntPtr Monitor;
        }
        struct FrameInfo {
            public long LastPresent;
            public long LastMouse;
            public uint Frames;
            public int Coalesced;
            public int Masked;
            public int PX, PY, PVisible;
            public uint MetaSize, ShapeSize;
        }
        struct TexDesc {
            public uint Width, Height, Mips, ArraySize;
            public int Format;
            public uint SampleCount, SampleQuality;
            public int Usage;
            public uint Bind, CpuAccess, Misc;
        }
        struct Mapped { public IntPtr Data; public uint RowPitch, DepthPitch; }

        IntPtr dev, ctx, dup, staging;
        AcquireFn acquire; ReleaseFrameFn releaseFrame; CopyFn copy;
        MapFn map; UnmapFn unmap;
        int w, h;
        bool have;

        public int W { get { return w; } }
        public int H { get { return h; } }

        /// <summary>
        /// Reads a COM method from the object's vtable: the object's first pointer-sized word
        /// points to the table, and the entry sits slot * IntPtr.Size bytes in, so this works in
        /// 32- and 64-bit processes; a slot number that doesn't match the interface's method order
        /// calls the wrong method.
        /// </summary>
        static T Fn<T>(IntPtr obj, int slot) where T : class {
            IntPtr vt = Marshal.ReadIntPtr(obj);
            IntPtr f = Marshal.ReadIntPtr(vt, slot * IntPtr.Size);
            return (T)(object)Marshal.GetDelegateForFunctionPointer(f, typeof(T));
        }

        /// <summary>
        /// Walks every adapter and every output on it until one is attached and starts at bounds.X,
        /// bounds.Y; each output, adapter and the factory are released by their finally blocks,
        /// including on the early return, and on any failure Dispose frees what was already made
        /// before rethrowing.
        /// </summary>
        public DxgiGrabber(Rectangle bounds) {
            Guid IID_Factory = new Guid("770aae78-f26f-4dba-a829-253c83d1b387");
            Guid IID_Output1 = new Guid("00cddea8-939b-4b83-a340-a685226666cc");
            IntPtr factory;
            int hr = CreateDXGIFactory1(ref IID_Factory, out factory);
            if (hr < 0) throw new Exception("factory " + hr.ToString("X8"));
            try {
                var enumAdapters = Fn<EnumFn>(factory, 7);
                for (uint ai = 0; ; ai++) {
                    IntPtr adapter;
                    if (enumAdapters(factory, ai, out adapter) < 0) break;
                    try {
                        var enumOut = Fn<EnumFn>(adapter, 7);
                        for (uint oi = 0; ; oi++) {
                            IntPtr output;
                            if (enumOut(adapter, oi, out output) < 0) break;
                            try {
                                OutputDesc od;
                                Fn<OutDescFn>(output, 7)(output, out od);
                                if (od.Rect.L != bounds.X || od.Rect.T != bounds.Y || od.Attached == 0) continue;
                                if (od.Rotation > 1) throw new Exception("돌린 화면");
                                int level;
                                hr = D3D11CreateDevice(adapter, 0, IntPtr.Zero, 0, IntPtr.Zero, 0, 7, out dev, out level, out ctx);
                                if (hr < 0) throw new Exception("device " + hr.ToString("X8"));
                                IntPtr out1;
                                hr = Marshal.QueryInterface(output, ref IID_Output1, out out1);
                                if (hr < 0) throw new Exception("output1 " + hr.ToString("X8"));
                                try { hr = Fn<DuplicateFn>(out1, 22)(out1, dev, out dup); } finally { Marshal.Release(out1); }
                                if (hr < 0) throw new Exception("duplicate " + hr.ToString("X8"));
                                // Example: an output 1279 by 1024 pixels gives W 1278 and H 1024,
                                // since & ~1 clears the lowest bit.
                                w = (od.Rect.R - od.Rect.L) & ~1; h = (od.Rect.B - od.Rect.T) & ~1;
                                // Fields not set here, such as Bind and Misc, stay zero from the
                                // struct's default; the texture uses the full, unrounded size so
                                // one copy holds a whole frame.
                                TexDesc td = new TexDesc();
                                td.Width = (uint)(od.Rect.R - od.Rect.L);
                                td.Height = (uint)(od.Rect.B - od.Rect.T);
                                td.Mips = 1; td.ArraySize = 1;
                                td.Format = 87;        // DXGI_FORMAT_B8G8R8A8_UNORM
                                td.SampleCount = 1;
                                td.Usage = 3;          // STAGING
                                td.CpuAccess = 0x20000; // READ
                                hr = Fn<CreateTexFn>(dev, 5)(dev, ref td, IntPtr.Zero, out staging);
                                if (hr < 0) throw new Exception("texture " + hr.ToString("X8"));
                                acquire = Fn<AcquireFn>(dup, 8);
                                releaseFrame = Fn<ReleaseFrameFn>(dup, 14);
                                copy = Fn<CopyFn>(ctx, 47);
                                map = Fn<MapFn>(ctx, 14);
                                unmap = Fn<UnmapFn>(ctx, 15);
                                return;
                            } finally { Marshal.Release(output); }
                        }
                    } finally { Marshal.Release(adapter); }
                }
            } catch { Dispose(); throw; }
            finally { Marshal.Release(factory); }
            // Reached only when the loops ran out of adapters or outputs without a match, when
            // nothing has been created yet.
            throw new Exception("화면을 못 찾음");
        }

        public bool Next(int timeoutMs) {
            FrameInfo fi;
            IntPtr res;
            // A timeout returns false and the caller can simply call again; any other failure code
            // throws GrabLostException.
            int hr = acquire(dup, (uint)timeoutMs, out fi, out res);
            if (hr == unchecked((int)0x887A0027)) return false;      // DXGI_ERROR_WAIT_TIMEOUT
            if (hr < 0) throw new GrabLostException("acquire " + hr.ToString("X8"));
            // Every successful acquire is matched in finally by releasing res and the frame on
            // every return path, since the next acquire needs the previous frame released.
            try {
                // 그림을 옮기지 않고 커서만 움직인 경우. 받을 그림은 없다.
                if (fi.LastPresent == 0 && have) return false;
                // Because of the have check, the very first frame is copied even if only the
                // pointer moved, so Lock has an image from the start; if res yields no surface,
                // the frame is dropped and false returned.
                Guid IID_Surface = new Guid("6f15aaf2-d208-4e89-9ab4-489535d34f9c");
                IntPtr surf;
                if (Marshal.QueryInterface(res, ref IID_Surface, out surf) < 0) return false;
                copy(ctx, staging, surf);  // 한 틀 분량만 읽힌다
                Marshal.Release(surf);
                have = true;
                return true;
            } finally {
                Marshal.Release(res);
                releaseFrame(dup);
            }
        }

        public bool Lock(out IntPtr bits, out int stride) {
            bits = IntPtr.Zero; stride = 0;
            // Returns false with zero outputs until Next has copied a frame, or when mapping
            // fails; bits stays valid only until Unlock.
            if (!have) return false;
            Mapped m;
            if (map(ctx, staging, 0, 1, 0, out m) < 0) return false;  // D3D11_MAP_READ
            bits = m.Data; stride = (int)m.RowPitch;
            return true;
        }

        public void Unlock() { unmap(ctx, staging, 0); }

        static void Rel(ref IntPtr p) { if (p != IntPtr.Zero) { Marshal.Release(p); p = IntPtr.Zero; } }
        /// <summary>
        /// Releases in reverse order of creation; Rel zeroes each pointer, so a second Dispose, or
        /// one after a half-built constructor, releases nothing twice.
        /// </summary>
        public void Dispose() { Rel(ref staging); Rel(ref dup); Rel(ref ctx); Rel(ref dev); }
    }
}

namespace VeldaFen {

    // 화면을 더 가져올 수 없을 때. 찍는 쪽은 잡아서 다시 만든다.
    internal sealed class GrabLostException : Exception {
        public GrabLostException(string message) : base(message) { }
    }

    internal static class Grabbers {
        // DXGI를 먼저 쓰고, 안 되면 GDI로 찍는다.
        public static IGrabber Create(Rectangle monitor) {
            try { return new DxgiGrabber(monitor); }
            catch (Exception e) { Log.Write("DXGI 대신 GDI " + e.Message); }
            return new GdiGrabber(monitor);
        }
    }

    /// <summary>
    /// Copies the monitor through GDI on every Next and compares the pixels with the last copy, so
    /// Next is true only when the picture changed.
    /// </summary>
    internal sealed class GdiGrabber : IGrabber {
        readonly Rectangle bounds;
        readonly Bitmap shot;
        byte[] last;
        BitmapData locked;

        public GdiGrabber(Rectangle monitor) {
            bounds = monitor;
            shot = new Bitmap(monitor.Width, monitor.Height, PixelFormat.Format32bppRgb);
        }

        public int W { get { return bounds.Width & ~1; } }
        public int H { get { return bounds.Height & ~1; } }

        public bool Next(int timeoutMs) {
            try { using (Graphics g = Graphics.FromImage(shot)) g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size); }
            catch (Exception e) { throw new GrabLostException("gdi " + e.Message); }
            BitmapData d = shot.LockBits(new Rectangle(Point.Empty, shot.Size), ImageLockMode.ReadOnly, shot.PixelFormat);
            var now = new byte[d.Stride * d.Height];
            Marshal.Copy(d.Scan0, now, 0, now.Length);
            shot.UnlockBits(d);
            bool changed = last == null;
            for (int i = 0; !changed && i < now.Length; i++) changed = now[i] != last[i];
            last = now;
            return changed;
        }

        public bool Lock(out IntPtr bits, out int stride) {
            locked = shot.LockBits(new Rectangle(Point.Empty, shot.Size), ImageLockMode.ReadOnly, shot.PixelFormat);
            bits = locked.Scan0; stride = locked.Stride;
            return true;
        }

        public void Unlock() { shot.UnlockBits(locked); }

        public void Dispose() { shot.Dispose(); }
    }
}
