// Stand-in for the three CNG types that Hash.VerifyManifest names, compiled into the launcher
// only off Windows: Mono throws NotImplementedException for CNG. The P-256 signature is checked
// with BouncyCastle instead. The compiler prefers these to the imported types (CS0436).
using System;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;

namespace System.Security.Cryptography
{
    internal sealed class CngKeyBlobFormat
    {
        public static readonly CngKeyBlobFormat EccPublicBlob = new CngKeyBlobFormat();
    }

    // The public key from a BCRYPT_ECCKEY_BLOB: magic, coordinate length, X, then Y.
    internal sealed class CngKey : IDisposable
    {
        internal ECPublicKeyParameters Key;

        public static CngKey Import(byte[] keyBlob, CngKeyBlobFormat format)
        {
            if (BitConverter.ToInt32(keyBlob, 0) != 0x31534345) throw new CryptographicException("not a P-256 public key blob");
            int n = BitConverter.ToInt32(keyBlob, 4);
            var curve = SecNamedCurves.GetByName("secp256r1");
            var point = curve.Curve.CreatePoint(new BigInteger(1, keyBlob, 8, n), new BigInteger(1, keyBlob, 8 + n, n));
            return new CngKey { Key = new ECPublicKeyParameters(point, new ECDomainParameters(curve)) };
        }

        public void Dispose() { }
    }

    internal sealed class ECDsaCng : IDisposable
    {
        private readonly CngKey key;

        public ECDsaCng(CngKey key) { this.key = key; }

        // The signature is r then s, 32 bytes each, over the SHA-256 of the data.
        public bool VerifyData(byte[] data, byte[] signature, HashAlgorithmName hashAlgorithm)
        {
            if (signature.Length != 64) return false;
            byte[] digest;
            using (var sha = SHA256.Create()) digest = sha.ComputeHash(data);
            var signer = new ECDsaSigner();
            signer.Init(false, key.Key);
            return signer.VerifySignature(digest, new BigInteger(1, signature, 0, 32), new BigInteger(1, signature, 32, 32));
        }

        public void Dispose() { }
    }
}
