/*
 * Creates the agent's data folder under the machine-wide application data folder, makes sure only
 * SYSTEM and Administrators own it and can write to it, and supplies the fixed paths inside it.
 * HardenDataDir loops up to three times. Each time it first tries to create the folder with a
 * protected descriptor. If the folder already exists, WhyUntrusted inspects it through an open
 * handle: a trusted folder has its contents normalised, and an untrusted one is renamed aside
 * before the next try. Every skipped or changed item is added as a note to the DataDirResult,
 * which the caller logs. Subfolders are created last.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace CalteDex
{
    public static class AgentPaths
    {
        /// <summary>
        /// The directory the installer put the files in. Resolved from the
        /// assembly, not from the working directory, because the service starts
        /// in System32.
        /// </summary>
        public static string ProgramDir => AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// The config file sits beside the binaries, outside the data folder, so HardenDataDir
        /// never inspects or rewrites it.
        /// </summary>
        public static string ConfigPath => Path.Combine(ProgramDir, "agent.config.json");

        /// <summary>
        /// Every data path below is built from this folder, so changing it moves state, log, cache
        /// and staging together.
        /// </summary>
        public static string DataDir =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                         "CalteDex");

        public static string StatePath => Path.Combine(DataDir, "state.json");
        public static string LogPath => Path.Combine(DataDir, "agent.log");
        /// <summary>
        /// cache and mdm are the two subfolders CreateSubfolders makes once the data folder has
        /// passed.
        /// </summary>
        public static string CacheDir => Path.Combine(DataDir, "cache");
        public static string MdmStagingDir => Path.Combine(DataDir, "mdm");

        /// <summary>
        /// Create the data folder and lock it down. Every secret the agent
        /// keeps lives here; inherited permissions are not accepted.
        /// </summary>
        public static DataDirResult HardenDataDir()
        {
            // Passes no extra SID, so only SYSTEM and Administrators count as trusted.
            return HardenDataDir(DataDir, null);
        }

        /// <summary>
        /// Create the data folder and make sure it is owned by SYSTEM or
        /// Administrators and that nobody else can write into it.
        ///
        /// Checking by path would not survive a race: between "is this safe?"
        /// and "use it", a folder could be moved out of the way and a junction
        /// put in its place. The folder would then read as owned by SYSTEM
        /// while state and log went somewhere else.
        ///
        /// So the folder is created with a protected DACL, then everything about
        /// it is read through the handle that was opened against it.
        /// </summary>
        public static DataDirResult HardenDataDir(string dataDir)
        {
            return HardenDataDir(dataDir, null);
        }

        /// <summary>
        /// alsoTrusted lets one more SID pass both as owner and as a DACL entry; both public
        /// overloads pass null.
        /// </summary>
        internal static DataDirResult HardenDataDir(string dataDir, SecurityIdentifier alsoTrusted)
        {
            var res = new DataDirResult();
            // The parent is created with default permissions; only the data folder itself gets the
            // protected DACL.
            var parent = Path.GetDirectoryName(dataDir);
            if (!string.IsNullOrEmpty(parent) && !Directory.Exists(parent))
                Directory.CreateDirectory(parent);

            // Each round either returns, sees the folder vanish, or parks an untrusted folder;
            // after three unsettled rounds startup fails.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                // A true result goes straight to the subfolders without a check; false means the
                // folder was already there and must be inspected.
                if (CreateProtected(dataDir))
                {
                    CreateSubfolders(dataDir, res);
                    return res;
                }

                // Already there. Check it the way nothing can be swapped under
                // the check: without following reparse points, opening the
                // object itself, reading DACL and owner from that handle.
                var problem = WhyUntrusted(dataDir, alsoTrusted);
                if (problem == "")
                    continue;                        // it went away; create again

                // null means owner and DACL passed, but entries left inside from before are
                // rewritten before anything uses them.
                if (problem == null)
                {
                    NormalizeChildren(dataDir, res);
                    CreateSubfolders(dataDir, res);
                    return res;
                }

                res.Notes.Add("existing data folder not trusted (" + problem + "): " + dataDir);
                // The parked name adds a UTC timestamp and a GUID, for example
                // "CalteDex.untrusted-" plus 14 digits, a dash and 32 hex digits, so it cannot
                // collide with an earlier parked copy.
                var parked = Path.Combine(parent ?? "",
                    Path.GetFileName(dataDir) + ".untrusted-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss")
                    + "-" + Guid.NewGuid().ToString("N"));
                try { NativeFile.Rename(dataDir, parked); }
                catch (Win32Exception e)
                {
                    // Do not start on top of it - everything read from there would be
                    // under whoever planted the folder.
                    throw new IOException(
                        "Untrusted data folder could not be moved aside (" + e.Message + "): " + dataDir, e);
                }
                // Only the last parked path is kept if several rounds park a folder.
                res.MovedAsideTo = parked;
                res.Notes.Add("untrusted data folder moved aside to " + parked);
                // The next round decides again: created protected if the name
                // is free, normalised only if it really is owned by SYSTEM or
                // Administrators.
            }
            // Reached only when every round either parked a folder or found it gone.
            throw new IOException("No trusted data folder after 3 attempts (it keeps reappearing): " + dataDir);
        }

        /// <summary>
        /// Compared by value against the owner and each DACL entry; they are the only principals
        /// the normalised DACL grants.
        /// </summary>
        private static readonly SecurityIdentifier SystemSid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        private static readonly SecurityIdentifier AdminsSid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);

        private static bool CreateProtected(string dir)
        {
            // SDDL: owner Builtin Administrators, a protected DACL (P) giving full access (FA) to
            // SYSTEM (SY) and Administrators (BA), inherited by files and subfolders (OICI).
            try { return NativeFile.CreateDirectory(dir, Sd("O:BAD:P(A;OICI;FA;;;SY)(A;OICI;FA;;;BA)")); }
            catch (Win32Exception e)
            {
                // Only ErrorInvalidOwner falls through to the retry without an owner; any other
                // failure becomes an IOException that stops startup.
                if (e.NativeErrorCode != NativeFile.ErrorInvalidOwner) throw new IOException("Data folder could not be created (" + e.Message + "): " + dir, e);
            }
            // An owner that may not be set is left out. WhyUntrusted then
            // looks at what was really created.
            try { return NativeFile.CreateDirectory(dir, Sd("D:P(A;OICI;FA;;;SY)(A;OICI;FA;;;BA)")); }
            catch (Win32Exception e) { throw new IOException("Data folder could not be created (" + e.Message + "): " + dir, e); }
        }

        /// <summary>
        /// Converts SDDL text into the binary descriptor that the native create call takes.
        /// </summary>
        internal static byte[] Sd(string sddl)
        {
            var sd = new RawSecurityDescriptor(sddl);
            var b = new byte[sd.BinaryLength];
            sd.GetBinaryForm(b, 0);
            return b;
        }

        /// <summary>
        /// What keeps the data folder from being trustworthy, judged from the
        /// handle itself - null means it is fine, "" means it is gone and ought
        /// to be created again.
        ///
        /// Reading from a handle to the object is the way to look at the folder
        /// that is there when it is read.
        /// </summary>
        private static string WhyUntrusted(string dir, SecurityIdentifier alsoTrusted)
        {
            int native;
            // Only read-control and attribute-read access are asked for, which is enough to read
            // owner, DACL and file information.
            using (var h = NativeFile.Open(dir, NativeFile.ReadControl | NativeFile.FileReadAttributes, out native))
            {
                // The two error codes treated as missing return "", which tells the caller to
                // create the folder again; any other open failure counts as untrusted.
                if (h.IsInvalid) return (native == NativeFile.ErrorFileNotFound || native == NativeFile.ErrorPathNotFound) ? "" : "cannot be opened, error " + native;
                var info = NativeFile.Info(h);
                // The reparse check comes before any security read, so a junction is rejected
                // whatever its ACL says.
                if (info.IsReparsePoint) return "reparse point";
                if (!info.IsDirectory) return "not a folder";
                HandleSecurity acl;
                try { acl = new HandleSecurity(true, h, AccessControlSections.Access | AccessControlSections.Owner); }
                catch (Exception e) { return "security cannot be read (" + e.GetType().Name + ")"; }

                // The owner passes only through SecureDir.IsTrustedOwner or by equalling
                // alsoTrusted.
                var owner = (SecurityIdentifier)acl.GetOwner(typeof(SecurityIdentifier));
                if (!SecureDir.IsTrustedOwner(owner) && !(alsoTrusted != null && alsoTrusted.Equals(owner)))
                    return "owner " + owner;
                // With an unprotected DACL the parent's ACL could grant access, so this fails even
                // when the owner is fine.
                if (!acl.AreAccessRulesProtected)
                    return "DACL inherits from its parent";
                // The first deny entry, or the first allow entry for any other SID, ends the check
                // with that reason.
                var rules = acl.GetAccessRules(true, true, typeof(SecurityIdentifier))
                    .Cast<AccessRule<FileSystemRights>>().ToList();
                foreach (var rule in rules)
                {
                    var sid = (SecurityIdentifier)rule.IdentityReference;
                    if (rule.AccessControlType != AccessControlType.Allow)
                        return "DACL has a deny entry";
                    if (!sid.Equals(SystemSid) && !sid.Equals(AdminsSid)
                        && !(alsoTrusted != null && alsoTrusted.Equals(sid)))
                        return "DACL grants " + sid;
                }
                // Both SYSTEM and Administrators must also hold full control that applies to the
                // folder itself; for example, an Administrators entry that is read-only or
                // InheritOnly fails here.
                var need = new[] { SystemSid, AdminsSid };
                foreach (var a in need)
                    if (!rules.Any(x => a.Equals(x.IdentityReference)
                        && (x.PropagationFlags & PropagationFlags.InheritOnly) == 0
                        && (x.Rights & FileSystemRights.FullControl) == FileSystemRights.FullControl))
                        return "DACL lacks full control for " + a;
                return null;
            }
        }

        /// <summary>
        /// cache and mdm inherit the protected DACL of the data folder.
        /// </summary>
        private static void CreateSubfolders(string dataDir, DataDirResult r)
        {
            // Failures are only noted: a missing subfolder does not stop startup.
            foreach (var name in new[] { "cache", "mdm" })
            {
                try { Directory.CreateDirectory(Path.Combine(dataDir, name)); }
                catch (UnauthorizedAccessException) { r.Notes.Add("cannot create " + name + " folder: access denied"); }
                catch (IOException e) { r.Notes.Add("cannot create " + name + " folder: " + e.Message); }
            }
        }

        /// <summary>
        /// Inside a trusted folder everything is brought in line: owner
        /// Administrators, a protected DACL for SYSTEM/Administrators, reparse
        /// points removed.
        ///
        /// Files with a second hard link are not rewritten: the other link is
        /// another name for the same object, and changing it here would change
        /// permissions on a file the agent was never meant to touch.
        /// </summary>
        private static void NormalizeChildren(string dir, DataDirResult r)
        {
            string[] names;
            // A listing failure is noted and the method returns, because the folder itself has
            // already passed.
            try { names = Directory.GetFileSystemEntries(dir); }
            catch (Exception e) { r.Notes.Add("cannot list " + dir + " (" + e.GetType().Name + ")"); return; }

            foreach (var p in names)
            {
                int no;
                bool isDir;
                // The handle carries the rights to read and rewrite owner and DACL, so every
                // change goes to the object that was opened, not to a fresh path lookup.
                using (var h = NativeFile.Open(p,
                    NativeFile.ReadControl | NativeFile.WriteDac | NativeFile.WriteOwner | NativeFile.FileReadAttributes, out no))
                {
                    if (h.IsInvalid) { r.Notes.Add("cannot open " + p + ", error " + no); continue; }
                    NativeFile.BY_HANDLE_FILE_INFORMATION info;
                    try { info = NativeFile.Info(h); }
                    catch (Win32Exception e) { r.Notes.Add("cannot read " + p + " (" + e.Message + ")"); continue; }
                    // Reparse points are deleted rather than normalised, and they are never
                    // recursed into.
                    if (info.IsReparsePoint) { DeleteLink(p, info.FileIndex, r); continue; }
                    isDir = info.IsDirectory;
                    // Only files are checked for extra links; directories are rewritten whatever
                    // their link count.
                    if (!isDir && info.nNumberOfLinks > 1) { r.Notes.Add("skipped " + p + ": it has other hard links"); continue; }
                    try
                    {
                        // The owner is set in its own try block; if that fails it is silent and
                        // the DACL step still runs.
                        var o = new HandleSecurity(isDir);
                        o.SetOwner(AdminsSid);
                        o.Apply(h, AccessControlSections.Owner);
                    }
                    catch (Exception) { /* already Administrators, or not permitted */ }
                    try
                    {
                        var s = new HandleSecurity(isDir);
                        // Inherited entries are dropped and only SYSTEM and Administrators are
                        // granted; directories pass these grants on to their contents.
                        s.SetAccessRuleProtection(true, false);
                        var inherit = isDir ? InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit
                                            : InheritanceFlags.None;
                        s.AddAccessRule(new AccessRule<FileSystemRights>(SystemSid, FileSystemRights.FullControl, inherit,
                            PropagationFlags.None, AccessControlType.Allow));
                        s.AddAccessRule(new AccessRule<FileSystemRights>(AdminsSid, FileSystemRights.FullControl, inherit,
                            PropagationFlags.None, AccessControlType.Allow));
                        s.Apply(h, AccessControlSections.Access);
                    }
                    catch (Exception e) { r.Notes.Add("cannot protect " + p + " (" + e.GetType().Name + ")"); }
                }
                // Recursion runs after the handle is closed and goes depth-first through every
                // subfolder.
                if (isDir) NormalizeChildren(p, r);
            }
        }

        // Removes the link the handle was opened on, and only if it is still
        // there - a path can be refilled between the listing and now.
        private static void DeleteLink(string p, ulong fileIndex, DataDirResult r)
        {
            int no;
            // A fresh handle is opened so that the check and the delete refer to the same object.
            using (var h = NativeFile.Open(p, NativeFile.Delete | NativeFile.FileReadAttributes, out no))
            {
                if (h.IsInvalid) { r.Notes.Add("cannot remove link " + p + ", error " + no); return; }
                try
                {
                    var info = NativeFile.Info(h);
                    // The entry is deleted only if it is still a reparse point with the file index
                    // seen in NormalizeChildren.
                    if (!info.IsReparsePoint || info.FileIndex != fileIndex)
                    { r.Notes.Add("link " + p + " changed while being removed; left alone"); return; }
                    NativeFile.DeleteOnClose(h);
                    // The note is added only after DeleteOnClose returned without throwing.
                    r.Notes.Add("removed link " + p);
                }
                catch (Win32Exception e) { r.Notes.Add("cannot remove link " + p + " (" + e.Message + ")"); }
            }
        }
    }
}
