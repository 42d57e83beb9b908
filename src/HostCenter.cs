/*
 * Receives files into a base folder and holds the host's shared state. FileReceiver turns each
 * incoming name into a relative path that cannot leave that folder. It opens one stream per
 * transfer id on Begin, appends to it on Data and closes it on End, so for any one id those calls
 * must come in that order. HostCenter keeps the session list, the reconnect trust window, the
 * password lockout and the input and file settings, and it copies the session list under its lock
 * before calling each session outside it.
 */
using System;
using System.IO;
using System.Text;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using System.Collections.Generic;

namespace VeldaFen
{
    // ─────────────── 대상 PC 쪽 파일 받기 ───────────────
    internal sealed class FileReceiver
    {
        public string BaseDir;
        /// <summary>
        /// Streams and their relative names share the same transfer id keys, and the lock on files
        /// guards both maps.
        /// </summary>
        readonly Dictionary<uint, FileStream> files = new Dictionary<uint, FileStream>();
        readonly Dictionary<uint, string> names = new Dictionary<uint, string>();
        public FileReceiver(string dir) { BaseDir = dir; }

        /// <summary>
        /// Splits on either slash, drops empty, dot and dot-dot parts, replaces invalid characters
        /// with an underscore and keeps only the last twelve parts, joined with the platform's
        /// separator; for example ../a/b:c. becomes a\b_c on Windows, and a name that leaves
        /// nothing becomes a single fallback name.
        /// </summary>
        public static string SafeRelative(string name)
        {
            var parts = new List<string>();
            foreach (string raw in (name ?? "").Split(new char[]{'/', '\\'}))
            {
                string s = raw.Trim();
                if (s == "" || s == "." || s == "..") continue;
                var sb = new StringBuilder();
                foreach (char c in s) sb.Append(Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0 ? '_' : c);
                string clean = sb.ToString().TrimEnd('.', ' ');        // 끝 점·공백은 Windows가 못 다룸
                if (clean != "") parts.Add(clean);
            }
            if (parts.Count == 0) parts.Add("파일");
            if (parts.Count > 12) parts.RemoveRange(0, parts.Count - 12);
            return string.Join(Path.DirectorySeparatorChar.ToString(), parts.ToArray());
        }

        public void Begin(byte[] p)
        {
            // Byte 0 of the payload is skipped, and the rest is UTF-8 JSON carrying the transfer
            // id and the file name.
            var meta = Json.From(Encoding.UTF8.GetString(p, 1, p.Length - 1));
            uint id = (uint)Json.Int(meta, "id", 0);
            string rel = SafeRelative(Json.Str(meta, "name"));
            string target = Path.GetFullPath(Path.Combine(BaseDir, rel));
            string root = Path.GetFullPath(BaseDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // The trailing separator on root stops a sibling folder whose name only starts with
            // the base name from passing; a rejected target opens no stream, so later Data for
            // that id is dropped.
            if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            string path = target;
            for (int n = 2; File.Exists(path); n++)                       // 같은 이름은 (2) 붙이기
                path = Path.Combine(Path.GetDirectoryName(target),
                    Path.GetFileNameWithoutExtension(target) + " (" + n + ")" + Path.GetExtension(target));
            lock (files)
            {
                // CreateNew throws instead of overwriting if the path appeared after the existence
                // check, and in that case no entry is stored for the id.
                files[id] = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536);
                // Stored relative to the base folder, including any added number, so End can
                // report where the file actually landed.
                names[id] = path.Substring(root.Length);
            }
        }

        public void Data(byte[] p)
        {
            FileStream s;
            // Bytes 1 to 4 hold the transfer id and file data starts at byte 5; the write runs
            // outside the lock, and data for an unknown or rejected id is discarded.
            lock (files) files.TryGetValue(Bytes.U32(p, 1), out s);
            if (s != null) s.Write(p, 5, p.Length - 5);
        }

        /// 닫은 파일의 받는 폴더 기준 상대 경로를 돌려준다
        public string End(byte[] p)
        {
            // Returns null for an unknown id; both entries are removed under the lock before
            // closing, so a late Data for this id finds no stream.
            uint id = Bytes.U32(p, 1);
            FileStream s;
            string rel = null;
            lock (files)
                if (files.TryGetValue(id, out s)) { files.Remove(id); rel = names[id]; names.Remove(id); }
            if (s != null) s.Close();
            return rel;
        }

        public void CloseAll()
        {
            lock (files)
            {
                // Close errors are swallowed so that one broken stream cannot keep the others open
                // or stop the maps from being cleared.
                foreach (FileStream s in files.Values) { try { s.Close(); } catch { } }
                files.Clear();
                names.Clear();
            }
        }
    }

