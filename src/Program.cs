/*
 * Starts the program: reads the command line, hands a second start of the same profile over to the
 * copy that already runs, then loads the settings, comes online and runs the main window. The
 * running copy listens on a loopback port it writes into the settings folder; a later start that
 * reaches it leaves the link's number in LinkProtocol.PendingFile and exits.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

namespace VeldaFen
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            bool hidden = false;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--tray") hidden = true;
                else if (args[i] == "--nop2p") Peer.NoP2P = true;
                else if (args[i] == "--profile" && i + 1 < args.Length) Settings.Profile = args[++i];
                else if (args[i] == "--server" && i + 1 < args.Length) Settings.Server = args[++i];
                else if (LinkProtocol.HelpTarget(args[i]) != "") App.HelpTo = LinkProtocol.HelpTarget(args[i]);
            }
            if (HandOver()) return;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Settings.Load();
            using (Bitmap b = Ui.Logo()) App.Icon = Icon.FromHandle(b.GetHicon());
            App.Hub = new Hub();
            LinkProtocol.Register();
            // 허브와 업데이트 확인이 알리는 것을 놓치지 않도록 창의 핸들부터 만든다(Handle을 읽으면 만들어진다).
            var main = new MainForm();
            main.StartHidden = hidden;
            IntPtr made = main.Handle;
            App.Hub.Start();
            Updater.Start();
            Listen(main);
            Application.Run(main);
            App.Hub.Stop();
        }

        private static string PortFile { get { return Path.Combine(Settings.Dir, "running.port"); } }

        // 같은 프로필이 이미 켜져 있으면 번호를 넘기고 그 창을 띄우게 한다.
        private static bool HandOver()
        {
            try
            {
                int port = int.Parse(File.ReadAllText(PortFile));
                using (var c = new TcpClient())
                {
                    c.Connect(IPAddress.Loopback, port);
                    if (App.HelpTo != "") File.WriteAllText(LinkProtocol.PendingFile, App.HelpTo);
                    c.GetStream().WriteByte(1);
                }
                return true;
            }
            catch { return false; }
        }

        private static void Listen(MainForm main)
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            File.WriteAllText(PortFile, ((IPEndPoint)l.LocalEndpoint).Port.ToString());
            new Thread(delegate()
            {
                for (;;)
                {
                    try
                    {
                        using (TcpClient c = l.AcceptTcpClient())
                            if (c.GetStream().ReadByte() == 1) main.BeginInvoke(new MethodInvoker(main.ShowFromOtherStart));
                    }
                    catch (Exception e) { Log.Write("다른 실행 " + e.Message); }
                }
            }) { IsBackground = true }.Start();
        }
    }
}
