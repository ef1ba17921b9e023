/*
 * Reads the agent's JSON settings into an AgentConfig in which every list and nested object is
 * non-null, then lists what would stop the agent working. Parse deserializes with replacing object
 * creation, so JSON values replace defaults rather than adding to them. It then restores the
 * default bridge ports and download location when they are missing or blank, adds a trailing slash
 * to each site URL and swaps null lists for empty ones. The signer pin string is read through
 * ParsePins twice: UpdateSignerPins keeps only the usable pins, and Validate counts the entries it
 * rejects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace CalteDex
{
    public sealed class OwnerKey
    {
        public string Kty { get; set; }
        public string Crv { get; set; }
        public string X { get; set; }
        public string Y { get; set; }
    }

    public sealed class CloudflareSettings
    {
        public string Team { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        /// <summary>
        /// Parse puts this default back when the JSON gives null, empty or whitespace for it.
        /// </summary>
        public string DownloadUrl { get; set; } = "https://downloads.cloudflareclient.com/v1/download/windows/ga";
    }

    /// <summary>
    /// The agent's settings. Missing lists and settings fall back to their defaults.
    /// </summary>
    public sealed class AgentConfig
    {
        public List<string> SmsUrls { get; set; } = new List<string>();
        public List<string> AllowedOrigins { get; set; } = new List<string>();
        /// <summary>
        /// Starts as a copy of DefaultBridgePorts, so changing one instance's list never touches
        /// the shared array; Parse restores the defaults when the JSON gives no list or an empty
        /// one.
        /// </summary>
        public List<int> BridgePorts { get; set; } = new List<int>(DefaultBridgePorts);
        public string PingKey { get; set; }
        /// <summary>
        /// Pinned signer certificate(s) by SHA-1 thumbprint. Several may be given,
        /// separated by commas or semicolons, so the deployment certificate can be rotated
        /// without shipping a new agent first.
        /// </summary>
        public string UpdateSignerThumbprint { get; set; }
        /// <summary>The pinned thumbprints, normalised to the same form the validator uses.</summary>
        public List<string> UpdateSignerPins()
        {
            // The rejected entries are dropped here; only Validate reports them.
            List<string> invalid;
            return ParsePins(UpdateSignerThumbprint, out invalid);
        }

        /// <summary>
        /// Splits a pin list into valid thumbprints (40 hex digits, used) and the entries
        /// that are not, which a deployment must see rather than trust.
        /// </summary>
        internal static List<string> ParsePins(string raw, out List<string> bad)
        {
            var pins = new List<string>();
            bad = new List<string>();
            if (string.IsNullOrWhiteSpace(raw)) return pins;
            // Commas and semicolons may be mixed; an empty part such as the one between ";,"
            // normalises to nothing and is skipped.
            foreach (var part in raw.Split(new[] { ',', ';' }))
            {
                var t = NormalizeThumbprint(part);
                if (t.Length == 0) continue;
                // Exactly 40 hex digits after normalising is the only accepted form; a
                // colon-separated or 39-character entry goes to bad in its normalised text.
                if (t.Length == 40 && t.All(Uri.IsHexDigit))
                {
                    // An entry that differed only in case or spacing from an earlier one is kept
                    // once, in first-seen order; bad entries are not deduplicated.
                    if (!pins.Contains(t)) pins.Add(t);
                }
                else
                {
                    bad.Add(t);
                }
            }
            return pins;
        }

        /// <summary>
        /// Removes what makes a thumbprint vary: whitespace, bidirectional controls a
        /// console copies around, and the BOM. Hex is case-insensitive, so case is too.
        /// </summary>
        public static string NormalizeThumbprint(string t)
        {
            // Null gives an empty string, which ParsePins skips as a blank entry.
            if (t == null) return "";
            var s = new StringBuilder(t.Length);
            foreach (var ch in t)
            {
                if (char.IsWhiteSpace(ch) || ch == '\u200e' || ch == '\u200f' || ch == '\uFEFF') continue;
                s.Append(char.ToUpperInvariant(ch));
            }
            return s.ToString();
        }
        public CloudflareSettings Cloudflare { get; set; } = new CloudflareSettings();
        public List<OwnerKey> OwnerSignKeys { get; set; } = new List<OwnerKey>();
        public List<OwnerKey> OwnerEscrowKeys { get; set; } = new List<OwnerKey>();

        private static readonly string[] KnownOrigins =
        {
            "https://sms.customer.example",
            "https://test-sms.customer.example"
        };
        /// <summary>
        /// Used whenever the configuration gives no ports, in the order written here.
        /// </summary>
        public static readonly int[] DefaultBridgePorts = { 47811, 37811, 27811, 17811 };

        public static AgentConfig Parse(string json)
        {
            // Arrays that would otherwise merge with the defaults below accumulate on the
            // object a default constructor already filled in. Empty is empty here.
            var settings = new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace };
            // A JSON literal null deserializes to null, so an all-default config takes its place.
            var cfg = JsonConvert.DeserializeObject<AgentConfig>(json, settings) ?? new AgentConfig();
            if (cfg.BridgePorts == null || cfg.BridgePorts.Count == 0)
                cfg.BridgePorts = new List<int>(DefaultBridgePorts);
            if (cfg.Cloudflare == null) cfg.Cloudflare = new CloudflareSettings();
            if (string.IsNullOrWhiteSpace(cfg.Cloudflare.DownloadUrl))
                cfg.Cloudflare.DownloadUrl = new CloudflareSettings().DownloadUrl;
            // Each site URL ends with a slash afterwards: one ending in /api becomes /api/, and
            // one already ending in / is unchanged.
            cfg.SmsUrls = (cfg.SmsUrls ?? new List<string>())
                .Select(u => u.EndsWith("/") ? u : u + "/").ToList();
            // After these lines Validate can read every list and Cloudflare without null checks.
            cfg.AllowedOrigins = cfg.AllowedOrigins ?? new List<string>();
            cfg.OwnerSignKeys = cfg.OwnerSignKeys ?? new List<OwnerKey>();
            cfg.OwnerEscrowKeys = cfg.OwnerEscrowKeys ?? new List<OwnerKey>();
            return cfg;
        }

        /// <summary>
        /// File and JSON errors reach the caller; nothing is caught here.
        /// </summary>
        public static AgentConfig Load(string path) => Parse(File.ReadAllText(path));

        /// <summary>Problems that would make the agent unable to do its job. Empty when usable.</summary>
        public List<string> Validate()
        {
            var p = new List<string>();
            if (SmsUrls.Count == 0 || SmsUrls.Any(u => !u.StartsWith("https://", StringComparison.Ordinal)))
                p.Add("smsUrls must list the SMS sites over https");
            // Each origin must equal a known one exactly, case and trailing slash included; an
            // empty list is also a problem.
            if (AllowedOrigins.Count == 0 || AllowedOrigins.Any(o => Array.IndexOf(KnownOrigins, o) < 0))
                p.Add("allowedOrigins must be " + string.Join(" and/or ", KnownOrigins));
            if (string.IsNullOrWhiteSpace(Cloudflare.Team))
                p.Add("cloudflare team is required");
            // Either value being present is a problem, even when the other is empty.
            if (!string.IsNullOrEmpty(Cloudflare.ClientId) || !string.IsNullOrEmpty(Cloudflare.ClientSecret))
                p.Add("cloudflare clientId and clientSecret must not be in the config: the token comes from SMS");
            // Ports up to 1024 and from 65536 upward are rejected; 1025 and 65535 pass.
            if (BridgePorts.Any(b => b <= 1024 || b >= 65536))
                p.Add("bridgePorts must be between 1025 and 65535");

            // A configured pin that is not a thumbprint never matches, and an agent that warns
            // and carries on is indistinguishable from one that is enforcing. Say so.
            List<string> badPins;
            // Only the number of bad entries is reported, not their text.
            ParsePins(UpdateSignerThumbprint, out badPins);
            if (badPins.Count > 0)
                p.Add("updateSignerThumbprint entries must be SHA-1 thumbprints (40 hex digits); "
                      + badPins.Count + " ignored");
            return p;
        }
    }
}
