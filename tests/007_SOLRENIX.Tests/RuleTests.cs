/*
 * Checks the controller's link handling and dispenser-manager rules by running a Controller
 * against one or more Board objects and polling with Controller.Until until a condition holds.
 * Each test builds a channel with Controller.Channel and drives pump events on the board (Lift,
 * HangUp, Flow). It then reads the results through the GUI request GETPOSITIONSTATUS, through
 * Program.GDM, or from what the board recorded. GETPOSITIONSTATUS answers one character per
 * position, so "16" reads position 1 and then position 2. In these tests 1 marks a logged-on idle
 * position, 0 a logged-off one, 5 a lifted hose and 6 an unconfigured one.
 */
using System.Net;
using System.Net.Sockets;
using PumpBoard;
using SOLRENIX.Enums;
using SOLRENIX.Models;

namespace SOLRENIX.Tests;

/// <summary>
/// Rules and error paths the jobs rest on, through the running controller.
/// </summary>
public class RuleTests
{
    [Fact]
    public void LostBoardLinkLogsPositionsOffAndTheyLogOnAgainWhenItReturns()
    {
        // Port 0 lets the board pick a free port. It is kept at 19 so the replacement board can
        // listen on the same one and the controller's configured endpoint stays valid.
        var board = new Board(0, new[] { 1 });
        int port = board.Port;
        using (var controller = new Controller(Controller.Channel(1, "Mechanical", port, 1)))
        {
            Controller.Until(() => controller.Ask("GETPOSITIONSTATUS").StartsWith("16"));
            // Stopping the board drops the link, and position 1 must fall to 0 (logged off) rather
            // than keep its last status.
            board.Stop();
            Controller.Until(() => controller.Ask("GETPOSITIONSTATUS").StartsWith("06"));
            // A new board on the same port plays the returning link. Nothing asks the controller
            // to reconnect, so it has to redial on its own.
            board = new Board(port, new[] { 1 });
            Controller.Until(() => controller.Ask("GETPOSITIONSTATUS").StartsWith("16"));
        }
        // The board is stopped after the using block because the variable now holds the second
        // board; the first was stopped at 23.
        board.Stop();
    }

    [Fact]
    public void LateReplyAndBytesAfterTheCheckByteAreDroppedAndTheNextStatusIsReadFromItsOwnReply()
    {
        // Two positions share one link, so their replies follow each other on the same stream.
        var board = new Board(0, new[] { 1, 2 });
        // the link to the board, a busy one whose replies come 5 ms late: it can add bytes after one reply, and hold one past the reply timeout
        var link = new TcpListener(IPAddress.Loopback, 0);
        link.Start();
        int holdMs = 0;
        byte[] extra = null;
        new Thread(() =>
        {
            using var host = link.AcceptTcpClient();
            // NoDelay stops Nagle's algorithm from holding back and merging the delayed writes, so
            // the timing set by the sleep reaches the controller as written.
            host.NoDelay = true;
            using var box = new TcpClient("127.0.0.1", board.Port);
            NetworkStream toHost = host.GetStream(), toBoard = box.GetStream();
            // Bytes from the controller to the board pass straight through on their own thread;
            // only board replies are delayed below.
            new Thread(() => { try { toHost.CopyTo(toBoard); } catch (IOException) { } }) { IsBackground = true }.Start();
            byte[] buffer = new byte[256];
            try
            {
                // Each Read is treated as one reply. The loop ends when the board side closes and
                // Read returns 0.
                for (int n; (n = toBoard.Read(buffer)) > 0;)
                {
                    // Interlocked.Exchange takes holdMs and resets it to 0 in one step. An 800 ms
                    // hold therefore delays exactly one reply, and the test sees 0 as soon as that
                    // reply is being held.
                    Thread.Sleep(5 + Interlocked.Exchange(ref holdMs, 0));
                    // The extra bytes ride on one reply only, and extra goes back to null, which
                    // is what the test waits for at 62.
                    toHost.Write([.. buffer[..n], .. Interlocked.Exchange(ref extra, null) ?? []]);
                }
            }
            catch (IOException) { }
        }) { IsBackground = true }.Start();
        // The controller is pointed at the relay's port, not the board's, so every reply passes
        // through the delays above.
        using (var controller = new Controller(Controller.Channel(1, "Mechanical", ((IPEndPoint)link.LocalEndpoint).Port, 1, 2)))
        {
            // "11": both positions are logged on before anything is disturbed.
            Controller.Until(() => controller.Ask("GETPOSITIONSTATUS").StartsWith("11"));
            // These bytes follow the next reply's check byte and must be discarded rather than
            // read as the start of the next reply.
            extra = "00I"u8.ToArray();
            Controller.Until(() => Volatile.Read(ref extra) == null);
            holdMs = 800;
            // Once holdMs reads 0 again, the held reply is already on its delay.
            Controller.Until(() => Volatile.Read(ref holdMs) == 0);
            board.Lift(1, 1);
            board.Lift(2, 2);
            // "55" needs both lifts to be seen. The assert that follows checks that each position
            // got its own hose (1 and 2), so neither the stray bytes nor the late reply moved a
            // status onto the other position.
            Controller.Until(() => controller.Ask("GETPOSITIONSTATUS").StartsWith("55"));
            Assert.Equal(new[] { 1, 2 }, new[] { Program.GDM.getDispenser(1).SaleHose, Program.GDM.getDispenser(2).SaleHose });
        }
        board.Stop();
        link.Stop();
    }

