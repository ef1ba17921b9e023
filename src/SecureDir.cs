/*
 * Decides whether a folder can be trusted with files the agent hands to other programs: it must
 * exist, be held by SYSTEM or Administrators, and grant no one else a right to write into it.
 * EnsureTrusted creates a missing folder with the same protected DACL as the data folder and
 * reads owner and DACL through a handle opened on the folder itself, as AgentPaths does.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;

namespace CalteDex
{
    public static class SecureDir
    {
        // Every right that changes the folder, its entries or their security. The two raw bits are
        // GENERIC_ALL and GENERIC_WRITE, which inherit-only entries may carry unmapped.
        private const FileSystemRights WriteRights = FileSystemRights.WriteData | FileSystemRights.AppendData |
            FileSystemRights.WriteExtendedAttributes | FileSystemRights.WriteAttributes |
            FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.Delete |
            FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership | (FileSystemRights)0x50000000;

        public static bool IsTrustedOwner(SecurityIdentifier owner)
        {
            return owner != null &&
                (owner.IsWellKnown(WellKnownSidType.LocalSystemSid) || owner.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid));
        }

        /// <summary>False, with a log line saying why, unless the folder is there and trusted.</summary>
        public static bool EnsureTrusted(string dir, ILog log)
        {
            try
            {
                // Full control for SYSTEM and Administrators only, inherited by what is put inside.
                NativeFile.CreateDirectory(dir, AgentPaths.Sd("D:P(A;OICI;FA;;;SY)(A;OICI;FA;;;BA)"));
                string problem = WhyUntrusted(dir);
                if (problem == null) return true;
                log.Error("Folder not trusted (" + problem + "): " + dir);
            }
            catch (Exception e) { log.Error("Folder could not be checked: " + dir, e); }
            return false;
        }

        private static string WhyUntrusted(string dir)
        {
            int native;
            // Opened without following reparse points, so a link is judged as itself.
            using (var h = NativeFile.Open(dir, NativeFile.ReadControl | NativeFile.FileReadAttributes, out native))
            {
                if (h.IsInvalid) throw new Win32Exception(native);
                var info = NativeFile.Info(h);
                if (info.IsReparsePoint) return "reparse point";
                if (!info.IsDirectory) return "not a folder";
                var acl = new HandleSecurity(true, h, AccessControlSections.Access | AccessControlSections.Owner);
                var owner = (SecurityIdentifier)acl.GetOwner(typeof(SecurityIdentifier));
                if (!IsTrustedOwner(owner)) return "owner " + owner;
                foreach (var rule in acl.GetAccessRules(true, true, typeof(SecurityIdentifier)).Cast<AccessRule<FileSystemRights>>())
                {
                    var sid = (SecurityIdentifier)rule.IdentityReference;
                    // Deny entries only take rights away. CREATOR OWNER is a placeholder, not a
                    // principal: it passes rights on to whoever creates an entry, which already
                    // needs a right this check refuses.
                    if (rule.AccessControlType != AccessControlType.Allow || IsTrustedOwner(sid) ||
                        sid.IsWellKnown(WellKnownSidType.CreatorOwnerSid))
                        continue;
                    if ((rule.Rights & WriteRights) != 0) return "writable by " + sid;
                }
                return null;
            }
        }
    }
}
