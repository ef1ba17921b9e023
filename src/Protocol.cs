/*
 * Shared wire helpers for the agent's protocol. They build the pipe-joined proof message, produce
 * HMAC-SHA256 signatures as base64url, and convert between bytes and unpadded URL-safe base64.
 * They also convert UTC times to Unix seconds and check filter-state strings. Signing and encoding
 * must match the server byte for byte, so changes here affect every signed request.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace CalteDex
{
    public static class Protocol
    {
        // Fixed so a signature produced elsewhere verifies.
        public const string SignatureHeader = "X-Brivirex-Signature";

        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static string ProofMessage(string nonce, string origin, Guid deviceId,
            string filterState, string windowsUser, long ts)
        {
            // Null parts become empty fields and the device id uses the lowercase hyphenated "D"
            // form. The timestamp is formatted culture-independently, so the same inputs always
            // yield the same string.
            return string.Join("|", new[] {"prove", nonce ?? "", origin ?? "", deviceId.ToString("D"),
                filterState ?? "", windowsUser ?? "", ts.ToString(CultureInfo.InvariantCulture)});
        }

        public static string Sign(byte[] secret, string message)
        {
            return Sign(secret, Encoding.UTF8.GetBytes(message));
        }

        public static string Sign(byte[] secret, byte[] data)
        {
            // A 32-byte HMAC-SHA256 tag, which encodes to 43 base64url characters.
            using (HMACSHA256 h = new HMACSHA256(secret))
                return Base64Url(h.ComputeHash(data));
        }

        public static string Base64Url(byte[] b)
        {
            // Padding is stripped and '+' and '/' are swapped for '-' and '_'. Thirty-two bytes
            // give 44 standard characters ending in one '=', and 43 characters here.
            return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public static byte[] FromBase64Url(string s)
        {
            // C#'s Convert.FromBase64String is strict: url-alphabet characters and missing padding
            // both throw. Normalise to the standard alphabet and restore padding first.
            string b = s.Replace('-', '+').Replace('_', '/');
            // Example: 43 characters get one '=' appended, and 44 get none. A length of 4n+1 gets
            // three '=' and makes Convert throw FormatException. A null input throws before this
            // line.
            return Convert.FromBase64String(b + new string('=', (4 - b.Length % 4) % 4));
        }

        public static long UnixSeconds(DateTime utc)
        {
            // Truncates toward zero. The DateTime kind is not checked, so a local time passed in
            // shifts the result by the UTC offset.
            return (long)(utc - Epoch).TotalSeconds;
        }

        // filterState values "none" / "on" / "off".
        public static bool IsFilterState(string s)
        {
            return s == "none" || s == "on" || s == "off";
        }
    }
}
