/*
 * Stages and installs the Cloudflare WARP client. ApplyToken writes the three policy variants
 * FilterControl may switch mdm.xml to (filter, locked, posture only) with the team and the
 * token SMS sent, and remembers the token's fingerprint in state. ReportFingerprint gives that
 * fingerprint for the heartbeat, or null with drift reported when the staged files no longer
 * carry the token, so SMS sends it again. EnsureInstalled downloads the client while it is
 * missing and a token is staged, at most once an hour, accepts the package only with a trusted
 * Cloudflare signature and installs it quietly with msiexec. Downloading, msiexec, the folders
 * and the signature checks go through replaceable delegates and fields.
 */
using System;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace CalteDex
{
    public sealed class CloudflareInstaller
    {
        internal static string StagingDir = AgentPaths.MdmStagingDir;
        internal static string CacheDir = AgentPaths.CacheDir;
        internal static Func<string, bool> IsTrusted = Authenticode.IsTrusted;
        internal static Func<string, string> SignerSubject = Authenticode.SignerSubject;

        private static readonly TimeSpan AttemptInterval = TimeSpan.FromHours(1);

        // The variants FilterControl.Load accepts: file name, service_mode, switch_locked.
        private static readonly Tuple<string, string, bool>[] Variants =
        {
            Tuple.Create("mdm.filter.xml", "warp", false),
            Tuple.Create("mdm.locked.xml", "warp", true),
            Tuple.Create("mdm.posture.xml", "postureonly", false),
        };

        private readonly AgentConfig cfg;
        private readonly ILog log;
        private readonly Func<string, string, bool> download;   // (url, file) -> ok
        private readonly Func<string, int> runMsiexec;          // arguments -> exit code

        public CloudflareInstaller(AgentConfig cfg, ILog log, Func<string, string, bool> download, Func<string, int> runMsiexec)
        {
            this.cfg = cfg; this.log = log; this.download = download; this.runMsiexec = runMsiexec;
        }

        public static bool DownloadFile(string url, string path) { return UpdateLauncher.HttpDownload(url, path); }

        // An install may take minutes; one that has not ended after ten is given up as -1.
        public static int RunMsiexec(string args) { return FilterControl.RunSystemTool("msiexec.exe", args, 600000); }

        /// <summary>The last install failure; null once the client is there.</summary>
        public string LastProblem { get; private set; }

        private static string Staged(string name) { return Path.Combine(StagingDir, name); }

        private static string Fingerprint(string clientId, string clientSecret)
        {
            using (SHA256 sha = SHA256.Create())
                return Protocol.Base64Url(sha.ComputeHash(Encoding.UTF8.GetBytes(clientId + "\n" + clientSecret)));
        }

        // Each key and value on one line with nothing between them: FilterControl.Load looks for
        // the service_mode and switch_locked pairs as exact substrings.
        private static string Pair(string key, string value)
        {
            return "  <key>" + key + "</key><string>" + SecurityElement.Escape(value ?? "") + "</string>\n";
        }

        /// <summary>The value of a string pair, unescaped, or null when the pair is missing.</summary>
        private static string ReadPair(string xml, string key)
        {
            string start = "<key>" + key + "</key><string>";
            int a = xml.IndexOf(start, StringComparison.Ordinal);
            int b = a < 0 ? -1 : xml.IndexOf("</string>", a + start.Length, StringComparison.Ordinal);
            if (b < 0) return null;
            return xml.Substring(a + start.Length, b - a - start.Length).Replace("&lt;", "<").Replace("&gt;", ">")
                .Replace("&quot;", "\"").Replace("&apos;", "'").Replace("&amp;", "&");
        }

        /// <summary>True when every staged variant carries the token with this fingerprint.</summary>
        private static bool StagedCarry(string fingerprint)
        {
            foreach (var v in Variants)
            {
                string path = Staged(v.Item1);
                if (!File.Exists(path)) return false;
                string xml = File.ReadAllText(path);
                string id = ReadPair(xml, "auth_client_id"), secret = ReadPair(xml, "auth_client_secret");
                if (id == null || secret == null || Fingerprint(id, secret) != fingerprint) return false;
            }
            return true;
        }

        public string ReportFingerprint(AgentState s, out bool drifted)
        {
            drifted = false;
            if (string.IsNullOrEmpty(s.CfTokenFingerprint)) return null;
            // Null makes SMS send the token again; ApplyToken then restages it.
            try { drifted = !StagedCarry(s.CfTokenFingerprint); }
            catch (IOException) { drifted = true; }
            catch (UnauthorizedAccessException) { drifted = true; }
            return drifted ? null : s.CfTokenFingerprint;
        }

        public void ApplyToken(AgentState s, CloudflareToken token, bool installed)
        {
            if (string.IsNullOrEmpty(token.ClientId) || string.IsNullOrEmpty(token.ClientSecret))
            {
                log.Error("Cloudflare token from SMS lacks its client id or secret; not staged");
                return;
            }
            string fp = Fingerprint(token.ClientId, token.ClientSecret);
            // A failure is logged, not thrown into the cycle: the fingerprint stays as it was, so
            // the next heartbeat does not claim the new token and SMS sends it again.
            try
            {
                if (fp == s.CfTokenFingerprint && StagedCarry(fp)) return;
                foreach (var v in Variants) WriteStaged(v.Item1, "<dict>\n" +
                    Pair("organization", cfg.Cloudflare.Team) +
                    Pair("auth_client_id", token.ClientId) +
                    Pair("auth_client_secret", token.ClientSecret) +
                    Pair("service_mode", v.Item2) +
                    "  <key>switch_locked</key><" + (v.Item3 ? "true" : "false") + "/>\n" +
                    "</dict>\n");
                s.CfTokenFingerprint = fp;
                // An installed client gets the new token when FilterControl next writes mdm.xml.
                log.Info("Cloudflare token staged" + (installed ? "" : "; the client is installed next"));
            }
            catch (Exception e) { log.Error("Cloudflare token could not be staged", e); }
        }

        // Written beside the file and moved over it, so a switch never reads half a file.
        private static void WriteStaged(string name, string xml)
        {
            string path = Staged(name), tmp = path + ".tmp";
            File.WriteAllText(tmp, xml, new UTF8Encoding(false));
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }

        public void EnsureInstalled(AgentState s, CloudflareStatus status, DateTime utcNow)
        {
            // No reading, no action: a failed probe must not start an install over a client.
            if (status == null) return;
            if (status.Installed)
            {
                s.CloudflareInstalled = true;
                LastProblem = null;
                return;
            }
            if (!File.Exists(Staged("mdm.filter.xml"))) return;
            if (utcNow - s.LastCloudflareAttemptUtc < AttemptInterval) return;
            s.LastCloudflareAttemptUtc = utcNow;

            string msi = Path.Combine(CacheDir, "cloudflare-warp.msi");
            try
            {
                bool ok;
                try { ok = download(cfg.Cloudflare.DownloadUrl, msi); }
                catch (Exception e) { log.Error("Cloudflare download", e); ok = false; }
                if (!ok || !File.Exists(msi)) { Fail("client download failed"); return; }
                if (!IsTrusted(msi) || !Authenticode.IsCloudflareSubject(SignerSubject(msi)))
                {
                    Fail("downloaded client is not signed by Cloudflare; not installed");
                    return;
                }
                int code = runMsiexec("/i \"" + msi + "\" /qn /norestart");
                log.Info("Cloudflare install exit " + code);
                // 3010: installed, a restart finishes it.
                if (code != 0 && code != 3010) { Fail("client install failed (msiexec exit " + code + ")"); return; }
                s.CloudflareInstalled = true;
                LastProblem = null;
            }
            finally
            {
                try { if (File.Exists(msi)) File.Delete(msi); }
                catch (Exception e) { log.Error("Cloudflare package cleanup", e); }
            }
        }

        private void Fail(string problem)
        {
            LastProblem = problem;
            log.Error("Cloudflare: " + problem);
        }
    }
}
