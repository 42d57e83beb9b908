/*
 * Every six hours a background thread reads a version file next to the configured server, and if
 * it lists a version above 1.3.5, stores it in Newer. It installs only for a per-user copy with no
 * viewers or sessions open, from an https server: the package is downloaded to the temp folder,
 * its SHA-256 compared with the listed one, then msiexec runs silently and the app restarts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace VeldaFen {

    // 받을 수 있는 새 버전이 있으면 조용히 설치한다. 연결 중에는 설치하지 않는다.
    internal static class Updater {
        static int busy;

        public static string Base {
            get {
                string s = Settings.Server.Trim().Replace("wss://", "https://").Replace("ws://", "http://");
                int i = s.LastIndexOf('/');
                return i > 8 ? s.Substring(0, i + 1) : s + "/";
            }
        }
        public static bool Installed {
            get { return System.Windows.Forms.Application.ExecutablePath.StartsWith(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// Compares dot-separated numbers in turn, counting missing or non-numeric parts as 0: 1.4
        /// beats 1.3.5 because 4 &gt; 3, and 1.3.5 equals 1.3.5.0.
        /// </summary>
        static int Cmp(string a, string b) {
            string[] x = a.Split('.'), y = b.Split('.');
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++) {
                int n = 0, m = 0;
                if (i < x.Length) int.TryParse(x[i], out n);
                if (i < y.Length) int.TryParse(y[i], out m);
                if (n != m) return n.CompareTo(m);
            }
            return 0;
        }

        public static void Start() {
            new Thread(delegate() {
                Thread.Sleep(8000);   // 시작하자마자 무겁게 하지 않는다
                for (;;) {
                    try { Check(); } catch (Exception e) { Log.Write("업데이트 확인 " + e.Message); }
                    Thread.Sleep(6 * 3600000);   // 6시간마다
                }
            }) { IsBackground = true }.Start();
        }

        static void Check() {
            // busy lets only one Check run at a time; any other caller returns at once.
            if (Interlocked.Exchange(ref busy, 1) != 0) return;
            try {
                Dictionary<string, object> v;
                using (WebClient c = new WebClient()) {
                    c.Encoding = Encoding.UTF8;
                    v = Json.From(c.DownloadString(Base + "download/version.json?t=" + DateTime.UtcNow.Ticks));
                }
                string ver = Json.Str(v, "version"), msi = Json.Str(v, "msi"), sha = Json.Str(v, "sha256");
                if (ver == "" || Cmp(ver, "1.3.5") <= 0) return;
                Newer = ver;
                App.RefreshMain();
                // 암호화되지 않은 주소에서 받은 파일은 깔지 않는다
                if (!Installed || !Base.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || msi == "" || msi.IndexOfAny(new char[] { '/', '\\' }) >= 0) return;
                // 버전은 숫자와 점만. 파일 이름과 명령줄에 들어간다
                foreach (char ch in ver) if (!char.IsDigit(ch) && ch != '.') return;
                // 깔다가 실패한 버전은 다시 깔지 않는다
                string tried = Path.Combine(Settings.Dir, "update-tried.txt");
                if (File.Exists(tried) && File.ReadAllText(tried).Trim() == ver) return;

                // 보여 주는 중일 때는 깔지 않는다
                bool busyNow = App.Viewers.Count > 0;
                lock (HostCenter.Sessions) busyNow |= HostCenter.Sessions.Count > 0;
                // While sharing is active the flag is released, then this thread waits 10 minutes
                // and checks again, fetching version.json afresh.
                if (busyNow) { busy = 0; Thread.Sleep(10 * 60000); Check(); return; }

                string path = Path.Combine(Path.GetTempPath(), "priredor-remote-" + ver + ".msi");
                using (WebClient c = new WebClient()) c.DownloadFile(Base + "download/" + msi, path);
                using (SHA256 sh = SHA256.Create())
                using (FileStream f = File.OpenRead(path)) {
                    string got = BitConverter.ToString(sh.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
                    // A mismatched hash returns without writing the tried file, so a later check
                    // downloads again.
                    if (got != sha.ToLowerInvariant()) { Log.Write("업데이트 파일 검사값이 달라서 안 깔았어요"); return; }
                }
                // Written before the install starts, so if installing fails, later checks skip
                // this version at the tried-file test.
                File.WriteAllText(tried, ver);
                Log.Write("업데이트 1.3.5 → " + ver);
                // 끝나면 다시 켠다. 조용히 깔고 할 일은 그것뿐이다
                var psi = new ProcessStartInfo("cmd.exe", "/c start /wait \"\" msiexec /i \"" + path + "\" /qn /norestart & start \"\" \"" +
                    System.Windows.Forms.Application.ExecutablePath + "\" --tray");
                psi.CreateNoWindow = true; psi.UseShellExecute = false;
                // start /wait makes cmd wait for msiexec, and & runs the restart afterwards
                // whether or not the install succeeded.
                Process.Start(psi);
            } finally { busy = 0; }
        }

        public static string Newer = "";
    }
}
