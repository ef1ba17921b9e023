/*
 * Windows service shell: OnStart builds and starts an AgentHost and disposes it if the start
 * throws, while stop and shutdown dispose it after asking the service manager for 20 extra
 * seconds.
 */
using System;
using System.ServiceProcess;

namespace CalteDex
{
    public sealed class AgentService : ServiceBase
    {
        public const string Name = "CalteDex";
        private AgentHost host;

        public AgentService()
        {
            ServiceName = Name;
            CanStop = true;
            CanShutdown = true;
        }

        protected override void OnStart(string[] args)
        {
            host = AgentHost.Create();
            try { host.Start(); }
            catch (Exception) { host.Dispose(); host = null; throw; }
        }

        protected override void OnStop()
        {
            // Clearing the field first makes a second stop call do nothing.
            var h = host; host = null;
            if (h == null) return;
            RequestAdditionalTime(20000);
            h.Dispose();
        }

        protected override void OnShutdown()
        {
            OnStop();
        }
    }
}
