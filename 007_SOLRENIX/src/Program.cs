/*
 * Starts the controller from an XML configuration and keeps it running until a shutdown signal
 * arrives. Main first loads the configuration into General.configuration. It then builds, in this
 * order, the dispenser, car-wash and reader managers, the ATG list, and the GUI and POS channels,
 * and polls the shared active flag. SIGINT and SIGTERM clear that flag through Shutdown, after
 * which the channels and the dispenser and reader managers are closed. A configuration that cannot
 * be loaded returns 1 at once; a failure while building the parts also returns 1, but only after
 * closing whatever was built.
 */
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Xml;
using AlteRel;
using SOLRENIX.POSProtocolHandlers;

namespace SOLRENIX
{
    /// <summary>
    /// The controller's start: loads the configuration (001's config.xml, or the file named by the
    /// first argument), starts each manager and the GUI port, and runs until Ctrl+C or SIGTERM
    /// clears active, which ends every side's loop.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Written by the signal handler's thread and polled by Main's loop; volatile keeps the
        /// loop from reading a stale true.
        /// </summary>
        public static volatile bool active;
        public static string logfile = "SOLRENIX.log";
        public static string[] availableSerialPorts = Array.Empty<string>();
        public static string JSON_DIRECTORY_NAME = Path.Combine(AppContext.BaseDirectory, "json");

        public static GeneralDispenserManager GDM;
        public static GeneralReaderManager GRM;
        public static List<Models.ATG> ATGs = new List<Models.ATG>();
        internal static GeneralCarWashManager GCWM;
        /// <summary>
        /// The car-wash requests of the POS protocols, each for the car wash of its id.
        /// </summary>
        internal static PccCarWashCommandService CarWashCommands = new PccCarWashCommandService(id => GCWM?.GetCarWash(id) is { } carWash ? new PccCarWashTarget(carWash) : null);

        public static int Main(string[] args)
        {
            // A first argument replaces the default path completely; any further arguments are
            // ignored.
            string configFile = args.Length > 0 ? args[0]
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "FuelDirect2", "config.xml");

            // Both registrations are disposed when Main returns, which is after the close sequence
            // has run.
            using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, Shutdown);
            using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Shutdown);

            active = true;
            Utils.LogAndPrintMsg($"SOLRENIX {General.version} starting with {configFile}", logfile);
            try
            {
                General.configuration = new XmlDocument();
                General.configuration.Load(configFile);
            }
            catch (Exception ex)
            {
                Utils.LogAndPrintMsg("Cannot load the configuration " + configFile, logfile, ex);
                active = false;
                return 1;
            }
            // Besides the system's serial port names, every entry of /dev/pts is offered, so
            // pseudo-terminals can be chosen as ports; where that folder does not exist, only the
            // named ports remain.
            availableSerialPorts = SerialPort.GetPortNames().Concat(Directory.Exists("/dev/pts") ? Directory.GetFiles("/dev/pts") : Array.Empty<string>()).ToArray();
            Directory.CreateDirectory(JSON_DIRECTORY_NAME);

            GUIChannel gui = null;
            var posChannels = new List<POSChannel>();
            int exitCode = 0;
            try
            {
                // each manager reads its own elements of General.configuration
                GDM = new GeneralDispenserManager();
                GCWM = new GeneralCarWashManager();
                GRM = new GeneralReaderManager();
                // ATG elements are matched by exact name through XPath, while GUI and POS below
                // are matched after trimming and upper-casing, so <gui> and <Pos> count too.
                foreach (XmlNode atgNode in General.configuration.DocumentElement.SelectNodes("ATG")) ATGs.Add(new Models.ATG(atgNode));
                foreach (XmlNode node in General.configuration.DocumentElement.ChildNodes)
                {
                    if (node.Name.Trim().ToUpper() == "GUI") gui = new GUIChannel(node);
                    if (node.Name.Trim().ToUpper() == "POS") posChannels.Add(new POSChannel(node));
                }
            }
            catch (Exception ex)
            {
                Utils.LogAndPrintMsg("SOLRENIX failed to start", logfile, ex);
                active = false;
                exitCode = 1;
            }

            // When startup failed, active is already false, so the loop is skipped and only the
            // close sequence below runs.
            while (active)
            {
                Thread.Sleep(100);
            }

            // The null checks cover parts that were never built because startup stopped before
            // reaching them.
            gui?.Close();
            posChannels.ForEach(p => p.Close());
            GDM?.Close();
            GRM?.Close();
            Utils.LogAndPrintMsg("SOLRENIX stopped", logfile);
            return exitCode;
        }

        private static void Shutdown(PosixSignalContext context)
        {
            // Cancelling the default action keeps the process alive, so Main's loop can see active
            // go false and close everything before returning.
            context.Cancel = true;
            active = false;
        }
    }
}
