/*
 * Owner-signed commands as they arrive in a heartbeat reply and run through the CommandRunner that
 * AgentHost.Compose builds, signed with a test P-256 key: the filter commands, BrivirexIT with its
 * escrowed password, demotion and its repair, the company bundle, uninstall, repeats and refusals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CalteDex.Tests
{
    public class CommandTests : IDisposable
    {
        /// <summary>
        /// Shares the site URL with CycleTests, whose Cycle helper these tests also use.
        /// </summary>
        const string Site = CycleTests.Site;
        const string UserSid = "S-1-5-21-1-2-3-1002";
        /// <summary>
        /// Captured once; commands are issued one minute before it by default, and the composed
        /// host uses the real clock, so they are already valid when checked.
        /// </summary>
        static readonly DateTime Now = DateTime.UtcNow;

        readonly TempDir dir = new TempDir();
        readonly ListLog log = new ListLog();
        readonly FakeHttp http = new FakeHttp();
        readonly FakeFilter filter = new FakeFilter();
        readonly FakeAccounts acc = new FakeAccounts();
        /// <summary>
        /// Signs every command unless a test passes another key; only its public half goes into the
        /// config as an owner sign key.
        /// </summary>
        readonly ECDsa owner = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        /// <summary>
        /// Its public half is the escrow key in the config; the private half lets Decrypt read what
        /// the agent escrowed.
        /// </summary>
        readonly ECDiffieHellman escrowKey = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        /// <summary>
        /// Records the argument of each call to the updater launcher given to Compose; the
        /// uninstall test expects exactly one.
        /// </summary>
        readonly List<string> updaterArgs = new List<string>();
        readonly AgentCore core;
        /// <summary>
        /// Heartbeat reply body; Deliver sets it for one cycle and then puts back the empty object.
        /// </summary>
        string reply = "{}";
        string escrowAck;   // null: echo the blob's hash

        public CommandTests()
        {
            var cfg = CycleTests.Config();
            cfg.OwnerSignKeys = new List<OwnerKey> { Key(owner.ExportParameters(false)) };
            cfg.OwnerEscrowKeys = new List<OwnerKey> { Key(escrowKey.ExportParameters(false)) };
            http.Reply = r =>
            {
                if (r.Url.EndsWith("Register"))
                    return new HttpResult { Status = 200, Body = "{\"status\":\"issued\",\"secret\":\"" + CycleTests.Secret + "\"}" };
                if (r.Url.EndsWith("Escrow"))
                {
                    // The posted blob is rebuilt from the request so its CipherHash can be echoed
                    // back, which is the confirmation the agent checks.
                    var b = JObject.Parse(Encoding.UTF8.GetString(r.Body))["blob"];
                    var blob = new EscrowBlob { Epk = (string)b["epk"], Iv = (string)b["iv"], Ct = (string)b["ct"], Mac = (string)b["mac"] };
                    return new HttpResult { Status = 200, Body = "{\"cipherHash\":\"" + (escrowAck ?? blob.CipherHash()) + "\"}" };
                }
                // Every other URL, the heartbeat included, gets the current reply.
                return new HttpResult { Status = 200, Body = reply };
            };
            // The host is built with a Cloudflare installer whose download always fails, a
            // password generator that returns a new "Pw-" value on each call, and the real clock.
            core = AgentHost.Compose(cfg, new FakeProbe(), new CloudflareInstaller(cfg, log, (u, p) => false, a => 1),
                new FakeRegistry(), http, http, acc, filter, (u, p) => false,
                a => { updaterArgs.Add(a); return null; }, () => DateTime.MinValue,
                () => "Pw-" + Guid.NewGuid().ToString("N"), log, () => DateTime.UtcNow, "1.0.0",
                dir.File("state.json"), dir.File("cache")).Core;
            // The first cycle registers and stores the device secret, so later heartbeats and
            // escrow posts are signed.
            CycleTests.Cycle(core);   // registers
            // The user becomes an administrator only after registration, giving demotion something
            // to act on.
            acc.AdminSids.Add(UserSid);
        }

        public void Dispose() { dir.Dispose(); owner.Dispose(); escrowKey.Dispose(); }

        /// <summary>
        /// Builds a P-256 public key entry from the point's X and Y coordinates, each
        /// base64url-encoded.
        /// </summary>
        static OwnerKey Key(ECParameters p) =>
            new OwnerKey { Kty = "EC", Crv = "P-256", X = Protocol.Base64Url(p.Q.X), Y = Protocol.Base64Url(p.Q.Y) };

        /// <summary>
        /// UTC timestamp to whole seconds with a trailing Z, the form issuedAt and expiresAt take
        /// in the payload.
        /// </summary>
        static string T(DateTime t) => t.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");

        JObject Command(string action, object args = null, ECDsa key = null, Guid? device = null, string id = null,
            DateTime? issued = null, int days = 1)
        {
            // A fresh id per command; a test that wants a repeat must deliver the same JObject
            // twice.
            id = id ?? Guid.NewGuid().ToString("D");
            var at = issued ?? Now.AddMinutes(-1);
            // The payload is serialized once and the signature covers those exact UTF-8 bytes, so
            // any change to the string, as in the tampered test, breaks verification.
            string payload = JsonConvert.SerializeObject(new JObject
            {
                ["v"] = 1, ["id"] = id, ["deviceId"] = (device ?? core.State.DeviceId).ToString("D"), ["action"] = action,
                ["args"] = JObject.FromObject(args ?? new { }), ["issuedAt"] = T(at), ["expiresAt"] = T(at.AddDays(days)),
            });
            // ECDsa.SignData with SHA-256; the stranger key in the foreign test takes the owner
            // key's place here.
            string sig = Protocol.Base64Url((key ?? owner).SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256));
            // The id also sits outside the payload, and Deliver finds records by this outer id.
            return new JObject { ["id"] = id, ["payload"] = payload, ["sig"] = sig };
        }

        /// <summary>Delivers the commands in one heartbeat reply and returns their records.</summary>
        List<CommandRecord> Deliver(params JObject[] commands)
        {
            reply = new JObject { ["commands"] = new JArray(commands) }.ToString();
            CycleTests.Cycle(core);
            reply = "{}";
            // FirstOrDefault yields null for any command that left no record, which is how ignored
            // commands show up in the asserts.
            return commands.Select(c => core.State.Executed.FirstOrDefault(r => r.Id == (string)c["id"])).ToList();
        }

        [Fact]
        public void FilterCommandsSwitchTheFilterAndAreReported()
        {
            var company = new { companyPc = true };
            // All four commands arrive in one reply and run in the order given.
            var records = Deliver(Command("ActivateFilter", company), Command("LockFilter", company),
                Command("UnlockFilter"), Command("DeactivateFilter"));
            Assert.All(records, r => Assert.Equal("done", r.Status));
            // Calls named "repair" are left out because each cycle also runs repairs; the unlock
            // call carries True.
            Assert.Equal(new[] { "activate", "lock", "unlock True", "deactivate" }, filter.Calls.Where(c => c != "repair"));
            Assert.False(core.State.IsActive("filter"));
            CycleTests.Cycle(core);
            // The next cycle's heartbeat, the last request sent, carries the result of the first
            // command.
            var results = JObject.Parse(Encoding.UTF8.GetString(http.Requests.Last().Body))["results"];
            Assert.Contains(results, r => (string)r["id"] == records[0].Id && (string)r["status"] == "done");
        }

        [Fact]
        public void UnsignedOrForeignCommandsAreIgnoredAndRepeatsAnsweredFromTheRecord()
        {
            using (var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256))
                Assert.Null(Deliver(Command("DeactivateFilter", key: stranger))[0]);
            var cmd = Command("DeactivateFilter");
            Deliver(cmd);
            // The second delivery of the same command is answered from its record: the filter runs
            // once and only one record exists.
            Deliver(cmd);
            Assert.Single(filter.Calls, c => c == "deactivate");
            Assert.Single(core.State.Executed, r => r.Id == (string)cmd["id"]);
            var tampered = Command("DeactivateFilter");
            // Changing the payload after signing also leaves no record, and the log says why.
            tampered["payload"] = ((string)tampered["payload"]).Replace("Deactivate", "Activate");
            Assert.Null(Deliver(tampered)[0]);
            Assert.True(log.Has("ignored (no valid owner signature"));
        }

        [Theory]
        [InlineData("ActivateFilter", false, 0, 1, "companyPc")]
        [InlineData("LockFilter", true, 0, 1, "filter is not active")]
        [InlineData("DeactivateFilter", false, 1, 1, "another device")]
        [InlineData("DeactivateFilter", false, 0, 8, "bad validity")]
        [InlineData("DeactivateFilter", false, -3, 1, "expired")]
        [InlineData("Reboot", false, 0, 1, "unknown action")]
        public void CommandsOutsideTheRulesAreRefused(string action, bool company, int shift, int days, string reason)
        {
            // A shift of 1 aims the command at a random other device id.
            Guid? device = shift == 1 ? Guid.NewGuid() : (Guid?)null;
            var record = Deliver(Command(action, company ? new { companyPc = true } : null, device: device,
                issued: Now.AddDays(shift == -3 ? -3 : 0).AddMinutes(-1), days: days))[0];
            Assert.Equal("refused", record.Status);
            // For the bad validity case only the refusal itself is checked, not its wording.
            if (reason != "bad validity") Assert.Contains(reason, record.Detail);
            // No refused command reaches the filter; only repair calls may appear.
            Assert.DoesNotContain(filter.Calls, c => c != "repair");
        }

        [Fact]
        public void ActivateFilterIsRefusedWithoutTheClient()
        {
            filter.Installed = false;
            Assert.Contains("not installed", Deliver(Command("ActivateFilter", new { companyPc = true }))[0].Detail);
        }

        string Decrypt(JObject blob)
        {
            // The ephemeral public key is an uncompressed point: the first byte is skipped, then
            // 32 bytes of X and 32 of Y.
            byte[] epk = Protocol.FromBase64Url((string)blob["epk"]);
            using (var eph = ECDiffieHellman.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint { X = epk.Skip(1).Take(32).ToArray(), Y = epk.Skip(33).ToArray() } }))
            using (var aes = Aes.Create())
            {
                // The AES key is SHA-256 over the ECDH shared secret followed by one byte of value
                // 1; no bytes come before it.
                aes.Key = escrowKey.DeriveKeyFromHash(eph.PublicKey, HashAlgorithmName.SHA256, null, new byte[] { 1 });
                aes.IV = Protocol.FromBase64Url((string)blob["iv"]);
                byte[] ct = Protocol.FromBase64Url((string)blob["ct"]);
                // Aes.Create defaults to CBC with PKCS7 padding, which must match what the agent
                // used.
                return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(ct, 0, ct.Length));
            }
        }

        [Fact]
        public void ItAdminPasswordIsEscrowedThenDemotionIsAllowedAndRepaired()
        {
            var company = new { companyPc = true };
            // Demotion is refused while no IT admin password has been escrowed.
            Assert.Contains("not escrowed", Deliver(Command("DemoteUser", new { companyPc = true, sid = UserSid }))[0].Detail);

            var created = Deliver(Command("CreateItAdmin", company))[0];
            Assert.Equal("done", created.Status);
            var post = http.Requests.Last(r => r.Url == Site + "FilterDevice/Escrow");
            // The escrow post is signed with the device secret like a heartbeat, and its blob
            // decrypts to the password the accounts last received.
            Assert.Equal(Protocol.Sign(Protocol.FromBase64Url(CycleTests.Secret), post.Body), post.Headers[Protocol.SignatureHeader]);
            Assert.Equal(acc.LastPassword, Decrypt((JObject)JObject.Parse(Encoding.UTF8.GetString(post.Body))["blob"]));
            Assert.True(core.State.IsActive("itadmin"));

            Assert.Equal("done", Deliver(Command("DemoteUser", new { companyPc = true, sid = UserSid }))[0].Status);
            Assert.False(acc.IsAdmin(UserSid));
            acc.AddAdmin(UserSid);
            // After the user is made administrator again, the next cycle's repair removes the
            // rights and reports it in the heartbeat.
            CycleTests.Cycle(core);
            Assert.False(acc.IsAdmin(UserSid));
            Assert.Contains("made administrator again; removed", Encoding.UTF8.GetString(http.Requests.Last().Body));

            Assert.Equal("done", Deliver(Command("RestoreUser", new { sid = UserSid }))[0].Status);
            Assert.True(acc.IsAdmin(UserSid));
            // A second restore is refused because the user is no longer demoted.
            Assert.Contains("was not demoted", Deliver(Command("RestoreUser", new { sid = UserSid }))[0].Detail);
        }

        [Fact]
        public void AnUnconfirmedEscrowFailsAndBlocksDemotion()
        {
            // The server's acknowledgement no longer matches the blob's hash, so the agent cannot
            // confirm the escrow.
            escrowAck = "wrong";
            Assert.Equal("failed", Deliver(Command("CreateItAdmin", new { companyPc = true }))[0].Status);
            // A new command with a new id fails again, and the log lines are shown if no record
            // exists.
            var rec = Deliver(Command("CreateItAdmin", new { companyPc = true }))[0]; Assert.True(rec != null, string.Join("\n", log.Lines)); Assert.Equal("failed", rec.Status);
            // With no confirmed escrow the user keeps administrator rights.
            Assert.True(acc.IsAdmin(UserSid));
        }

        [Fact]
        public void CompanyBundleEscrowsFiltersLocksAndDemotes()
        {
            // One command turns on the filter, the lock and the IT admin, and demotes each listed
            // SID.
            var record = Deliver(Command("ActivateCompanyPc", new { companyPc = true, demoteSids = new[] { UserSid } }))[0];
            Assert.Equal("done", record.Status);
            Assert.True(core.State.IsActive("filter") && core.State.IsActive("lock") && core.State.IsActive("itadmin"));
            Assert.False(acc.IsAdmin(UserSid));
        }

        [Fact]
        public void UninstallRemovesTheFilterAndStartsTheUpdaterAndEndsTheBatch()
        {
            var after = Command("DeactivateFilter");
            var records = Deliver(Command("Uninstall"), after);
            Assert.Equal("done", records[0].Status);
            // The uninstall ends the batch, so the command after it leaves no record.
            Assert.Null(records[1]);
            Assert.Contains("remove", filter.Calls);
            // The updater is launched once, with arguments that start with --uninstall.
            Assert.StartsWith("--uninstall ", Assert.Single(updaterArgs));
        }
    }
}
