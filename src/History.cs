/*
 * Keeps past help sessions as a CSV file in the settings folder and shows them in a window. Add
 * appends one row per session, writing the header only for a new file; Read parses rows back
 * newest first, and HistoryForm lists them with a minute total. File errors never reach callers:
 * Add logs them and Read returns what it has so far.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace VeldaFen {

    internal static class History {
        static string FilePath { get { return Path.Combine(Settings.Dir, "history.csv"); } }

        public static void Add(DateTime start, string id, string name, int seconds) {
            try {
                bool first = !File.Exists(FilePath);
                // UTF-8 BOM이어야 엑셀에서 한글이 안 깨진다
                using (var w = new StreamWriter(FilePath, true, new UTF8Encoding(true))) {
                    if (first) w.WriteLine("시작,번호,이름,분");
                    // Minutes round to nearest with a floor of 1: 89 seconds gives (89+30)/60 = 1,
                    // 90 gives 2, and 0 still gives 1. The name is quoted with inner quotes
                    // doubled, so commas and quotes in it survive.
                    w.WriteLine(start.ToString("yyyy-MM-dd HH:mm") + "," + Settings.FormatId(id) + ",\"" +
                                (name ?? "").Replace("\"", "\"\"") + "\"," + Math.Max(1, (seconds + 30) / 60));
                }
            } catch (Exception e) { Log.Write("기록 " + e.Message); }
        }

        // 최근 것부터. 없으면 비어 있다
        public static List<string[]> Read() {
            var list = new List<string[]>();
            try {
                if (!File.Exists(FilePath)) return list;
                string[] lines = File.ReadAllLines(FilePath, Encoding.UTF8);
                // Walks backwards so the newest rows come first, and stops at index 1 so the
                // header row is never listed.
                for (int i = lines.Length - 1; i >= 1; i--) {
                    string line = lines[i];
                    // 이름에 쉼표가 있어도 되게, 처음 두 칸과 마지막 칸만 쉼표로 나눈다
                    int c1 = line.IndexOf(','), c2 = line.IndexOf(',', c1 + 1), last = line.LastIndexOf(',');
                    // Rows failing this check are dropped silently; the name has its outer quotes
                    // trimmed and doubled quotes undone, reversing what Add writes.
                    if (c1 >= 0 && c2 >= 0 && last > c2)
                        list.Add(new[] { line.Substring(0, c1), line.Substring(c1 + 1, c2 - c1 - 1),
                                         line.Substring(c2 + 1, last - c2 - 1).Trim('"').Replace("\"\"", "\""), line.Substring(last + 1) });
                }
            } catch { }
            return list;
        }

        public static void OpenFile() {
            // Opens Explorer with the file selected; does nothing when the file is missing or the
            // start fails.
            try { if (File.Exists(FilePath)) System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + FilePath + "\""); } catch { }
        }
    }

    internal sealed class HistoryForm : Form {
        public HistoryForm() {
            Text = "도움 기록"; Icon = App.Icon; StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.White; ClientSize = new Size(620, 460); MinimizeBox = false; ShowInTaskbar = false;

            var lv = new ListView();
            lv.View = View.Details; lv.FullRowSelect = true; lv.BorderStyle = BorderStyle.None;
            lv.Font = Ui.F(15f, false); lv.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            lv.SetBounds(20, 16, 580, 380); lv.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            lv.Columns.Add("언제", 170); lv.Columns.Add("번호", 130); lv.Columns.Add("이름", 190); lv.Columns.Add("시간", 70);
            int total = 0;
            foreach (string[] f in History.Read()) {
                lv.Items.Add(new ListViewItem(new[] { f[0], f[1], f[2], f[3] + "분" }));
                // Only minute values that parse as integers count toward the total; the row is
                // listed either way.
                int m; if (int.TryParse(f[3], out m)) total += m;
            }
            var sum = new Label();
            sum.Text = lv.Items.Count == 0 ? "아직 기록이 없어요." : "모두 " + lv.Items.Count + "번, " + total + "분";
            sum.Font = Ui.F(14f, false); sum.ForeColor = Ui.Sub; sum.AutoSize = true; sum.Location = new Point(22, 418);
            sum.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;

            var open = new Btn("엑셀로 열 파일 보기", BtnKind.Plain);
            open.Font = Ui.F(14f, false); open.SetBounds(430, 408, 170, 38); open.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            open.Click += delegate { History.OpenFile(); };

            Controls.Add(lv); Controls.Add(sum); Controls.Add(open);
        }
    }
}
