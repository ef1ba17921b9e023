/*
 * Writes the Cloudflare client's mdm.xml. The new text goes to a temp file beside it, which gets
 * a protected DACL (SYSTEM, Administrators and an optional extra SID may change it, Users may read
 * it) before one move replaces mdm.xml, so the client never sees a half-written or open file.
 * The DACL and the move go through replaceable delegates.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace CalteDex
{
    public static class MdmFile
    {
        internal static Action<string, SecurityIdentifier> Protect = ProtectFile;
        /// <summary>(from, to): replaces to in one step.</summary>
        internal static Action<string, string> Replace = NativeFile.ReplaceMove;

        public static void Write(string path, string xml, SecurityIdentifier extraFullControl)
        {
            string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(tmp, xml, new UTF8Encoding(false));
                Protect(tmp, extraFullControl);
                Replace(tmp, path);
            }
            finally
            {
                // Only left over when something above failed.
                if (File.Exists(tmp)) File.Delete(tmp);
            }
        }

        private static void ProtectFile(string path, SecurityIdentifier extra)
        {
            int native;
            using (var h = NativeFile.Open(path, NativeFile.ReadControl | NativeFile.WriteDac, out native))
            {
                if (h.IsInvalid) throw new System.ComponentModel.Win32Exception(native);
                var s = new HandleSecurity(false);
                // Nothing inherited from the folder: these entries are the whole DACL.
                s.SetAccessRuleProtection(true, false);
                foreach (var sid in new[]
                {
                    new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                    new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                    extra,
                })
                    if (sid != null)
                        s.AddAccessRule(new AccessRule<FileSystemRights>(sid, FileSystemRights.FullControl, AccessControlType.Allow));
                s.AddAccessRule(new AccessRule<FileSystemRights>(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                    FileSystemRights.Read, AccessControlType.Allow));
                s.Apply(h, AccessControlSections.Access);
            }
        }
    }
}
