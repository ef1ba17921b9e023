/*
 * Builds and runs the agent. Create hardens the data folder, opens the log, and loads and
 * validates the configuration. It then calls Compose to wire the update launcher, command runner
 * and AgentCore, and adds the local bridge plus the problem and status-signature callbacks. Start
 * opens the bridge and two timers: a five-minute cycle, and a watch that runs a cycle only when
 * the signature changes. Dispose stops the core and timers, waits up to 15 seconds for a running
 * cycle, then closes the bridge. Diagnostic mode and a supplied sink skip everything that changes
 * the machine.
 */
using System;
using System.ServiceProcess;
using System.Threading;
using Newtonsoft.Json;

namespace CalteDex
{
    public sealed class AgentHost : IDisposable
    {
        public AgentCore Core;
        public BridgeServer Bridge;
        public BridgeHandler BridgeHandler;
        private Timer timer;
        private Timer watch;
        private ILog log;
        /// <summary>
        /// volatile because timer callbacks on pool threads read it after Dispose sets it.
        /// </summary>
        private volatile bool stopped;

        /// <summary>
        /// Three-part version, for example 1.4.2 from assembly version 1.4.2.0.
        /// </summary>
        public static readonly string Version = typeof(AgentHost).Assembly.GetName().Version.ToString(3);

        // Every class that acts on the machine, wired together. The service,
        // the console and the tests all build the agent through here and
        // differ only in the OS operations and the log they hand in.
        internal sealed class Composition
        {
            public AgentCore Core;
            public UpdateLauncher Updates;
            public CommandRunner Runner;
        }

        /// <summary>
        /// When diagnostic is set or sinkOverride is given, no runner is built and the update and
        /// uninstall hooks stay unwired; diagnostic also makes the core read-only.
        /// </summary>
        internal static Composition Compose(
            AgentConfig cfg, ISystemProbe probe, CloudflareInstaller cf, IRegistry reg,
            IHttp http, IHttp uninstallHttp, IWindowsAccounts acc, IFilterControl filter,
            Func<string, string, bool> download, Func<string, string> startUpdater,
            Func<DateTime> lastBridgeRequestUtc, Func<string> newPassword, ILog log,
            Func<DateTime> utcNow, string version,
            string statePath, string cacheDir,
            ICommandSink sinkOverride = null, bool diagnostic = false)
        {
            var c = new Composition();

            // The callbacks below use `core`, which is assigned further down;
            // they only run later, once it is set.
            AgentCore core = null;
            c.Updates = new UpdateLauncher(
                cfg, http, log, utcNow, lastBridgeRequestUtc, version, download,
                args =>
                {
                    // State is saved before the updater starts; if that fails
                    // the updater is not started.
                    if (!core.SaveState())
                        return "state could not be saved; updater not started";
                    return startUpdater(args);
                });
            if (cacheDir != null) c.Updates.CacheDir = cacheDir;

            // Dry run: commands go to a sink that only logs them, so nothing
            // on the machine is changed.
            ICommandSink sink;
            if (diagnostic) sink = new NullCommandSink(log);
            else sink = sinkOverride;

            // The runner is built only when neither mode supplies a sink; its escrow poster reads
            // state and time from the core only when called.
            if (sink == null)
            {
                c.Runner = new CommandRunner(
                    cfg, acc, filter,
                    new EscrowPoster(http, () => core.State, () => core.NowTs(), log),
                    c.Updates, log, () => core.NowTs(), newPassword);
                sink = c.Runner;
            }

            // The second SmsClient uses the separate uninstall HTTP client, which Create builds
            // with a five-second timeout.
            core = new AgentCore(cfg, probe, new SmsClient(http, cfg, log), cf, reg, sink, log,
                utcNow, version, statePath, new SmsClient(uninstallHttp, cfg, log));

            if (diagnostic)
            {
                // Report only, write nothing.
                core.ReadOnly = true;
            }
            else if (sinkOverride == null)
            {
                // Before each cycle the core hands its state to the update launcher's
                // PickUpResult.
                core.BeforeCycle = s => c.Updates.PickUpResult(s);
                core.UninstallStarted = () => c.Runner.UninstallStarted;
                // The runner waits at most two minutes for an install the core
                // runs in the background.
                c.Runner.WaitForBackgroundInstall = () => core.WaitForInstall(120_000);
            }
            c.Core = core;
            return c;
        }

