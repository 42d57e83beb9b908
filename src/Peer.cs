/*
 * Sends typed messages for the control and file sessions, either sealed over the WebSocket link
 * or, for some types, over the local UDP path once it is ready. SendPlain exists for the stage
 * before encryption, because Send drops everything until sec is set. StartP2P opens the UDP path
 * and advertises its candidates, and OnP2P passes the other side's candidates in. NewKeyPair and
 * Shared perform the ECDH exchange.
 */
using System;
using System.Text;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Collections.Generic;

namespace VeldaFen
{
    /// 제어·파일 세션이 마주할 상대 - WS 연결 위의 암호화 송신과 근거리 UDP 통로.
    internal abstract class Peer
    {
        protected WsLink link;
        protected Secure sec;
        public P2P Udp;                                   // 근거리 UDP 통로(켜져 있으면)
        // true 이면 근거리 UDP 통로를 열지 않는다
        public static bool NoP2P;

        /// <summary>
        /// Makes sealing and sending one step per message, so concurrent callers cannot interleave
        /// their encrypted frames.
        /// </summary>
        readonly object sendGate = new object();          // 암호화 송신 직렬화

        public bool Alive { get { return link != null && !link.Closed; } }
        public long Pending { get { return link != null ? link.Pending : 0; } }

        /// 암호 전 단계 전용 - 평문으로 보낸다
        protected void SendPlain(byte type, byte[] body)
        {
            link.Send(Bytes.Msg(type, body), false);
        }

        /// 근거리 UDP 통로가 열려 쓸 수 있는지
        public bool Direct
        {
            get { P2P u = Udp; return u != null && u.Ready; }
        }

        public void Send(byte type, byte[] body)
        {
            // Messages are dropped without error until encryption is set up or after the link
            // closes, even when the UDP path is ready.
            if (sec == null || link == null || link.Closed) return;
            P2P u = Udp;
            if (u != null && u.Ready)
            {
                // With UDP ready, type 2 goes only over UDP, types 16, 17, 26 and 18, 3, 6 go over
                // two other UDP channels, and every other type, including candidate message 32,
                // falls through to the sealed link.
                if (type == 2) { u.SendVideo(Bytes.Msg(type, body)); return; }
                if (type == 1) u.SendVideo(Bytes.Msg(type, body));   // 이 종류는 UDP와 WS 양쪽으로 보낸다
                if (type == 16 || type == 17 || type == 26)
                    { u.SendInput(Bytes.Msg(type, body)); return; }
                if (type == 18 || type == 3 || type == 6)
                    { u.SendLoose(Bytes.Msg(type, body)); return; }
            }
            lock (sendGate) link.Send(sec.Seal(Bytes.Msg(type, body)), false);
        }

        /// P2P 시작 - 근거리 UDP 통로를 열고 후보 주소를 상대에게 알린다.
        protected void StartP2P(byte[] shared, byte[] transcript, bool isHost, Action<byte[]> onMessage, Action onGap, Action onChanged)
        {
            if (NoP2P) return;
            try
            {
                var u = new P2P(shared, transcript, isHost);
                u.OnMessage = onMessage; u.OnVideoGap = onGap; u.OnChanged = onChanged;
                // Set before Start so that OnP2P can pass remote candidates on as soon as they
                // arrive.
                Udp = u;
                u.Start(delegate(List<string> cands)
                {
                    var o = new Dictionary<string, object>();
                    o["cands"] = cands; o["v"] = 1;
                    Send(32, Json.To(o));
                });
            }
            catch (Exception ex) { Log.Write("p2p 시작 " + ex.Message); }
        }

        public void OnP2P(byte[] p)
        {
            P2P u = Udp;
            if (u == null) return;
            var o = Json.From(Encoding.UTF8.GetString(p, 1, p.Length - 1));
            var cands = new List<string>();
            object c;
            // Candidates may arrive as any enumerable JSON value; null entries are skipped and the
            // rest are converted to strings.
            if (o.TryGetValue("cands", out c) && c is System.Collections.IEnumerable)
                foreach (object x in (System.Collections.IEnumerable)c)
                    if (x != null) cands.Add(x.ToString());
            u.SetRemote(cands);
        }

        public void Send(byte type, string text) { Send(type, Encoding.UTF8.GetBytes(text)); }

        public virtual void Close()
        {
            P2P u = Udp;
            if (u != null) u.Dispose();
            if (link != null) link.Close();
        }

        protected static byte[] NewKeyPair(out ECDiffieHellmanCng dh)
        {
            dh = new ECDiffieHellmanCng(256);
            // With Hash derivation on SHA-256, Shared returns a 32-byte hash of the raw ECDH
            // secret; the public key is exported as a CNG ECC blob, the same format Shared
            // imports.
            dh.KeyDerivationFunction = ECDiffieHellmanKeyDerivationFunction.Hash;
            dh.HashAlgorithm = CngAlgorithm.Sha256;
            return dh.PublicKey.ToByteArray();
        }
        protected static byte[] Shared(ECDiffieHellmanCng dh, byte[] otherPub)
        {
            using (CngKey k = CngKey.Import(otherPub, CngKeyBlobFormat.EccPublicBlob))
                return dh.DeriveKeyMaterial(k);
        }
    }
}
