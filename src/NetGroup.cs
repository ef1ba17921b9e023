/*
 * Changes and lists the members of the local built-in Administrators group through the netapi32
 * local-group functions. Add and Remove share Apply, which turns a SID string into its binary form
 * in unmanaged memory and calls the add or delete function, passed in as the Change delegate.
 * Members lists the group and returns SID strings. Every call looks up the group's name afresh
 * from its well-known SID, and any result code other than success or the tolerated one is thrown
 * as a Win32Exception.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace CalteDex
{
    /// <summary>
    /// Add and remove members of the Administrators alias by SID, through netapi32.
    /// "Already a member" on add and "not a member" on remove count as success, so
    /// re-delivery of the same order is harmless.
    /// </summary>
    internal static class NetGroup
    {
        private const int Success = 0;
        private const int MemberInAlias = 1378;       // ERROR_MEMBER_IN_ALIAS
        private const int MemberNotInAlias = 1377;    // ERROR_MEMBER_NOT_IN_ALIAS
        /// <summary>
        /// Passed as the preferred maximum so that the API allocates a buffer large enough for the
        /// whole list in one call.
        /// </summary>
        private const int MaxPreferredLength = -1;    // MAX_PREFERRED_LENGTH

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetLocalGroupAddMembers(
            string server, string group, int level, ref MemberInfo0 buf, int total);

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetLocalGroupDelMembers(
            string server, string group, int level, ref MemberInfo0 buf, int total);

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetLocalGroupGetMembers(
            string server, string group, int level, out IntPtr buf,
            int prefMax, out int read, out int total, IntPtr resume);

        [DllImport("netapi32.dll")] private static extern int NetApiBufferFree(IntPtr buf);

        /// <summary>
        /// Level 0 member entry: a single pointer to a binary SID.
        /// </summary>
        private struct MemberInfo0 { public IntPtr Sid; }
        /// <summary>
        /// Matches both the add and the delete import, so Apply can take either.
        /// </summary>
        private delegate int Change(string server, string group, int level, ref MemberInfo0 buf, int total);

        /// <summary>
        /// The Administrators alias by its well-known SID, so the name does not have to be
        /// localized. The translated account name carries a domain prefix, so only the part
        /// after the last backslash is used.
        /// </summary>
        private static string GroupName()
        {
            // Translation gives the local account name, such as "BUILTIN\Administrators", in the
            // system's language.
            string full = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null).Translate(typeof(NTAccount)).Value;
            int cut = full.LastIndexOf('\\');
            // Everything after the last backslash is returned. A name without one is returned as
            // is.
            return cut < 0 ? full : full.Substring(cut + 1);
        }

        private static void Check(int code)
        {
            if (code != Success) { throw new Win32Exception(code); }
        }

        private static void Apply(string sid, Change change, int idempotentCode)
        {
            // Throws on a malformed SID string before any unmanaged memory is allocated.
            SecurityIdentifier id = new SecurityIdentifier(sid);
            byte[] raw = new byte[id.BinaryLength];
            id.GetBinaryForm(raw, 0);
            IntPtr p = Marshal.AllocHGlobal(raw.Length);
            try
            {
                Marshal.Copy(raw, 0, p, raw.Length);
                MemberInfo0 m = new MemberInfo0 { Sid = p };
                // A null server means the local computer. Level 0 and a count of 1 pass exactly
                // one entry.
                int code = change(null, GroupName(), 0, ref m, 1);
                // Only the tolerated code is skipped. Every other non-zero code is thrown by
                // Check.
                if (code != idempotentCode) { Check(code); }
            }
            finally { Marshal.FreeHGlobal(p); }
        }

        public static void Add(string sid) { Apply(sid, NetLocalGroupAddMembers, MemberInAlias); }
        /// <summary>
        /// A SID that is not a member counts as removed.
        /// </summary>
        public static void Remove(string sid) { Apply(sid, NetLocalGroupDelMembers, MemberNotInAlias); }

        /// <summary>The current membership of the local alias, as canonical SIDs.</summary>
        public static List<string> Members()
        {
            IntPtr buf;
            int read, total;
            // Reads the whole list in one call, with no resume handle.
            Check(NetLocalGroupGetMembers(null, GroupName(), 0, out buf, MaxPreferredLength, out read, out total, IntPtr.Zero));
            try
            {
                List<string> list = new List<string>();
                int size = Marshal.SizeOf(typeof(MemberInfo0));
                // Only the entries actually read are walked, each one the size of a pointer.
                for (int i = 0; i < read; i++)
                {
                    IntPtr p = Marshal.ReadIntPtr(buf, i * size);
                    // The SID is converted to its canonical string form while the buffer is still
                    // valid. The buffer is freed in finally.
                    list.Add(new SecurityIdentifier(p).Value);
                }
                return list;
            }
            finally { NetApiBufferFree(buf); }
        }
    }
}
