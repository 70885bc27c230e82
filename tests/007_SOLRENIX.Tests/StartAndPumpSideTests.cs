/*
 * Starts SOLRENIX through its own Main, either as a separate dotnet process on a written config or
 * in-process through Controller. It then checks what reaches the Board and what the manager and
 * GUI port report. The mechanical test walks one sale from start to end: log-on and version,
 * totals, price, lift, authorise, flow, stop and resume, hang-up and payout. It then runs a
 * deauthorised sale with nothing dispensed. The assembly attribute runs every test in the assembly
 * one at a time, because they all use the static Program.GDM.
 */
using System.Diagnostics;
using PumpBoard;
using SOLRENIX.Enums;
using SOLRENIX.Models;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SOLRENIX.Tests;

/// <summary>
/// The controller from its start: config, pump sides and GUI port, each through SOLRENIX's own Main
/// against the pump board stand-in.
/// </summary>
public class StartAndPumpSideTests
{
    [Fact]
    public void StartsFromConfigPollsEveryPositionAndStopsOnCtrlC()
    {
        var board = new Board(0, new[] { 1, 2 });
        int guiPort = Controller.FreePort();
        string config = Path.GetTempFileName();
        File.WriteAllText(config, Controller.Config(guiPort, Controller.Channel(1, "Mechanical", board.Port, 1, 2)));
        // The built SOLRENIX assembly runs under dotnet as a child process, so SIGINT reaches it
        // alone. Standard output is captured for the stop message.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        start.ArgumentList.Add(typeof(Program).Assembly.Location);
        start.ArgumentList.Add(config);
        using var solrenix = Process.Start(start)!;
        try
        {
            // "116": positions 1 and 2 are logged on and position 3 is unconfigured. A fresh
            // process may start slowly, hence the 30 s wait.
            Controller.Until(() => Controller.Ask(guiPort, "GETPOSITIONSTATUS").StartsWith("116"), 30000);
            // kill -INT sends SIGINT, the signal Ctrl-C sends. SOLRENIX must then exit by itself
            // with code 0 within 10 s.
            Process.Start("kill", $"-INT {solrenix.Id}").WaitForExit();
            Assert.True(solrenix.WaitForExit(10000));
            Assert.Equal(0, solrenix.ExitCode);
            Assert.Contains("SOLRENIX stopped", solrenix.StandardOutput.ReadToEnd());
        }
        finally
        {
            // The cleanup also runs after a failed assert, so no child process is left connected
            // to the board.
            if (!solrenix.HasExited) solrenix.Kill();
            board.Stop();
            File.Delete(config);
        }
    }

    [Fact]
    public void MechanicalReadsTheBoardCarriesCommandsAndFollowsASale()
    {
        var board = new Board(0, new[] { 1 });
        // The totals are set on the board before the controller starts, so they can only arrive
        // through the controller's own totals read.
        board.Pumps[1].AmountTotals[1] = 1234.56m;
        board.Pumps[1].VolumeTotals[1] = 987.654m;
        using (new Controller(Controller.Channel(1, "Mechanical", board.Port, 1)))
        {
            var gdm = Program.GDM;
            Dispenser d = gdm.getDispenser(1);
            // status and version
            Controller.Until(() => d.LoggedOn && d.MechanicalVersion.StartsWith("H1.00"));
            // totals
            Controller.Until(() => d.getHose(1).creditTotal == 1234.56m && d.getHose(1).volumeTotal == 987.654m);
            // prices
            Assert.True(gdm.SetGradeMap(1, '1', 1));
            // With grade '1' mapped to hose 1 of position 1, the price 1.259 must reach the
            // board's hose 1.
            Assert.True(gdm.SetPrice('1', 1.259m, 0, 0));
            Controller.Until(() => board.Pumps[1].Prices[1] == 1.259m);

            board.Lift(1, 1);
            Controller.Until(() => d.OffHook && d.SaleHose == 1);
            Assert.True(gdm.Authorize(1, MOPType.Credit, 20m, null, null, null, null));
            Controller.Until(() => board.StateOf(1) == 'A' && d.Armed);
            board.Flow(1, 5m);
            Controller.Until(() => d.FuelFlowing && d.SaleAmount == board.Pumps[1].Amount && d.SaleVolume == 5m);
            Assert.True(gdm.Stop(1));
            // Stop must leave the board in 'S', and Resume must bring it back to 'F'.
            Controller.Until(() => board.StateOf(1) == 'S' && d.Stopped);
            Assert.True(gdm.Resume(1));
            Controller.Until(() => board.StateOf(1) == 'F' && !d.Stopped);
            board.HangUp(1);
            // the end of the sale is cleared on the board and offered for payment
            Controller.Until(() => board.StateOf(1) == 'I' && d.SaleReady);
            // Volume 5 at 1.259 is 6.295, reported as 6.30.
            Assert.Equal(6.30m, gdm.GetSaleAmount(1));
            Assert.Equal(1.259m, gdm.GetSalePrice(1));
            // The credit total grows by the sale: 1234.56 + 6.30 = 1240.86.
            Controller.Until(() => d.getHose(1).creditTotal == 1240.86m);
            Assert.True(gdm.Payout(1));
            Controller.Until(() => !d.SaleReady);

            board.Lift(1, 1);
            Controller.Until(() => d.OffHook);
            Assert.True(gdm.Authorize(1, MOPType.Cash, null, null, null, null, null));
            Controller.Until(() => board.StateOf(1) == 'A');
            // Deauth with the hose up and nothing dispensed stops the pump and clears the
            // authorisation.
            Assert.True(gdm.Deauth(1));
            Controller.Until(() => board.StateOf(1) == 'S' && d.Stopped && !d.Authorization_Enabled);
            board.HangUp(1);
            // a sale with nothing dispensed is cleared on the board but not offered for payment
            Controller.Until(() => board.StateOf(1) == 'I' && !d.OffHook);
            Assert.False(d.SaleReady);
        }
        board.Stop();
    }

