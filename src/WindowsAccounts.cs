/*
 * Manages local Administrators membership by SID and keeps the ItName local account usable. Each
 * public method that takes a SID runs it through CheckSid first, so comparisons use
 * SecurityIdentifier's canonical text. RemoveAdmin applies two guards before NetRemove. It refuses
 * the ItName account's SID, and it refuses when EnabledAdminCountExcluding finds no other enabled,
 * unlocked user member. Group membership comes from the Members delegate and per-member status
 * from Classify or the ClassifyLocal seam, while the counting rule itself lives in CountEnabled.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Security.Principal;

namespace CalteDex
{
    /// <summary>
    /// Unknown is what a failed or unresolvable lookup yields; CountEnabled counts only
    /// EnabledUser, so Unknown adds nothing, just like DisabledUser and Group.
    /// </summary>
    public enum PrincipalKind { EnabledUser, DisabledUser, Group, Unknown }

    // Always uses the "S-1-5-32-544" alias SID, never the localized group name (Windows is localized).
    public interface IWindowsAccounts
    {
        string ItAdminSid();              // the BrivirexIT account's SID, or null if absent
        bool ItAdminEnabled();            // present, enabled and a member of Administrators
        void CreateOrResetItAdmin(string password);
        bool IsAdmin(string sid);
        void RemoveAdmin(string sid);
        void AddAdmin(string sid);
        int EnabledAdminCountExcluding(string sid); // enabled USER members only (groups and disabled members don't count)
    }

    public sealed class WindowsAccounts : IWindowsAccounts
    {
        public const string ItName = "BrivirexIT";
        public const string AdministratorsSid = "S-1-5-32-544";

        private readonly ISystemProbe probe;

        // test seams (NetGroup P/Invoke and per-member principal lookups stay out of tests)
        internal Func<string> FindItSid;
        /// <summary>
        /// When set, EnabledAdminCountExcluding classifies members with this delegate instead of
        /// opening a machine context.
        /// </summary>
        internal Func<string, PrincipalKind> ClassifyLocal;
        internal Func<List<string>> Members = NetGroup.Members;
        internal Action<string> NetAdd = NetGroup.Add;
        internal Action<string> NetRemove = NetGroup.Remove;

        public WindowsAccounts(ISystemProbe probe) { this.probe = probe; }

        private static PrincipalContext Machine() { return new PrincipalContext(ContextType.Machine); }

        // Canonical binary text form (rejects malformed strings such as "S-1-5-99x").
        internal static string CheckSid(string sid)
        {
            // Only strings in numeric "S-1-" form reach the SecurityIdentifier parser, and its
            // Value gives back the canonical text; a parse failure is rethrown with the same
            // message as a bad prefix.
            if (string.IsNullOrEmpty(sid) || !sid.StartsWith("S-1-", StringComparison.Ordinal))
                throw new ArgumentException("not a SID");
            try { return new SecurityIdentifier(sid).Value; }
            catch (ArgumentException) { throw new ArgumentException("not a SID"); }
        }

        /// <summary>
        /// When the FindItSid seam is set, its result is returned as is; otherwise the account is
        /// looked up by SAM name, and null means no such account exists.
        /// </summary>
        public string ItAdminSid()
        {
            if (FindItSid != null) return FindItSid();
            using (PrincipalContext ctx = Machine())
            using (UserPrincipal u = UserPrincipal.FindByIdentity(ctx, IdentityType.SamAccountName, ItName))
                return u == null ? null : u.Sid.Value;
        }

        public bool ItAdminEnabled()
        {
            // Enabled is a nullable bool, so an unknown state counts as disabled; membership is
            // checked through IsAdmin and therefore through Members.
            using (PrincipalContext ctx = Machine())
            using (UserPrincipal u = UserPrincipal.FindByIdentity(ctx, IdentityType.SamAccountName, ItName))
                return u != null && u.Enabled == true && IsAdmin(u.Sid.Value);
        }

        public void CreateOrResetItAdmin(string password)
        {
            if (string.IsNullOrEmpty(password)) throw new ArgumentException("password required");
            using (PrincipalContext ctx = Machine())
            {
                UserPrincipal u = UserPrincipal.FindByIdentity(ctx, IdentityType.SamAccountName, ItName);
                if (u == null) u = new UserPrincipal(ctx)
                {
                    SamAccountName = ItName, Name = ItName,
                    Description = "Company IT administrator (CalteDex)",
                };
                using (u)
                {
                    u.SetPassword(password);
                    u.PasswordNeverExpires = true;
                    // "User cannot change password" (UF_PASSWD_CANT_CHANGE).
                    u.UserCannotChangePassword = true;
                    u.Enabled = true;
                    // Password, flags and Enabled are all set before the one Save, which either
                    // creates a new account or commits the changes to the existing one, keeping
                    // its SID.
                    u.Save();
                    if (u.IsAccountLockedOut()) u.UnlockAccount();
                    // The password and flags are already saved at this point, so a failed group
                    // add leaves the account reset but not an administrator, and the caller sees
                    // InvalidOperationException.
                    try { AddAdmin(u.Sid.Value); }
                    catch (Exception e)
                    {
                        throw new InvalidOperationException("BrivirexIT password was reset but the account " +
                            "could not be added to Administrators (" + e.GetType().Name + ")");
                    }
                }
            }
        }

        public bool IsAdmin(string sid)
        {
            sid = CheckSid(sid);
            return Members().Any(m => string.Equals(m, sid, StringComparison.OrdinalIgnoreCase));
        }

        internal static bool RefusesRemoval(string sid, string itAdminSid)
        {
            // A null IT SID means no such account exists, so no SID is protected.
            return itAdminSid != null && string.Equals(sid, itAdminSid, StringComparison.OrdinalIgnoreCase);
        }

        public void RemoveAdmin(string sid)
        {
            sid = CheckSid(sid);
            // The SID alone drives the refusal: BrivirexIT is never touched even when it is
            // disabled or already removed from the group by someone else.
            if (RefusesRemoval(sid, ItAdminSid()))
                throw new InvalidOperationException("BrivirexIT is never removed from Administrators");
            // The count excludes sid itself, so it asks whether another enabled, unlocked user
            // keeps admin rights. With members A (enabled), B (disabled) and a group, removing B
            // counts A and gives 1. Removing A gives 0 and is refused.
            if (EnabledAdminCountExcluding(sid) < 1)
                throw new InvalidOperationException("no other enabled administrator would remain");
            NetRemove(sid);
        }

        public void AddAdmin(string sid) { NetAdd(CheckSid(sid)); }

        // Enabled, unlocked USER accounts only. Disabled and locked members and groups do not
        // count. A member whose account no longer resolves counts as unknown and is excluded,
        // like any other entry that cannot be verified as an enabled user.
        public int EnabledAdminCountExcluding(string sid)
        {
            sid = CheckSid(sid);
            List<string> members = Members();
            if (ClassifyLocal != null)
                return CountEnabled(members.Select(m => "|" + m), sid, ClassifyLocal);

            // One machine context serves all lookups and is disposed only after CountEnabled
            // returns; this matters because Select is lazy and Classify runs during enumeration.
            using (PrincipalContext ctx = Machine())
                return CountEnabled(members.Select(m => "|" + m), sid, s => Classify(ctx, s));
        }

        internal static int CountEnabled(IEnumerable<string> entries, string excludeSid,
                                         Func<string, PrincipalKind> classify)
        {
            int count = 0;
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string memberEntry in entries)
            {
                // Entries without a bar, or with nothing after it, give an empty SID and are
                // skipped, as is the excluded SID in any letter case.
                int bar = memberEntry.LastIndexOf('|');
                string memberSid = bar < 0 ? "" : memberEntry.Substring(bar + 1);
                if (memberSid == "" || memberSid.Equals(excludeSid, StringComparison.OrdinalIgnoreCase)) continue;
                if (!seen.Add(memberSid)) continue;     // count each distinct account once
                PrincipalKind kind;
                // A throwing classifier cannot abort the count; that member becomes Unknown and
                // adds nothing.
                try { kind = classify(memberSid); } catch (Exception) { kind = PrincipalKind.Unknown; }
                if (kind == PrincipalKind.EnabledUser) count++;
            }
            return count;
        }

        private static PrincipalKind Classify(PrincipalContext ctx, string sid)
        {
            try
            {
                using (UserPrincipal user = UserPrincipal.FindByIdentity(ctx, IdentityType.Sid, sid))
                {
                    if (user == null) return PrincipalKind.Unknown;

                    bool locked;
                    // If lockout status cannot be read, the account is taken as locked, so it is
                    // not counted.
                    try { locked = user.IsAccountLockedOut(); } catch (Exception) { locked = true; }
                    return user.Enabled == true && !locked
                        ? PrincipalKind.EnabledUser : PrincipalKind.DisabledUser;
                }
            }
            catch (Exception) { return PrincipalKind.Unknown; }
        }
    }
}
