/*
 * Sets up the intercom hub process by overriding CoreBase hooks. The constructor fills the default
 * name, process name, ports and thread counts. The print methods write the banner and the hub's
 * own command-line help. StartTheService builds a CybeBexService from the ichIf and settings
 * fields.
 */
using Norvinia.Diagnostics;

namespace netco
{
    // =============================================   Core
    internal class Core : CoreBase
    {
        public static string ComponentName = "NETCO-ICH";
        public static string ComponentFullName = "NETCO System Intercom Hub (ICH)";

        /// <summary>
        /// The base constructor runs before this body, so each default assigned here replaces
        /// whatever value CoreBase gave the same field.
        /// </summary>
        public Core()
            : base()
        {
            defaultSoftwareName = ComponentName;
            defaultProcessName = "ich_0";       // Intercom Hub
            defaultPort = 8100;          // Intercom Hub port
            defaultTracePort = 20000;
            defaultIchIfWorkThreads = 18;
            defaultIchIfComplThreads = 12;
        }

        public override void PrintLogo()
        {
            FlexConsole.WriteLine("  ");
            FlexConsole.WriteLine("  " + ComponentFullName);
            // A regular string, not a verbatim one, so each backslash is escaped; a single unescaped
            // backslash would change the banner or fail to compile.
            FlexConsole.WriteLine("\r\n  _   _ _____ _____ ____ ___    ___ ____ _   _ \r\n | \\ | | ____|_   _/ ___/ _ \\  |_ _/ ___| | | |\r\n |  \\| |  _|   | || |  | | | |  | | |   | |_| |\r\n | |\\  | |___  | || |__| |_| |  | | |___|  _  |\r\n |_| \\_|_____| |_| \\____\\___/  |___\\____|_| |_|\r\n  ");
        }

        /// <summary>
        /// The defaults named in this help text are only printed here; nothing in this class
        /// assigns them.
        /// </summary>
        public override void PrintHelpAppSpecific(string progname)
        {
            FlexConsole.WriteLine(" ");
            FlexConsole.WriteLine("--sec_db_processname <procname>  Set security DS DB process name. Default \"ds_0\"");
            FlexConsole.WriteLine("--sec_db_address <url>           Set security DS DB process url address.");
            FlexConsole.WriteLine("                                 Default \"http://localhost:8103/\"");
            FlexConsole.WriteLine("--customheaderenable true*|false Custom HTTP REQ/RES headers enable/disable");
        }

        /// <summary>
        /// The runAsService flag plays no part here; the service is built the same way either way,
        /// from the ichIf and settings fields.
        /// </summary>
        public override void StartTheService(bool runAsService) 
        {
            this.service = new CybeBexService(ichIf, settings);
        }
    }  // class Core
}