    [Fact]
    public void SerialChannelReachesTheBoardThroughItsPort()
    {
        // a socat pty pair stands in for the serial line: one end is the port, the other goes to the board
        var board = new Board(0, new[] { 1 });
        // The link name includes the board's port so that runs with different boards do not
        // collide on one path.
        string tty = Path.Combine(Path.GetTempPath(), $"solrenix-tty-{board.Port}");
        using var socat = System.Diagnostics.Process.Start("socat", $"pty,link={tty},raw,echo=0 tcp:127.0.0.1:{board.Port}")!;
        // socat creates the link asynchronously, and the controller must not try to open the port
        // before it exists.
        Controller.Until(() => File.Exists(tty));
        // Channel builds an Ethernet channel. Swapping CommType and Port turns it into a serial
        // channel whose port is the pty path.
        string channel = Controller.Channel(1, "Mechanical", 0, 1)
            .Replace("<CommType>Ethernet</CommType>", "<CommType>Serial</CommType>").Replace("<Port>0</Port>", $"<Port>{tty}</Port>");
        using (var controller = new Controller(channel))
        {
            Controller.Until(() => controller.Ask("GETPOSITIONSTATUS").StartsWith("16"));
        }
        // socat is killed first, closing the pty side before the board stops.
        socat.Kill();
        board.Stop();
    }

    [Fact]
    public void AuthorisationWithoutFlowIsDroppedWhenTheHandleGoesDown()
    {
        var board = new Board(0, new[] { 1 });
        using (new Controller(Controller.Channel(1, "Mechanical", board.Port, 1)))
        {
            // d is fetched once and its fields are polled throughout, so the manager must keep the
            // same Dispenser object for the position.
            Dispenser d = Program.GDM.getDispenser(1);
            Controller.Until(() => d.LoggedOn);
            board.Lift(1, 1);
            Controller.Until(() => d.OffHook);
            Assert.True(Program.GDM.Authorize(1, MOPType.Credit, null, null, null, null, null));
            Controller.Until(() => board.StateOf(1) == 'A');
            board.HangUp(1);
            // Hanging up before any fuel flows must clear Authorization_Enabled.
            Controller.Until(() => !d.OffHook && !d.Authorization_Enabled);
            board.Lift(1, 1);
            Controller.Until(() => d.OffHook);
            // The pause gives the controller several polls in which it could resend a stale
            // authorisation. The board must still show 'H', not 'A'.
            Thread.Sleep(500);
            Assert.Equal('H', board.StateOf(1));
        }
        board.Stop();
    }

