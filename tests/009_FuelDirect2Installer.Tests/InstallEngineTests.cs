/*
 * Drives InstallEngine against the installer package that InstallPaths unpacks into the temp
 * folder, installing into a fresh temporary root for each test and checking the files left behind.
 * The engine sends detail lines to the log list and progress through Reporter to the swappable
 * onProgress, which the cancel test uses to cancel in the middle of a copy. Install wraps
 * InstallOrUpdateAsync with the component list and the shared cancellation token. Snapshot turns a
 * directory tree into one string so a rollback can be compared file by file.
 */
using Xunit;

namespace FuelDirect2Installer.Tests;

// One class, so the tests run one after another: the unpacked package is process-wide state.
public sealed class InstallEngineTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own empty root. The
    /// install goes into its FuelDirect2 subfolder, and backups land beside it.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("fd2-install-").FullName;
    private readonly List<string> log = new();
    private readonly CancellationTokenSource cancellation = new();
    private readonly InstallEngine engine;
    /// <summary>
    /// A test replaces this to act on progress reports; by default they are ignored.
    /// </summary>
    private Action<InstallProgress> onProgress = _ => { };

    public InstallEngineTests()
    {
        // As MainWindow joins it: details lines go to the log callback, progress to the bar.
        engine = new InstallEngine(log.Add, new Reporter(report => onProgress(report)));
    }

    private string InstallDirectory => Path.Combine(root, "FuelDirect2");

    public void Dispose()
    {
        // Removes everything the test left under root, including backup folders.
        Directory.Delete(root, recursive: true);
        InstallPaths.CleanupTemporaryPackages();
    }

    [Fact]
    public async Task PreparePackage_UnpacksTheBundledPackageAndTheStatusShowsNoInstall()
    {
        // Clearing first forces a fresh unpack, so the "Unpacking installer package" report and
        // the final 100 percent come from this call.
        InstallPaths.CleanupTemporaryPackages();
        var reports = new List<InstallProgress>();

        var packageDirectory = await InstallPaths.PreparePackageAsync(new Reporter(reports.Add), CancellationToken.None);

        Assert.Equal(packageDirectory, InstallPaths.PackageDirectory);
        Assert.StartsWith(Path.GetTempPath(), packageDirectory);
        Assert.True(File.Exists(Path.Combine(InstallPaths.PayloadDirectory, "SOLRENIX", "SOLRENIX.exe")));
        Assert.Contains(reports, report => report.Message.StartsWith("Unpacking installer package"));
        Assert.Equal(100, reports[^1].Percent);
        // With the root still empty, neither a current nor a legacy install is detected.
        Assert.False(engine.ExistingInstallFound(InstallDirectory));
        Assert.False(engine.IsLegacyInstallDirectory(InstallDirectory));
    }

    [Fact]
    public async Task Install_ThenUpgradeKeepingData_Repair_AndRemove()
    {
        // PumpSimulator is selected here (testUtility is false) but is absent from the package,
        // which the log line checked next records.
        await Install(testUtility: false, preserveData: true, backup: true);
        Assert.True(engine.ExistingInstallFound(InstallDirectory));
        Assert.Contains("Pump Simulator is not in this setup package; skipped", log);
        Assert.Equal($"Installed FuelDirect2 {General.version} to {InstallDirectory}", log[^1]);
        Assert.Equal(PackageFile("FD2GUI", "FD2GUI.exe"), File.ReadAllText(InstalledFile("Tools", "FD2GUI", "FD2GUI.exe")));
        Assert.False(Directory.Exists(InstalledFile("Tools", "FD2TestUtility")));

        // Upgrade over an older build that has written its own data.
        File.WriteAllText(InstalledFile("SOLRENIX.exe"), "SOLRENIX test build 1");
        Directory.CreateDirectory(InstalledFile("PIE_Data"));
        File.WriteAllText(InstalledFile("PIE_Data", "site.db"), "site data");
        await Install(testUtility: true, preserveData: true, backup: true);
        Assert.Equal(PackageFile("SOLRENIX", "SOLRENIX.exe"), File.ReadAllText(InstalledFile("SOLRENIX.exe")));
        Assert.Equal("site data", File.ReadAllText(InstalledFile("PIE_Data", "site.db")));
        Assert.True(File.Exists(InstalledFile("Tools", "FD2TestUtility", "FD2TestUtility.exe")));
        // The backup is a sibling of the install folder in root. Exactly one must exist, and it
        // must hold the program file from before the upgrade.
        var backup = Assert.Single(Directory.GetDirectories(root, "FuelDirect2.backup-*"));
        Assert.Equal("SOLRENIX test build 1", File.ReadAllText(Path.Combine(backup, "SOLRENIX.exe")));

        // Repair puts back a deleted program file.
        File.Delete(InstalledFile("Tools", "FD2GUI", "FD2GUI.exe"));
        // Reinstalling the same selection without a backup restores the deleted file.
        await Install(testUtility: true, preserveData: true, backup: false);
        Assert.True(File.Exists(InstalledFile("Tools", "FD2GUI", "FD2GUI.exe")));

        // Removing with kept data leaves only what the programs wrote.
        await engine.RemoveAsync(InstallDirectory, preserveData: true, cancellation.Token);
        Assert.False(engine.ExistingInstallFound(InstallDirectory));
        // Only the data file written at 384 remains: every installed program file is gone and the
        // install is no longer detected.
        Assert.Equal(new[] { InstalledFile("PIE_Data", "site.db") }, Directory.GetFiles(InstallDirectory, "*", SearchOption.AllDirectories));

        await engine.RemoveAsync(InstallDirectory, preserveData: false, cancellation.Token);
        Assert.False(Directory.Exists(InstallDirectory));
    }

    [Fact]
    public async Task Install_WithoutKeepingData_LeavesOnlyTheSelectedComponents()
    {
        await Install(testUtility: true, preserveData: true, backup: false);
        Directory.CreateDirectory(InstalledFile("PIE_Data"));
        File.WriteAllText(InstalledFile("PIE_Data", "site.db"), "site data");

        // With preserveData false, PIE_Data is dropped, and the test utility, now unselected, is
        // removed as well.
        await Install(testUtility: false, preserveData: false, backup: false);

        Assert.False(Directory.Exists(InstalledFile("PIE_Data")));
        Assert.False(Directory.Exists(InstalledFile("Tools", "FD2TestUtility")));
        Assert.True(engine.ExistingInstallFound(InstallDirectory));
        // No rollback copy may remain beside a completed install.
        Assert.False(Directory.Exists(InstallDirectory + ".rollback"));
    }

    [Fact]
    public async Task CancelDuringUpgrade_RollsBackToWhatWasThere()
    {
        await Install(testUtility: false, preserveData: true, backup: false);
        File.WriteAllText(InstalledFile("SOLRENIX.exe"), "SOLRENIX test build 1");
        File.WriteAllText(InstalledFile("site.xml"), "<Config />");
        var before = Snapshot(InstallDirectory);

        // Cancel once the core files are already overwritten.
        onProgress = report =>
        {
            // FD2GUI comes after SOLRENIX in the component list, so by the time its copy is
            // reported the core files have been replaced.
            if (report.Message.StartsWith("Copying FuelDirect2 GUI"))
            {
                cancellation.Cancel();
            }
        };

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Install(testUtility: true, preserveData: true, backup: false));
        Assert.Equal(before, Snapshot(InstallDirectory));
        // Only the install folder remains in root: no backup or rollback folder is left behind.
        Assert.Equal(new[] { InstallDirectory }, Directory.GetDirectories(root));
        Assert.Contains($"Rolled back {InstallDirectory} to what was there before", log);
    }

    [Fact]
    public async Task Install_FailsAndLeavesNothingWhenTheRequiredComponentIsNotInThePackage()
    {
        // No folder named SOLRENIX-missing exists in the payload.
        var components = new[] { new InstallerComponent("SOLRENIX", "FuelDirect2", "SOLRENIX-missing", string.Empty, true, true) };

        await Assert.ThrowsAsync<DirectoryNotFoundException>(() =>
            engine.InstallOrUpdateAsync(InstallDirectory, components, true, true, false, true, OleBridgeArchitecture.X86, cancellation.Token));

        // Root is empty, so no install folder is left behind.
        Assert.Empty(Directory.GetFileSystemEntries(root));
    }

    private Task Install(bool testUtility, bool preserveData, bool backup)
    {
        return engine.InstallOrUpdateAsync(InstallDirectory, Components(testUtility), preserveData, true, false, backup, OleBridgeArchitecture.X86, cancellation.Token);
    }

    // The list MainWindow.BuildComponentList makes: the core at the root, tools under Tools.
    private static InstallerComponent[] Components(bool testUtility)
    {
        // The fifth argument decides whether a component is installed: FD2TestUtility when
        // testUtility is true and PumpSimulator otherwise, while SOLRENIX and FD2GUI are always
        // installed.
        return new[]
        {
            new InstallerComponent("SOLRENIX", "FuelDirect2", "SOLRENIX", string.Empty, true, true),
            new InstallerComponent("FD2GUI", "FuelDirect2 GUI", "FD2GUI", Path.Combine("Tools", "FD2GUI"), true, false, "FD2GUI.exe"),
            new InstallerComponent("FD2TestUtility", "SOLRENIX Test Utility", "FD2TestUtility", Path.Combine("Tools", "FD2TestUtility"), testUtility),
            new InstallerComponent("PumpSimulator", "Pump Simulator", "PumpSimulator", Path.Combine("Tools", "PumpSimulator"), !testUtility)
        };
    }

    private string InstalledFile(params string[] parts)
    {
        return Path.Combine(InstallDirectory, Path.Combine(parts));
    }

    private static string PackageFile(string folder, string name)
    {
        // Reads a file from the unpacked payload, to compare with its installed copy.
        return File.ReadAllText(Path.Combine(InstallPaths.PayloadDirectory, folder, name));
    }

    private static string Snapshot(string directory)
    {
        // Files are sorted so the string does not depend on enumeration order. Each line is
        // relative path=content.
        return string.Join("\n", Directory.GetFiles(directory, "*", SearchOption.AllDirectories).Order()
            .Select(file => $"{Path.GetRelativePath(directory, file)}={File.ReadAllText(file)}"));
    }

    /// <summary>
    /// Report calls the delegate directly on the reporting thread, unlike Progress&lt;T&gt;, which
    /// posts to a captured synchronisation context. A cancel made inside a report is therefore in
    /// place before Report returns.
    /// </summary>
    private sealed class Reporter(Action<InstallProgress> onReport) : IProgress<InstallProgress>
    {
        public void Report(InstallProgress value) => onReport(value);
    }
}