        public static AgentHost Create(ICommandSink sink = null, bool diagnostic = false)
        {
            DataDirResult dd;
            // Hardening runs first, so the log file is opened only inside a folder that has
            // passed.
            try { dd = AgentPaths.HardenDataDir(); }
            catch (Exception e)
            {
                // No log yet - the data folder itself is what refused.
                Console.Error.WriteLine("CalteDex: data directory refused: " + e.Message);
                throw;
            }
            var host = new AgentHost();
            host.log = new FileLog(AgentPaths.LogPath);
            // Each note becomes a log line, so a parked folder or a skipped file shows up after
            // start.
            foreach (var note in dd.Notes) host.log.Info("Data folder: " + note);

            AgentConfig cfg;
            try { cfg = AgentConfig.Load(AgentPaths.ConfigPath); }
            catch (Exception e) { host.log.Error("Configuration could not be loaded", e); throw; }
            // Validation problems are logged but do not stop the start.
            foreach (var p in cfg.Validate())
                host.log.Error("Configuration: " + p);

            var probe = new WindowsProbe(host.log);
            var cf = new CloudflareInstaller(cfg, host.log,
                CloudflareInstaller.DownloadFile, CloudflareInstaller.RunMsiexec);

            try
            {
                var reg = new MachineRegistry();
                var http = new HttpClientHttp();
                // Uninstall reports use a short timeout.
                var uninstallHttp = new HttpClientHttp(TimeSpan.FromSeconds(5));
                // Accounts and filter control are real only without a sink or diagnostic mode,
                // which is exactly when Compose builds a runner; the bridge time reads as MinValue
                // until the handler exists.
                var composition = Compose(
                    cfg, probe, cf, reg, http, uninstallHttp,
                    sink == null && !diagnostic ? new WindowsAccounts(probe) : null,
                    sink == null && !diagnostic ? new FilterControl(reg, host.log, probe) : null,
                    UpdateLauncher.HttpDownload, UpdateLauncher.StartUpdaterProcess,
                    () => host.BridgeHandler == null ? DateTime.MinValue : host.BridgeHandler.LastRequestUtc,
                    ItAdminPassword.New, host.log, () => DateTime.UtcNow, Version,
                    AgentPaths.StatePath, AgentPaths.CacheDir, sink, diagnostic);
                host.Core = composition.Core;
            }
            catch (Exception e)
            {
                // The state file is read while the core is built; a state that
                // will not read stops the start.
                host.log.Error("state.json could not be read; not starting", e);
                throw;
            }

            host.BridgeHandler = new BridgeHandler(cfg,
                () => host.Core.State,
                () => Report.FilterState(host.Core.State, host.Core.LastCloudflare),
                TcpOwner.WindowsUserFor, () => host.Core.NowTs(), Version, host.log);
            host.Bridge = new BridgeServer(host.BridgeHandler, cfg.BridgePorts, host.log);
            if (!diagnostic)
            {
                // A bridge port that could not be bound is reported as a
                // problem, and each cycle tries to bind it again.
                host.Core.ExtraProblems = () =>
                {
                    // EnsureListening returns null when the bridge is bound; otherwise it returns
                    // a problem text that is added to the cycle's problems.
                    var bridge = host.Bridge.EnsureListening();
                    return bridge == null ? new string[0] : new[] { bridge };
                };
            }

            if (!diagnostic)
            {
                // Between the 5-minute cycles the watch timer compares this
                // signature and starts a cycle when it changes.
                host.Core.StatusSignature = () => StatusWatch.Signature(
                    probe.CloudflareService(), probe.SignedInUsers(),
                    StatusWatch.AdministratorSids(), host.Bridge.Listening);
            }

            return host;
        }

        /// <summary>
        /// Any status other than Stopped counts as running, pending states included; a missing
        /// service or an access error reads as false.
        /// </summary>
        public static bool ServiceIsRunning()
        {
            try
            {
                using (var sc = new ServiceController(AgentService.Name))
                    return sc.Status != ServiceControllerStatus.Stopped;
            }
            catch (Exception) { return false; }
        }

        public void Start()
        {
            log.Info("CalteDex " + Version + " starting");
            // The bridge starts before the timers, so even the first cycle sees whether it is
            // listening.
            Bridge.Start();
            // The first cycle waits ten seconds so the system has settled
            // after boot; the period is measured from its start.
            timer = new Timer(_ => { if (!stopped) Core.Cycle(); }, null,
                TimeSpan.FromSeconds(10), TimeSpan.FromMinutes(5));
            // The watch fires first after one StatusWatch.Period, not immediately.
            watch = new Timer(_ => { if (!stopped) Core.CycleIfChanged(); }, null,
                StatusWatch.Period, StatusWatch.Period);
        }

        public void Dispose()
        {
            // Set first, so a timer callback that is already queued returns without starting a
            // cycle.
            stopped = true;
            if (Core != null) Core.Stop();
            if (timer != null) timer.Dispose();
            if (watch != null) watch.Dispose();
            // Dispose waits for a running cycle: the service stop handler must
            // not go on to close the data it is writing. Bounded, because the
            // SCM stop timeout is limited.
            if (Core != null && !Core.WaitIdle(15_000))
                if (log != null) log.Error("Stopping while a cycle was still running");
            // The bridge closes last, after the cycle has finished or the wait has expired.
            if (Bridge != null) Bridge.Dispose();
            if (log != null) log.Info("CalteDex stopped");
        }
    }
}
