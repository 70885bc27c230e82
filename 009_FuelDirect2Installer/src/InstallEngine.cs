/*
 * Installs or updates the product's components into a folder and removes them again, reporting
 * percentages through IProgress and text through the log callback. An install first adds missing
 * runtimes, then copies a non-empty target aside as a rollback source. It clears the target or
 * migrates legacy data into it, copies each selected component from the payload, and then does the
 * Windows registration, shortcut, cache and registry work. It ends by writing the list of every
 * path it created. Any exception after the copy restores the old folder. A removal that keeps data
 * reads that list so that it deletes only what setup put there.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace FuelDirect2Installer;

/// <summary>
/// Installs, upgrades, repairs and removes FuelDirect2. The file work runs on any system; the
/// runtime installers, COM registration, shortcuts, setup cache and registry run on Windows only.
/// </summary>
public sealed class InstallEngine
{
    /// <summary>
    /// The presence of this file is what marks a folder as an existing install, and it is the icon
    /// of the uninstall entry.
    /// </summary>
    private const string MainExecutableName = "SOLRENIX.exe";
    /// <summary>
    /// Compared with component ids to decide whether the x86 runtime is needed and whether COM
    /// registration runs.
    /// </summary>
    private const string OleBridgeId = "FuelDirectOleBridge";
    /// <summary>
    /// Removal searches the whole install folder for files of this name, so every architecture's
    /// copy is unregistered.
    /// </summary>
    private const string OleBridgeComHostName = "FuelDirectOleBridge.comhost.dll";
    // Every path setup created, one a line: files relative to the install folder, shortcuts as full
    // paths. A kept-data removal deletes only these, so data written by the programs stays.
    private const string InstalledFilesListName = "FuelDirect2Setup.files";
    /// <summary>
    /// Both callbacks are invoked from the Task.Run thread, not from the caller's thread.
    /// </summary>
    private readonly Action<string> log;
    private readonly IProgress<InstallProgress> progress;

    public InstallEngine(Action<string> log, IProgress<InstallProgress> progress)
    {
        this.log = log;
        this.progress = progress;
    }

    public bool LegacyInstallFound => ExistingInstallFound(InstallPaths.LegacyInstallDirectory);

    public bool ExistingInstallFound(string installDirectory)
    {
        // An empty or whitespace folder yields false instead of probing a path relative to the
        // working directory.
        return !string.IsNullOrWhiteSpace(installDirectory) && File.Exists(Path.Combine(installDirectory, MainExecutableName));
    }

    public bool IsLegacyInstallDirectory(string installDirectory)
    {
        // Both paths are made full and lose their trailing separator before a case-insensitive
        // compare, so "C:\Apps\FD\" and "c:\apps\fd" count as the same folder.
        return !string.IsNullOrWhiteSpace(installDirectory) &&
               string.Equals(NormalizeDirectory(installDirectory), NormalizeDirectory(InstallPaths.LegacyInstallDirectory), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// preserveData keeps existing files and merges the earlier path list; backupExisting keeps the
    /// copy of the old folder after success. The token is checked between steps; if it is already
    /// cancelled, the task ends as cancelled without running.
    /// </summary>
    public Task InstallOrUpdateAsync(
        string installDirectory,
        IReadOnlyCollection<InstallerComponent> components,
        bool preserveData,
        bool startMenuShortcuts,
        bool desktopShortcuts,
        bool backupExisting,
        OleBridgeArchitecture oleBridgeArchitecture,
        CancellationToken token)
    {
        return Task.Run(() =>
        {
            // A legacy folder is not installed over: setup installs to Program Files, carries the legacy
            // files over when data is kept, and renames the legacy folder once the install succeeded.
            var legacy = IsLegacyInstallDirectory(installDirectory) && ExistingInstallFound(installDirectory);
            // For a legacy folder the files go to the default folder instead, and installDirectory
            // is used only as the source of migrated data.
            var targetDirectory = NormalizeDirectory(legacy ? InstallPaths.DefaultInstallDirectory : installDirectory);
            // Required components are installed even when they were not selected.
            var selected = components.Where(component => component.IsSelected || component.IsRequired).ToList();
            log($"Installing {string.Join(", ", selected.Select(component => component.Id))} to {targetDirectory}");

            if (OperatingSystem.IsWindows())
            {
                // Runtimes are installed before any file is touched, so a failing runtime
                // installer throws while the target folder is still unchanged and nothing needs
                // rolling back.
                InstallMissingRuntimes(selected, oleBridgeArchitecture, token);
            }

            token.ThrowIfCancellationRequested();
            // Recorded so that a rollback recreates a folder that existed but was empty, and
            // leaves a folder that did not exist absent.
            var existed = Directory.Exists(targetDirectory);
            string? restoreDirectory = null;

            if (existed && Directory.EnumerateFileSystemEntries(targetDirectory).Any())
            {
                // The copy is the rollback source; a requested backup is kept after success as well.
                restoreDirectory = backupExisting ? $"{targetDirectory}.backup-{DateTime.Now:yyyyMMdd-HHmmss}" : $"{targetDirectory}.rollback";
                // The backup name carries a yyyyMMdd-HHmmss timestamp, so each backup gets its own
                // folder. The rollback name is fixed, so a copy left by an earlier run is deleted
                // first.
                progress.Report(new InstallProgress(backupExisting ? $"Backing up {targetDirectory}" : $"Preparing rollback copy of {targetDirectory}", 15));
                DeleteDirectory(restoreDirectory);
                // The copy ignores the token, so cancelling cannot leave a half-made restore
                // source; it runs outside the try, so a failure here leaves the target untouched.
                CopyDirectory(targetDirectory, restoreDirectory, CancellationToken.None);
                log($"Copied the existing install to {restoreDirectory}");
            }

            try
            {
                if (!preserveData)
                {
                    // Without kept data the folder starts empty, so only the selected components remain.
                    DeleteDirectory(targetDirectory);
                }
                else if (legacy)
                {
                    // The legacy files are copied, not moved, so the legacy folder stays whole
                    // until the rename at the end; a cancel during this copy goes to the rollback.
                    progress.Report(new InstallProgress($"Migrating data from {installDirectory}", 20));
                    CopyDirectory(installDirectory, targetDirectory, token);
                }

                // Needed after the deletion above and for a first install into a new folder.
                Directory.CreateDirectory(targetDirectory);
                // With kept data, the earlier list is merged, so paths of components not selected
                // this time are still removed later; without kept data the list starts empty, like
                // the folder.
                var installedPaths = preserveData ? ReadInstalledPaths(targetDirectory) : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                for (var index = 0; index < selected.Count; index++)
                {
                    // The components share 25 to 85 percent evenly: with 3 components, each gets a
                    // span of 20, starting at 25, 45 and 65.
                    CopyComponent(selected[index], targetDirectory, installedPaths, 25 + (index * 60.0 / selected.Count), 60.0 / selected.Count, token);
                }

                token.ThrowIfCancellationRequested();

                if (OperatingSystem.IsWindows())
                {
                    // Runs after the file copy, because COM registration and shortcuts need the
                    // installed files.
                    FinishWindowsInstall(targetDirectory, selected, startMenuShortcuts, desktopShortcuts, oleBridgeArchitecture, installedPaths);
                }
                else
                {
                    log("COM registration, shortcuts, setup cache and registry entries are Windows-only; skipped");
                }

                if (legacy)
                {
                    progress.Report(new InstallProgress($"Renaming the legacy folder to {InstallPaths.MigratedLegacyInstallDirectory}", 98));
                    // Directory.Move throws when the destination exists, so an earlier migrated
                    // folder is removed first.
                    DeleteDirectory(InstallPaths.MigratedLegacyInstallDirectory);
                    Directory.Move(InstallPaths.LegacyInstallDirectory, InstallPaths.MigratedLegacyInstallDirectory);
                }

                // Written last, sorted, so the list exists only once every step before it
                // succeeded.
                File.WriteAllLines(Path.Combine(targetDirectory, InstalledFilesListName), installedPaths.Order());
            }
            catch
            {
                // Cancellation exceptions land here too; the original exception is rethrown after
                // the folder is restored.
                RollBack(targetDirectory, restoreDirectory, existed, keepRestoreCopy: backupExisting);
                throw;
            }

            if (restoreDirectory is not null && !backupExisting)
            {
                // The rollback copy is deleted only after success, while a requested backup is
                // kept.
                DeleteDirectory(restoreDirectory);
            }

            log($"Installed FuelDirect2 {General.version} to {targetDirectory}");
        }, token);
    }

    public Task RemoveAsync(string installDirectory, bool preserveData, CancellationToken token)
    {
        // The token only prevents the start; Remove itself is not cancellable once running.
        return Task.Run(() => Remove(installDirectory, preserveData), token);
    }

    private void CopyComponent(InstallerComponent component, string targetDirectory, ISet<string> installedPaths, double startPercent, double percentSpan, CancellationToken token)
    {
        var sourceDirectory = Path.Combine(InstallPaths.PayloadDirectory, component.SourceFolder);

        // A missing source folder fails the whole install for a required component, which leads to
        // a rollback, and is only logged for an optional one.
        if (!Directory.Exists(sourceDirectory))
        {
            if (component.IsRequired)
            {
                throw new DirectoryNotFoundException($"The setup package has no {component.SourceFolder} folder.");
            }

            log($"{component.DisplayName} is not in this setup package; skipped");
            return;
        }

        var files = Directory.GetFiles(sourceDirectory, "*", SearchOption.AllDirectories);

        for (var index = 0; index < files.Length; index++)
        {
            token.ThrowIfCancellationRequested();
            // Reported before each file: with startPercent 25, span 20 and 4 files, the values are
            // 25, 30, 35 and 40.
            progress.Report(new InstallProgress($"Copying {component.DisplayName} ({index + 1}/{files.Length})", startPercent + (percentSpan * index / files.Length)));
            // The path is stored relative to the install folder, which is how removal tells files
            // apart from shortcuts, stored as full paths.
            var relativePath = Path.Combine(component.TargetFolder, Path.GetRelativePath(sourceDirectory, files[index]));
            var destination = Path.Combine(targetDirectory, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // Overwriting lets an update or repair replace files that were installed before.
            File.Copy(files[index], destination, overwrite: true);
            installedPaths.Add(relativePath);
        }

        log($"Installed {component.DisplayName}: {files.Length} files in {Path.Combine(targetDirectory, component.TargetFolder)}");
    }

    private void RollBack(string targetDirectory, string? restoreDirectory, bool existed, bool keepRestoreCopy)
    {
        progress.Report(new InstallProgress($"Rolling back {targetDirectory}", 0));
        // Whatever the failed install left is removed first, which also frees the name for the
        // Move below.
        DeleteDirectory(targetDirectory);

        if (restoreDirectory is null)
        {
            // No restore copy means the folder was absent or empty before, so at most an empty
            // folder is recreated.
            if (existed)
            {
                Directory.CreateDirectory(targetDirectory);
            }
        }
        else if (keepRestoreCopy)
        {
            // The backup is copied back rather than moved, so it survives the rollback.
            CopyDirectory(restoreDirectory, targetDirectory, CancellationToken.None);
        }
        else
        {
            // Moving is quicker than copying and uses up the rollback copy, which is not needed
            // afterwards.
            Directory.Move(restoreDirectory, targetDirectory);
        }

        log($"Rolled back {targetDirectory} to what was there before");
    }

    private void Remove(string installDirectory, bool preserveData)
    {
        var directory = NormalizeDirectory(installDirectory);
        // Read before anything is deleted, because the list file itself is removed below.
        var installedPaths = ReadInstalledPaths(directory);
        log($"Removing FuelDirect2 from {directory}");

        if (OperatingSystem.IsWindows())
        {
            // Unregistration runs while the comhost files still exist.
            RemoveWindowsEntries(directory, installedPaths, preserveData);
        }

        progress.Report(new InstallProgress($"Removing files from {directory}", 60));

        if (!preserveData)
        {
            DeleteDirectory(directory);
            log($"Removed {directory}");
            return;
        }

        // Only relative entries are install-folder files; rooted ones are shortcuts, which are
        // handled by RemoveWindowsEntries. The list file is added because it is not in itself.
        foreach (var file in installedPaths.Where(path => !Path.IsPathRooted(path)).Append(InstalledFilesListName).Select(path => Path.Combine(directory, path)))
        {
            if (File.Exists(file))
            {
                File.Delete(file);
            }
        }

        // Deepest folders first, so a folder emptied by its children goes too.
        foreach (var folder in Directory.GetDirectories(directory, "*", SearchOption.AllDirectories).OrderByDescending(path => path.Length).Append(directory))
        {
            // Non-recursive deletion of empty folders only, so any folder holding data written by
            // the programs stays, and the install folder itself is checked last.
            if (!Directory.EnumerateFileSystemEntries(folder).Any())
            {
                Directory.Delete(folder);
            }
        }

        log($"Removed the program files from {directory}; data was kept");
    }

    private static HashSet<string> ReadInstalledPaths(string directory)
    {
        var listPath = Path.Combine(directory, InstalledFilesListName);
        // Without a list file the set is empty, so a kept-data removal then deletes no program
        // files; entries differing only in case count once.
        return new HashSet<string>(File.Exists(listPath) ? File.ReadAllLines(listPath) : [], StringComparer.OrdinalIgnoreCase);
    }

    private static void CopyDirectory(string sourceDirectory, string destinationDirectory, CancellationToken token)
    {
        Directory.CreateDirectory(destinationDirectory);

        // Folders are created first so that empty source folders exist in the copy too.
        foreach (var folder in Directory.GetDirectories(sourceDirectory, "*", SearchOption.AllDirectories))
        {
            Directory.CreateDirectory(Path.Combine(destinationDirectory, Path.GetRelativePath(sourceDirectory, folder)));
        }

        foreach (var file in Directory.GetFiles(sourceDirectory, "*", SearchOption.AllDirectories))
        {
            // Checked per file, so a cancel stops a large copy partway.
            token.ThrowIfCancellationRequested();
            File.Copy(file, Path.Combine(destinationDirectory, Path.GetRelativePath(sourceDirectory, file)), overwrite: true);
        }
    }

    private static void DeleteDirectory(string directory)
    {
        // A missing folder is not an error, which lets rollback and cleanup run in any state.
        if (Directory.Exists(directory))
        {
            Directory.Delete(directory, recursive: true);
        }
    }

    private static string NormalizeDirectory(string directory)
    {
        // "C:\Apps\FD\" becomes "C:\Apps\FD", while a root such as "C:\" keeps its separator.
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
    }

    [SupportedOSPlatform("windows")]
    private void InstallMissingRuntimes(IReadOnlyCollection<InstallerComponent> selected, OleBridgeArchitecture oleBridgeArchitecture, CancellationToken token)
    {
        // Every program needs the x64 runtime; the x86 runtime is only needed by the 32-bit OLE bridge.
        var architectures = selected.Any(component => component.Id == OleBridgeId) && oleBridgeArchitecture != OleBridgeArchitecture.X64
            ? new[] { "x64", "x86" }
            : new[] { "x64" };

        foreach (var architecture in architectures)
        {
            // Each architecture is checked separately, so only the missing one is installed.
            if (RuntimeDetector.IsWindowsDesktopRuntimeInstalled(InstallPaths.RequiredRuntimeMajor, architecture))
            {
                continue;
            }

            token.ThrowIfCancellationRequested();
            // The bundled installer is found by name pattern, taking the first file that matches
            // the required major version and the architecture.
            var installer = Directory.Exists(InstallPaths.PrerequisitesDirectory)
                ? Directory.EnumerateFiles(InstallPaths.PrerequisitesDirectory, $"windowsdesktop-runtime-{InstallPaths.RequiredRuntimeMajor}.*-win-{architecture}.exe").FirstOrDefault()
                : null;

            if (installer is null)
            {
                // A missing installer does not stop the setup; it is only logged.
                log($".NET Desktop Runtime {InstallPaths.RequiredRuntimeMajor} ({architecture}) is missing and not bundled; install it before starting FuelDirect2");
                continue;
            }

            progress.Report(new InstallProgress($"Installing .NET Desktop Runtime {InstallPaths.RequiredRuntimeMajor} ({architecture})", 8));
            // Quiet and without restart, so the setup keeps control and decides the outcome from
            // the exit code.
            var exitCode = RunProcess(installer, "/install /quiet /norestart");

            // 3010 means installed, with a restart pending.
            if (exitCode != 0 && exitCode != 3010)
            {
                throw new InvalidOperationException($"{Path.GetFileName(installer)} failed with exit code {exitCode}.");
            }

            log($"Installed {Path.GetFileName(installer)}");
        }
    }

    [SupportedOSPlatform("windows")]
    private void FinishWindowsInstall(
        string targetDirectory,
        IReadOnlyCollection<InstallerComponent> selected,
        bool startMenuShortcuts,
        bool desktopShortcuts,
        OleBridgeArchitecture oleBridgeArchitecture,
        ISet<string> installedPaths)
    {
        var bridge = selected.FirstOrDefault(component => component.Id == OleBridgeId);

        if (bridge is not null)
        {
            // Any choice other than Both or X64 registers the x86 build only.
            var architectures = oleBridgeArchitecture switch
            {
                OleBridgeArchitecture.Both => new[] { "x86", "x64" },
                OleBridgeArchitecture.X64 => new[] { "x64" },
                _ => new[] { "x86" }
            };

            foreach (var architecture in architectures)
            {
                // The package holds one comhost build per architecture: payload/FuelDirectOleBridge/<x86|x64>.
                var comHost = Path.Combine(targetDirectory, bridge.TargetFolder, architecture, OleBridgeComHostName);
                progress.Report(new InstallProgress($"Writing COM registration of the OLE bridge ({architecture})", 88));
                // A missing comhost gives -1, so it fails like a registration error and leads to
                // the rollback of the files.
                var exitCode = File.Exists(comHost) ? RunProcess(GetRegsvr32Path(architecture), $"/s \"{comHost}\"") : -1;

                if (exitCode != 0)
                {
                    throw new InvalidOperationException($"The OLE bridge could not be registered from {comHost} (exit code {exitCode}).");
                }

                log($"Registered {comHost}");
            }
        }

        if (startMenuShortcuts || desktopShortcuts)
        {
            progress.Report(new InstallProgress("Creating shortcuts", 92));

            // Only components that ship their executable get shortcuts; the OLE bridge is a library.
            foreach (var component in selected)
            {
                // The path is built from the component's own folder and executable name.
                var executable = Path.Combine(targetDirectory, component.TargetFolder, component.ExecutableName);

                if (!File.Exists(executable))
                {
                    continue;
                }

                if (startMenuShortcuts)
                {
                    // Each shortcut's full path is added to the installed list, so removal can
                    // delete it even when data is kept.
                    CreateShortcut(Path.Combine(InstallPaths.StartMenuDirectory, $"{component.DisplayName}.lnk"), executable, installedPaths);
                }

                if (desktopShortcuts)
                {
                    CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), $"{component.DisplayName}.lnk"), executable, installedPaths);
                }
            }
        }

        // The uninstall entry starts the cached copy, so Apps and Features can repair or remove later.
        progress.Report(new InstallProgress("Caching setup for repair and removal", 95));
        var setupPath = Environment.ProcessPath;

        // Skipped when this process already runs from the cache, since it would otherwise copy the
        // running file onto itself.
        if (setupPath is not null && !string.Equals(Path.GetFullPath(setupPath), InstallPaths.CachedSetupPath, StringComparison.OrdinalIgnoreCase))
        {
            Directory.CreateDirectory(InstallPaths.CachedSetupDirectory);
            File.Copy(setupPath, InstallPaths.CachedSetupPath, overwrite: true);
        }

        progress.Report(new InstallProgress("Writing registry entries", 97));
        // The 64-bit view puts the keys in the 64-bit hive even when the setup runs as a 32-bit
        // process.
        using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

        using (var productKey = baseKey.CreateSubKey(InstallPaths.RegistryPath))
        {
            productKey.SetValue("InstallDirectory", targetDirectory);
            productKey.SetValue("Version", General.version);
        }

        using var uninstallKey = baseKey.CreateSubKey(InstallPaths.UninstallRegistryPath);
        uninstallKey.SetValue("DisplayName", InstallPaths.ProductName);
        uninstallKey.SetValue("DisplayVersion", General.version);
        uninstallKey.SetValue("Publisher", InstallPaths.CompanyName);
        uninstallKey.SetValue("InstallLocation", targetDirectory);
        uninstallKey.SetValue("DisplayIcon", Path.Combine(targetDirectory, MainExecutableName));
        // Quoted so a path with spaces starts the cached setup as a single argument.
        uninstallKey.SetValue("UninstallString", $"\"{InstallPaths.CachedSetupPath}\"");
        log("Wrote the registry and uninstall entries");
    }

    [SupportedOSPlatform("windows")]
    private void RemoveWindowsEntries(string directory, ISet<string> installedPaths, bool preserveData)
    {
        foreach (var comHost in Directory.Exists(directory) ? Directory.GetFiles(directory, OleBridgeComHostName, SearchOption.AllDirectories) : [])
        {
            // The architecture is taken from the parent folder's name; anything other than x64 is
            // treated as x86.
            var architecture = Path.GetFileName(Path.GetDirectoryName(comHost)) == "x64" ? "x64" : "x86";
            progress.Report(new InstallProgress($"Writing COM unregistration of the OLE bridge ({architecture})", 20));
            // The exit code is only logged, so a failed unregistration does not stop the removal.
            log($"Unregistering {comHost}: exit code {RunProcess(GetRegsvr32Path(architecture), $"/u /s \"{comHost}\"")}");
        }

        // Rooted entries are the shortcut paths recorded by CreateShortcut.
        foreach (var shortcut in installedPaths.Where(Path.IsPathRooted))
        {
            File.Delete(shortcut);
        }

        // The Start Menu folder goes only when no entries are left in it.
        if (Directory.Exists(InstallPaths.StartMenuDirectory) && !Directory.EnumerateFileSystemEntries(InstallPaths.StartMenuDirectory).Any())
        {
            Directory.Delete(InstallPaths.StartMenuDirectory);
        }

        progress.Report(new InstallProgress("Writing registry: removing FuelDirect2 entries", 40));
        using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        {
            // Missing keys are tolerated, so removing a partial install still goes through.
            baseKey.DeleteSubKeyTree(InstallPaths.RegistryPath, throwOnMissingSubKey: false);
            baseKey.DeleteSubKeyTree(InstallPaths.UninstallRegistryPath, throwOnMissingSubKey: false);
        }

        if (!Directory.Exists(InstallPaths.ProgramDataDirectory))
        {
            return;
        }

        // ProgramData holds the settings (config.xml), the setup cache and this log. The log stays;
        // the settings stay when data is kept; the cache goes unless it is the running setup.
        foreach (var entry in Directory.EnumerateFileSystemEntries(InstallPaths.ProgramDataDirectory).ToList())
        {
            var name = Path.GetFileName(entry);

            // LOGS always stays; with kept data, only Setup is deleted, and without it every other
            // entry is.
            if (name == "LOGS" || (preserveData && name != "Setup"))
            {
                continue;
            }

            try
            {
                if (Directory.Exists(entry))
                {
                    Directory.Delete(entry, recursive: true);
                }
                else
                {
                    File.Delete(entry);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A locked entry is logged and skipped, so the rest of ProgramData is still
                // cleaned.
                log($"Could not delete {entry}: {ex.Message}");
            }
        }
    }

    [SupportedOSPlatform("windows")]
    private static void CreateShortcut(string shortcutPath, string targetPath, ISet<string> installedPaths)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(shortcutPath)!);
        // WScript.Shell writes .lnk files without an interop assembly.
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", throwOnError: true)!)!;
        var shortcut = shell.CreateShortcut(shortcutPath);
        shortcut.TargetPath = targetPath;
        shortcut.WorkingDirectory = Path.GetDirectoryName(targetPath);
        shortcut.Save();
        // Recorded only after Save, so a shortcut that failed to save is not listed.
        installedPaths.Add(shortcutPath);
    }

    [SupportedOSPlatform("windows")]
    private static string GetRegsvr32Path(string architecture)
    {
        // From a 64-bit process System is the 64-bit System32 and SystemX86 is SysWOW64.
        return Path.Combine(Environment.GetFolderPath(architecture == "x86" ? Environment.SpecialFolder.SystemX86 : Environment.SpecialFolder.System), "regsvr32.exe");
    }

    private static int RunProcess(string fileName, string arguments)
    {
        // Runs without a shell or window and waits without a timeout, so a hanging installer or
        // regsvr32 blocks the setup.
        using var process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, CreateNoWindow = true })!;
        process.WaitForExit();
        return process.ExitCode;
    }
}
