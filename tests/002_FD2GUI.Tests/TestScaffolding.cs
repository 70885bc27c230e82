/*
 * Test scaffolding, not product code:
 * - GuiPortPeer answers the controller's GUI-port GETPOSITIONSTATUS with the status string the test sets;
 *   while HangUp is set it resets each connection that sends it a request.
 * - FakePicker stands in for the user choosing a file in the storage provider's file picker.
 * - ControllerProcess writes a shell script under a name the program knows as the controller, so
 *   its process-name check finds it; the script only waits.
 * - The Avalonia headless app uses the program's own App and a temporary settings folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Headless;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

[assembly: AvaloniaTestApplication(typeof(FD2GUI.Tests.TestAppBuilder))]

namespace FD2GUI.Tests
{
    public static class TestAppBuilder
    {
        public static readonly string Home = Directory.CreateTempSubdirectory("fd2gui-tests").FullName;
        private static readonly DirectoryInfo SettingsDir = Directory.CreateDirectory(Path.Combine(Home, "FD2GUI"));

        public static AppBuilder BuildAvaloniaApp()
        {
            // SettingsService keeps settings.json under the XDG config folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Home);
            return AppBuilder.Configure<App>()
                .UseHeadless(new AvaloniaHeadlessPlatformOptions())
                .AfterSetup(_ => FakePicker.Register());
        }

        public static string SettingsFile => Path.Combine(Home, "FD2GUI", "settings.json");

        /// <summary>Runs UI jobs until the condition holds or the time is up.</summary>
        public static async Task<bool> Until(Func<bool> cond, int ms = 5000)
        {
            var sw = Stopwatch.StartNew();
            while (!cond())
            {
                if (sw.ElapsedMilliseconds > ms) return false;
                await Task.Delay(50);
                Dispatcher.UIThread.RunJobs();
            }
            return true;
        }
    }

    public sealed class GuiPortPeer : IDisposable
    {
        private readonly TcpListener listener = new(IPAddress.Loopback, 0);
        public volatile string Status = "";
        public volatile bool HangUp;

        public GuiPortPeer()
        {
            listener.Start();
            _ = Task.Run(AcceptLoop);
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        private async Task AcceptLoop()
        {
            try
            {
                while (true)
                {
                    var c = await listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => Serve(c));
                }
            }
            catch { }
        }

        private async Task Serve(TcpClient c)
        {
            using var s = c.GetStream();
            var buf = new byte[1024];
            int n;
            try
            {
                while ((n = await s.ReadAsync(buf)) > 0)
                {
                    if (HangUp) { c.Client.LingerState = new LingerOption(true, 0); return; }
                    var req = Encoding.ASCII.GetString(buf, 0, n).Trim();
                    string reply = req == "GETPOSITIONSTATUS" ? Status : "";
                    if (!string.IsNullOrEmpty(reply)) await s.WriteAsync(Encoding.UTF8.GetBytes(reply));
                }
            }
            catch { }
        }

        public void Dispose() => listener.Stop();
    }

    public class FakePicker : DispatchProxy
    {
        /// <summary>The path the "user" picks next; null cancels the picker.</summary>
        public static string? Next;
        private string? path;

        /// <summary>Windows ask Avalonia's service locator (internal) for a storage provider factory.</summary>
        public static void Register()
        {
            var locator = typeof(AvaloniaObject).Assembly.GetType("Avalonia.AvaloniaLocator")!;
            var all = BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            var current = locator.GetProperty("CurrentMutable", all)!.GetValue(null);
            var binding = locator.GetMethod("Bind", all)!.MakeGenericMethod(typeof(IStorageProviderFactory)).Invoke(current, null)!;
            binding.GetType().GetMethod("ToConstant", all)!.MakeGenericMethod(typeof(Factory)).Invoke(binding, [new Factory()]);
        }

        public sealed class Factory : IStorageProviderFactory
        {
            public IStorageProvider CreateProvider(TopLevel topLevel) => Create<IStorageProvider, FakePicker>();
        }

        protected override object? Invoke(MethodInfo? m, object?[]? args) => m!.Name switch
        {
            "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<IStorageFile>>(Next == null ? [] : [File(Next)]),
            "get_Path" => new Uri(path!),
            "get_Name" => System.IO.Path.GetFileName(path),
            "Dispose" => null,
            _ => throw new NotSupportedException(m.Name)
        };

        private static IStorageFile File(string p)
        {
            var f = Create<IStorageFile, FakePicker>();
            ((FakePicker)(object)f).path = p;
            return f;
        }
    }

    public static class ControllerProcess
    {
        /// <summary>Writes an executable script that waits, in a folder of its own.</summary>
        public static string Script(string name, int seconds = 60)
        {
            var path = Path.Combine(Directory.CreateTempSubdirectory("fd2gui-exe").FullName, name);
            System.IO.File.WriteAllText(path, $"#!/bin/sh\nsleep {seconds}\n");
            System.IO.File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            return path;
        }
    }
}
