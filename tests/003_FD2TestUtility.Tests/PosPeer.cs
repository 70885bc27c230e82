/*
 * Test scaffolding: a POS-channel peer on 127.0.0.1 (TCP) or on one end of a socat pty pair that
 * answers in the shapes the tool parses. A read that starts with STX is a PCC frame: K gets
 * "PCC 8.00" with ETX right after the version, *CR the config payload, *VL a VTP redirect served
 * by a one-shot binary listener, anything else ACK and the body echoed in a frame. A read that
 * starts with NUL (the high byte of an IFSF envelope's length) comes back byte for byte. Any other
 * read is an FD text block and gets Result=OK and Verb=<first line>. Every request is recorded.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace FD2TestUtility.Tests;

public sealed class PosPeer : IDisposable
{
    public const string ConfigXml = "<Config><POS><Port>9200</Port></POS></Config>";
    public static readonly byte[] LogZip = Enumerable.Range(0, 2500).Select(i => (byte)(i * 7)).ToArray();

    public readonly ConcurrentQueue<string> Requests = new();
    private readonly TcpListener? listener;
    private readonly Process? socat;
    private volatile bool stopping;
    public int Port { get; }
    public string? ToolPty { get; }

    private PosPeer(TcpListener listener)
    {
        this.listener = listener;
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        new Thread(() =>
        {
            try
            {
                while (!stopping)
                {
                    var client = listener.AcceptSocket();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
        }) { IsBackground = true }.Start();
    }

    private PosPeer(Process socat, string toolPty, string peerPty)
    {
        this.socat = socat;
        ToolPty = toolPty;
        new Thread(() =>
        {
            try
            {
                using var stream = new FileStream(peerPty, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
                var buf = new byte[8192];
                int n;
                while (!stopping && (n = stream.Read(buf, 0, buf.Length)) > 0)
                {
                    Thread.Sleep(30); // the rest of a frame
                    stream.Write(Answer(Encoding.Latin1.GetString(buf, 0, n)));
                }
            }
            catch (IOException) { }
        }) { IsBackground = true }.Start();
    }

    public static PosPeer StartTcp()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        return new PosPeer(l);
    }

    public static PosPeer StartSerial()
    {
        var dir = Directory.CreateTempSubdirectory("p003pty").FullName;
        string tool = Path.Combine(dir, "tool"), peer = Path.Combine(dir, "peer");
        var p = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={tool} pty,raw,echo=0,link={peer}"))!;
        for (int i = 0; i < 100 && !(File.Exists(tool) && File.Exists(peer)); i++) Thread.Sleep(50);
        return new PosPeer(p, tool, peer);
    }

    private void Serve(Socket client)
    {
        var buf = new byte[8192];
        try
        {
            int n;
            while ((n = client.Receive(buf)) > 0)
            {
                if (buf[0] != 0x02) Thread.Sleep(50); // an FD block may come in pieces
                if (buf[0] != 0x02 && client.Available > 0) n += client.Receive(buf, n, buf.Length - n, SocketFlags.None);
                client.Send(Answer(Encoding.Latin1.GetString(buf, 0, n)));
            }
        }
        catch (SocketException) { }
        client.Close();
    }

    public static char Check(string frame) => (char)(-frame.Sum(c => c) & 0x7F);

    public static string Frame(string body)
    {
        string f = "\u0002" + body + "\u0003";
        return f + Check(f);
    }

    private byte[] Answer(string request)
    {
        if (request[0] == '\0')
        {
            Requests.Enqueue(request);
            return Encoding.Latin1.GetBytes(request);
        }
        if (request[0] != '\u0002')
        {
            Requests.Enqueue(request);
            string verb = request.Split("\r\n")[0];
            return Encoding.UTF8.GetBytes("Result=OK\r\nVerb=" + verb + "\r\n");
        }
        int etx = request.IndexOf('\u0003');
        if (etx < 0 || etx + 1 >= request.Length || Check(request[..(etx + 1)]) != request[etx + 1])
            return [0x15];
        string body = request[1..etx];
        Requests.Enqueue(body);
        string reply = body switch
        {
            "K" => "PCC 8.00",
            "*CR" => "a" + Encoding.UTF8.GetByteCount(ConfigXml).ToString("000000000000") + DateTime.UtcNow.Ticks.ToString("0000000000000000000")
                     + Convert.ToBase64String(Encoding.UTF8.GetBytes(ConfigXml)),
            "*VL" => StartTransfer(),
            _ => body,
        };
        return Encoding.Latin1.GetBytes("\u0006" + Frame(reply));
    }

    /// <summary>Listens once for VBR0007 and sends the log bytes as VBC chunks and a VBE.</summary>
    private string StartTransfer()
    {
        const int id = 7, chunk = 1024;
        int count = (LogZip.Length + chunk - 1) / chunk;
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        new Thread(() =>
        {
            using var s = l.AcceptSocket();
            var req = new byte[7];
            for (int got = 0; got < 7;) got += s.Receive(req, got, 7 - got, SocketFlags.None);
            Requests.Enqueue(Encoding.ASCII.GetString(req));
            var outp = new List<byte>();
            for (int i = 0; i < count; i++)
            {
                var part = LogZip.Skip(i * chunk).Take(chunk).ToArray();
                outp.AddRange("VBC"u8.ToArray());
                outp.AddRange([0, id, (byte)(i >> 24), (byte)(i >> 16), (byte)(i >> 8), (byte)i, (byte)(part.Length >> 8), (byte)part.Length]);
                outp.AddRange(part);
            }
            outp.AddRange("VBE"u8.ToArray());
            outp.AddRange([0, id, 0, 0, 0, (byte)count]);
            s.Send(outp.ToArray());
            l.Stop();
        }) { IsBackground = true }.Start();
        return "VTP" + id.ToString("0000") + port.ToString("00000") + LogZip.Length.ToString("0000000000") + chunk.ToString("0000") + count.ToString("000000");
    }

    public void Dispose()
    {
        stopping = true;
        listener?.Stop();
        if (socat is { HasExited: false }) { socat.Kill(); socat.WaitForExit(); }
    }
}
