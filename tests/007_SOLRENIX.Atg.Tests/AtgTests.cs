using System.Diagnostics;
using System.Runtime.InteropServices;
using FuelDirectOleBridge;
using SOLRENIX.Enums;
using SOLRENIX.Models;
using SOLRENIX.Tests;

namespace SOLRENIX.Atg.Tests;

/// <summary>
/// A site with two tank consoles: the VR350 stand-in on TCP and a second one on one end of a socat pty pair,
/// and SOLRENIX's own Main running in this process (Controller) on a config with one &lt;ATG&gt; for each.
/// </summary>
public sealed class Site : IDisposable
{
    private readonly List<Process> processes = new();
    private readonly Controller controller;
    private readonly int consolePort;
    private Process console;
    public readonly FuelDirectApplication Fd;

    public Site()
    {
        Process socat = Start("socat", "-d -d pty,raw,echo=0 pty,raw,echo=0");
        string[] ptys = { Pty(socat), Pty(socat) };
        int port = consolePort = Controller.FreePort(), fdPort = Controller.FreePort();
        (console = Start("dotnet", $"VR350Console.dll --tcp {port}")).StandardOutput.ReadLine();
        Start("dotnet", $"VR350Console.dll --serial {ptys[1]} --tank 3,900,15000,0,15").StandardOutput.ReadLine();
        controller = new Controller(
            $"<ATG><Protocol>VR350</Protocol><CommType>Ethernet</CommType><IPAddress>127.0.0.1</IPAddress><Port>{port}</Port><TANKS><tank ID=\"1\"/><tank ID=\"2\"/></TANKS></ATG>",
            $"<ATG><Protocol>VR350</Protocol><CommType>Serial</CommType><Port>{ptys[0]}</Port><Baud>9600</Baud><DataBits>8</DataBits><StopBits>1</StopBits><Parity>None</Parity><ID>2</ID><TANKS><tank ID=\"3\"/></TANKS></ATG>",
            $"<POS><Protocol>FuelDirectSocketSerial</Protocol><CommType>Ethernet</CommType><Port>{fdPort}</Port></POS>");
        // the bridge reads all three settings; on this machine there is no registry to fall back on
        foreach (var (name, value) in new[] { ("HOST", "127.0.0.1"), ("PORT", fdPort.ToString()), ("TIMEOUT_MS", "10000") })
            Environment.SetEnvironmentVariable("SOLRENIX_OLE_BRIDGE_" + name, value);
        Fd = new FuelDirectApplication();
    }

    private Process Start(string file, string arguments)
    {
        var process = Process.Start(new ProcessStartInfo(file, arguments)
        { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = AppContext.BaseDirectory })!;
        processes.Add(process);
        return process;
    }

    private static string Pty(Process socat)
    {
        string line;
        while (!(line = socat.StandardError.ReadLine()!).Contains("PTY is ")) { }
        return line.Substring(line.IndexOf("PTY is ") + 7).Trim();
    }

    public ATGTank Tank(int atg, int id) => Program.ATGs[atg].getATGTank(id)!;

    /// <summary>Ends the TCP console, which drops its link, and starts it again on its port.</summary>
    public Process RestartTcpConsole()
    {
        console.Kill();
        console.WaitForExit();
        processes.Remove(console);
        (console = Start("dotnet", $"VR350Console.dll --tcp {consolePort}")).StandardOutput.ReadLine();
        return console;
    }

    public void Dispose()
    {
        Fd.Dispose();
        controller.Dispose();
        foreach (Process process in processes) { process.Kill(); process.Dispose(); }
    }
}

public class AtgTests : IClassFixture<Site>
{
    private readonly Site site;

    public AtgTests(Site site) => this.site = site;

    [Fact]
    public void TcpConsoleIsReadIntoTheTanksAndAskedAgainAfterItsLinkDrops()
    {
        // CSLD is the last request of a pass: once it is read, every report of the pass is in.
        Controller.Until(() => Program.ATGs.Count == 2 && site.Tank(0, 2).clsdresult != null, 180000);
        ATGTank full = site.Tank(0, 1), low = site.Tank(0, 2);
        Assert.Equal((12000m, 8000m, 16.5m), (full.inventory, full.ullage, full.temp));
        Assert.Equal(12000m, Assert.Single(full.deliveries).endingVolume);
        Assert.Equal(7000m, full.deliveries[0].startingVolume);
        Assert.Equal(12000m, full.leakDetectReport.startingVolume);
        Assert.Equal((TankAlarmStatus.NORMAL, TankAlarmStatus.ALARM), (full.alarmStatus.Value, low.alarmStatus.Value));
        Assert.Empty(full.alarms);
        Assert.Equal(AlarmTypes.TankLowProductAlarm, Assert.Single(low.alarms).alarm);
        Assert.Equal(7.5m, Assert.Single(low.leakTestHistoryReports).percentageOfFullVolume);
        Assert.Equal((TankProfiles.Linear, CLSDResultStatus.Pass), (low.profile.Value, low.clsdresult.Value));

        // the console comes back on its port: the ATG connects again and its next request reaches it
        Process console = site.RestartTcpConsole();
        Task<string> asked = Task.Run(() => console.StandardOutput.ReadLine());
        Assert.True(asked.Wait(180000) && asked.Result.StartsWith("<- "));
    }

    [Fact]
    public void SerialConsoleIsReadIntoTheTanks()
    {
        Controller.Until(() => Program.ATGs.Count == 2 && site.Tank(1, 3).clsdresult != null, 180000);
        ATGTank tank = site.Tank(1, 3);
        Assert.Equal((900m, 14100m), (tank.inventory, tank.ullage));
        Assert.Equal(900m, Assert.Single(tank.deliveries).endingVolume);
        Assert.Equal(TankAlarmStatus.ALARM, tank.alarmStatus);
        Assert.Equal(AlarmTypes.TankLowProductAlarm, Assert.Single(tank.alarms).alarm);
        Assert.Equal((TankProfiles.Linear, CLSDResultStatus.Pass), (tank.profile.Value, tank.clsdresult.Value));
    }

    [Fact]
    public void TheBridgeReadsTheTankReportAndItsStatus()
    {
        Controller.Until(() => Program.ATGs.Count == 2 && Program.ATGs.All(a => a.tanks.All(t => t.lastpoll != null)), 60000);
        Assert.Equal("Status=READY\r\nTanks=3\r\n", site.Fd.TankMonitorReportStatus);

        Assert.Throws<COMException>(() => site.Fd.TankMonitorStartReport = "9");
        site.Fd.TankMonitorStartReport = "3";
        string report = site.Fd.TankMonitorReport;
        Assert.StartsWith("Tanks=1\r\nTank03={", report);
        Assert.Contains("\"inventory\":900.0", report);

        site.Fd.TankMonitorStartReport = "0";
        Assert.StartsWith("Tanks=3\r\n", site.Fd.TankMonitorReport);

        // a reply longer than one 8192-byte read (the error queue after 200 failed puts) is read whole
        Assert.Equal("Result=OK\r\n", site.Fd.ClearErrorQue);
        for (int i = 0; i < 200; i++)
            Assert.Throws<COMException>(() => site.Fd.Stop = "9");
        Assert.EndsWith("\r\nItem200=095F,SYSTEM_PUMP_NOT_FOUND,Pump not found\r\n", site.Fd.ReadErrorQue);
        Assert.Equal("Status=READY\r\nTanks=3\r\n", site.Fd.TankMonitorReportStatus);
    }
}
