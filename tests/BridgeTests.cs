/*
 * The local bridge over real loopback HTTP, wired as AgentHost.Create wires it around the core
 * that AgentHost.Compose builds; the connection owner lookup; and the status watch's cycle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CalteDex.Tests
{
    /// <summary>
    /// Each test gets fresh fields, and Dispose stops the core, frees every bridge and held port in
    /// owned, and puts back the real TcpOwner seams, which are static and so would otherwise leak
    /// into later tests.
    /// </summary>
    public sealed class BridgeTests : IDisposable
    {
        const string Allowed = "https://app.example";
        readonly TempDir dir = new TempDir();
        readonly ListLog log = new ListLog();
        readonly FakeProbe probe = new FakeProbe();
        readonly FakeHttp http = new FakeHttp();
        readonly AgentConfig cfg = new AgentConfig { AllowedOrigins = { Allowed } };
        /// <summary>
        /// 32 bytes, so its base64url form passes SmsClient.SecretValid; the prove test signs with
        /// it again to check the proof.
        /// </summary>
        readonly byte[] secret = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
        readonly List<IDisposable> owned = new List<IDisposable>();
        AgentCore core;
        /// <summary>
        /// Taken once, before any test replaces them, so Dispose can restore them.
        /// </summary>
        static readonly Func<byte[]> realTable = TcpOwner.ReadTable;
        static readonly Func<int, string> realUser = TcpOwner.UserOfProcess;

        public void Dispose()
        {
            if (core != null) core.Stop();
            owned.ForEach(o => o.Dispose());
            TcpOwner.ReadTable = realTable;
            TcpOwner.UserOfProcess = realUser;
            dir.Dispose();
        }

        AgentCore Core()
        {
            var cf = new CloudflareInstaller(cfg, log, (u, p) => false, a => 1603);
            // Only the core is kept; its state.json and cache sit in the temp folder that Dispose
            // removes.
            core = AgentHost.Compose(cfg, probe, cf, new FakeRegistry(), http, http, new FakeAccounts(),
                new FakeFilter(), (u, p) => false, a => "not here", () => DateTime.MinValue,
                ItAdminPassword.New, log, () => DateTime.UtcNow, AgentHost.Version,
                dir.File("state.json"), dir.File("cache")).Core;
            return core;
        }

        // As AgentHost.Create builds it.
        BridgeServer Bridge(params int[] ports)
        {
            // Reuses a core built earlier, so the status watch test's replies and StatusSignature
            // belong to the same core this bridge reads.
            var c = core ?? Core();
            c.State.DeviceSecret = Protocol.Base64Url(secret);
            // Owner lookup goes through TcpOwner.WindowsUserFor, so a test that swaps ReadTable
            // and UserOfProcess decides the reported user.
            var handler = new BridgeHandler(cfg, () => c.State,
                () => Report.FilterState(c.State, c.LastCloudflare),
                TcpOwner.WindowsUserFor, () => c.NowTs(), AgentHost.Version, log);
            var b = new BridgeServer(handler, ports.ToList(), log);
            // Owned, so the port is freed even when an assertion fails first.
            owned.Add(b);
            return b;
        }

        /// <summary>
        /// Port 0 lets the system choose an unused loopback port; the listener is stopped again so
        /// the bridge can bind it.
        /// </summary>
        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        /// <summary>
        /// Holds the port so the bridge cannot bind it until the returned listener or Dispose stops
        /// it.
        /// </summary>
        TcpListener Occupy(int port)
        {
            var l = new TcpListener(IPAddress.Loopback, port);
            l.Start();
            owned.Add(new Stopper(l));
            return l;
        }

        sealed class Stopper : IDisposable
        {
            readonly TcpListener l;
            public Stopper(TcpListener l) { this.l = l; }
            public void Dispose() { l.Stop(); }
        }

        static HttpResponseMessage Send(int port, string method, string path, string origin)
        {
            using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
            {
                var m = new HttpRequestMessage(new HttpMethod(method), "http://127.0.0.1:" + port + path);
                if (origin != null) m.Headers.TryAddWithoutValidation("Origin", origin);
                var res = client.SendAsync(m).Result;
                // Buffered before the client is disposed, so callers can still read the content.
                res.Content.LoadIntoBufferAsync().Wait();
                return res;
            }
        }

        // The raw answer to a request written in parts, with a pause between them.
        static string Raw(TcpClient tcp, params string[] parts)
        {
            var s = tcp.GetStream();
            foreach (var p in parts)
            {
                var b = Encoding.UTF8.GetBytes(p);
                s.Write(b, 0, b.Length);
                s.Flush();
                // The pause makes the bridge receive the headers and the body in separate reads.
                Thread.Sleep(50);
            }
            // CopyTo ends when the bridge closes the connection; the timeout makes a silent bridge
            // fail the read after 10 s instead of hanging.
            tcp.ReceiveTimeout = 10000;
            var all = new System.IO.MemoryStream();
            s.CopyTo(all);
            return Encoding.UTF8.GetString(all.ToArray());
        }

        static string Raw(int port, params string[] parts)
        {
            using (var tcp = new TcpClient())
            {
                tcp.Connect(IPAddress.Loopback, port);
                return Raw(tcp, parts);
            }
        }

        /// <summary>
        /// No origin gets the version and no CORS header; an allowed origin's preflight gets 204
        /// with its origin echoed; any other origin is refused.
        /// </summary>
        [Theory]
        [InlineData("GET", "/v1/version", null, 200, null)]
        [InlineData("OPTIONS", "/v1/prove", Allowed, 204, Allowed)]
        [InlineData("POST", "/v1/prove", "https://other.example", 403, null)]
        public void Bridge_AnswersOverHttp(string method, string path, string origin, int status, string allowOrigin)
        {
            int port = FreePort();
            Bridge(port).Start();
            var res = Send(port, method, path, origin);
            Assert.Equal(status, (int)res.StatusCode);
            Assert.Equal(allowOrigin, res.Headers.TryGetValues("Access-Control-Allow-Origin", out var v) ? v.Single() : null);
            if (status == 200)
                Assert.Equal(AgentHost.Version, (string)JObject.Parse(res.Content.ReadAsStringAsync().Result)["agentVersion"]);
            if (status == 204)
                Assert.Equal("POST", res.Headers.GetValues("Access-Control-Allow-Methods").Single());
        }

        /// <summary>
        /// Builds the table layout TcpOwner reads: a row count, then 24-byte rows of state, local
        /// address, local port, remote address, remote port and pid, with each port high byte
        /// first, e.g. 50000 gives 0xC3, 0x50.
        /// </summary>
        static byte[] Table(params (int local, int remote, int pid, byte octet)[] rows)
        {
            var t = new List<byte>(BitConverter.GetBytes(rows.Length));
            foreach (var r in rows)
            {
                t.AddRange(BitConverter.GetBytes(5));
                t.AddRange(new byte[] { r.octet, 0, 0, 1, (byte)(r.local >> 8), (byte)r.local, 0, 0 });
                t.AddRange(new byte[] { r.octet, 0, 0, 1, (byte)(r.remote >> 8), (byte)r.remote, 0, 0 });
                t.AddRange(BitConverter.GetBytes(r.pid));
            }
            return t.ToArray();
        }

        [Fact]
        public void Prove_IsSignedWithDeviceSecret_ForTheUserAtTheClientEnd()
        {
            int port = FreePort();
            Bridge(port).Start();
            using (var tcp = new TcpClient())
            {
                tcp.Connect(IPAddress.Loopback, port);
                // The table is set only after connecting, because the client's port is known only
                // then.
                int client = ((IPEndPoint)tcp.Client.LocalEndPoint).Port;
                // The bridge's own end is listed first and owned by another process.
                TcpOwner.ReadTable = () => Table((port, client, 1, 127), (client, port, 4242, 127));
                TcpOwner.UserOfProcess = pid => pid == 4242 ? "PC-1\\anna" : "SYSTEM";
                string body = JsonConvert.SerializeObject(new { nonce = "abcdefghijklmnop-_12", origin = Allowed });
                // A lower-case origin header, and the body sent as a second part, must still give
                // 200.
                string res = Raw(tcp, "POST /v1/prove HTTP/1.1\r\nHost: x\r\norigin: " + Allowed +
                    "\r\nContent-Length: " + body.Length + "\r\n\r\n", body);

                Assert.StartsWith("HTTP/1.1 200 OK\r\n", res);
                var j = JObject.Parse(res.Substring(res.IndexOf("\r\n\r\n") + 4));
                Assert.Equal("PC-1\\anna", (string)j["windowsUser"]);
                Assert.Equal(core.State.DeviceId, (Guid)j["deviceId"]);
                // The proof is rebuilt from the reply's own fields and the test secret; a match
                // shows it was signed with the device secret for the client-end user.
                string msg = Protocol.ProofMessage("abcdefghijklmnop-_12", Allowed, core.State.DeviceId,
                    (string)j["filterState"], "PC-1\\anna", (long)j["ts"]);
                Assert.Equal(Protocol.Sign(secret, msg), (string)j["proof"]);
            }
        }

        /// <summary>
        /// An unknown request line, a Content-Length with no body behind it, and a header line
        /// without a colon each get 400.
        /// </summary>
        [Theory]
        [InlineData("NONSENSE\r\n\r\n")]
        [InlineData("POST /v1/prove HTTP/1.1\r\nContent-Length: 99999999\r\n\r\n")]
        [InlineData("POST /v1/prove HTTP/1.1\r\nno colon here\r\n\r\n")]
        public void MalformedRequest_Gets400(string request)
        {
            int port = FreePort();
            Bridge(port).Start();
            Assert.StartsWith("HTTP/1.1 400 Bad Request\r\n", Raw(port, request));
        }

        [Theory]
        [InlineData(0)]   // only the bridge's own end of the connection is listed
        [InlineData(1)]   // the ports match, but not on loopback
        [InlineData(2)]   // no iphlpapi on this system
        public void TcpOwner_WithoutTheClientEnd_IsNull(int c)
        {
            TcpOwner.UserOfProcess = pid => "PC-1\\anna";
            // Case 2 throws inside ReadTable, which WindowsUserFor's catch turns into null.
            TcpOwner.ReadTable = c == 0 ? () => Table((40000, 50000, 7, 127))
                : c == 1 ? () => Table((50000, 40000, 7, 10))
                : (Func<byte[]>)(() => throw new DllNotFoundException("iphlpapi.dll"));
            Assert.Null(TcpOwner.WindowsUserFor(50000, 40000));
        }

        [Fact]
        public void Bridge_FallsToNextPort_AndFreesItOnDispose()
        {
            int first = FreePort(), second = FreePort();
            // With the first port taken, the bridge has to listen on the second.
            Occupy(first);
            var b = Bridge(first, second);
            b.Start();
            Assert.True(b.Listening);
            Assert.Equal(200, (int)Send(second, "GET", "/v1/version", null).StatusCode);
            b.Dispose();
            Assert.False(b.Listening);
            // Binding the second port again succeeds only if Dispose released it;
            // TcpListener.Start throws otherwise.
            Occupy(second);
        }

        [Fact]
        public void EnsureListening_ReportsProblemWhileNoPortBinds_ThenBindsAgain()
        {
            int first = FreePort(), second = FreePort();
            Occupy(first);
            var held = Occupy(second);
            var b = Bridge(first, second);
            // Start does not throw while every port is held; EnsureListening then reports the
            // ports it tried, in order.
            b.Start();
            Assert.False(b.Listening);
            Assert.Equal("bridge: no port of " + first + "," + second + " can be bound", b.EnsureListening());

            held.Stop();
            // With the second port free, EnsureListening binds it and returns null.
            Assert.Null(b.EnsureListening());
            Assert.True(b.Listening);
            Assert.Equal(200, (int)Send(second, "GET", "/v1/version", null).StatusCode);
        }

        [Fact]
        public void StatusWatch_CyclesOnlyWhenSignatureChanges()
        {
            cfg.SmsUrls.Add("https://sms.example/");
            // Registration issues the test secret, and every heartbeat gets an empty object back.
            http.Reply = r => r.Url.EndsWith("FilterDevice/Register")
                ? new HttpResult { Status = 200, Body = JsonConvert.SerializeObject(new { status = "issued", secret = Protocol.Base64Url(secret) }) }
                : new HttpResult { Status = 200, Body = "{}" };
            var c = Core();
            var bridge = Bridge(FreePort());
            // As AgentHost.Create sets it, with the probe's values standing in for Windows'.
            c.StatusSignature = () => StatusWatch.Signature("Running", probe.SignedInUsers(), probe.Admins, bridge.Listening);
            Func<int> beats = () => http.Requests.Count(r => r.Url == "https://sms.example/FilterDevice/Heartbeat");
            // Each cycle starts the Cloudflare task, which takes the cycle lock for its save.
            Func<bool> Changed = () => { c.WaitForInstall(5000); bool ran = c.CycleIfChanged(); c.WaitForInstall(5000); return ran; };

            // No report yet means no signature to compare, so nothing runs.
            Assert.False(Changed());   // nothing reported yet
            CycleTests.Cycle(c);
            Assert.Equal(1, beats());
            Assert.False(Changed());
            Assert.Equal(1, beats());

            // Starting the bridge flips the listening part of the signature, so the next check
            // cycles and sends a second heartbeat.
            bridge.Start();
            Assert.True(Changed());
            Assert.Equal(2, beats());
            probe.Users = new List<string> { "PC-1\\bob" };
            Assert.True(Changed());
            Assert.Equal(3, beats());
            // The same users and bridge state as at the last report: no cycle, and the count stays
            // at 3.
            Assert.False(Changed());
            Assert.Equal(3, beats());
        }
    }
}
