// SKELETON: to be written (issue 6).
using System;
namespace CalteDex
{
    public static class TcpOwner
    {
        public static string WindowsUserFor(int clientPort, int serverPort) { throw new NotImplementedException(); }
    }
}
