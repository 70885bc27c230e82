/*
 * Starts one Xvfb server shared by the "X display" collection, reads the display number it picks,
 * exports DISPLAY to this process and kills the server on Dispose.
 */
using System.Diagnostics;
using Xunit;

namespace FDSharpGUI.Tests;

/// <summary>Starts a private Xvfb display for the WinForms tests and stops it afterwards.</summary>
public sealed class XvfbFixture : IDisposable
{
    private readonly Process xvfb;
    public string Display { get; }

    public XvfbFixture()
    {
        // -displayfd 1 makes Xvfb choose a free display and write its number to stdout.
        xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -screen 0 1024x768x24 -nolisten tcp")
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
        });
        xvfb.BeginErrorReadLine();
        Display = ":" + xvfb.StandardOutput.ReadLine().Trim();
        Environment.SetEnvironmentVariable("DISPLAY", Display);
    }

    public void Dispose()
    {
        xvfb.Kill();
        xvfb.WaitForExit();
    }
}

[CollectionDefinition("X display")]
public class XDisplayCollection : ICollectionFixture<XvfbFixture> { }
