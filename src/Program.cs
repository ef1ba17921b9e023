/*
 * The process entry point, which picks the mode from the command line. Main passes the real
 * console, the service runner and the host factories into Run, and Run selects a path. With no
 * argument the process runs as a service. The version switch prints the version; the once switch
 * runs a single cycle; the console switch runs the agent until Enter is pressed; the uninstalling
 * switch sends one report. Exit codes are 0 for success, 1 for a failure or a running service, and
 * 2 for usage errors.
 */
using System;
using System.IO;

namespace CalteDex
{
    public static class Program
    {
        private const string Usage = "Usage: CalteDex.exe [--console | --once | --uninstalling | --version]\r\n" +
            "Without arguments the program runs as the CalteDex Windows service.";

        public static int Main(string[] args)
        {
            // The read-only host factory is used for the interactive diagnostic modes. The
            // uninstall report uses the normal factory.
            return Run(args, Environment.UserInteractive,
                Console.Out, Console.Error,
                () => AgentHost.Create(),
                () => System.ServiceProcess.ServiceBase.Run(new AgentService()),
                Console.ReadLine, AgentHost.ServiceIsRunning,
                () => AgentHost.Create(diagnostic: true));
        }

        // The seams are delegates rather than DI: a service host has no console, which is why
        // console I/O must only be reached from the interactive branches.
        public static int Run(string[] args, bool interactive,
            TextWriter output, TextWriter error,
            Func<AgentHost> create, Action runService, Func<string> readLine,
            Func<bool> serviceRunning = null, Func<AgentHost> createDiagnostic = null)
        {
            // No argument means the service, however this process was started: an install missing its
            // ImagePath argument, or a start by anything that supplies none, must run today's agent
            // rather than exiting 2 immediately. A console user still gets the usage text.
            if (args.Length == 0)
            {
                if (interactive) { error.WriteLine(Usage); return 2; }
                runService();
                return 0;
            }
            // Arguments match exactly and case-sensitively, and only one is allowed. Any extra
            // argument or unknown switch prints the usage text and returns 2.
            if (args.Length > 1) { error.WriteLine(Usage); return 2; }

            switch (args[0])
            {
                case "--version":
                    output.WriteLine(AgentHost.Version);
                    return 0;
                case "--once":
                    // Two cycles must not race on the device state.
                    if (serviceRunning != null && serviceRunning())
                    {
                        error.WriteLine("CalteDex: the CalteDex service is running; stop it first.");
                        return 1;
                    }
                    try
                    {
                        // Falls back to the normal factory when no diagnostic factory is supplied.
                        // If serviceRunning is null, the running-service check is skipped
                        // entirely.
                        using (AgentHost h = (createDiagnostic ?? create)())
                            h.Core.Cycle();
                        return 0;
                    }
                    catch (Exception e) { error.WriteLine("CalteDex: " + e.Message); return 1; }
                case "--console":
                    // Destructive commands must not race a copy of the service.
                    if (serviceRunning != null && serviceRunning())
                    {
                        error.WriteLine("CalteDex: the CalteDex service is running; stop it first.");
                        return 1;
                    }
                    try
                    {
                        using (AgentHost h = (createDiagnostic ?? create)())
                        {
                            h.Start();
                            output.WriteLine("CalteDex running. Press Enter to stop.");
                            // The host runs until readLine returns. Leaving the using block then
                            // disposes it.
                            readLine();
                        }
                        return 0;
                    }
                    catch (Exception e) { error.WriteLine("CalteDex: " + e.Message); return 1; }
                // Best effort: any failure to create the host or send the report is swallowed, and
                // the process still exits 0.
                case "--uninstalling":
                    try
                    {
                        using (AgentHost h = create())
                            h.Core.ReportUninstalling();
                    }
                    catch (Exception) { }
                    return 0;
                default:
                    error.WriteLine(Usage);
                    return 2;
            }
        }
    }
}
