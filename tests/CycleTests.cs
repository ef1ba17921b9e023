/*
 * The command line (Program.Run) and the report cycle as AgentHost.Compose joins it: registration,
 * the signed heartbeat, commands reaching the runner, the server's clock, the diagnostic and
 * uninstall reports, and the failures a cycle must survive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CalteDex.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// The first and last delegates record their call and then throw, the second records
        /// "service", and serviceRuns says whether the service is already running.
        /// </summary>
        static int Run(string[] args, bool interactive, bool serviceRuns, out string output, out string error, List<string> calls)
        {
            var o = new StringWriter();
            var e = new StringWriter();
            int code = Program.Run(args, interactive, o, e,
                () => { calls.Add("create"); throw new InvalidOperationException("no host here"); },
                () => calls.Add("service"), () => "", () => serviceRuns,
                () => { calls.Add("diagnostic"); throw new InvalidOperationException("no host here"); });
            output = o.ToString();
            error = e.ToString();
            return code;
        }

        [Fact]
        public void VersionPrintsTheThreePartAssemblyVersion()
        {
            var calls = new List<string>();
            Assert.Equal(0, Run(new[] { "--version" }, true, false, out string output, out _, calls));
            Assert.Matches(@"^\d+\.\d+\.\d+$", output.Trim());
            // The printed text is the assembly version cut to three parts.
            Assert.Equal(typeof(AgentHost).Assembly.GetName().Version.ToString(3), output.Trim());
        }

        [Theory]
        [InlineData(true, new string[0])]
        [InlineData(true, new[] { "--help" })]
        [InlineData(true, new[] { "--once", "--console" })]
        [InlineData(true, new[] { "--VERSION" })]
        public void AnythingElseIsUsageAndExit2(bool interactive, string[] args)
        {
            var calls = new List<string>();
            // No argument in a console, --help, two modes at once and an upper-case --VERSION all
            // print usage, exit 2 and call no delegate.
            Assert.Equal(2, Run(args, interactive, false, out _, out string error, calls));
            Assert.Contains("Usage", error);
            Assert.Empty(calls);
        }

        [Fact]
        public void NoArgumentOutsideAConsoleRunsTheService()
        {
            var calls = new List<string>();
            // Outside a console with no arguments the service delegate runs and the exit code is
            // 0.
            Assert.Equal(0, Run(new string[0], false, false, out _, out _, calls));
            Assert.Equal(new[] { "service" }, calls);
        }

        [Theory]
        [InlineData("--once")]
        [InlineData("--console")]
        public void OnceAndConsoleAreRefusedWhileTheServiceRuns(string mode)
        {
            var calls = new List<string>();
            // While the service runs, both modes exit 1 with a message before any delegate is
            // called.
            Assert.Equal(1, Run(new[] { mode }, true, true, out _, out string error, calls));
            Assert.Contains("service is running", error);
            Assert.Empty(calls);
            // Without the service they reach the diagnostic host, whose failure is exit 1.
            Assert.Equal(1, Run(new[] { mode }, true, false, out _, out error, calls));
            Assert.Equal(new[] { "diagnostic" }, calls);
        }

        [Fact]
        public void UninstallingAlwaysExits0()
        {
            var calls = new List<string>();
            // --uninstalling calls the create delegate even while the service runs, and exits 0
            // although that delegate throws.
            Assert.Equal(0, Run(new[] { "--uninstalling" }, true, true, out _, out _, calls));
            Assert.Equal(new[] { "create" }, calls);
        }
    }

    public class CycleTests : IDisposable
    {
        /// <summary>
        /// Ends with a slash, so each endpoint is Site followed by a path such as
        /// FilterDevice/Register.
        /// </summary>
        internal const string Site = "https://sms.customer.example/";
        /// <summary>
        /// Thirty-two bytes valued 1 to 32, base64url-encoded, so it passes SecretValid.
        /// </summary>
        internal static readonly string Secret = Protocol.Base64Url(Enumerable.Range(1, 32).Select(i => (byte)i).ToArray());
        /// <summary>
        /// A fixed clock for the composed host, so heartbeat timestamps can be compared exactly.
        /// </summary>
        static readonly DateTime Now = new DateTime(2026, 12, 24, 12, 0, 0, DateTimeKind.Utc);

        readonly TempDir dir = new TempDir();
        readonly ListLog log = new ListLog();
        readonly FakeHttp http = new FakeHttp();
        readonly FakeProbe probe = new FakeProbe();
        readonly FakeFilter filter = new FakeFilter();
        /// <summary>
        /// Every command array handed to the sink lands here; tests assert it stays empty when
        /// commands must not be passed on.
        /// </summary>
        readonly List<JArray> accepted = new List<JArray>();
        public string HeartbeatReply = "{}";

        public CycleTests()
        {
            http.Reply = r =>
            {
                if (r.Url == Site + "FilterDevice/Register")
                    return new HttpResult { Status = 200, Body = "{\"status\":\"issued\",\"secret\":\"" + Secret + "\"}" };
                if (r.Url == Site + "FilterDevice/Heartbeat") return new HttpResult { Status = 200, Body = HeartbeatReply };
                // Any other URL gets 404, so an unexpected request does not look like a success.
                return new HttpResult { Status = 404, Body = "" };
            };
        }

        public void Dispose() => dir.Dispose();

        /// <summary>
        /// One SMS URL, its origin as the allowed origin, and a Cloudflare team.
        /// </summary>
        internal static AgentConfig Config() => AgentConfig.Parse(
            "{\"smsUrls\":[\"" + Site + "\"],\"allowedOrigins\":[\"https://sms.customer.example\"],\"cloudflare\":{\"team\":\"customer\"}}");

        sealed class Sink : ICommandSink
        {
            public List<JArray> Got;
            public void Accept(string site, JArray commands, AgentState s) => Got.Add(commands);
            /// <summary>
            /// Repair reports nothing, so heartbeats carry only what the host itself adds.
            /// </summary>
            public List<string> Repair(AgentState s) => new List<string>();
        }

        AgentCore Compose(bool diagnostic = false, bool withSink = true)
        {
            var cfg = Config();
            var cf = new CloudflareInstaller(cfg, log, (u, p) => false, a => 1);
            // The composed host uses a Cloudflare installer whose download always fails and a
            // clock fixed at Now; with withSink false no sink is passed.
            return AgentHost.Compose(cfg, probe, cf, new FakeRegistry(), http, http, new FakeAccounts(), filter,
                (u, p) => false, a => null, () => DateTime.MinValue, () => new string('x', 24), log,
                () => Now, "1.0.0", dir.File("state.json"), dir.File("cache"),
                withSink ? new Sink { Got = accepted } : null, diagnostic).Core;
        }

        /// <summary>A cycle, once the Cloudflare task of the one before has let go of the lock.</summary>
        internal static void Cycle(AgentCore core)
        {
            // Waits at most 5000 ms on each side, so neither the cycle nor the test's asserts
            // overlap an unfinished install task.
            core.WaitForInstall(5000);
            core.Cycle();
            core.WaitForInstall(5000);
        }

        List<FakeHttp.Request> Heartbeats() => http.Requests.Where(r => r.Url.EndsWith("Heartbeat")).ToList();

        [Fact]
        public void FirstCycleRegistersStoresTheSecretAndSendsASignedHeartbeat()
        {
            var core = Compose();
            Cycle(core);

            var register = JObject.Parse(Encoding.UTF8.GetString(http.Requests[0].Body));
            Assert.Equal(core.State.DeviceId.ToString("D"), (string)register["deviceId"]);
            // The computer and user names come from FakeProbe.
            Assert.Equal("PC-1", (string)register["computerName"]);
            Assert.Equal("PC-1\\anna", (string)register["windowsUser"]);

            // The secret and registered site are read back from disk, showing the state was saved
            // and not only held in memory.
            var saved = AgentState.Load(dir.File("state.json"));
            Assert.Equal(Secret, saved.DeviceSecret);
            Assert.Equal(new[] { Site }, saved.RegisteredSites);

            var hb = Assert.Single(Heartbeats());
            // The heartbeat signature header is Protocol.Sign of the exact body bytes with the
            // decoded secret.
            Assert.Equal(Protocol.Sign(Protocol.FromBase64Url(Secret), hb.Body), hb.Headers[Protocol.SignatureHeader]);
            var body = JObject.Parse(Encoding.UTF8.GetString(hb.Body));
            Assert.Equal(Protocol.UnixSeconds(Now), (long)body["ts"]);

            // The next cycle does not register again.
            Cycle(core);
            // The second cycle sends another heartbeat but no second registration.
            Assert.Single(http.Requests, r => r.Url.EndsWith("Register"));
            Assert.Equal(2, Heartbeats().Count);
        }

        [Fact]
        public void ReplyCommandsReachTheSinkAndServerTimeMovesTheClock()
        {
            // The server reports a time 90 seconds ahead of the host's fixed clock.
            HeartbeatReply = "{\"serverTime\":" + (Protocol.UnixSeconds(Now) + 90) + ",\"commands\":[{\"id\":\"x\"}]}";
            var core = Compose();
            Cycle(core);
            Assert.Equal("x", (string)Assert.Single(accepted)[0]["id"]);
            // NowTs follows the server, so the next heartbeat's ts is Now plus 90, not Now.
            Assert.Equal(Protocol.UnixSeconds(Now) + 90, core.NowTs());
            Cycle(core);
            Assert.Equal(Protocol.UnixSeconds(Now) + 90, (long)JObject.Parse(Encoding.UTF8.GetString(Heartbeats()[1].Body))["ts"]);
        }

        [Fact]
        public void CommandsFromAReplyRunThroughTheComposedRunner()
        {
            // Without a sink Compose builds the real CommandRunner; an unsigned entry is ignored
            // and said as a problem in the next heartbeat.
            HeartbeatReply = "{\"commands\":[{\"id\":\"" + Guid.NewGuid() + "\",\"payload\":\"{}\",\"sig\":\"AA\"}]}";
            var core = Compose(withSink: false);
            Cycle(core);
            // The unsigned entry is logged as ignored in the cycle that receives it and reported
            // in the heartbeat of the next.
            Assert.True(log.Has("ignored (no valid owner signature"));
            HeartbeatReply = "{}";
            Cycle(core);
            Assert.Contains("ignored", Encoding.UTF8.GetString(Heartbeats()[1].Body));
        }

        [Theory]
        [InlineData(500, "{}")]
        [InlineData(200, "not json")]
        [InlineData(200, "{\"commands\":{\"id\":1},\"serverTime\":\"soon\"}")]
        public void AFailingOrMalformedReplyIsLoggedAndTheCycleGoesOn(int status, string reply)
        {
            var core = Compose();
            // The first cycle registers with the normal routes; only then does every request get
            // the bad reply.
            Cycle(core);
            http.Reply = r => new HttpResult { Status = status, Body = reply };
            Cycle(core);
            Assert.Empty(accepted);
            // No commands are accepted and the server offset stays 0, whether the status, the JSON
            // or its field types are wrong.
            Assert.Equal(0, core.State.ServerOffsetSeconds);
            // The HTTP error and the unparsable body are logged as heartbeat errors; in every case
            // no error escapes the cycle itself.
            if (status != 200 || reply == "not json") Assert.True(log.Has("ERROR Heartbeat to " + Site));
            Assert.False(log.Has("ERROR Cycle"));
        }

        [Fact]
        public void TransportErrorsAreRepliesNotExceptions()
        {
            var core = Compose();
            http.Reply = r => throw new System.Net.Http.HttpRequestException("down");
            Cycle(core);
            // A throwing transport leaves registration undone with no secret, and the failure is
            // logged.
            Assert.Null(core.State.DeviceSecret);
            Assert.True(log.Has("Register with " + Site));

            var sms = new SmsClient(http, Config(), log);
            var s = new AgentState { DeviceSecret = Secret, RegisteredSites = new List<string> { Site } };
            // SmsClient.Heartbeat turns the exception into one reply per registered site, with the
            // message in Error.
            var reply = Assert.Single(sms.Heartbeat(s, ts => new byte[0], () => Now));
            Assert.Contains("down", reply.Error);
        }

        [Theory]
        [InlineData("{\"status\":\"issued\",\"secret\":\"short\"}", null, false)]
        [InlineData("{\"status\":\"known\"}", null, true)]
        [InlineData("{\"status\":\"refused\"}", null, false)]
        public void RegistrationOutcomes(string reply, string secret, bool registered)
        {
            http.Reply = r => new HttpResult { Status = 200, Body = reply };
            var s = new AgentState { RegisteredSites = new List<string>() };
            Assert.Equal(registered, new SmsClient(http, Config(), log).RegisterSites(s, "PC-1", "", "1.0.0"));
            Assert.Equal(secret, s.DeviceSecret);
            Assert.Equal(registered, s.RegisteredSites.Contains(Site));
        }

        [Theory]
        [InlineData(null, false)]
        [InlineData("", false)]
        [InlineData("AAECAwQFBgcICQoLDA0ODxAREhMUFRYXGBkaGxwdHh8", true)]
        [InlineData("AAECAwQFBgcICQoLDA0ODxAREhMUFRYXGBkaGxwdHg", false)]
        [InlineData("AAECAwQFBgcICQoLDA0ODxAREhMUFRYXGBkaGxwdHh8=", false)]
        [InlineData("AAECAwQFBgcICQoLDA0ODxAREhMUFRYXGBkaGxwd+h8", false)]
        public void SecretMustBeBase64UrlOf32Bytes(string secret, bool valid)
        {
            Assert.Equal(valid, SmsClient.SecretValid(secret));
        }

        [Fact]
        public void AnInvalidStoredSecretIsClearedAndTheDeviceRegistersAgain()
        {
            // A stored secret that fails SecretValid is dropped on load although the site is
            // listed, so the cycle registers once and stores the new secret.
            File.WriteAllText(dir.File("state.json"), "{\"deviceSecret\":\"bad\",\"registeredSites\":[\"" + Site + "\"]}");
            var core = Compose();
            Cycle(core);
            Assert.Equal(Secret, core.State.DeviceSecret);
            Assert.Single(http.Requests, r => r.Url.EndsWith("Register"));
        }

        [Fact]
        public void DiagnosticCycleReportsButWritesNothing()
        {
            var core = Compose(diagnostic: true);
            Cycle(core);
            // With no stored secret the diagnostic cycle neither saves state nor sends any
            // request.
            Assert.False(File.Exists(dir.File("state.json")));
            Assert.Empty(http.Requests);
            string stored = "{\"deviceSecret\":\"" + Secret + "\",\"registeredSites\":[\"" + Site + "\"]}";
            File.WriteAllText(dir.File("state.json"), stored);
            HeartbeatReply = "{\"commands\":[{\"id\":\"x\"}]}";
            core = Compose(diagnostic: true);
            Cycle(core);
            // With a stored secret it sends one heartbeat, yet the reply's commands go nowhere,
            // the filter is not touched and the state file is left exactly as written.
            Assert.Single(Heartbeats());
            Assert.Empty(accepted);
            Assert.Empty(filter.Calls);
            Assert.Equal(stored, File.ReadAllText(dir.File("state.json")));
        }

        [Fact]
        public void UninstallingSendsOneLastHeartbeatSayingSo()
        {
            var core = Compose();
            Cycle(core);
            HeartbeatReply = "{\"commands\":[{\"id\":\"x\"}]}";
            // The uninstalling report sends one heartbeat of its own; its message names the
            // signed-in user, whose backslash appears escaped in the JSON body.
            core.ReportUninstalling();
            var body = Encoding.UTF8.GetString(Heartbeats().Last().Body);
            Assert.Contains("Agent is being uninstalled (signed in: PC-1\\\\anna)", body);
            // Commands in the reply to that last heartbeat are not passed to the sink.
            Assert.Empty(accepted);
        }
    }
}
