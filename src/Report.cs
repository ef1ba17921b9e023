/*
 * Builds the heartbeat report. HeartbeatBody, FilterBody and ResultBody are the payload shapes,
 * and ToJson serialises them with camelCase names as UTF-8 without a byte-order mark. Build
 * gathers probe data, state and config into one body, using FilterState, UpdateStateOf and
 * KeyFingerprint for the derived fields. OrganizationProblem produces a problem text when the
 * Cloudflare client's organisation is unreadable or differs from the expected team.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace CalteDex
{
    // Heartbeat body. "filter": {"installed","state","active"} where state is "none" unless the
    // filter function is active, "off" when active but WARP is not on, "on" when both.
    public sealed class HeartbeatBody
    {
        public Guid DeviceId { get; set; }
        public long Ts { get; set; }
        public string ComputerName { get; set; }
        public List<string> WindowsUsers { get; set; }
        public List<string> Admins { get; set; }
        public string AgentVersion { get; set; }
        public FilterBody Filter { get; set; }
        public List<string> Functions { get; set; }
        public List<string> Problems { get; set; }
        public string UpdateState { get; set; }
        public string TrustedKeyFingerprint { get; set; }
        public string CfToken { get; set; }
        public List<string> DemotedSids { get; set; }
        public List<ResultBody> Results { get; set; }
    }

    public sealed class FilterBody
    {
        public bool Installed { get; set; }
        public bool Active { get; set; }
        public string State { get; set; }
    }

    public sealed class ResultBody
    {
        public string Id { get; set; }
        public string Status { get; set; }
        public string Detail { get; set; }
    }

    public static class Report
    {
        public static string FilterState(AgentState s, CloudflareStatus cf)
        {
            if (!s.IsActive("filter")) return "none";
            // Both "on" and "plus" count as WARP being on. A missing status reads as "off"
            // whenever the filter function is active.
            if (cf == null || (cf.Warp != "on" && cf.Warp != "plus")) return "off";
            return "on";
        }

        public static string KeyFingerprint(List<OwnerKey> keys)
        {
            if (keys == null || keys.Count == 0) return "";
            // Order-sensitive: the same keys in a different order give a different fingerprint. An
            // empty or null list gives "" rather than a hash.
            string joined = string.Join(";", keys.Select(k => k.X + "." + k.Y));
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(joined))).Replace("-", "")
                    .Substring(0, 16).ToLowerInvariant();
        }

        public static HeartbeatBody Build(AgentState s, AgentConfig c, ISystemProbe p, long ts,
            IEnumerable<string> problems, string version, string cfToken = null)
        {
            // The probe is queried once per build, so Installed and State come from the same
            // snapshot.
            CloudflareStatus cf = p.Cloudflare();
            // The seven-day window is measured from the current clock, not from the ts argument.
            DateTime since = DateTime.UtcNow.AddDays(-CommandRunner.ReportDays);
            return new HeartbeatBody
            {
                DeviceId = s.DeviceId,
                Ts = ts,
                ComputerName = p.ComputerName(),
                WindowsUsers = p.SignedInUsers(),
                Admins = p.Administrators(),
                AgentVersion = version,
                Filter = new FilterBody { Installed = cf != null && cf.Installed, Active = s.IsActive("filter"), State = FilterState(s, cf) },
                Functions = s.Functions.ToList(),
                Problems = (problems ?? Enumerable.Empty<string>()).ToList(),
                UpdateState = UpdateStateOf(s),
                TrustedKeyFingerprint = KeyFingerprint(c.OwnerSignKeys),
                CfToken = cfToken,
                DemotedSids = s.DemotedSids.ToList(),
                Results = s.Executed.Where(r => r.AtUtc >= since).Reverse().Take(CommandRunner.ReportCount)
                    .Select(r => new ResultBody { Id = r.Id, Status = r.Status, Detail = r.Detail }).ToList(),
            };
        }

        public static string UpdateStateOf(AgentState s)
        {
            // A pending update wins over an executed "updating" result. A pending update without a
            // version reports "pending ?".
            if (s.PendingUpdate != null) return "pending " + (s.PendingUpdate.Version ?? "?");
            return s.Executed.Any(r => r != null && r.Status == "updating") ? "updating" : "idle";
        }

        // camelCase wire names everywhere.
        public static byte[] ToJson(HeartbeatBody b)
        {
            return new UTF8Encoding(false).GetBytes(JsonConvert.SerializeObject(b, Json));
        }

        private static readonly JsonSerializerSettings Json =
            new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() };

        // A comparison that silently never matches is the alarm that never fires.
        public static string OrganizationProblem(CloudflareStatus st, string team)
        {
            // Returns null, meaning no problem, when there is no status or the Cloudflare service
            // is not running. Organisations are compared case-insensitively, so a null team always
            // yields the mismatch message.
            if (st == null || !st.ServiceRunning) return null;
            if (st.Organization == null) return "Cloudflare organisation could not be read (" + (st.OrganizationError ?? "unknown") + ")";
            if (!string.Equals(st.Organization, team, StringComparison.OrdinalIgnoreCase))
                return "Cloudflare client is enrolled in organisation '" + st.Organization + "', not '" + team + "'";
            return null;
        }
    }
}
