/*
 * Sets process-wide Windows Forms defaults before any window is created: visual styles, GDI text
 * rendering and system-aware DPI scaling.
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
            Application.SetHighDpiMode(HighDpiMode.SystemAware);
        }
    }
}
