/*
 * A sale on the real controller as the monitor sees it: SOLRENIX's own Main run in this process on
 * a config with its GUI port and one Mechanical channel to the pump board stand-in, read through
 * the program's polling hub and the detail dialog's view model.
 */
using Avalonia.Headless.XUnit;
using FD2GUI.Services;
using FD2GUI.ViewModels;
using PumpBoard;
using SOLRENIX.Tests;
using Xunit;
using static FD2GUI.Tests.TestAppBuilder;

namespace FD2GUI.Tests
{
    public class RealControllerTests
    {
        [AvaloniaFact]
        public async Task Hub_and_detail_follow_a_sale_on_a_started_SOLRENIX()
        {
            var board = new Board(0, new[] { 1 });
            using var controller = new Controller(Controller.Channel(1, "Mechanical", board.Port, 1));
            var client = new Fd2Client();
            var hub = new Fd2PollingHub(client);
            try
            {
                Assert.True(await Until(() => SOLRENIX.Program.GDM?.getDispenser(1).LoggedOn == true, 15000));
                await client.ConnectAsync("127.0.0.1", controller.GuiPort, CancellationToken.None);
                string status = "";
                hub.PositionStatusStringUpdated += s => status = s;
                var info = new PositionInfoViewModel(1);
                info.Attach(hub);
                hub.Start();
                Assert.True(await Until(() => status.StartsWith('1')), status);            // idle
                board.Lift(1, 1);
                Assert.True(await Until(() => status.StartsWith('5') && info.OffHook), status);
                Assert.True(SOLRENIX.Program.GDM!.Authorize(1, SOLRENIX.Enums.MOPType.Credit, 10m, null, null, null, null));
                Assert.True(await Until(() => status.StartsWith('9') && info.Authorized), status);
                board.Flow(1, 2.5m);
                Assert.True(await Until(() => status.StartsWith('2') && info.FuelFlowing && info.SaleVolume == "2.5"), status);
                board.HangUp(1);
                Assert.True(await Until(() => status.StartsWith('3') && info.SaleReady && !info.OffHook), status);
                Assert.Equal(("1", "Credit", "10"), (info.SaleHose, info.SaleMOP, info.AuthorizedLimit));
            }
            finally
            {
                hub.Stop();
                client.Disconnect();
                board.Stop();
            }
        }
    }
}
