// SKELETON: to be written (issue 5).
using System;
using System.Collections.Generic;
namespace CalteDex
{
    public sealed class WindowsProbe : ISystemProbe
    {
        public static string MdmPath => "";
        public static bool IsWarpService(string name) { throw new NotImplementedException(); }
        public WindowsProbe(ILog log) { }
        public string ComputerName() { throw new NotImplementedException(); }
        public List<string> SignedInUsers() { throw new NotImplementedException(); }
        public List<string> Administrators() { throw new NotImplementedException(); }
        public CloudflareStatus Cloudflare() { throw new NotImplementedException(); }
        public string CloudflareService() { throw new NotImplementedException(); }
    }
}
