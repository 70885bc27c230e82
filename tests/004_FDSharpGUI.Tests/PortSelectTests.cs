/*
 * Exercises the port-selection form on a private X display: one test launches the built program
 * under mono and waits for its window by title, the others drive an in-process form through
 * PortSelect. Most follow one pattern: pick a device type, brand or device, edit options, switch
 * away and back, and assert that the labels and edits survive. All tests share the XvfbFixture
 * through the "X display" collection, so they run one after another on the same display.
 */
using System.Diagnostics;
using System.Windows.Forms;
using Xunit;

namespace FDSharpGUI.Tests;

[Collection("X display")]
public class PortSelectTests
{
    private readonly XvfbFixture x;

    public PortSelectTests(XvfbFixture x) => this.x = x;

    [Fact]
    public void TheProgramOpensItsWindow()
    {
        string exe = typeof(frmPortSelect).Assembly.Location;
        // UseShellExecute is off so the child gets the DISPLAY set here in its environment.
        var psi = new ProcessStartInfo("mono", $"\"{exe}\"") { UseShellExecute = false };
        psi.EnvironmentVariables["DISPLAY"] = x.Display;
        using Process app = Process.Start(psi);
        try
        {
            // With --sync, xdotool waits until a window titled exactly "Port Select" exists;
            // timeout stops it after 60 seconds, leaving the output empty so the NotEqual check
            // fails.
            var search = new ProcessStartInfo("timeout", "60 xdotool search --sync --name \"^Port Select$\"")
            {
                UseShellExecute = false, RedirectStandardOutput = true
            };
            search.EnvironmentVariables["DISPLAY"] = x.Display;
            using Process xdotool = Process.Start(search);
            string window = xdotool.StandardOutput.ReadToEnd().Trim();
            xdotool.WaitForExit();
            Assert.NotEqual("", window);
            Assert.False(app.HasExited);
        }
        finally
        {
            app.Kill();
            app.WaitForExit();
        }
    }

    [Fact]
    public void DispenserBrandShowsItsOptionsAndKeepsEdits()
    {
        using var f = new PortSelect();
        f.Pick("cbBrand", "Gilbarco");

        // Choosing Gilbarco relabels all five option rows and shows the fifth combo.
        Assert.Equal(new[] { "Channel Speed", "SFC", "Hose Test", "Digit Mode", "No handle to Authorize" },
            new[] { 1, 2, 3, 4, 5 }.Select(i => f.Get<Label>("lblCfg" + i).Text));
        Assert.True(f.Visible("cbCfg5"));
        Assert.Equal("Channel Defaults", f.Shown("cbDeviceID"));
        Assert.Equal(17, f.Combo("cbDeviceID").Items.Count);

        f.Pick("cbCfg1", "Modular");
        f.Pick("cbCfg2", "OFF");
        // Once a single device is chosen, cbCfg1 is disabled.
        f.Pick("cbDeviceID", 3);
        Assert.False(f.Combo("cbCfg1").Enabled);
        f.Pick("cbCfg4", "7");
        f.Pick("cbDolDP", 1);
        // Device 3 got Digit Mode 7 and dollar decimals 1 while device 1 still shows 5, so edits
        // stay with the device they were made on and return when it is picked again.
        f.Pick("cbDeviceID", 1);
        Assert.Equal("5", f.Shown("cbCfg4"));
        f.Pick("cbDeviceID", 3);
        Assert.Equal("7", f.Shown("cbCfg4"));
        Assert.Equal("1", f.Shown("cbDolDP"));

        // Switching to Readers and back must restore the dispenser brand and the channel-default
        // edits.
        f.Pick("cbDeviceType", "Readers");
        f.Pick("cbDeviceType", "Dispensers");
        Assert.Equal("Gilbarco", f.Shown("cbBrand"));
        Assert.Equal("Modular", f.Shown("cbCfg1"));
        Assert.Equal("OFF", f.Shown("cbCfg2"));
    }

    [Theory]
    [InlineData("Wayne")]
    [InlineData("Bennett")]
    [InlineData("Tokheim")]
    [InlineData("Kraus")]
    [InlineData("Deer")]
    [InlineData("PMC")]
    public void EachDispenserBrandKeepsEveryOptionOfItsChannelDefaults(string brand)
    {
        using var f = new PortSelect();
        // Every visible, enabled combo is stepped to its next item, wrapping with the modulo: with
        // 3 items, index 2 goes to 0.
        f.Pick("cbBrand", brand);
        var edited = new Dictionary<string, string>();
        foreach (string combo in new[] { "cbDolDP", "cbVolDP", "cbPPUDP", "cbCfg1", "cbCfg2", "cbCfg3", "cbCfg4", "cbCfg5" })
        {
            ComboBox cb = f.Combo(combo);
            if (!cb.Visible || !cb.Enabled)
                continue;
            f.Pick(combo, cb.Items[(cb.SelectedIndex + 1) % cb.Items.Count]);
            edited[combo] = f.Shown(combo);
        }
        Assert.Contains("cbCfg1", edited.Keys);

        // Leaving for device 1 and returning to Channel Defaults must show exactly the stepped
        // values again; f.Shown serves as the value selector, reading each combo now.
        f.Pick("cbDeviceID", 1);
        f.Pick("cbDeviceID", "Channel Defaults");
        Assert.Equal(edited, edited.Keys.ToDictionary(c => c, f.Shown));
    }

