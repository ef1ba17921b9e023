/*
 * Validates, authorizes and runs the signed command entries of one site's heartbeat response, then
 * stores a result record for each entry it accepts in the agent state. Accept walks the entries
 * and hands each one to AcceptOne. AcceptOne correlates the entry by envelope id, answers repeats
 * from the stored record and holds entries once the record store is full. Otherwise Handle
 * verifies the signature, strict-parses the payload, checks its key order and validity times, then
 * routes it to Update or, through Step, to Execute. AgentState lists are replaced by new copies
 * rather than changed in place. Problems are queued under a lock and drained by Repair, which also
 * removes regained admin rights again and runs the update tick.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CalteDex
{
    /// <summary>
    /// Validates, authorizes and executes the signed commands delivered by a KDS node, persists
    /// their results (capped, truncated), escrows the BrivirexIT password, runs the company-computer
    /// bundle and starts the uninstall flow.
    /// </summary>
    public sealed class CommandRunner : ICommandSink
    {
        /// <summary>Validity-time format of the signed envelope.</summary>
        const string TimeFormat = "yyyy-MM-dd'T'HH:mm:ss'Z'";

        /// <summary>Accepted command-payload size (defense against oversized messages).</summary>
        const int MaxPayloadChars = 16384;

        /// <summary>At most this many command entries are processed per heartbeat response.</summary>
        internal const int MaxPerBatch = 50;

        /// <summary>Maximum detail text stored with a command result (≤ 1000).</summary>
        internal const int MaxDetailChars = 1000;

        /// <summary>Maximum summary text stored with the escrow outcome / company bundle (≤ 900).</summary>
        internal const int MaxSummaryChars = 900;

        /// <summary>Problem-report retention window in days (≤ 7).</summary>
        internal const int ReportDays = 7;

        /// <summary>Problem-report cardinality limit (≤ 20).</summary>
        internal const int ReportCount = 20;

        /// <summary>Administrative identifier (SID).</summary>
        static readonly Regex Sid = new Regex(@"^S-1-5-21-[0-9]+-[0-9]+-[0-9]+-[0-9]+\z",
            RegexOptions.CultureInvariant);

        /// <summary>Agent version.</summary>
        static readonly Regex VersionPattern = new Regex(@"^[0-9]+\.[0-9]+\.[0-9]+\z",
            RegexOptions.CultureInvariant);

        /// <summary>Value of a SHA-256.</summary>
        static readonly Regex Hex64 = new Regex(@"^[0-9a-f]{64}\z", RegexOptions.CultureInvariant);

        /// <summary>Actions administrators may send.</summary>
        static readonly string[] Actions =
        {
            "ActivateFilter", "DeactivateFilter", "LockFilter", "UnlockFilter",
            "CreateItAdmin", "DemoteUser", "RestoreUser", "ActivateCompanyPc", "Uninstall"
        };

        /// <summary>Management actions reserved for company computers (args.companyPc must be true).</summary>
        static readonly string[] CompanyOnly =
        {
            "ActivateFilter", "LockFilter", "CreateItAdmin", "DemoteUser", "ActivateCompanyPc"
        };

        /// <summary>Payload key order of a management command.</summary>
        static readonly string[] CommandKeys =
            { "v", "id", "deviceId", "action", "args", "issuedAt", "expiresAt" };

        /// <summary>Payload key order of an update manifest.</summary>
        static readonly string[] ManifestKeys =
        {
            "v", "type", "id", "version", "sha256", "size", "path", "targets", "issuedAt", "expiresAt"
        };

        /// <summary>Allowed clock offset when checking signed timestamps.</summary>
        static readonly TimeSpan Skew = TimeSpan.FromMinutes(10);

        /// <summary>
        /// Supplies OwnerSignKeys for signature checks and OwnerEscrowKeys for CreateItAdmin, which
        /// encrypts with the first escrow key only.
        /// </summary>
        readonly AgentConfig cfg;
        readonly IWindowsAccounts acc;
        readonly IFilterControl filter;
        readonly IEscrowPoster escrow;
        readonly IUpdateLauncher updates;
        readonly ILog log;
        /// <summary>
        /// Returns Unix seconds; CheckEnvelope measures signed validity against this clock, while
        /// record timestamps use the local DateTime.UtcNow.
        /// </summary>
        readonly Func<long> serverNowTs;
        /// <summary>
        /// CreateItAdmin treats a null result or one shorter than 20 characters as a failure and
        /// changes no account.
        /// </summary>
        readonly Func<string> newPassword;

        /// <summary>
        /// Set at the start of Uninstall and reset to false only when launching the uninstall
        /// throws.
        /// </summary>
        public bool UninstallStarted { get { return uninstallStarted; } }
        /// <summary>
        /// Guards pendingProblems, which AddProblem appends to and TakeProblems swaps out.
        /// </summary>
        readonly object problemGate = new object();

        /// <summary>Marker for an entry that is not recorded.</summary>
        static readonly CommandRecord NotRecorded = new CommandRecord { Status = "ignored" };

        // -------------------------------------------------------------------- batch

        sealed class Batch
        {
            public int Ignored;    // problem report
            public int Held;       // problem report (retention ceiling)
            public int Deferred;   // next heartbeat
            /// <summary>
            /// Starts at the count that AgentState.ProtectedCount reports and grows by one per
            /// record appended in this batch, so AgentState.ExecutedCeiling also covers entries of
            /// the same batch.
            /// </summary>
            public int Protected;  // included in the storage-limit check
        }

        /// <summary>
        /// Problems since the last heartbeat (taken by <see cref="Repair"/>).
        /// </summary>
        List<string> pendingProblems = new List<string>();

        /// <summary>
        /// Optional hook; when it is set, Uninstall calls it and reports a problem if it returns
        /// false, but continues either way.
        /// </summary>
        internal Func<bool> WaitForBackgroundInstall;

        /// <summary>
        /// Volatile so that other threads read the value Uninstall last wrote.
        /// </summary>
        volatile bool uninstallStarted = false;

        public CommandRunner(AgentConfig cfg, IWindowsAccounts acc, IFilterControl filter, IEscrowPoster escrow,
            IUpdateLauncher updates, ILog log, Func<long> serverNowTs, Func<string> newPassword)
        {
            this.cfg = cfg;
            this.acc = acc;
            this.filter = filter;
            this.escrow = escrow;
            this.updates = updates;
            this.log = log;
            this.serverNowTs = serverNowTs;
            this.newPassword = newPassword;
        }

        // -------------------------------------------------------------------- accept

        /// <summary>Processes the newly delivered commands (at most 50 per batch) of one site.</summary>
        public void Accept(string site, JArray commands, AgentState s)
        {
            // Null input is dropped silently: nothing is counted and no summary is logged.
            if (commands == null || s == null) return;
            Batch batch = new Batch();
            // If counting fails, Protected stays 0 and the ceiling check holds nothing in this
            // batch.
            try { batch.Protected = AgentState.ProtectedCount(s.Executed, DateTime.UtcNow); }
            catch (Exception e) { SafeError("Command records", e); }

            int i = 0;
            foreach (JToken item in commands)
            {
                // The counter rises before the test, so the entry at position 50 triggers the
                // break. Example: 73 entries → 50 handled, Deferred = 23.
                if (i++ >= MaxPerBatch)
                {
                    batch.Deferred = commands.Count - MaxPerBatch;
                    break;
                }
                try
                {
                    // A completed Uninstall ends the loop; the entries after it are neither
                    // handled nor counted as deferred.
                    if (AcceptOne(site, item, s, batch)) break; // uninstall started
                }
                catch (Exception e)
                {
                    // An exception from one entry is logged and the loop continues; that entry is
                    // not counted in any batch class.
                    SafeError("Command from " + site, e);
                }
            }
            // Runs after a break as well, so counts gathered before an uninstall are still
            // reported.
            Summarize(site, batch);
        }

        /// <summary>
        /// Final per-site summary: one local log line per batch class. Ignored and held entries
        /// are also queued as problems for the next heartbeat.
        /// </summary>
        void Summarize(string site, Batch batch)
        {
            if (batch.Ignored > 0)
            {
                // Example: 1 → "1 command entry ...", 3 → "3 command entries ...".
                string msg = batch.Ignored + " command entr" + (batch.Ignored == 1 ? "y" : "ies")
                    + " from " + site + " ignored (no valid owner signature or malformed envelope)";
                SafeError(msg, null);
                AddProblem(msg);
            }
            if (batch.Held > 0)
            {
                string msg = batch.Held + " command(s) from " + site
                    + " held: " + AgentState.ExecutedCeiling
                    + " unexpired command records are stored (ceiling)";
                SafeError(msg, null);
                AddProblem(msg);
            }
            if (batch.Deferred > 0)
            {
                // Deferred entries are only logged locally and are not queued as problems.
                SafeInfo(batch.Deferred + " command entr" + (batch.Deferred == 1 ? "y" : "ies")
                    + " from " + site + " left for the next heartbeat (at most " + MaxPerBatch
                    + " per batch)");
            }
        }

        void AddProblem(string m)
        {
            lock (problemGate)
            {
                // Once 20 messages are pending, later ones are dropped until Repair takes the
                // list.
                if (pendingProblems.Count < ReportCount) pendingProblems.Add(m);
            }
        }
        List<string> TakeProblems()
        {
            // Swapping the list under the lock hands the collected messages to the caller, and
            // later AddProblem calls go to a fresh list.
            lock (problemGate) { List<string> r = pendingProblems; pendingProblems = new List<string>(); return r; }
        }

        /// <returns>true when the uninstall complete flow was started (batch ends there)</returns>
        bool AcceptOne(string site, JToken item, AgentState s, Batch batch)
        {
            // Entries that are not objects, or whose id is not a non-empty GUID in "D" form,
            // cannot be correlated and are only counted.
            JObject envelope = item as JObject;
            Guid envelopeId;
            if (envelope == null
                || !Guid.TryParseExact(Str(envelope["id"]) ?? "", "D", out envelopeId)
                || envelopeId == Guid.Empty)
            {
                // cannot be correlated with a result
                batch.Ignored += 1;
                return false;
            }
            // Reformatting the parsed GUID yields one lowercase canonical string, so the same id
            // sent in different letter case maps to one record.
            string id = envelopeId.ToString("D");
            string payload = Str(envelope["payload"]);
            string sig = Str(envelope["sig"]);

            // A command id that is already recorded is never run again
            int index = s.Executed.FindIndex(delegate (CommandRecord r)
            {
                return r != null && string.Equals(r.Id, id, StringComparison.OrdinalIgnoreCase);
            });
            // The repeat check runs before the capacity check, so a repeated delivery is answered
            // from its stored record even when the store is full.
            if (index >= 0)
            {
                // A repeat that fails verification counts as ignored and leaves its stored record
                // untouched.
                if (!ReReport(s, index, id, payload, sig)) batch.Ignored += 1;
                return false;
            }

            if (batch.Protected >= AgentState.ExecutedCeiling)
            {
                batch.Held += 1; // record store full
                return false;
            }

            string action = null;
            DateTime? expiresAt = null;
            CommandRecord record = null;
            try
            {
                // Both outputs are out parameters written through by reference, so after a throw,
                // action may already hold the payload's action string.
                record = Handle(site, id, payload, sig, s, out action, out expiresAt);
            }
            catch (Exception e)
            {
                SafeError("Command " + id + " " + (action ?? "?"), e);
                record = Failed(e.GetType().Name + ": " + e.Message);
            }
            // A reference comparison with the shared marker: only an unverifiable delivery returns
            // it, and such entries leave no record and can be delivered again.
            if (record == NotRecorded)
            {
                batch.Ignored += 1;
                return false;
            }
            // A null result is stored as a failure so the id is still recorded and never run
            // again.
            if (record == null) record = Failed("no result");

            record.Id = id;
            record.Site = site;
            record.AtUtc = DateTime.UtcNow;
            record.ExpiresUtc = expiresAt;
            // Example: a 1200-character detail is stored as its first 997 characters plus "...".
            record.Detail = Clip(record.Detail, MaxDetailChars);

            // The stored list is replaced by a copy with the new record added instead of being
            // modified in place.
            List<CommandRecord> executed = new List<CommandRecord>(s.Executed);
            executed.Add(record);
            s.Executed = executed;
            // Keeps the ceiling check current for the rest of this batch.
            batch.Protected += 1;

            SafeInfo("Command " + id + " " + (action ?? "?") + " from " + site + ": " + record.Status
                + (record.Detail == null ? "" : " (" + record.Detail + ")"));
            // Only a completed Uninstall stops the batch; a refused or failed one does not.
            return record.Status == "done" && action == "Uninstall";
        }

        /// <summary>
        /// A command already in the record (cannot be executed again). When the delivery verifies,
        /// its stored result is reported again; it is not run again. <returns>false → malformed/bad
        /// signature: ignored (no report)</returns>
        /// </summary>
        bool ReReport(AgentState s, int index, string id, string payload, string sig)
        {
            List<CommandRecord> records = s.Executed;
            CommandRecord old = records[index];
            DateTime? expires;
            // A repeat must still verify with its own payload and signature for this id; the
            // expiry it yields is not used here.
            if (Verified(payload, sig, s, id, out expires) == null) return false;

            // A record reported within the window and not pushed out by too many newer records
            // stays as it is; otherwise it is moved to the end with a fresh timestamp.
            DateTime since = DateTime.UtcNow.AddDays(-ReportDays);
            // Counts records after this one whose timestamps fall within the last 7 days.
            int newerLogged = records.Skip(index + 1)
                .Count(delegate (CommandRecord r) { return r != null && r.AtUtc >= since; });
            // Example: a record logged 3 days ago with 5 newer recent records stays in place; one
            // logged 9 days ago, or followed by 20 recent records, is moved to the end with the
            // current time.
            if (old.AtUtc >= since && newerLogged < ReportCount) return true;

            // Rebuilds the list without the old entry and appends a copy of it, leaving the
            // original record object unchanged.
            List<CommandRecord> trimmed = new List<CommandRecord>(records.Count);
            for (int i = 0; i < records.Count; i++)
                if (i != index) trimmed.Add(records[i]);
            trimmed.Add(new CommandRecord
            {
                Id = old.Id,
                Site = old.Site,
                Status = old.Status,
                Detail = old.Detail,
                AtUtc = DateTime.UtcNow,
                ExpiresUtc = old.ExpiresUtc
            });
            s.Executed = trimmed;
            SafeInfo("Command " + old.Id + " delivered again; stored result " + old.Status
                + " reported again (not run)");
            return true;
        }

        /// <summary>
        /// Checks the signature and required fields of an envelope and yields its payload
        /// (null when invalid; the envelope id must equal the payload id).
        /// </summary>
        JObject Verified(string payload, string sig, AgentState s, string id, out DateTime? expires)
        {
            expires = null;
            // Oversized payloads are rejected before any signature work.
            if (payload == null || sig == null || payload.Length > MaxPayloadChars) return null;
            // The signature covers the raw payload text, so parsing only happens after it
            // verifies.
            if (!OwnerCrypto.Verify(cfg.OwnerSignKeys, payload, sig)) return null; // nothing recorded
            JObject p = StrictParse(payload);
            if (p == null) return null;
            Guid payloadId;
            // Comparing as GUIDs lets the payload id differ from the envelope id only in letter
            // case; Guid.Parse cannot fail because id came from a parsed GUID.
            if (!Guid.TryParseExact(Str(p["id"]) ?? "", "D", out payloadId) || payloadId != Guid.Parse(id))
                return null;
            DateTime expiry;
            // Only the expiry format is checked here; version, issuedAt and validity length are
            // checked in CheckEnvelope, so a repeat needs only signature, id and expiry.
            if (!TryTime(p["expiresAt"], out expiry)) return null;
            expires = expiry;
            return p;
        }

        /// <returns>NotRecorded → not recorded/read (malformed, unexpected format, bad signature);
        /// otherwise the result (done/refused/failed) with a local statement</returns>
        CommandRecord Handle(string site, string id, string payload, string sig,
            AgentState s, out string action, out DateTime? expires)
        {
            action = null;
            JObject p = Verified(payload, sig, s, id, out expires);
            if (p == null) return NotRecorded;

            // Format: exactly the fixed, expected keys in signed order
            bool isUpdate = KeysAre(p, ManifestKeys) && Str(p["type"]) == "update";
            // A payload with the manifest keys but a type other than "update" also fails the
            // command key check and is refused.
            if (!isUpdate && !KeysAre(p, CommandKeys))
                return Refused("payload keys are not the signed command or update format");
            // For commands, a non-string action becomes null here and is refused as unknown after
            // the envelope checks.
            action = isUpdate ? "update" : Str(p["action"]);

            // Updates may be valid for up to 30 days, commands for up to 7. expires has a value
            // because Verified returned a payload.
            string envelopeError = CheckEnvelope(p, expires.Value, isUpdate ? 30 : 7);
            if (envelopeError != null) return Refused(envelopeError);

            // Updates skip the deviceId, action and args checks; their targeting is checked inside
            // Update.
            if (isUpdate) return Update(site, p, s);

            Guid deviceId;
            if (!Guid.TryParseExact(Str(p["deviceId"]) ?? "", "D", out deviceId) || deviceId != s.DeviceId)
                return Refused("command is for another device");
            if (action == null || Array.IndexOf(Actions, action) < 0) return Refused("unknown action");

            JObject args = p["args"] as JObject;
            if (args == null) return Refused("args must be an object");
            // companyPc must be the JSON boolean true; a string "true" or the number 1 is refused.
            if (Array.IndexOf(CompanyOnly, action) >= 0)
            {
                JToken companyPc = args["companyPc"];
                if (companyPc == null || companyPc.Type != JTokenType.Boolean || !(bool)companyPc)
                    return Refused("company computers only (companyPc is not true)");
            }

            // Result per attempted local function (persisted so the next heartbeat can report it)
            string name = action;
            // Step turns an exception or a null result from Execute into a failed record instead
            // of letting it reach AcceptOne.
            return Step(name, delegate { return Execute(site, id, name, args, s); });
        }

        /// <returns>invalid envelope: reason, otherwise null</returns>
        string CheckEnvelope(JObject p, DateTime expires, int maxDays)
        {
            JValue v = p["v"] as JValue;
            // JSON integers are read as long, so only the integer 1 passes; 1.0 is a Float token
            // and is refused.
            if (v == null || v.Type != JTokenType.Integer || !(v.Value is long) || (long)v.Value != 1L)
                return "unknown version";
            DateTime issuedAt;
            if (!TryTime(p["issuedAt"], out issuedAt)) return "bad timestamps";
            // Example: issuedAt T and expiresAt T plus 8 days is refused for a command (limit 7)
            // but accepted for an update (limit 30); equal times are refused.
            if (expires <= issuedAt || expires - issuedAt > TimeSpan.FromDays(maxDays))
                return "validity is empty or longer than " + maxDays + " days";
            // An out-of-range server time makes FromUnixTimeSeconds throw, which AcceptOne records
            // as a failed result.
            DateTime now = DateTimeOffset.FromUnixTimeSeconds(serverNowTs()).UtcDateTime;
            // Example with now 12:00: issued 12:09 passes, issued 12:11 is refused.
            if (issuedAt > now + Skew) return "not yet valid (issued in the future)";
            // Example with now 12:00: expiring at 11:55 still passes, expiring at 11:50 is refused
            // as expired.
            if (expires + Skew <= now) return "expired";
            return null;
        }

        /// <summary>The update results: done / refused / failed.</summary>
        CommandRecord Update(string site, JObject p, AgentState s)
        {
            string version = Str(p["version"]);
            string sha256 = Str(p["sha256"]);
            string path = Str(p["path"]);
            if (version == null || !VersionPattern.IsMatch(version)) return Refused("bad version");
            if (sha256 == null || !Hex64.IsMatch(sha256)) return Refused("bad sha256");
            JValue size = p["size"] as JValue;
            // Size must be a positive integer; a float or string is refused.
            if (size == null || size.Type != JTokenType.Integer || !(size.Value is long) || (long)size.Value <= 0)
                return Refused("bad size");
            // Example: version "2.4.1" requires the path "FilterDevice/Package?version=2.4.1"
            // exactly.
            if (path != "FilterDevice/Package?version=" + version) return Refused("bad package path");
            JArray targets = p["targets"] as JArray;
            if (targets == null || targets.Count == 0) return Refused("bad targets");
            // Either "*" alone (everyone) or a list of device ids that must include this device
            if (Str(targets[0]) == "*")
            {
                // "*" must stand alone; when the first entry is not "*", every entry must be a
                // GUID, so a "*" further down is refused.
                if (targets.Count != 1) return Refused("bad targets");
            }
            else
            {
                bool mine = false;
                foreach (JToken t in targets)
                {
                    Guid targetDeviceId;
                    if (!Guid.TryParseExact(Str(t) ?? "", "D", out targetDeviceId)) return Refused("bad targets");
                    // The loop does not stop at a match, so every target's format is still
                    // checked.
                    if (targetDeviceId == s.DeviceId) mine = true;
                }
                if (!mine) return Refused("this device is not a target");
            }

            // The launcher decides the final status; a null from it is stored as a failure.
            return updates.Accept(site, p, s)
                ?? Failed("update launcher returned no result");
        }

        CommandRecord Execute(string site, string id, string action, JObject args, AgentState s)
        {
            switch (action)
            {
                case "ActivateFilter":
                    // Refused before any change when the filter client is not installed.
                    if (!filter.CloudflareInstalled()) return Refused("Cloudflare client not installed");
                    filter.ActivateFilter();
                    // Functions change only after the filter call returns; if it throws, state
                    // stays as it was and Step records a failure.
                    AddFunction(s, "filter");
                    return Done();

                case "DeactivateFilter":
                    filter.DeactivateFilter();
                    // Deactivating also drops "lock", since LockFilter is only allowed while
                    // "filter" is recorded.
                    RemoveFunctions(s, "filter", "lock");
                    return Done();

                case "LockFilter":
                    // Checks the recorded "filter" function, not the live filter state.
                    if (!s.IsActive("filter")) return Refused("filter is not active");
                    filter.Lock();
                    AddFunction(s, "lock");
                    return Done();

                case "UnlockFilter":
                    // Unlocking works even without an active filter; the flag tells the filter
                    // control which case it handles.
                    bool wasActive = s.IsActive("filter");
                    filter.Unlock(wasActive);
                    RemoveFunctions(s, "lock");
                    return Done(wasActive ? "unlocked; filter stays active" : "unlocked; filter not active (posture only)");

                case "CreateItAdmin":
                    return CreateItAdmin(site, id, s);

                case "DemoteUser":
                    return Demote(Str(args["sid"]), s);

                case "RestoreUser":
                    string restoreSid = Str(args["sid"]);
                    if (!IsSid(restoreSid)) return Refused("bad SID");
                    // Only SIDs recorded by this agent's demotions can be restored, and the lookup
                    // is case-sensitive.
                    if (!s.DemotedSids.Contains(restoreSid)) return Refused("SID " + restoreSid + " was not demoted by this agent");
                    // Adding only when absent makes a repeated restore harmless; dropping the SID
                    // from DemotedSids stops Repair from removing the rights again.
                    if (!acc.IsAdmin(restoreSid)) acc.AddAdmin(restoreSid);
                    RemoveDemoted(s, restoreSid);
                    return Done("restored " + restoreSid);

                case "ActivateCompanyPc":
                    return CompanyBundle(site, id, args, s);

                case "Uninstall":
                    return Uninstall(s);

                default:
                    return Refused("unknown action");
            }
        }

        CommandRecord CreateItAdmin(string site, string id, AgentState s)
        {
            List<OwnerKey> keys = cfg.OwnerEscrowKeys;
            if (keys == null || keys.Count == 0) return Refused("no owner escrow key");

            string password = newPassword();
            // Fails before encryption or any account change.
            if (password == null || password.Length < 20)
                return Failed("password generator returned an unusable password");

            EscrowBlob blob;
            // Encryption runs before the account is touched, so an unusable key refuses without
            // changing BrivirexIT.
            try { blob = OwnerCrypto.Encrypt(keys[0], password); }
            catch (Exception e) when (e is FormatException || e is System.Security.Cryptography.CryptographicException || e is ArgumentException)
            {
                return Refused("owner escrow key is not usable (" + e.GetType().Name + ")");
            }
            // The escrow server must return this exact hash to confirm the escrow.
            string expectedHash = blob.CipherHash();

            // Clearing the hash and "itadmin" first means any later failure leaves demotions
            // blocked by LockOutReason until a new escrow is confirmed.
            s.ItAdminEscrowHash = null; // old handle is invalid from here on
            RemoveFunctions(s, "itadmin");

            bool takeover = false;
            // Only affects the wording of the result; a failed check leaves it false.
            try { takeover = acc.ItAdminSid() != null; } catch (Exception) { /* best effort for the message */ }

            try
            {
                acc.CreateOrResetItAdmin(password);
            }
            catch (Exception e)
            {
                SafeError("CreateItAdmin: BrivirexIT could not be created or reset (" + e.GetType().Name + ")");
                return Failed("BrivirexIT could not be created or reset (" + e.GetType().Name + ")");
            }
            finally
            {
                password = null; // no plaintext password survives this command
            }

            // KDS escrow must succeed (no "done" with known-lost credentials)
            string returned;
            // A thrown error is treated like a missing confirmation.
            try { returned = escrow.Post(site, s.DeviceId, id, blob); }
            catch (Exception e)
            {
                SafeError("Escrow post to " + site, e);
                returned = null;
            }
            // Ordinal exact match; a null or different hash yields failed even though the account
            // password has already been reset.
            if (!string.Equals(returned, expectedHash, StringComparison.Ordinal))
                return Failed("escrow not confirmed by " + site + "; BrivirexIT was created or reset"
                    + " but its password is not escrowed (send CreateItAdmin again)");

            // Stored only after confirmation; LockOutReason and CompanyBundle rely on it.
            s.ItAdminEscrowHash = expectedHash; // handle
            AddFunction(s, "itadmin");
            // WithHash clips the message to 900 characters and appends the hash.
            return Done(WithHash((takeover
                ? "escrow confirmed; an existing BrivirexIT account was taken over and its password reset"
                : "escrow confirmed")
                , expectedHash));
        }

        /// <summary>
        /// Why demoting this SID must be refused (null when allowed): demotion is refused without
        /// a successful escrow of the BrivirexIT password and without an enabled BrivirexIT member of
        /// the local Administrators group; the target SID must not be BrivirexIT; at least one other
        /// enabled administrator must remain besides the target SID.
        /// </summary>
        string LockOutReason(string sid, AgentState s)
        {
            // Checks run in order and the first one that fails gives the reason; example: a target
            // equal to BrivirexIT's SID yields "BrivirexIT is never demoted" when the earlier checks
            // pass.
            if (string.IsNullOrEmpty(s.ItAdminEscrowHash))
                return "BrivirexIT password is not escrowed (run CreateItAdmin first)";
            string itSid = acc.ItAdminSid();
            if (itSid == null || !acc.ItAdminEnabled()) return "BrivirexIT is missing or disabled";
            if (string.Equals(sid, itSid, StringComparison.OrdinalIgnoreCase)) return "BrivirexIT is never demoted";
            if (!acc.IsAdmin(itSid)) return "BrivirexIT is not an administrator";
            // At least one enabled administrator other than the target must remain.
            if (acc.EnabledAdminCountExcluding(sid) < 1) return "would leave no other enabled administrator";
            return null;
        }

        CommandRecord Demote(string sid, AgentState s)
        {
            if (!IsSid(sid)) return Refused("bad SID");
            string reason = LockOutReason(sid, s);
            if (reason != null) return Refused(reason);
            // The SID is recorded even when it held no admin rights, so Repair removes them if
            // they are granted later.
            if (acc.IsAdmin(sid)) acc.RemoveAdmin(sid);
            AddDemoted(s, sid);
            return Done("demoted " + sid);
        }

        /// <summary>
        /// Company-computer bundle:
        /// 1. escrow (existing/new BrivirexIT), 2. filter on, 3. filter locked, 4. apply demoteSids;
        /// abort on the first unresolved step. The result lists the steps done so far and, after
        /// step 1, the current escrow hash.
        /// </summary>
        CommandRecord CompanyBundle(string site, string id, JObject args, AgentState s)
        {
            // Every entry must be a string SID; an empty array passes and step 4 does nothing.
            JArray sids = args["demoteSids"] as JArray;
            if (sids == null || sids.Any(delegate (JToken t) { return !IsSid(Str(t)); }))
                return Refused("demoteSids must be a list of SIDs");

            List<string> steps = new List<string>();

            // 1. BrivirexIT escrow
            CommandRecord r = Step("CreateItAdmin", delegate { return CreateItAdmin(site, id, s); });
            // No step is done yet, so the detail carries only the escrow failure.
            if (r.Status != "done") return Failed("CreateItAdmin: " + r.Detail + Steps(steps));
            steps.Add("CreateItAdmin");
            // Read after a confirmed escrow and attached to every later result, including partial
            // failures.
            string hash = s.ItAdminEscrowHash;

            // 2./3. filter on and locked
            r = Step("ActivateFilter", delegate { return Execute(site, id, "ActivateFilter", args, s); });
            // Runs through Execute with the bundle's args, so the same checks as the standalone
            // actions apply.
            if (r.Status != "done") return Failed(WithHash("ActivateFilter: " + r.Detail + Steps(steps), hash));
            steps.Add("ActivateFilter");
            r = Step("LockFilter", delegate { return Execute(site, id, "LockFilter", args, s); });
            if (r.Status != "done") return Failed(WithHash("LockFilter: " + r.Detail + Steps(steps), hash));
            steps.Add("LockFilter");

            // 4. remove the others stepwise — on the first failure the rest is skipped
            foreach (string sid in sids.Select(delegate (JToken t) { return Str(t); }))
            {
                // Each demotion runs LockOutReason again; a refusal stops the bundle and earlier
                // demotions stay. Example: [A, B], B refused → failed "DemoteUser B: ... (done
                // before: CreateItAdmin, ActivateFilter, LockFilter, DemoteUser A);
                // cipherHash=...".
                r = Step("DemoteUser", delegate { return Demote(sid, s); });
                if (r.Status != "done") return Failed(WithHash("DemoteUser " + sid + ": " + r.Detail + Steps(steps), hash));
                steps.Add("DemoteUser " + sid);
            }

            // Example detail: "CreateItAdmin, ActivateFilter, LockFilter, DemoteUser A;
            // cipherHash=...".
            return Done(WithHash(string.Join(", ", steps), hash));
        }

        CommandRecord Uninstall(AgentState s)
        {
            List<string> problems = new List<string>();
            // Set before any step so readers of UninstallStarted see the uninstall in progress.
            uninstallStarted = true;
            try
            {
                try
                {
                    Func<bool> wait = WaitForBackgroundInstall;
                    // A false result adds a problem, but the uninstall continues.
                    if (wait != null && !wait())
                        problems.Add("a Cloudflare install was still running");
                }
                catch (Exception e)
                {
                    SafeError("Uninstall: wait for the Cloudflare install", e);
                }

                try
                {
                    // Failures of this and the next step are noted in problems and the uninstall
                    // goes on.
                    filter.DeactivateFilter();
                    RemoveFunctions(s, "filter", "lock");
                }
                catch (Exception e)
                {
                    SafeError("Uninstall: deactivate filter", e);
                    problems.Add("filter not deactivated (" + e.GetType().Name + ")");
                }
                try
                {
                    filter.RemoveCloudflare();
                }
                catch (Exception e)
                {
                    SafeError("Uninstall: remove Cloudflare", e);
                    problems.Add("Cloudflare client not removed (" + e.GetType().Name + ")");
                }
                // A throw from here is the only fatal case: the outer catch resets the flag and
                // rethrows, and Step then records a failed result.
                updates.StartUninstall();
            }
            catch (Exception) { uninstallStarted = false; throw; } // not started: stay recoverable
            // Reports done even when filter steps failed, with their problems appended to the
            // detail.
            return Done("uninstall started; result reported by the uninstall report"
                + (problems.Count == 0 ? "" : "; " + string.Join("; ", problems)));
        }

        // -------------------------------------------------------------------- recovery

        /// <summary>
        /// Problems found since the last tick: queued batch problems, filter repair and demotion
        /// repair diagnostics. Also runs the update tick.
        /// </summary>
        public List<string> Repair(AgentState s)
        {
            // Queued problems are taken even when s is null, so each one is returned once.
            List<string> problems = TakeProblems();
            if (s == null) return problems;
            try
            {
                List<string> repaired = filter.Repair(s);
                if (repaired != null) problems.AddRange(repaired);
            }
            catch (Exception e) { SafeError("Filter repair", e); }

            // Accidental administrative rights: remove again, only when the lock-out guard allows
            foreach (string sid in s.DemotedSids)
            {
                try
                {
                    // Only SIDs that are currently admins are handled; one SID's error is logged
                    // and the loop continues.
                    if (!acc.IsAdmin(sid)) continue;
                    // Uses the same guard as DemoteUser; while it refuses, the same problem is
                    // reported on every Repair call.
                    string reason = LockOutReason(sid, s);
                    if (reason == null)
                    {
                        acc.RemoveAdmin(sid);
                        problems.Add("User " + sid + " was made administrator again; removed");
                    }
                    else
                    {
                        problems.Add("User " + sid + " was made administrator again; not removed: " + reason);
                    }
                }
                catch (Exception e) { SafeError("Demotion repair " + sid, e); }
            }

            // Runs last; its errors are only logged.
            try { updates.Tick(s); } catch (Exception e) { SafeError("Update tick", e); }
            return problems;
        }

        // -------------------------------------------------------------------- helpers

        /// <summary>Executes one step; an exception becomes a failed result.</summary>
        CommandRecord Step(string name, Func<CommandRecord> f)
        {
            // A null result becomes failed, matching AcceptOne's handling.
            try { return f() ?? Failed("no result"); }
            catch (Exception e)
            {
                SafeError("Command " + name, e);
                return Failed(e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// Strictly parses the signed command payload contract: exactly one JSON
        /// value (the command object) at the root; no trailing content, no comments,
        /// no duplicate property names; numbers stay numbers, dates stay strings.
        /// <returns>null when the payload is not a valid JSON object</returns>
        /// </summary>
        internal static JObject StrictParse(string json)
        {
            if (json == null) return null;
            try
            {
                // Pass 1: enforce uniqueness explicitly (JToken.ReadFrom does not reject duplicates)
                using (JsonTextReader reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
                {
                    // One name set per open object, so names may repeat across objects. Example:
                    // {"a":1,"b":{"a":2}} passes; {"a":1,"a":2} returns null.
                    Stack<HashSet<string>> stack = new Stack<HashSet<string>>();
                    while (reader.Read())
                    {
                        switch (reader.TokenType)
                        {
                            case JsonToken.StartObject:
                                stack.Push(new HashSet<string>(StringComparer.Ordinal));
                                break;
                            case JsonToken.EndObject:
                                // Malformed nesting makes the reader throw, which the outer catch
                                // turns into null.
                                stack.Pop();
                                break;
                            case JsonToken.PropertyName:
                                // Property names only occur inside objects, so the stack is not
                                // empty here.
                                if (!stack.Peek().Add((string)reader.Value)) return null; // duplicate
                                break;
                            case JsonToken.Comment:
                            case JsonToken.Raw:
                            case JsonToken.Undefined:
                                return null; // not part of the contract
                        }
                    }
                }
                // Pass 2: parse the whole value and reject anything after it
                using (JsonTextReader reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
                {
                    // DateParseHandling.None keeps timestamps as the exact strings that TryTime
                    // parses.
                    JToken root = JToken.ReadFrom(reader);
                    // Extra content after the root either makes Read return true or throws; both
                    // yield null.
                    if (reader.Read()) return null; // trailing content
                    // An array or a primitive at the root yields null.
                    return root as JObject;
                }
            }
            catch (Exception) { return null; }
        }

        /// <summary>True when the object has exactly these property names in this order.</summary>
        static bool KeysAre(JObject o, string[] names)
        {
            // Order matters: the same keys with "id" before "v" do not match.
            string[] actual = o.Properties().Select(delegate (JProperty p) { return p.Name; }).ToArray();
            if (actual.Length != names.Length) return false;
            for (int i = 0; i < names.Length; i++)
                if (!string.Equals(actual[i], names[i], StringComparison.Ordinal)) return false;
            return true;
        }

        static string Str(JToken t)
        {
            // Only JSON strings pass; numbers, booleans and null yield null, so a numeric id is
            // not accepted.
            return t != null && t.Type == JTokenType.String ? (string)t : null;
        }

        static bool IsSid(string sid)
        {
            // The pattern requires "S-1-5-21-" followed by exactly four numeric parts, and \z
            // rejects a trailing newline that $ would allow.
            return sid != null && Sid.IsMatch(sid);
        }

        static bool TryTime(JToken t, out DateTime value)
        {
            value = default(DateTime);
            string s = Str(t);
            // Only the exact form with seconds and "Z" parses; fractional seconds or an offset
            // such as +01:00 fail. The styles make the result a UTC time.
            return s != null && DateTime.TryParseExact(s, TimeFormat, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out value);
        }

        static void AddFunction(AgentState s, string f)
        {
            List<string> functions = s.Functions;
            // Adding is idempotent; the list is not replaced when the entry is already present.
            if (functions.Contains(f)) return;
            List<string> updated = new List<string>(functions);
            updated.Add(f);
            s.Functions = updated;
        }

        static void RemoveFunctions(AgentState s, params string[] fs)
        {
            List<string> functions = s.Functions;
            // Leaves the list as it is when nothing matches.
            if (!functions.Any(delegate (string f) { return fs.Contains(f); })) return;
            s.Functions = functions.Where(delegate (string f) { return !fs.Contains(f); }).ToList();
        }

        static void AddDemoted(AgentState s, string sid)
        {
            List<string> d = s.DemotedSids;
            if (d.Contains(sid)) return;
            List<string> u = new List<string>(d);
            u.Add(sid);
            s.DemotedSids = u;
        }

        static void RemoveDemoted(AgentState s, string sid)
        {
            List<string> d = s.DemotedSids;
            if (!d.Contains(sid)) return;
            // Removes by ordinal equality, matching the Contains check above.
            s.DemotedSids = d.Where(delegate (string x) { return x != sid; }).ToList();
        }

        static string WithHash(string summary, string hash)
        {
            // The hash is appended after clipping, so it is never cut off.
            return Clip(summary ?? "", MaxSummaryChars) + "; cipherHash=" + hash; // fixed-length value
        }

        /// <summary>Truncates text on Unicode boundaries (never splits a surrogate pair).</summary>
        static string Clip(string text, int max)
        {
            if (text == null || text.Length <= max) return text;
            // Example: max 1000, text 1200 → cut 997; if character 996 is a high surrogate, cut
            // 996 and the result has 999 characters.
            int cut = max - 3; // room for "..."
            if (char.IsHighSurrogate(text[cut - 1])) cut -= 1; // do not split a pair
            return text.Substring(0, cut) + "...";
        }

        static string Steps(List<string> steps)
        {
            // Empty when no step has completed, otherwise a parenthesized list of completed steps.
            return steps.Count == 0 ? "" : " (done before: " + string.Join(", ", steps) + ")";
        }

        static CommandRecord Done(string detail = null) { return new CommandRecord { Status = "done", Detail = detail }; }
        static CommandRecord Refused(string detail) { return new CommandRecord { Status = "refused", Detail = detail }; }
        static CommandRecord Failed(string detail) { return new CommandRecord { Status = "failed", Detail = detail }; }

        /// <summary>
        /// Logging failures are swallowed so that logging cannot abort command processing.
        /// </summary>
        void SafeInfo(string message) { try { log.Info(message); } catch (Exception) { } }
        void SafeError(string message, Exception e = null) { try { log.Error(message, e); } catch (Exception) { } }
    }
}
