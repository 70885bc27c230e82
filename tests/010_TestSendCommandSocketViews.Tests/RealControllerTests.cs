/*
 * The three envelopes through the window's handlers against the real controller: SOLRENIX's own
 * Main run in this process on a config with a PCC, a PAM1000 and a WayneHyperPIB POS port.
 */
using Avalonia.Headless.XUnit;
using SOLRENIX.Tests;
using Xunit;

namespace TestSendCommandSocket.Tests
{
    public class RealControllerTests
    {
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
            int pcc = Controller.FreePort(), pam = Controller.FreePort(), pib = Controller.FreePort();
            using (new Controller(new[] { (pcc, "PCC"), (pam, "PAM1000"), (pib, "WayneHyperPIB") }.Select(p =>
                $"<POS><CommType>Ethernet</CommType><Port>{p.Item1}</Port><Protocol>{p.Item2}</Protocol></POS>").ToArray()))
            {
                // the POS ports open right after the dispenser manager
                Thread.Sleep(500);
                Assert.StartsWith("[02](STX)PCC ", Send(pcc, "K", "btnPCCSend"));
                Assert.StartsWith("[02](STX)B00", Send(pam, "B00", "btnPAMPIBSend"));
                Assert.StartsWith("[02](STX)w", Send(pib, "w", "btnPAMPIBSend"));
            }
        }
    }
}
