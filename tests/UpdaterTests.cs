/*
 * Tests of the updater program, fed the arguments UpdateLauncher itself writes, with its verdict
 * read back by UpdateLauncher.PickUpResult. msiexec, the service check, the wait and the product
 * lookup are the program's seams.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Xunit;
using UpdaterProgram = CalteDex.Updater.Program;

namespace CalteDex.Tests
{
    public class UpdaterTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so this list starts empty every time.
        /// </summary>
        readonly List<string> calls = new List<string>();

        /// <summary>
        /// Points each static seam at a recorder, so no test runs msiexec, waits or sleeps for
        /// real; by default msiexec returns 0 and the service reports running.
        /// </summary>
        public UpdaterTests()
        {
            UpdaterProgram.RunMsiexec = a => { calls.Add("msiexec " + a); return 0; };
            UpdaterProgram.ServiceRuns = t => { calls.Add("wait " + t.TotalSeconds); return true; };
            UpdaterProgram.Sleep = s => calls.Add("sleep " + s);
            UpdaterProgram.ProductCode = () => "{11111111-2222-3333-4444-555555555555}";
        }

        // Splits a command line the way the Windows runtime does for these arguments: spaces
        // outside quotes, quotes dropped.
        static string[] Split(string line) =>
            Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Cast<Match>().Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToArray();

        /// <summary>
        /// Rows: no arguments, --update with one argument too few and one too many, --uninstall
        /// with no delay, a negative delay and a non-number, and a verb the program does not take;
        /// each must print usage, return 2 and call no seam.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("--update a.msi b.msi 1.1.0 id")]
        [InlineData("--update a.msi b.msi 1.1.0 id r.json extra")]
        [InlineData("--uninstall")]
        [InlineData("--uninstall -5")]
        [InlineData("--uninstall soon")]
        [InlineData("--install a.msi")]
        public void BadArgumentsPrintUsageAndExit2(string line)
        {
            var err = new StringWriter();
            Assert.Equal(2, UpdaterProgram.Run(Split(line), err));
            Assert.Contains("Usage", err.ToString());
            Assert.Empty(calls);
        }

        // Tick hands the pending package to the updater; the updater's verdict must settle the
        // same "updating" record through PickUpResult.
        [Theory]
        [InlineData(0, true, 0, "updated", 0, "version 1.1.0 installed")]
        [InlineData(3010, true, 0, "updated", 0, "version 1.1.0 installed")]
        [InlineData(1603, true, 0, "rollback", 1, "failed to install (msiexec 1603); rolled back")]
        [InlineData(0, false, 0, "rollback", 1, "the service did not start; rolled back")]
        [InlineData(1603, true, 1603, "failed", 1, "rollback failed (msiexec 1603)")]
        public void UpdateVerdictSettlesTheUpdatingRecord(int install, bool runs, int rollback, string status, int exit, string detail)
        {
            // msiexec codes 0 and 3010 both count as a good install; 1603, or a service that does
            // not start after a good install, brings in the rollback package; a rollback that also
            // returns 1603 leaves the record failed. Only the updated rows exit 0.
            using (var dir = new TempDir())
            {
                byte[] msi = new byte[] { 1, 2, 3, 4 };
                string pkg = dir.File("CalteDexSetup-1.1.0.msi"), prev = dir.File("CalteDexSetup-1.0.0.msi");
                File.WriteAllBytes(pkg, msi);
                File.WriteAllBytes(prev, new byte[] { 9 });
                string sha;
                using (var h = SHA256.Create()) sha = BitConverter.ToString(h.ComputeHash(msi)).Replace("-", "").ToLowerInvariant();
                // The signer delegate returns the same forty-character thumbprint as the config,
                // so the signature check passes.
                string thumb = new string('A', 40), id = Guid.NewGuid().ToString("D"), args = null;
                var cfg = new AgentConfig { UpdateSignerThumbprint = thumb };
                // The package is already in the cache folder; the launch delegate keeps the
                // argument line Tick builds and returns null.
                var launcher = new UpdateLauncher(cfg, new FakeHttp(), new ListLog(), () => DateTime.UtcNow, () => DateTime.MinValue, "1.0.0",
                    (u, p) => false, a => { args = a; return null; });
                launcher.CacheDir = dir.Path;
                launcher.TrustedSignerOf = p => thumb;
                launcher.HasCabinet = p => true;
                // HasCabinet reports true and PreviousMsi names prev, so the earlier package is
                // the rollback target.
                launcher.PreviousMsi = () => prev;
                var s = new AgentState();
                s.Executed.Add(new CommandRecord { Id = id, Status = "updating", AtUtc = DateTime.UtcNow });
                // The pending update matches the file on disk by version, hash and size, and
                // shares its Id with the updating record that PickUpResult must settle.
                s.PendingUpdate = new PendingUpdate { Id = id, Version = "1.1.0", Sha256 = sha, Size = msi.Length, ReceivedUtc = DateTime.UtcNow };
                launcher.Tick(s);
                Assert.NotNull(args);

                // From here msiexec returns install when given the new package's path and rollback
                // for any other, so one delegate drives both steps.
                UpdaterProgram.RunMsiexec = a => { calls.Add("msiexec " + a); return a.Contains(pkg) ? install : rollback; };
                UpdaterProgram.ServiceRuns = t => { calls.Add("wait"); return runs; };
                Assert.Equal(exit, UpdaterProgram.Run(Split(args), new StringWriter()));
                // The new package is installed first, quietly and without a restart.
                Assert.Equal("msiexec /i \"" + pkg + "\" /qn /norestart", calls[0]);
                // The rollback package goes on exactly when the install or the start failed.
                Assert.Equal(status != "updated", calls.Contains("msiexec /i \"" + prev + "\" /qn /norestart"));

                // PickUpResult reads the verdict the updater wrote, settles the single record in
                // place, and the next assertion checks that update-result.json is gone.
                Assert.True(launcher.PickUpResult(s));
                CommandRecord r = s.Executed.Single();
                Assert.Equal(status, r.Status);
                Assert.Contains(detail, r.Detail);
                Assert.False(File.Exists(dir.File("update-result.json")));
            }
        }

        /// <summary>
        /// Rows: a known product that msiexec removes with 0 gives exit 0; the same product with
        /// msiexec 1603 gives exit 1; no installed product gives exit 1 with no msiexec call.
        /// </summary>
        [Theory]
        [InlineData("{11111111-2222-3333-4444-555555555555}", 0, 0)]
        [InlineData("{11111111-2222-3333-4444-555555555555}", 1603, 1)]
        [InlineData(null, 0, 1)]
        public void UninstallWaitsThenRemovesTheInstalledProduct(string product, int code, int exit)
        {
            string args = null;
            // StartUninstall passes its argument line to the launch delegate; the updater must
            // then sleep UninstallDelaySeconds before anything else.
            new UpdateLauncher(new AgentConfig(), new FakeHttp(), new ListLog(), () => DateTime.UtcNow, () => DateTime.UtcNow, "1.0.0",
                (u, p) => false, a => { args = a; return null; }).StartUninstall();
            UpdaterProgram.ProductCode = () => product;
            UpdaterProgram.RunMsiexec = a => { calls.Add("msiexec " + a); return code; };
            Assert.Equal(exit, UpdaterProgram.Run(Split(args), new StringWriter()));
            var expected = new List<string> { "sleep " + UpdateLauncher.UninstallDelaySeconds };
            if (product != null) expected.Add("msiexec /x " + product + " /qn /norestart");
            // Comparing the whole list also shows that no service wait is recorded during an
            // uninstall.
            Assert.Equal(expected, calls);
        }
    }
}
