/*
 * Answers local HTTP requests from web pages: a version query, CORS preflights, and a proof
 * request that returns a device statement signed with the device secret. Handle checks the path,
 * then the Origin against cfg.AllowedOrigins, then the JSON body, and builds the signature with
 * Protocol.ProofMessage and Protocol.Sign. State, filter status, the Windows user and the clock
 * come in as delegates and are read afresh on each proof request. The time of the last
 * allowed-origin request is kept for LastRequestUtc.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CalteDex
{
    public sealed class BridgeRequest
    {
        public string Method;
        public string Path;
        public string Origin;
        public string Body;
        public int ClientPort;
        public int ServerPort;
    }

    public sealed class BridgeResponse
    {
        public int Status;
        public Dictionary<string, string> Headers = new Dictionary<string, string>();
        public string Body = "";
    }

    // Pure dispatch — no IO — so it can be driven without the listener.
    public sealed class BridgeHandler
    {
        /// <summary>
        /// 16 to 128 characters from the base64url alphabet. The pattern ends in \z rather than $,
        /// so a nonce with a trailing newline is rejected.
        /// </summary>
        private static readonly Regex NonceShape = new Regex(@"^[A-Za-z0-9_-]{16,128}\z");

        private readonly AgentConfig cfg;
        private readonly Func<AgentState> state;
        private readonly Func<string> filterState;
        private readonly Func<int, int, string> windowsUser;
        private readonly Func<long> nowTs;
        private readonly string version;
        private readonly ILog log;
        /// <summary>
        /// 0 until the first bad-secret log, then 1. It is switched with Interlocked, so concurrent
        /// requests log only once.
        /// </summary>
        private int secretLogged;
        /// <summary>
        /// Ticks of the last allowed-origin request. It is 0 until then, so LastRequestUtc starts
        /// at DateTime.MinValue, and Interlocked.Read keeps the 64-bit read whole.
        /// </summary>
        private long lastTicks;

        public BridgeHandler(AgentConfig cfg, Func<AgentState> state, Func<string> filterState,
                              Func<int, int, string> windowsUser, Func<long> nowTs, string version, ILog log = null)
        {
            this.log = log;
            this.cfg = cfg; this.state = state; this.filterState = filterState;
            this.windowsUser = windowsUser; this.nowTs = nowTs; this.version = version;
        }

        public DateTime LastRequestUtc { get { return new DateTime(Interlocked.Read(ref lastTicks), DateTimeKind.Utc); } }

        public BridgeResponse Handle(BridgeRequest r)
        {
            var res = new BridgeResponse();

            // Version endpoint: answered without an origin check.
            if (r.Method == "GET" && r.Path == "/v1/version")
            {
                res.Status = 200;
                res.Headers["Content-Type"] = "application/json";
                res.Headers["Cache-Control"] = "no-store";
                res.Body = JsonConvert.SerializeObject(new { agentVersion = version });
                return res;
            }

            // A missing Origin is refused like an unlisted one, and the 403 carries no CORS
            // headers.
            if (r.Origin == null || !cfg.AllowedOrigins.Contains(r.Origin))
            {
                res.Status = 403;
                return res;
            }

            // Only requests past the origin check, preflights included, update the last-request
            // time.
            Interlocked.Exchange(ref lastTicks, DateTime.UtcNow.Ticks);
            res.Headers["Access-Control-Allow-Origin"] = r.Origin;
            res.Headers["Vary"] = "Origin";

            if (r.Method == "OPTIONS")
            {
                res.Status = 204;
                res.Headers["Access-Control-Allow-Methods"] = "POST";
                res.Headers["Access-Control-Allow-Headers"] = "Content-Type";
                // Lets a web page's preflight reach this local listener. Max-Age lets the browser
                // cache the answer for 600 seconds.
                res.Headers["Access-Control-Allow-Private-Network"] = "true";
                res.Headers["Access-Control-Max-Age"] = "600";
                return res;
            }

            // Any other method or path from an allowed origin, including GET /v1/prove, gets 404.
            if (r.Method != "POST" || r.Path != "/v1/prove")
            {
                res.Status = 404;
                return res;
            }

            JObject body;
            // A null body is parsed as empty text and fails like malformed JSON, giving 400.
            try { body = JObject.Parse(r.Body ?? ""); }
            catch (JsonException) { res.Status = 400; return res; }
            string nonce, bodyOrigin;
            // A missing field reads as null.
            try { nonce = (string)body["nonce"]; bodyOrigin = (string)body["origin"]; }
            catch (Exception) { res.Status = 400; return res; }  // nonce or origin is an object

            // The body's origin must equal the header's exactly. A missing body origin is null, so
            // it gets 403 before the nonce is checked.
            if (bodyOrigin != r.Origin) { res.Status = 403; return res; }
            if (nonce == null || !NonceShape.IsMatch(nonce)) { res.Status = 400; return res; }

            AgentState s = state();
            if (s == null || string.IsNullOrEmpty(s.DeviceSecret)) { res.Status = 503; return res; }
            byte[] secret;
            try { secret = Protocol.FromBase64Url(s.DeviceSecret); }
            catch (Exception)
            {
                // A corrupted or hand-edited state.json — say so once rather than answering 503
                // as if the site had never finished registering.
                if (log != null && Interlocked.Exchange(ref secretLogged, 1) == 0)
                    log.Error("Bridge: device secret is not valid base64url", null);
                res.Status = 503;
                return res;
            }

            string filt = filterState();
            // The user is looked up from the connection's two ports. No match becomes an empty
            // string, both in the signed message and in the reply.
            string user = windowsUser(r.ClientPort, r.ServerPort) ?? "";
            long ts = nowTs();

            // The signature covers the nonce and the header origin along with the returned fields.
            // The reply leaves out the nonce and origin, which the caller already sent.
            string msg = Protocol.ProofMessage(nonce, r.Origin, s.DeviceId, filt, user, ts);
            string sig = Protocol.Sign(secret, msg);

            res.Status = 200;
            res.Headers["Content-Type"] = "application/json";
            res.Body = JsonConvert.SerializeObject(
                new { deviceId = s.DeviceId, agentVersion = version,
                      filterState = filt, windowsUser = user, ts, proof = sig });
            return res;
        }
    }
}
