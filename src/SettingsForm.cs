/*
 * The settings dialog and the small dialog that renames a recent PC. SettingsForm saves the
 * instructor code, the server address, the default quality and the two switches, and tells
 * MainForm through CodeChanged and Elevate what to do after it closes.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace VeldaFen {

    internal sealed class SettingsForm : Form {
        /// <summary>
        /// The caller reads these after the dialog closes to decide whether to reconnect or to exit
        /// for the elevated copy.
        /// </summary>
        public bool CodeChanged, Elevate;
        /// <summary>
        /// Stored values in the same order as the combo box items, so a selected index maps
        /// straight to what Settings.Quality keeps.
        /// </summary>
        static readonly string[] qualities = { "auto", "sharp", "fast" };

        public SettingsForm() {
            Text = "설정"; Icon = App.Icon; StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            BackColor = Color.White; ClientSize = new Size(460, 430);
            Controls.Add(new Label { Text = "강사 코드", Font = Ui.F(14), ForeColor = Ui.Sub, AutoSize = true, Location = new Point(28, 24) });
            var code = new InputBox(16, "강사만 넣어요"); code.SetBounds(28, 46, 404, 44); code.Box.Text = Settings.InstructorCode;
            Controls.Add(new Label { Text = "서버 주소", Font = Ui.F(14), ForeColor = Ui.Sub, AutoSize = true, Location = new Point(28, 102) });
            var server = new InputBox(16, Settings.DefaultServer); server.SetBounds(28, 124, 404, 44); server.Box.Text = Settings.Server;
            Controls.Add(new Label { Text = "화질", Font = Ui.F(14), ForeColor = Ui.Sub, AutoSize = true, Location = new Point(28, 184) });
            var quality = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = Ui.F(15) };
            quality.Items.AddRange(new object[] { "자동", "선명하게", "빠르게" });
            // An unknown stored value makes IndexOf return -1, and Max turns that into 0, which is
            // "auto".
            quality.SelectedIndex = Math.Max(0, Array.IndexOf(qualities, Settings.Quality));
            quality.SetBounds(100, 178, 160, 30);
            var startup = new CheckBox { Text = "Windows를 켜면 같이 켜기", Font = Ui.F(15), AutoSize = true, Location = new Point(28, 226), Checked = Settings.RunAtStartup };
            var auto = new CheckBox { Text = "묻지 않고 연결 받기", Font = Ui.F(15), AutoSize = true, Location = new Point(28, 260), Checked = HostCenter.AutoAccept };
            var admin = new Btn("관리자 권한으로 다시 켜기", BtnKind.Text); admin.Font = Ui.F(14); admin.SetBounds(26, 300, 220, 30);
            var note = new Label { Font = Ui.F(13), ForeColor = Ui.Red, AutoSize = true, Location = new Point(28, 334) };
            // Relaunches the program with the runas verb, passing the quoted profile if there is
            // one and --tray. If the user declines the UAC prompt, Process.Start throws, Elevate
            // stays false and the form stays open with a note.
            admin.Click += delegate {
                // 같은 프로필로 트레이에 숨겨 다시 켠다. 켜진 뒤에만 이 창을 닫는다.
                var psi = new ProcessStartInfo(Application.ExecutablePath, (Settings.Profile != "" ? "--profile \"" + Settings.Profile + "\" " : "") + "--tray");
                psi.UseShellExecute = true; psi.Verb = "runas";
                try {
                    // 셸에 runas 동작이 없는 곳(Windows 밖)에서는 관리자 권한으로 켤 수 없다.
                    if (Array.IndexOf(psi.Verbs, "runas") < 0) throw new PlatformNotSupportedException("runas");
                    Process.Start(psi); Elevate = true; Close();
                }
                catch (Exception e) { Log.Write("관리자 권한 " + e.Message); note.Text = "관리자 권한으로 다시 켜지 못했어요."; }
            };
            var save = new Btn("저장", BtnKind.Primary); save.Font = Ui.F(16, true); save.SetBounds(312, 370, 120, 44);
            save.Click += delegate {
                // Whether anything changed is judged from the trimmed values against the saved
                // ones, so this must run before Settings is overwritten. A change to either the
                // code or the server counts.
                string c = code.Box.Text.Trim(), s = server.Box.Text.Trim();
                CodeChanged = c != Settings.InstructorCode || s != Settings.Server;
                Settings.InstructorCode = c; Settings.Server = s;
                // SelectedIndex stays within 0 to 2, because the list is drop-down-only and an
                // index was set at construction.
                Settings.Quality = qualities[quality.SelectedIndex];
                HostCenter.AutoAccept = auto.Checked;
                // The startup setting is written only when it changed. If writing it fails, the
                // error is logged and the rest is still saved.
                try { if (startup.Checked != Settings.RunAtStartup) Settings.RunAtStartup = startup.Checked; } catch (Exception e) { Log.Write("시작 프로그램 " + e.Message); }
                Settings.Save();
                // Setting DialogResult closes the modal dialog with OK, and the caller then reads
                // the public fields.
                DialogResult = DialogResult.OK;
            };
            Controls.AddRange(new Control[] { code, server, quality, startup, auto, admin, note, save });
        }
    }

    internal sealed class NameForm : Form {
        readonly InputBox box = new InputBox(16, "이름");
        /// <summary>
        /// Trimmed on every read. The caller should use it only after OK, since closing with the
        /// window's X returns Cancel.
        /// </summary>
        public string Value { get { return box.Box.Text.Trim(); } }

        public NameForm(string name) {
            Text = "이름 바꾸기"; Icon = App.Icon; StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            BackColor = Color.White; ClientSize = new Size(360, 140);
            box.SetBounds(20, 20, 320, 44); box.Box.Text = name;
            var save = new Btn("저장", BtnKind.Primary); save.Font = Ui.F(15, true); save.SetBounds(240, 80, 100, 40);
            save.Click += delegate { DialogResult = DialogResult.OK; };
            // Lets Enter in the box save the name, the same as clicking the button.
            AcceptButton = save;
            Controls.Add(box); Controls.Add(save);
        }
    }
}
