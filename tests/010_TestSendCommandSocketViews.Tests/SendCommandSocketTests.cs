/*
 * The socket sender's jobs, driven through its window's own button handlers under the Avalonia
 * headless platform against the POS-port peer, and Exit through the real program under Xvfb.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using TestSendCommandSocket.Views;
using Xunit;

namespace TestSendCommandSocket.Tests
{
    public class SendCommandSocketTests
    {
        /// <summary>
        /// The file the window writes its errors to, under the test binaries' folder.
        /// </summary>
        private static readonly string Log = Path.Combine(AppContext.BaseDirectory, "Logs", "sendcommands_0.log");

        internal static MainWindow Open(int port, string message = "B00", string address = "127.0.0.1")
        {
            var w = new MainWindow();
            w.Show();
            w.FindControl<TextBox>("txtIPAddress")!.Text = address;
            w.FindControl<TextBox>("txtTCPPort")!.Text = port.ToString();
            w.FindControl<TextBox>("txtMessageToSend")!.Text = message;
            // RunJobs runs queued dispatcher work so the text set above is applied before the
            // first click.
            Dispatcher.UIThread.RunJobs();
            return w;
        }

        /// <summary>Clicks the named button with the mouse, in the middle of it.</summary>
        internal static void Click(Window w, string name)
        {
            var b = w.FindControl<Button>(name)!;
            // The button's centre is mapped into window coordinates, so the click goes through
            // hit-testing like a real one and lands on whatever is on top at that point.
            var p = b.TranslatePoint(new Point(b.Bounds.Width / 2, b.Bounds.Height / 2), w)!.Value;
            w.MouseDown(p, MouseButton.Left);
            w.MouseUp(p, MouseButton.Left);
            Dispatcher.UIThread.RunJobs();
        }

        internal static string Response(Window w) => w.FindControl<TextBlock>("blkResponse")!.Text ?? "";
        private static bool Connected(Window w) => w.FindControl<TextBlock>("lblConnected")!.IsVisible;

        /// <summary>
        /// Polls every 50 ms and returns false once ms have passed without the condition, so the
        /// caller's assert fails.
        /// </summary>
        private static async Task<bool> Until(Func<bool> cond, int ms = 5000)
        {
            var sw = Stopwatch.StartNew();
            while (!cond()) { if (sw.ElapsedMilliseconds > ms) return false; await Task.Delay(50); }
            return true;
        }

        [AvaloniaFact]
        public async Task Open_and_close_a_socket_and_refuse_an_address_that_is_not_a_number()
        {
            using var peer = new PosPortPeer();
            var w = Open(peer.Port);
            Assert.StartsWith("GIT: ", w.FindControl<TextBlock>("lblGIT")!.Text);
            Assert.False(Connected(w));
            Click(w, "btnOpenSocket");
            // The label is visible right after the click, so the handler opens the socket before
            // returning.
            Assert.True(Connected(w));
            Assert.True(await Until(() => peer.Connections == 1));
            Click(w, "btnCloseSocket");
            Assert.False(Connected(w));
            // Closing the socket in the window ends the peer's read loop, which counts the close.
            Assert.True(await Until(() => peer.Closed == 1));

            w.FindControl<TextBox>("txtIPAddress")!.Text = "not.an.address";
            Click(w, "btnOpenSocket");
            // The bad address is refused before any connect, so the peer's count stays at 1.
            Assert.False(Connected(w));
            Assert.Equal(1, peer.Connections);
            w.Close();
        }

        /// <summary>Opens a socket to a new peer, sends "B00" with the given button and returns
        /// the bytes the peer got and the response shown.</summary>
        private static (string Sent, string Shown) Send(string button)
        {
            using var peer = new PosPortPeer();
            var w = Open(peer.Port);
            Click(w, "btnOpenSocket");
            Click(w, button);
            var shown = Response(w);
            Click(w, "btnCloseSocket");
            w.Close();
            // Single requires that the peer received exactly one packet.
            return (BitConverter.ToString(peer.Received.Single()), shown);
        }

        [AvaloniaFact]
        public void Send_raw_text_and_see_the_reply() =>
            Assert.Equal(("42-30-30", "ECHO:B00"), Send("btnSendMessage"));

        [AvaloniaFact]
        public async Task Reset_the_response_and_errors_land_in_sendcommands_log()
        {
            // The log starts fresh, so the later checks see only this test's entries.
            File.Delete(Log);
            using var peer = new PosPortPeer();
            var w = Open(peer.Port);
            Click(w, "btnOpenSocket");
            Click(w, "btnSendMessage");
            Assert.Equal("ECHO:B00", Response(w));
            Click(w, "btnResetResponse");
            Assert.Equal("", Response(w));

            // Sending on a closed socket and opening an address that is not a number are logged.
            Click(w, "btnCloseSocket");
            Click(w, "btnSendMessage");
            w.FindControl<TextBox>("txtIPAddress")!.Text = "not.an.address";
            Click(w, "btnOpenSocket");
            // The log may be written after the click returns, so the test waits for the last
            // expected entry.
            Assert.True(await Until(() => File.Exists(Log) && File.ReadAllText(Log).Contains("btnOpenSocket_Click")));
            var log = File.ReadAllText(Log);
            Assert.Contains("btnSendMessage_Click", log);
            Assert.Contains("An invalid IP address was specified.", log);
            Assert.Equal("", Response(w));

            // A peer that never answers: the send gives up at the socket's receive timeout.
            using var silent = new PosPortPeer { SilentMs = 30000 };
            w.FindControl<TextBox>("txtIPAddress")!.Text = "127.0.0.1";
            w.FindControl<TextBox>("txtTCPPort")!.Text = silent.Port.ToString();
            Click(w, "btnOpenSocket");
            var sw = Stopwatch.StartNew();
            Click(w, "btnSendMessage");
            // The click blocks until the send gives up. A duration between 5 and 20 s shows it
            // ended at the timeout, not at the peer's hang-up.
            Assert.InRange(sw.ElapsedMilliseconds, 5000, 20000);
            Assert.True(await Until(() => File.ReadAllText(Log).Contains("timed out")), File.ReadAllText(Log));
            Assert.Equal("", Response(w));
            w.Close();
        }

        [Fact]
        public void Exit_ends_the_real_program()
        {
            // BaseDirectory ends in bin/<config>/<tfm>/, so five levels up is the folder holding
            // both tests and 010_TestSendCommandSocketViews.
            var root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
            // After the trailing slash is trimmed, the directory of .../bin/Debug/net10.0 is
            // .../bin/Debug. Its name, Debug, is the build configuration reused in the app's path.
            var config = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/')));
            var dll = Path.Combine(root, "010_TestSendCommandSocketViews", "bin", config, "net10.0", "TestSendCommandSocket.dll");
            // -displayfd 1 makes Xvfb choose a free display and write its number to standard
            // output.
            using var xvfb = Start("Xvfb", "-displayfd 1 -screen 0 1024x900x24", null, true);
            var display = ":" + xvfb.StandardOutput.ReadLine();
            using var app = Start("dotnet", dll, display);
            try
            {
                // --sync makes xdotool wait until the window exists; the first matching id is
                // used.
                var window = Run("xdotool", "search --sync --name \"Test Northwind Send Command Socket\"", display).Trim().Split('\n')[0];
                // Exit is the last button, centred at the foot of the 400 x 850 window. The window
                // shows, then moves to the screen's centre and takes input: ask where it is and
                // click again until the program ends.
                for (int i = 0; i < 20 && !app.HasExited; i++)
                {
                    // --shell prints KEY=VALUE lines, and these become a map read for X and Y.
                    var geometry = Run("xdotool", "getwindowgeometry --shell " + window, display)
                        .Split('\n').Where(l => l.Contains('=')).ToDictionary(l => l.Split('=')[0], l => int.Parse(l.Split('=')[1]));
                    // X + 200 is the middle of the 400-pixel-wide window, and Y + 824 is 26 px
                    // above its 850-pixel foot.
                    Run("xdotool", $"mousemove {geometry["X"] + 200} {geometry["Y"] + 824} click 1", display);
                    // Each try waits up to a second for the exit, with at most 20 tries.
                    app.WaitForExit(1000);
                }
                Assert.True(app.HasExited, "the program still runs");
                Assert.Equal(0, app.ExitCode);
            }
            finally
            {
                if (!app.HasExited) app.Kill();
                xvfb.Kill();
                xvfb.WaitForExit();
            }
        }

        private static Process Start(string file, string args, string? display, bool readOutput = false)
        {
            var psi = new ProcessStartInfo(file, args) { RedirectStandardOutput = readOutput, RedirectStandardError = true };
            // DISPLAY points the child process at the Xvfb server.
            if (display != null) psi.Environment["DISPLAY"] = display;
            return Process.Start(psi)!;
        }

        private static string Run(string file, string args, string display)
        {
            using var p = Start(file, args, display, true);
            // Standard output is read before waiting, so a full pipe cannot block the child while
            // the test waits for it to exit.
            var output = p.StandardOutput.ReadToEndAsync();
            if (!p.WaitForExit(20000)) { p.Kill(); throw new TimeoutException(file + " " + args); }
            return output.Result;
        }
    }
}
