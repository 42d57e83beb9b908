/*
 * Shows three windows for the remote-help flow. AcceptForm asks the person at this PC to allow or
 * refuse an incoming session, and reports the choice exactly once. RecentRow draws one clickable
 * row for a help request or a past connection. MainForm builds a two-column window: this PC's
 * number on the left, and on the right either the instructor panel or the learner panel, chosen by
 * Hub.Instructor. MainForm hooks Hub and HostCenter callbacks, runs their work on the UI thread
 * through BeginInvoke, and rebuilds everything that depends on state in RefreshAll. Closing the
 * window hides it to the tray unless a real exit was requested.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;

namespace VeldaFen {

    // 도움을 요청한 PC가 들어왔을 때, 이 PC의 화면에 나타나는 창.
    // 프로그램이 켜져 있다는 사실만으로는, 멀리 떨어진 사용자가 들어와
    // 마우스와 키보드를 움직일 수 없다. 사람이 알아보고 허용해야만 연결된다.
    internal sealed class AcceptForm : Form {
        /// <summary>
        /// Session that is asking to come in; the tick handler polls its Alive flag so the prompt
        /// closes itself if the other side goes away.
        /// </summary>
        readonly HostSession ses;
        readonly Action<bool> answer;
        /// <summary>
        /// done makes sure the answer callback fires only once, whether the result comes from a
        /// button, the countdown, or closing the window.
        /// </summary>
        bool done;
        /// <summary>
        /// Seconds left before an automatic refusal; starts at 60 and is shown on the refuse
        /// button.
        /// </summary>
        int left;
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        /// <summary>
        /// Kept as a field because the countdown rewrites its caption every second.
        /// </summary>
        readonly Btn no = new Btn("거절", BtnKind.Plain);

        protected override CreateParams CreateParams {
            // Adds an extra extended window style flag when the handle is created, on top of
            // TopMost set in the constructor.
            get { CreateParams cp = base.CreateParams; cp.ExStyle |= 0x08; return cp; }
        }
        public AcceptForm(HostSession s, Action<bool> answer) {
            ses = s; this.answer = answer; left = 60;
            Text = "telravia 원격 도우미"; Icon = App.Icon;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White; ClientSize = new Size(460, 250); TopMost = true;
            Label head = new Label { Text = "이 PC 화면을 보여 줄까요?", Font = Ui.F(22, true), ForeColor = Ui.Ink, AutoSize = true, Location = new Point(28, 28) };
            Label body = new Label { Font = Ui.F(15), ForeColor = Ui.Sub };
            body.SetBounds(30, 72, 400, 78);
            // An empty session name falls back to a generic label, so the sentence always has a
            // subject before the formatted number.
            body.Text =
                (s.Name != "" ? s.Name : "다른 PC") + " (번호 " + Settings.FormatId(s.From) + ")에서\n" +
                "이 PC를 보고 마우스·키보드를 움직이려고 해요.\n아는 사람이 아니면 [거절]을 누르세요.";
            Btn yes = new Btn("허용", BtnKind.Primary);
            yes.Font = Ui.F(18, true); yes.SetBounds(284, 178, 148, 50);
            no.Font = Ui.F(16); no.SetBounds(150, 178, 126, 50);
            yes.Click += delegate { Finish(true); };
            no.Click += delegate { Finish(false); };
            Controls.AddRange(new Control[]{ head, body, no, yes });
            // 한동안 답이 없으면 스스로 거절한다.
            timer.Interval = 1000;
            // Each tick takes one second off. With 60 at the start, the button reads 59 after the
            // first tick, and the 60th tick reaches 0 and refuses. A dead session refuses at once,
            // without waiting for the countdown.
            timer.Tick += delegate {
                left -= 1;
                no.Text = "거절 (" + left + ")";
                if (left <= 0 || !ses.Alive) Finish(false);
            };
            timer.Start();
            // 다른 창이 앞에 있어도 이 창이 먼저 보이게.
            Shown += delegate { Activate(); };
        }
        /// <summary>
        /// Stops the timer before calling back, so a late tick cannot answer a second time. Close
        /// then runs OnFormClosed, which sees done already set and sends nothing more.
        /// </summary>
        void Finish(bool ok) { if (done) return; done = true; timer.Stop(); answer(ok); Close(); }
        protected override void OnFormClosed(FormClosedEventArgs e) {
            // Closing any other way, such as the title bar button, counts as a refusal unless an
            // answer was already given.
            timer.Stop(); if (!done) { done = true; answer(false); } base.OnFormClosed(e);
        }
    }

    // 최근에 연결했던 PC와, 수강생이 도움을 요청해 들어온 PC를 보여 주는 줄.
    internal sealed class RecentRow : Control {
        /// <summary>
        /// MainForm always fills exactly one of these and passes null for the other; painting tests
        /// K first, so R is read only on recent rows.
        /// </summary>
        public readonly Recent R; public readonly Knock K;
        bool hover;
        public RecentRow(Recent r, Knock k) {
            R = r; K = k; Height = 60;
            Cursor = Cursors.Hand;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }
        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); }
        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            // Help-request rows always get a light blue fill and a white separator. Recent rows
            // are white, and use the side colour only while hovered.
            g.Clear(K != null ? Color.FromArgb(232, 241, 254) : (hover ? Ui.Side : Color.White));
            using (var line = new Pen(K != null ? Color.White : Ui.Line)) g.DrawLine(line, 0, Height - 1, Width, Height - 1);
            using (Font name = Ui.F(16, true), num = Ui.F(14)) {
                using (Brush ink = new SolidBrush(Ui.Ink), gray = new SolidBrush(Ui.Sub), blue = new SolidBrush(K != null ? Ui.BlueDark : Ui.Blue)) {
                    // Takes the number and name from whichever source the row holds; the second
                    // line starts as the formatted number plus the time of the request or the
                    // saved date.
                    string id = K != null ? K.Id : R.Id, nm = K != null ? K.Name : R.Name;
                    string sub = Settings.FormatId(id);
                    if (K != null) sub += "  ·  " + K.When.ToString("HH:mm") + " 도움 요청";
                    else if (R.When > 0) sub += "  ·  " + new DateTime(R.When).ToString("M월 d일");
                    // With no name, the bold line shows the number instead. The grey line drops
                    // its leading number and the dot separator, leaving only the time or date
                    // part, so the number does not appear twice.
                    if (nm == "") { g.DrawString(Settings.FormatId(id), name, ink, 10, 9); g.DrawString(sub.Substring(Settings.FormatId(id).Length).TrimStart(' ', '·'), num, gray, 11, 33); }
                    else { g.DrawString(nm, name, ink, 10, 9); g.DrawString(sub, num, gray, 11, 33); }
                    // The connect hint is right-aligned and vertically centred. Help-request rows
                    // always show it; recent rows show it only on hover.
                    if (hover || K != null) {
                        SizeF s = g.MeasureString("연결", name);
                        g.DrawString("연결", name, blue, Width - s.Width - 12, (Height - s.Height) / 2);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Main window, also the owner of the tray icon. It is the single place that turns Hub state
    /// into visible controls.
    /// </summary>
    internal sealed class MainForm : Form {
        /// <summary>
        /// teacher and student share the same bounds on the right; RefreshAll keeps exactly one of
        /// them visible.
        /// </summary>
        readonly Panel left = new Panel(), teacher = new Panel(), student = new Panel();
        readonly Label idLabel = new Label(), status = new Label(), helpLabel = new Label();
        readonly InputBox target = new InputBox(22, "상대 PC 번호 9자리");
        readonly Panel list = new Panel();
        readonly Label empty = new Label();
        readonly NotifyIcon tray = new NotifyIcon();
        readonly Bitmap logo = Ui.Logo();
        readonly Btn helpAgain = new Btn("다시 요청", BtnKind.Plain);
        IndicatorForm indicator;
        /// <summary>
        /// reallyClose turns the next close into a full exit instead of hiding. toldTray limits the
        /// tray hint balloon to one showing. helpSent makes the learner's help request go out only
        /// once per target number.
        /// </summary>
        bool reallyClose, toldTray, helpSent;
        /// <summary>
        /// Must be set before the form is first shown; SetVisibleCore reads it once and then clears
        /// it.
        /// </summary>
        public bool StartHidden;

        [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool AddClipboardFormatListener(IntPtr h);
        [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool FlashWindow(IntPtr h, bool invert);

        /// <summary>
        /// Adds an auto-sized transparent label to the parent and returns it, so callers can keep
        /// it or ignore it.
        /// </summary>
        Label Lbl(Control parent, string text, float px, bool bold, Color c, int x, int y) {
            Label l = new Label { Text = text, Font = Ui.F(px, bold), ForeColor = c, AutoSize = true, Location = new Point(x, y), BackColor = Color.Transparent };
            parent.Controls.Add(l); return l;
        }

        public MainForm() {
            // Registered before any other setup, so other code can reach this form while the
            // constructor is still running.
            App.Main = this;
            Text = "telravia 원격 도우미"; Icon = App.Icon;
            BackColor = Color.White; FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen; ClientSize = new Size(900, 540);

            // ---- 왼쪽: 이 PC의 번호 ----
            left.SetBounds(0, 0, 380, 540); left.BackColor = Ui.Side;
            // Draws the divider on the panel's right edge and scales the logo into a 44×44 box.
            left.Paint += (s, e) => { using (var pen = new Pen(Ui.Line)) e.Graphics.DrawLine(pen, left.Width - 1, 0, left.Width - 1, left.Height);
                e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                e.Graphics.DrawImage(logo, new Rectangle(34, 30, 44, 44)); };
            Controls.Add(left);
            Lbl(left, "telravia 원격 도우미", 20, true, Ui.Ink, 88, 38);

            Lbl(left, "내 번호", 14, false, Ui.Sub, 38, 116);
            idLabel.Font = Ui.F(38, true); idLabel.ForeColor = Ui.Ink; idLabel.AutoSize = true;
            idLabel.Location = new Point(32, 136); idLabel.Text = "··· ··· ···"; idLabel.BackColor = Color.Transparent;
            left.Controls.Add(idLabel);

            Btn copy = new Btn("번호 복사", BtnKind.Text); copy.Font = Ui.F(14);
            copy.SetBounds(34, 190, 76, 28);
            // Does nothing until the hub has an id. Clipboard.SetText can throw while another
            // process holds the clipboard, so any failure is ignored and the caption stays
            // unchanged.
            copy.Click += delegate { if (App.Hub.Id != "") { try { Clipboard.SetText(Settings.FormatId(App.Hub.Id)); copy.Text = "복사했어요"; } catch { } } };
            // Puts the caption back once the pointer leaves, so the "copied" message is only
            // temporary.
            copy.MouseLeave += delegate { copy.Text = "번호 복사"; };
            left.Controls.Add(copy);

            Lbl(left, "도움을 받으려면 이 번호를 알려 주세요.\n상대가 연결하면 이 PC에 창이 뜨고,\n[허용]을 눌러야만 화면이 보여요.", 14, false, Ui.Sub, 38, 250);

            Btn guide = new Btn("telravia 강의 사이트 열기", BtnKind.Text); guide.Font = Ui.F(14);
            guide.SetBounds(34, 438, 200, 28);
            guide.Click += delegate {
                try { System.Diagnostics.Process.Start("https://lectures.example"); } catch { } };
            left.Controls.Add(guide);

            status.Font = Ui.F(14); status.ForeColor = Ui.Sub; status.AutoSize = true;
            status.Location = new Point(38, 490); status.BackColor = Color.Transparent;
            left.Controls.Add(status);

            Btn config = new Btn("설정", BtnKind.Plain); config.Font = Ui.F(14);
            config.SetBounds(290, 482, 64, 36);
            config.Click += delegate {
                using (var f = new SettingsForm()) {
                    f.ShowDialog(this);
                    // A changed code restarts the hub. An elevate request sets reallyClose before
                    // Close, so OnFormClosing runs the full shutdown instead of hiding to the
                    // tray.
                    if (f.CodeChanged) App.Hub.Restart();
                    if (f.Elevate) { reallyClose = true; Close(); }
                }
            };
            left.Controls.Add(config);

            // ---- 오른쪽: 선생님 ----
            teacher.SetBounds(380, 0, 520, 540); Controls.Add(teacher);
            Lbl(teacher, "다른 PC 도와주기", 22, true, Ui.Ink, 40, 36);

            Btn link = new Btn("내 도움 링크 복사", BtnKind.Text); link.Font = Ui.F(14);
            link.SetBounds(264, 40, 124, 28);
            // The link is the updater base address with this PC's id as the help query value; it
            // is only copied once an id exists.
            link.Click += delegate { if (App.Hub.Id != "") { try { Clipboard.SetText(Updater.Base + "?help=" + App.Hub.Id); link.Text = "복사했어요"; } catch { } } };
            link.MouseLeave += delegate { link.Text = "내 도움 링크 복사"; };
            teacher.Controls.Add(link);
            Btn hist = new Btn("도움 기록", BtnKind.Text); hist.Font = Ui.F(14);
            hist.SetBounds(404, 40, 76, 28);
            hist.Click += delegate { using (var f = new HistoryForm()) f.ShowDialog(this); };
            teacher.Controls.Add(hist);

            target.SetBounds(42, 92, 300, 56); teacher.Controls.Add(target);
            Btn go = new Btn("연결", BtnKind.Primary); go.Font = Ui.F(18, true);
            go.SetBounds(352, 92, 128, 56); teacher.Controls.Add(go);
            go.Click += delegate { ConnectTyped(); };
            // Enter connects just like the button; SuppressKeyPress stops the key from reaching
            // the text box.
            target.Box.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; ConnectTyped(); } };
            // Reformats as the user types: keeps only digits, cuts to 9 and groups them 3-3-3. For
            // example, "1234567" becomes "123 456 7" and "12345" becomes "123 45". Writing Text
            // raises this event again, but the second pass produces the same string and stops
            // there. The caret is moved to the end.
            target.Box.TextChanged += delegate {
                string d = Settings.OnlyDigits(target.Box.Text);
                if (d.Length > 9) d = d.Substring(0, 9);
                string f = d.Length > 6 ? d.Substring(0, 3) + " " + d.Substring(3, 3) + " " + d.Substring(6)
                         : d.Length > 3 ? d.Substring(0, 3) + " " + d.Substring(3) : d;
                if (f != target.Box.Text) { target.Box.Text = f; target.Box.SelectionStart = f.Length; }
            };

            Lbl(teacher, "도움 요청 · 최근 연결", 14, false, Ui.Sub, 44, 186);
            Panel rule = new Panel(); rule.SetBounds(42, 214, 438, 1); rule.BackColor = Ui.Line; teacher.Controls.Add(rule);
            // Five 60-pixel rows fill these 300 pixels exactly; a sixth row makes AutoScroll show
            // a scrollbar.
            list.SetBounds(42, 215, 438, 300); list.AutoScroll = true; teacher.Controls.Add(list);
            // Added to the list only when it has no rows.
            empty.Text = "아직 연결한 PC가 없어요.\n[내 도움 링크 복사]로 받은 링크를 수강생에게 보내면,\n수강생이 누르는 순간 여기에 도움 요청이 떠요.";
            empty.Font = Ui.F(14); empty.ForeColor = Ui.Faint; empty.AutoSize = true;
            empty.Location = new Point(8, 18);

            // ---- 오른쪽: 학생 ----
            student.SetBounds(380, 0, 520, 540); Controls.Add(student);
            Lbl(student, "도움 받는 방법", 22, true, Ui.Ink, 40, 36);
            string[] steps = { "왼쪽의 내 번호를 강사에게 알려 주세요.", "강사가 연결하면 화면 가운데에 창이 떠요.", "[허용]을 누르면 강사가 내 화면을 보며 도와줘요.", "끝나면 화면 오른쪽 아래의 [연결 끊기]를 누르세요." };
            // Numbers and step texts are stacked 52 pixels apart, with the text one pixel lower
            // than its number.
            for (int i = 0; i < steps.Length; i++) {
                Lbl(student, (i + 1).ToString(), 18, true, Ui.Blue, 44, 100 + i * 52);
                Lbl(student, steps[i], 16, false, Ui.Ink, 76, 101 + i * 52);
            }
            Panel r2 = new Panel(); r2.SetBounds(42, 318, 438, 1); r2.BackColor = Ui.Line; student.Controls.Add(r2);
            helpLabel.Font = Ui.F(15); helpLabel.ForeColor = Ui.Sub; helpLabel.SetBounds(44, 338, 436, 70);
            helpLabel.BackColor = Color.Transparent;
            helpLabel.Text = "내가 허용하지 않으면 아무도 이 PC에 들어올 수 없어요.\n도와주는 동안에도 언제든 조작을 막거나 끊을 수 있어요.";
            student.Controls.Add(helpLabel);
            helpAgain.SetBounds(44, 416, 110, 40); helpAgain.Font = Ui.F(14); helpAgain.Visible = false;
            // Sends the help request again and refreshes the label, which shows the new HelpState.
            helpAgain.Click += delegate { App.SendHelp(); RefreshAll(); };
            student.Controls.Add(helpAgain);

            // ---- 트레이 ----
            tray.Icon = App.Icon; tray.Text = "telravia 원격 도우미"; tray.Visible = true;
            ContextMenuStrip cm = new ContextMenuStrip();
            cm.Items.Add("telravia 원격 도우미 열기", null, delegate { ShowMain(); });
            cm.Items.Add("끝내기", null, delegate { reallyClose = true; Close(); });
            tray.ContextMenuStrip = cm;
            tray.MouseClick += delegate(object s, MouseEventArgs e) { if (e.Button == MouseButtons.Left) ShowMain(); };

            // Hub events can arrive before the handle exists or after it is destroyed, and
            // BeginInvoke throws then; such calls are dropped. Program creates the handle before
            // the hub starts so they are not lost at startup.
            App.Hub.Changed += delegate { try { BeginInvoke(new MethodInvoker(RefreshAll)); } catch { } };
            // Incoming sessions go straight to HostCenter.Accept and are not marshalled here.
            App.Hub.Incoming = delegate(string sid, string from) { HostCenter.Accept(App.Hub, sid, from); };
            App.Hub.Knocked = delegate(string from, string name) {
                try { BeginInvoke(new MethodInvoker(delegate {
                    Log.Write("도움 요청 받음 " + from + " " + name);
                    // Removes any earlier request from the same PC, so each PC has at most one row
                    // and the newest request sits on top.
                    App.Knocks.RemoveAll(delegate(Knock old) { return old.Id == from; });
                    Knock k = new Knock(); k.Id = from; k.When = DateTime.Now;
                    Recent r = Settings.Recents.Find(delegate(Recent x) { return x.Id == from; });
                    // A name saved in the recent list wins over the name the requester sent.
                    k.Name = (r != null && r.Name != "") ? r.Name : name;
                    App.Knocks.Insert(0, k);
                    RefreshAll();
                    Balloon("도움 요청이 왔어요", (k.Name != "" ? k.Name + " · " : "") + Settings.FormatId(from));
                    // Sound and taskbar flash draw attention while the window is hidden or behind
                    // others; failures are ignored.
                    try { System.Media.SystemSounds.Asterisk.Play(); FlashWindow(Handle, true); } catch { }
                })); } catch { }
            };
            // Session count changes update the on-screen indicator on the UI thread.
            HostCenter.Changed = delegate { try { BeginInvoke(new MethodInvoker(UpdateIndicator)); } catch { } };
            RefreshAll();
        }

        // 클립보드가 바뀌면 윈도우가 알려 준다.
        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            // Registering needs a real window handle, so it runs here, once the handle exists;
            // from then on WM_CLIPBOARDUPDATE reaches WndProc.
            AddClipboardFormatListener(Handle);
        }
        protected override void WndProc(ref Message m) {
            const int WM_CLIPBOARDUPDATE = 0x031D;
            // Forwards clipboard changes to App and still passes every message to the base
            // handler.
            if (m.Msg == WM_CLIPBOARDUPDATE) App.ClipboardChanged();
            base.WndProc(ref m);
        }

        // Form은 창을 처음에 띄우기 전에 SetVisibleCore를 부른다. Show()를 부르지
        // 않고 숨겨 시작하면 핸들이 없어서 모든 주문이 사라지므로(CreateHandle),
        // 숨길 때도 핸들은 반드시 만든다.
        protected override void SetVisibleCore(bool value) {
            // Used only on the first call. Later Show calls behave normally, and a handle already
            // exists for BeginInvoke.
            if (StartHidden) {
                StartHidden = false;
                if (!IsHandleCreated) CreateHandle();
                value = false;
            }
            base.SetVisibleCore(value);
        }

        // 프로토콜로 번호가 넘어왔을 때는 그 번호로 바꾼다.
        public void ShowFromOtherStart() {
            // A number handed over by the link protocol waits in a file. The file is deleted after
            // reading so it is used only once, and only exactly nine digits are accepted.
            // Resetting helpSent lets RefreshAll send the request to the new instructor once
            // online. Any failure is ignored and the window still opens.
            try {
                string f = LinkProtocol.PendingFile;
                if (System.IO.File.Exists(f)) {
                    string id = Settings.OnlyDigits(System.IO.File.ReadAllText(f));
                    System.IO.File.Delete(f);
                    if (id.Length == 9) { App.HelpTo = id; helpSent = false; }
                }
            } catch { }
            ShowMain(); RefreshAll();
        }
        /// <summary>
        /// Brings the window back from hidden or minimized and gives it focus.
        /// </summary>
        public void ShowMain() { Show(); if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal; Activate(); }
        /// <summary>
        /// Shows a tray balloon for 4000 ms; failures are ignored.
        /// </summary>
        public void Balloon(string title, string text) { try { tray.ShowBalloonTip(4000, title, text, ToolTipIcon.None); } catch { } }

        // 선생님이 입력한 번호로 연결.
        void ConnectTyped() {
            string d = Settings.OnlyDigits(target.Box.Text);
            // For example, "123 45" has five digits, so focus goes back to the box and a red hint
            // replaces the status line.
            if (d.Length != 9) { target.Box.Focus(); status.Text = "번호는 숫자 9자리예요."; status.ForeColor = Ui.Red; return; }
            // While offline, no connection is tried; refreshing brings back the "connecting to
            // server" status over any error text.
            if (!App.Hub.Online) { RefreshAll(); return; }
            App.Connect(d);
        }

        public void RefreshAll() {
            Hub h = App.Hub;
            idLabel.Text = h.Id != "" ? Settings.FormatId(h.Id) : "··· ··· ···";
            if (h.Online) { status.Text = "●  연결할 준비가 됐어요"; status.ForeColor = Ui.Green; }
            else { status.Text = "●  서버에 연결하는 중…"; status.ForeColor = Ui.Faint; }
            // A pending update notice replaces the readiness text, whatever the online state.
            if (Updater.Newer != "" && !Updater.Installed) { status.Text = "새 버전 " + Updater.Newer + "이 나왔어요. 다시 받아 주세요."; status.ForeColor = Ui.Blue; }
            teacher.Visible = h.Instructor; student.Visible = !h.Instructor;

            // 온라인이 된 순간 한 번만 보낸다.
            if (!h.Instructor && App.HelpTo != "") {
                if (h.Online && !helpSent) { helpSent = true; App.SendHelp(); }
                helpLabel.Text = App.HelpState != "" ? App.HelpState : ("강사(" + Settings.FormatId(App.HelpTo) + ")에게 도움을 요청하는 중…");
                helpLabel.ForeColor = App.HelpState.StartsWith("강사에게") ? Ui.Green : Ui.Ink;
                helpAgain.Visible = App.HelpState.StartsWith("지금");
            }

            // The list is rebuilt from scratch on every call, and the old rows are disposed with
            // their handles. Layout is suspended so the rows are placed in one pass.
            var old = new Control[list.Controls.Count]; list.Controls.CopyTo(old, 0);
            list.SuspendLayout(); list.Controls.Clear();
            foreach (Control c in old) if (c != empty) c.Dispose();
            int y = 0;
            bool any = App.Knocks.Count + Settings.Recents.Count > 0;
            // Leaves 18 pixels for a scrollbar when there are more than five rows. For example, 4
            // requests and 2 recents make 6 rows, or 360 pixels, and each row is 420 wide.
            int w = 438 - (any && (App.Knocks.Count + Settings.Recents.Count) > 5 ? 18 : 0);
            foreach (Knock k in App.Knocks) {
                // Help requests come first and recent connections after them; y keeps growing by
                // 60 per row.
                var row = new RecentRow(null, k); row.SetBounds(0, y, w, 60); y += 60;
                string id = k.Id;
                row.MouseClick += delegate(object s, MouseEventArgs e) { if (e.Button == MouseButtons.Left) App.Connect(id); };
                list.Controls.Add(row);
            }
            foreach (Recent r in Settings.Recents) {
                var row = new RecentRow(r, null); row.SetBounds(0, y, w, 60); y += 60;
                Recent rr = r;
                row.MouseClick += delegate(object s, MouseEventArgs e) {
                    if (e.Button == MouseButtons.Left) App.Connect(rr.Id);
                    else if (e.Button == MouseButtons.Right) {
                        // Right-click opens a menu to rename or remove a recent entry. Both
                        // actions save the settings and rebuild the list.
                        ContextMenuStrip m = new ContextMenuStrip();
                        m.Items.Add("이름 바꾸기", null, delegate {
                            using (NameForm f = new NameForm(rr.Name)) if (f.ShowDialog(this) == DialogResult.OK) { rr.Name = f.Value; Settings.Save(); RefreshAll(); }
                        });
                        m.Items.Add("목록에서 지우기", null, delegate { Settings.Recents.Remove(rr); Settings.Save(); RefreshAll(); });
                        m.Show(row, e.Location);
                    }
                };
                list.Controls.Add(row);
            }
            if (!any) list.Controls.Add(empty);
            list.ResumeLayout();
        }

        void UpdateIndicator() {
            int count; string first = "";
            // Copies the count and the first name while holding the lock on Sessions, then builds
            // the text outside the lock.
            lock (HostCenter.Sessions) { count = HostCenter.Sessions.Count; if (count > 0) first = HostCenter.Sessions[0].Name; }
            // When no one is watching anymore, the indicator closes and any drawings left on this
            // PC are cleared.
            if (count == 0) {
                if (indicator != null) { indicator.Close(); indicator = null; }
                App.ClearDrawings(); // 보던 사람이 없으면 이 PC에 남겨 둔 그림도 지운다
                return;
            }
            if (indicator == null) { indicator = new IndicatorForm(); indicator.Show(); }
            // For example, three sessions whose first is named "A" show "A 외 2대에서 보는 중"; an empty
            // name falls back to a generic label.
            indicator.SetText((first != "" ? first : "다른 PC") + (count > 1 ? " 외 " + (count - 1) + "대" : "") + "에서 보는 중");
        }

        protected override void OnFormClosing(FormClosingEventArgs e) {
            // Only a user close without reallyClose hides the window. Closes from Windows
            // shutdown, task manager or an explicit exit go on to the full shutdown below.
            if (!reallyClose && e.CloseReason == CloseReason.UserClosing) {
                e.Cancel = true; Hide();
                if (!toldTray) { toldTray = true; Balloon("telravia 원격 도우미는 계속 켜져 있어요", "완전히 끄려면 오른쪽 아래의 이 아이콘을 우클릭해 [끝내기]를 누르세요."); }
                return;
            }
            tray.Visible = false; HostCenter.CloseAll();
            // Loops over a snapshot, so the viewer list may change while each viewer closes
            // without breaking the loop.
            foreach (ViewerForm v in App.Viewers.ToArray()) v.Close();
            base.OnFormClosing(e);
        }
    }
}