    // ─────────────── 호스트 측 공유 상태 ───────────────
    internal static class HostCenter
    {
        public static readonly List<HostSession> Sessions = new List<HostSession>();
        public static bool AllowInput = true;
        public static bool AutoAccept;
        public static string FileDir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);  // 받은 파일 저장 위치(바탕화면)
        public static Action Changed;

        // 90초 안에 같은 사람의 재연결은 승인창 없이 곧바로 받는다
        static readonly Dictionary<string, DateTime> trusted = new Dictionary<string, DateTime>();
        static DateTime noTrustUntil = DateTime.MinValue;
        public static void Trust(string id)
        {
            // Each call moves the id's window to ninety seconds from now, except during the five
            // seconds after CloseAll.
            if (DateTime.Now < noTrustUntil) return;            // 방금 모두 끊었다 - 잠시 신뢰 없음
            lock (trusted) trusted[id] = DateTime.Now.AddSeconds(90);
        }
        public static bool IsTrusted(string id)
        {
            DateTime until;
            lock (trusted) return trusted.TryGetValue(id, out until) && DateTime.Now < until;
        }

        public static void SetAllowInput(bool on)
        {
            AllowInput = on;
            HostSession[] all;
            lock (Sessions) all = Sessions.ToArray();
            foreach (var s in all) s.SendNotice();
            Fire();
        }

        public static void SendFiles(string[] paths)
        {
            HostSession[] all;
            lock (Sessions) all = Sessions.ToArray();
            foreach (var s in all) FileSend.Start(s, paths, null);
        }

        /// 제어(데이터) WS를 열어 받기 승인한다. 자기 스레드에서 연결한다.
        public static void Accept(Hub hub, string sid, string from)
        {
            new Thread(delegate()
            {
                // Failures while opening or starting the session are only logged, and the
                // background thread does not keep the process alive.
                try { new HostSession(hub.OpenData(sid, "h"), from).Start(); }
                catch (Exception ex) { Log.Write("받기 실패 " + ex.Message); }
            }) { IsBackground = true }.Start();
        }

        // 비밀번호 연속 실패 잠금 - 10분 안에 다섯 번 실패하면 막는다
        static readonly List<DateTime> fails = new List<DateTime>();
        public static bool Locked
        {
            get
            {
                lock (fails)
                {
                    // Failures older than ten minutes are pruned on every read, so the lock lifts
                    // by itself once fewer than five remain inside the window.
                    fails.RemoveAll(delegate(DateTime d) { return (DateTime.Now - d).TotalMinutes > 10; });
                    return fails.Count >= 5;
                }
            }
        }
        public static void Failed() { lock (fails) fails.Add(DateTime.Now); }

        public static void Add(HostSession s) { lock (Sessions) Sessions.Add(s); Fire(); }
        public static void Remove(HostSession s) { bool had; lock (Sessions) had = Sessions.Remove(s); if (had) Fire(); }
        /// <summary>
        /// Copying the delegate first means a handler cleared on another thread between the check
        /// and the call cannot cause a null call.
        /// </summary>
        static void Fire() { Action c = Changed; if (c != null) c(); }

        /// 모두 끊는다. 신뢰 목록도 비우고 5초 동안은 새로 신뢰하지 않는다.
        public static void CloseAll()
        {
            lock (trusted) trusted.Clear();
            noTrustUntil = DateTime.Now.AddSeconds(5);          // 곧 재연결해 오는 세션도 신뢰 못 하게
            HostSession[] all;
            lock (Sessions) all = Sessions.ToArray();
            foreach (var s in all) s.Close();
        }

        /// 클립보드 공유 - 이 컴퓨터에서 복사한 글을 연결된 모든 사람에게 보낸다
        public static void SendClip(string text)
        {
            HostSession[] all;
            lock (Sessions) all = Sessions.ToArray();
            foreach (var s in all) s.Send(4, text);
        }

        /// 이 컴퓨터의 모든 모니터 영역 - 주 모니터를 맨 앞에, 나머지는 왼쪽부터 정렬
        public static Rectangle[] Monitors()
        {
            var scs = new List<Screen>(Screen.AllScreens);
            scs.Sort(delegate(Screen a, Screen b) {
                if (a.Primary != b.Primary) return a.Primary ? -1 : 1;
                // Sorts the primary screen first, then by left edge, then by top for equal left
                // edges; screens at X -1920, 0 (primary) and 1920 come out as 0, -1920, 1920.
                return a.Bounds.X == b.Bounds.X ? a.Bounds.Y.CompareTo(b.Bounds.Y) : a.Bounds.X.CompareTo(b.Bounds.X);
            });
            var rv = new Rectangle[scs.Count];
            for (int i = 0; i < rv.Length; i++) rv[i] = scs[i].Bounds;
            return rv;
        }
    }
}
