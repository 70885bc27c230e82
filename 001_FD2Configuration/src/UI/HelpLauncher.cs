using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace FD2Configuration.UI
{
    public static class HelpLauncher
    {
        public static void Open()
        {
            try
            {
                var baseDir = AppDomain.CurrentDomain.BaseDirectory;

                // Primary location (ship in Resources/)
                var helpPath = Path.Combine(baseDir, "Resources", "helper.html");

                // Fallbacks in case the app was re-partitioned or is run from another folder
                if (!File.Exists(helpPath))
                {
                    var fallbacks = new[]
                    {
                    Path.Combine(baseDir, "helper.html"),
                    Path.Combine(baseDir, "Docs", "helper.html"),
                };
                    foreach (var candidate in fallbacks)
                    {
                        if (File.Exists(candidate)) { helpPath = candidate; break; }
                    }
                }

                if (!File.Exists(helpPath))
                {
                    MessageBox.Show(
                        "Help file not found. Expected 'helper.html' in Resources/, Docs/, or next to the EXE.",
                        "Help Not Found", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Let Windows choose the default browser. Mono (6.6 on) no longer hands a document
                // to the desktop's opener, so on Linux xdg-open is started by name.
                Process.Start(Environment.OSVersion.Platform == PlatformID.Unix
                    ? new ProcessStartInfo("xdg-open", "\"" + helpPath + "\"") { UseShellExecute = false }
                    : new ProcessStartInfo { FileName = helpPath, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Unable to open help: {ex.Message}", "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
