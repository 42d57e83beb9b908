// Starts the relay stand-in on a free loopback port for the tests, and gives each test its own
// settings folder.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VeldaFen.Tests
{
    public sealed class Relay : IDisposable
    {
        /// <summary>
        /// This code is passed to the relay as --code. A Hub whose InstructorCode equals it
        /// registers as an instructor.
        /// </summary>
        public const string Code = "teach-1";
        public readonly string Url, Download = Path.Combine(Path.GetTempPath(), "relay-dl-" + Guid.NewGuid().ToString("N"));
        readonly Process proc;

        public Relay()
        {
            Directory.CreateDirectory(Download);
            // Port 0 lets the system pick a free port. The listener is then stopped so the relay
            // can bind that port.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            // Relay.dll is expected in a "relay" folder next to the test assembly.
            string dll = Path.Combine(Path.GetDirectoryName(typeof(Relay).Assembly.Location), "relay", "Relay.dll");
            proc = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" --urls http://127.0.0.1:" + port + " --code " + Code + " --download \"" + Download + "\"")
                { UseShellExecute = false, RedirectStandardOutput = true });
            // Standard output is read and thrown away, so the pipe keeps draining while the relay
            // writes its log.
            proc.OutputDataReceived += delegate { };
            proc.BeginOutputReadLine();
            Url = "ws://127.0.0.1:" + port + "/ws";
            // The constructor tries to connect up to 100 times, 100 ms apart, and returns once the
            // relay accepts. After that it returns anyway.
            for (int i = 0; i < 100; i++)
            {
                try { using (var c = new TcpClient()) { c.Connect(IPAddress.Loopback, port); return; } }
                catch { Thread.Sleep(100); }
            }
        }

        // 한 PC처럼 쓸 설정: 따로 된 설정 폴더와 비밀, 강사 코드.
        internal static void AsPc(string name, bool instructor, string server)
        {
            // A unique profile gives each simulated PC its own settings folder.
            Settings.Profile = "test-" + name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Settings.Server = server;
            // A fresh secret makes the relay hand out a fresh id.
            Settings.Secret = Guid.NewGuid().ToString("N");
            Settings.InstructorCode = instructor ? Code : "";
            Settings.Recents.Clear();
        }

        /// <summary>
        /// Returns only once the Hub reports Online. Until throws TimeoutException if that takes
        /// more than 10 s.
        /// </summary>
        internal static Hub Online(string name, bool instructor, string server)
        {
            AsPc(name, instructor, server);
            var h = new Hub();
            h.Start();
            Until(() => h.Online, 10000);
            return h;
        }

        /// <summary>
        /// Polls every 20 ms and throws TimeoutException once more than ms milliseconds have
        /// passed.
        /// </summary>
        internal static void Until(Func<bool> ok, int ms)
        {
            var sw = Stopwatch.StartNew();
            while (!ok())
            {
                if (sw.ElapsedMilliseconds > ms) throw new TimeoutException();
                Thread.Sleep(20);
            }
        }

        public void Dispose()
        {
            // Kill can throw if the process has already exited, so the exception is ignored.
            try { proc.Kill(); } catch { }
        }
    }
}
