using System;
using System.IO;
using System.Threading;
using Norvinia.Configuration;
using Norvinia.Diagnostics;

namespace netco
{
    /// <summary>
    /// Start of a NETCO process: reads the command line and settings, creates the interface and
    /// the service, and serves until the service is shut down.
    /// </summary>
    public abstract class CoreBase
    {
        public string defaultSoftwareName = "";
        public string defaultProcessName = "";
        public int defaultPort;
        public int defaultTracePort;
        public int defaultIchIfWorkThreads;
        public int defaultIchIfComplThreads;

        public IchInterface ichIf;
        public FlexSettings settings;
        public NetcoServiceBase service;

        public abstract void PrintLogo();

        public abstract void PrintHelpAppSpecific(string progname);

        public abstract void StartTheService(bool runAsService);

        /// <summary>
        /// Returns the exit code: 0 after --help or a shutdown, 1 when the port can't be served.
        /// </summary>
        public int Run(string[] args)
        {
            PrintLogo();
            if (Array.IndexOf(args, "--help") >= 0)
            {
                PrintHelp(Path.GetFileName(AppDomain.CurrentDomain.FriendlyName));
                return 0;
            }

            settings = new FlexSettings(args, defaultProcessName + ".json");
            Trace.SetTracePort(int.Parse(settings.GetSetting("traceport", defaultTracePort.ToString())));
            ThreadPool.SetMinThreads(defaultIchIfWorkThreads, defaultIchIfComplThreads);
            int port = int.Parse(settings.GetSetting("port", defaultPort.ToString()));
            ichIf = new IchInterface(port, settings.GetSetting("customheaderenable", "true").ToLower() != "false");
            StartTheService(false);
            try
            {
                ichIf.Start();
            }
            catch (Exception e)
            {
                Trace.Error("CoreBase.Run( ) - listening on port " + port + " failed: " + e.Message);
                return 1;
            }
            Trace.Info(defaultSoftwareName + " '" + settings.GetSetting("processname", defaultProcessName) + "' listening on http://*:" + port + "/");
            ichIf.WaitForStop();
            return 0;
        }

        private void PrintHelp(string progname)
        {
            FlexConsole.WriteLine("Usage: mono " + progname + " [options]");
            FlexConsole.WriteLine(" ");
            FlexConsole.WriteLine("--help                           Show this help");
            FlexConsole.WriteLine("--settings <file>                Settings file (JSON). Default \"" + defaultProcessName + ".json\"");
            FlexConsole.WriteLine("--port <n>                       HTTP port. Default " + defaultPort);
            FlexConsole.WriteLine("--processname <name>             Process name. Default \"" + defaultProcessName + "\"");
            FlexConsole.WriteLine("--traceport <n>                  UDP trace port on 127.0.0.1. Default " + defaultTracePort);
            FlexConsole.WriteLine("--<setting> <value>              Any other setting of the settings file");
            PrintHelpAppSpecific(progname);
        }
    }
}
