using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace EvreBex
{
    // Hashing: hex helpers, SHA-256 of files and byte arrays, and the manifest's signature check.
    internal static class Hash
    {
        /// <summary>
        /// Lowercase, two digits per byte. Hash comparisons elsewhere are ordinal, so expected
        /// hashes must be lowercase hex.
        /// </summary>
        public static string Hex(byte[] bytes)
            => string.Concat(bytes.Select(b => b.ToString("x2")));

        /// <summary>
        /// With an odd length, the last character is ignored. A non-hex pair throws
        /// FormatException.
        /// </summary>
        public static byte[] FromHex(string hex)
            => Enumerable.Range(0, hex.Length / 2)
                .Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();

        public static string Sha256File(string path, Action<long> progress = null)
        {
            using (var sha = SHA256.Create())
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024))
            {
                var buf = new byte[4 * 1024 * 1024];
                long total = 0;
                int n;
                while ((n = stream.Read(buf, 0, buf.Length)) > 0)
                {
                    sha.TransformBlock(buf, 0, n, null, 0);
                    total += n;
                    // Reports the running total of bytes read, not each read's size.
                    progress?.Invoke(total);
                }
                // The empty final block closes the hash; a zero-byte file still yields a digest.
                sha.TransformFinalBlock(buf, 0, 0);
                return Hex(sha.Hash);
            }
        }

        public static string Sha256(byte[] data)
        {
            using (var sha = SHA256.Create()) return Hex(sha.ComputeHash(data));
        }

        // The update-signing public key in CNG's import format: "ECS1", key length, then X
        // and Y. The manifest's signature is the raw 64-byte P-256 signature of its JSON.
        public static bool VerifyManifest(byte[] data, byte[] signature)
        {
            // Must decode to 64 bytes: 32 of X, then 32 of Y.
            var point = Convert.FromBase64String(Config.UpdatePublicKey);   // X then Y
            var blob = new byte[8 + point.Length];
            BitConverter.GetBytes(0x31534345).CopyTo(blob, 0);              // BCRYPT_ECDSA_PUBLIC_P256_MAGIC
            // The length is per coordinate: 64 / 2 = 32.
            BitConverter.GetBytes(point.Length / 2).CopyTo(blob, 4);
            point.CopyTo(blob, 8);
            using (var key = System.Security.Cryptography.CngKey.Import(blob,
                System.Security.Cryptography.CngKeyBlobFormat.EccPublicBlob))
            using (var ecdsa = new System.Security.Cryptography.ECDsaCng(key))
                return signature.Length == 64 && ecdsa.VerifyData(data, signature,
                    System.Security.Cryptography.HashAlgorithmName.SHA256);
        }
    }
}
