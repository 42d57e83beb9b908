/*
 * The learner's small window while anyone watches: it says who, blocks or allows control, ends
 * every session, and sends files dropped on it to every viewer.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace VeldaFen {

    /// <summary>
    /// Floats on top without a taskbar entry. Its text and button label change only through
    /// SetText.
    /// </summary>
    internal sealed class IndicatorForm : Form {
        readonly Label text = new Label();
        readonly Btn block = new Btn("조작 막기", BtnKind.Plain);

        /// <summary>
        /// Returning true means showing the window does not take focus from whatever the user is
        /// typing in.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }

        public IndicatorForm() {
            Text = "telravia 원격 도우미"; Icon = App.Icon;
            FormBorderStyle = FormBorderStyle.FixedToolWindow; TopMost = true; ShowInTaskbar = false;
            BackColor = Color.White; ClientSize = new Size(320, 96);
            StartPosition = FormStartPosition.Manual;
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            // Placed 12 pixels in from the bottom-right corner of the primary screen's working
            // area. Width and Height already include the border here, because ClientSize was set
            // earlier.
            Location = new Point(wa.Right - Width - 12, wa.Bottom - Height - 12);
            text.Font = Ui.F(15, true); text.ForeColor = Ui.Ink; text.SetBounds(14, 10, 292, 26);
            block.Font = Ui.F(14); block.SetBounds(14, 46, 140, 38);
            // Only flips HostCenter.AllowInput. The button's own label changes when SetText is
            // next called.
            block.Click += delegate { HostCenter.SetAllowInput(!HostCenter.AllowInput); };
            Btn end = new Btn("연결 끊기", BtnKind.Primary);
            end.Font = Ui.F(14, true); end.SetBounds(166, 46, 140, 38);
            end.Click += delegate { HostCenter.CloseAll(); };
            Controls.AddRange(new Control[] { text, block, end });
            // 여기에 끌어다 놓은 파일은 보고 있는 모든 사람에게 간다.
            AllowDrop = true;
            // Only file drops set a Copy effect. Anything else leaves the effect at None, so
            // Windows refuses the drop.
            DragEnter += delegate(object s, DragEventArgs e) { if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy; };
            DragDrop += delegate(object s, DragEventArgs e) { var paths = e.Data.GetData(DataFormats.FileDrop) as string[]; if (paths != null) HostCenter.SendFiles(paths); };
        }

        public void SetText(string s) {
            text.Text = s;
            // The label shows the action the button would take: "block" while input is allowed,
            // "allow" while it is blocked.
            block.Text = HostCenter.AllowInput ? "조작 막기" : "조작 허용";
        }
    }
}
