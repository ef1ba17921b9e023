// SKELETON: to be written (issue 5).
using System;
namespace CalteDex
{
    public sealed class CloudflareInstaller
    {
        public CloudflareInstaller(AgentConfig cfg, ILog log, Func<string, string, bool> download, Func<string, int> runMsiexec) { }
        public static bool DownloadFile(string url, string path) { throw new NotImplementedException(); }
        public static int RunMsiexec(string args) { throw new NotImplementedException(); }
        public string LastProblem { get; private set; }
        public string ReportFingerprint(AgentState s, out bool drifted) { throw new NotImplementedException(); }
        public void ApplyToken(AgentState s, CloudflareToken token, bool installed) { throw new NotImplementedException(); }
        public void EnsureInstalled(AgentState s, CloudflareStatus status, DateTime utcNow) { throw new NotImplementedException(); }
    }
}
