/*
 * Sends dropped files and folders to a Peer on a background thread. Each file goes out as message
 * 21 with an id, relative name and size, then chunks of up to 48 KiB prefixed by the id as message
 * 22, then message 23. Progress and failures go to the optional note callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace VeldaFen {

    // 파일을 상대 쪽에 보낸다.
    internal static class FileSend {
        static int counter = Environment.TickCount & 0xFFFFFF;

        public static void Start(Peer p, string[] paths, Action<string> note) {
            new Thread(delegate() {
                // 폴더를 끌어다 놓으면 그 아래 것을 하나씩 보낸다.
                foreach (string path in paths) {
                    try {
                        if (Directory.Exists(path)) {
                            // Names keep the dropped folder itself: dropping C:\a\docs gives
                            // basePath C:\a, so C:\a\docs\x\y.txt is sent as docs/x/y.txt; a dead
                            // peer ends the whole thread.
                            string basePath = Path.GetDirectoryName(path.TrimEnd('\\', '/')) ?? "";
                            foreach (string f in Files(path, new List<string>(), note)) {
                                if (!p.Alive) return;
                                string rel = f.Substring(basePath.Length).TrimStart('\\', '/').Replace('\\', '/');
                                // 읽을 수 없는 파일 하나는 건너뛰고 나머지는 계속 보낸다.
                                try { One(p, f, rel, note); }
                                catch (Exception e) { Failed(e, note); }
                            }
                        } else if (File.Exists(path)) {
                            One(p, path, Path.GetFileName(path), note);
                        }
                    } catch (Exception e) {
                        Failed(e, note);
                    }
                }
            }) { IsBackground = true }.Start();
        }

        // 폴더 아래 파일을 모두 모은다. 읽을 수 없는 폴더는 건너뛴다.
        static List<string> Files(string dir, List<string> all, Action<string> note) {
            try {
                all.AddRange(Directory.GetFiles(dir));
                foreach (string d in Directory.GetDirectories(dir)) Files(d, all, note);
            } catch (Exception e) {
                Failed(e, note);
            }
            return all;
        }

        static void Failed(Exception e, Action<string> note) {
            Log.Write("파일 보내기 " + e.Message);
            if (note != null) note("파일을 보내지 못했어요");
        }

        static void One(Peer p, string path, string rel, Action<string> note) {
            FileInfo fi = new FileInfo(path);
            // Ids count up from a tick-based seed and are masked to 31 bits, so they stay
            // non-negative when stored as int in the header.
            uint id = (uint)(Interlocked.Increment(ref counter) & 0x7fffffff);
            var h = new Dictionary<string, object>();
            h["id"] = (int)id; h["name"] = rel;
            h["size"] = fi.Length.ToString();
            p.Send(21, Json.To(h));
            byte[] buf = new byte[48 * 1024];
            long sent = 0;
            int last = -1;
            try {
                using (FileStream f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                    for (int n; (n = f.Read(buf, 0, buf.Length)) > 0 && p.Alive; ) {
                        var pkt = new byte[4 + n];
                        Bytes.U32(pkt, 0, id);
                        Buffer.BlockCopy(buf, 0, pkt, 4, n);
                        p.Send(22, pkt);
                        sent += n;
                        while (p.Pending > 1500000 && p.Alive) Thread.Sleep(5);
                        int pct = fi.Length == 0 ? 100 : (int)(sent * 100 / fi.Length);
                        if (pct != last && note != null) { last = pct; note("보내는 중: " + fi.Name + " " + pct + "%"); }
                    }
                }
            } finally {
                // The end message goes out even when the loop stopped because the peer died, or
                // when opening or reading the file failed, so the receiver closes its stream.
                var end = new byte[4]; Bytes.U32(end, 0, id);
                p.Send(23, end);
            }
        }
    }
}
