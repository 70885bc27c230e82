using System.Diagnostics;
using System.Text;
using Xunit;

namespace FuelDirectUpdater.Tests;

/// <summary>
/// Runs the built updater from an install folder of its own (version 1.2.3 or 1.2.4, an old
/// SOLRENIX.txt, PIE_Data, and a running process named SOLRENIX) at a terminal made by script(1),
/// in its own PID namespace, against the MariaDB and HTTP server of <see cref="UpdateHosts"/>.
/// </summary>
public class UpdaterTests : IClassFixture<UpdateHosts>
{
    readonly UpdateHosts hosts;
    readonly string app;

    public UpdaterTests(UpdateHosts hosts)
    {
        this.hosts = hosts;
        app = Path.Combine(hosts.Root, "app-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(app, "PIE_Data"));
        foreach (string file in Directory.GetFiles(UpdateHosts.Build))
            File.Copy(file, Path.Combine(app, Path.GetFileName(file)));
        File.Copy("/bin/sleep", Path.Combine(app, "SOLRENIX"));
        File.WriteAllText(Path.Combine(app, "SOLRENIX.txt"), "old");
        File.WriteAllText(Path.Combine(app, "PIE_Data", "pumps.txt"), "kept");
    }

    [Fact]
    public void InstalledVersionEqualToTheNewestIsUpToDate()
    {
        // 1.2.4 matches 01.02.04 only once padded; unpadded, 124 would be taken for older.
        string output = RunUpdater("1.2.4", "01.02.04", hosts.ZipSha2, null);
        Assert.Contains("Software is up to date.", output);
        AssertNothingSwapped(output);
    }

    [Fact]
    public void DeclinedUpdateExitsAndChangesNothing()
    {
        string output = RunUpdater("1.2.3", "01.02.04", hosts.ZipSha2, "n");
        Assert.Contains("Latest Version available for FuelDirect 2 is : v01.02.04 Current installed Version is : v01.02.03", output);
        AssertNothingSwapped(output);
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(app, "Update")));
    }

    [Fact]
    public void AcceptedUpdateStopsSolrenixAndSwapsTheFilesKeepingTheOldOnes()
    {
        string output = RunUpdater("1.2.3", "01.02.04", hosts.ZipSha2, "y");
        Assert.Contains("Files extracted successfully", output);
        Assert.Contains("SOLRENIX exit 137", output); // killed by the updater, not by the test
        Assert.Equal("new", File.ReadAllText(Path.Combine(app, "SOLRENIX.txt")));
        Assert.Contains("1.2.4", File.ReadAllText(Path.Combine(app, "CurrentVersion.json")));
        Assert.Equal("old", File.ReadAllText(Path.Combine(app, "OLD", "SOLRENIX.txt")));
        Assert.Contains("1.2.3", File.ReadAllText(Path.Combine(app, "OLD", "CurrentVersion.json")));
        Assert.True(File.Exists(Path.Combine(app, "OLD", "FuelDirectUpdater.dll")));
        Assert.Equal("kept", File.ReadAllText(Path.Combine(app, "PIE_Data", "pumps.txt")));
        Assert.False(Directory.Exists(Path.Combine(app, "OLD", "PIE_Data")));
    }

    [Fact]
    public void ReleaseWithAnotherChecksumIsNotInstalled()
    {
        string output = RunUpdater("1.2.3", "01.02.04", new string('0', 64), "y");
        Assert.Contains("Invalid Checksum", output);
        AssertNothingSwapped(output);
    }

    [Fact]
    public void ReleaseMissingOnTheServerEndsTheProgramWithTheError()
    {
        string output = RunUpdater("1.2.3", "01.02.05", hosts.ZipSha2, "y");
        Assert.Contains("(404) File not found", output);
        AssertNothingSwapped(output);
    }

    [Fact]
    public void MissingVersionFileEndsTheProgramWithTheError()
    {
        string output = RunUpdater(null, "01.02.04", hosts.ZipSha2, null);
        Assert.Contains("CurrentVersion.json", output);
        AssertNothingSwapped(output);
    }

    [Fact]
    public void FailedMoveIntoOldPutsTheMovedFilesBack()
    {
        // folders move first, so Reports is in OLD when the file held by a bind mount fails to move
        Directory.CreateDirectory(Path.Combine(app, "Reports"));
        File.WriteAllText(Path.Combine(app, "Reports", "day.txt"), "kept");
        File.WriteAllText(Path.Combine(app, "busy"), "");
        string output = RunUpdater("1.2.3", "01.02.04", hosts.ZipSha2, "y", "mount --bind busy busy; ");
        Assert.Contains("Files extracted successfully", output);
        Assert.Equal("kept", File.ReadAllText(Path.Combine(app, "Reports", "day.txt")));
        Assert.Equal("old", File.ReadAllText(Path.Combine(app, "SOLRENIX.txt")));
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(app, "OLD")));
    }

    void AssertNothingSwapped(string output)
    {
        Assert.Contains("SOLRENIX exit 143", output); // still running until the test stopped it
        Assert.Equal("old", File.ReadAllText(Path.Combine(app, "SOLRENIX.txt")));
        Assert.True(File.Exists(Path.Combine(app, "FuelDirectUpdater.dll")));
        Assert.False(Directory.Exists(Path.Combine(app, "OLD")));
    }

    /// <summary>
    /// Starts the updater beside a running SOLRENIX, types <paramref name="key"/> at the prompt
    /// (none: no prompt is expected) and returns the terminal's text once the updater has ended
    /// by itself. No <paramref name="installed"/> leaves out CurrentVersion.json; <paramref name="setup"/>
    /// runs first in the updater's namespaces.
    /// </summary>
    string RunUpdater(string? installed, string newest, string sha2, string? key, string setup = "")
    {
        if (installed != null)
            File.WriteAllText(Path.Combine(app, "CurrentVersion.json"), "{\"Version\":\"" + installed + "\"}");
        hosts.Release(newest, sha2);
        var info = new ProcessStartInfo("script") { WorkingDirectory = app, RedirectStandardInput = true, RedirectStandardOutput = true };
        foreach (string arg in new[] { "-qfec", "unshare --pid --fork --mount-proc sh -c '" + setup + "./SOLRENIX 600 & p=$!; ./FuelDirectUpdater; " +
                 "kill $p 2>/dev/null; wait $p; echo \"SOLRENIX exit $?\"'", "/dev/null" })
            info.ArgumentList.Add(arg);
        foreach (var (name, value) in hosts.Settings)
            info.Environment[name] = value;
        info.Environment["TERM"] = "xterm";
        using var script = Process.Start(info)!;
        var output = new StringBuilder();
        var reader = Task.Run(() =>
        {
            var buffer = new char[4096];
            for (int n; (n = script.StandardOutput.Read(buffer, 0, buffer.Length)) > 0;)
                lock (output) output.Append(buffer, 0, n);
        });
        if (key != null)
        {
            var deadline = DateTime.UtcNow.AddSeconds(60);
            while (!Text(output).Contains("Would you like to update now [y/n]") && !script.HasExited && DateTime.UtcNow < deadline)
                Thread.Sleep(100);
            Assert.Contains("Would you like to update now [y/n]", Text(output));
            script.StandardInput.Write(key);
            script.StandardInput.Flush();
        }
        bool ended = script.WaitForExit(60_000);
        if (!ended)
            script.Kill(true);
        reader.Wait(5_000);
        Assert.True(ended, "the updater did not end by itself:\n" + Text(output));
        return Text(output);
    }

    static string Text(StringBuilder output)
    {
        lock (output) return output.ToString();
    }
}
