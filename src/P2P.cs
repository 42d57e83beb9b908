/*
 * The direct UDP path between the two ends of one session on the same network. Start binds one
 * socket and reports this PC's IPv4 addresses with its port; SetRemote takes the other side's,
 * and probes go to each of them every half second until one is answered. Every datagram is sealed
 * with keys of its own, derived from the session's secret and transcript, and one that does not
 * open is ignored. Ready holds while something has come from the other end within three seconds;
 * keepalives go out every second. A message is split into parts of at most 1200 bytes and joined
 * again on the other side, per channel (video, input, loose); a video message whose parts cannot
 * all arrive is dropped and reported through OnVideoGap. One thread receives, keeps time and runs
 * every callback.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace VeldaFen
{
    internal sealed class P2P : IDisposable
    {
        public Action<byte[]> OnMessage;
        public Action OnVideoGap, OnChanged;

        // 데이터그램 종류: 0 탐색, 1 응답, 2 영상, 3 입력, 4 그 밖
        private const byte Ping = 0, Pong = 1, Video = 2, InputCh = 3, Loose = 4;
        private const int Part = 1200;
        private readonly Secure sec;
        private readonly Socket sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        private readonly object videoGate = new object();
        private volatile List<IPEndPoint> cands = new List<IPEndPoint>();
        private volatile IPEndPoint remote;
        private volatile bool ready, closed;
        private int heard, lastTick, ticks;
        private readonly int[] lastId = new int[3];
        private readonly Joiner[] joins = { new Joiner(), new Joiner(), new Joiner() };

        /// Parts of the newest message on one channel; id is that message's number.
        private sealed class Joiner { public uint Id; public byte[][] Parts; public int Got; }

        public bool Ready { get { return ready; } }

        public P2P(byte[] shared, byte[] transcript, bool isHost)
        {
            sec = new Secure(shared, Bytes.Join(transcript, Encoding.ASCII.GetBytes("p2p")), isHost, true);
        }

        public void Start(Action<List<string>> onCands)
        {
            sock.ReceiveBufferSize = 1 << 22;
            sock.Bind(new IPEndPoint(IPAddress.Any, 0));
            sock.ReceiveTimeout = 250;
            int port = ((IPEndPoint)sock.LocalEndPoint).Port;
            var list = new List<string>();
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                foreach (UnicastIPAddressInformation a in ni.GetIPProperties().UnicastAddresses)
                {
                    byte[] b = a.Address.GetAddressBytes();
                    if (b.Length == 4 && !(b[0] == 169 && b[1] == 254)) list.Add(a.Address + ":" + port);
                }
            new Thread(Loop) { IsBackground = true, Name = "p2p" }.Start();
            onCands(list);
        }

        public void SetRemote(List<string> list)
        {
            var eps = new List<IPEndPoint>();
            foreach (string c in list)
            {
                int i = c.LastIndexOf(':');
                IPAddress ip;
                int port;
                if (i > 0 && IPAddress.TryParse(c.Substring(0, i), out ip) && ip.AddressFamily == AddressFamily.InterNetwork
                    && int.TryParse(c.Substring(i + 1), out port) && port > 0 && port < 65536)
                    eps.Add(new IPEndPoint(ip, port));
            }
            cands = eps;
            foreach (IPEndPoint ep in eps) Put(ep, Ping, 0, 0, 1, null, 0, 0);
        }

        public void SendVideo(byte[] msg) { lock (videoGate) Send(Video, msg); }

        public void SendInput(byte[] msg) { Send(InputCh, msg); }

        public void SendLoose(byte[] msg) { Send(Loose, msg); }

        private void Send(byte kind, byte[] msg)
        {
            IPEndPoint to = remote;
            if (to == null || closed) return;
            uint id = (uint)Interlocked.Increment(ref lastId[kind - Video]);
            int count = Math.Max(1, (msg.Length + Part - 1) / Part);
            for (int i = 0; i < count; i++)
            {
                int off = i * Part;
                Put(to, kind, id, i, count, msg, off, Math.Min(Part, msg.Length - off));
            }
        }

        /// Seals one datagram: kind, message number, part index, part count, then the part.
        private void Put(IPEndPoint to, byte kind, uint id, int index, int count, byte[] msg, int off, int len)
        {
            var d = new byte[9 + len];
            d[0] = kind;
            Bytes.U32(d, 1, id);
            Bytes.U16(d, 5, index);
            Bytes.U16(d, 7, count);
            if (len > 0) Buffer.BlockCopy(msg, off, d, 9, len);
            try
            {
                byte[] s = sec.Seal(d);
                sock.SendTo(s, to);
                // 입력을 잃으면 키가 눌린 채 남을 수 있어 두 번 보낸다(겹친 것은 열 때 걸러진다).
                if (kind == InputCh) sock.SendTo(s, to);
            }
            catch (Exception) { }
        }

        private void Loop()
        {
            var buf = new byte[65536];
            while (!closed)
            {
                try
                {
                    EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    int n = sock.ReceiveFrom(buf, ref from);
                    byte[] d = null;
                    try { d = sec.Open(Bytes.Sub(buf, 0, n)); } catch (Exception) { }
                    if (d != null && d.Length >= 9) Take(d, (IPEndPoint)from);
                }
                catch (SocketException) { }
                catch (ObjectDisposedException) { return; }
                catch (Exception x) { Log.Write("p2p " + x.Message); }
                if (!closed) Tick();
            }
        }

        private void Take(byte[] d, IPEndPoint from)
        {
            heard = Clock.Ms;
            if (d[0] == Ping) { Put(from, Pong, 0, 0, 1, null, 0, 0); return; }
            if (d[0] == Pong)
            {
                remote = from;
                if (!ready) { ready = true; Changed(); }
                return;
            }
            if (d[0] < Video || d[0] > Loose) return;
            Joiner j = joins[d[0] - Video];
            uint id = Bytes.U32(d, 1);
            int index = Bytes.U16(d, 5), count = Bytes.U16(d, 7);
            if (id != j.Id)
            {
                // A part of an older message is late and useless; a newer message ends the
                // unfinished one, and for video a skipped number is a lost frame as well.
                if ((int)(id - j.Id) < 0) return;
                if (d[0] == Video && (j.Parts != null || id - j.Id > 1) && OnVideoGap != null) OnVideoGap();
                j.Id = id; j.Parts = new byte[count][]; j.Got = 0;
            }
            if (j.Parts == null || index >= j.Parts.Length || j.Parts[index] != null) return;
            j.Parts[index] = Bytes.Sub(d, 9);
            if (++j.Got < j.Parts.Length) return;
            byte[] msg = Bytes.Join(j.Parts);
            j.Parts = null;
            if (msg.Length > 0 && OnMessage != null) OnMessage(msg);
        }

        /// Every half second: gives up on a silent other end, then probes or keeps alive.
        private void Tick()
        {
            int now = Clock.Ms;
            if (now - lastTick < 500) return;
            lastTick = now;
            if (ready && now - heard > 3000) { ready = false; Changed(); }
            IPEndPoint r = remote;
            if (!ready) foreach (IPEndPoint ep in cands) Put(ep, Ping, 0, 0, 1, null, 0, 0);
            else if (++ticks % 2 == 0 && r != null) Put(r, Ping, 0, 0, 1, null, 0, 0);
        }

        private void Changed()
        {
            if (OnChanged != null) OnChanged();
        }

        public void Dispose()
        {
            if (closed) return;
            closed = true;
            ready = false;
            sock.Close();
        }
    }
}
