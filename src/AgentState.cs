/*
 * Keeps the agent's device identity, settings and command history as indented JSON in one file,
 * with a .bak of the previous version and per-save temp files beside it. Every save goes through
 * WriteDurable under an in-process lock and the StateLock file lock, and File.Replace leaves the
 * old file as .bak. Load reads through ReadOnce and retries sharing or access failures. It
 * restores from .bak only when a leftover temp shows that a save was cut off, then clears owner
 * key overrides, fills empty fields and sweeps old temps. Save trims Executed with TrimExecuted
 * before serialising, and records still inside their retention window are always kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace CalteDex
{
    public sealed class AgentState
    {
        /// <summary>
        /// Serialises saves and backup restores within this process. StateLock is taken after it,
        /// and both Save and RestoreFromBackup keep that order.
        /// </summary>
        private static readonly object SaveLock = new object();

        // Retry schedule for the initial read: up to three more attempts, 1.4 s total.
        internal static readonly int[] RetryDelaysMs = new[] { 200, 400, 800 };

        /// <summary>
        /// How long Save and RestoreFromBackup wait for state.lock: 10000 ms is ten seconds, or
        /// about 200 polls by StateLock.
        /// </summary>
        internal const int LockTimeoutMs = 10000;

        [ThreadStatic]
        internal static Action<string, string, string> ReplaceOverride;
        /// <summary>
        /// Per-thread hook that WriteDurable runs after writing the temp and before flushing it. If
        /// it throws, written stays false, the temp is deleted and state.json is untouched.
        /// </summary>
        [ThreadStatic]
        internal static Action WriteFault;

        /// <summary>
        /// RemoveAbandonedTmp deletes temp files older than this.
        /// </summary>
        private static readonly TimeSpan AbandonedTmpAge = TimeSpan.FromHours(1);
        /// <summary>
        /// Added past a record's retention end. For example, a record with no expiry that ran at
        /// time T stays protected until T plus 31 days and 10 minutes.
        /// </summary>
        private static readonly TimeSpan RetentionMargin = TimeSpan.FromDays(1) + TimeSpan.FromMinutes(10);

        private List<string> functions = new List<string>();
        private List<CommandRecord> executed = new List<CommandRecord>();
        private List<string> demotedSids = new List<string>();
        private List<string> registeredSites = new List<string>();

        /// <summary>
        /// When this is empty, Normalize assigns a fresh GUID. Load does not write it back, so it
        /// sticks only once Save runs.
        /// </summary>
        public Guid DeviceId { get; set; }
        public string DeviceSecret { get; set; }
        public long ServerOffsetSeconds { get; set; }

        // Read without a lock and replaced wholesale, so a concurrent reader always sees a
        // complete list — never one being edited.
        public List<string> Functions
        {
            get { return System.Threading.Volatile.Read(ref functions); }
            set { System.Threading.Volatile.Write(ref functions, value); }
        }

        /// <summary>
        /// Save swaps in a trimmed list through this setter rather than removing items in place,
        /// keeping the whole-list rule above.
        /// </summary>
        public List<CommandRecord> Executed
        {
            get { return System.Threading.Volatile.Read(ref executed); }
            set { System.Threading.Volatile.Write(ref executed, value); }
        }

        public List<string> DemotedSids
        {
            get { return System.Threading.Volatile.Read(ref demotedSids); }
            set { System.Threading.Volatile.Write(ref demotedSids, value); }
        }

        public List<string> RegisteredSites
        {
            get { return System.Threading.Volatile.Read(ref registeredSites); }
            set { System.Threading.Volatile.Write(ref registeredSites, value); }
        }

        public bool CloudflareInstalled { get; set; }
        public DateTime LastCloudflareAttemptUtc { get; set; }
        public string CfTokenFingerprint { get; set; }
        public string ActivateStep { get; set; }

        public const int ExecutedCap = 500;

        public const int ExecutedCeiling = 5000;

        /// <summary>
        /// Null is skipped on output, so overrides cleared by Load vanish from the file at the next
        /// Save.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<OwnerKey> OwnerSignKeysOverride { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<OwnerKey> OwnerEscrowKeysOverride { get; set; }

        public PendingUpdate PendingUpdate { get; set; }

        public string ItAdminEscrowHash { get; set; }

        /// <summary>
        /// List&lt;string&gt;.Contains uses ordinal equality, so function names match
        /// case-sensitively.
        /// </summary>
        public bool IsActive(string function) { return Functions.Contains(function); }

        // Until when a record must stay in state.json: its own expiry if it has one, else
        // thirty days after it ran, plus a margin; saturates at DateTime.MaxValue.
        public static DateTime RetainUntil(CommandRecord r)
        {
            // With no ExpiresUtc, adding 30 days to an AtUtc within 31 days of DateTime.MaxValue
            // would throw, so such records map straight to MaxValue.
            DateTime until = r.ExpiresUtc ?? (r.AtUtc <= DateTime.MaxValue.AddDays(-31) ? r.AtUtc.AddDays(30) : DateTime.MaxValue);
            // The same guard applies to the margin. An ExpiresUtc one hour before MaxValue lies
            // above MaxValue minus RetentionMargin, so the result is MaxValue rather than an
            // overflow.
            return until <= DateTime.MaxValue - RetentionMargin ? until + RetentionMargin : DateTime.MaxValue;
        }

        /// <summary>
        /// A null record is never protected.
        /// </summary>
        public static bool IsProtected(CommandRecord r, DateTime nowUtc) { return r != null && RetainUntil(r) > nowUtc; }

        /// <summary>
        /// Counts records still inside their retention window at nowUtc. Null entries count as
        /// unprotected.
        /// </summary>
        public static int ProtectedCount(List<CommandRecord> records, DateTime nowUtc)
        {
            int protectedCount = 0;
            foreach (CommandRecord r in records) if (IsProtected(r, nowUtc)) protectedCount++;
            return protectedCount;
        }

        // Keeps every record whose retention has not passed, plus the newest others up to the cap.
        // Null records are dropped, and their presence forces a rebuild.
        public static List<CommandRecord> TrimExecuted(List<CommandRecord> records, DateTime nowUtc)
        {
            // The first pass only counts. The number of unprotected records sets how many must go,
            // and a null anywhere forces a copy even when nothing is dropped.
            int unprotectedCount = 0;
            bool nulls = false;
            foreach (CommandRecord r in records)
            {
                if (r == null) { nulls = true; continue; }
                if (!IsProtected(r, nowUtc)) unprotectedCount++;
            }

            // Returning the same instance is how Save, through ReferenceEquals, learns that
            // nothing changed.
            if (unprotectedCount <= ExecutedCap && !nulls) return records;   // the common case: nothing to do

            // Example: 10 protected and 520 unprotected records give a budget of 20. When only
            // nulls need removing, the budget is 0 and the copy just skips them.
            int dropBudget = Math.Max(0, unprotectedCount - ExecutedCap);
            var kept = new List<CommandRecord>(records.Count);

            foreach (CommandRecord r in records)
            {
                if (r == null) continue;
                // Drops are taken from the front, so the earliest unprotected records in list
                // order go first and protected ones never do. In the example, 510 records remain.
                if (!IsProtected(r, nowUtc) && dropBudget > 0) { dropBudget--; continue; }
                kept.Add(r);
            }

            return kept;
        }

        public static AgentState Load(string path) { return Load(path, null, Thread.Sleep); }

        public static AgentState Load(string path, ILog log) { return Load(path, log, Thread.Sleep); }

        /// <summary>
        /// The sleep delegate stands in for Thread.Sleep between attempts. There are at most four
        /// reads: attempts 0 to 2 retry after 200, 400 and 800 ms. A fourth failure, or any
        /// exception other than IOException or UnauthorizedAccessException, reaches the caller.
        /// </summary>
        internal static AgentState Load(string path, ILog log, Action<int> sleep)
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    AgentState s = ReadOnce(path, log);
                    // A local file must not be able to redirect the verified update channel to
                    // any host; the built-in pair is the trust root either way.
                    if (s.OwnerSignKeysOverride != null || s.OwnerEscrowKeysOverride != null)
                    {
                        if (log != null) log.Info("Owner key overrides in state.json ignored and cleared: only the keys built into the installer are trusted");
                        s.OwnerSignKeysOverride = null;
                        s.OwnerEscrowKeysOverride = null;
                    }
                    // Normalize runs after the clearing, so every returned state has non-null
                    // lists and a non-empty DeviceId.
                    s = Normalize(s);
                    // The sweep runs only when state.json exists. While it is missing, a leftover
                    // temp is the sign ReadOnce uses to detect an interrupted save.
                    if (File.Exists(path)) RemoveAbandonedTmp(path, log);
                    return s;
                }
                catch (Exception ex) when ((ex is IOException || ex is UnauthorizedAccessException) && attempt < RetryDelaysMs.Length)
                {
                    // A transient sharing or access failure: retry rather than start from an empty state.
                    if (log != null) log.Error("state.json could not be read (attempt " + (attempt + 1) + "); retrying", ex);
                    sleep(RetryDelaysMs[attempt]);
                }
            }
        }

        /// <summary>
        /// Matches the names WriteDurable builds, state.json.&lt;process id&gt;.&lt;guid&gt;.tmp
        /// for a file named state.json.
        /// </summary>
        private static string TmpPattern(string path) { return Path.GetFileName(path) + ".*.tmp"; }

        private static string[] TmpFiles(string path)
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            // A missing directory yields no temps instead of a DirectoryNotFoundException.
            if (!Directory.Exists(dir)) return new string[0];
            return Directory.GetFiles(dir, TmpPattern(path));
        }

        private static AgentState ReadOnce(string path, ILog log)
        {
            string bakPath = path + ".bak";
            if (!File.Exists(path))
            {
                // With neither file present this is a first run, and it gets an empty state.
                if (!File.Exists(bakPath)) return new AgentState();
                // No leftover temp file means state.json was not lost during a save, so the
                // .bak is not used.
                if (TmpFiles(path).Length == 0)
                {
                    if (log != null) log.Info("state.json missing and no interrupted save found; starting a new state (state.json.bak not used)");
                    return new AgentState();
                }
                byte[] bak = File.ReadAllBytes(bakPath);   // the snapshot of what this save is about to replace
                // The bytes checked here are the same bytes RestoreFromBackup writes, so a .bak
                // replaced in between is never restored unchecked.
                if (Parse(Encoding.UTF8.GetString(bak)) == null)
                {
                    if (log != null) log.Error("state.json missing after an interrupted save and state.json.bak is not usable; starting a new state", null);
                    return new AgentState();
                }
                // RestoreFromBackup returns false when a concurrent save created state.json in the
                // meantime. Either way, the read below uses whatever state.json now holds.
                if (RestoreFromBackup(path, bak) && log != null)
                    log.Error("state.json missing after an interrupted save; restored from state.json.bak", null);
            }

            string text = File.ReadAllText(path);
            // Parse returns null for blank text, malformed JSON or the literal null, and all three
            // are treated as corruption.
            AgentState fromFile = Parse(text);
            if (fromFile != null) return fromFile;

            // The bad file is copied aside first. It is not deleted here; the next Save replaces
            // it.
            TryKeepCorrupt(path, log);
            // Unlike the missing-file path, a corrupt file falls back to .bak without looking for
            // temps. The .bak is not written back, so state.json stays corrupt on disk until the
            // next Save.
            AgentState fromBak = File.Exists(bakPath) ? Parse(File.ReadAllText(bakPath)) : null;
            if (log != null)
                log.Error(fromBak != null ? "state.json is corrupt (kept as state.json.corrupt); restored from state.json.bak"
                                          : "state.json is corrupt (kept as state.json.corrupt) and no usable state.json.bak; starting a new state", null);
            return fromBak ?? new AgentState();
        }

        private static bool RestoreFromBackup(string path, byte[] bakBytes)
        {
            // Taking both locks and rechecking existence inside them keeps a restore from
            // overwriting a state.json that a concurrent save just wrote. Since state.json is
            // absent, WriteDurable does a plain move and makes no .bak.
            lock (SaveLock)
            using (StateLock.Acquire(path, LockTimeoutMs))
            {
                if (File.Exists(path)) return false;
                WriteDurable(path, bakBytes);   // write-flush-move: whatever survived on disk is a whole file
                return true;
            }
        }

        // An hour is past any save attempt's duration.
        private static void RemoveAbandonedTmp(string path, ILog log)
        {
            try
            {
                // With a one-hour cutoff, a temp last written 61 minutes ago is deleted and one
                // from 59 minutes ago stays.
                DateTime cutoff = DateTime.UtcNow - AbandonedTmpAge;
                foreach (string tmp in TmpFiles(path))
                {
                    // Each temp is handled on its own, so one locked file doesn't stop the rest.
                    // Failures are only logged.
                    try { if (File.GetLastWriteTimeUtc(tmp) < cutoff) File.Delete(tmp); }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        if (log != null) log.Error("Abandoned " + Path.GetFileName(tmp) + " could not be removed", ex);
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                if (log != null) log.Error("Abandoned state temp files could not be listed", ex);
            }
        }

        private static AgentState Parse(string text)
        {
            // Blank text is unusable without calling the deserializer. A text of null deserialises
            // to null and is refused the same way.
            if (string.IsNullOrWhiteSpace(text)) return null;
            // Only JsonException and its subclasses, which Json.NET throws for malformed input,
            // are caught.
            try { return JsonConvert.DeserializeObject<AgentState>(text); }
            catch (JsonException) { return null; }
        }

        private static AgentState Normalize(AgentState s)
        {
            if (s.DeviceId == Guid.Empty) s.DeviceId = Guid.NewGuid();
            if (s.Functions == null) s.Functions = new List<string>();
            if (s.Executed == null) s.Executed = new List<CommandRecord>();
            if (s.DemotedSids == null) s.DemotedSids = new List<string>();
            if (s.RegisteredSites == null) s.RegisteredSites = new List<string>();
            return s;
        }

        private static void TryKeepCorrupt(string path, ILog log)
        {
            // Overwrite is on, so a newer corrupt copy replaces an older one.
            try { File.Copy(path, path + ".corrupt", true); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                if (log != null) log.Error("state.json.corrupt could not be kept", ex);
            }
        }

        public bool Save(string path, ILog log = null) { return Save(path, log, LockTimeoutMs); }

        // The file lock is held only across the file write.
        internal bool Save(string path, ILog log, int lockTimeoutMs)
        {
            // The in-process lock comes first, then state.lock. If state.lock is not free in time,
            // the save still goes ahead.
            lock (SaveLock)
            using (StateLock fileLock = StateLock.Acquire(path, lockTimeoutMs))
            {
                // The warning is logged once per run of unlocked saves on this instance, and a
                // save that gets the lock re-arms it.
                if (fileLock.Held) unlockedSaveLogged = false;
                else if (!unlockedSaveLogged)
                {
                    unlockedSaveLogged = true;
                    if (log != null) log.Error("state saved without lock: state.lock was not free within " + (lockTimeoutMs / 1000.0) + " s", null);
                }
                var executed = Executed;
                // Trimming happens inside the lock and is assigned back, so after a save the file
                // and the in-memory list agree.
                List<CommandRecord> trimmed = TrimExecuted(executed, DateTime.UtcNow);
                if (!ReferenceEquals(trimmed, executed)) Executed = trimmed;
                // UTF8Encoding(false) writes no byte-order mark.
                byte[] bytes = new UTF8Encoding(false).GetBytes(JsonConvert.SerializeObject(this, Formatting.Indented));
                WriteDurable(path, bytes);
                return true;
            }
        }

        private bool unlockedSaveLogged;

        // Write-flush-move: a crash leaves either the previous file or the finished one —
        // never a half-written state.json.
        private static void WriteDurable(string path, byte[] bytes)
        {
            // One dedicated temp per save attempt, so concurrent saves can't write or rename a
            // shared temp out from under each other.
            string temp = path + "." + System.Diagnostics.Process.GetCurrentProcess().Id
                                      .ToString(System.Globalization.CultureInfo.InvariantCulture)
                                      + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // written marks that the temp holds the full, flushed content. The finally block uses
            // it to decide whether the temp may be thrown away.
            bool written = false;
            try
            {
                // CreateNew fails rather than reuse an existing file. WriteThrough and Flush(true)
                // push the bytes to disk before the rename.
                using (var s = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    s.Write(bytes, 0, bytes.Length);
                    if (WriteFault != null) WriteFault();
                    s.Flush(true);
                }
                // The .bak that File.Replace produces below is the copy ReadOnce falls back on.
                written = true;

                // Replace, not move: the previous state.json is kept as .bak. A path with no
                // state.json yet is a plain move.
                if (File.Exists(path)) (ReplaceOverride ?? File.Replace)(temp, path, path + ".bak");
                else File.Move(temp, path);
            }
            finally
            {
                // Temp left over after the rename ⇒ the file already carries the state — never
                // lose a written one. `File.Exists` is the real outcome: an aborted rename may
                // have moved it anyway.
                try
                {
                    // Cleanup errors are swallowed so they can't replace an exception from the
                    // write or rename, which still reaches the caller.
                    if (File.Exists(temp))
                    {
                        // Example: the rename threw after the temp was flushed and state.json is
                        // gone, so the temp is moved into place. If state.json exists, or the
                        // write never finished, the temp is deleted.
                        if (!written || File.Exists(path)) File.Delete(temp);
                        else File.Move(temp, path);
                    }
                }
                catch (Exception) { }
            }
        }
    }
}
