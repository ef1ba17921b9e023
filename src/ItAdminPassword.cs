/*
 * Makes the password for the BrivirexIT account. Each character is drawn without bias from a
 * fixed alphabet with the cryptographic generator; the password is escrowed, never typed, so
 * look-alike characters do no harm.
 */
using System.Security.Cryptography;
using System.Text;

namespace CalteDex
{
    public static class ItAdminPassword
    {
        /// <summary>CommandRunner refuses anything shorter than 20 characters.</summary>
        public const int Length = 24;

        // Upper and lower case, digits and symbols, so the local password policy's complexity
        // rule is met by any draw of this length in practice.
        private const string Alphabet =
            "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789!#$%&*+-=?@_";

        public static string New()
        {
            var sb = new StringBuilder(Length);
            var b = new byte[1];
            using (var rng = RandomNumberGenerator.Create())
            {
                // Bytes at or above the largest multiple of the alphabet size are drawn again,
                // so every character is equally likely.
                int limit = 256 - 256 % Alphabet.Length;
                while (sb.Length < Length)
                {
                    rng.GetBytes(b);
                    if (b[0] < limit) sb.Append(Alphabet[b[0] % Alphabet.Length]);
                }
            }
            return sb.ToString();
        }
    }
}
