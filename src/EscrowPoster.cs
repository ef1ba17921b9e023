/*
 * Posts an encrypted escrow blob to the site's FilterDevice/Escrow endpoint, signed with the
 * device secret from the agent state. A post counts as received only when the server echoes the
 * blob's cipher hash. Post checks its inputs, then makes up to three attempts, rebuilding and
 * re-signing the body each time. Transport errors, missing replies, 429 and other statuses outside
 * 4xx are retried after a pause. A 4xx refusal, an oversized body or any 200 reply ends the loop
 * at once.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CalteDex
{
    public sealed class EscrowPoster : IEscrowPoster
    {
        private const int MaxBody = 8192;
        private const int Attempts = 3;

        private readonly IHttp http;
        private readonly Func<AgentState> state;
        private readonly Func<long> nowTs;
        private readonly ILog log;
        /// <summary>
        /// Replaceable pause between attempts. With the default, three failed tries spend about 4
        /// seconds asleep: 2000 ms before the second try and 2000 ms before the third.
        /// </summary>
        internal Action<int> Sleep = ms => System.Threading.Thread.Sleep(ms);

        public EscrowPoster(IHttp http, Func<AgentState> state, Func<long> nowTs, ILog log = null)
        {
            this.http = http;
            this.state = state;
            this.nowTs = nowTs;
            this.log = log;
        }

        private void Note(int attempt, string what)
        {
            if (log != null) log.Info("Escrow post attempt " + (attempt + 1) + ": " + what);
        }

        /// <summary>
        /// Yields an endpoint only for HTTPS, or for plain HTTP to a loopback host. The path is
        /// joined with exactly one slash whether or not the site ends in one. Any other input
        /// returns null, and Post then sends nothing.
        /// </summary>
        private static string Url(string site)
        {
            Uri u;
            if (string.IsNullOrEmpty(site) || !Uri.TryCreate(site, UriKind.Absolute, out u)) return null;
            if (u.Scheme != Uri.UriSchemeHttps && !(u.Scheme == Uri.UriSchemeHttp && u.IsLoopback)) return null;
            return site.EndsWith("/", StringComparison.Ordinal) ? site + "FilterDevice/Escrow" : site + "/FilterDevice/Escrow";
        }

        public string Post(string site, Guid deviceId, string commandId, EscrowBlob blob)
        {
            string url = Url(site);
            AgentState s = state();
            if (url == null || blob == null || s == null || string.IsNullOrEmpty(s.DeviceSecret) || string.IsNullOrEmpty(commandId)) return null;
            byte[] secret;
            try { secret = Protocol.FromBase64Url(s.DeviceSecret); }
            catch (FormatException) { return null; }
            // Computed once, before the loop. The server's acknowledgement must equal this value,
            // so a 200 reply with a different or absent hash still returns null.
            string expected = blob.CipherHash();
            for (int attempt = 0; attempt < Attempts; attempt++)
            {
                if (attempt > 0) Sleep(2000);
                // Serialised inside the loop so each attempt carries the current nowTs value, and
                // therefore a new HMAC over the exact bytes sent.
                byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new
                {
                    deviceId, ts = nowTs(), commandId,
                    blob = new { v = blob.V, epk = blob.Epk, iv = blob.Iv, ct = blob.Ct, mac = blob.Mac }
                }));
                // Keep the same hard boundary as the other post sites; an oversized request is a caller
                // error and is not retried or sent.
                if (body.Length > MaxBody) return null;
                HttpResult r;
                try { r = http.Post(url, body, new Dictionary<string, string> { [Protocol.SignatureHeader] = Protocol.Sign(secret, body) }); }
                catch (Exception e) { Note(attempt, e.GetType().Name); continue; }
                if (r == null) { Note(attempt, "no reply"); continue; }
                if (r.Status == 200)
                {
                    try
                    {
                        // An empty or null body makes JObject.Parse throw a JsonException, which
                        // is caught below and returns null without retrying.
                        JToken t = JObject.Parse(r.Body ?? "")["cipherHash"];
                        string ack = t != null && t.Type == JTokenType.String ? (string)t : null;
                        return string.Equals(ack, expected, StringComparison.Ordinal) ? ack : null;
                    }
                    catch (JsonException) { return null; }
                }
                Note(attempt, "HTTP " + r.Status);
                // 4xx (except 429) is the server refusing this blob or our key: retrying cannot help.
                if (r.Status >= 400 && r.Status < 500 && r.Status != 429) return null;
            }
            // Reached only after every attempt failed in a retryable way.
            return null;
        }
    }
}