    [Fact]
    public void NuovoPignoneSideRunsItsLoopOnItsChannel()
    {
        var board = new Board(0, new[] { 1 });
        using (new Controller(Controller.Channel(1, "NuovoPignone", board.Port, 1, 2)))
        {
            var gdm = Program.GDM;
            // log-on and log-off of positions are applied by the side's loop between passes
            Assert.True(gdm.RemoveDispenser(2));
            Assert.True(gdm.AddDispenser(3));
            Controller.Until(() => gdm.getDispenser(2) == null && gdm.getDispenser(3) != null);
        }
        board.Stop();
    }

    [Fact]
    public void GuiPortAnswersBothRequestsFromTheLiveStates()
    {
        var board = new Board(0, new[] { 1, 2 });
        var board2 = new Board(0, new[] { 1 });
        // channel 2's position 1 is global position 17; channel 3's protocol has no pump side
        using (var controller = new Controller(
            Controller.Channel(1, "Mechanical", board.Port, 1, 2),
            Controller.Channel(2, "Mechanical", board2.Port, 1),
            Controller.Channel(3, "Gilbarco", Controller.FreePort(), 1)))
        {
            // The string has 64 characters, one per position, 16 per channel. Channel 1's
            // positions 1 and 2 are '1' and positions 3–16 are '6'. Channel 2's position 1 (global
            // 17) is '1' and 18–32 are '6'. Channel 3's position (33) is '0' because it has no
            // pump side to log it on, and 34–64 are '6'.
            string expected = "11" + new string('6', 14) + "1" + new string('6', 15) + "0" + new string('6', 31);
            Controller.Until(() => controller.Ask("GETPOSITIONSTATUS") == expected);
            // Lifting hose 2 on position 1 turns that position's character to '5'.
            board.Lift(1, 2);
            Controller.Until(() => controller.Ask("GETPOSITIONSTATUS").StartsWith("51"));
            // The reply is '|'-separated, and fields[1] carries the lifted hose number, 2.
            string[] fields = controller.Ask("GETSINGELPOSITIONSTATUS|1").Split('|');
            Assert.True(fields.Length >= 16);
            Assert.Equal("2", fields[1]);
            Assert.Equal("Credit", fields[4]);
            Assert.Equal(new[] { "1", "0", "0" }, new[] { fields[7], fields[8], fields[9] });
            Assert.Equal(new[] { "0", "0", "1", "0", "0" }, fields[11..16]);
            // An unconfigured position gets an empty reply.
            Assert.Equal("", controller.Ask("GETSINGELPOSITIONSTATUS|5"));
        }
        board.Stop();
        board2.Stop();
    }
}
