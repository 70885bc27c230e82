/*
 * Starts the configuration tool: Windows Forms defaults, then the protocol registry (before any
 * grid is built, since the grids take their choices from it), then the data folder, then the main
 * window. An optional first argument names another config file to open and save instead of
 * Paths.ConfigFile, so the tool and the controller can share a file outside that folder.
 */
namespace FD2Configuration
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            ApplicationConfiguration.Initialize();
            ProtocolRegistry.InitializeFromAssembly();
            if (args.Length == 0)
            {
                Paths.EnsureDataRoot();
            }

            Application.Run(new MainForm(args.Length > 0 ? args[0] : Paths.ConfigFile));
        }
    }
}
