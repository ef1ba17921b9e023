/*
 * Runs the service's side of a software update, in order. Accept checks a signed manifest,
 * downloads the package into the cache, verifies it and stores a pending update in the shared
 * AgentState. Tick waits for a quiet moment, checks the cached package again, makes sure a
 * rollback package exists, and starts a separate updater process. PickUpResult later reads the
 * updater's result file and settles the matching "updating" record. That record is the state these
 * steps share: every status change goes through Record, which only moves a record that still says
 * "updating" with the given id.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace CalteDex
{
    /// <summary>
    /// Takes an update manifest that came from a configured SMS site, downloads the package
    /// itself, checks size + SHA-256 and the pinned Authenticode signer, then waits until
    /// nothing on the computer is in the middle of using the service.
    ///
    /// Quiet is two things at once: the bridge has been idle for two minutes, or half an hour
    /// has passed since the update arrived.
    ///
    /// The updater is a second executable. It is copied to a fresh folder under the cache and
    /// run from there, because the msi replaces the installed files. Its verdict comes back
    /// through a result file in the cache, which is only a hint: it can only settle a record
    /// that is still "updating" with the same id.
    ///
    /// The same updater handles uninstalling.
    /// </summary>
    public sealed class UpdateLauncher : IUpdateLauncher
    {
        /// <summary>How long the bridge must have been silent before an update is installed.</summary>
        public static readonly TimeSpan QuietFor = TimeSpan.FromMinutes(2.0);

        /// <summary>
        /// If the bridge never goes quiet, an update that has waited this long is installed anyway.
        /// </summary>
        public static readonly TimeSpan MaxWait = TimeSpan.FromMinutes(30.0);

        private static readonly Regex VersionShape = new Regex(@"^[0-9]{1,4}\.[0-9]{1,4}\.[0-9]{1,6}\z");
        /// <summary>
        /// Matches the lowercase, dash-free hex that Sha256Of produces, so the two strings compare
        /// directly with ==.
        /// </summary>
        private static readonly Regex Sha256Shape = new Regex(@"^[0-9a-f]{64}\z");
        /// <summary>
        /// Checked again in Tick on the stored pending id before it goes unquoted into the updater
        /// arguments. The lowercase GUID text that Accept stores always matches it.
        /// </summary>
        private static readonly Regex IdShape = new Regex(@"^[A-Za-z0-9_.-]{1,64}\z");

        /// <summary>
        /// An update record stays "updating" for as long as the updater runs. If the updater
        /// dies without writing a result, the record does not come back on its own. An
        /// "updating" record that is still here after this long is assumed to be such an
        /// orphan. Set well above the whole updater run.
        /// </summary>
        public static readonly TimeSpan StaleUpdating = TimeSpan.FromHours(3.0);

        /// <summary>
        /// Group 1 captures the version of a verified cache copy. Names such as
        /// "CalteDexSetup-1.3.0.local.msi" or "1.3.0.download.msi" do not match, so PruneCache
        /// treats them as neither current nor previous.
        /// </summary>
        private static readonly Regex PackageName = new Regex(@"^CalteDexSetup-([0-9]{1,4}\.[0-9]{1,4}\.[0-9]{1,6})\.msi\z");

        /// <summary>Upper bound on the .msi; far above the real one, far below a disk-filler.</summary>
        public const long MaxPackageBytes = 200L * 1024 * 1024;

        /// <summary>
        /// One full package. MaxPackageBytes only bounds the body, so without this a serving
        /// site that trickles at any rate would hold the downloading thread indefinitely.
        /// </summary>
        internal static readonly TimeSpan DownloadLimit = TimeSpan.FromMinutes(10.0);

        /// <summary>
        /// Seconds the updater waits before the msi uninstall removes the files, so the /stop
        /// result can still go out.
        /// </summary>
        public const int UninstallDelaySeconds = 60;

        /// <summary>
        /// The updater's verdict for the service to read. It lives in the shared cache folder,
        /// so the service treats it as a hint and only applies it to a recorded "updating" id.
        /// </summary>
        private const string ResultFile = "update-result.json";

        /// <summary>
        /// Detail when there is no package with cabinets to install if the new build fails to
        /// start.
        /// </summary>
        internal const string NoRollbackPackage = "no complete package to roll back to; update not started";

        private readonly AgentConfig cfg;
        private readonly ILog log;
        private readonly Func<DateTime> utcNow;
        /// <summary>
        /// Time of the bridge's last request. Tick compares it with QuietFor.
        /// </summary>
        private readonly Func<DateTime> lastBridgeRequestUtc;
        private readonly string currentVersion;
        /// <summary>
        /// Injected so that HttpDownload is used in production and a stub can replace it. It may
        /// also throw; Accept catches that.
        /// </summary>
        private readonly Func<string, string, bool> download;     // (url, destination file) -> ok
        /// <summary>
        /// Null means the updater was started. Otherwise the text becomes the failed record's
        /// detail. StartUpdaterProcess is the production value.
        /// </summary>
        private readonly Func<string, string> startUpdater;       // (arguments) -> null or a sentence

        /// <summary>Folder for downloaded packages, records, the result file and updater copies.</summary>
        internal string CacheDir = AgentPaths.CacheDir;
        /// <summary>Null if the file has no Authenticode signature that is trusted.</summary>
        internal Func<string, string> TrustedSignerOf = delegate(string path)
            {
                // Null is an invalid file. Anything else is the thumbprint of the signer,
                // pinned against configuration.
                return Authenticode.IsTrusted(path) ? Authenticode.SignerThumbprint(path) : null;
            };
        /// <summary>True if the msi carries its own cabinets, so it can be installed again.</summary>
        internal Func<string, bool> HasCabinet = CalteDex.Updater.MsiInterop.HasEmbeddedCabinets;

        public UpdateLauncher(AgentConfig cfg, IHttp http, ILog log, Func<DateTime> utcNow, Func<DateTime> lastBridgeRequestUtc, string currentVersion, Func<string, string, bool> download, Func<string, string> startUpdater)
        {
            this.cfg = cfg;
            this.log = log;
            this.utcNow = utcNow;
            this.lastBridgeRequestUtc = lastBridgeRequestUtc;
            this.currentVersion = currentVersion;
            this.download = download;
            this.startUpdater = startUpdater;
            // Assigned here rather than at the field because DefaultPreviousMsi is an instance
            // method that reads CacheDir and currentVersion.
            this.PreviousMsi = DefaultPreviousMsi;
        }

        /// <summary>
        /// The msi to roll back to. Two places can hold it, tried in order:
        ///  1. a verified copy this computer downloaded itself, whose hash matches the
        ///     installed-package record;
        ///  2. the msi Windows Installer still knows the installed product from, if its
        ///     cabinets are there; it is copied into the cache.
        /// Null when neither is available, which is exactly when the update refuses to start
        /// and says NoRollbackPackage.
        /// </summary>
        internal Func<string> PreviousMsi;

        /// <summary>
        /// Last downloaded-and-verified package this computer itself installed, as its version
        /// and SHA-256. Lives in the cache, so the hash is checked against the file again.
        /// </summary>
        private const string InstalledRecordFile = "installed-package.json";

        /// <summary>Cache path of the verified package for a version.</summary>
        private string PackagePath(string version)
        {
            // Version "1.2.3" gives CacheDir\CalteDexSetup-1.2.3.msi. Accept, Tick, PruneCache and
            // DefaultPreviousMsi all agree on this name.
            return Path.Combine(CacheDir, "CalteDexSetup-" + version + ".msi");
        }

        /// <summary>
        /// Written before handing a package to the updater, and settled when the updater's
        /// result is picked up: on "updated" it becomes the installed-package record, otherwise
        /// it is forgotten.
        /// </summary>
        private const string InstallingRecordFile = "installing-package.json";

        /// <summary>
        /// Streams the file through SHA-256 and returns 64 lowercase hex characters without dashes.
        /// </summary>
        private static string Sha256Of(string file)
        {
            using (SHA256 h = SHA256.Create())
            using (FileStream s = File.OpenRead(file)) { return BitConverter.ToString(h.ComputeHash(s)).Replace("-", "").ToLowerInvariant(); }
        }

        private bool IsConfiguredSite(string site)
        {
            // Only https sites count, and any site text containing '@' is refused before the list
            // is consulted.
            if (string.IsNullOrEmpty(site) || !site.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || site.IndexOf('@') >= 0) { return false; }
            return cfg.SmsUrls.Any(u => string.Equals(u.TrimEnd('/'), site.TrimEnd('/'), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Checks a signed update manifest and downloads its package. The record says
        /// "updating" if the update is now pending, otherwise why not.</summary>
        public CommandRecord Accept(string site, JObject m, AgentState s)
        {
            // Str returns null for any token that is not a JSON string, so a numeric "version" is
            // refused as "bad version".
            string version = Str(m["version"]), sha = Str(m["sha256"]), path = Str(m["path"]);
            Guid parsedId;
            // Only the hyphenated 36-character form is accepted, and the all-zero GUID is refused.
            // The id is stored in lowercase "D" form, whatever case it arrived in.
            if (!Guid.TryParseExact(Str(m["id"]) ?? "", "D", out parsedId) || parsedId == Guid.Empty) { return Rec("refused", "bad id"); }
            string id = parsedId.ToString("D");
            // SizeOf gives -1 for a missing or non-integer size, so the range check below refuses
            // it.
            long size = SizeOf(m["size"]);
            System.Version newV;
            // The regex keeps the shape to three parts before System.Version parses it. Comparison
            // is numeric, so 1.10.0 is newer than 1.9.5.
            if (version == null || !VersionShape.IsMatch(version) || !System.Version.TryParse(version, out newV)) { return Rec("refused", "bad version"); }
            System.Version curV;
            if (!System.Version.TryParse(currentVersion, out curV)) { return Rec("refused", "the running version is unknown"); }
            if (newV <= curV) { return Rec("refused", "version " + version + " is not newer than " + currentVersion); }
            if (sha == null || !Sha256Shape.IsMatch(sha)) { return Rec("refused", "bad hash"); }
            if (size < 1 || size > MaxPackageBytes) { return Rec("refused", "bad size"); }
            // The path must be exactly the expected query for this version, so a signed manifest
            // cannot point the download at any other resource on the site.
            if (path != "FilterDevice/Package?version=" + version) { return Rec("refused", "bad package path"); }
            if (cfg.UpdateSignerPins().Count == 0) { return Rec("refused", "updates disabled: no signer configured"); }
            // Only a manifest from a configured https site is accepted; bytes stored elsewhere
            // must not pass.
            if (!IsConfiguredSite(site)) { return Rec("refused", "the manifest did not come from a configured SMS site over https"); }
            // Only one update can wait at a time. A second manifest is refused, not queued.
            if (s.PendingUpdate != null) { return Rec("refused", "another update is already pending"); }

            string final = PackagePath(version);
            // Bytes go to a separate ".download.msi" name first. Only after the size, hash and
            // signer checks pass is the file moved to the name Tick and PruneCache look for.
            string part = Path.Combine(CacheDir, version + ".download.msi");
            try
            {
                Directory.CreateDirectory(CacheDir);
                // A leftover from an earlier attempt is removed, so the existence check after the
                // download only sees this download's file.
                if (File.Exists(part)) { File.Delete(part); }
                string url = site.TrimEnd('/') + "/" + path;
                // The URL is the site without trailing slashes, one slash, then the fixed path
                // checked above.
                if (!download(url, part) || !File.Exists(part)) { return Failed(part, "download failed"); }
                long got = new FileInfo(part).Length;
                // The size must equal the signed size exactly. Example: a manifest size of
                // 5,000,000 and a 5,000,001-byte file is refused before any hashing.
                if (got != size || got > MaxPackageBytes) { return Failed(part, "package size does not match the signed manifest"); }
                if (Sha256Of(part) != sha) { return Failed(part, "package hash does not match the signed manifest"); }
                string signer = TrustedSignerOf(part);
                if (!SignerPinned(signer)) { return Failed(part, "package is not signed by the pinned company certificate"); }
                // Keep the verified copy; once installed it is the package a later update
                // rolls back to.
                if (File.Exists(final)) { File.Delete(final); }
                // File.Move fails if the target exists, which is why the old copy is deleted
                // first.
                File.Move(part, final);
            }
            catch (Exception e)
            {
                log.Error("Update download " + version, e);
                return Failed(part, "download failed (" + e.GetType().Name + ")");
            }
            // The pending update is stored only after the package is verified and in place.
            // ReceivedUtc starts the MaxWait clock in Tick.
            s.PendingUpdate = new PendingUpdate { Id = id, Site = site, Version = version, Path = path, Sha256 = sha, Size = size, ReceivedUtc = utcNow() };
            return Rec("updating", "version " + version + " downloaded; installs when the computer is quiet");
        }

        /// <summary>
        /// Returns null for a missing token and for any non-string token, including JSON null.
        /// </summary>
        private static string Str(JToken t) { return t == null || t.Type != JTokenType.String ? null : (string)t; }
        private bool SignerPinned(string thumb)
        {
            if (thumb == null) { return false; }
            // Normalize both sides, so a differently formatted entry in the config does not
            // silently disable updates.
            string t = AgentConfig.NormalizeThumbprint(thumb);
            // A thumbprint that normalizes to an empty string never counts as pinned.
            return t.Length > 0 && cfg.UpdateSignerPins().Contains(t);
        }
        /// <summary>
        /// Gives -1 for a missing or non-integer token, such as a string "123".
        /// </summary>
        private static long SizeOf(JToken t) { return t == null || t.Type != JTokenType.Integer ? -1 : (long)t; }

        /// <summary>
        /// The record has only a status and a detail. Any deletion error is swallowed so the real
        /// failure reason is still returned.
        /// </summary>
        private static CommandRecord Failed(string part, string detail)
        {
            try { if (File.Exists(part)) { File.Delete(part); } } catch (Exception) { }   // a leftover must not fill the disk
            return Rec("failed", detail);
        }

        /// <summary>Called every service tick.</summary>
        public void Tick(AgentState s)
        {
            PendingUpdate p = s.PendingUpdate;
            if (p == null) { return; }
            DateTime now = utcNow();
            // The update goes ahead when the bridge has been silent for at least QuietFor, or when
            // MaxWait has passed since ReceivedUtc. Example: last request 90 s ago and received 10
            // min ago means wait. Last request 3 min ago means go. Busy, but received 31 min ago,
            // also means go.
            if (!(now - lastBridgeRequestUtc() >= QuietFor) && (now - p.ReceivedUtc) < MaxWait) { return; }   // busy, and within patience

            // Each return below ends this update for good, so a broken package is not tried again
            // on every tick.
            s.PendingUpdate = null;      // off the queue whatever happens next
            // AgentState may be persisted between runs, so the stored fields are checked again
            // before they reach file names and the command line. No record is changed here.
            if (p.Version == null || !VersionShape.IsMatch(p.Version) || p.Id == null || !IdShape.IsMatch(p.Id)) { log.Error("Pending update has a bad version or id; dropped", null); return; }
            System.Version newV, curV;
            // The running version may have changed during the wait. If it is no longer older, the
            // record fails, not the install.
            if (!System.Version.TryParse(p.Version, out newV) || !System.Version.TryParse(currentVersion, out curV) || newV <= curV) { Record(s, p.Id, "failed", "version " + p.Version + " is no longer newer than " + currentVersion); return; }

            string file = PackagePath(p.Version);
            string problem = Recheck(file, p);
            if (problem != null) { Record(s, p.Id, "failed", problem); return; }   // the cache is not trusted across the wait

            // Refuse before anything is handed over if there is nothing to roll back to.
            string previous;
            bool haveCab;
            // PreviousMsi may copy files or hash the cache, so its exceptions are caught here and
            // fail the record before the updater is involved.
            try { previous = PreviousMsi(); haveCab = previous != null && File.Exists(previous) && HasCabinet(previous); }
            catch (Exception e) { log.Error("Rollback package", e); Record(s, p.Id, "failed", "rollback package could not be checked (" + e.GetType().Name + "); update not started"); return; }
            if (!haveCab) { Record(s, p.Id, "failed", NoRollbackPackage); return; }

            // Recorded before anything is handed over. Best-effort: a failure to write it is
            // only logged.
            try { RememberInstalling(p.Id, p.Version, p.Sha256); } catch (Exception e) { log.Error("Installing package record", e); }
            // Without this, SweepStale would count from when Accept stored the record, and a long
            // wait plus a long updater run could wrongly mark a live run as dead.
            Touch(s, p.Id);      // the record must say "updating" for as long as the updater runs

            // Arguments in order: new package, rollback package, version, id and result file path.
            // The paths are quoted. The version and id are not, which relies on the VersionShape
            // and IdShape checks above.
            string arguments = "--update \"" + file + "\" \"" + previous + "\" " + p.Version + " " + p.Id + " \"" + Path.Combine(CacheDir, ResultFile) + "\"";
            // On failure the installing record written above stays in the cache. SettleInstalling
            // only acts on it when a result file arrives.
            string failure = startUpdater(arguments);
            if (failure != null) { Record(s, p.Id, "failed", failure); return; }   // the files were never touched
            log.Info("Updater started for version " + p.Version);
        }

        /// <summary>One-shot signed /stop: the same updater, running the uninstall. Throws if the
        /// updater cannot be started, so the caller can fail the order.</summary>
        public void StartUninstall()
        {
            // The delay goes on the command line, so the updater can wait that long before the
            // uninstall begins.
            string failure = startUpdater("--uninstall " + UninstallDelaySeconds);
            if (failure != null) { throw new InvalidOperationException(failure); }
        }

        /// <summary>
        /// Reads the updater's verdict, settles the record, and fails "updating" records that
        /// no updater will settle any more. True if a record changed. Called once at start and
        /// then every tick.
        /// </summary>
        public bool PickUpResult(AgentState s)
        {
            string resultFile = Path.Combine(CacheDir, ResultFile);
            bool updated = false;
            bool changed = false;
            try
            {
                // Without a result file, only the stale sweep below runs.
                if (File.Exists(resultFile))
                {
                    try
                    {
                        JObject r = JObject.Parse(File.ReadAllText(resultFile));
                        string id = Str(r["id"]), status = Str(r["status"]), detail = Str(r["detail"]);
                        // A verdict must name an id and one of exactly three statuses. Anything
                        // else is logged, and the file is still deleted below.
                        if (id == null || (status != "updated" && status != "rollback" && status != "failed")) { log.Error("Update result ignored: unexpected content", null); }
                        else if (!Record(s, id, status, detail)) { log.Error("Update result ignored: no update in progress with that id", null); }
                        else { updated = status == "updated"; changed = true; SettleInstalling(id, updated); }
                    }
                    catch (Exception e) { log.Error("Update result", e); }
                    // The file is deleted in every case, whether it was applied, ignored or
                    // unreadable.
                    try { File.Delete(resultFile); } catch (Exception e) { log.Error("Update result file could not be removed", e); }   // removed so an old verdict cannot settle a later record
                    // Runs only when a result file was found, which is when an updater run has
                    // just ended.
                    CleanOldUpdaterCopies();
                }
                if (SweepStale(s)) { changed = true; }    // a dead updater must not hold "one update at a time" hostage forever
                // Runs only after "updated". A "rollback" or "failed" result leaves the cache as
                // it is.
                if (updated) { PruneCache(s); }   // the just-installed version is the fallback until the next update lands
            }
            catch (Exception e) { log.Error("Update pickup", e); }
            return changed;
        }

        /// <summary>
        /// Fails "updating" records that have outlived any updater run, except the one for an
        /// update that is still pending.
        /// </summary>
        private bool SweepStale(AgentState s)
        {
            bool changed = false;
            DateTime now = utcNow();
            // The pending update has not reached the updater yet, so its record is not counted
            // against StaleUpdating.
            string current = s.PendingUpdate == null ? null : s.PendingUpdate.Id;
            // Iterates over a copy of the list; only fields of the records are changed.
            foreach (CommandRecord r in s.Executed.ToList())
            {
                if (r == null || r.Status != "updating") { continue; }
                if (current != null && string.Equals(r.Id, current, StringComparison.OrdinalIgnoreCase)) { continue; }  // still waiting for the install
                // Example: a record last touched 3 h 1 min ago is failed. One touched exactly 3 h
                // ago is kept.
                if (now - r.AtUtc <= StaleUpdating) { continue; }
                r.Status = "failed";
                r.Detail = "updater gave no result";
                r.AtUtc = now;
                changed = true;
            }
            return changed;
        }

        /// <summary>Bounds the cache: current, the one directly preceding, and whatever an
        /// unfinished wait is still holding. Everything else goes.</summary>
        private void PruneCache(AgentState s)
        {
            System.Version curV;
            // Without a parseable running version, nothing counts as current, so nothing is
            // deleted.
            if (!Directory.Exists(CacheDir) || !System.Version.TryParse(currentVersion, out curV)) { return; }
            string keep = null;
            // Exact path of a package a pending update still needs. It is skipped below even
            // though it is newer than current.
            if (s.PendingUpdate != null && s.PendingUpdate.Version != null) { keep = PackagePath(s.PendingUpdate.Version); }
            System.Version previousV = null;
            // The first pass finds the highest verified version below current. Example: with
            // 1.2.0, 1.3.0 and 1.4.0 cached and current 1.4.0, the previous version is 1.3.0.
            foreach (string f in Directory.GetFiles(CacheDir, "CalteDexSetup-*.msi"))
            {
                Match m = PackageName.Match(Path.GetFileName(f));
                System.Version v;
                if (m.Success && System.Version.TryParse(m.Groups[1].Value, out v) && v < curV && (previousV == null || v > previousV)) { previousV = v; }
            }
            // The second pass covers every .msi, including ".local.msi" copies and ".download.msi"
            // leftovers. Continuing the example, it keeps 1.4.0, 1.3.0 and any pending file, and
            // deletes 1.2.0 and the rest.
            foreach (string f in Directory.GetFiles(CacheDir, "*.msi"))
            {
                string name = Path.GetFileName(f);
                Match m = PackageName.Match(name);
                System.Version v;
                if (m.Success && System.Version.TryParse(m.Groups[1].Value, out v) && (v == curV || (previousV != null && v == previousV))) { continue; }
                if (string.Equals(f, keep, StringComparison.OrdinalIgnoreCase)) { continue; }
                try { File.Delete(f); } catch (Exception e) { log.Error("Cache cleanup " + name, e); }
            }
        }

        /// <summary>Clears updater copies older than a day.</summary>
        private void CleanOldUpdaterCopies()
        {
            try
            {
                if (!Directory.Exists(CacheDir)) { return; }
                // Matches the folders StartUpdaterProcess creates.
                foreach (string d in Directory.GetDirectories(CacheDir, "updater-run-*"))
                {
                    // A folder written to within the last 24 hours is kept. Delete errors are
                    // ignored, and the folder is tried again on a later pickup.
                    if (Directory.GetLastWriteTimeUtc(d) >= utcNow().AddDays(-1)) { continue; }   // a copy may legitimately still be running
                    try { Directory.Delete(d, true); } catch (Exception) { }
                }
            }
            catch (Exception) { }
        }

        /// <summary>Re-proves a cached package still matches the signed manifest and the pin.</summary>
        private string Recheck(string file, PendingUpdate p)
        {
            try
            {
                if (!File.Exists(file)) { return "package missing from cache"; }
                // The size is compared first because it is cheap. The full hash runs only when the
                // size matches.
                if (new FileInfo(file).Length != p.Size || p.Sha256 == null || Sha256Of(file) != p.Sha256) { return "cached package no longer matches the signed manifest"; }
                // The signer is read again from the file itself, not taken from Accept's earlier
                // result.
                if (!SignerPinned(TrustedSignerOf(file))) { return "cached package is not signed by the pinned company certificate"; }
                return null;
            }
            catch (Exception e) { return "cached package could not be checked (" + e.GetType().Name + ")"; }
        }

        /// <summary>Refreshes the time of the "updating" record, so the sweep counts from the start of the updater run.</summary>
        private void Touch(AgentState s, string id)
        {
            // Only a record that is still "updating" is touched. A settled record with the same id
            // keeps its time.
            CommandRecord r = s.Executed.FirstOrDefault(e => e != null && string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase) && e.Status == "updating");
            if (r != null) { r.AtUtc = utcNow(); }
        }

        /// <summary>False when no "updating" record carries this id: the updater's file is only
        /// a hint, so it cannot be allowed to move an unrelated record.</summary>
        private bool Record(AgentState s, string id, string status, string detail)
        {
            // The id match ignores case, and the record must still say "updating". Example: a
            // result for an id that SweepStale already failed returns false and changes nothing.
            CommandRecord r = s.Executed.FirstOrDefault(e => e != null && string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase) && e.Status == "updating");
            if (r == null) { return false; }
            r.Status = status;
            r.Detail = detail != null && detail.Length > 300 ? detail.Substring(0, 300) : detail;   // capped at 300 characters
            r.AtUtc = utcNow();
            return true;
        }

        /// <summary>
        /// Has no id. Callers that need one add it themselves.
        /// </summary>
        private static CommandRecord Rec(string status, string detail) { return new CommandRecord { Status = status, Detail = detail }; }

        /// <summary>
        /// Production launcher: copies the updater to a fresh folder and starts that copy, so the
        /// msi never installs over (or tries to remove) the running updater in its own folder.
        /// </summary>
        public static string StartUpdaterProcess(string args)
        {
            try
            {
                // Each run gets its own folder, named from the first 8 hex characters of a new
                // GUID, so runs do not overwrite one another's copies.
                string folder = Path.Combine(AgentPaths.CacheDir, "updater-run-" + Guid.NewGuid().ToString("N").Substring(0, 8));
                Directory.CreateDirectory(folder);
                // These three files are what the copy needs to run outside the program folder. An
                // existing copy is overwritten.
                foreach (string f in new[] { "CalteDex.Updater.exe", "CalteDex.Updater.exe.config", "Newtonsoft.Json.dll" })
                {
                    File.Copy(Path.Combine(AgentPaths.ProgramDir, f), Path.Combine(folder, f), true);
                }
                ProcessStartInfo si = new ProcessStartInfo(Path.Combine(folder, "CalteDex.Updater.exe"), args);
                si.UseShellExecute = false;
                si.CreateNoWindow = true;
                // The process is started and its handle released at once. The result arrives later
                // through the result file, not through this call.
                using (Process.Start(si)) { }
                return null;
            }
            catch (Exception e) { return "could not start the updater: " + e.Message; }
        }

        private void RememberInstalling(string id, string version, string sha)
        {
            // Id, version and hash as compact JSON, in the cache next to the package. Any existing
            // record is overwritten.
            File.WriteAllText(Path.Combine(CacheDir, InstallingRecordFile), new JObject { ["id"] = id, ["version"] = version, ["sha256"] = sha }.ToString(Newtonsoft.Json.Formatting.None));
        }

        /// <summary>
        /// The updater's result was picked up. On "updated" for the same id the installing
        /// record becomes the installed-package record; in every case it is then forgotten.
        /// </summary>
        private void SettleInstalling(string id, bool updated)
        {
            string recordFile = Path.Combine(CacheDir, InstallingRecordFile);
            // A missing or unreadable record gives null, and then nothing is written or deleted.
            JObject pending = ReadRecord(InstallingRecordFile);
            if (pending == null) { return; }
            try
            {
                // Only an "updated" verdict whose id matches the record promotes it. A different
                // id, or a "rollback" or "failed" verdict, just drops it.
                if (updated && string.Equals(Str(pending["id"]), id, StringComparison.OrdinalIgnoreCase))
                {
                    File.WriteAllText(Path.Combine(CacheDir, InstalledRecordFile), new JObject { ["version"] = Str(pending["version"]), ["sha256"] = Str(pending["sha256"]) }.ToString(Newtonsoft.Json.Formatting.None));
                }
                // Deleted in both cases, so a later verdict cannot promote a stale record.
                File.Delete(recordFile);
            }
            catch (Exception e) { log.Error("Installed package record", e); }
        }
        private JObject ReadRecord(string name)
        {
            try { return JObject.Parse(File.ReadAllText(Path.Combine(CacheDir, name))); } catch (Exception) { return null; }
        }

        private string DefaultPreviousMsi()
        {
            // The first choice is the cache copy of the running version, trusted only when
            // installed-package.json names this version and the file hashes to the recorded value.
            string verified = PackagePath(currentVersion);
            JObject r = ReadRecord(InstalledRecordFile);
            if (File.Exists(verified) && r != null && Str(r["version"]) == currentVersion && Str(r["sha256"]) == Sha256Of(verified)) { return verified; }
            // The second choice is the package Windows Installer keeps for the installed product.
            // It is used only if it has embedded cabinets.
            string product = CalteDex.Updater.MsiInterop.InstalledProductCode();
            string local = product == null ? null : CalteDex.Updater.MsiInterop.LocalPackage(product);
            if (local == null || !File.Exists(local) || !HasCabinet(local)) { return null; }
            Directory.CreateDirectory(CacheDir);
            // The ".local.msi" name keeps this copy apart from verified downloads. PruneCache does
            // not recognise it, so it is removed on the next prune.
            string copy = Path.Combine(CacheDir, "CalteDexSetup-" + currentVersion + ".local.msi");
            File.Copy(local, copy, true);
            return copy;
        }

        /// <summary>Production download: HTTPS only, no redirects, bounded in time as well as
        /// bytes.</summary>
        public static bool HttpDownload(string url, string path)
        {
            return HttpDownload(url, path, DownloadLimit, false);
        }

        internal static bool HttpDownload(string url, string path, TimeSpan limit, bool allowHttp)
        {
            // Any other scheme returns false before a connection is made. Plain http passes only
            // through the internal overload with allowHttp set.
            if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) && !(allowHttp && url.StartsWith("http://", StringComparison.OrdinalIgnoreCase))) { return false; }
            Stopwatch w = Stopwatch.StartNew();
            // The same limit is set on the token and on the client timeout. The token also drives
            // the stream disposal below, and the stopwatch adds a check on each read.
            using (CancellationTokenSource cts = new CancellationTokenSource(limit))
            using (HttpClient h = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = limit })
            using (HttpResponseMessage r = h.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cts.Token).GetAwaiter().GetResult())
            {
                // Redirects are off, so a 3xx answer lands here and fails like any other non-200
                // status.
                if (r.StatusCode != HttpStatusCode.OK) { return false; }
                // A declared length over the cap is refused before any bytes are read. A missing
                // length is bounded by the loop instead.
                if (r.Content.Headers.ContentLength.HasValue && r.Content.Headers.ContentLength.Value > MaxPackageBytes) { return false; }
                // .NET Framework has no overload of ReadAsStreamAsync taking a cancellation
                // token, so the deadline does not stop this loop on its own. Disposing the
                // stream when the deadline passes is what makes Read fail, instead of the
                // loop waiting on an idle link forever.
                using (Stream src = r.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                using (CancellationTokenRegistration stopped = cts.Token.Register(() => { try { src.Dispose(); } catch (Exception) { } }))
                using (FileStream dst = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    // Copies in 80 KB chunks.
                    byte[] buf = new byte[81920];
                    long total = 0;
                    int n;
                    while ((n = src.Read(buf, 0, buf.Length)) > 0)
                    {
                        total += n;
                        // Returning here leaves a partial file at path. Accept's Failed deletes
                        // it. A read failing after the stream is disposed throws instead, which
                        // Accept reports as "download failed" with the exception type.
                        if (total > MaxPackageBytes || w.Elapsed > limit) { return false; }   // the declared length is not trusted for the body; neither is the clock
                        dst.Write(buf, 0, n);
                    }
                }
            }
            // True only after the body ended normally within both the byte and time limits. The
            // size and hash are checked by the caller.
            return true;
        }
    }
}
