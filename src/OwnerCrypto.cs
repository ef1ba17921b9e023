/*
 * Owner-key cryptography on NIST P-256. Strict decodes canonical base64url and underlies the key
 * and signature checks. Params turns an OwnerKey into curve parameters. Verify accepts a payload
 * if any supplied key verifies its 64-byte signature. Encrypt produces an EscrowBlob by ECIES: an
 * ephemeral ECDH agreement, SHA-256-derived AES and HMAC keys, AES-CBC, then an HMAC over the IV
 * and ciphertext. The blob's CipherHash is the value EscrowPoster expects the server to echo back.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace CalteDex
{
    public sealed class EscrowBlob
    {
        public int V { get; set; } = 1;
        public string Epk { get; set; }
        public string Iv { get; set; }
        public string Ct { get; set; }
        public string Mac { get; set; }

        // Equals the "cipherHash" the server returns on receipt: SHA-256 over
        // ".".Join(epk, iv, ct, mac) as UTF-8, base64url.
        public string CipherHash()
        {
            // A null part is concatenated as an empty string, so a blob with missing fields still
            // hashes, just to a different value.
            using (SHA256 sha = SHA256.Create())
                return Protocol.Base64Url(sha.ComputeHash(Encoding.UTF8.GetBytes(Epk + "." + Iv + "." + Ct + "." + Mac)));
        }
    }

    public static class OwnerCrypto
    {
        // Strict decode: only A-Z a-z 0-9 - _ characters, no padding, empty input decodes to nothing,
        // and the string must re-encode to itself. A .NET Base64 decoder would accept whitespace,
        // padding and lossy unpadded input.
        private static byte[] Strict(string s, int expectedLength)
        {
            if (string.IsNullOrEmpty(s)) return null;
            foreach (char c in s.ToCharArray())
                if (!((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')
                      || c == '-' || c == '_')) return null;
            // A base64 length of 4n+1 cannot encode whole bytes, so it is rejected before
            // decoding. A 32-byte value is always 43 characters and a 64-byte signature 86.
            if (s.Length % 4 == 1) return null;
            byte[] b;
            try { b = Protocol.FromBase64Url(s); }
            catch (FormatException) { return null; }
            // A negative expectedLength skips the length check.
            if (expectedLength >= 0 && b.Length != expectedLength) return null;
            // The round-trip comparison rejects encodings whose unused trailing bits are non-zero,
            // which would otherwise decode to the same bytes as the canonical form.
            return Protocol.Base64Url(b) == s ? b : null;
        }

        public static ECParameters Params(OwnerKey k, string d = null)
        {
            byte[] x = k == null ? null : Strict(k.X, 32);
            byte[] y = k == null ? null : Strict(k.Y, 32);
            // Fails if the key is null or either coordinate is not exactly 32 canonical bytes. The
            // point itself is validated later, when ECDsa or ECDiffieHellman imports it.
            if (x == null || y == null) throw new FormatException("Owner key coordinates are not canonical 32-byte base64url.");
            ECParameters p = new ECParameters {Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint {X = x, Y = y}};
            if (d != null)
            {
                byte[] db = Strict(d, 32);
                if (db == null) throw new FormatException("Private scalar is not canonical 32-byte base64url.");
                p.D = db;
            }
            return p;
        }

        public static bool Verify(IEnumerable<OwnerKey> keys, string payload, string signature)
        {
            try
            {
                if (keys == null || payload == null) return false;
                // 64 bytes is r followed by s, each 32 bytes, which is the format ECDsa.VerifyData
                // expects.
                byte[] sig = Strict(signature, 64);
                if (sig == null) return false;
                byte[] msg = Encoding.UTF8.GetBytes(payload);
                foreach (OwnerKey k in keys)
                {
                    try
                    {
                        using (ECDsa ec = ECDsa.Create(Params(k)))
                            if (ec.VerifyData(msg, sig, HashAlgorithmName.SHA256)) return true;
                    }
                    catch (Exception) { }
                }
                return false;
            }
            catch (Exception) { return false; }
        }

        // ECIES P-256: keys are SHA-256 over the shared secret with byte 1 (encrypt) / 2 (MAC)
        // appended, IV 16 random bytes, epk = ephemeral uncompressed point.
        // iv is a test seam; null draws 16 random bytes.
        public static EscrowBlob Encrypt(OwnerKey escrowKey, string plaintext,
            ECParameters? ephemeral = null, byte[] iv = null)
        {
            using (ECDiffieHellman eph = ephemeral.HasValue
                       ? ECDiffieHellman.Create(ephemeral.Value)
                       : ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256))
            using (ECDiffieHellman rcv = ECDiffieHellman.Create(Params(escrowKey)))
            using (ECDiffieHellmanPublicKey rp = rcv.PublicKey)
            {
                // Each key is SHA-256 over the shared secret followed by the byte shown, giving
                // two independent 32-byte keys. That makes the cipher AES-256.
                byte[] eKey = eph.DeriveKeyFromHash(rp, HashAlgorithmName.SHA256, null, new byte[] {1});
                byte[] mKey = eph.DeriveKeyFromHash(rp, HashAlgorithmName.SHA256, null, new byte[] {2});
                try
                {
                    if (iv == null)
                    {
                        iv = new byte[16];
                        using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(iv);
                    }
                    if (iv.Length != 16) throw new ArgumentException("IV must be 16 bytes.");
                    byte[] ct;
                    using (Aes aes = Aes.Create())
                    {
                        aes.Mode = CipherMode.CBC;
                        aes.Padding = PaddingMode.PKCS7;
                        aes.Key = eKey;
                        aes.IV = iv;
                        using (ICryptoTransform enc = aes.CreateEncryptor())
                        {
                            byte[] pt = Encoding.UTF8.GetBytes(plaintext ?? "");
                            // With PKCS7 the ciphertext is always the next multiple of 16 bytes
                            // above the input. A 20-byte plaintext gives 32 bytes, and a 32-byte
                            // plaintext gives 48.
                            ct = enc.TransformFinalBlock(pt, 0, pt.Length);
                            Array.Clear(pt, 0, pt.Length);
                        }
                    }
                    // The MAC covers the IV followed by the ciphertext, so a changed IV fails
                    // verification as well.
                    byte[] both = new byte[iv.Length + ct.Length];
                    Buffer.BlockCopy(iv, 0, both, 0, iv.Length);
                    Buffer.BlockCopy(ct, 0, both, iv.Length, ct.Length);
                    byte[] tag;
                    using (HMACSHA256 hm = new HMACSHA256(mKey))
                        tag = hm.ComputeHash(both);
                    ECParameters pub = eph.ExportParameters(false);
                    // Uncompressed point encoding is 0x04, then X, then Y, 1 + 32 + 32 = 65 bytes.
                    byte[] epk = new byte[65];
                    epk[0] = 0x04;
                    Buffer.BlockCopy(pub.Q.X, 0, epk, 1, 32);
                    Buffer.BlockCopy(pub.Q.Y, 0, epk, 33, 32);
                    return new EscrowBlob
                    {
                        Epk = Protocol.Base64Url(epk),
                        Iv = Protocol.Base64Url(iv),
                        Ct = Protocol.Base64Url(ct),
                        Mac = Protocol.Base64Url(tag),
                    };
                }
                finally
                {
                    // Derived keys are wiped whether encryption succeeds or throws.
                    Array.Clear(eKey, 0, eKey.Length);
                    Array.Clear(mKey, 0, mKey.Length);
                }
            }
        }

        /// <summary>
        /// A single-key fingerprint, comparable with the heartbeat's trustedKeyFingerprint only
        /// when the trusted list holds just this key.
        /// </summary>
        public static string Fingerprint(OwnerKey k)
        {
            return Report.KeyFingerprint(new List<OwnerKey> {k});
        }
    }
}
