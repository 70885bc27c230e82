/*
 * Starts, detects and stops the dispenser service process on Windows, macOS or Linux.
 * StartIfNeededAsync chooses a launch method from the platform and file extension. It stores the
 * started Process and its path in two shared fields, then waits one second to catch an immediate
 * exit. Each failure returns false, with the reason in LastError. StopAll uses the same fields to
 * kill the launched process and anything matching its path or name, then clears them, so a later
 * StopAll falls back to the known names. External commands run through TryStartWait, which
 * swallows errors and waits only briefly.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Principal;
using System.IO;

namespace FD2GUI.Services
{
    /// <summary>
    /// Start and stop should go through the same instance, because StopAll targets only what the
    /// last start recorded in launched and launchedPath.
    /// </summary>
    public sealed class FdsProcessService
    {
        /// <summary>
        /// StartIfNeededAsync resets this at the start of each call and sets it before every false
        /// return, so after a failure it always holds a reason.
        /// </summary>
        public string LastError { get; private set; } = string.Empty;
        /// <summary>
        /// The process object returned by the most recent launch. On macOS .app launches it is the
        /// /usr/bin/open process rather than the app itself.
        /// </summary>
        private Process? launched;
        /// <summary>
        /// The path that was actually executed, which is the resolved executable on macOS and
        /// Linux. StopAll uses it for path and image-name kills.
        /// </summary>
        private string? launchedPath;

        // Known executable base names (no extension). Add more as you see them in Task Manager.
        private static readonly string[] DefaultNames = new[]
        {
            "FDSharp", "SOLRENIX", "FuelDirect2", "FuelDirect", "dispenserfds", "fd2service"
        };

        public bool IsRunning()
        {
            return IsRunningByNames(DefaultNames);
        }

        /// <summary>
        /// A match on any single name is enough; an exception for one name is swallowed and the
        /// loop moves on to the next name.
        /// </summary>
        public bool IsRunningByNames(string[] names)
        {
            // A null or empty array falls back to DefaultNames, so callers cannot accidentally get
            // a constant false.
            var list = (names is { Length: > 0 }) ? names : DefaultNames;
            for (int i = 0; i < list.Length; i++)
            {
                try
                {
                    // GetProcessesByName matches the name without extension, which is why the list
                    // holds base names such as "SOLRENIX" rather than "SOLRENIX.exe".
                    var procs = Process.GetProcessesByName(list[i]);
                    if (procs != null && procs.Length > 0) return true;
                }
                catch { /* ignore and keep checking others */ }
            }
            return false;
        }

        /// <summary>
        /// Starts FD. On Windows: allows .exe, scripts and shortcuts; asks for elevation when requested and not already admin.
        /// On macOS: allows .app bundle or a native executable; attempts to un-quarantine when needed.
        /// </summary>
        public async Task<bool> StartIfNeededAsync(string fullPath, bool requireAdminWindows, CancellationToken ct)
        {
            LastError = string.Empty;

            // When a known-name process is already running, the call returns true without
            // launching, unless the path contains "Configuration"; such a path is launched even
            // alongside a running instance.
            if (IsRunning() && !fullPath.Contains("Configuration")) return true;

            if (string.IsNullOrWhiteSpace(fullPath))
            {
                LastError = "No SOLRENIX path configured.";
                return false;
            }

            // Determine working dir as the parent of the given path
            string wd = WorkingDirFor(fullPath);
            // The extension is lowercased so that "RUN.BAT" and "run.bat" pick the same branch.
            string ext = SafeLower(Path.GetExtension(fullPath));

            try
            {
                // Windows, macOS and Linux each set launched and launchedPath in their own way.
                // All three then share the null check and the one-second exit check after the
                // branches.
                if (IsWindows())
                {
                    // Support: .exe, .bat, .cmd, .ps1, .lnk
                    bool needsShell = ext == ".bat" || ext == ".cmd" || ext == ".lnk" || ext == ".ps1" || requireAdminWindows;

                    ProcessStartInfo psi;

                    // This check comes before needsShell, so a .ps1 always runs through
                    // powershell.exe without shell execute, and requireAdminWindows adds no runas
                    // here.
                    if (ext == ".ps1")
                    {
                        // Run PowerShell scripts directly
                        psi = new ProcessStartInfo("powershell.exe")
                        {
                            ArgumentList = { "-ExecutionPolicy", "Bypass", "-File", fullPath },
                            UseShellExecute = false,
                            WorkingDirectory = wd,
                            CreateNoWindow = true
                        };
                    }
                    else if (needsShell)
                    {
                        // Shell execute lets Windows open .bat, .cmd and .lnk files through their
                        // file associations, and it is required for the runas verb below.
                        psi = new ProcessStartInfo(fullPath)
                        {
                            UseShellExecute = true,
                            WorkingDirectory = wd
                        };
                        // Elevation is only requested when the caller asks for it and the current
                        // user is not already in the Administrators role, so an elevated GUI
                        // starts the service without a prompt.
                        if (requireAdminWindows && !IsWindowsAdmin())
                            psi.Verb = "runas";
                    }
                    else
                    {
                        psi = new ProcessStartInfo(fullPath)
                        {
                            UseShellExecute = false,
                            WorkingDirectory = wd,
                            CreateNoWindow = true
                        };
                    }

                    // Process.Start can return null, for example when shell execute starts no new
                    // process. That case is reported after the platform branches.
                    launched = Process.Start(psi);
                    launchedPath = fullPath;
                }
                else if (IsMac())
                {
                    // Support: .app directories, or native executable
                    if (Directory.Exists(fullPath) && SafeLower(Path.GetExtension(fullPath)) == ".app")
                    {
                        // The -n flag makes open start a new instance of the bundle even if one is
                        // already open.
                        var open = new ProcessStartInfo("/usr/bin/open")
                        {
                            ArgumentList = { "-n", fullPath },
                            UseShellExecute = false,
                            CreateNoWindow = true,
                            WorkingDirectory = fullPath
                        };

                        launched = Process.Start(open);
                        launchedPath = fullPath;
                    }
                    else
                    {
                        // Executable path; remove quarantine and ensure +x permission
                        string exec = ResolveExecutable(fullPath);
                        if (string.IsNullOrWhiteSpace(exec))
                        {
                            LastError = "Executable not found.";
                            return false;
                        }

                        // Remove quarantine flag
                        if (!exec.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                        {
                            // The quarantine attribute is removed recursively and the file is made
                            // executable. Both commands run best-effort, each waiting at most 1500
                            // ms, and failures are ignored.
                            TryStartWait("/usr/bin/xattr", "-dr", "com.apple.quarantine", exec);
                            TryStartWait("/bin/chmod", "+x", exec);
                        }

                        // Check if the file is a .dll and run using 'dotnet'
                        if (exec.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                        {
                            // A .dll is treated as a framework-dependent assembly and run through
                            // the dotnet host found on PATH.
                            var psi = new ProcessStartInfo("dotnet")
                            {
                                ArgumentList = { exec },
                                UseShellExecute = false,
                                WorkingDirectory = wd,
                                CreateNoWindow = true
                            };
                            launched = Process.Start(psi);
                        }
                        else
                        {
                            var psi = new ProcessStartInfo(exec)
                            {
                                UseShellExecute = false,
                                WorkingDirectory = wd,
                                CreateNoWindow = true
                            };
                            launched = Process.Start(psi);
                        }

                        launchedPath = exec;
                    }
                }
                else // Linux or other *nix
                {
                    // A directory or a missing file resolves to an empty string and stops here
                    // with "Executable not found."
                    string exec = ResolveExecutable(fullPath);
                    if (string.IsNullOrWhiteSpace(exec))
                    {
                        LastError = "Executable not found.";
                        return false;
                    }

                    // Ensure +x permission
                    if (!exec.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                    {
                        TryStartWait("/bin/chmod", "+x", exec);
                    }

                    // Check if the file is a .dll and run using 'dotnet'
                    if (exec.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                    {
                        var psi = new ProcessStartInfo("dotnet")
                        {
                            ArgumentList = { exec },
                            UseShellExecute = false,
                            WorkingDirectory = wd,
                            CreateNoWindow = true
                        };
                        launched = Process.Start(psi);
                    }
                    else
                    {
                        var psi = new ProcessStartInfo(exec)
                        {
                            UseShellExecute = false,
                            WorkingDirectory = wd,
                            CreateNoWindow = true
                        };
                        launched = Process.Start(psi);
                    }

                    launchedPath = exec;
                }

                if (launched == null)
                {
                    LastError = "Process.Start returned null.";
                    return false;
                }

                // Cancellation during this wait throws, and the outer catch turns it into a false
                // result with the exception message.
                await Task.Delay(1000, ct).ConfigureAwait(false);
                try { launched.Refresh(); } catch { /* ignore */ }
                // A process that ended within the first second is reported as a failed launch,
                // except /usr/bin/open for a macOS .app, which exits with zero once the app is open.
                if (launched.HasExited && (launched.ExitCode != 0 || !(IsMac() && ext == ".app")))
                {
                    LastError = "Process exited immediately with code " + launched.ExitCode + ".";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Best‑effort termination:
        /// 1) Kill launched instance (if alive)
        /// 2) Kill by path (Windows), or pkill by path (mac/linux)
        /// 3) Fallback to kill by known names
        /// </summary>
        public void StopAll()
        {
            try
            {
                // The whole process tree is killed first. If that throws, only the process itself
                // is killed, and then StopAll waits up to 2 s for it to end.
                if (launched != null && !launched.HasExited)
                {
                    try { launched.Kill(entireProcessTree: true); }
                    catch { try { launched.Kill(); } catch { } }
                    try { launched.WaitForExit(2000); } catch { }
                }
            }
            catch { }

            // Path-based kill to be precise
            if (!string.IsNullOrWhiteSpace(launchedPath))
            {
                if (IsWindows())
                {
                    // First try by image name, then match the exact path
                    string image = SafeProcessNameFromPath(launchedPath!); // e.g. "MyApp"
                    // taskkill /IM kills every process with that image name, not only the launched
                    // one. For example, "C:\FD\SOLRENIX.exe" gives "SOLRENIX.exe", and /T also ends child
                    // processes.
                    TryStartWait("taskkill", "/IM", image + ".exe", "/F", "/T");
                    // Processes that survive taskkill are killed only if their main module path
                    // equals the launched path, ignoring case.
                    TryKillExactPathWindows(launchedPath!); // fallback - kill only if path equals
                }
                else
                {
                    // Use pkill with full path match (works on mac/linux)
                    TryStartWait("/bin/sh", "-c", "pkill -f " + EscapeShell(launchedPath!));
                    // Also try by short name
                    string shortName = SafeProcessNameFromPath(launchedPath!);
                    // pkill -f matches the full command line, so the quoted path also hits a
                    // dotnet process started with that .dll. pkill -x then matches the exact short
                    // process name.
                    TryStartWait("/bin/sh", "-c", "pkill -x " + EscapeShell(shortName));
                }
            }
            else
            {
                // Last resort: known names
                if (IsWindows())
                {
                    // This runs only when no launch path was recorded, for example after a restart
                    // of the GUI. Every known name is then force-killed.
                    for (int i = 0; i < DefaultNames.Length; i++)
                        TryStartWait("taskkill", "/IM", DefaultNames[i] + ".exe", "/F", "/T");
                }
                else
                {
                    for (int i = 0; i < DefaultNames.Length; i++)
                        TryStartWait("/bin/sh", "-c", "pkill -x " + EscapeShell(DefaultNames[i]));
                }
            }

            // Clearing both fields means a second StopAll call takes the known-names path instead.
            try { launched?.Dispose(); } catch { }
            launched = null;
            launchedPath = null;
        }

        /// <summary>
        /// File.Exists is false for directories, so .app bundles and folders yield an empty string
        /// here.
        /// </summary>
        private static string ResolveExecutable(string path)
        {
            try
            {
                // If a .app bundle was chosen on mac, the caller should handle opening with 'open'.
                // Here we expect a real executable or .exe path.
                if (File.Exists(path)) return path;
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// For example, "C:\FD\SOLRENIX.exe" gives "C:\FD". A bare "SOLRENIX.exe" has an empty directory, so
        /// the current directory is used, and so is any exception.
        /// </summary>
        private static string WorkingDirFor(string path)
        {
            try
            {
                if (IsMac() && path.EndsWith(".app", StringComparison.OrdinalIgnoreCase))
                    return path; // for 'open', working dir isn't essential

                var dir = Path.GetDirectoryName(path);
                return string.IsNullOrWhiteSpace(dir) ? Environment.CurrentDirectory : dir!;
            }
            catch
            {
                return Environment.CurrentDirectory;
            }
        }

        private static string SafeLower(string? s) => string.IsNullOrEmpty(s) ? string.Empty : s.ToLowerInvariant();

        /// <summary>
        /// Each argument is added to ArgumentList, so spaces in paths need no quoting. The wait is
        /// capped at 1500 ms, and a process still running after that is left alone.
        /// </summary>
        private static void TryStartWait(string file, params string[] args)
        {
            try
            {
                var psi = new ProcessStartInfo(file)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                foreach (var arg in args) psi.ArgumentList.Add(arg);
                using var p = Process.Start(psi);
                p?.WaitForExit(1500);
            }
            catch { }
        }

        /// <summary>
        /// For example, "/opt/fd/fd2service.dll" gives "fd2service". An empty result or an
        /// exception falls back to "SOLRENIX".
        /// </summary>
        private static string SafeProcessNameFromPath(string path)
        {
            try
            {
                var name = Path.GetFileNameWithoutExtension(path);
                return string.IsNullOrWhiteSpace(name) ? "SOLRENIX" : name!;
            }
            catch { return "SOLRENIX"; }
        }

        private static bool IsWindows() => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        private static bool IsMac() => RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
        private static bool IsLinux() => RuntimeInformation.IsOSPlatform(OSPlatform.Linux);

        /// <summary>
        /// Any failure counts as not admin, so with requireAdminWindows set the launch asks for
        /// elevation.
        /// </summary>
        private static bool IsWindowsAdmin()
        {
            try
            {
                var id = WindowsIdentity.GetCurrent();
                var p = new WindowsPrincipal(id);
                return p.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }

        private static string EscapeShell(string input)
        {
            // Quote & escape simple quotes for sh -c
            if (string.IsNullOrEmpty(input)) return "''";
            // Each single quote closes the quoted string, adds an escaped quote and reopens the
            // string. For example, it's becomes 'it'\''s', which sh reads back as it's.
            return "'" + input.Replace("'", "'\\''") + "'";
        }

        /// <summary>Windows-only: kill exact-path process(es) matching image name.</summary>
        private static void TryKillExactPathWindows(string fullPath)
        {
            try
            {
                // Only processes sharing the image name are inspected, so the path comparison runs
                // on a small set.
                string name = SafeProcessNameFromPath(fullPath);
                var procs = Process.GetProcessesByName(name);
                for (int i = 0; i < procs.Length; i++)
                {
                    try
                    {
                        try
                        {
                            string pathStr = string.Empty;
                            // Reading MainModule can throw, for example when access is denied. The
                            // path then stays empty and that process is skipped.
                            try { pathStr = procs[i].MainModule.FileName; } catch { /* no access */ }

                            if (!string.IsNullOrWhiteSpace(pathStr) &&
                                string.Equals(pathStr, fullPath, StringComparison.OrdinalIgnoreCase))
                            {
                                try { procs[i].Kill(entireProcessTree: true); }
                                catch { try { procs[i].Kill(); } catch { } }
                                try { procs[i].WaitForExit(1500); } catch { }
                            }
                        }
                        catch { /* ignore */ }
                    }
                    finally
                    {
                        // Every process object from GetProcessesByName is disposed, whether it was
                        // killed or skipped.
                        try { procs[i].Dispose(); } catch { }
                    }
                }
            }
            catch { }
        }
    }
}
