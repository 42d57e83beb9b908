/*
 * Stands in for the Windows CNG elliptic-curve classes (ECDiffieHellmanCng, CngKey and their
 * enums), which Mono lacks. Only what the key exchange uses: P-256 key pairs through BouncyCastle,
 * public keys in the layout of a CNG ECC public blob (magic "ECK1" and key size 32 as
 * little-endian 32-bit numbers, then X and Y big-endian), and key material that is SHA-256 of the
 * shared secret's X coordinate, as CNG's Hash derivation with SHA-256 gives.
 */
using System.IO;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;

namespace System.Security.Cryptography
{
    internal enum ECDiffieHellmanKeyDerivationFunction { Hash, Hmac, Tls }

    internal sealed class CngAlgorithm
    {
        public static readonly CngAlgorithm Sha256 = new CngAlgorithm();
    }

    internal sealed class CngKeyBlobFormat
    {
        public static readonly CngKeyBlobFormat EccPublicBlob = new CngKeyBlobFormat();
    }

    internal sealed class CngKey : IDisposable
    {
        internal static readonly ECDomainParameters P256 = new ECDomainParameters(ECNamedCurveTable.GetByName("P-256"));
        private const uint Magic = 0x314B4345;   // "ECK1"
        internal ECPublicKeyParameters Pub;

        public static CngKey Import(byte[] blob, CngKeyBlobFormat format)
        {
            if (format != CngKeyBlobFormat.EccPublicBlob || blob.Length != 72
                || BitConverter.ToUInt32(blob, 0) != Magic || BitConverter.ToUInt32(blob, 4) != 32)
                throw new CryptographicException("ECC 공개 키 형식");
            var x = new BigInteger(1, blob, 8, 32);
            var y = new BigInteger(1, blob, 40, 32);
            // ECPublicKeyParameters rejects a point that is not on the curve.
            return new CngKey { Pub = new ECPublicKeyParameters(P256.Curve.CreatePoint(x, y), P256) };
        }

        internal static byte[] Blob(ECPublicKeyParameters pub)
        {
            var q = pub.Q.Normalize();
            var m = new MemoryStream();
            m.Write(BitConverter.GetBytes(Magic), 0, 4);
            m.Write(BitConverter.GetBytes(32), 0, 4);
            m.Write(BigIntegers.AsUnsignedByteArray(32, q.AffineXCoord.ToBigInteger()), 0, 32);
            m.Write(BigIntegers.AsUnsignedByteArray(32, q.AffineYCoord.ToBigInteger()), 0, 32);
            return m.ToArray();
        }

        public void Dispose() { }
    }

    internal sealed class ECDiffieHellmanCngPublicKey
    {
        private readonly byte[] blob;
        internal ECDiffieHellmanCngPublicKey(byte[] b) { blob = b; }
        public byte[] ToByteArray() { return (byte[])blob.Clone(); }
    }

    internal sealed class ECDiffieHellmanCng : IDisposable
    {
        private readonly AsymmetricCipherKeyPair pair;

        public ECDiffieHellmanKeyDerivationFunction KeyDerivationFunction { get; set; }
        public CngAlgorithm HashAlgorithm { get; set; }
        public ECDiffieHellmanCngPublicKey PublicKey { get; private set; }

        public ECDiffieHellmanCng(int keySize)
        {
            if (keySize != 256) throw new CryptographicException("P-256 만 지원");
            var g = new ECKeyPairGenerator();
            g.Init(new ECKeyGenerationParameters(CngKey.P256, new SecureRandom()));
            pair = g.GenerateKeyPair();
            PublicKey = new ECDiffieHellmanCngPublicKey(CngKey.Blob((ECPublicKeyParameters)pair.Public));
        }

        public byte[] DeriveKeyMaterial(CngKey otherPartyPublicKey)
        {
            var a = new ECDHBasicAgreement();
            a.Init(pair.Private);
            byte[] z = BigIntegers.AsUnsignedByteArray(32, a.CalculateAgreement(otherPartyPublicKey.Pub));
            using (var h = SHA256.Create()) return h.ComputeHash(z);
        }

        public void Dispose() { }
    }
}
