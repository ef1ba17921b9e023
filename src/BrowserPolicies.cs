// SKELETON: to be written (issue 5).
using System;
using System.Collections.Generic;
namespace CalteDex
{
    public static class BrowserPolicies
    {
        public static List<string> EnsureBridgeAllowList(IRegistry reg, List<string> origins) { throw new NotImplementedException(); }
        public static List<string> ApplyDoh(IRegistry reg) { throw new NotImplementedException(); }
        public static void RemoveDoh(IRegistry reg) { throw new NotImplementedException(); }
    }
}
