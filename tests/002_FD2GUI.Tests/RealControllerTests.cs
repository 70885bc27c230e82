/*
 * A sale on the real controller as the monitor shows it: SOLRENIX's own Main run in this process on
 * a config with its GUI port and one Mechanical channel to the pump board stand-in, read through
 * the window's tile and the detail dialog that the tile opens.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.VisualTree;
using FD2GUI.ViewModels;
using PumpBoard;
using SOLRENIX.Tests;
using Xunit;
using static FD2GUI.Tests.FD2GUITests;
using static FD2GUI.Tests.TestAppBuilder;

namespace FD2GUI.Tests
{
    public class RealControllerTests
    {
        [AvaloniaFact]
        public async Task Tile_and_detail_dialog_follow_a_sale_on_a_started_SOLRENIX()
        {
            var board = new Board(0, new[] { 1 });
            using var solrenix = new Controller(Controller.Channel(1, "Mechanical", board.Port, 1));
            // Connect looks for the controller's process; the controller itself runs in this test host
            using var named = Process.Start(ControllerProcess.Script("fd2service"))!;
            var vm = new MainWindowViewModel { Port = solrenix.GuiPort.ToString() };
            var w = Open(vm);
            try
            {
                Assert.True(await Until(() => SOLRENIX.Program.GDM?.getDispenser(1).LoggedOn == true, 15000));
                Click(w, "Connect");
                var tile = Tiles(w)[0];
                Assert.True(await Until(() => tile.IsVisible && Colour(tile) == Color.FromRgb(163, 161, 161)), vm.StatusText);   // idle
                board.Lift(1, 1);
                Assert.True(await Until(() => Colour(tile) == Color.FromRgb(255, 248, 100)));                                   // calling
                Click(w, tile);
                Assert.True(await Until(() => w.OwnedWindows.Count == 1));
                var d = w.OwnedWindows[0];
                var boxes = d.GetVisualDescendants().OfType<TextBox>().ToList();
                var flags = d.GetVisualDescendants().OfType<CheckBox>().ToList();
                Assert.True(SOLRENIX.Program.GDM!.Authorize(1, SOLRENIX.Enums.MOPType.Credit, 10m, null, null, null, null));
                Assert.True(await Until(() => Colour(tile) == Color.FromRgb(117, 145, 176) && flags[1].IsChecked == true));   // authorised
                board.Flow(1, 2.5m);
                Assert.True(await Until(() => Colour(tile) == Color.FromRgb(234, 170, 0) && boxes[1].Text == "2.5"));          // dispensing
                board.HangUp(1);
                Assert.True(await Until(() => Colour(tile) == Color.FromRgb(240, 82, 29) && flags[6].IsChecked == true));      // end of sale
                Assert.Equal(("1", "10", "Credit"), (boxes[2].Text, boxes[4].Text, boxes[5].Text));
                // Logged on, off hook, flowing, stopped.
                Assert.Equal(new bool?[] { true, false, false, false }, new[] { 0, 2, 4, 7 }.Select(i => flags[i].IsChecked));
                d.Close();
            }
            finally
            {
                vm.Disconnect();
                w.Close();
                named.Kill(true);
                named.WaitForExit();
                board.Stop();
            }
        }
    }
}
