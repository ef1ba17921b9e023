/*
 * Checks Authenticode signatures on files through WinVerifyTrust and reads the signing
 * certificate's subject and thumbprint. IsTrusted asks Windows to verify the file's signature with
 * no UI and accepts only a zero result. SignerSubject and SignerThumbprint read the certificate
 * separately and return null for unsigned or unreadable files. IsCloudflareSubject parses a
 * subject with SplitDn and UnquoteDn, and accepts it only when a single organization attribute
 * holds the expected name.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace CalteDex
{
    public static class Authenticode
    {
        /// <summary>
        /// The GenericVerifyV2 action selects the standard Authenticode verification policy.
        /// </summary>
        private static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        /// <summary>
        /// Field order and CharSet.Unicode must match the native struct, and cbStruct tells
        /// WinVerifyTrust which layout it was given.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public string pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode, SetLastError = false)]
        private static extern int WinVerifyTrust(IntPtr hwnd,
            [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref WINTRUST_DATA data);

        public static bool IsTrusted(string path)
        {
            WINTRUST_FILE_INFO fileInfo = new WINTRUST_FILE_INFO
            {
                cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)),
                pcwszFilePath = path
            };
            // WINTRUST_DATA holds only a pointer to the file info, so the file info is marshalled
            // into unmanaged memory.
            IntPtr pFile = Marshal.AllocHGlobal(Marshal.SizeOf(fileInfo));
            bool destroy = false;
            try
            {
                // StructureToPtr also allocates an unmanaged copy of the path string. destroy is
                // set only after it succeeds, so DestroyStructure frees that copy and never reads
                // an unwritten block.
                Marshal.StructureToPtr(fileInfo, pFile, false);
                destroy = true;
                WINTRUST_DATA data = new WINTRUST_DATA
                {
                    cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA)),
                    dwUIChoice = 2,                  // WTD_UI_NONE
                    fdwRevocationChecks = 1,         // WTD_REVOKE_NONE
                    dwUnionChoice = 1,               // WTD_CHOICE_FILE
                    pFile = pFile,
                    dwStateAction = 0,               // one-shot verify
                    dwProvFlags = 0x00000080         // WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT
                };
                // Any nonzero result, such as an unsigned file or an untrusted chain, gives false.
                return WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, ref data) == 0;
            }
            finally
            {
                if (destroy) Marshal.DestroyStructure(pFile, typeof(WINTRUST_FILE_INFO));
                Marshal.FreeHGlobal(pFile);
            }
        }

        // The signing certificate, read from the file's Authenticode signature.
        private static X509Certificate2 Signer(string path)
        {
            try
            {
                // CreateFromSignedFile throws CryptographicException for a file without a
                // signature, and that becomes null here.
                var certificate = X509Certificate.CreateFromSignedFile(path);
                return certificate == null ? null : new X509Certificate2(certificate);
            }
            catch (System.Security.Cryptography.CryptographicException) { return null; }
        }

        public static string SignerSubject(string path)
        {
            X509Certificate2 c = Signer(path);
            return c == null ? null : c.Subject;
        }

        // True only when the subject has exactly one O attribute and its value is "Cloudflare, Inc.".
        public static bool IsCloudflareSubject(string subject)
        {
            if (string.IsNullOrWhiteSpace(subject)) return false;
            int organizations = 0;
            bool cloudflare = false;
            foreach (string part in SplitDn(subject))
            {
                int eq = part.IndexOf('=');
                // Attribute names compare case-insensitively after trimming. Parts with no name
                // before '=' are skipped.
                if (eq <= 0 || !string.Equals(part.Substring(0, eq).Trim(), "O", StringComparison.OrdinalIgnoreCase)) continue;
                organizations++;
                // Each O attribute overwrites the flag, but only one can count because exactly one
                // is allowed. Example: CN=App, O="Org, Inc.", C=US yields one O, whose unquoted
                // value Org, Inc. is compared exactly.
                cloudflare = UnquoteDn(part.Substring(eq + 1).Trim()) == "Cloudflare, Inc.";
            }
            // A subject with two O attributes fails even when one of them matches.
            return organizations == 1 && cloudflare;
        }

        private static System.Collections.Generic.List<string> SplitDn(string dn)
        {
            var parts = new System.Collections.Generic.List<string>();
            var current = new System.Text.StringBuilder();
            bool quoted = false;
            for (int i = 0; i < dn.Length; i++)
            {
                char c = dn[i];
                // A backslash and the character after it are copied together, so an escaped comma
                // or quote neither splits nor toggles quoting. The backslash stays in the part.
                if (c == '\\' && i + 1 < dn.Length) { current.Append(c).Append(dn[++i]); continue; }
                if (c == '"') quoted = !quoted;
                // Outside quotes, commas and semicolons both separate attributes. The quote
                // characters themselves are kept for UnquoteDn.
                if ((c == ',' || c == ';') && !quoted) { parts.Add(current.ToString()); current.Clear(); continue; }
                current.Append(c);
            }
            // The last part is always added, so input with no separators yields one part.
            parts.Add(current.ToString());
            return parts;
        }

        private static string UnquoteDn(string v)
        {
            // Strips one pair of surrounding quotes and turns doubled quotes inside into single
            // ones. Unquoted values come back unchanged.
            if (v.Length >= 2 && v[0] == '"' && v[v.Length - 1] == '"') v = v.Substring(1, v.Length - 2).Replace("\"\"", "\"");
            return v;
        }

        public static string SignerThumbprint(string path)
        {
            X509Certificate2 c = Signer(path);
            // The thumbprint is read without IsTrusted's chain check.
            return c == null ? null : c.Thumbprint;
        }
    }
}
