/*
 * Appends timestamped diagnostic lines to a setup log, falling back to a temp-folder log when the
 * first path cannot be written. Write is the single sink: it tries the candidate paths in order,
 * stops at the first successful append and remembers that path in LastLogPath. WriteEnvironment
 * logs process, user, OS, folder and install-directory details through it, and WriteException logs
 * the environment first, then the exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;

namespace FuelDirect2Installer;

internal static class SetupDiagnostics
{
    /// <summary>
    /// Stays empty until a write succeeds, and keeps its earlier value if every candidate fails.
    /// </summary>
    public static string LastLogPath { get; private set; } = "";

    public static void Write(string message)
    {
        // Local time with millisecond precision, so lines written close together can still be
        // ordered.
        var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}";
        foreach (var path in GetCandidateLogPaths())
        {
            try
            {
                // The folder is created first because AppendAllText does not create missing
                // directories.
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.AppendAllText(path, line + Environment.NewLine);
                LastLogPath = path;
                // Returning after the first success writes each line to exactly one log.
                return;
            }
            catch
            {
                // Logging must never hide the real installer failure. Try the next safe location.
            }
        }
    }

    public static void WriteEnvironment(string label, string? installDirectory = null)
    {
        // The identity is disposed when the method ends; the principal only wraps it for the
        // administrator check.
        using var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        Write($"{label}: process='{Environment.ProcessPath ?? "<unknown>"}'");
        Write($"{label}: user='{identity.Name}', authType='{identity.AuthenticationType}', isAdmin={principal.IsInRole(WindowsBuiltInRole.Administrator)}");
        Write($"{label}: os='{Environment.OSVersion}', is64BitOS={Environment.Is64BitOperatingSystem}, is64BitProcess={Environment.Is64BitProcess}");
        Write($"{label}: baseDir='{AppContext.BaseDirectory}', cwd='{Environment.CurrentDirectory}'");
        Write($"{label}: ProgramFiles='{Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)}'");
        Write($"{label}: ProgramFilesX86='{Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)}'");
        Write($"{label}: CommonAppData='{Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)}'");

        if (!string.IsNullOrWhiteSpace(installDirectory))
        {
            Write($"{label}: installDirectory='{installDirectory}', exists={Directory.Exists(installDirectory)}");
            // GetFullPath resolves a relative path against the current directory first; for a root
            // such as C:\ the parent is null and is skipped.
            var parent = Path.GetDirectoryName(Path.GetFullPath(installDirectory));
            if (!string.IsNullOrWhiteSpace(parent))
            {
                Write($"{label}: installParent='{parent}', exists={Directory.Exists(parent)}");
            }
        }
    }

    public static void WriteException(Exception exception, string context, string? installDirectory = null)
    {
        WriteEnvironment(context, installDirectory);
        Write($"{context}: exception={exception}");
    }

    private static IEnumerable<string> GetCandidateLogPaths()
    {
        // Yield order sets priority: the install log first, then a fixed file under the temp
        // folder.
        yield return InstallPaths.InstallLogPath;
        yield return Path.Combine(Path.GetTempPath(), "FuelDirect2Setup", "FuelDirect2Setup.log");
    }
}
