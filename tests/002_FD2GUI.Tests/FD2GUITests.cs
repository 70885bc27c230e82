/*
 * The pump monitor's jobs, driven through its own window, view models and services under the
 * Avalonia headless platform, against the GUI-port peer and controller script in TestScaffolding.
 */
using System.Diagnostics;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using FD2GUI.Services;
using FD2GUI.ViewModels;
using FD2GUI.Views;
using Xunit;
using static FD2GUI.Tests.TestAppBuilder;

namespace FD2GUI.Tests
{
    /// <summary>
    /// The window tests run on Avalonia's headless UI thread and pump its jobs themselves through
    /// Open, Click and Until, while the client reconnect test is a plain Fact because it drives
    /// Fd2Client with no window at all.
    /// </summary>
    public class FD2GUITests
    {
        internal static MainWindow Open(MainWindowViewModel vm)
        {
            var w = new MainWindow { DataContext = vm };
            w.Show();
            // Pending dispatcher jobs run before the window is returned, so bindings and layout
            // are applied before a test reads tile visibility or the bounds that Click uses.
            Dispatcher.UIThread.RunJobs();
            return w;
        }

        /// <summary>
        /// Tiles are found by their "tile" style class in visual-tree order, and the tests index
        /// the list as positions, so t[0] is position 1.
        /// </summary>
        internal static List<Button> Tiles(Window w) =>
            w.GetVisualDescendants().OfType<Button>().Where(b => b.Classes.Contains("tile")).ToList();

        /// <summary>Clicks a button with the mouse, in the middle of it.</summary>
        internal static void Click(Window w, Button b)
        {
            // The centre is converted to window coordinates because MouseDown and MouseUp take
            // points in the window, so the click takes the same pointer path as a user's; the !
            // assumes the button is inside this window.
            var p = b.TranslatePoint(new Point(b.Bounds.Width / 2, b.Bounds.Height / 2), w)!.Value;
            w.MouseDown(p, MouseButton.Left);
            w.MouseUp(p, MouseButton.Left);
            Dispatcher.UIThread.RunJobs();
        }

        /// <summary>
        /// Only buttons whose content is a string can match, so tiles, whose content is an int,
        /// never match; Single throws if the text is missing or appears on more than one button.
        /// </summary>
        internal static void Click(Window w, string text) =>
            Click(w, w.GetVisualDescendants().OfType<Button>().Single(b => (b.Content as string) == text));

        /// <summary>
        /// The cast expects a solid brush, so a tile with any other background, or none, throws
        /// instead of returning a colour.
        /// </summary>
        internal static Color Colour(Button b) => ((ISolidColorBrush)b.Background!).Color;

        /// <summary>
        /// The guard runs before tests that press Start or Stop, so the test's Stop cannot end a
        /// real controller found by the same process check.
        /// </summary>
        private static void NoControllerRunning() =>
            Assert.False(new FdsProcessService().IsRunning(), "a controller process already runs on this machine; the program's Stop would end it");

