/*
 * The instructor's window onto the learner's screen. ViewerForm asks the hub for a session and, on
 * go, a background thread opens the data link through a ViewerPeer, which runs the viewer's half of
 * the key exchange and then opens every sealed message and hands it to Take. Take runs on the
 * link's thread or the direct path's thread, one at a time under gate; it decodes frames into
 * Picture (guarded by picGate for painting) and posts everything visible to the UI thread. The
 * mouse over the picture, keys caught by KeyHook, the pen, the monitor and quality choices,
 * dropped files and the clipboard go the other way.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace VeldaFen {

    // 강사 쪽 연결 - 키를 나누고, 허락을 받은 뒤부터는 봉한 메시지만 주고받는다.
    internal sealed class ViewerPeer : Peer {
        /// <summary>
        /// dh holds this side's private key until the 0xA1 reply arrives. nonce and key are this
        /// side's parts, shared is the derived secret, and transcript is what both sides seal with.
        /// </summary>
        readonly ViewerForm form;
        ECDiffieHellmanCng dh;
        byte[] nonce, key, shared, transcript;

        public ViewerPeer(WsLink l, ViewerForm f) { link = l; form = f; }

        /// <summary>
        /// The handlers are attached before link.Start, so no message from the receive thread can
        /// arrive without a handler.
        /// </summary>
        public void Start() {
            link.OnMessage = OnMessage;
            link.OnClosed = form.LinkClosed;
            link.Start();
            // 0xA0: 16바이트 난수, 16비트 키 길이, 키, 이 PC의 이름(UTF-8).
            nonce = Secure.Random(16);
            key = NewKeyPair(out dh);
            byte[] len = new byte[2];
            Bytes.U16(len, 0, key.Length);
            // Payload layout: nonce at bytes 0–15, key length at 16–17, key from 18, then the
            // name. The 0xA1 reply is read with the same layout shifted by one type byte.
            SendPlain(0xA0, Bytes.Join(nonce, len, key, Encoding.UTF8.GetBytes(Environment.MachineName)));
        }

        /// <summary>
        /// Text frames and empty frames are dropped. Once sec exists, every message is opened and
        /// passed to Take. Before that, only 0xA1 and then 0xA3 are acted on. The shared checks
        /// ignore a repeated 0xA1 and an 0xA3 that arrives before any 0xA1.
        /// </summary>
        void OnMessage(byte[] m, bool text) {
            try {
                if (text || m.Length == 0) return;
                if (sec != null) { form.Take(sec.Open(m)); return; }
                if (m[0] == 0xA1 && shared == null) {
                    // 상대 난수, 16비트 키 길이, 상대 키. 기록은 보낸 쪽(강사)부터 상대 쪽 순서다.
                    byte[] hn = Bytes.Sub(m, 1, 16), hk = Bytes.Sub(m, 19, Bytes.U16(m, 17));
                    shared = Shared(dh, hk);
                    transcript = Bytes.Join(nonce, hn, key, hk);
                    SendPlain(0xA2, new byte[0]);
                } else if (m[0] == 0xA3 && shared != null) {
                    // Only a second byte of zero counts as acceptance; any other value, or a
                    // missing byte, is a refusal. Refused runs before Close, so refused is already
                    // set when LinkClosed decides whether to replace the text.
                    if (m.Length < 2 || m[1] != 0) { form.Refused(); Close(); return; }
                    // sec is set before Accepted, so every message from here on goes through the
                    // sealed branch at the top.
                    sec = new Secure(shared, transcript, false);
                    form.Accepted();
                    // Direct-path messages also go to Take, but an exception there is only logged.
                    // A throw from Take on the relay path reaches the outer catch and closes the
                    // session.
                    StartP2P(shared, transcript, false,
                        delegate(byte[] um) { try { form.Take(um); } catch (Exception x) { Log.Write("viewer udp " + x.Message); } },
                        delegate() { Send(24, new byte[0]); },
                        form.PathChanged);
                }
            } catch (Exception x) { Log.Write("viewer msg " + x.Message); Close(); }
        }
    }

    /// <summary>
    /// Created per instructor session. The constructor builds the toolbar and picture, wires input,
    /// and asks the hub for a session; callbacks from the peer then drive Accepted, Take and
    /// LinkClosed.
    /// </summary>
    internal sealed class ViewerForm : Form {
        // 그림판 - 깜빡이지 않게 두 겹으로 그리고, 키는 모두 자기가 받는다.
        sealed class Pic : Control {
            public Action<int> HWheel;
            public Pic() {
                // Selectable lets the picture take focus, so key and focus events, and therefore
                // active, follow it.
                SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                         ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
            }
            /// <summary>
            /// Returning true for every key keeps arrows, Tab and Enter from being consumed as
            /// dialog navigation.
            /// </summary>
            protected override bool IsInputKey(Keys k) { return true; }
            protected override void WndProc(ref Message m) {
                // The high word of WParam is the signed tilt amount; the short cast keeps its
                // sign. For example, a high word of 0xFF88 becomes -120.
                if (m.Msg == 0x020E && HWheel != null) HWheel((short)((long)m.WParam >> 16));   // WM_MOUSEHWHEEL
                base.WndProc(ref m);
            }
        }

        /// <summary>
        /// The index order matches the three quality combo items, which maps a selection to the
        /// string stored in Settings.Quality.
        /// </summary>
        static readonly string[] qualities = { "auto", "sharp", "fast" };

        // 시험에서 들여다보는 것들
        internal volatile ViewerPeer Session;
        internal volatile bool Connected;
        internal string Learner = "";
        /// <summary>
        /// Replaced only by Frame under picGate; the bitmap it replaces is disposed there.
        /// </summary>
        internal Bitmap Picture;

        readonly Hub hub;
        readonly string id, pw;
        readonly Pic pic = new Pic();
        readonly Panel bar = new Panel();
        readonly ComboBox mon = new ComboBox(), quality = new ComboBox();
        readonly CheckBox pen = new CheckBox();
        readonly Label status = new Label(), note = new Label();
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        readonly FileReceiver recv = new FileReceiver(HostCenter.FileDir);
        readonly KeyHook hook;
        /// <summary>
        /// gate makes Take handle one message at a time across the relay and direct threads.
        /// picGate keeps painting and frame swapping apart.
        /// </summary>
        readonly object gate = new object(), picGate = new object();
        /// <summary>
        /// had: the learner accepted at some point (for History); refused keeps the refusal text
        /// from being replaced when the link then closes; active follows Activated/Deactivate and
        /// the picture's focus.
        /// </summary>
        volatile bool had, refused, closed, active, filling;
        /// <summary>
        /// Drawn as a centred overlay; null or empty hides it.
        /// </summary>
        volatile string say = "연결하는 중…";
        DateTime start, end;
        /// <summary>
        /// Picture size, description generation and first frame number from message 1; the
        /// learner's pointer from message 3; the figures from 5 and 6 (pingRtt -1 until an echo).
        /// </summary>
        volatile int picW, picH;
        /// <summary>
        /// gen starts at -1 so the first description, even with gen 0, is accepted. from starts at
        /// 1, so frame numbers below 1 are dropped. ticks counts connected timer ticks.
        /// </summary>
        int gen = -1, from = 1, ticks;
        /// <summary>
        /// curX and curY are in the 0–65535 range across the picture. curShape selects a shape for
        /// CursorShape.ToCursor.
        /// </summary>
        volatile int curShape, curX, curY, rtt, pingRtt = -1;
        volatile bool curVis, blocked, lost, infoSeen;
        uint bps, fps;
        /// <summary>
        /// The joined monitor names; the combo is rebuilt only when this string changes.
        /// </summary>
        string monKey = "";
        /// <summary>
        /// The last sent mapped move position; -1 guarantees the first move is sent.
        /// </summary>
        int lastX = -1, lastY = -1;
        /// <summary>
        /// Horizontal wheel events carry no position here, so the last mouse position is reused for
        /// them.
        /// </summary>
        Point lastPos;

        public ViewerForm(Hub hub, string id, string pw) {
            this.hub = hub; this.id = id; this.pw = pw;
            Text = Settings.FormatId(id) + " - telravia 원격 도우미"; Icon = App.Icon;
            BackColor = Color.White; StartPosition = FormStartPosition.CenterScreen; ClientSize = new Size(1100, 720);

            // ---- 위 막대: 모니터, 화질, 그리기, 지우기, 알림, 상태 ----
            bar.SetBounds(0, 0, ClientSize.Width, 48); bar.Dock = DockStyle.Top; bar.BackColor = Color.White;
            bar.Paint += (s, e) => { using (var p = new Pen(Ui.Line)) e.Graphics.DrawLine(p, 0, bar.Height - 1, bar.Width, bar.Height - 1); };
            mon.DropDownStyle = quality.DropDownStyle = ComboBoxStyle.DropDownList;
            mon.Font = quality.Font = Ui.F(14);
            mon.SetBounds(12, 10, 200, 28); quality.SetBounds(220, 10, 110, 28);
            quality.Items.AddRange(new object[] { "자동", "선명하게", "빠르게" });
            // An unknown stored value gives IndexOf -1, and Math.Max turns that into 0, the first
            // entry. The handler is attached only afterwards, so this assignment neither saves nor
            // sends.
            quality.SelectedIndex = Math.Max(0, Array.IndexOf(qualities, Settings.Quality));
            // The filling check stops Info's programmatic selection from being sent back to the
            // learner. Focus returns to the picture so keys keep flowing.
            mon.SelectedIndexChanged += delegate { if (!filling) SendChoice(mon.SelectedIndex, Settings.Quality); pic.Focus(); };
            quality.SelectedIndexChanged += delegate {
                Settings.Quality = qualities[quality.SelectedIndex]; Settings.Save();
                SendChoice(mon.SelectedIndex, Settings.Quality); pic.Focus();
            };
            pen.Appearance = Appearance.Button; pen.FlatStyle = FlatStyle.Flat; pen.FlatAppearance.BorderColor = Ui.Line;
            pen.FlatAppearance.CheckedBackColor = Color.FromArgb(232, 241, 254);
            pen.Text = "그리기"; pen.TextAlign = ContentAlignment.MiddleCenter; pen.Font = Ui.F(14); pen.SetBounds(342, 8, 80, 32);
            pen.CheckedChanged += delegate { pic.Cursor = pen.Checked ? Cursors.Cross : Cursors.Default; pic.Focus(); };
            Btn clear = new Btn("그림 지우기", BtnKind.Plain); clear.Font = Ui.F(14); clear.SetBounds(428, 8, 100, 32);
            // Type 26 with a first byte of 2 and zero coordinates, next to the 0 and 1 that Mouse
            // sends while drawing.
            clear.Click += delegate { Send(26, new byte[] { 2, 0, 0, 0, 0 }); pic.Focus(); };
            note.Font = status.Font = Ui.F(13); note.ForeColor = status.ForeColor = Ui.Sub;
            note.AutoEllipsis = true; note.TextAlign = status.TextAlign = ContentAlignment.MiddleLeft;
            note.SetBounds(540, 10, 220, 28); note.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
            status.TextAlign = ContentAlignment.MiddleRight;
            // The status label is placed from the right edge: 1100 − 332 = 768 with width 320, so
            // it ends 12 pixels from the edge and stays there through the right anchor.
            status.SetBounds(ClientSize.Width - 332, 10, 320, 28); status.Anchor = AnchorStyles.Right | AnchorStyles.Top;
            bar.Controls.AddRange(new Control[] { mon, quality, pen, clear, note, status });

            // ---- 그림 ----
            pic.Dock = DockStyle.Fill; pic.BackColor = Color.FromArgb(32, 36, 42);
            pic.Paint += PaintPic;
            // Focusing on press makes active true, so keys go to the learner after any click on
            // the picture.
            pic.MouseDown += delegate(object s, MouseEventArgs e) { pic.Focus(); Mouse(1, e, 0); };
            pic.MouseMove += delegate(object s, MouseEventArgs e) { Mouse(0, e, 0); };
            pic.MouseUp += delegate(object s, MouseEventArgs e) { Mouse(2, e, 0); };
            pic.MouseWheel += delegate(object s, MouseEventArgs e) { Mouse(3, e, e.Delta); };
            pic.HWheel = delegate(int d) { Mouse(4, new MouseEventArgs(MouseButtons.None, 0, lastPos.X, lastPos.Y, d), d); };
            Controls.Add(pic); Controls.Add(bar);   // 채우는 것을 먼저 넣어야 막대 아래에 깔린다

            // ---- 파일 끌어다 놓기 ----
            foreach (Control c in new Control[] { this, pic }) {
                c.AllowDrop = true;
                // Only file drops show the copy effect; other data keeps the default, which means
                // no drop.
                c.DragEnter += delegate(object s, DragEventArgs e) { if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy; };
                c.DragDrop += delegate(object s, DragEventArgs e) { var paths = e.Data.GetData(DataFormats.FileDrop) as string[]; if (paths != null) SendFiles(paths); };
            }

            // ---- 키 - 이 창이 앞에 있고 연결돼 있을 때만 붙잡아 보낸다 ----
            // 창 관리자가 없으면 Activated가 오지 않으므로 그림판의 포커스도 함께 따른다.
            Activated += delegate { active = true; };
            Deactivate += delegate { active = false; };
            pic.GotFocus += delegate { active = true; };
            pic.LostFocus += delegate { active = false; };
            hook = new KeyHook();
            // Checked on every key, so keys are captured only while this window or picture is
            // active and a session is accepted.
            hook.Active = () => active && Connected;
            hook.OnKey = delegate(bool down, int vk, int scan, bool ext) {
                var b = new byte[6];
                // Layout: byte 0 is down (1) or up (0), bytes 1–2 the virtual key, bytes 3–4 the
                // scan code, and byte 5 the extended flag.
                b[0] = (byte)(down ? 1 : 0); Bytes.U16(b, 1, vk); Bytes.U16(b, 3, scan); b[5] = (byte)(ext ? 1 : 0);
                Send(17, b);
            };

            // ---- 1초마다 상태를 고치고, 3초마다 왕복 시간을 잰다 ----
            timer.Interval = 1000;
            timer.Tick += delegate {
                // Short-circuiting means ticks counts only connected ticks. A stamp goes out on
                // the 1st, 4th and 7th connected tick, and so on. Clock.Ms is truncated to 32 bits
                // here and compared the same way when the echo returns as type 5.
                if (Connected && ticks++ % 3 == 0) { var t = new byte[4]; Bytes.U32(t, 0, (uint)Clock.Ms); Send(25, t); }
                UpdateStatus();
            };
            timer.Start();

            App.Viewers.Add(this);
            // 답이 곧바로 이 스레드에서 올 수도 있으니, 넘겨 줄 핸들을 먼저 만든다.
            CreateHandle();
            hub.Call(id, OnCall);
        }

        void Post(MethodInvoker a) {
            // Calls made before the handle exists or after disposal are dropped. Any exception
            // from a dispose that races the check is swallowed.
            try { if (!IsDisposed && IsHandleCreated) BeginInvoke(a); } catch { }
        }

        void Say(string s) { say = s; Post(pic.Invalidate); }

        void Note(string s) { Post(delegate { note.Text = s; }); }

        /// <summary>
        /// Nothing is sent before Accepted or after the link or window closes.
        /// </summary>
        void Send(byte type, byte[] body) { ViewerPeer s = Session; if (s != null && Connected) s.Send(type, body); }

        public void SendClip(string text) { Send(4, Encoding.UTF8.GetBytes(text)); }

        internal void SendFiles(string[] paths) {
            ViewerPeer s = Session;
            if (s != null && Connected) FileSend.Start(s, paths, Note);
        }

        void SendChoice(int monitor, string q) {
            var o = new Dictionary<string, object>();
            // No selection (-1) is sent as monitor 0.
            o["monitor"] = Math.Max(0, monitor); o["quality"] = q;
            Send(19, Encoding.UTF8.GetBytes(Json.To(o)));
        }

        void OnCall(string sid, string err) {
            if (sid == null) { Say(Hub.ErrorText(err)); return; }
            // OpenData and the handshake start run on their own background thread, not on the
            // thread that delivered the hub's answer.
            new Thread(delegate() {
                try {
                    var s = new ViewerPeer(hub.OpenData(sid, "v"), this);
                    // Session is set before closed is checked. If the window closed meanwhile,
                    // either OnFormClosed saw this session and closed it, or the check below does.
                    Session = s;
                    if (closed) { s.Close(); return; }
                    Say("상대가 허용하기를 기다리는 중…");
                    s.Start();
                } catch (Exception x) {
                    Log.Write("보기 연결 " + x.Message);
                    Say("연결하지 못했어요. 잠시 뒤 다시 시도해 주세요.");
                }
            }) { IsBackground = true, Name = "viewer open" }.Start();
        }

        // ---------------- 연결 쪽에서 부르는 것 ----------------
        internal void Accepted() {
            // Setting Connected enables Send, the key hook and the ping. had makes OnFormClosed
            // write a history entry.
            start = DateTime.Now; had = true; Connected = true;
            Say(null);
            Post(UpdateStatus);
        }

        internal void Refused() { refused = true; Say("상대가 연결을 거절했어요."); }

        internal void PathChanged() { Post(UpdateStatus); }

        /// <summary>
        /// Connected is cleared first so input and timer sends stop. Partly received files are
        /// closed. A refusal message set earlier is kept.
        /// </summary>
        internal void LinkClosed() {
            Connected = false; end = DateTime.Now;
            ViewerPeer s = Session;
            if (s != null) s.Close();
            recv.CloseAll();
            if (!refused) Say("연결이 끊어졌어요.");
            Post(UpdateStatus);
        }

        /// <summary>
        /// p[0] selects the kind of message; unknown kinds are ignored. Anything that touches
        /// controls is posted to the UI thread.
        /// </summary>
        internal void Take(byte[] p) {
            lock (gate) {
                switch (p[0]) {
                    case 1: Info(Json.From(Encoding.UTF8.GetString(p, 1, p.Length - 1))); break;
                    case 2: Frame(p); break;
                    case 3:
                        // 모양, 보임, 그림의 0~65535 위치
                        curShape = p[1]; curVis = p[2] != 0; curX = Bytes.U16(p, 3); curY = Bytes.U16(p, 5);
                        Post(pic.Invalidate);
                        break;
                    case 4: App.SetClipboard(Encoding.UTF8.GetString(p, 1, p.Length - 1)); break;
                    // This is the echo of the stamp sent by the timer. Sent at 10000 ms and echoed
                    // at 10042 ms gives 42.
                    case 5: pingRtt = Clock.Ms - (int)Bytes.U32(p, 1); Post(UpdateStatus); break;
                    // Three 32-bit values at offsets 1, 5 and 9, as reported by the learner.
                    case 6: rtt = (int)Bytes.U32(p, 1); bps = Bytes.U32(p, 5); fps = Bytes.U32(p, 9); Post(UpdateStatus); break;
                    case 7: Note(Encoding.UTF8.GetString(p, 1, p.Length - 1) + " → 상대 바탕 화면"); break;
                    case 8: {
                        var r = Json.From(Encoding.UTF8.GetString(p, 1, p.Length - 1));
                        // A missing input key defaults to 1, meaning not blocked; a missing uac
                        // key defaults to 0, meaning not lost.
                        blocked = Json.Int(r, "input", 1) == 0; lost = Json.Int(r, "uac", 0) == 1;
                        Post(pic.Invalidate);
                        break;
                    }
                    case 21: recv.Begin(p); break;
                    case 22: recv.Data(p); break;
                    case 23: {
                        // Returns null unless a file was completed and saved, and only a saved
                        // file produces a reply and notices.
                        string saved = recv.End(p);
                        if (saved != null) {
                            Session.Send(7, saved);
                            Note("받은 파일: " + saved + " → 바탕 화면");
                            App.Notify("파일을 받았어요", saved + " → 바탕 화면");
                        }
                        break;
                    }
                    case 32: Session.OnP2P(p); break;
                }
            }
        }

        // 화면 설명 - 크기, 모니터 목록, 이 설명부터 쓰는 첫 장 번호.
        void Info(Dictionary<string, object> d) {
            int g = Json.Int(d, "gen", 0);
            // An equal gen is still accepted, so a repeat of the current description only
            // reapplies it. With gen at 3, a late gen 2 is dropped.
            if (g < gen) return;   // 직접 통로와 중계로 두 번 오거나 늦게 온 옛 설명
            // Frames numbered below from belong to an older description and are not shown.
            gen = g; from = Json.Int(d, "from", 1);
            picW = Json.Int(d, "w", 0); picH = Json.Int(d, "h", 0);
            int cur = Json.Int(d, "cur", 0);
            var names = new List<string>();
            object ms;
            if (d.TryGetValue("monitors", out ms) && ms is List<object>)
                foreach (object o in (List<object>)ms) {
                    var m = o as Dictionary<string, object>;
                    // Monitors {w 1920, h 1080} and {w 1280, h 1024} give "모니터 1 (1920×1080)" and
                    // "모니터 2 (1280×1024)". A non-object entry gets a name with no size.
                    names.Add("모니터 " + (names.Count + 1) + (m != null ? " (" + Json.Int(m, "w", 0) + "×" + Json.Int(m, "h", 0) + ")" : ""));
                }
            // The learner's name, window title, remembered entry and quality correction are
            // handled only for the first description.
            if (!infoSeen) {
                infoSeen = true;
                Learner = Json.Str(d, "name");
                string nm = Learner;
                Post(delegate {
                    Text = (nm != "" ? nm + " (" + Settings.FormatId(id) + ")" : Settings.FormatId(id)) + " - telravia 원격 도우미";
                    Settings.Remember(id, nm, pw);
                    App.RefreshMain();
                });
                // 상대는 늘 자동으로 시작하니, 내 화질이 다르면 알려 준다.
                if (Json.Str(d, "quality") != Settings.Quality) SendChoice(cur, Settings.Quality);
            }
            Post(delegate {
                filling = true;
                string k = string.Join("|", names.ToArray());
                // Clearing the items also drops the selection, so this happens only when the
                // monitor list really changes.
                if (k != monKey) { monKey = k; mon.Items.Clear(); mon.Items.AddRange(names.ToArray()); }
                // If cur is out of range, the previous selection stays.
                if (cur < mon.Items.Count) mon.SelectedIndex = cur;
                filling = false;
                pic.Invalidate();
            });
        }

        // 화면 한 장: 번호, 키 프레임 표시, 보낸 시각, 그리고 JPEG.
        void Frame(byte[] p) {
            // Byte 5, the key-frame mark, is not read. The JPEG starts at byte 10.
            int seq = (int)Bytes.U32(p, 1);
            uint sentAt = Bytes.U32(p, 6);
            Bitmap b = null;
            if (seq >= from) {
                try {
                    using (var s = new MemoryStream(p, 10, p.Length - 10))
                    using (Image img = Image.FromStream(s)) b = new Bitmap(img);
                } catch (Exception) { }
            }
            // 받았다는 답은 버리는 장에도 보낸다 - 상대가 이걸로 보내는 속도를 맞춘다.
            var a = new byte[8];
            Bytes.U32(a, 0, (uint)seq); Bytes.U32(a, 4, sentAt);
            // The acknowledgement holds the frame number and the sender's own timestamp, sent back
            // unchanged.
            Session.Send(18, a);
            if (seq < from) return;
            // A frame in the current generation that did not decode sends type 24, the same
            // message the direct path's second callback sends.
            if (b == null) { Session.Send(24, new byte[0]); return; }
            Bitmap old;
            // The old bitmap is disposed outside the lock. Painting takes picGate too, so it can
            // no longer be drawing the old one.
            lock (picGate) { old = Picture; Picture = b; }
            if (old != null) old.Dispose();
            Post(pic.Invalidate);
        }

        // ---------------- 그리기 ----------------
        Rectangle Fit() {
            // The described size is used when known; otherwise the current picture's size is used.
            // A 1920×1080 picture in a 1100×672 area gives k = 0.5729, size 1100×618, at (0, 27).
            int w = picW, h = picH;
            if (w <= 0 || h <= 0) {
                lock (picGate) { if (Picture == null) return Rectangle.Empty; w = Picture.Width; h = Picture.Height; }
            }
            Size c = pic.ClientSize;
            double k = Math.Min((double)c.Width / w, (double)c.Height / h);
            int rw = (int)(w * k), rh = (int)(h * k);
            return new Rectangle((c.Width - rw) / 2, (c.Height - rh) / 2, rw, rh);
        }

        void PaintPic(object sender, PaintEventArgs e) {
            Graphics g = e.Graphics;
            Rectangle r = Fit();
            // Drawing happens under picGate because Frame may dispose the bitmap from another
            // thread.
            lock (picGate) if (Picture != null && r.Width > 0) g.DrawImage(Picture, r);
            if (curVis && r.Width > 1 && r.Height > 1) {
                Cursor c = CursorShape.ToCursor(curShape);
                // 0 maps to the first pixel and 65535 to the last. curX 32768 in a 1100-wide
                // rectangle at X 0 gives 549.
                int x = r.X + curX * (r.Width - 1) / 65535, y = r.Y + curY * (r.Height - 1) / 65535;
                try { c.Draw(g, new Rectangle(x - c.HotSpot.X, y - c.HotSpot.Y, c.Size.Width, c.Size.Height)); } catch { }
            }
            // The band appears only while connected; when both flags are set, blocked takes
            // priority over lost.
            string band = !Connected ? null : blocked ? "상대가 조작을 막았어요. 지금은 화면만 볼 수 있어요."
                        : lost ? "상대 화면을 가져오지 못하고 있어요. 관리자 권한 창이 떠 있을 수 있어요." : null;
            using (Font f = Ui.F(16, true)) {
                if (band != null) {
                    using (var bg = new SolidBrush(Color.FromArgb(220, Ui.Red))) g.FillRectangle(bg, 0, 0, pic.Width, 36);
                    g.DrawString(band, f, Brushes.White, 14, 8);
                }
                string s = say;
                if (!string.IsNullOrEmpty(s)) {
                    // Text wraps at 40 pixels narrower than the picture and is padded by 20 pixels
                    // horizontally and 14 vertically inside the dark box.
                    SizeF z = g.MeasureString(s, f, pic.Width - 40);
                    var box = new RectangleF((pic.Width - z.Width) / 2 - 20, (pic.Height - z.Height) / 2 - 14, z.Width + 40, z.Height + 28);
                    using (var bg = new SolidBrush(Color.FromArgb(200, 0, 0, 0))) g.FillRectangle(bg, box);
                    g.DrawString(s, f, Brushes.White, new RectangleF(box.X + 20, box.Y + 14, z.Width + 1, z.Height + 1));
                }
            }
        }

        void UpdateStatus() {
            ViewerPeer s = Session;
            if (!Connected || s == null) { status.Text = ""; return; }
            // Once a ping echo has arrived, its own measurement replaces the learner-reported
            // figure. 2,500,000 bps shows as 2.5Mbps.
            int ms = pingRtt >= 0 ? pingRtt : rtt;
            status.Text = "지연 " + ms + "ms · " + (bps / 1e6).ToString("0.0") + "Mbps · " + fps + "fps · " + (s.Direct ? "직접 연결" : "서버 중계");
        }

        // ---------------- 마우스와 펜 ----------------
        // kind 0 움직임, 1 누름, 2 뗌, 3 휠, 4 가로 휠. 펜을 켜면 왼쪽 끌기는 26(0 시작, 1 이어 그리기)이 된다.
        void Mouse(int kind, MouseEventArgs e, int delta) {
            if (kind != 4) lastPos = e.Location;
            Rectangle r = Fit();
            // Nothing is sent before Accepted or while there is no picture rectangle; lastPos is
            // still tracked.
            if (!Connected || r.Width < 2 || r.Height < 2) return;
            // Moves outside the picture are ignored unless a button is held, so a drag continues
            // past the edge with clamped coordinates.
            if (kind == 0 && !r.Contains(e.Location) && Control.MouseButtons == MouseButtons.None) return;
            // This maps the picture's first and last pixels to 0 and 65535, the inverse of the
            // pointer mapping in PaintPic. With X 0 and width 1100, e.X 549 gives 32737; points
            // outside clamp.
            int x = Math.Max(0, Math.Min(65535, (e.X - r.X) * 65535 / (r.Width - 1)));
            int y = Math.Max(0, Math.Min(65535, (e.Y - r.Y) * 65535 / (r.Height - 1)));
            // With the pen on, only a left press (start) and left-button moves (continue) are
            // sent; releases and other buttons send nothing. Wheels still go through as ordinary
            // input.
            if (pen.Checked && kind < 3) {
                if (e.Button != MouseButtons.Left || kind == 2) return;
                var d = new byte[5];
                d[0] = (byte)(kind == 1 ? 0 : 1); Bytes.U16(d, 1, x); Bytes.U16(d, 3, y);
                Send(26, d);
                return;
            }
            // Moves are deduplicated by mapped position, so small moves that round to the same
            // point are not resent.
            if (kind == 0) { if (x == lastX && y == lastY) return; lastX = x; lastY = y; }
            int button = e.Button == MouseButtons.Right ? 1 : e.Button == MouseButtons.Middle ? 2
                       : e.Button == MouseButtons.XButton1 ? 3 : e.Button == MouseButtons.XButton2 ? 4 : 0;
            var b = new byte[8];
            // Layout: kind, button (only for press and release; left is 0), x, y, and wheel delta.
            b[0] = (byte)kind; b[1] = (byte)(kind == 1 || kind == 2 ? button : 0);
            Bytes.U16(b, 2, x); Bytes.U16(b, 4, y); Bytes.U16(b, 6, delta);
            Send(16, b);
        }

        protected override void OnFormClosed(FormClosedEventArgs e) {
            // These flags are cleared first so the hook, Send and a still-running open thread stop
            // before the session is closed.
            closed = true; Connected = false;
            timer.Stop();
            hook.Dispose();
            App.Viewers.Remove(this);
            ViewerPeer s = Session;
            if (s != null) s.Close();
            recv.CloseAll();
            // The duration runs to the link's close when that came after the start, and otherwise
            // to now. A close 330 seconds after the start records 330.
            if (had) { History.Add(start, id, Learner, (int)((end > start ? end : DateTime.Now) - start).TotalSeconds); App.RefreshMain(); }
            base.OnFormClosed(e);
        }
    }
}