    [Fact]
    public void AuthorisationGoesOutOnceAtThePricesOfItsPaymentMethodAndAVolumePresetAsItsAmount()
    {
        var board = new Board(0, new[] { 1 });
        using (new Controller(Controller.Channel(1, "Mechanical", board.Port, 1)))
        {
            var gdm = Program.GDM;
            Dispenser d = gdm.getDispenser(1);
            Controller.Until(() => d.LoggedOn);
            // the board runs at the tier of the position; cash is chosen before the cash price is set
            Assert.True(gdm.SetOperatingTier(1, MOPType.Cash));
            gdm.SetGradeMap(1, '2', 1);
            // In these tests a third argument of 1 sets the cash price and 0 the credit price
            // (compare 151).
            gdm.SetPrice('2', 1.5m, 1, 0);
            Controller.Until(() => board.Pumps[1].Prices[1] == 1.5m);
            board.Lift(1, 1);
            Controller.Until(() => d.OffHook);
            // A volume preset of 2 at the cash price of 1.5 gives an amount limit of 2 × 1.5 =
            // 3.00, which is what the board must hold at 132.
            Assert.True(gdm.Authorize(1, MOPType.Cash, null, 2m, null, 1, null));
            Controller.Until(() => board.StateOf(1) == 'A');
            Assert.Equal(3.00m, board.Pumps[1].Limit);
            // the authorisation of the lifted hose is sent once
            int polls = board.Pumps[1].Requests['I'];
            // More than 20 further status polls pass with the hose still up, and the count of 'A'
            // requests must remain 1 over all of them.
            Controller.Until(() => board.Pumps[1].Requests['I'] > polls + 20);
            Assert.Equal(1, board.Pumps[1].Requests['A']);
            board.HangUp(1);
            Controller.Until(() => !d.OffHook && !d.Authorization_Enabled);

            // a price changed while an authorisation waits for the lift reaches the pump before it
            Assert.True(gdm.Authorize(1, MOPType.Cash, null, null, null, null, null));
            Controller.Until(() => d.Authorization_Enabled);
            // The cash price changes after the authorisation but before the lift. The pump must
            // hold 1.4 at 146, so the price went out ahead of the authorisation.
            gdm.SetPrice('2', 1.4m, 1, 0);
            board.Lift(1, 1);
            Controller.Until(() => board.StateOf(1) == 'A');
            Assert.Equal(1.4m, board.Pumps[1].Prices[1]);
            board.HangUp(1);
            Controller.Until(() => !d.OffHook && !d.Authorization_Enabled);

            // a credit authorisation at a cash tier runs at the credit price
            gdm.SetPrice('2', 1.6m, 0, 0);
            board.Lift(1, 1);
            Controller.Until(() => d.OffHook);
            Assert.True(gdm.Authorize(1, MOPType.Credit, null, null, null, null, null));
            Controller.Until(() => board.StateOf(1) == 'A');
            Assert.Equal(1.6m, board.Pumps[1].Prices[1]);
            // The sale price the manager reports follows the payment method, not the tier.
            Assert.Equal(1.6m, gdm.GetSalePrice(1));
        }
        board.Stop();
    }

    [Fact]
    public void ManagerRefusesCommandsForUnknownOrLoggedOffPositions()
    {
        // position 2 is configured but its pump does not answer, so it stays logged off
        var board = new Board(0, new[] { 1 });
        using (var controller = new Controller(Controller.Channel(1, "Mechanical", board.Port, 1, 2)))
        {
            var gdm = Program.GDM;
            // "10": position 1 is logged on and position 2 is logged off.
            Controller.Until(() => controller.Ask("GETPOSITIONSTATUS").StartsWith("10"));
            // Each call below must return false without throwing: position 2 is logged off and
            // position 5 is not configured.
            Assert.False(gdm.Authorize(2, MOPType.Credit, 10m, null, null, null, null));
            Assert.False(gdm.Authorize(5, MOPType.Credit, 10m, null, null, null, null));
            Assert.False(gdm.Stop(5));
            Assert.False(gdm.RemoveDispenser(5));
            Assert.False(gdm.AddDispenser(17));
            // One past the highest hose number.
            Assert.False(gdm.SetGradeMap(1, '1', General.MAX_HOSES + 1));
            Assert.False(gdm.SetPrice('1', 1m, 1, 4));
        }
        board.Stop();
    }

    [Fact]
    public void StartWithoutItsConfigurationEndsWithAnError()
    {
        // Main returns 1 when the config file does not exist, and Program.active must be left
        // false.
        Assert.Equal(1, Program.Main(new[] { Path.Combine(Path.GetTempPath(), "no-such-config.xml") }));
        Assert.False(Program.active);
    }
}