        [AvaloniaFact]
        public void Window_opens_with_its_64_tiles()
        {
            var w = Open(new MainWindowViewModel());
            var tiles = Tiles(w);
            // Tile content is a boxed int, so the cast compares the numbers 1 to 64 in order.
            Assert.Equal(Enumerable.Range(1, 64), tiles.Select(b => (int)b.Content!));
            // Every tile stays hidden until the controller reports its position.
            Assert.All(tiles, b => Assert.False(b.IsVisible));
            Assert.Contains(w.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Disconnected");
            w.Close();
        }

        [AvaloniaFact]
        public async Task Start_through_picker_connect_and_tiles_follow_live_states_until_disconnect()
        {
            NoControllerRunning();
            // Deleting the settings file clears any path saved by an earlier test, so Start has to
            // go through the picker.
            File.Delete(SettingsFile);
            // The status string holds one character per position, so this reply covers positions 1
            // to 10.
            using var peer = new GuiPortPeer { Status = "0123456789" };
            var vm = new MainWindowViewModel { Port = peer.Port.ToString() };
            var w = Open(vm);
            // The picker hands back a script named fd2service, so the program launches it and its
            // process check then sees the controller running.
            FakePicker.Next = ControllerProcess.Script("fd2service");
            try
            {
                Click(w, "Start SOLRENIX");
                // On a timeout the current status text becomes the assertion message.
                Assert.True(await Until(() => vm.StatusText == "SOLRENIX running"), vm.StatusText);
                var offUiThread = new List<string?>();
                // The handler is attached only after the start, so it records property changes
                // raised off the UI thread during connecting and polling only.
                vm.PropertyChanged += (_, e) => { if (!Dispatcher.UIThread.CheckAccess()) offUiThread.Add(e.PropertyName); };
                Click(w, "Connect");
                var t = Tiles(w);
                // The first tile becoming visible shows that a poll reply has arrived and been
                // applied.
                Assert.True(await Until(() => t[0].IsVisible), vm.StatusText);
                Assert.Equal("Connected", vm.StatusText);
                Assert.Empty(offUiThread);   // the bound status changes on the UI thread
                Assert.Equal(Color.FromRgb(255, 255, 192), Colour(t[0]));   // '0' logged off
                Assert.Equal(Color.FromRgb(163, 161, 161), Colour(t[1]));   // '1' idle
                Assert.Equal(Color.FromRgb(234, 170, 0), Colour(t[2]));     // '2' dispensing
                Assert.Equal(Color.FromRgb(240, 82, 29), Colour(t[3]));     // '3' end of sale
                Assert.True(t[4].IsVisible);                                // '4' unknown: shown, no colour
                Assert.Equal(Colors.Transparent, Colour(t[4]));
                Assert.Equal(Color.FromRgb(255, 248, 100), Colour(t[5]));   // '5' calling
                Assert.False(t[6].IsVisible);                               // '6' no such position
                Assert.Equal(Color.FromRgb(132, 57, 197), Colour(t[8]));    // '8' stopped
                Assert.Equal(Color.FromRgb(117, 145, 176), Colour(t[9]));   // '9' authorised
                Assert.All(t.Skip(10), b => Assert.False(b.IsVisible));     // past the reply's end

                Click(w, "Disconnect");
                // Disconnect hides every tile again, including those the last reply had shown.
                Assert.True(await Until(() => t.All(b => !b.IsVisible)));
                Assert.Equal("Disconnected", vm.StatusText);
            }
            finally
            {
                // The finally block stops the started script, so it cannot make a later test's
                // NoControllerRunning check fail.
                vm.StopSolrenix();
                w.Close();
            }
        }

        [Fact]
        public async Task A_client_whose_send_failed_reconnects_when_the_peer_comes_back()
        {
            // With HangUp set, the peer resets the connection as soon as the first request
            // arrives.
            using var peer = new GuiPortPeer { Status = "01", HangUp = true };
            var client = new Fd2Client();
            await client.ConnectAsync("127.0.0.1", peer.Port, default);
            string? reply = "";
            // The loop starts from "" so that it runs at least once. A write can succeed locally
            // before the reset is noticed, so the loop allows up to 50 sends and stops at the
            // first null.
            for (int i = 0; i < 50 && reply != null; i++) reply = await client.SendAsync("GETPOSITIONSTATUS", default);
            Assert.Null(reply);   // the send failed: later sends give null until a reconnect
            peer.HangUp = false;
            Assert.True(await client.TryReconnectAsync("127.0.0.1", peer.Port, default));
            Assert.NotNull(await client.SendAsync("GETPOSITIONSTATUS", default));
            client.Disconnect();
        }

        [AvaloniaFact]
        public async Task Stop_the_controller_then_open_the_config_tool_through_its_picker_and_keep_the_paths()
        {
            NoControllerRunning();
            File.Delete(SettingsFile);
            var vm = new MainWindowViewModel();
            var w = Open(vm);
            var fd2 = ControllerProcess.Script("fd2service");
            FakePicker.Next = fd2;
            Click(w, "Start SOLRENIX");
            Assert.True(await Until(() => vm.StatusText == "SOLRENIX running"), vm.StatusText);
            Click(w, "Stop SOLRENIX");
            Assert.Equal("SOLRENIX stopped", vm.StatusText);
            // Stop only asks the process to end, so the test waits up to 3 s for the process check
            // to clear before going on.
            Assert.True(await Until(() => !new FdsProcessService().IsRunning(), 3000));

            // A cancelled picker launches nothing and keeps no path.
            FakePicker.Next = null;
            Click(w, "Open Config Tool");
            Assert.True(await Until(() => vm.StatusText == "Config Tool path not set"), vm.StatusText);

            var cfg = ControllerProcess.Script("FD2Configuration", 3);
            FakePicker.Next = cfg;
            Click(w, "Open Config Tool");
            Assert.True(await Until(() => vm.StatusText == "Config Tool running"), vm.StatusText);
            // Both picked paths are stored in settings.json, and the cancelled pick in between did
            // not overwrite the stored controller path.
            using var json = JsonDocument.Parse(File.ReadAllText(SettingsFile));
            Assert.Equal(fd2, json.RootElement.GetProperty("fd2Path").GetString());
            Assert.Equal(cfg, json.RootElement.GetProperty("configToolPath").GetString());
            w.Close();
        }

        [AvaloniaFact]
        public async Task Connect_errors_show_in_the_status_and_leave_the_program_running()
        {
            NoControllerRunning();
            var vm = new MainWindowViewModel();
            var w = Open(vm);
            Click(w, "Connect");
            Assert.True(await Until(() => vm.StatusText == "Start SOLRENIX first."), vm.StatusText);

            // The script is started directly, without the picker, only so that Connect's process
            // check passes.
            using var controller = Process.Start(ControllerProcess.Script("fd2service"))!;
            try
            {
                vm.Port = "ninety";
                Click(w, "Connect");
                Assert.True(await Until(() => vm.StatusText.StartsWith("Connect failed")), vm.StatusText);

                // Binding to port 0 obtains a free port, and stopping the listener then leaves
                // nothing to accept there, so the connect is refused.
                var closed = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
                closed.Start();
                vm.Port = ((System.Net.IPEndPoint)closed.LocalEndpoint).Port.ToString();
                closed.Stop();
                vm.Ip = "127.0.0.1";
                Click(w, "Disconnect");
                Click(w, "Connect");
                Assert.True(await Until(() => vm.StatusText.StartsWith("Connect failed")), vm.StatusText);
                Assert.True(w.IsVisible);
            }
            finally
            {
                w.Close();
                // Kill(true) ends the whole process tree of the script.
                controller.Kill(true);
                controller.WaitForExit();
            }
        }
    }
}
