/*
 * Tests for the Cloudflare client's staging and install (CloudflareInstaller), the policy file
 * write (MdmFile) and the browser policies, through the seams the classes have: a temp staging
 * and cache folder, stand-ins for download, msiexec and the signature checks, and FakeRegistry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace CalteDex.Tests
{
    public sealed class CloudflareTests : IDisposable
    {
        /// <summary>
        /// Subject string that SignerSubject returns by default; the refusal theory pairs it with
        /// an untrusted signature, so a matching subject on its own is shown to be not enough.
        /// </summary>
        private const string CfSubject = "CN=Cloudflare, O=\"Cloudflare, Inc.\", C=US";
        /// <summary>
        /// Each test gets its own folder, removed in Dispose, so staged variants, mdm.xml and the
        /// downloaded package never carry over from one test to the next.
        /// </summary>
        private readonly TempDir tmp = new TempDir();
        private readonly ListLog log = new ListLog();
        /// <summary>
        /// The team value set here is the one the Lock test later finds as the organization entry
        /// in the live mdm.xml.
        /// </summary>
        private readonly AgentConfig cfg = AgentConfig.Parse("{\"cloudflare\":{\"team\":\"acme\"}}");
        private readonly AgentState s = new AgentState();
        /// <summary>
        /// Each download is recorded as "url path" and each msiexec call as its argument string, so
        /// tests can assert the exact calls and how many there were.
        /// </summary>
        private readonly List<string> downloads = new List<string>();
        private readonly List<string> msiexec = new List<string>();
        /// <summary>
        /// Mutable on purpose: Installer() reaches this field through a lambda at call time, so a
        /// test can swap the behaviour after the installer is built, as the failed-download theory
        /// does.
        /// </summary>
        private Func<string, string, bool> download;
        /// <summary>
        /// Returned by the msiexec delegate on every run; the install theory sets it to 0, 3010 or
        /// 1603 before calling EnsureInstalled.
        /// </summary>
        private int exitCode;
        private string subject = CfSubject;
        private bool trusted = true;
        private readonly string staging, mdm;

        public CloudflareTests()
        {
            // The staging folder, where ApplyToken writes the variants, and the folder that holds
            // the live mdm.xml are separate, so a test can compare a staged copy with the live
            // one.
            staging = tmp.File("mdm");
            mdm = tmp.File("Cloudflare");
            Directory.CreateDirectory(staging);
            Directory.CreateDirectory(mdm);
            // These installer and MdmFile hooks are static, so the constructor sets every one of
            // them again for each test, pointing them at this test's folders and flags.
            CloudflareInstaller.StagingDir = staging;
            CloudflareInstaller.CacheDir = tmp.Path;
            // The lambdas read the trusted and subject fields at each check, so a test can change
            // them after the installer exists.
            CloudflareInstaller.IsTrusted = p => trusted;
            CloudflareInstaller.SignerSubject = p => subject;
            // Protect does nothing here; only the MdmFile test swaps in a version that throws.
            MdmFile.Protect = (p, sid) => { };
            // Replace overwrites the target because File.Move is given overwrite true.
            MdmFile.Replace = (a, b) => File.Move(a, b, true);
            // The default download writes a small file at the requested path and reports success,
            // so the signature check and msiexec have a real file to act on.
            download = (url, path) => { downloads.Add(url + " " + path); File.WriteAllText(path, "msi"); return true; };
        }

        public void Dispose() { tmp.Dispose(); }

        private CloudflareInstaller Installer()
        {
            // The download lambda defers to the field rather than capturing its current value, and
            // the msiexec delegate reads exitCode only when it runs.
            return new CloudflareInstaller(cfg, log, (u, p) => download(u, p), a => { msiexec.Add(a); return exitCode; });
        }

        /// <summary>
        /// The default secret holds &amp; and &lt;, so the Lock test can check they are written
        /// XML-escaped as &amp;amp; and &amp;lt;.
        /// </summary>
        private static CloudflareToken Token(string secret = "s3cr&t<") { return new CloudflareToken { ClientId = "id-1", ClientSecret = secret }; }

        private FilterControl Filter(IRegistry reg)
        {
            // FilterControl reads the same staging folder the installer writes to, gets a runner
            // that always returns 0, and an EnsureDir that always succeeds, so only the file and
            // registry effects are tested.
            return new FilterControl(reg, log, new FakeProbe(), a => 0)
            {
                StagingDir = staging,
                MdmPath = Path.Combine(mdm, "mdm.xml"),
                EnsureDir = (d, l) => true,
            };
        }

        [Fact]
        public void ApplyToken_StagesTheVariantsFilterControlSwitchesTo()
        {
            var cf = Installer();
            bool drifted;
            // Before any token is applied there is nothing staged, so the reported fingerprint is
            // null.
            Assert.Null(cf.ReportFingerprint(s, out drifted));
            cf.ApplyToken(s, Token(), false);
            Assert.NotNull(s.CfTokenFingerprint);
            // After ApplyToken the fingerprint stored in the state and the one read back from the
            // staged files agree, and no drift is reported.
            Assert.Equal(s.CfTokenFingerprint, cf.ReportFingerprint(s, out drifted));
            Assert.False(drifted);

            var reg = new FakeRegistry();
            var fc = Filter(reg);
            string live = Path.Combine(mdm, "mdm.xml");
            // Lock, Unlock(false) and ActivateFilter each copy one staged variant over the live
            // file: locked, posture and filter in turn.
            fc.Lock();
            Assert.Equal(File.ReadAllText(Path.Combine(staging, "mdm.locked.xml")), File.ReadAllText(live));
            Assert.Contains("<key>organization</key><string>acme</string>", File.ReadAllText(live));
            Assert.Contains("<string>s3cr&amp;t&lt;</string>", File.ReadAllText(live));
            fc.Unlock(false);
            Assert.Equal(File.ReadAllText(Path.Combine(staging, "mdm.posture.xml")), File.ReadAllText(live));
            fc.ActivateFilter();
            Assert.Equal(File.ReadAllText(Path.Combine(staging, "mdm.filter.xml")), File.ReadAllText(live));
            // Activating the filter also turns off Chrome's DNS over HTTPS through the policy key.
            Assert.Equal("off", reg.GetString("SOFTWARE\\Policies\\Google\\Chrome", "DnsOverHttpsMode"));
        }

        [Fact]
        public void Repair_RestoresTheVariantTheStateAsksFor()
        {
            Installer().ApplyToken(s, Token(), true);
            // With both filter and lock listed as active, the live file that Repair puts back is
            // the locked variant, not the filter one.
            s.Functions = new List<string> { "filter", "lock" };
            string live = Path.Combine(mdm, "mdm.xml");
            File.WriteAllText(live, "edited");
            // Repair returns its report lines, and one of them must say the live file was
            // restored.
            Assert.Contains(Filter(new FakeRegistry()).Repair(s), l => l.Contains("mdm.xml) was changed or deleted; restored"));
            Assert.Equal(File.ReadAllText(Path.Combine(staging, "mdm.locked.xml")), File.ReadAllText(live));
        }

        [Theory]
        [InlineData("mdm.locked.xml", "edit")]
        [InlineData("mdm.posture.xml", "delete")]
        public void ReportFingerprint_DriftWhenStagedTokenChanges_AndApplyTokenMendsIt(string file, string how)
        {
            var cf = Installer();
            cf.ApplyToken(s, Token(), true);
            string path = Path.Combine(staging, file);
            // The edit case swaps the client id inside one staged file; the delete case removes a
            // different staged file, so both an edited and a missing variant count as drift.
            if (how == "edit") File.WriteAllText(path, File.ReadAllText(path).Replace("id-1", "id-2"));
            else File.Delete(path);

            bool drifted;
            // Once the staged files no longer match, the fingerprint reads as null and drifted is
            // set.
            Assert.Null(cf.ReportFingerprint(s, out drifted));
            Assert.True(drifted);

            // Applying the same token again rewrites the variants, so the fingerprint matches
            // again and drift clears.
            cf.ApplyToken(s, Token(), true);
            Assert.Equal(s.CfTokenFingerprint, cf.ReportFingerprint(s, out drifted));
            Assert.False(drifted);
        }

        [Fact]
        public void ApplyToken_NewTokenChangesTheFingerprint()
        {
            var cf = Installer();
            cf.ApplyToken(s, Token(), true);
            string first = s.CfTokenFingerprint;
            cf.ApplyToken(s, Token("other"), true);
            // A different secret gives a different fingerprint, and it reaches the staged filter
            // variant.
            Assert.NotEqual(first, s.CfTokenFingerprint);
            Assert.Contains("<string>other</string>", File.ReadAllText(Path.Combine(staging, "mdm.filter.xml")));
        }

        [Theory]
        [InlineData(0, true)]
        [InlineData(3010, true)]
        [InlineData(1603, false)]
        public void EnsureInstalled_DownloadsChecksAndRunsMsiexec(int code, bool installed)
        {
            var cf = Installer();
            cf.ApplyToken(s, Token(), false);
            exitCode = code;
            // A fixed instant, so the recorded attempt time can be compared exactly.
            var now = new DateTime(2026, 5, 1, 8, 0, 0, DateTimeKind.Utc);
            cf.EnsureInstalled(s, new CloudflareStatus(), now);

            // The package is fetched into CacheDir under this fixed name.
            string msi = Path.Combine(tmp.Path, "cloudflare-warp.msi");
            Assert.Equal(new[] { cfg.Cloudflare.DownloadUrl + " " + msi }, downloads);
            // msiexec runs the quoted package path silently and without a restart; one call is
            // made for every exit code in the theory.
            Assert.Equal(new[] { "/i \"" + msi + "\" /qn /norestart" }, msiexec);
            // Exit codes 0 and 3010 count as installed and clear LastProblem; 1603 leaves the
            // client not installed with a problem set.
            Assert.Equal(installed, s.CloudflareInstalled);
            Assert.Equal(installed, cf.LastProblem == null);
            Assert.Equal(now, s.LastCloudflareAttemptUtc);
            // The package file is gone after the run, whatever the exit code.
            Assert.False(File.Exists(msi));
        }

        [Theory]
        [InlineData(false, CfSubject)]
        [InlineData(true, "CN=Someone, O=Someone Else, C=US")]
        [InlineData(true, null)]
        public void EnsureInstalled_RefusesAPackageNotSignedByCloudflare(bool isTrusted, string signer)
        {
            var cf = Installer();
            cf.ApplyToken(s, Token(), false);
            trusted = isTrusted;
            // The three cases are: untrusted with the right subject, trusted with another subject,
            // and trusted with no subject at all.
            subject = signer;
            cf.EnsureInstalled(s, new CloudflareStatus(), DateTime.UtcNow);
            // The package is still downloaded once; the refusal happens between download and
            // msiexec.
            Assert.Single(downloads);
            Assert.Empty(msiexec);
            Assert.False(s.CloudflareInstalled);
            Assert.Contains("not signed by Cloudflare", cf.LastProblem);
        }

        [Theory]
        [InlineData("false")]
        [InlineData("throw")]
        public void EnsureInstalled_FailedDownload_IsLastProblem_AndRetriedOnlyAfterTheInterval(string how)
        {
            var cf = Installer();
            cf.ApplyToken(s, Token(), false);
            // Replacing the field after Installer() works because of the deferring lambda; both a
            // false result and an exception lead to the same problem text.
            download = (u, p) => { downloads.Add(u); if (how == "throw") throw new IOException("down"); return false; };
            var now = new DateTime(2026, 5, 1, 8, 0, 0, DateTimeKind.Utc);
            cf.EnsureInstalled(s, new CloudflareStatus(), now);
            Assert.Equal("client download failed", cf.LastProblem);
            Assert.Empty(msiexec);

            // Thirty minutes after the failed attempt nothing is fetched; by sixty-one minutes a
            // second download happens, so the retry interval falls between these two points.
            cf.EnsureInstalled(s, new CloudflareStatus(), now.AddMinutes(30));
            Assert.Single(downloads);
            cf.EnsureInstalled(s, new CloudflareStatus(), now.AddMinutes(61));
            Assert.Equal(2, downloads.Count);
        }

        [Theory]
        [InlineData(true, true)]     // client already there: nothing to fetch, state follows it
        [InlineData(false, false)]   // no token staged yet: nothing to enrol with
        [InlineData(false, null)]    // the probe failed: no reading, no install
        public void EnsureInstalled_DoesNotDownload(bool staged, bool? present)
        {
            var cf = Installer();
            if (staged) cf.ApplyToken(s, Token(), true);
            // A null status stands for a probe that gave no reading; otherwise Installed follows
            // the theory's flag.
            var status = present == null ? null : new CloudflareStatus { Installed = present.Value };
            cf.EnsureInstalled(s, status, DateTime.UtcNow);
            Assert.Empty(downloads);
            // The installed flag in the state follows the status only when the probe reported the
            // client as present.
            Assert.Equal(present == true, s.CloudflareInstalled);
        }

        [Fact]
        public void MdmFile_FailedProtect_LeavesMdmXmlAndNoTemp()
        {
            string live = Path.Combine(mdm, "mdm.xml");
            File.WriteAllText(live, "old");
            // Protect now throws, so MdmFile.Write fails after producing the new content but
            // before it replaces the live file.
            MdmFile.Protect = (p, sid) => throw new UnauthorizedAccessException();
            Assert.Throws<UnauthorizedAccessException>(() => MdmFile.Write(live, "new", null));
            // The exception reaches the caller, the old content survives, and mdm.xml is the only
            // file left in the folder.
            Assert.Equal("old", File.ReadAllText(live));
            Assert.Single(Directory.GetFiles(mdm));
        }
    }

    public sealed class BrowserPolicyTests
    {
        private const string Chrome = "SOFTWARE\\Policies\\Google\\Chrome";
        private const string Edge = "SOFTWARE\\Policies\\Microsoft\\Edge";
        /// <summary>
        /// Two origins: A is already in the Chrome list and B is in neither list.
        /// </summary>
        private const string A = "https://sms.customer.example", B = "https://test-sms.customer.example";

        [Fact]
        public void EnsureBridgeAllowList_AddsMissingOrigins_KeepsOthers_ThenReportsNothing()
        {
            var reg = new FakeRegistry();
            string list = Chrome + "\\LocalNetworkAccessAllowedForUrls";
            // The Chrome list is a key whose values are named "1", "2" and so on, each holding one
            // origin.
            reg.SetString(list, "1", "https://intranet.example");
            reg.SetString(list, "2", A);

            var fixes = BrowserPolicies.EnsureBridgeAllowList(reg, new List<string> { A, B });
            // Three fixes: B added to Chrome under the next free name "3", and A and B written to
            // the empty Edge list as "1" and "2"; the unrelated intranet entry is left as it was.
            Assert.Equal(3, fixes.Count);
            Assert.Equal("https://intranet.example", reg.GetString(list, "1"));
            Assert.Equal(B, reg.GetString(list, "3"));
            Assert.Equal(A, reg.GetString(Edge + "\\LocalNetworkAccessAllowedForUrls", "1"));
            Assert.Equal(B, reg.GetString(Edge + "\\LocalNetworkAccessAllowedForUrls", "2"));
            // A second call finds every origin present and reports no fixes.
            Assert.Empty(BrowserPolicies.EnsureBridgeAllowList(reg, new List<string> { A, B }));
        }

        [Fact]
        public void Doh_AppliedOnlyWhereMissingOrChanged_AndRemoved()
        {
            var reg = new FakeRegistry();
            // On an empty registry both the Chrome and the Edge value are written, one fix each; a
            // second call changes nothing.
            Assert.Equal(2, BrowserPolicies.ApplyDoh(reg).Count);
            Assert.Empty(BrowserPolicies.ApplyDoh(reg));
            reg.SetString(Edge, "DnsOverHttpsMode", "automatic");
            // Only the value that was changed back is reported and reset to off.
            Assert.Equal(new[] { "Edge DnsOverHttpsMode" }, BrowserPolicies.ApplyDoh(reg));
            Assert.Equal("off", reg.GetString(Edge, "DnsOverHttpsMode"));

            BrowserPolicies.RemoveDoh(reg);
            // RemoveDoh deletes both values, leaving this registry with no values at all.
            Assert.Empty(reg.Values);
        }
    }
}
