/*
 * Runs the learner-side end of a help connection: a plaintext key exchange and accept prompt, then
 * decrypted message dispatch, a screen capture and encode loop, input replay and cursor reporting.
 * OnMessage sends raw link messages to Handshake until the session is authorized, then opens them
 * with sec and passes them to Handle, which the direct UDP path also feeds. Handle and the capture
 * thread share state through volatile flags (wantMonitor, wantKey, wantInfo, quality, lost) and
 * through the sentSeq, ackSeq and rtt counters that drive flow control. Input turns pointer and
 * key messages into SendInput calls tagged with Mark, and CursorShape maps the system cursor to a
 * small index that both sides use. OnClosed undoes the session: it stops capture, releases keys
 * still held and closes partial file transfers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace VeldaFen
{
    internal sealed class HostSession : Peer
    {
        public readonly string From;
        /// <summary>
        /// dh is created by the first 0xA0 message, and its being non-null marks that step as done;
        /// shared and transcript are kept until the accept decision builds sec from them.
        /// </summary>
        private System.Security.Cryptography.ECDiffieHellmanCng dh;
        private byte[] transcript, shared;
        /// <summary>
        /// asked lets the accept step run only once; authed switches OnMessage from handshake
        /// parsing to decryption.
        /// </summary>
        private bool asked, authed;
        private volatile bool running;
        private Thread capThread;
        /// <summary>
        /// Monitor index asked for by the viewer; the capture loop rebuilds whenever it differs
        /// from the one in use, and resets it to 0 when it is out of range.
        /// </summary>
        private volatile int wantMonitor = 0;
        private volatile bool wantKey;
        private volatile bool wantInfo;
        /// <summary>
        /// sentSeq numbers outgoing frames and ackSeq is the last one the viewer acknowledged, so
        /// their difference is the count in flight; infoGen counts info messages, and infoFrom is
        /// the first frame number that belongs to the latest one.
        /// </summary>
        private int sentSeq, ackSeq, infoGen;
        private Rectangle monitor;
        private volatile bool lost;
        /// <summary>
        /// Keys the viewer holds down, packed with vk in the low 16 bits, scan from bit 16, and
        /// 0x02000000 for extended; guarded by its own lock because both Handle and OnClosed use
        /// it.
        /// </summary>
        private readonly HashSet<int> downKeys = new HashSet<int>();
        /// <summary>
        /// Raw bits and frames counted over the last report period of about a second, refreshed by
        /// the capture loop.
        /// </summary>
        public int Bitrate, Fps;

        public string Name = "";
        private volatile string quality = "auto";
        /// <summary>
        /// Smoothed round-trip estimate in milliseconds, seeded at 50 and updated from frame acks.
        /// </summary>
        private int rtt = 50;
        private int infoFrom = 1;
        private readonly FileReceiver recv = new FileReceiver(HostCenter.FileDir);

        public HostSession(WsLink l, string from) { link = l; From = from; }

        public void Start()
        {
            link.OnMessage = OnMessage;
            link.OnClosed = OnClosed;
            link.Start();
        }

        private void OnClosed()
        {
            running = false;
            var u = Udp; if (u != null) u.Dispose();
            // A caller that got past the accept step is remembered, so that IsTrusted lets its
            // next connection skip the prompt.
            if (authed) HostCenter.Trust(From);
            HostCenter.Remove(this);
            lock (downKeys)
            {
                // Sends a key-up for every key still held so none stays down on this PC, unpacking
                // the layout built in Handle: 0x024B0025 gives vk 0x25, scan 0x4B and extended.
                foreach (int packed in downKeys)
                    Input.Key(false, packed & 0xFFFF, (packed >> 16) & 0x1FF, (packed & 0x02000000) != 0);
                downKeys.Clear();
            }
            recv.CloseAll();
        }

        private void OnMessage(byte[] m, bool text)
        {
            try
            {
                // Text frames and empty messages are ignored; any exception from parsing, opening
                // or handling is logged and closes the session.
                if (text || m.Length == 0) return;
                if (!authed)
                {
                    Handshake(m);
                    return;
                }
                Handle(sec.Open(m));
            }
            catch (Exception x) { Log.Write("host msg " + x.Message); Close(); }
        }

        private void Handshake(byte[] m)
        {
            // 0xA0 is taken only while dh is null: a 16-byte client nonce, a 16-bit length at
            // offset 17, that many bytes of client public key, then the caller's name in UTF-8 to
            // the end.
            if (m[0] == 0xA0 && dh == null)
            {
                byte[] cn = Bytes.Sub(m, 1, 16);
                int cl = Bytes.U16(m, 17);
                byte[] cp = Bytes.Sub(m, 19, cl);
                Name = System.Text.Encoding.UTF8.GetString(m, 19 + cl, m.Length - 19 - cl);
                byte[] sn = Secure.Random(16);
                byte[] sp = NewKeyPair(out dh);
                shared = Shared(dh, cp);
                // The transcript joins both nonces and both keys in client-then-host order; the
                // reply mirrors the request (host nonce, 16-bit key length, host key) and goes out
                // unencrypted as 0xA1.
                transcript = Bytes.Join(cn, sn, cp, sp);
                byte[] reply = new byte[18 + sp.Length];
                Buffer.BlockCopy(sn, 0, reply, 0, 16);
                Bytes.U16(reply, 16, sp.Length);
                Buffer.BlockCopy(sp, 0, reply, 18, sp.Length);
                SendPlain(0xA1, reply);
                return;
            }
            // 0xA2 counts only after the key exchange and only once; any other message before
            // authorization is dropped.
            if (m[0] == 0xA2 && dh != null && !asked)
            {
                asked = true;
                // first runs at once for a trusted caller or later from the accept dialog, so it
                // rechecks Alive in case the link closed while it waited.
                Action<bool> first = ok =>
                {
                    if (!Alive) return;
                    if (!ok)
                    {
                        // The refusal goes out in plain with code 3, and the close waits 600 ms on
                        // a pool thread after it is queued.
                        SendPlain(0xA3, new byte[] { 3 });
                        ThreadPool.QueueUserWorkItem(delegate { Thread.Sleep(600); Close(); });
                        return;
                    }
                    // The accept reply is sent in plain before sec exists; only messages that
                    // arrive after this are decrypted.
                    SendPlain(0xA3, new byte[] { 0 });
                    sec = new Secure(shared, transcript, true);
                    authed = true;
                    HostCenter.Add(this);
                    Log.Write("연결됨 " + From + " " + Name);
                    running = true;
                    // Datagrams from the direct path go through the same Handle, but errors there
                    // are only logged instead of closing the session; the last callback asks for a
                    // key frame and writes off the frames still unacknowledged on the old path.
                    StartP2P(shared, transcript, true,
                        delegate(byte[] um) { try { Handle(um); } catch (Exception x) { Log.Write("host udp " + x.Message); } },
                        null,
                        delegate() { wantKey = true; ackSeq = sentSeq; });
                    capThread = new Thread(CaptureLoop);
                    capThread.IsBackground = true;
                    capThread.Name = "capture";
                    capThread.Start();
                };
                if (HostCenter.IsTrusted(From)) first(true); else App.AskAccept(this, first);
            }
        }

        private void Handle(byte[] p)
        {
            // The first byte selects the message kind; unknown kinds are ignored.
            switch (p[0])
            {
                case 16:
                    if (!HostCenter.AllowInput) return;
                    // Pointer message: kind at 1, button at 2, x and y as 0..65535 fractions of
                    // the current monitor, and a signed wheel delta at 7; it is dropped while
                    // input control is off.
                    Input.Mouse(monitor, p[1], p[2], Bytes.U16(p, 3), Bytes.U16(p, 5), (short)Bytes.U16(p, 7));
                    break;
                case 17:
                {
                    // [조작 막기] 중에는 누름을 버리지만, 이 PC에 눌려 있는 키를 떼는 것은 보낸다.
                    bool down = p[1] != 0;
                    int vk = Bytes.U16(p, 2), scan = Bytes.U16(p, 4);
                    bool ext = p[6] != 0;
                    int packed = vk | scan << 16 | (ext ? 0x02000000 : 0);
                    lock (downKeys)
                    {
                        if (!HostCenter.AllowInput && (down || !downKeys.Contains(packed))) return;
                        if (down) downKeys.Add(packed); else downKeys.Remove(packed);
                    }
                    Input.Key(down, vk, scan, ext);
                    break;
                }
                case 18:
                {
                    // An ack carries the last frame number received and echoes the send timestamp
                    // from that frame's header.
                    ackSeq = (int)Bytes.U32(p, 1);
                    int sample = Clock.Ms - (int)Bytes.U32(p, 5);
                    // Samples outside 0..59999 ms are discarded, and the rest are blended in by a
                    // quarter: rtt 50 with a 130 ms sample becomes (150 + 130) / 4 = 70.
                    if (sample >= 0 && sample < 60000) rtt = (rtt * 3 + sample) / 4;
                    break;
                }
                case 19:
                {
                    // Settings arrive as JSON: a monitor index of 0 or more goes to the capture
                    // loop, and a non-empty quality also asks for fresh info; the loop sees the
                    // changed value and rebuilds.
                    var r = Json.From(System.Text.Encoding.UTF8.GetString(p, 1, p.Length - 1));
                    int mon = Json.Int(r, "monitor", -1);
                    if (mon >= 0) wantMonitor = mon;
                    string q = Json.Str(r, "quality");
                    if (q != "") { quality = q; wantInfo = true; }
                    break;
                }
                case 24:
                    wantKey = true;
                    break;
                case 32:
                    OnP2P(p);
                    break;
                case 25:
                    // The payload is returned unchanged as kind 5.
                    Send(5, Bytes.Sub(p, 1));
                    break;
                case 4:
                    App.SetClipboard(System.Text.Encoding.UTF8.GetString(p, 1, p.Length - 1));
                    break;
                case 21:
                    recv.Begin(p);
                    break;
                case 22:
                    recv.Data(p);
                    break;
                case 23:
                {
                    // The transfer runs as begin, data chunks, then end; End returns the saved
                    // name or null, and on success the name goes back as kind 7, which the sender
                    // shows as a notice.
                    string saved = recv.End(p);
                    if (saved != null)
                    {
                        Send(7, saved);
                        App.Notify("파일을 받았어요", saved + " → 바탕 화면");
                    }
                    break;
                }
                case 7:
                    App.Notify("파일을 보냈어요", System.Text.Encoding.UTF8.GetString(p, 1, p.Length - 1) + " → 상대 바탕 화면");
                    break;
                case 26:
                    // Drawing points use the same monitor rectangle as the pointer, so the overlay
                    // lands on the screen being viewed.
                    App.Draw(monitor, p[1], Bytes.U16(p, 2), Bytes.U16(p, 4));
                    break;
                default: break;
            }
        }

        public void SendNotice()
        {
            var r = new Dictionary<string, object>();
            r["input"] = HostCenter.AllowInput ? 1 : 0;
            r["uac"] = lost ? 1 : 0;
            Send(8, Json.To(r));
        }

        private void SendInfo(Rectangle[] mons, int cur, int w, int h)
        {
            var list = new List<object>();
            foreach (Rectangle r in mons)
            {
                var one = new Dictionary<string, object>();
                one["w"] = r.Width;
                one["h"] = r.Height;
                list.Add(one);
            }
            var o = new Dictionary<string, object>();
            o["name"] = Environment.MachineName;
            o["monitors"] = list;
            o["cur"] = cur;
            o["w"] = w;
            o["h"] = h;
            o["ver"] = "1.3.5";
            o["quality"] = quality;
            o["gen"] = infoGen;
            o["from"] = infoFrom;
            Send(1, Json.To(o));
        }

        /// <summary>
        /// Runs on its own background thread until running clears or the link dies; each pass sends
        /// cursor and stats as needed, then grabs and encodes at most one frame. Any exception
        /// other than GrabLostException ends the loop and closes the session.
        /// </summary>
        private void CaptureLoop()
        {
            IGrabber g = null;
            Encoder enc = null;
            int curMon = -1;
            int fps = 30;
            int maxBps = 0, minBps = 400000;
            int grabbedAt = 0;
            int statAt = Clock.Ms, reportAt = 0, encodedAt = 0;
            int burst = 0;
            int lastShape = -1, lastCurX = -1, lastCurY = -1;
            int shotAt = Clock.Ms;
            bool lastVis = true;
            string usedQuality = null;
            int outBytes = 0, outFrames = 0;
            long encMs = 0;
            int encN = 0;
            // Paired with timeEndPeriod in finally, so it is undone on every way out of the loop.
            Clock.timeBeginPeriod(1);
            try
            {
                while (running && Alive)
                {
                    try
                    {
                        if (g == null || curMon != wantMonitor || usedQuality != quality)
                        {
                            if (g != null) g.Dispose();
                            if (enc != null) enc.Dispose();
                            g = null; enc = null;
                            Rectangle[] ms = HostCenter.Monitors();
                            if (wantMonitor >= ms.Length) wantMonitor = 0;
                            curMon = wantMonitor;
                            usedQuality = quality;
                            monitor = ms[curMon];
                            g = Grabbers.Create(monitor);
                            // k scales the bitrate ceiling by pixel count against 2073600, with
                            // 0.5 as the floor: a 3840x2160 monitor gives k = 4 and an auto
                            // ceiling of 32,000,000, a 1280x720 one uses 0.5 and gets 4,000,000;
                            // the encoder starts at half the ceiling but never under minBps.
                            double k = (double)g.W * g.H / 2073600.0;
                            fps = usedQuality == "fast" ? 60 : 30;
                            maxBps = (int)((usedQuality == "sharp" ? 20e6 : usedQuality == "fast" ? 12e6 : 8e6) * Math.Max(0.5, k));
                            enc = new Encoder(g.W, g.H, fps, Math.Max(minBps, maxBps / 2));
                            burst = 0;
                            // Pending key-frame and info requests are cleared because info is sent
                            // right here, and infoFrom marks the next frame number as the first
                            // under this description.
                            wantKey = false;
                            wantInfo = false;
                            infoGen++;
                            infoFrom = sentSeq + 1;
                            SendInfo(ms, curMon, enc.W, enc.H);
                            lost = false;
                            SendNotice();
                        }
                        // GDI로 찍는 중이면 5초마다 DXGI를 다시 쓸 수 있는지 본다.
                        if (g is GdiGrabber && Clock.Ms - shotAt > 5000)
                        {
                            shotAt = Clock.Ms;
                            try
                            {
                                // Building a DXGI grabber only to dispose it tests whether DXGI
                                // works; on success the GDI grabber is dropped and the next pass
                                // rebuilds through Grabbers.Create and sends fresh info, while a
                                // failed probe waits another 5 s.
                                new DxgiGrabber(monitor).Dispose();
                                g.Dispose();
                                g = null;
                                continue;
                            }
                            catch { }
                        }
                        if (wantInfo)
                        {
                            wantInfo = false;
                            SendInfo(HostCenter.Monitors(), curMon, enc.W, enc.H);
                        }

                        // 마우스 커서의 모양과 위치는 여기서 읽어 보낸다.
                        int shape; bool vis; Point cp;
                        CursorShape.Read(out shape, out vis, out cp);
                        // The position becomes a 0..65535 fraction across width - 1, so the far
                        // edge maps to 65535: on a 1920-wide monitor at X 0, 960 gives 960 * 65535
                        // / 1919 = 32784.
                        int curX = monitor.Width > 1 ? (cp.X - monitor.X) * 65535 / (monitor.Width - 1) : 0;
                        int curY = monitor.Height > 1 ? (cp.Y - monitor.Y) * 65535 / (monitor.Height - 1) : 0;
                        bool on = monitor.Contains(cp);
                        // A cursor off this monitor is sent as 65535,65535 and marked hidden.
                        if (!on) { curX = 65535; curY = 65535; }
                        // Kind 3 goes out only when the shape, visibility or position changed.
                        if (shape != lastShape || vis != lastVis || curX != lastCurX || curY != lastCurY)
                        {
                            lastShape = shape; lastVis = vis; lastCurX = curX; lastCurY = curY;
                            var b = new byte[7];
                            b[0] = (byte)shape;
                            b[1] = (byte)(vis && on ? 1 : 0);
                            Bytes.U16(b, 2, Math.Max(0, Math.Min(65535, curX)));
                            Bytes.U16(b, 4, Math.Max(0, Math.Min(65535, curY)));
                            Send(3, b);
                        }

                        int now = Clock.Ms;
                        int queued = sentSeq - ackSeq;
                        // Congested when five or more frames are unacknowledged, or when relaying
                        // with more than 600000 pending.
                        bool congested = queued >= 5 || (!Direct && Pending > 600000L);

                        if (now - statAt >= 500)
                        {
                            statAt = now;
                            int cur = enc.Bitrate;
                            // Every 500 ms the bitrate drops 30% under congestion or rtt over 300,
                            // or grows 15% plus 20000 when rtt is under 150 and at most two frames
                            // are in flight: 4,000,000 becomes 2,800,000 or 4,620,000, kept
                            // between minBps and maxBps.
                            if (congested || rtt > 300)
                                cur = Math.Max(minBps, (int)(cur * 0.7));
                            else if (rtt < 150 && queued <= 2)
                                cur = Math.Min(maxBps, (int)(cur * 1.15) + 20000);
                            enc.SetBitrate(cur);
                        }
                        if (now - reportAt >= 1000)
                        {
                            // Kind 6 carries rtt, bits per second and frames per second over the
                            // elapsed span, for example 250,000 bytes over 1000 ms gives
                            // 2,000,000; Bitrate and Fps keep the raw counts.
                            int span = Math.Max(1, now - reportAt);
                            reportAt = now;
                            var s = new byte[12];
                            Bytes.U32(s, 0, (uint)rtt);
                            Bytes.U32(s, 4, (uint)((long)outBytes * 8000 / span));
                            Bytes.U32(s, 8, (uint)(outFrames * 1000 / span));
                            Bitrate = outBytes * 8;
                            Fps = outFrames;
                            outBytes = 0;
                            outFrames = 0;
                            Send(6, s);
                        }

                        if (congested)
                        {
                            // While congested no frame is grabbed, and the short sleep returns to
                            // the top so acks and stats are checked again.
                            Thread.Sleep(4);
                            continue;
                        }
                        // Frames are paced from when the last grab started, 33 ms apart at 30 fps,
                        // and each sleep is capped at 8 ms so the cursor and flags are checked
                        // again within that time.
                        int wait = 1000 / fps - (now - grabbedAt);
                        if (wait > 1) { Thread.Sleep(Math.Min(wait, 8)); continue; }

                        int t0 = Clock.Ms;
                        // Next reports whether the screen changed. A change arms five follow-up
                        // frames and a key-frame request always encodes; otherwise a follow-up is
                        // spent once 70 ms have passed since the last encode, and with none left
                        // the pass ends without encoding.
                        bool moved = g.Next(16);
                        if (moved) burst = 5;
                        else if (wantKey)
                        { }
                        else if (burst > 0 && Clock.Ms - encodedAt >= 70) burst--;
                        else continue;
                        IntPtr scan; int stride;
                        // The frame buffer is valid only between Lock and Unlock, so encoding
                        // happens inside and Unlock sits in finally.
                        if (!g.Lock(out scan, out stride)) continue;
                        byte[] data;
                        bool key;
                        try
                        {
                            if (wantKey)
                            {
                                wantKey = false;
                                enc.ForceKeyFrame();
                            }
                            data = enc.Encode(scan, stride, out key);
                        }
                        finally { g.Unlock(); }
                        // grabbedAt takes the grab start time, so encode time counts toward the
                        // frame interval.
                        grabbedAt = t0;
                        encodedAt = Clock.Ms;
                        encMs += encodedAt - t0;
                        encN++;
                        // When the encoder returns nothing, no frame number is used up.
                        if (data == null) continue;
                        // Kind 2 header: the frame number (pre-incremented, so the first is 1),
                        // the key flag, and the send timestamp that acks echo back, followed by
                        // the encoded bytes.
                        var m = new byte[9 + data.Length];
                        Bytes.U32(m, 0, (uint)++sentSeq);
                        m[4] = key ? (byte)1 : (byte)0;
                        Bytes.U32(m, 5, (uint)Clock.Ms);
                        Buffer.BlockCopy(data, 0, m, 9, data.Length);
                        Send(2, m);
                        outBytes += m.Length;
                        outFrames++;
                    }
                    catch (GrabLostException)
                    {
                        // A lost capture drops the grabber, reports lost once and retries after
                        // 300 ms; the rebuild that follows clears lost and reports again.
                        if (g != null) g.Dispose();
                        g = null;
                        if (!lost) { lost = true; SendNotice(); }
                        Thread.Sleep(300);
                    }
                }
            }
            catch (Exception x) { Log.Write("capture " + x); }
            finally
            {
                Clock.timeEndPeriod(1);
                Log.Write("보낸 화면 " + encN + "장, 한 장 찍고 압축하는 데 평균 " + (encN > 0 ? (encMs / (double)encN).ToString("0.0") : "-") + "ms, " + (g == null ? "" : g.GetType().Name));
                if (g != null) g.Dispose();
                if (enc != null) enc.Dispose();
                Close();
            }
        }
    }

    // 마우스 좌표는 모니터 안의 0~65535 비율로 받아 가상 화면 전체의 절대 좌표로 바꾼다.
    internal static class Input
    {
        // 이 프로그램이 넣은 입력에 붙이는 표시다.
        public static readonly IntPtr Mark = new IntPtr(0x524F414C);

        /// <summary>
        /// Kind 1 presses and 2 releases button 0 (left), 1 (right), 2 (middle), 3 (X1, mouseData
        /// 1) or any other (X2); kind 3 is the vertical wheel, 4 the horizontal one, and any other
        /// kind only moves. Every event carries a move, so the pointer is placed first; the result
        /// is true only when SendInput inserted the event.
        /// </summary>
        public static bool Mouse(Rectangle mon, int kind, int button, int x, int y, int delta)
        {
            // These are used as the virtual screen's origin and size, the frame that VIRTUAL with
            // ABS coordinates refers to.
            int L = GetSystemMetrics(76), T = GetSystemMetrics(77);
            int W = GetSystemMetrics(78), H = GetSystemMetrics(79);
            // 오른쪽/아래 끝 점도 모니터 안에 들어오도록 (크기 - 1)로 나눈다.
            double px = mon.X + x * (mon.Width - 1) / 65535.0;
            double py = mon.Y + y * (mon.Height - 1) / 65535.0;
            var a = new INPUT { type = 0 };
            // Absolute units run 0..65536 across the virtual screen, and adding 0.5 aims at the
            // pixel centre: with one 1920x1080 monitor at 0,0, x 65535 gives px 1919 and dx =
            // 1919.5 * 65536 / 1920 = 65518.
            a.mi.dx = (int)(((Math.Round(px) - L + 0.5) * 65536.0) / Math.Max(1, W));
            a.mi.dy = (int)(((Math.Round(py) - T + 0.5) * 65536.0) / Math.Max(1, H));
            a.mi.extra = Mark;
            uint flags = MOVE | ABS | VIRTUAL;
            if (kind == 1 || kind == 2)
            {
                bool down = kind == 1;
                if (button == 0) flags |= down ? DOWN : UP;
                else if (button == 1) flags |= down ? RDOWN : RUP;
                else if (button == 2) flags |= down ? MDOWN : MUP;
                else { flags |= down ? XDOWN : XUP; a.mi.mouseData = (uint)(button == 3 ? 1 : 2); }
            }
            else if (kind == 3) { flags |= WHEEL; a.mi.mouseData = (uint)delta; }
            else if (kind == 4) { flags |= HWHEEL; a.mi.mouseData = (uint)delta; }
            a.mi.dwFlags = flags;
            return SendInput(1, new[] { a }, 40) == 1;
        }

        public static bool Key(bool down, int vk, int scan, bool ext)
        {
            var a = new INPUT { type = 1 };
            uint flags = down ? 0u : KEYUP;
            // A non-zero scan code is sent as a scan code with wVk left 0, and only otherwise the
            // virtual key; the extended flag applies either way.
            if (scan != 0) { a.ki.wScan = (ushort)scan; flags |= SCAN; if (ext) flags |= EXTKEY; }
            else { a.ki.wVk = (ushort)vk; if (ext) flags |= EXTKEY; }
            a.ki.dwFlags = flags;
            // Mark lets KeyHook recognise these injected keys and let them through.
            a.ki.extra = Mark;
            return SendInput(1, new[] { a }, 40) == 1;
        }

        const uint DOWN = 0x002, UP = 0x004, RDOWN = 0x008, RUP = 0x010, MDOWN = 0x020, MUP = 0x040,
            XDOWN = 0x080, XUP = 0x100, WHEEL = 0x800, HWHEEL = 0x1000, MOVE = 0x1,
            VIRTUAL = 0x4000, ABS = 0x8000;
        const uint KEYUP = 0x0002, EXTKEY = 0x0001, SCAN = 0x0008;

        /// <summary>
        /// The explicit layout overlays the mouse and keyboard parts at offset 8, and its declared
        /// 40-byte size is the size passed to SendInput.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 40)]
        private struct INPUT
        {
            [FieldOffset(0)] public int type;
            [FieldOffset(8)] public MOUSEINPUT mi;
            [FieldOffset(8)] public KEYBDINPUT ki;
        }

        private struct MOUSEINPUT
        {
            public int dx, dy;
            public uint mouseData, dwFlags, time;
            public IntPtr extra;
        }

        private struct KEYBDINPUT
        {
            public ushort wVk, wScan;
            public uint dwFlags, time;
            public IntPtr extra;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint SendInput(uint n, INPUT[] inputs, int size);

        [DllImport("user32.dll")]
        private static extern int GetSystemMetrics(int i);
    }

    /// <summary>
    /// A shape index is a position in ids, and ToCursor must keep the same order: index 1 is IBEAM
    /// and maps back to Cursors.IBeam.
    /// </summary>
    internal static class CursorShape
    {
        private static readonly int[] ids = {
            32512, // ARROW
            32513, // IBEAM
            32514, // WAIT
            32515, // CROSS
            32642, // SIZENWSE
            32643, // SIZENESW
            32644, // SIZEWE
            32645, // SIZENS
            32646, // SIZEALL
            32648, // NO
            32649, // HAND
            32650, // APPSTARTING
        };

        private static IntPtr[] handles;

        public static void Read(out int shape, out bool visible, out Point pos)
        {
            // System cursor handles are loaded once and then compared by handle.
            if (handles == null)
            {
                var h = new IntPtr[ids.Length];
                for (int i = 0; i < ids.Length; i++) h[i] = LoadCursor(IntPtr.Zero, (IntPtr)ids[i]);
                handles = h;
            }
            var ci = new CURSORINFO();
            ci.cbSize = Marshal.SizeOf(typeof(CURSORINFO));
            shape = 0;
            visible = true;
            pos = Point.Empty;
            // If the call fails, the defaults stand: arrow, visible, position 0,0.
            if (!GetCursorInfo(ref ci)) return;
            // Bit 1 of flags marks the cursor as showing; a cursor not in the list is reported as
            // index 0.
            visible = (ci.flags & 1) != 0;
            pos = new Point(ci.x, ci.y);
            for (int i = 0; i < handles.Length; i++)
                if (handles[i] == ci.hCursor) { shape = i; return; }
        }

        public static Cursor ToCursor(int shape)
        {
            switch (shape)
            {
                case 1: return Cursors.IBeam;
                case 2: return Cursors.WaitCursor;
                case 3: return Cursors.Cross;
                case 4: return Cursors.SizeNWSE;
                case 5: return Cursors.SizeNESW;
                case 6: return Cursors.SizeWE;
                case 7: return Cursors.SizeNS;
                case 8: return Cursors.SizeAll;
                case 9: return Cursors.No;
                case 10: return Cursors.Hand;
                case 11: return Cursors.AppStarting;
                default: return Cursors.Arrow;
            }
        }

        private struct CURSORINFO
        {
            public int cbSize;
            public int flags;
            public IntPtr hCursor;
            public int x, y;
        }

        [DllImport("user32.dll")] private static extern bool GetCursorInfo(ref CURSORINFO ci);
        [DllImport("user32.dll")] private static extern IntPtr LoadCursor(IntPtr inst, IntPtr name);
    }
}
