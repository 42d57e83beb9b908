/*
 * Keeps this PC's settings in a JSON file under the user's application data folder and keeps one
 * lasting WebSocket link to the relay server. Settings is static shared state: Load fills it and
 * makes a shared secret if needed, and Remember and Save write it back. Hub reads Settings.Server,
 * Secret and InstructorCode each time it reconnects. Hub sends requests over the link and matches
 * replies to callers by call number or by the one pending knock. It raises Changed, Knocked and
 * Incoming straight from message handling.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace VeldaFen
{
    // 저장되는 곳/모양
    //   %AppData%\PrireDorRemote\settings.json   공유 암호, 화질, 강사 코드, 최근 목록(비밀번호는 암호화 저장)
    //   [시작프로그램] HKCU\Software\Microsoft\Windows\CurrentVersion\Run  PrireDorRemote  트레이로 자동 실행
    internal static class Settings
    {
        /// <summary>
        /// A non-empty profile gives its own folder, so "lab" gives "PrireDorRemote-lab" and
        /// separate settings that run side by side.
        /// </summary>
        public static string Profile = "";   // --profile: 설정 폴더를 따로 씀
        public const string DefaultServer = "wss://relay.example/ws";
        public const string AppName = "telravia 원격 도우미";
        public const string Site = "https://site.example";
        public const string NoticeServer = "https://notice.example";

        public static string Server = DefaultServer;
        public static string Secret = "";
        public static string Quality = "auto";
        public static string InstructorCode = "";     // 설정하면 이 PC도 강사 권한
        public static List<Recent> Recents = new List<Recent>();

        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// Serialises Save only; the static fields themselves are read and written without this
        /// lock.
        /// </summary>
        private static readonly object gate = new object();

        public static string Dir
        {
            get
            {
                // The folder is created on every read, so callers never need to check that it
                // exists.
                string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                        "PrireDorRemote" + (Profile == "" ? "" : "-" + Profile));
                Directory.CreateDirectory(d);
                return d;
            }
        }
        private static string FilePath { get { return Path.Combine(Dir, "settings.json"); } }

        /// <summary>
        /// Values read before an exception stay in place, and the failure is only logged, so a
        /// damaged file leaves the defaults or partial values.
        /// </summary>
        public static void Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    Dictionary<string, object> d = Json.From(File.ReadAllText(FilePath, Encoding.UTF8));
                    Secret = Json.Str(d, "secret");
                    string q = Json.Str(d, "quality"); if (q != "") Quality = q;
                    InstructorCode = Json.Str(d, "code");
                    object rs;
                    // Entries that are not JSON objects, or that have an empty id, are skipped.
                    if (d.TryGetValue("recents", out rs) && rs is System.Collections.IEnumerable)
                    {
                        foreach (object o in (System.Collections.IEnumerable)rs)
                        {
                            Dictionary<string, object> m = o as Dictionary<string, object>;
                            if (m == null) continue;
                            Recent r = new Recent();
                            r.Id = Json.Str(m, "id"); r.Name = Json.Str(m, "name");
                            // A password that cannot be unprotected, for example under another
                            // Windows account, loads as "" and the entry is still kept.
                            r.Pw = Unprotect(Json.Str(m, "pw"));
                            // A missing or bad "when" leaves When at 0, which sorts such an entry
                            // last.
                            long.TryParse(Json.Str(m, "when"), out r.When);
                            if (r.Id != "") Recents.Add(r);
                        }
                    }
                }
            }
            catch (Exception e) { Log.Write("설정 읽기 " + e.Message); }
            // This covers a missing file, a missing secret and a short one. Twenty-four random
            // bytes give 48 hex characters once the dashes are gone, so the new secret passes this
            // check on the next load.
            if (Secret.Length < 32)
            {
                Secret = BitConverter.ToString(Secure.Random(24)).Replace("-", "");
                Save();
            }
        }

        /// <summary>
        /// Passwords are protected again on every save, so the file never holds them in plain form.
        /// </summary>
        public static void Save()
        {
            lock (gate)
            {
                try
                {
                    List<object> rs = new List<object>();
                    foreach (Recent r in Recents)
                    {
                        Dictionary<string, object> m = new Dictionary<string, object>();
                        m["id"] = r.Id; m["name"] = r.Name; m["pw"] = Protect(r.Pw); m["when"] = r.When.ToString();
                        rs.Add(m);
                    }
                    Dictionary<string, object> d = new Dictionary<string, object>();
                    d["secret"] = Secret; d["quality"] = Quality; d["code"] = InstructorCode; d["recents"] = rs;
                    // 쓰는 동안 프로세스가 꺼져도 파일이 비지 않도록 임시 파일에 쓴 뒤 옮겨 담음
                    string tmp = FilePath + ".tmp";
                    File.WriteAllText(tmp, Json.To(d), Encoding.UTF8);
                    // File.Move fails if the target exists, so the old file is deleted first;
                    // between delete and move, only the .tmp file holds the data.
                    if (File.Exists(FilePath)) File.Delete(FilePath);
                    File.Move(tmp, FilePath);
                }
                catch (Exception e) { Log.Write("설정 저장 " + e.Message); }
            }
        }

        /// <summary>
        /// Records an id as just used and saves at once; the list is kept newest first and holds at
        /// most 30 entries.
        /// </summary>
        public static void Remember(string id, string name, string pw)
        {
            Recent r = Recents.Find(delegate(Recent x) { return x.Id == id; });
            if (r == null) { r = new Recent(); r.Id = id; Recents.Add(r); }
            // An existing name is never overwritten, so the first name given for an id stays.
            if (!string.IsNullOrEmpty(name) && r.Name == "") r.Name = name;
            // A null pw keeps the stored password, while "" clears it.
            if (pw != null) r.Pw = pw;
            r.When = DateTime.Now.Ticks;
            // Sorting descending by ticks puts the entry just touched at index 0.
            Recents.Sort(delegate(Recent a, Recent b) { return b.When.CompareTo(a.When); });
            // With 31 entries this removes one, at index 30, which is the oldest.
            if (Recents.Count > 30) Recents.RemoveRange(30, Recents.Count - 30);
            Save();
        }

        // 같은 Windows 계정 안에서만 풀리는 단순 보호(다른 계정에 복사해 가도 풀리지 않음)
        private static string Protect(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            try { return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(s), null, DataProtectionScope.CurrentUser)); }
            catch { return ""; }
        }
        private static string Unprotect(string s)
        {
            // Bad Base64 or data protected under another account both yield "", never an
            // exception.
            if (string.IsNullOrEmpty(s)) return "";
            try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(s), null, DataProtectionScope.CurrentUser)); }
            catch { return ""; }
        }

        // ---------------- 시작 프로그램 ----------------
        public static bool RunAtStartup
        {
            get
            {
                // Only the presence of the value is checked, not whether its path matches this
                // executable.
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey))
                    return k != null && k.GetValue("PrireDorRemote") != null;
            }
            set
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    // Any entry named "VeldaFen" is always removed before writing, so only the
                    // PrireDorRemote entry can remain.
                    k.DeleteValue("VeldaFen", false);
                    if (value) k.SetValue("PrireDorRemote", "\"" + System.Windows.Forms.Application.ExecutablePath + "\" --tray");
                    else k.DeleteValue("PrireDorRemote", false);
                }
            }
        }

        // ---------------- 유틸 ----------------
        // 보기 좋게 3-3-3 으로 묶기 (9자리가 아니면 숫자만 그대로)
        public static string FormatId(string id)
        {
            if (id == null) return "";
            string d = OnlyDigits(id);
            // For example, "123-456-789" becomes digits "123456789" and then "123 456 789";
            // "12345678" is returned as digits only.
            if (d.Length == 9) return d.Substring(0, 3) + " " + d.Substring(3, 3) + " " + d.Substring(6, 3);
            return d;
        }
        public static string OnlyDigits(string s)
        {
            StringBuilder b = new StringBuilder();
            // Only ASCII digits are kept, and null gives "".
            foreach (char c in s ?? "") if (c >= '0' && c <= '9') b.Append(c);
            return b.ToString();
        }
        public static string NewPassword()
        {
            // The 31 symbols leave out i, l, o, 0 and 1.
            const string A = "abcdefghjkmnpqrstuvwxyz23456789";
            byte[] r = Secure.Random(6);
            StringBuilder b = new StringBuilder();
            // Each random byte picks a symbol by remainder, so byte 200 gives 200 % 31 = 14, which
            // is 'r'.
            for (int i = 0; i < 6; i++) b.Append(A[r[i] % A.Length]);
            return b.ToString();
        }
    }

    // -------------------------------------------------------------------
    // 서버 연결 (WebSocket 하나를 계속 유지)
    //   보내는 것: {"t":"reg","secret":"공유 암호"}     받는 것: {"t":"id","id":"9자리","instructor":true|false}
    //             {"t":"call","to":"상대","call":1}     받는 것: {"t":"incoming","sid":"...","from":"..."}  /  {"t":"go","call":1,"sid":"..."}  /  {"t":"err","code":"..."}
    //             {"t":"knock","to":"상대"}             받는 것: {"t":"knock","from":"...","name":"..."}  /  {"t":"knocked","ok":true|false}
    //             {"t":"ping"} (20초마다)
    internal sealed class Hub
    {
        public string Id = "";
        public bool Online;
        public bool Instructor;           // 서버가 판정한 강사 여부
        public Action<string, string> Knocked; // ← (상대 ID, 상대 이름)
        public Action Changed;
        public Action<string, string> Incoming; // ← (세션, 접속자)

        /// <summary>
        /// Call number to callback. An entry is removed by whichever comes first: the go/err reply,
        /// the 8-second timer or a disconnect. So each callback runs at most once through these
        /// paths.
        /// </summary>
        private readonly Dictionary<int, Action<string, string>> calls = new Dictionary<int, Action<string, string>>();
        private int callNo = 0;
        /// <summary>
        /// Only one knock can wait at a time; a new Knock replaces the answer of an earlier one,
        /// which is then never called.
        /// </summary>
        private Action<bool> knockAnswer;
        private WsLink link;
        /// <summary>
        /// Volatile so that Loop sees a Stop made on another thread.
        /// </summary>
        private volatile bool stop;

        public void Start()
        {
            new Thread(Loop) { IsBackground = true, Name = "hub" }.Start();
        }

        // 설정에서 서버 주소를 바꾸고 [저장]하면 바로 다시 연결
        public void Restart() { WsLink l = link; if (l != null) l.Close(); }

        public void Stop() { stop = true; Restart(); }

        /// <summary>
        /// Runs on the background "hub" thread until Stop. Each pass connects, registers, pings
        /// every 20 seconds until the link closes, then cleans up and waits before the next try.
        /// </summary>
        private void Loop()
        {
            int delay = 500;
            while (!stop)
            {
                // The server is read again on every pass, so Restart picks up a changed address.
                string server = Settings.Server.Trim();
                if (server == "") { Thread.Sleep(500); continue; }

                ManualResetEvent done = new ManualResetEvent(false);
                try
                {
                    // Online does not become true here; it only turns true when the server's "id"
                    // reply arrives in OnMessage.
                    WsLink l = WsLink.Connect(server, 8000);
                    link = l;
                    l.OnMessage = OnMessage;
                    l.OnClosed = delegate { done.Set(); };
                    l.Start();
                    Dictionary<string, object> reg = new Dictionary<string, object>();
                    reg["t"] = "reg"; reg["secret"] = Settings.Secret; reg["ver"] = "1.3.5"; reg["code"] = Settings.InstructorCode; reg["name"] = Environment.MachineName;
                    l.SendText(Json.To(reg));
                    // Reset only after the link is up and "reg" is sent. After a closed session
                    // the wait is 500 ms and then 1000 ms for the next failure.
                    delay = 500;
                    while (!done.WaitOne(20000)) l.SendText("{\"t\":\"ping\"}");
                }
                catch (Exception e) { Log.Write("서버 연결 " + e.Message); }
                done.Close();

                // Changed fires only when the state really switches, so a failed connect while
                // already offline raises nothing.
                if (Online) { Online = false; Fire(); }
                FailCalls("offline-me");
                if (stop) break;
                Thread.Sleep(delay);
                // Failed tries wait 500, 1000, 2000, 4000 and then 8000 ms, which stays the cap.
                delay = Math.Min(delay * 2, 8000);
            }
        }

        private void Fire() { Action a = Changed; if (a != null) a(); }

        private void OnMessage(byte[] data, bool text)
        {
            // Binary frames and text that is not JSON are dropped without notice.
            if (!text) return;
            Dictionary<string, object> m;
            try { m = Json.From(Encoding.UTF8.GetString(data)); }
            catch { return; }
            string t = Json.Str(m, "t");
            if (t == "id")
            {
                Id = Json.Str(m, "id");
                // The value is read as a string, so "true" in any letter case counts as
                // instructor.
                Instructor = Json.Str(m, "instructor").ToLowerInvariant() == "true";
                Online = true;
                Fire();
            }
            else if (t == "knock")
            {
                Action<string, string> k = Knocked;
                if (k != null) k(Json.Str(m, "from"), Json.Str(m, "name"));
            }
            else if (t == "knocked")
            {
                // The pending answer is cleared before it is called, so a repeated "knocked"
                // message is ignored.
                Action<bool> a = knockAnswer; knockAnswer = null;
                if (a != null) a(Json.Str(m, "ok").ToLowerInvariant() == "true");
            }
            else if (t == "incoming")
            {
                Action<string, string> i = Incoming;
                if (i != null) i(Json.Str(m, "sid"), Json.Str(m, "from"));
            }
            else if (t == "go" || t == "err")
            {
                // A missing call number gives -1, which never matches because numbers start at 1.
                int call = Json.Int(m, "call", -1);
                Action<string, string> cb = null;
                lock (calls) { if (calls.TryGetValue(call, out cb)) calls.Remove(call); }
                if (cb == null) return;
                if (t == "go") cb(Json.Str(m, "sid"), null);
                else cb(null, Json.Str(m, "code"));
            }
        }

        private void FailCalls(string code)
        {
            List<Action<string, string>> left;
            // The callbacks are copied and cleared under the lock and then run outside it, so a
            // callback never runs while the lock is held.
            lock (calls) { left = new List<Action<string, string>>(calls.Values); calls.Clear(); }
            foreach (Action<string, string> cb in left) cb(null, code);
        }

        // 연결할 번호를 서버에 알림 → 성공하면 cb(sid, null), 실패하면 cb(null, 오류 코드)
        public void Call(string to, Action<string, string> cb)
        {
            WsLink l = link;
            // While offline, the callback runs at once on the caller's thread with "offline-me";
            // otherwise it runs later from message handling or the timer.
            if (l == null || l.Closed || !Online) { cb(null, "offline-me"); return; }
            int no;
            // Registered before sending, so a fast reply always finds its callback.
            lock (calls) { no = ++callNo; calls[no] = cb; }
            Dictionary<string, object> m = new Dictionary<string, object>();
            m["t"] = "call"; m["to"] = to; m["call"] = no;
            l.SendText(Json.To(m));
            Timer timer = null;
            // Fires once after 8000 ms; if the reply already removed the entry, it finds nothing
            // and only disposes itself.
            timer = new Timer(delegate
            {
                Action<string, string> old = null;
                lock (calls) { if (calls.TryGetValue(no, out old)) calls.Remove(no); }
                if (old != null) old(null, "timeout");
                timer.Dispose();
            }, null, 8000, Timeout.Infinite);
        }

        // 학생의 동의를 구함: answer(true) = 허용, answer(false) = 거절 또는 서버 미연결
        public void Knock(string to, Action<bool> answer)
        {
            WsLink l = link;
            if (l == null || l.Closed || !Online) { answer(false); return; }
            // No timeout applies here; if the server never answers, the answer is never called
            // except by a later Knock replacing it.
            knockAnswer = answer;
            Dictionary<string, object> m = new Dictionary<string, object>();
            m["t"] = "knock"; m["to"] = to; m["name"] = Environment.MachineName;
            l.SendText(Json.To(m));
        }

        public WsLink OpenData(string sid, string role)
        {
            string server = Settings.Server.Trim();
            // Opens a separate link per session: "…/ws" becomes "…/ws?sid=S&role=R", and a server
            // that already has a query gets "&" instead.
            return WsLink.Connect(server + (server.Contains("?") ? "&" : "?") + "sid=" + sid + "&role=" + role, 8000);
        }

        /// <summary>
        /// "offline-me" and "timeout" come from this class; other codes come from server "err"
        /// replies, and unknown ones are shown with the raw code.
        /// </summary>
        public static string ErrorText(string code)
        {
            switch (code)
            {
                case "offline":    return "그 번호의 PC가 꺼져 있거나 원격 도우미가 켜져 있지 않아요.";
                case "student":
                    return "강사만 다른 PC에 연결할 수 있어요. [설정]에 강사 코드를 넣어 주세요.";
                case "self":       return "이 PC의 번호예요. 연결할 다른 PC의 번호를 넣어 주세요.";
                case "slow":       return "연결을 너무 자주 시도했어요. 1분 뒤에 다시 해 주세요.";
                case "offline-me": return "인터넷 연결을 확인해 주세요. 서버에 아직 연결되지 않았어요.";
                case "timeout":    return "응답이 없어요. 잠시 뒤 다시 시도해 주세요.";
                default:           return "연결하지 못했어요. (" + code + ")";
            }
        }
    }
}
