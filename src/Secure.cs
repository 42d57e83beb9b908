/*
 * Seals and opens the messages of one session. Each direction has its own AES key and HMAC key,
 * both derived with HMAC-SHA256 from the ECDH secret, the handshake transcript and a direction
 * label, so what one end seals only the other end opens. A sealed message is a 64-bit sequence
 * number, a random IV, the AES-CBC ciphertext and the first 16 bytes of an HMAC-SHA256 over all
 * of them (encrypt-then-MAC). Over the WebSocket, Open wants the numbers one after another, so a
 * dropped, repeated or reordered message throws; the datagram variant takes any number it has not
 * seen within the last 64.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace VeldaFen
{
    internal sealed class Secure
    {
        private const int Tag = 16;
        private readonly Aes aesOut = Aes.Create(), aesIn = Aes.Create();
        private readonly HMACSHA256 macOut, macIn;
        private readonly bool datagrams;
        private ulong sent, top, seen;   // seen: bit i marks number top - i as opened

        public static byte[] Random(int n)
        {
            var b = new byte[n];
            using (var r = RandomNumberGenerator.Create()) r.GetBytes(b);
            return b;
        }

        public Secure(byte[] shared, byte[] transcript, bool isHost, bool datagrams = false)
        {
            string o = isHost ? "h2v" : "v2h", i = isHost ? "v2h" : "h2v";
            aesOut.Key = Kdf(shared, transcript, o + " enc");
            aesIn.Key = Kdf(shared, transcript, i + " enc");
            macOut = new HMACSHA256(Kdf(shared, transcript, o + " mac"));
            macIn = new HMACSHA256(Kdf(shared, transcript, i + " mac"));
            this.datagrams = datagrams;
        }

        private static byte[] Kdf(byte[] shared, byte[] transcript, string label)
        {
            using (var h = new HMACSHA256(shared))
                return h.ComputeHash(Bytes.Join(Encoding.ASCII.GetBytes(label), transcript));
        }

        public byte[] Seal(byte[] message)
        {
            lock (aesOut)
            {
                byte[] head = new byte[24], iv = Random(16);
                sent++;
                Bytes.U32(head, 0, (uint)(sent >> 32));
                Bytes.U32(head, 4, (uint)sent);
                Buffer.BlockCopy(iv, 0, head, 8, 16);
                byte[] ct;
                using (var e = aesOut.CreateEncryptor(aesOut.Key, iv))
                    ct = e.TransformFinalBlock(message, 0, message.Length);
                byte[] body = Bytes.Join(head, ct);
                return Bytes.Join(body, Bytes.Sub(macOut.ComputeHash(body), 0, Tag));
            }
        }

        public byte[] Open(byte[] box)
        {
            lock (aesIn)
            {
                int n = box.Length - Tag;
                if (n < 40 || (n - 24) % 16 != 0) throw new CryptographicException("짧은 메시지");
                byte[] mac = macIn.ComputeHash(box, 0, n);
                int diff = 0;
                for (int k = 0; k < Tag; k++) diff |= mac[k] ^ box[n + k];
                if (diff != 0) throw new CryptographicException("인증 실패");
                ulong seq = (ulong)Bytes.U32(box, 0) << 32 | Bytes.U32(box, 4);
                if (!Fresh(seq)) throw new CryptographicException("순서 어긋남");
                using (var d = aesIn.CreateDecryptor(aesIn.Key, Bytes.Sub(box, 8, 16)))
                    return d.TransformFinalBlock(box, 24, n - 24);
            }
        }

        private bool Fresh(ulong seq)
        {
            if (!datagrams)
            {
                if (seq != top + 1) return false;
                top = seq;
                return true;
            }
            if (seq > top)
            {
                ulong d = seq - top;
                seen = d >= 64 ? 1 : seen << (int)d | 1;
                top = seq;
                return true;
            }
            ulong back = top - seq;
            if (seq == 0 || back >= 64 || (seen & 1UL << (int)back) != 0) return false;
            seen |= 1UL << (int)back;
            return true;
        }
    }
}
