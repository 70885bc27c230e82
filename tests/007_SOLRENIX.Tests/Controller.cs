using System.Net;
using System.Net.Sockets;
using System.Text;
using SOLRENIX;
using Xunit;

namespace SOLRENIX.Tests;

/// <summary>
/// Runs SOLRENIX's own Main in this process on a temporary config, the way its start command does,
/// and clears Program.active to stop it as Ctrl+C does.
/// </summary>
public sealed class Controller : IDisposable
{
    public readonly int GuiPort = FreePort();
    public readonly string ConfigFile = Path.GetTempFileName();
    private readonly Thread main;

    public Controller(params string[] channels)
    {
        File.WriteAllText(ConfigFile, Config(GuiPort, channels));
        Program.GDM = null;
        main = new Thread(() => Program.Main(new[] { ConfigFile }));
        main.Start();
        Until(() => Program.GDM != null);
    }

    public static string Config(int guiPort, params string[] channels) =>
        $"<Config><GUI><Port>{guiPort}</Port></GUI>{string.Concat(channels)}</Config>";

    public static string Channel(int id, string protocol, int port, params int[] dispensers) =>
        $"<DISPENSERCHANNEL><ChannelID>{id}</ChannelID><CommType>Ethernet</CommType><Protocol>{protocol}</Protocol>" +
        $"<IPAddress>127.0.0.1</IPAddress><Port>{port}</Port><VolumeDP>3</VolumeDP><DollarDP>2</DollarDP><PPUDP>3</PPUDP>" +
        $"<PumpSettings Brand=\"{protocol}\">{string.Concat(dispensers.Select(d => $"<Dispenser No=\"{d}\"/>"))}</PumpSettings></DISPENSERCHANNEL>";

    /// <summary>One request as 002 sends it: one write, the reply read after 200 ms.</summary>
    public string Ask(string request) => Ask(GuiPort, request);

    public static string Ask(int guiPort, string request)
    {
        using var client = new TcpClient();
        try { client.Connect("127.0.0.1", guiPort); }
        catch (SocketException) { return ""; }
        var stream = client.GetStream();
        stream.Write(Encoding.ASCII.GetBytes(request));
        Thread.Sleep(200);
        if (!stream.DataAvailable) return "";
        byte[] buffer = new byte[8096];
        return Encoding.UTF8.GetString(buffer, 0, stream.Read(buffer));
    }

    public static void Until(Func<bool> condition, int timeoutMs = 15000)
    {
        var deadline = DateTime.Now.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            Assert.True(DateTime.Now < deadline, "condition not reached in time");
            Thread.Sleep(50);
        }
    }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public void Dispose()
    {
        Program.active = false;
        Assert.True(main.Join(5000));
        // the pump sides see active cleared at the end of their pass
        Thread.Sleep(1500);
        File.Delete(ConfigFile);
    }
}
