/*
 * The look every window shares: the UI font at a pixel size, the palette, the logo, flat buttons in
 * three kinds, and a bordered text box that shows a placeholder while it is empty.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace VeldaFen
{
    /// <summary>
    /// Shared palette and factories that Btn and InputBox read. Each call to F or Logo builds a new
    /// Font or Bitmap that belongs to the caller.
    /// </summary>
    internal static class Ui
    {
        /// <summary>
        /// Line is the border of Plain buttons and of an unfocused InputBox. Blue is both the
        /// Primary fill and the focused InputBox border, so changing one colour changes both uses.
        /// </summary>
        public static readonly Color Ink = Color.FromArgb(25, 31, 40), Sub = Color.FromArgb(107, 118, 132),
            Faint = Color.FromArgb(176, 184, 193), Line = Color.FromArgb(229, 232, 235), Side = Color.FromArgb(247, 248, 250),
            Blue = Color.FromArgb(49, 130, 246), BlueDark = Color.FromArgb(27, 100, 218), Green = Color.FromArgb(3, 178, 108),
            Red = Color.FromArgb(240, 68, 82);

        public static Font F(float px, bool bold = false)
        {
            // GraphicsUnit.Pixel makes px an em size in pixels rather than points, so F(14) gives
            // the same pixel size at any DPI setting.
            return new Font("Malgun Gothic", px, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
        }

        // 그림은 프로그램에 넣어 둔 빈 자리 그림 하나다.
        public static Bitmap Logo()
        {
            // Reads the embedded resource VeldaFen.logo.png. If no resource has that name,
            // GetManifestResourceStream returns null and constructing the Bitmap throws.
            using (var s = typeof(Ui).Assembly.GetManifestResourceStream("VeldaFen.logo.png")) return new Bitmap(s);
        }
    }

    internal enum BtnKind { Primary, Plain, Text }

    // Primary 는 채운 단추, Plain 은 테두리만, Text 는 글자만 있는 단추.
    internal sealed class Btn : Button
    {
        /// <summary>
        /// Two chained choices set the colours, and then the Text kind overrides some of them.
        /// Primary gets a Blue fill, white text and no border. Plain gets a white fill, Ink text
        /// and a one-pixel Line border. Text gets Blue text only.
        /// </summary>
        public Btn(string text, BtnKind kind)
        {
            Text = text;
            FlatStyle = FlatStyle.Flat;
            Cursor = Cursors.Hand;
            FlatAppearance.BorderSize = kind == BtnKind.Plain ? 1 : 0;
            FlatAppearance.BorderColor = Ui.Line;
            BackColor = kind == BtnKind.Primary ? Ui.Blue : Color.White;
            ForeColor = kind == BtnKind.Primary ? Color.White : kind == BtnKind.Text ? Ui.Blue : Ui.Ink;
            // This must come after the BackColor line above, which set White for every kind other
            // than Primary.
            if (kind == BtnKind.Text) { BackColor = Color.Transparent; TextAlign = ContentAlignment.MiddleLeft; Padding = Padding.Empty; }
        }
    }

    /// <summary>
    /// The panel draws the border itself and hosts a borderless TextBox with a placeholder label on
    /// top of it.
    /// </summary>
    internal sealed class InputBox : Panel
    {
        public readonly TextBox Box = new TextBox();
        private readonly Label hint = new Label();

        public InputBox(int px, string placeholder)
        {
            BackColor = Color.White;
            Box.BorderStyle = BorderStyle.None; Box.Font = Ui.F(px); Box.ForeColor = Ui.Ink;
            hint.Text = placeholder; hint.Font = Box.Font; hint.ForeColor = Ui.Faint; hint.AutoSize = true;
            // The label is added first, so it sits above the box and takes clicks over the text
            // area; those clicks are forwarded as focus.
            hint.Click += delegate { Box.Focus(); };
            // Setting Box.Text from code also raises TextChanged, so the hint follows programmatic
            // changes too.
            Box.TextChanged += delegate { hint.Visible = Box.Text == ""; };
            Controls.Add(hint); Controls.Add(Box);
            Paint += delegate(object s, PaintEventArgs e)
            {
                using (var pen = new Pen(Box.Focused ? Ui.Blue : Ui.Line)) e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
            };
            // The border colour depends on Box.Focused, so the panel is repainted whenever focus
            // enters or leaves the box.
            Box.GotFocus += delegate { Invalidate(); };
            Box.LostFocus += delegate { Invalidate(); };
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // The box is centred vertically with a 14-pixel margin on each side. For example, a
            // 300×40 panel with a 23-pixel box gives bounds (14, 8, 272, 23).
            Box.SetBounds(14, (Height - Box.Height) / 2, Width - 28, Box.Height);
            hint.Location = Box.Location;
        }
    }
}
