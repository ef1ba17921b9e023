// SKELETON: to be written (issue 5).
using System;
using System.Security.Principal;
namespace CalteDex
{
    public static class SecureDir
    {
        public static bool IsTrustedOwner(SecurityIdentifier owner) { throw new NotImplementedException(); }
        public static bool EnsureTrusted(string dir, ILog log) { throw new NotImplementedException(); }
    }
}
