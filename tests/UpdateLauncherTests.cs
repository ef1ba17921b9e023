/*
 * The update manifest as UpdateLauncher.Accept takes it: the package is downloaded from the site,
 * and only a file of the signed size and hash, signed by the pinned certificate, becomes pending.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CalteDex.Tests
{
    public class UpdateLauncherTests
    {
        static readonly byte[] Msi = { 1, 2, 3, 4, 5 };
        const string Thumb = "0123456789ABCDEF0123456789ABCDEF01234567";

        /// <summary>
        /// One row per outcome: a clean package becomes pending; a file one byte longer than Msi,
        /// with the size set to match, fails the hash; a different signer fails the pin; and
        /// version 1.0.0, equal to the running 1.0.0, is refused before any download.
        /// </summary>
        [Theory]
        [InlineData("1.1.0", null, Thumb, "updating", null)]
        [InlineData("1.1.0", "00", Thumb, "failed", "hash does not match")]
        [InlineData("1.1.0", null, "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF", "failed", "pinned company certificate")]
        [InlineData("1.0.0", null, Thumb, "refused", "not newer")]
        public void OnlyAVerifiedPackageBecomesPending(string version, string extra, string signer, string status, string detail)
        {
            using (var dir = new TempDir())
            {
                string url = null;
                var cfg = CycleTests.Config();
                // A spaced, lowercase form of Thumb; the updating row expects Accept to match it
                // against the signer Thumb, so spaces and letter case do not count in that
                // comparison.
                cfg.UpdateSignerThumbprint = "01 23 45 67 89 ab cd ef 01 23 45 67 89 ab cd ef 01 23 45 67";
                // The download delegate records the URL and writes Msi, plus one zero byte when
                // extra is set, then reports success.
                var launcher = new UpdateLauncher(cfg, new FakeHttp(), new ListLog(), () => DateTime.UtcNow, () => DateTime.MinValue, "1.0.0",
                    (u, p) => { url = u; File.WriteAllBytes(p, Msi.Concat(extra == null ? new byte[0] : new byte[] { 0 }).ToArray()); return true; },
                    a => null);
                launcher.CacheDir = dir.Path;
                launcher.TrustedSignerOf = p => signer;
                string sha;
                // The signed hash covers only the five bytes of Msi, so the extra byte alone makes
                // the file differ.
                using (var h = SHA256.Create()) sha = BitConverter.ToString(h.ComputeHash(Msi)).Replace("-", "").ToLowerInvariant();
                var m = new JObject { ["id"] = Guid.NewGuid().ToString("D"), ["version"] = version, ["sha256"] = sha,
                    ["size"] = Msi.Length + (extra == null ? 0 : 1), ["path"] = "FilterDevice/Package?version=" + version };
                var s = new AgentState();

                var record = launcher.Accept(CycleTests.Site, m, s);
                Assert.Equal(status, record.Status);
                if (detail != null) Assert.Contains(detail, record.Detail);
                Assert.Equal(status == "updating", s.PendingUpdate != null);
                // The package URL is the site joined with the manifest's path; refused rows never
                // download, so url stays null there.
                if (status != "refused") Assert.Equal(CycleTests.Site + "FilterDevice/Package?version=1.1.0", url);
                // An accepted package stays in the cache as an .msi; a rejected download leaves no
                // such file.
                Assert.Equal(status == "updating" ? 1 : 0, Directory.GetFiles(dir.Path, "*.msi").Length);
            }
        }
    }
}
