/*
 * Holds UI-wide state shared by viewer windows and host sessions, and moves background events onto
 * the main form's thread. Clipboard text, notices, accept prompts and drawings come from session
 * threads and are posted with BeginInvoke, and each call returns quietly when there is no main
 * form. Knock records a request to be connected to, and Connect clears those records when it opens
 * a viewer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace VeldaFen
{
    internal class Knock
    {
        public DateTime When;
        public string Id = "";
        public string Name = "";
    }

    internal static class App
    {
        public static readonly List<ViewerForm> Viewers = new List<ViewerForm>();
        public static readonly List<Knock> Knocks = new List<Knock>();
        public static Icon Icon;
        public static Hub Hub;
        public static MainForm Main;
        public static string HelpTo = "";       // 도움을 요청할 강사 주소
        public static string HelpState = "";    // 도움 요청 상태 문구
        private static AcceptForm asking;

        public static void SetClipboard(string text)
        {
            if (Main == null || string.IsNullOrEmpty(text)) return;
            try
            {
                Main.BeginInvoke((MethodInvoker)delegate
                {
                    // lastClip is set before SetText so that the change notice this causes is
                    // recognised and not sent back out.
                    try { lastClip = text; Clipboard.SetText(text); } catch { }
                });
            }
            catch { }
        }

        private static string lastClip = "";

        public static void ClipboardChanged()
        {
            // Clipboard reads are skipped while nothing is connected in either direction.
            lock (HostCenter.Sessions) { if (Viewers.Count == 0 && HostCenter.Sessions.Count == 0) return; }
            string text;
            try
            {
                if (!Clipboard.ContainsText()) return;
                text = Clipboard.GetText();
            }
            catch { return; }
            // Empty text, text equal to the last one sent or received, and text over 500000
            // characters are not forwarded.
            if (string.IsNullOrEmpty(text) || text == lastClip || text.Length > 500000) return;
            lastClip = text;
            HostCenter.SendClip(text);
            // Iterates a ToArray copy, so changes to Viewers during the loop do not affect it.
            foreach (var v in Viewers.ToArray()) v.SendClip(text);
        }

        public static void Notify(string title, string text)
        {
            if (Main == null) return;
            try { Main.BeginInvoke((MethodInvoker)delegate { Main.Balloon(title, text); }); }
            catch { }
        }

        public static void RefreshMain()
        {
            if (Main == null) return;
            try { Main.BeginInvoke((MethodInvoker)delegate { Main.RefreshAll(); }); } catch { }
        }

        public static void Connect(string id)
        {
            // Knocks from this id are dropped, and an open viewer for it (matched by Tag) is
            // brought forward instead of opening a second one.
            Knocks.RemoveAll(delegate(Knock k) { return k.Id == id; });
            foreach (var v in Viewers)
                if (v.Tag as string == id) { v.Activate(); return; }
            var w = new ViewerForm(Hub, id, "");
            w.Tag = id;
            w.Show();
            if (Main != null) Main.RefreshAll();
        }

        public static void AskAccept(HostSession s, Action<bool> answer)
        {
            // AutoAccept answers yes at once; with no main form, a prompt already open or a failed
            // post, the answer is no, and answer may run on the UI thread.
            if (HostCenter.AutoAccept) { answer(true); return; }
            if (Main == null) { answer(false); return; }
            try
            {
                Main.BeginInvoke((MethodInvoker)delegate
                {
                    if (asking != null && !asking.IsDisposed) { answer(false); return; }
                    asking = new AcceptForm(s, answer);
                    asking.Show();
                });
            }
            catch { answer(false); }
        }

        private static readonly Dictionary<Rectangle, OverlayForm> overlays = new Dictionary<Rectangle, OverlayForm>();

        public static void Draw(Rectangle monitor, int kind, int x, int y)
        {
            if (Main == null) return;
            try
            {
                Main.BeginInvoke((MethodInvoker)delegate
                {
                    OverlayForm f;
                    // Keeps one overlay per monitor rectangle and recreates it once the old one
                    // has been disposed.
                    if (!overlays.TryGetValue(monitor, out f) || f.IsDisposed)
                    {
                        f = new OverlayForm(monitor);
                        overlays[monitor] = f;
                    }
                    f.Add(kind, x, y);
                });
            }
            catch { }
        }

        public static void ClearDrawings()
        {
            // Passes kind 2 at 0,0 to every overlay still open, the same kind a viewer's drawing
            // message can carry.
            foreach (var f in overlays.Values)
                if (!f.IsDisposed) f.Add(2, 0, 0);
        }

        public static void SendHelp()
        {
            // Does nothing without a target or while the hub is offline; HelpState shows progress
            // and is replaced with the result when the knock finishes, and RefreshMain posts the
            // update to the UI thread.
            if (HelpTo == "" || !Hub.Online) return;
            string to = HelpTo;
            HelpState = "요청을 보내는 중…";
            Hub.Knock(to, delegate(bool ok)
            {
                Log.Write("도움 요청 보냄 " + to + " 결과 " + ok);
                HelpState = ok ? "강사에게 도움을 요청했어요. 강사가 연결하면 [허용]을 눌러 주세요."
                               : "지금 강사가 자리에 없어요. 잠시 뒤 [다시 요청]을 눌러 주세요.";
                RefreshMain();
            });
        }
    }
}
