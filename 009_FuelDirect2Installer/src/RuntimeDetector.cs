/*
 * Decides whether a Windows Desktop runtime of a given major version is installed by inspecting
 * the file system. The public method wraps the probe and turns I/O and access errors into false.
 * The probe picks the Program Files folder for the architecture, requires dotnet.exe and the
 * shared runtime folder, then looks for a matching version folder.
 */
using System;
using System.IO;
using System.Linq;

namespace FuelDirect2Installer;

public static class RuntimeDetector
{
    public static bool IsWindowsDesktopRuntimeInstalled(int majorVersion, string architecture = "x64")
    {
        // Only I/O and access exceptions are mapped to false; any other exception reaches the
        // caller.
        try
        {
            return IsUsableRuntimePresent(majorVersion, architecture);
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static bool IsUsableRuntimePresent(int majorVersion, string architecture)
    {
        // Any architecture other than x86 (case-insensitive), null included, maps to x64, so
        // "arm64" probes Program Files.
        var dotnetRoot = Environment.GetFolderPath(string.Equals(NormalizeArchitecture(architecture), "x86", StringComparison.OrdinalIgnoreCase)
            ? Environment.SpecialFolder.ProgramFilesX86
            : Environment.SpecialFolder.ProgramFiles);
        var dotnetRootPath = Path.Combine(dotnetRoot, "dotnet");
        var runtimeRoot = Path.Combine(dotnetRootPath, "shared", "Microsoft.WindowsDesktop.App");
        if (!File.Exists(Path.Combine(dotnetRootPath, "dotnet.exe")) || !Directory.Exists(runtimeRoot))
        {
            return false;
        }

        // A folder such as 8.0.4 parses to major 8 and counts if it holds
        // PresentationFramework.dll; a name like 8.0.0-rc.1 fails Version.TryParse and is skipped.
        return Directory.EnumerateDirectories(runtimeRoot)
            .Any(directory => IsRequiredMajorVersion(Path.GetFileName(directory), majorVersion) &&
                              File.Exists(Path.Combine(directory, "PresentationFramework.dll")));
    }

    private static bool IsRequiredMajorVersion(string versionText, int majorVersion)
    {
        return Version.TryParse(versionText, out var parsedVersion) && parsedVersion.Major == majorVersion;
    }

    private static string NormalizeArchitecture(string architecture)
    {
        return string.Equals(architecture, "x86", StringComparison.OrdinalIgnoreCase) ? "x86" : "x64";
    }
}