    [Fact]
    public void ReaderBrandShowsItsOptionsAndKeepsEdits()
    {
        using var f = new PortSelect();
        f.Pick("cbDeviceType", "Readers");
        f.Pick("cbBrand", "Conexxus");
        Assert.Equal("Model:", f.Get<Label>("lblCfg1").Text);
        Assert.Equal("Quickchip:", f.Get<Label>("lblCfg2").Text);
        Assert.False(f.Visible("cbCfg3"));

        // Reader device 2 takes Invenco and YES while device 1 keeps Wayne and NO, so reader
        // options are also kept per device.
        f.Pick("cbDeviceID", 2);
        f.Pick("cbCfg1", "Invenco");
        f.Pick("cbCfg2", "YES");
        f.Pick("cbDeviceID", 1);
        Assert.Equal("Wayne", f.Shown("cbCfg1"));
        Assert.Equal("NO", f.Shown("cbCfg2"));
        f.Pick("cbDeviceID", 2);
        Assert.Equal("Invenco", f.Shown("cbCfg1"));
        Assert.Equal("YES", f.Shown("cbCfg2"));

        // Switching the reader brand to Gilbarco relabels row one as Baud Rate; its edits must
        // survive a trip through Dispensers, with rows four and five left at NO.
        f.Pick("cbBrand", "Gilbarco");
        Assert.Equal("Baud Rate:", f.Get<Label>("lblCfg1").Text);
        Assert.True(f.Visible("cbCfg5"));
        f.Pick("cbCfg1", "19200");
        f.Pick("cbCfg2", "Monochrome");
        f.Pick("cbCfg3", "YES");
        f.Pick("cbDeviceType", "Dispensers");
        f.Pick("cbDeviceType", "Readers");
        Assert.Equal("Gilbarco", f.Shown("cbBrand"));
        Assert.Equal(new[] { "19200", "Monochrome", "YES", "NO", "NO" },
            new[] { 1, 2, 3, 4, 5 }.Select(i => f.Shown("cbCfg" + i)));
    }

    [Fact]
    public void POSCarWashATGAndPriceSignChoicesAreKept()
    {
        using var f = new PortSelect();
        f.Pick("cbDeviceType", "POS");
        f.Pick("cbBrand", "PCC");
        Assert.Equal("Serial", f.Shown("cbComType"));
        Assert.True(f.Visible("cbPort"));
        Assert.False(f.Visible("tbIPAddress"));
        f.Pick("cbComType", "Ethernet");
        Assert.True(f.Visible("tbIPAddress"));
        Assert.False(f.Visible("cbPort"));

        f.Pick("cbDeviceType", "Car Wash");
        f.Pick("cbBrand", "Unitec");
        // Car wash com types depend on the brand, and Unitec's CE4000 choice comes back after a
        // detour through Ryko.
        Assert.Contains("ENTERLINK", f.Combo("cbComType").Items.Cast<string>());
        f.Pick("cbComType", "CE4000");
        f.Pick("cbBrand", "Ryko");
        Assert.Contains("HAMILTON", f.Combo("cbComType").Items.Cast<string>());
        f.Pick("cbBrand", "Unitec");
        Assert.Equal("CE4000", f.Shown("cbComType"));

        f.Pick("cbDeviceType", "ATG");
        f.Pick("cbBrand", "VR350");
        Assert.True(f.Visible("cbPort") && f.Visible("tbIPAddress"));
        Assert.False(f.Visible("cbComType"));

        f.Pick("cbDeviceType", "Price Signs");
        f.Pick("cbBrand", "DAKTRONICS");
        Assert.True(f.Visible("cbPort"));
        Assert.False(f.Visible("tbIPAddress"));

        // Channel 2 starts with no brand; back on channel 1, each device type restores the brand
        // and com type chosen above, including POS over Ethernet with its IP box shown.
        f.Pick("cbChannel", 2);
        Assert.Equal("None", f.Shown("cbBrand"));
        f.Pick("cbChannel", 1);
        Assert.Equal("DAKTRONICS", f.Shown("cbBrand"));
        f.Pick("cbDeviceType", "ATG");
        Assert.Equal("VR350", f.Shown("cbBrand"));
        f.Pick("cbDeviceType", "Car Wash");
        Assert.Equal("Unitec", f.Shown("cbBrand"));
        Assert.Equal("CE4000", f.Shown("cbComType"));
        f.Pick("cbDeviceType", "POS");
        Assert.Equal("PCC", f.Shown("cbBrand"));
        Assert.Equal("Ethernet", f.Shown("cbComType"));
        Assert.True(f.Visible("tbIPAddress"));
    }
}
