/*
 * Test scaffolding, not product code: a POS-port peer on 127.0.0.1 that records every packet it
 * receives and answers in the shapes the controller's POS ports use. A PAM/PIB frame
 * (STX text ETX LRC, LRC = XOR of text and ETX) gets ACK and a framed reply, a PCC frame
 * (STX text ETX check, check = minus the byte sum, low seven bits) gets a framed reply, a frame
 * whose check byte fits neither gets NAK, and plain text is echoed.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(TestSendCommandSocket.Tests.TestAppBuilder))]

namespace TestSendCommandSocket.Tests
{
    public static class TestAppBuilder
    {
        public static AppBuilder BuildAvaloniaApp() =>
            AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }

    public sealed class PosPortPeer : IDisposable
    {
        private readonly TcpListener listener = new(IPAddress.Loopback, 0);
        public readonly List<byte[]> Received = new();
        public volatile int Connections, Closed;

        public PosPortPeer()
        {
            listener.Start();
            _ = Task.Run(async () =>
            {
                try { while (true) { var c = await listener.AcceptTcpClientAsync(); Connections++; _ = Task.Run(() => Serve(c)); } }
                catch { }
            });
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        private static byte Lrc(IEnumerable<byte> b) => b.Aggregate((byte)0, (a, x) => (byte)(a ^ x));
        private static byte Check(IEnumerable<byte> b) => (byte)(-b.Sum(x => x) & 0x7F);

        private async Task Serve(TcpClient c)
        {
            using var s = c.GetStream();
            var buf = new byte[8192];
            int n;
            try
            {
                while ((n = await s.ReadAsync(buf)) > 0)
                {
                    var d = buf[..n];
                    lock (Received) Received.Add(d);
                    byte[] reply;
                    if (n >= 3 && d[0] == 2 && d[^2] == 3)
                    {
                        var body = d[1..^2];
                        if (d[^1] == Lrc(d[1..^1]))
                        {
                            var r = Frame("OK:", body);
                            reply = [6, .. r, Lrc(r[1..])];
                        }
                        else if (d[^1] == Check(d[..^1]))
                        {
                            var r = Frame("PCC:", body);
                            reply = [.. r, Check(r)];
                        }
                        else reply = [0x15];
                    }
                    else reply = [.. Encoding.ASCII.GetBytes("ECHO:"), .. d];
                    await s.WriteAsync(reply);
                }
            }
            catch { }
            Closed++;
        }

        private static byte[] Frame(string tag, byte[] body) => [2, .. Encoding.ASCII.GetBytes(tag), .. body, 3];

        public void Dispose() => listener.Stop();
    }
}
