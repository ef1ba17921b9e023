/*
 * The updater program, CalteDex.Updater.exe. The agent copies it into a fresh folder under its
 * cache and starts it from there, because the msi replaces the installed files. The update switch
 * installs a new package quietly, checks that the service runs again, installs the rollback
 * package when either fails, and leaves its verdict in the result file the agent picks up. The
 * uninstall switch waits, so the agent's last result can still go out, then removes the installed
 * agent. msiexec, the service check, the wait and the product lookup go through replaceable
 * delegates. Exit codes are 0 for success, 1 for a failure and 2 for usage errors.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace CalteDex.Updater
{
    public static class Program
    {
        private const string Usage = "Usage: CalteDex.Updater.exe --update \"<new msi>\" \"<rollback msi>\" <version> <id> \"<result file>\"\r\n" +
            "       CalteDex.Updater.exe --uninstall <delay seconds>";

        /// <summary>The agent's service name (AgentService.Name, which this program does not compile).</summary>
        private const string ServiceName = "CalteDex";

        /// <summary>How long the new build has to bring the service back to Running.</summary>
        internal static readonly TimeSpan StartWait = TimeSpan.FromMinutes(2.0);

        /// <summary>
        /// These seams let the update and uninstall paths run against a substitute msiexec,
        /// service check, wait and product lookup instead of the live installer and service
        /// manager.
        /// </summary>
        internal static Func<string, int> RunMsiexec = RealMsiexec;
        internal static Func<TimeSpan, bool> ServiceRuns = WaitForService;
        internal static Action<int> Sleep = seconds => Thread.Sleep(TimeSpan.FromSeconds(seconds));
        internal static Func<string> ProductCode = MsiInterop.InstalledProductCode;

        public static int Main(string[] args)
        {
            return Run(args, Console.Error);
        }

        public static int Run(string[] args, TextWriter error)
        {
            // The argument lists are exactly the two UpdateLauncher writes; anything else is usage.
            int seconds;
            if (args.Length == 6 && args[0] == "--update")
            {
                return Update(args[1], args[2], args[3], args[4], args[5], error);
            }
            if (args.Length == 2 && args[0] == "--uninstall" && int.TryParse(args[1], NumberStyles.None, CultureInfo.InvariantCulture, out seconds))
            {
                return Uninstall(seconds, error);
            }
            error.WriteLine(Usage);
            return 2;
        }

        private static int Update(string newMsi, string rollbackMsi, string version, string id, string resultFile, TextWriter error)
        {
            string status, detail;
            int code = RunMsiexec("/i \"" + newMsi + "\" /qn /norestart");
            if (Succeeded(code) && ServiceRuns(StartWait))
            {
                status = "updated";
                detail = "version " + version + " installed";
            }
            else
            {
                // Either the install failed or the new build does not run: the previous package
                // goes back on.
                string why = Succeeded(code) ? "version " + version + " installed but the service did not start" : "version " + version + " failed to install (msiexec " + code + ")";
                int back = RunMsiexec("/i \"" + rollbackMsi + "\" /qn /norestart");
                status = Succeeded(back) ? "rollback" : "failed";
                detail = why + (Succeeded(back) ? "; rolled back" : "; rollback failed (msiexec " + back + ")");
            }
            try
            {
                // Written aside and moved into place, so the agent never reads half a file.
                string temp = resultFile + ".tmp";
                File.WriteAllText(temp, new JObject { ["id"] = id, ["status"] = status, ["detail"] = detail }.ToString(Newtonsoft.Json.Formatting.None));
                if (File.Exists(resultFile)) { File.Delete(resultFile); }
                File.Move(temp, resultFile);
            }
            catch (Exception e) { error.WriteLine("CalteDex.Updater: " + e.Message); return 1; }
            return status == "updated" ? 0 : 1;
        }

        private static int Uninstall(int seconds, TextWriter error)
        {
            Sleep(seconds);
            string product = ProductCode();
            if (product == null) { error.WriteLine("CalteDex.Updater: the agent is not installed."); return 1; }
            int code = RunMsiexec("/x " + product + " /qn /norestart");
            if (Succeeded(code)) { return 0; }
            error.WriteLine("CalteDex.Updater: msiexec " + code);
            return 1;
        }

        /// <summary>3010 and 1641 are successes that ask for, or started, a restart.</summary>
        private static bool Succeeded(int code)
        {
            return code == 0 || code == 3010 || code == 1641;
        }

        /// <summary>msiexec's exit code; -1 if it could not be started.</summary>
        private static int RealMsiexec(string args)
        {
            try
            {
                ProcessStartInfo si = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "msiexec.exe"), args);
                si.UseShellExecute = false;
                si.CreateNoWindow = true;
                using (Process p = Process.Start(si))
                {
                    p.WaitForExit();
                    return p.ExitCode;
                }
            }
            catch (Exception) { return -1; }
        }

        private static bool WaitForService(TimeSpan limit)
        {
            try
            {
                using (ServiceController sc = new ServiceController(ServiceName))
                {
                    sc.WaitForStatus(ServiceControllerStatus.Running, limit);
                    return true;
                }
            }
            // A timeout, or a service that is not there at all.
            catch (Exception) { return false; }
        }
    }
}
