// SKELETON: to be written (issue 4).
using System;
using System.Collections.Generic;
namespace CalteDex
{
    public sealed class SmsClient
    {
        public SmsClient(IHttp http, AgentConfig cfg, ILog log) { }
        public static bool SecretValid(string secret) { throw new NotImplementedException(); }
        public bool RegisterSites(AgentState s, string computerName, string windowsUser, string version) { throw new NotImplementedException(); }
        public List<SiteReply> Heartbeat(AgentState s, Func<long, byte[]> body, Func<DateTime> utcNow) { throw new NotImplementedException(); }
    }
}
