/*
 * Sets process-wide Windows Forms defaults before any window is created: visual styles, GDI text
 * rendering and, where the framework has it (not .NET Framework 4.8), system-aware DPI scaling.
 */
using System.Windows.Forms;

namespace FD2Configuration
{
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
#if !NETFRAMEWORK
            Application.SetHighDpiMode(HighDpiMode.SystemAware);
#endif
        }
    }
}
