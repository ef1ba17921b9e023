/*
 * Finds the Windows user behind a bridge connection. The IPv4 TCP table with owning process ids
 * (iphlpapi GetExtendedTcpTable) gives the process at the client end of the loopback connection,
 * the row whose local port is the client's and whose remote port is the bridge's; that process's
 * token names the user. Any failure, no row included, gives null.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace CalteDex
{
    public static class TcpOwner
    {
        private const int AfInet = 2;
        private const int TcpTableOwnerPidAll = 5;
        private const uint ErrorInsufficientBuffer = 122;
        private const uint ProcessQueryLimitedInformation = 0x1000;
        private const uint TokenQuery = 0x0008;
        private const uint TokenDuplicate = 0x0002;
        /// <summary>
        /// MIB_TCPROW_OWNER_PID: state, local address, local port, remote address, remote port and
        /// owning pid, a DWORD each. Addresses and ports are in network byte order.
        /// </summary>
        private const int RowSize = 24;

        // Seams for the tests: the raw MIB_TCPTABLE_OWNER_PID bytes, and the user owning a pid.
        internal static Func<byte[]> ReadTable = RealTable;
        internal static Func<int, string> UserOfProcess = RealUser;

        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern uint GetExtendedTcpTable(IntPtr table, ref int size, bool order,
            int af, int tableClass, uint reserved);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr h);

        public static string WindowsUserFor(int clientPort, int serverPort)
        {
            try
            {
                byte[] t = ReadTable();
                if (t == null || t.Length < 4) return null;
                int rows = BitConverter.ToInt32(t, 0);
                for (int i = 0; i < rows && 4 + (i + 1) * RowSize <= t.Length; i++)
                {
                    int o = 4 + i * RowSize;
                    if (t[o + 4] == 127 && Port(t, o + 8) == clientPort &&
                        t[o + 12] == 127 && Port(t, o + 16) == serverPort)
                        return UserOfProcess(BitConverter.ToInt32(t, o + 20));
                }
                return null;
            }
            // On a system without these calls too (DllNotFoundException, EntryPointNotFoundException).
            catch (Exception) { return null; }
        }

        /// <summary>The port is the DWORD's first two bytes, high byte first.</summary>
        private static int Port(byte[] t, int o) { return t[o] << 8 | t[o + 1]; }

        private static byte[] RealTable()
        {
            int size = 0;
            // The first call only asks the size; the table may grow before the next one, so a
            // few rounds are allowed.
            for (int round = 0; round < 4; round++)
            {
                IntPtr buf = size == 0 ? IntPtr.Zero : Marshal.AllocHGlobal(size);
                try
                {
                    uint r = GetExtendedTcpTable(buf, ref size, false, AfInet, TcpTableOwnerPidAll, 0);
                    if (r == 0 && buf != IntPtr.Zero)
                    {
                        var b = new byte[size];
                        Marshal.Copy(buf, b, 0, size);
                        return b;
                    }
                    if (r != ErrorInsufficientBuffer && r != 0) return null;
                }
                finally { if (buf != IntPtr.Zero) Marshal.FreeHGlobal(buf); }
            }
            return null;
        }

        private static string RealUser(int pid)
        {
            IntPtr process = OpenProcess(ProcessQueryLimitedInformation, false, pid);
            if (process == IntPtr.Zero) return null;
            IntPtr token = IntPtr.Zero;
            try
            {
                if (!OpenProcessToken(process, TokenQuery | TokenDuplicate, out token)) return null;
                // WindowsIdentity duplicates the token, so ours is closed below.
                using (var id = new WindowsIdentity(token)) return id.Name;
            }
            finally
            {
                if (token != IntPtr.Zero) CloseHandle(token);
                CloseHandle(process);
            }
        }
    }
}
