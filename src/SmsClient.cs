/*
 * Talks to the configured SMS sites: registers the device with each site that does not know it
 * yet, and sends the signed heartbeat to every registered site. Register posts
 * {deviceId, computerName, windowsUser, agentVersion} to site + "FilterDevice/Register" and reads
 * {"status": "issued", "secret"} or {"status": "known"}. Heartbeat posts the report body to
 * site + "FilterDevice/Heartbeat", HMAC-signed over the exact bytes with the device secret, and
 * reads {"serverTime", "cloudflare": {"clientId", "clientSecret"}, "commands": [...]}. Transport
 * and parse errors become data (a Failed outcome, a SiteReply with its Error), never exceptions.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace CalteDex
{
    public sealed class SmsClient
    {
        private readonly IHttp http;
        private readonly AgentConfig cfg;
        private readonly ILog log;

        private static readonly JsonSerializerSettings Json =
            new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() };

        public SmsClient(IHttp http, AgentConfig cfg, ILog log)
        {
            this.http = http;
            this.cfg = cfg;
            this.log = log;
        }

        /// <summary>A device secret is base64url of exactly 32 bytes; anything else is unusable.</summary>
        public static bool SecretValid(string secret)
        {
            if (string.IsNullOrEmpty(secret)) return false;
            foreach (char c in secret)
                if (!(char.IsLetterOrDigit(c) && c < 128) && c != '-' && c != '_') return false;
            try { return Protocol.FromBase64Url(secret).Length == 32; }
            catch (FormatException) { return false; }
        }

        // Config.Parse makes every site end in "/"; the join still takes one slash either way.
        private static string Url(string site, string path)
        {
            return site.EndsWith("/", StringComparison.Ordinal) ? site + path : site + "/" + path;
        }

        public bool RegisterSites(AgentState s, string computerName, string windowsUser, string version)
        {
            bool changed = false;
            foreach (string site in cfg.SmsUrls)
            {
                if (s.RegisteredSites.Contains(site)) continue;
                RegisterReply r = Register(site, s.DeviceId, computerName, windowsUser, version);
                if (r.Outcome == RegisterOutcome.Failed) continue;
                if (r.Outcome == RegisterOutcome.Issued) s.DeviceSecret = r.Secret;
                // Replaced whole, as AgentState asks of its lists.
                s.RegisteredSites = new List<string>(s.RegisteredSites) { site };
                log.Info("Registered with " + site + " (" + r.Outcome.ToString().ToLowerInvariant() + ")");
                changed = true;
            }
            return changed;
        }

        private RegisterReply Register(string site, Guid deviceId, string computerName, string windowsUser, string version)
        {
            var failed = new RegisterReply { Outcome = RegisterOutcome.Failed };
            byte[] body = new UTF8Encoding(false).GetBytes(JsonConvert.SerializeObject(
                new { deviceId, computerName, windowsUser, agentVersion = version }, Json));
            try
            {
                HttpResult r = http.Post(Url(site, "FilterDevice/Register"), body, new Dictionary<string, string>());
                if (r == null || r.Status != 200)
                {
                    log.Error("Register with " + site + ": HTTP " + (r == null ? "no reply" : r.Status.ToString()), null);
                    return failed;
                }
                JObject o = JObject.Parse(r.Body ?? "");
                string status = Str(o["status"]);
                string secret = Str(o["secret"]);
                if (status == "known") return new RegisterReply { Outcome = RegisterOutcome.Known };
                if (status == "issued" && SecretValid(secret)) return new RegisterReply { Outcome = RegisterOutcome.Issued, Secret = secret };
                log.Error("Register with " + site + ": unusable reply", null);
                return failed;
            }
            catch (Exception e)
            {
                log.Error("Register with " + site, e);
                return failed;
            }
        }

        public List<SiteReply> Heartbeat(AgentState s, Func<long, byte[]> body, Func<DateTime> utcNow)
        {
            var replies = new List<SiteReply>();
            byte[] secret = Protocol.FromBase64Url(s.DeviceSecret);
            foreach (string site in s.RegisteredSites)
            {
                var reply = new SiteReply { Site = site };
                replies.Add(reply);
                try
                {
                    // Built per site, so each post carries the time it is sent at.
                    byte[] b = body(Protocol.UnixSeconds(utcNow()) + s.ServerOffsetSeconds);
                    HttpResult r = http.Post(Url(site, "FilterDevice/Heartbeat"), b,
                        new Dictionary<string, string> { [Protocol.SignatureHeader] = Protocol.Sign(secret, b) });
                    if (r == null) reply.Error = "no reply";
                    else if (r.Status != 200) { reply.Status = r.Status; reply.Error = "HTTP " + r.Status; }
                    else { reply.Status = 200; Read(JObject.Parse(r.Body ?? ""), reply, s, utcNow); }
                }
                catch (Exception e)
                {
                    // A reply that cannot be read is not a positive one.
                    if (reply.Status == 200) reply.Status = 0;
                    reply.Error = e.GetType().Name + ": " + e.Message;
                }
                if (reply.Error != null) log.Error("Heartbeat to " + site + ": " + reply.Error, null);
            }
            return replies;
        }

        private static void Read(JObject o, SiteReply reply, AgentState s, Func<DateTime> utcNow)
        {
            JValue t = o["serverTime"] as JValue;
            if (t != null && t.Type == JTokenType.Integer)
            {
                reply.ServerTime = (long)t;
                // The next timestamp then reads as the server's clock.
                s.ServerOffsetSeconds = reply.ServerTime.Value - Protocol.UnixSeconds(utcNow());
            }
            JObject cf = o["cloudflare"] as JObject;
            if (cf != null && !string.IsNullOrEmpty(Str(cf["clientId"])) && !string.IsNullOrEmpty(Str(cf["clientSecret"])))
                reply.Cloudflare = new CloudflareToken { ClientId = Str(cf["clientId"]), ClientSecret = Str(cf["clientSecret"]) };
            JArray commands = o["commands"] as JArray;
            if (commands != null) reply.Commands = commands;
        }

        private static string Str(JToken t) => t != null && t.Type == JTokenType.String ? (string)t : null;
    }
}
