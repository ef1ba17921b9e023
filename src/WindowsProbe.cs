/*
 * Reads the machine facts the heartbeat and the status watch report: the computer name, the users
 * with a signed-in Windows session (Remote Desktop Services session list), the members of the
 * local Administrators group, and the Cloudflare WARP client's state. The client counts as
 * installed when its service exists; WARP's connection and the enrolled organisation are asked of
 * warp-cli while the service runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;

namespace CalteDex
{
    public sealed class WindowsProbe : ISystemProbe
    {
        /// <summary>The policy file the Cloudflare client reads.</summary>
        public static string MdmPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Cloudflare", "mdm.xml");

        public static bool IsWarpService(string name)
        {
            return string.Equals(name, "CloudflareWARP", StringComparison.OrdinalIgnoreCase);
        }

        private static string WarpCli =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Cloudflare", "Cloudflare WARP", "warp-cli.exe");

        private readonly ILog log;

        public WindowsProbe(ILog log) { this.log = log; }

        public string ComputerName() { return Environment.MachineName; }

        [StructLayout(LayoutKind.Sequential)]
        private struct WTS_SESSION_INFO
        {
            public int SessionId;
            public IntPtr WinStationName;
            public int State;
        }

        [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool WTSEnumerateSessions(IntPtr server, int reserved, int version, out IntPtr sessions, out int count);

        [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool WTSQuerySessionInformation(IntPtr server, int sessionId, int infoClass, out IntPtr buffer, out int bytes);

        [DllImport("wtsapi32.dll")] private static extern void WTSFreeMemory(IntPtr memory);

        private const int WTSUserName = 5, WTSDomainName = 7;

        private static string SessionText(int sessionId, int infoClass)
        {
            IntPtr buf;
            int bytes;
            if (!WTSQuerySessionInformation(IntPtr.Zero, sessionId, infoClass, out buf, out bytes)) return "";
            try { return Marshal.PtrToStringUni(buf) ?? ""; }
            finally { WTSFreeMemory(buf); }
        }

        /// <summary>DOMAIN\user for every session that has a user, disconnected ones included.</summary>
        public List<string> SignedInUsers()
        {
            IntPtr sessions;
            int count;
            // IntPtr.Zero is this machine's session server.
            if (!WTSEnumerateSessions(IntPtr.Zero, 0, 1, out sessions, out count))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            var users = new List<string>();
            try
            {
                int size = Marshal.SizeOf(typeof(WTS_SESSION_INFO));
                for (int i = 0; i < count; i++)
                {
                    var si = (WTS_SESSION_INFO)Marshal.PtrToStructure(sessions + i * size, typeof(WTS_SESSION_INFO));
                    // The services session and the listeners have no user.
                    string user = SessionText(si.SessionId, WTSUserName);
                    if (user.Length == 0) continue;
                    string name = SessionText(si.SessionId, WTSDomainName) + "\\" + user;
                    if (!users.Contains(name, StringComparer.OrdinalIgnoreCase)) users.Add(name);
                }
            }
            finally { WTSFreeMemory(sessions); }
            return users;
        }

        /// <summary>Account names of the group's members; a SID that no longer resolves stays a SID.</summary>
        public List<string> Administrators()
        {
            var names = new List<string>();
            foreach (string sid in NetGroup.Members())
            {
                try { names.Add(new SecurityIdentifier(sid).Translate(typeof(NTAccount)).Value); }
                catch (IdentityNotMappedException) { names.Add(sid); }
            }
            return names;
        }

        private static ServiceController FindService()
        {
            ServiceController found = null;
            foreach (ServiceController sc in ServiceController.GetServices())
            {
                if (found == null && IsWarpService(sc.ServiceName)) found = sc;
                else sc.Dispose();
            }
            return found;
        }

        /// <summary>The WARP service's status name, or "missing".</summary>
        public string CloudflareService()
        {
            using (ServiceController sc = FindService())
                return sc == null ? "missing" : sc.Status.ToString();
        }

        public CloudflareStatus Cloudflare()
        {
            var st = new CloudflareStatus();
            using (ServiceController sc = FindService())
            {
                st.Installed = sc != null;
                st.ServiceRunning = sc != null && sc.Status == ServiceControllerStatus.Running;
            }
            if (!st.ServiceRunning)
            {
                st.OrganizationError = "service not running";
                return st;
            }
            string status = RunWarpCli("status");
            // "Status update: Connected" is WARP on; anything else, or no answer, is off.
            if (status != null)
                st.Warp = status.IndexOf("Status update: Connected", StringComparison.OrdinalIgnoreCase) >= 0 ? "on" : "off";
            string settings = RunWarpCli("settings");
            if (settings == null) { st.OrganizationError = "warp-cli settings failed"; return st; }
            foreach (string line in settings.Split('\n'))
            {
                int at = line.IndexOf("Organization:", StringComparison.OrdinalIgnoreCase);
                if (at >= 0) { st.Organization = line.Substring(at + "Organization:".Length).Trim(); return st; }
            }
            st.OrganizationError = "no organisation in warp-cli settings";
            return st;
        }

        /// <summary>Standard output of warp-cli, or null when it failed or took over 15 s.</summary>
        private string RunWarpCli(string command)
        {
            try
            {
                // As SYSTEM, warp-cli asks for the terms of service once unless they are accepted.
                var psi = new ProcessStartInfo(WarpCli, "--accept-tos " + command)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true,
                };
                using (Process p = Process.Start(psi))
                {
                    var output = p.StandardOutput.ReadToEndAsync();
                    if (!p.WaitForExit(15000)) { try { p.Kill(); } catch (Exception) { } return null; }
                    return p.ExitCode == 0 ? output.Result : null;
                }
            }
            catch (Exception e)
            {
                log.Error("warp-cli " + command, e);
                return null;
            }
        }
    }
}
