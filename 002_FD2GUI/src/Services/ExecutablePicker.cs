/*
 * Asks the user, through Avalonia's storage provider, for the tool's executable and returns its
 * local path, or an empty string when nothing usable was chosen. On macOS it first shows a folder
 * picker so that an .app bundle can be chosen directly, and any other result there falls through
 * to the ordinary file picker. The file picker's first filter changes with the running OS.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;

namespace FD2GUI.Services
{
    public static class ExecutablePicker
    {
        public static async Task<string> PickExecutableAsync(IStorageProvider storage, string title)
        {
            if (IsMac())
            {
                var folder = await storage.OpenFolderPickerAsync(
                    new FolderPickerOpenOptions
                    {
                        Title = title + " (.app bundle optional)",
                        AllowMultiple = false
                    });

                if (folder is { Count: > 0 })
                {
                    var app = folder[0].TryGetLocalPath();

                    // Only a folder whose local path ends in .app, in any letter case, is
                    // accepted; a cancelled picker, a plain folder or a folder without a local
                    // path leads on to the file picker.
                    if (!string.IsNullOrWhiteSpace(app)
                        && app.EndsWith(".app", StringComparison.OrdinalIgnoreCase))
                    {
                        return app;
                    }
                }
            }

            var options = new FilePickerOpenOptions
            {
                Title = title,
                AllowMultiple = false,
                FileTypeFilter = new List<FilePickerFileType>
                {
                    new("Executable")
                    {
                        Patterns = IsWindows()
                            ? new[] { "*.exe", "*.dll" }
                            : IsMac()
                                ? new[] { "*.dll", "*" }
                                : new[] { "*", "*.dll" }
                    },
                    new("All files") { Patterns = new[] { "*" } }
                }
            };

            var files = await storage.OpenFilePickerAsync(options);

            if (files is { Count: > 0 })
            {
                var p = files[0].TryGetLocalPath();
                if (!string.IsNullOrWhiteSpace(p)) return p;
            }

            // An empty string, never null, means the pick was cancelled or had no local path.
            return string.Empty;
        }

        private static bool IsWindows() =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

        private static bool IsMac() =>
            RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
    }
}
