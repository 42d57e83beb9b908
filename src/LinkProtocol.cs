/*
 * Registers the app for the current user as the handler for links that begin with Scheme, and
 * pulls the help number out of such a link when it arrives as a command-line argument.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace VeldaFen {

    // priredor-remote:번호(9자리) 라고 된 링크로 들어온다.
    // 문 여는 법을 Windows에 알려 두고, 실행할 때 붙은 문구로 번호까지 받는다.
    internal static class LinkProtocol {
        public static void Register() {
            try {
                string me = System.Windows.Forms.Application.ExecutablePath;
                // Writing under the current user's Classes key needs no admin rights; the empty
                // URL Protocol value marks the key as a link handler, and the quoted %1 passes the
                // whole link as one argument.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey("Software\\Classes\\" + Scheme)) {
                    k.SetValue("", "URL:telravia 원격 도우미");
                    k.SetValue("URL Protocol", "");
                    using (RegistryKey c = k.CreateSubKey(@"shell\open\command"))
                        c.SetValue("", "\"" + me + "\" \"%1\"");
                }
            } catch (Exception e) { Log.Write("링크 등록 " + e.Message); }
        }
        public static void Unregister() { try { Registry.CurrentUser.DeleteSubKeyTree("Software\\Classes\\" + Scheme, false); } catch { } }

        // 링크에서 도움 번호. 아니면 비어 있다
        public static string HelpTarget(string arg) {
            if (arg == null || !arg.StartsWith(Scheme + ":", StringComparison.OrdinalIgnoreCase)) return "";
            // The substring still holds the colon; the result of Settings.OnlyDigits is accepted
            // only when exactly 9 characters long, otherwise an empty string comes back.
            string id = Settings.OnlyDigits(arg.Substring(Scheme.Length));
            return id.Length == 9 ? id : "";
        }

        public static string PendingFile { get { return Path.Combine(Settings.Dir, "pending-help.txt"); } }
        public const string Scheme = "priredor-remote";
    }
}
