/*
 * Test scaffolding, not product code: a POS-port peer on 127.0.0.1 that records every packet it
 * receives and echoes it, or with SilentMs set answers nothing and hangs up after that long.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(TestSendCommandSocket.Tests.TestAppBuilder))]

namespace TestSendCommandSocket.Tests
{
    /// <summary>
    /// Builds the app on the Avalonia headless platform; the assembly attribute above uses it for
    /// the AvaloniaFact tests in this assembly.
    /// </summary>
    public static class TestAppBuilder
    {
        public static AppBuilder BuildAvaloniaApp() =>
            AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }

    public sealed class PosPortPeer : IDisposable
    {
        /// <summary>
        /// Port 0 makes the system pick a free loopback port, which Port reads back.
        /// </summary>
        private readonly TcpListener listener = new(IPAddress.Loopback, 0);
        /// <summary>
        /// Each entry holds the bytes of one read, so packets may be split or merged as TCP
        /// delivers them. Access goes through lock(Received).
        /// </summary>
        public readonly List<byte[]> Received = new();
        public volatile int Connections, Closed;
        public int SilentMs;

        public PosPortPeer()
        {
            listener.Start();
            _ = Task.Run(async () =>
            {
                // Each connection is served on its own task. The loop ends when Dispose stops the
                // listener and the pending accept throws.
                try { while (true) { var c = await listener.AcceptTcpClientAsync(); Connections++; _ = Task.Run(() => Serve(c)); } }
                catch { }
            });
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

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
                    // In silent mode the peer records the packet, waits SilentMs, then leaves the
                    // loop, and the using closes the stream with no reply.
                    if (SilentMs > 0) { await Task.Delay(SilentMs); break; }
                    await s.WriteAsync(Encoding.ASCII.GetBytes("ECHO:").Concat(d).ToArray());
                }
            }
            catch { }
            // Counts once per connection, however it ended, including after a read error.
            Closed++;
        }

        public void Dispose() => listener.Stop();
    }
}
