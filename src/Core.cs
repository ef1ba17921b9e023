/*
 * Runs the agent's report cycle: gather system facts once, register with the configured sites,
 * send a heartbeat built from those facts and the problems found, then hand any returned
 * Cloudflare token and commands to their handlers. Every cycle goes through Run, which tries the
 * gate lock without waiting, so a caller that finds a cycle under way does nothing and gets false.
 * The Cloudflare install starts after the lock is released, on a pool task guarded by the
 * installing flag, and saves state under the same lock only when it can take it at once. State is
 * loaded once in the constructor, changed in place by each step and written through Save, which
 * does nothing in read-only mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace CalteDex
{
    /// <summary>
    /// Remote actions delivered by SMS.
    /// </summary>
    public interface ICommandSink
    {
        /// <param name="site">The site whose pipeline produced the document, e.g. sms.customer.example.</param>
        void Accept(string site, JArray commands, AgentState state);
        /// <summary>
        /// Problems found and repaired during this cycle, for the audit trail.
        /// Nothing left broken is reported here: only recoveries worth telling the owner about.
        /// </summary>
        List<string> Repair(AgentState state);
    }

    /// <summary>Takes no commands and repairs nothing: for a version without command support.</summary>
    public sealed class NullCommandSink : ICommandSink
    {
        private readonly ILog log;

        public NullCommandSink(ILog log)
        {
            this.log = log;
        }

        public void Accept(string site, JArray commands, AgentState state)
        {
            // Only a non-empty batch is logged; the commands are dropped either way.
            if (commands.Count > 0)
                log.Info(commands.Count + " command(s) from " + site + " ignored (no command support in this version)");
        }

        /// <summary>
        /// A new empty list on every call, so a caller adding to it changes nothing shared.
        /// </summary>
        public List<string> Repair(AgentState state) => new List<string>();
    }

    /// <summary>
    /// The agent with every operating-system and network dependency behind an interface, so
    /// the whole report-and-heartbeat cycle runs in a test with none of them present.
    /// </summary>
    public sealed class AgentCore
    {
        private readonly AgentConfig cfg;
        private readonly ISystemProbe probe;
        private readonly SmsClient sms;
        private readonly SmsClient uninstallSms;
        private readonly CloudflareInstaller cf;
        private readonly IRegistry reg;
        private readonly ICommandSink sink;
        private readonly ILog log;
        private readonly Func<DateTime> utcNow;
        private readonly string version;
        private readonly string statePath;
        /// <summary>
        /// 1 while an install task runs and 0 otherwise; only StartInstall sets it, through
        /// Interlocked and Volatile.
        /// </summary>
        private int installing;
        /// <summary>
        /// Set by Stop and read without the lock by cycles and the install task, so volatile makes
        /// the write visible to them.
        /// </summary>
        private volatile bool stopping;
        public AgentState State { get; private set; }
        public Func<IEnumerable<string>> ExtraProblems { get; set; }
        /// <summary>
        /// Runs once per cycle, before registration, with the state about to be reported.
        /// Its return says whether anything should be written back.
        /// </summary>
        public Func<AgentState, bool> BeforeCycle { get; set; }
        /// <summary>
        /// Nothing on the PC changes here: nothing is repaired, installed or registered, and
        /// the state is not saved.
        /// </summary>
        public bool ReadOnly { get; set; }
        /// <summary>
        /// After the heartbeat: did SMS mark this device for uninstall? Cloudflare is not
        /// installed once that is seen. Only checked on an ordinary cycle.
        /// </summary>
        public Func<bool> UninstallStarted { get; set; }
        public CloudflareStatus LastCloudflare { get; private set; }
        /// <summary>
        /// Held for a whole cycle and for the install task's final save; no code here blocks on it,
        /// every entry is a try.
        /// </summary>
        private readonly object gate = new object();

        public AgentCore(AgentConfig cfg, ISystemProbe probe, SmsClient sms, CloudflareInstaller cf,
            IRegistry reg, ICommandSink sink, ILog log, Func<DateTime> utcNow, string version, string statePath,
            SmsClient uninstallSms = null)
        {
            this.cfg = cfg; this.probe = probe; this.sms = sms; this.cf = cf;
            this.reg = reg; this.sink = sink; this.log = log; this.utcNow = utcNow;
            this.version = version; this.statePath = statePath;
            // Without a separate client, the last heartbeat on uninstall goes through the ordinary
            // one.
            this.uninstallSms = uninstallSms ?? sms;
            // Loaded once here, so every later step, the install task included, works on and saves
            // this one object.
            State = AgentState.Load(statePath, log);
        }

        /// <summary>Stop the heartbeat and anything the cycle may have under way.</summary>
        public void Stop() { stopping = true; }

        /// <summary>
        /// The clock the heartbeat goes out on: this PC's UTC plus the server's measured
        /// offset.
        /// </summary>
        public long NowTs() => Protocol.UnixSeconds(utcNow()) + State.ServerOffsetSeconds;

        /// <summary>
        /// A rendering of what the agent reports that changes when what the agent reports
        /// changes, and is equal otherwise. Null disables the watch.
        /// </summary>
        public Func<string> StatusSignature { get; set; }

        /// <summary>One report: collect, register, heartbeat, locally repair what can be repaired.</summary>
        public void Cycle() { Run(false); }

        /// <summary>
        /// The same report, when there is anything to say. The host asks this often, which
        /// makes the interval an upper bound rather than a promise: a change is reported within
        /// the time it takes to notice it, instead of waiting for the next interval.
        /// </summary>
        public bool CycleIfChanged()
        {
            // Copied to a local so the null check and the call use the same delegate even if the
            // host replaces it meanwhile.
            var f = StatusSignature;
            if (f == null || ReadOnly || stopping) return false;
            // Read with Volatile because TakeSignature writes it from whichever thread ran the
            // last cycle.
            var last = Volatile.Read(ref lastSignature);
            if (last == null) return false;          // nothing reported yet: the next cycle will

            string now;
            // A null result compares as an empty string, the same as TakeSignature stores, so null
            // on both sides is no change.
            try { now = f() ?? ""; }
            catch (Exception e) { log.Error("Status watch", e); return false; }
            // Equal signatures mean nothing new to report, and false tells the host no cycle ran.
            if (now == last) return false;

            log.Info("Status changed; reporting now");
            // Any cycle reports the current state, so the same one that reports this change
            // would have reported it anyway.
            return Run(false);
        }

        /// <summary>The signature of the last state actually reported. Null means nothing.</summary>
        private string lastSignature;

        private void TakeSignature()
        {
            var f = StatusSignature;
            // Without a signature function nothing is stored, so CycleIfChanged keeps returning
            // false.
            if (f == null) return;
            // If the function throws, the previous signature stays and the next change check
            // compares against it.
            try { Volatile.Write(ref lastSignature, f() ?? ""); }
            catch (Exception e) { log.Error("Status watch", e); }
        }

        /// <summary>
        /// One last heartbeat while the agent is still running, reporting that this PC is
        /// being removed.
        /// </summary>
        public void ReportUninstalling() { Run(true); }

        /// <summary>
        /// True once the cycle lock is free, waiting at most the given time for a running cycle.
        /// </summary>
        public bool WaitIdle(int milliseconds)
        {
            // The lock is released at once, so true only means no cycle held it at that moment.
            if (!Monitor.TryEnter(gate, milliseconds)) return false;
            Monitor.Exit(gate);
            return true;
        }

        /// <summary>
        /// Waits for a Cloudflare installation, which runs outside the cycle lock, to finish.
        /// False when it is still running at the deadline.
        /// </summary>
        internal bool WaitForInstall(int milliseconds)
        {
            // Polls every 10 ms against the wall clock; with 0 ms it returns true only when no
            // install is running.
            var until = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (Volatile.Read(ref installing) != 0)
            {
                if (DateTime.UtcNow > until) return false;
                Thread.Sleep(10);
            }
            return true;
        }

        /// <summary>Whether a report was actually carried out (the lock may have been busy).</summary>
        private bool Run(bool uninstalling)
        {
            // No waiting: a second caller returns false at once, and CycleIfChanged passes that
            // on.
            if (!Monitor.TryEnter(gate)) return false;
            // Declared outside the try so the install can be started after finally has released
            // the lock.
            CloudflareStatus reported = null;
            var uninstallSeen = false;
            try
            {
                // Checked under the lock, so after Stop no further cycle does any work; finally
                // still releases the lock.
                if (stopping) return false;
                var s = State;

                var watch = BeforeCycle;
                // Skipped for the last heartbeat and in read-only mode; an exception from the hook
                // is logged and counts as no change.
                if (!uninstalling && !ReadOnly && watch != null)
                {
                    bool changed = false;
                    try { changed = watch(s); }
                    catch (Exception e) { log.Error("Start-of-cycle hook", e); }
                    if (changed) Save();     // caught here, not thrown into Cycle()'s fault logger:
                // a transient ProgramData problem must not be reported as a faulted cycle
                }

                // Each failing probe is logged and replaced by an empty value, so the cycle goes
                // on with a blank name or empty user lists.
                var snap = new Snapshot(probe, log);
                var problems = new List<string>();
                if (uninstalling)
                    problems.Add("Agent is being uninstalled (signed in: " +
                                 (snap.Users.Count == 0 ? "nobody" : string.Join(", ", snap.Users)) + ")");

                // Only a present but malformed secret is cleared; a missing one goes straight on
                // to registration.
                if (!string.IsNullOrEmpty(s.DeviceSecret) && !SmsClient.SecretValid(s.DeviceSecret))
                {
                    // An invalid secret would get this device rejected forever. Start the
                    // switch afresh rather than fail to register every cycle thereafter.
                    if (uninstalling || ReadOnly) return true;
                    log.Error("stored device secret is invalid (not base64url of 32 bytes); clearing it and registering again", null);
                    s.DeviceSecret = null;
                    s.RegisteredSites = new List<string>();
                    Save();
                }

                // Registers with the first signed-in user, or an empty name when there is none;
                // state is saved only when RegisterSites returns true.
                if (!uninstalling && !ReadOnly &&
                    sms.RegisterSites(s, snap.Name, snap.Users.FirstOrDefault() ?? "", version))
                    Save();
                // With no secret after registration no heartbeat can be sent, so the cycle ends
                // here and still counts as carried out.
                if (string.IsNullOrEmpty(s.DeviceSecret)) return true;

                CloudflareStatus cfNow = null;
                if (uninstalling)
                {
                    // Nothing is probed on uninstall; the status is built from the installed flag
                    // saved in state.
                    cfNow = new CloudflareStatus { Installed = s.CloudflareInstalled };
                }
                else
                {
                    // A failing probe leaves cfNow null: ApplyToken is then told Cloudflare is not
                    // installed, and the snapshot reports a default status.
                    try { cfNow = probe.Cloudflare(); }
                    catch (Exception e) { log.Error("Cloudflare probe", e); }
                // Once per cycle: this is the value installing and the heartbeat both act on.
                // Probing again for the heartbeat would sample a half-finished install.
                LastCloudflare = cfNow;
                    string orgProblem = Report.OrganizationProblem(cfNow, cfg.Cloudflare.Team);
                    if (orgProblem != null) problems.Add(orgProblem);

                        if (!ReadOnly)
                    {
                    try
                    {
                        // Each fix the policy code reports becomes a problem line, so the owner
                        // sees what was changed.
                        foreach (var fix in BrowserPolicies.EnsureBridgeAllowList(reg, cfg.AllowedOrigins))
                            problems.Add("Browser bridge policy repaired: " + fix);
                    }
                    catch (Exception e) { log.Error("Bridge policy", e); }

                    // A failing Repair is logged, adds nothing and does not stop the cycle.
                    try { problems.AddRange(sink.Repair(s)); }
                    catch (Exception e) { log.Error("Repair", e); }
                    }

                // The installer's last recorded problem is added on every cycle it stays set,
                // read-only mode included.
                var cfProblem = cf.LastProblem;
                    if (!string.IsNullOrEmpty(cfProblem)) problems.Add("Cloudflare: " + cfProblem);
                    try
                    {
                        var extra = ExtraProblems;
                        // Host problems are skipped in read-only mode; a null sequence adds
                        // nothing.
                        if (extra != null && !ReadOnly) problems.AddRange(extra() ?? System.Linq.Enumerable.Empty<string>());
                    }
                    catch (Exception e) { log.Error("Host problems", e); }
                }

                // Once per cycle: the token that has to be posted with this heartbeat comes from
                // this fingerprint, so probing twice would let two readings disagree.
                string cfAuthoritative;
                if (uninstalling || ReadOnly)
                {
                    cfAuthoritative = null;
                }
                else
                {
                    bool cfDrifted;
                    // When drift is reported, the problem line below is added to this cycle's
                    // heartbeat.
                    cfAuthoritative = cf.ReportFingerprint(s, out cfDrifted);
                    // Said every cycle the drift persists, not only the one in which it was detected.
                    if (cfDrifted) problems.Add("Cloudflare settings were changed on this PC; asking SMS for the token again");
                }
                // The snapshot carries this cycle's single Cloudflare reading into Report.Build.
                snap.Cf = cfNow;
                // The report is built in a callback that takes the timestamp from Heartbeat,
                // instead of fixing a time here; uninstall uses uninstallSms.
                var replies = (uninstalling ? uninstallSms : sms).Heartbeat(
                    s, ts => Report.ToJson(Report.Build(s, cfg, snap, ts, problems, version, cfAuthoritative)), utcNow);

                if (!uninstalling)
                {
                // Only the first successful reply carrying a Cloudflare section is applied, in
                // reply order, and none is in read-only mode.
                var positive = replies.FirstOrDefault(r => r.Status == 200 && r.Cloudflare != null);
                if (positive != null && !ReadOnly) cf.ApplyToken(s, positive.Cloudflare, cfNow != null && cfNow.Installed);

                // Every successful reply with commands is passed on; one site's failure is logged
                // without stopping the others.
                foreach (var r in replies.Where(r => r.Status == 200 && r.Commands.Count > 0))
                    try { sink.Accept(r.Site, r.Commands, s); }
                    catch (Exception e) { log.Error("Commands from " + r.Site, e); }

                // Read after every command has been accepted, so an uninstall requested in this
                // cycle is seen before Cloudflare is installed.
                var requested = false;
                // A throwing check counts as no uninstall requested.
                try { requested = UninstallStarted != null && UninstallStarted(); }
                catch (Exception) { }
                // The install starts after the lock is released only when this is true: not
                // read-only and no uninstall requested.
                uninstallSeen = !ReadOnly && !requested;
                reported = cfNow;
                // Saved after the commands, so whatever the sink changed in state is written too.
                Save();
                if (!ReadOnly) TakeSignature();   // only when the report went through and was kept
                }
            }
            catch (Exception e) { log.Error("Cycle", e); }
            finally { Monitor.Exit(gate); }
            // Outside the lock, so the install task can take gate for its own save; a cycle that
            // ended early never starts one.
            if (uninstallSeen) StartInstall(reported);
            // True even when the cycle threw, since the exception was logged inside; only the
            // early returns above give false.
            return true;
        }

        /// <summary>
        /// Off the heartbeat thread and outside the cycle lock: Cloudflare's installer can run
        /// for minutes and must not delay commands, repair or the heartbeat that reports it.
        /// </summary>
        private void StartInstall(CloudflareStatus status)
        {
            // CompareExchange lets one task run at a time; a call while one runs returns without
            // scheduling another.
            if (stopping || Interlocked.CompareExchange(ref installing, 1, 0) != 0) return;
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    // Checked again here: the command may have been acknowledged in the one
                    // cycle this task was scheduled from, while this task queued behind it.
                    var requested = false;
                    try
                    {
                        var started = UninstallStarted;
                        requested = started != null && started();
                    }
                    catch (Exception) { }
                    if (stopping || requested) return;
                    // Runs without the lock, using the cycle's Cloudflare reading and the current
                    // time.
                    cf.EnsureInstalled(State, status, utcNow());
                    // If a cycle holds the lock the save is skipped, not waited for; that cycle's
                    // own save writes the same State object.
                    if (stopping || !Monitor.TryEnter(gate)) return;
                    try { Save(); }
                    finally { Monitor.Exit(gate); }
                }
                catch (Exception e) { log.Error("Cloudflare ensure", e); }
                finally { Volatile.Write(ref installing, 0); }
            });
        }

        /// <summary>Persist state that was changed outside a report, under the same lock.</summary>
        public bool SaveState() => Save();

        /// <summary>
        /// Separate from gate, so a save through SaveState outside a cycle still cannot overlap a
        /// cycle's save.
        /// </summary>
        private readonly object saveLock = new object();

        private bool Save()
        {
            // Read-only mode writes nothing, so the state file stays as it was.
            if (ReadOnly) return false;
            // Two overlapping heartbeats would otherwise both save from the same temporary
            // file name and leave a half-written state.
            lock (saveLock)
            {
            // A failure is logged and returned as false, never thrown to the cycle.
            try { return State.Save(statePath, log); }
            catch (Exception e) { log.Error("Save state", e); return false; }
            }
        }

        /// <summary>System facts gathered once per cycle, so registration and heartbeat agree.</summary>
        private sealed class Snapshot : ISystemProbe
        {
            public string Name;
            public List<string> Users;
            public List<string> Admins;
            /// <summary>
            /// Set by Run after the Cloudflare probe; until then, or when the probe failed,
            /// Cloudflare() returns a default status.
            /// </summary>
            public CloudflareStatus Cf;

            public Snapshot(ISystemProbe p, ILog log)
            {
                // A failing name probe gives an empty name; a failing or null user or
                // administrator list gives an empty list.
                Name = Safe(() => p.ComputerName(), "", log);
                Users = Safe(() => p.SignedInUsers(), null, log) ?? new List<string>();
                Admins = Safe(() => p.Administrators(), null, log) ?? new List<string>();
            }

            private static T Safe<T>(Func<T> f, T fallback, ILog log)
            {
                try { return f(); }
                catch (Exception e) { log.Error("Probe", e); return fallback; }
            }

            public string ComputerName() => Name;
            public List<string> SignedInUsers() => Users;
            public List<string> Administrators() => Admins;
            public CloudflareStatus Cloudflare() => Cf ?? new CloudflareStatus();
        }
    }
}
