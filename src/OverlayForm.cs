/*
 * Draws the helper's marks over one screen in a borderless topmost window that never takes focus
 * or clicks. Add turns each incoming point into pixels, appends it to the current stroke and
 * starts a timer; the timer drops old strokes and hides the window once none are left.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace VeldaFen {
    // 내 화면 위에 직원의 표시를 띄운다. 바탕은 통과시킨다.
    // 마우스가 닿지 않게 만들어, 클릭을 가로채지 않는다.
    internal sealed class OverlayForm : Form {
        /// <summary>
        /// Pixels in this color show through because it is also the TransparencyKey, so marks must
        /// never be painted in it.
        /// </summary>
        static readonly Color Key = Color.FromArgb(1, 2, 3);

        class Stroke {
            public List<Point> Pts = new List<Point>();
            public int Last;
        }
        readonly List<Stroke> strokes = new List<Stroke>();
        readonly Timer timer = new Timer();

        protected override bool ShowWithoutActivation { get { return true; } }
        protected override CreateParams CreateParams {
            get {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= 0x08000000 | 0x80000 | 0x80 | 0x20 | 0x08;  // 활성화 안 함, 레이어드, 작업표시줄에 안 나옴, 클릭 통과, 위에 붙음
                return cp;
            }
        }

        public OverlayForm(Rectangle screen) {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            Bounds = screen;
            BackColor = Key; TransparencyKey = Key;
            DoubleBuffered = true;
            timer.Interval = 200;
            // 오래된 선은 지운다. 그리지도 않으니 화면에 남지 않는다
            timer.Tick += delegate {
                // Every 200 ms a stroke is dropped once now minus its Last stamp exceeds 6000, so
                // a line disappears whole, not point by point.
                int now = Clock.Ms;
                int n = strokes.Count;
                strokes.RemoveAll(s => now - s.Last > 6000);
                if (strokes.Count != n) Invalidate();
                if (strokes.Count == 0) { timer.Stop(); Hide(); }
            };
        }

        // kind 0 = 선 시작, 1 = 이어 그리기, 2 = 지우기. 좌표는 그 화면의 폭/높이 분의 1(65535).
        public void Add(int kind, int x, int y) {
            // Clearing leaves the window shown and a running timer running; its next tick finds no
            // strokes, stops itself and hides the window.
            if (kind == 2) { strokes.Clear(); Invalidate(); return; }
            // Maps 0..65535 onto 0..Width-1: on a 1920-wide screen x = 32768 gives 32768 * 1919 /
            // 65535 = 959, and 65535 gives 1919.
            var pt = new Point(x * (Width - 1) / 65535, y * (Height - 1) / 65535);
            // A continue point arriving with no stroke yet starts one instead of failing.
            if (kind == 0 || strokes.Count == 0) strokes.Add(new Stroke());
            Stroke s = strokes[strokes.Count - 1];
            s.Pts.Add(pt); s.Last = Clock.Ms;
            if (!Visible) Show();
            if (!timer.Enabled) timer.Start();
            Invalidate();
        }

        // 테두리 있는 선. 하얀 테두리, 안쪽 빨강. 눈에 잘 띈다
        protected override void OnPaint(PaintEventArgs e) {
            e.Graphics.SmoothingMode = SmoothingMode.None;   // 바탕색 칸을 부드럽게 그리면 자리가 비쳐 튄다
            using (var outline = new Pen(Color.White, 9f))
            using (var inner = new Pen(Color.FromArgb(255, 45, 59), 5f)) {
                outline.StartCap = outline.EndCap = inner.StartCap = inner.EndCap = LineCap.Round;
                outline.LineJoin = inner.LineJoin = LineJoin.Round;
                foreach (Stroke s in strokes) {
                    // DrawLines needs at least two points, so a lone tap becomes an 18-pixel white
                    // dot with a 12-pixel red one inside, matching the 9 and 5 pixel pens.
                    if (s.Pts.Count == 1) {
                        Point p = s.Pts[0];
                        e.Graphics.FillEllipse(Brushes.White, p.X - 9, p.Y - 9, 18, 18);
                        using (var b = new SolidBrush(inner.Color)) e.Graphics.FillEllipse(b, p.X - 6, p.Y - 6, 12, 12);
                        continue;
                    }
                    var pts = s.Pts.ToArray();
                    e.Graphics.DrawLines(outline, pts);
                    e.Graphics.DrawLines(inner, pts);
                }
            }
        }
    }
}
