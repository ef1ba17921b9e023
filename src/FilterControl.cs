/*
 * Switches the filter client's policy file between staged variants and keeps the browser
 * secure-DNS policy in step with the filter. Every switch goes through Load. Load checks that both
 * folders pass EnsureDir, that the staged file is not a reparse point, and that its text carries
 * the expected service_mode and switch_locked values; MdmFile.Write then replaces mdm.xml. Repair
 * compares the desired state from AgentState with what is on disk, in the registry and in the
 * service manager, rewrites whatever differs, and returns readable lines describing each action or
 * failure. Service lookup, sc.exe, product listing and msiexec go through replaceable delegates.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using System.Security.Principal;

namespace CalteDex
{
    public interface IFilterControl
    {
        bool CloudflareInstalled();
        void ActivateFilter();
        void DeactivateFilter();
        void Lock();
        void Unlock(bool filterActive);
        List<string> Repair(AgentState s);
        void RemoveCloudflare();
    }

    // Swaps the dormant mdm.xml placeholder for a real policy, and back. Browser secure DNS
    // (DoH) is enforced only while the filter is on.
    public sealed class FilterControl : IFilterControl
    {
        public string MdmPath = WindowsProbe.MdmPath;

        // Only these staged variants may ever be written to mdm.xml.
        public string StagingDir = AgentPaths.MdmStagingDir;
        /// <summary>
        /// Defaults to SecureDir.EnsureTrusted; a false result for either folder makes Load throw
        /// before any file is read.
        /// </summary>
        internal Func<string, ILog, bool> EnsureDir = SecureDir.EnsureTrusted;

        public FilterControl(IRegistry reg, ILog log, ISystemProbe probe)
            : this(reg, log, probe, RunRealSc) { }

        private readonly IRegistry reg;
        private readonly ILog log;
        private readonly ISystemProbe probe;
        private readonly Func<string, int> runSc;
        internal SecurityIdentifier ExtraFullControl;

        private Func<object> findService;
        private Action<string> startService;
        public FilterControl(IRegistry reg, ILog log, ISystemProbe probe, Func<string, int> runSc)
        {
            this.reg = reg; this.log = log; this.probe = probe; this.runSc = runSc;
            findService = RealFindService;
            startService = RealStartService;
        }

        internal void UseServices(Func<string> findStatus, Action<string> start)
        {
            // The replacement maps a status name to ServiceControllerStatus with Enum.Parse, and a
            // null status stands for a missing service. A name that is not a member throws, which
            // Repair's outer catch reports as a failed service check.
            findService = () =>
            {
                string st = findStatus();
                return st == null ? null : new SvcInfo
                {
                    Name = "CloudflareWARP",
                    Status = (System.ServiceProcess.ServiceControllerStatus)
                        Enum.Parse(typeof(System.ServiceProcess.ServiceControllerStatus), st)
                };
            };
            startService = start;
        }

        // The only files that may ever become mdm.xml. Validated like a real policy before
        // every switch, so even a swapped/tampered staging dir cannot alter mdm.xml silently.
        private string Staged(string name)
        {
            return Path.Combine(StagingDir, name);
        }

        private string Load(string staged, string mode, bool locked)
        {
            // Both folders are checked on every call, so a folder that stopped passing EnsureDir
            // since the last switch blocks the next one.
            if (!EnsureDir(StagingDir, log) ||
                !EnsureDir(Path.GetDirectoryName(MdmPath), log))
                throw new IOException("Cloudflare folders are not trusted");
            string path = Staged(staged);
            // The attribute is checked on the staged file itself, so a link placed in the staging
            // folder cannot redirect the read elsewhere.
            if ((new FileInfo(path).Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Refusing a staged file that is a reparse point: " + staged);
            string xml = File.ReadAllText(path);
            // The markers are exact ordinal substrings, so the staged XML must have no whitespace
            // between key and value elements. For example, Lock needs both
            // "<key>service_mode</key><string>warp</string>" and
            // "<key>switch_locked</key><true/>".
            if (xml.IndexOf("<key>service_mode</key><string>" + mode + "</string>", StringComparison.Ordinal) < 0 ||
                xml.IndexOf("<key>switch_locked</key><" + (locked ? "true" : "false") + "/>",
                            StringComparison.Ordinal) < 0)
                throw new InvalidDataException("Staged file " + staged + " does not match its mode");
            return xml;
        }

        private void Use(string staged, string mode, bool locked)
        {
            MdmFile.Write(MdmPath, Load(staged, mode, locked), ExtraFullControl);
        }

        public bool CloudflareInstalled()
        {
            CloudflareStatus cf = probe.Cloudflare();
            // Requires the probe to report an installed client and the filter variant to be
            // staged; a null probe result counts as not installed.
            return cf != null && cf.Installed && File.Exists(Staged("mdm.filter.xml"));
        }

        public void ActivateFilter()
        {
            // The staged file is validated first, then the DoH policy is applied, and mdm.xml is
            // written last, so a failed validation or policy write leaves mdm.xml unchanged.
            string xml = Load("mdm.filter.xml", "warp", false);
            BrowserPolicies.ApplyDoh(reg);
            MdmFile.Write(MdmPath, xml, ExtraFullControl);
        }

        public void DeactivateFilter()
        {
            // Here the order is reversed: mdm.xml moves to posture-only before the DoH policy is
            // removed, so if the write throws, the policy stays in place.
            Use("mdm.posture.xml", "postureonly", false);
            BrowserPolicies.RemoveDoh(reg);
        }

        public void Lock() { Use("mdm.locked.xml", "warp", true); }

        public void Unlock(bool filterActive)
        {
            if (filterActive) Use("mdm.filter.xml", "warp", false);
            else Use("mdm.posture.xml", "postureonly", false);
        }

        // Filter-system self-healing. Redoes only what should be true: desired state vs
        // observed state. Never turns the filter on or off on its own.
        public List<string> Repair(AgentState s)
        {
            List<string> done = new List<string>();
            if (s == null) return done;

            // The filter flag decides the whole path; a null state has already returned an empty
            // list above.
            if (!s.IsActive("filter"))
            {
                // Posture-only between filter times: repair only the dormant placeholder file
                // content — no policies, no service control.
                if (!s.CloudflareInstalled || !File.Exists(Staged("mdm.posture.xml"))) return done;
                try
                {
                    string want = Load("mdm.posture.xml", "postureonly", false);
                    string have = null;
                    // An IOException while reading leaves have as null, which never equals loaded
                    // text, so an unreadable mdm.xml is rewritten like a missing one. The
                    // comparison is exact, so even a whitespace edit triggers a rewrite.
                    try { if (File.Exists(MdmPath)) have = File.ReadAllText(MdmPath); }
                    catch (IOException) { }
                    if (have != want)
                    {
                        MdmFile.Write(MdmPath, want, ExtraFullControl);
                        done.Add("Cloudflare settings file (mdm.xml) was changed or deleted; restored");
                    }
                }
                catch (Exception e)
                {
                    // Any failure in this branch, including a staged file that fails Load, is
                    // logged and reported as a line instead of thrown, so Repair still returns its
                    // list.
                    log.Error("Posture repair: mdm.xml", e);
                    done.Add("Cloudflare settings file (mdm.xml) could not be checked or restored (" +
                             e.GetType().Name + ")");
                }
                return done;
            }

            bool wantLock = s.IsActive("lock");
            try
            {
                string want = Load(wantLock ? "mdm.locked.xml" : "mdm.filter.xml", "warp", wantLock);
                string have = null;
                try { if (File.Exists(MdmPath)) have = File.ReadAllText(MdmPath); }
                catch (IOException) { }
                if (have != want)
                {
                    MdmFile.Write(MdmPath, want, ExtraFullControl);
                    done.Add("Filter settings file (mdm.xml) was changed or deleted; restored");
                }
            }
            catch (Exception e)
            {
                log.Error("Filter repair: mdm.xml", e);
                done.Add("Filter settings file (mdm.xml) could not be checked or restored (" +
                         e.GetType().Name + ")");
            }

            try
            {
                // A non-empty result is reported with its entries joined by commas; an empty one
                // adds no line.
                List<string> changes = BrowserPolicies.ApplyDoh(reg);
                if (changes.Count > 0)
                    done.Add("Browser secure-DNS policy was removed or changed; re-applied (" +
                             string.Join(", ", changes) + ")");
            }
            catch (Exception e)
            {
                log.Error("Filter repair: DoH policy", e);
                done.Add("Browser secure-DNS policy could not be re-applied (" + e.GetType().Name + ")");
            }

            try
            {
                // The as-cast turns a null or any other object from the delegate into the
                // missing-service report.
                SvcInfo svc = findService() as SvcInfo;
                if (svc == null)
                    done.Add("Cloudflare client service is missing (uninstalled?)");
                else if (svc.Status == System.ServiceProcess.ServiceControllerStatus.Stopped)
                {
                    // The start type is set to automatic before starting. The restart line is
                    // added before the start attempt, with sc's exit code appended only when it is
                    // non-zero, and a failed start adds a separate line.
                    int configExit = runSc("config \"" + svc.Name + "\" start= auto");
                    log.Info("sc config " + svc.Name + " exit " + configExit);
                    done.Add("Cloudflare service was stopped; restarted" +
                             (configExit != 0 ? " (sc config exit " + configExit + ")" : ""));
                    // Only InvalidOperationException, which ServiceController.Start throws when
                    // the service cannot start, is caught here; anything else falls to the outer
                    // catch.
                    try { startService(svc.Name); }
                    catch (InvalidOperationException e) { done.Add("Restart failed: " + e.Message); }
                }
                else if (svc.Status != System.ServiceProcess.ServiceControllerStatus.Running &&
                         svc.Status != System.ServiceProcess.ServiceControllerStatus.StartPending &&
                         svc.Status != System.ServiceProcess.ServiceControllerStatus.ContinuePending)
                {
                    // Reached for statuses other than Stopped, Running, StartPending and
                    // ContinuePending, such as Paused; it is only reported, never acted on.
                    done.Add("Cloudflare service is " + svc.Status);
                }
            }
            catch (Exception e)
            {
                log.Error("Filter repair: service", e);
                done.Add("Cloudflare service could not be checked (" + e.GetType().Name + ")");
            }

            return done;
        }

        public void RemoveCloudflare()
        {
            try { BrowserPolicies.RemoveDoh(reg); } catch (Exception e) { log.Error("Remove DoH policies", e); }
            // Each matching product is uninstalled quietly without a reboot; exit codes are only
            // logged and do not stop the loop or the mdm.xml deletion.
            foreach (string code in PickWarpCodes(ListProducts()))
            {
                int exitCode = RunMsiexec("/x " + code + " /qn /norestart");
                log.Info("Cloudflare uninstall " + code + " exit " + exitCode);
            }
            if (File.Exists(MdmPath)) File.Delete(MdmPath);
        }

        // Exactly the uninstall entries named "Cloudflare WARP..." with a brace-guid key.
        internal static List<string> PickWarpCodes(IEnumerable<KeyValuePair<string, string>> products)
        {
            List<string> codes = new List<string>();
            foreach (KeyValuePair<string, string> kv in products)
            {
                Guid g;
                // The name must start with the prefix in any letter case, and the key must parse
                // as a braced GUID ("B" format). A key already collected with the same letter case
                // is not added again.
                if (kv.Value != null && kv.Value.StartsWith("Cloudflare WARP", StringComparison.OrdinalIgnoreCase) &&
                    Guid.TryParseExact(kv.Key, "B", out g) && !codes.Contains(kv.Key)) codes.Add(kv.Key);
            }
            return codes;
        }

        // Live HKLM machine registry only.
        private static List<KeyValuePair<string, string>> RealProducts()
        {
            List<KeyValuePair<string, string>> all = new List<KeyValuePair<string, string>>();
            // Both the native and the WOW6432Node uninstall roots are listed; a root that cannot
            // be opened is skipped, and subkeys without a string DisplayName are left out.
            string[] roots =
            {
                "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall",
                "SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall",
            };
            foreach (string root in roots)
            using (RegistryKey r = Registry.LocalMachine.OpenSubKey(root))
            {
                if (r == null) continue;
                foreach (string name in r.GetSubKeyNames())
                using (RegistryKey sub = r.OpenSubKey(name))
                {
                    string displayName = sub == null ? null : sub.GetValue("DisplayName") as string;
                    if (displayName != null) all.Add(new KeyValuePair<string, string>(name, displayName));
                }
            }
            return all;
        }

        private static object RealFindService()
        {
            // The first service that IsWarpService accepts is returned as a SvcInfo snapshot of
            // its name and its status at enumeration time.
            foreach (System.ServiceProcess.ServiceController sc in System.ServiceProcess.ServiceController.GetServices())
                using (sc)
                    if (WindowsProbe.IsWarpService(sc.ServiceName))
                        return new SvcInfo { Name = sc.ServiceName, Status = sc.Status };
            return null;
        }

        private static void RealStartService(string name)
        {
            using (System.ServiceProcess.ServiceController sc = new System.ServiceProcess.ServiceController(name))
                sc.Start();
        }

        // On timeout -1 comes back, which Repair reports as a non-zero sc exit.
        private static int RunRealSc(string args) { return RunSystemTool("sc.exe", args, 30000); }

        /// <summary>
        /// Runs a program from the system folder without a window and returns its exit code;
        /// one still running after timeoutMs is killed where possible and gives -1.
        /// </summary>
        internal static int RunSystemTool(string exe, string args, int timeoutMs)
        {
            ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, exe), args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using (Process p = Process.Start(psi))
            {
                if (!p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch (Exception) { } return -1; }
                return p.ExitCode;
            }
        }

        private sealed class SvcInfo
        {
            public string Name;
            public System.ServiceProcess.ServiceControllerStatus Status;
        }

        /// <summary>
        /// These seams let RemoveCloudflare run against a supplied product list and a substitute
        /// msiexec runner instead of the live registry and installer.
        /// </summary>
        internal Func<List<KeyValuePair<string, string>>> ListProducts = RealProducts;
        internal Func<string, int> RunMsiexec = CloudflareInstaller.RunMsiexec;
    }
}
