// SKELETON: to be written (issue 5).
using System;
using System.Security.Principal;
namespace CalteDex
{
    public static class MdmFile
    {
        public static void Write(string path, string xml, SecurityIdentifier extraFullControl) { throw new NotImplementedException(); }
    }
}
