/*
 * Locates the installer's package files and supplies the fixed install, data, log, cached-setup
 * and Start Menu paths. The first time the package is needed, the zip embedded in the assembly is
 * unpacked into a temp cache folder keyed to the running executable, and that folder is remembered
 * in a shared field under a lock. If no zip is embedded, the executable's folder or its parent is
 * used instead. PreparePackageAsync does this work on a pool thread with progress, the
 * PackageDirectory-based properties do it synchronously, and CleanupTemporaryPackages deletes the
 * cache and clears the field so the next access unpacks again.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace FuelDirect2Installer;

/// <summary>
/// One installable component; IsSelected is the only property that can change after construction.
/// </summary>
public sealed class InstallerComponent
{
    public InstallerComponent(
        string id,
        string displayName,
        string sourceFolder,
        string targetFolder,
        bool isSelected,
        bool isRequired = false,
        string? executableName = null)
    {
        Id = id;
        DisplayName = displayName;
        SourceFolder = sourceFolder;
        TargetFolder = targetFolder;
        IsSelected = isSelected;
        IsRequired = isRequired;
        // Without an explicit name the executable is derived from the source folder, e.g. source
        // folder "Pos" gives "Pos.exe".
        ExecutableName = executableName ?? $"{sourceFolder}.exe";
    }

    public string Id { get; }

    public string DisplayName { get; }

    public string SourceFolder { get; }

    public string TargetFolder { get; }

    public string ExecutableName { get; }

    public bool IsSelected { get; set; }

    public bool IsRequired { get; }
}

public sealed record InstallProgress(string Message, double Percent);

public static class InstallPaths
{
    public const string ProductName = "FuelDirect2";
    public const string CompanyName = "Alias Payments";
    public const string RegistryPath = @"SOFTWARE\Alias Payments\FuelDirect2";
    public const string UninstallRegistryPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\FuelDirect2";
    public const string WindowsDesktopRuntimeName = "Microsoft.WindowsDesktop.App";
    public const int RequiredRuntimeMajor = 10;
    /// <summary>
    /// Guards the cached package folder so only one thread resolves or deletes it at a time; the
    /// field stays null until resolved and after cleanup.
    /// </summary>
    private static readonly object packageDirectoryLock = new();
    private static string? packageDirectory;

    public static string DefaultInstallDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), ProductName);

    public static string LegacyInstallDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Contoso Forecourt Systems", ProductName);

    public static string MigratedLegacyInstallDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Contoso Forecourt Systems", $"{ProductName}.migrated");

    public static string ProgramDataDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ProductName);

    /// <summary>
    /// Reading this, or PayloadDirectory and PrerequisitesDirectory, may unpack the whole package
    /// on the calling thread with no progress reported.
    /// </summary>
    public static string PackageDirectory => EnsurePackageReady();

    public static string PayloadDirectory => Path.Combine(PackageDirectory, "payload");

    public static string PrerequisitesDirectory => Path.Combine(PackageDirectory, "prerequisites");

    public static string InstallLogPath => Path.Combine(ProgramDataDirectory, "LOGS", "FuelDirect2Setup.log");

    public static string CachedSetupDirectory => Path.Combine(ProgramDataDirectory, "Setup");

    public static string CachedSetupPath => Path.Combine(CachedSetupDirectory, "FuelDirect2Setup.exe");

    public static string StartMenuDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), ProductName);

    public static string ResolveInitialInstallDirectory()
    {
        // The legacy folder is only chosen when it still holds SOLRENIX.exe, so an empty leftover
        // folder does not redirect the install.
        return Directory.Exists(LegacyInstallDirectory) && File.Exists(Path.Combine(LegacyInstallDirectory, "SOLRENIX.exe"))
            ? LegacyInstallDirectory
            : DefaultInstallDirectory;
    }

    public static Task<string> PreparePackageAsync(IProgress<InstallProgress>? progress, CancellationToken token)
    {
        // The token is checked before the work starts and again between archive entries inside the
        // extraction.
        return Task.Run(() => EnsurePackageReady(progress, token), token);
    }

    public static void CleanupTemporaryPackages()
    {
        lock (packageDirectoryLock)
        {
            // Every extraction goes under this root, one subfolder per build key, so deleting it
            // clears caches left by any earlier build.
            var root = Path.Combine(Path.GetTempPath(), "FuelDirect2Setup");

            if (!Directory.Exists(root))
            {
                packageDirectory = null;
                return;
            }

            foreach (var child in Directory.EnumerateDirectories(root))
            {
                DeleteDirectoryBestEffort(child);
            }

            DeleteDirectoryBestEffort(root);
            // Clearing the field makes the next PackageDirectory access resolve and unpack again
            // instead of returning a deleted folder.
            packageDirectory = null;
        }
    }

    private static string EnsurePackageReady(IProgress<InstallProgress>? progress = null, CancellationToken token = default)
    {
        // Fast path without the lock once a folder is known; the check is repeated inside the lock
        // so two callers racing here still extract only once.
        if (!string.IsNullOrWhiteSpace(packageDirectory))
        {
            return packageDirectory;
        }

        lock (packageDirectoryLock)
        {
            if (!string.IsNullOrWhiteSpace(packageDirectory))
            {
                return packageDirectory;
            }

            packageDirectory = ResolvePackageDirectory(progress, token);
            return packageDirectory;
        }
    }

    private static string ResolvePackageDirectory(IProgress<InstallProgress>? progress, CancellationToken token)
    {
        var extractedDirectory = ExtractEmbeddedPackage(progress, token);

        if (!string.IsNullOrWhiteSpace(extractedDirectory))
        {
            return extractedDirectory;
        }

        // Trailing separators are trimmed so GetParent below returns the real parent rather than
        // the same folder.
        var applicationDirectory = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        if (ContainsPackageFolders(applicationDirectory))
        {
            return applicationDirectory;
        }

        var parentDirectory = Directory.GetParent(applicationDirectory);

        if (parentDirectory is not null && ContainsPackageFolders(parentDirectory.FullName))
        {
            return parentDirectory.FullName;
        }

        // Falls back to the application folder even when it has neither subfolder, so the result
        // is never null.
        return applicationDirectory;
    }

    private static bool ContainsPackageFolders(string directory)
    {
        return Directory.Exists(Path.Combine(directory, "payload")) ||
               Directory.Exists(Path.Combine(directory, "prerequisites"));
    }

    private static string? ExtractEmbeddedPackage(IProgress<InstallProgress>? progress, CancellationToken token)
    {
        var assembly = Assembly.GetExecutingAssembly();

        // Null when the zip is not embedded, which sends the caller to the folder-based lookup.
        using var packageStream = assembly.GetManifestResourceStream("FuelDirect2Installer.SetupPackage.zip");

        if (packageStream is null)
        {
            return null;
        }

        var processFile = new FileInfo(Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "FuelDirect2Setup.exe"));
        // The key changes whenever the executable's write time or size changes, so a rebuilt setup
        // gets a fresh folder; without a file, the version plus the current UTC hour is used,
        // giving a new folder each hour.
        var buildKey = processFile.Exists
            ? BuildPackageKey(processFile)
            : $"{assembly.GetName().Version}-{DateTime.UtcNow:yyyyMMddHH}";
        var cacheDirectory = Path.Combine(Path.GetTempPath(), "FuelDirect2Setup", buildKey);
        var completeMarker = Path.Combine(cacheDirectory, ".complete");
        progress?.Report(new InstallProgress("Checking packaged files", 8));

        // The marker is written only after every entry is extracted, so a folder left by an
        // interrupted run is never reused.
        if (File.Exists(completeMarker) && ContainsPackageFolders(cacheDirectory))
        {
            progress?.Report(new InstallProgress("Packaged files are ready", 100));
            return cacheDirectory;
        }

        token.ThrowIfCancellationRequested();
        progress?.Report(new InstallProgress("Preparing package workspace", 18));

        if (Directory.Exists(cacheDirectory))
        {
            // Removes a partial extraction that has no marker before unpacking again.
            Directory.Delete(cacheDirectory, recursive: true);
        }

        Directory.CreateDirectory(cacheDirectory);

        // The trailing separator stops a sibling folder whose name merely starts with the key from
        // passing the prefix check below.
        var fullRoot = Path.GetFullPath(cacheDirectory + Path.DirectorySeparatorChar);
        using var archive = new ZipArchive(packageStream, ZipArchiveMode.Read, leaveOpen: false);
        var entries = archive.Entries.ToArray();

        for (var entryIndex = 0; entryIndex < entries.Length; entryIndex++)
        {
            token.ThrowIfCancellationRequested();
            var entry = entries[entryIndex];

            var destination = Path.GetFullPath(Path.Combine(cacheDirectory, entry.FullName));

            // Any entry whose resolved path lands outside the cache folder, such as one containing
            // "..", aborts the whole extraction.
            if (!destination.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Installer package contains an invalid path.");
            }

            // Directory entries have an empty Name, so they only create their folder.
            if (string.IsNullOrEmpty(entry.Name))
            {
                Directory.CreateDirectory(destination);
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            entry.ExtractToFile(destination, overwrite: true);

            // Progress is reported on every twentieth entry and on the last; with 50 entries it
            // fires at indexes 0, 20, 40 and 49, giving 21.5, 50, 80 and 95 percent.
            if (entryIndex % 20 == 0 || entryIndex == entries.Length - 1)
            {
                var percent = 20 + (((entryIndex + 1) * 75.0) / entries.Length);
                progress?.Report(new InstallProgress(
                    $"Unpacking installer package ({entryIndex + 1}/{entries.Length})",
                    percent));
            }
        }

        // The timestamp content is not read back; only the marker's existence matters.
        File.WriteAllText(completeMarker, DateTime.UtcNow.ToString("O"));
        progress?.Report(new InstallProgress("Packaged files are ready", 100));
        return cacheDirectory;
    }

    private static string BuildPackageKey(FileInfo processFile)
    {
        // Both parts are hex, e.g. length 4096 becomes "1000".
        return $"{processFile.LastWriteTimeUtc.Ticks:x}-{processFile.Length:x}";
    }

    /// <summary>
    /// Swallows every error, so a locked or in-use file leaves part of the folder behind without
    /// failing cleanup.
    /// </summary>
    private static void DeleteDirectoryBestEffort(string directory)
    {
        try
        {
            if (Directory.Exists(directory))
            {
                Directory.Delete(directory, recursive: true);
            }
        }
        catch
        {
        }
    }
}
