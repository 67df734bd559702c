/*
 * Configures and starts the controller host: the constructor fills the protected defaults that
 * CoreBase holds (software name, process name, ports, thread counts), PrintLogo writes the startup
 * banner, and StartTheService builds a NetcoService from the base's ichIf and settings. The
 * service object is kept in the inherited service field, so it is created only when the base
 * decides to start the service.
 */
using Norvinia.Configuration;
using Norvinia.Diagnostics;
using System.ServiceProcess;

namespace netco
{
    internal class Core : CoreBase
    {
        /// <summary>
        /// Public static and writable, and copied into defaultSoftwareName by the constructor, so a
        /// change made after construction does not reach that default.
        /// </summary>
        public static string ComponentName = "NETCO-CONTROLLER";
        public static string ComponentFullName = "NETCO Controller";

        /// <summary>
        /// These assignments only set defaults; values from settings or the command line may
        /// replace them later.
        /// </summary>
        public Core()
        {
            defaultSoftwareName = ComponentName;
            defaultProcessName = "controller_0";
            defaultPort = 8120;
            defaultTracePort = 31000;

            defaultIchIfWorkThreads = 8;
            defaultIchIfComplThreads = 8;
        }

        /// <summary>
        /// Prints the full name on its own line, then the banner.
        /// </summary>
        public override void PrintLogo()
        {
            FlexConsole.WriteLine("  ");
            FlexConsole.WriteLine("  " + ComponentFullName);
            FlexConsole.WriteLine("\r\n" +
                "  _   _ _____ _____ ____ ___   \r\n" +
                " | \\ | | ____|_   _/ ___/ _ \\   ----------\r\n" +
                " |  \\| |  _|   | || |  | | | |  CONTROLLER\r\n" +
                " | |\\  | |___  | || |__| |_| |  \r\n" +
                " |_| \\_|_____| |_| \\____\\___/   ----------\r\n" +
                "  ");
        }

        /// <summary>
        /// Left empty, so help output has no controller-specific lines.
        /// </summary>
        public override void PrintHelpAppSpecific(string progname)
        {
        }

        public override void StartTheService(bool runAsService)
        {
            this.service = new NetcoService(ichIf, settings);
            // note: parameter 'runAsService' is obsolete not used for anything - runAsService info is already in ichif
        }
    }
}
