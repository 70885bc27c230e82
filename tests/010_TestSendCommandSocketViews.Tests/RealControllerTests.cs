/*
 * The three envelopes through the window's handlers against the real controller: SOLRENIX's own
 * Main run in this process on a config with a PCC, a PAM1000 and a WayneHyperPIB POS port.
 */
using System.Net;
using System.Net.Sockets;
using Avalonia.Headless.XUnit;
using Xunit;

namespace TestSendCommandSocket.Tests
{
    public class RealControllerTests
    {
        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private static string Send(int port, string message, string button)
        {
            var w = SendCommandSocketTests.Open(port, message);
            foreach (var name in new[] { "btnOpenSocket", button, "btnCloseSocket" }) SendCommandSocketTests.Click(w, name);
            w.Close();
            return SendCommandSocketTests.Response(w);
        }

        [AvaloniaFact]
        public void Envelopes_reach_the_POS_ports_of_a_started_SOLRENIX()
        {
            int pcc = FreePort(), pam = FreePort(), pib = FreePort();
            string config = Path.GetTempFileName();
            File.WriteAllText(config, $"<Config><GUI><Port>{FreePort()}</Port></GUI>" + string.Concat(
                new[] { (pcc, "PCC"), (pam, "PAM1000"), (pib, "WayneHyperPIB") }.Select(p =>
                    $"<POS><CommType>Ethernet</CommType><Port>{p.Item1}</Port><Protocol>{p.Item2}</Protocol></POS>")) + "</Config>");
            var main = new Thread(() => SOLRENIX.Program.Main(new[] { config }));
            main.Start();
            try
            {
                var until = DateTime.Now.AddSeconds(15);
                while (SOLRENIX.Program.GDM == null && DateTime.Now < until) Thread.Sleep(50);
                Thread.Sleep(500);
                Assert.StartsWith("[02](STX)PCC ", Send(pcc, "K", "btnPCCSend"));
                Assert.StartsWith("[02](STX)B00", Send(pam, "B00", "btnPAMPIBSend"));
                Assert.StartsWith("[02](STX)w", Send(pib, "w", "btnPAMPIBSend"));
            }
            finally
            {
                SOLRENIX.Program.active = false;
                main.Join(5000);
                File.Delete(config);
            }
        }
    }
}
