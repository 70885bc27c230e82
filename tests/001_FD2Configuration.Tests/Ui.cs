// Test helper: starts one Xvfb for the whole run, points DISPLAY at it, registers the protocols as
// Program.Main does, and runs every piece of window code on one STA thread (Mono's Windows Forms
// keeps one message queue per thread).
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using FD2Configuration;
using FD2Configuration.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FD2Configuration.Tests
{
    public static class Ui
    {
        private static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        private static Process xvfb;

        static Ui()
        {
            // The shell stops Xvfb once this test host is gone (the host is killed, not closed).
            var watch = "Xvfb -displayfd 1 -screen 0 1280x800x24 -nolisten tcp & x=$!; "
                + "while kill -0 " + Process.GetCurrentProcess().Id + " 2>/dev/null; do sleep 1; done; kill $x";
            xvfb = Process.Start(new ProcessStartInfo("sh", "-c \"" + watch + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            Environment.SetEnvironmentVariable("DISPLAY", ":" + xvfb.StandardOutput.ReadLine());
            ProtocolRegistry.InitializeFromAssembly(typeof(MainForm).Assembly);
            var thread = new Thread(() => { foreach (var action in queue.GetConsumingEnumerable()) action(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        /// <summary>Runs the action on the window thread and rethrows what it throws.</summary>
        public static void Run(Action action)
        {
            ExceptionDispatchInfo error = null;
            using (var done = new ManualResetEventSlim())
            {
                queue.Add(() =>
                {
                    try { action(); }
                    catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); }
                    finally { done.Set(); }
                });
                Assert.True(done.Wait(TimeSpan.FromSeconds(60)), "window code timed out");
            }

            error?.Throw();
        }

        public static T Find<T>(Control root, string name) where T : Control => (T)root.Controls.Find(name, true).Single();

        /// <summary>Brings the pages holding the control to the front, as a user would.</summary>
        public static T Bring<T>(T control) where T : Control
        {
            for (var c = control.Parent; c != null; c = c.Parent)
            {
                if (c is TabPage page) ((TabControl)page.Parent).SelectedTab = page;
            }

            Application.DoEvents();
            return control;
        }

        public static void Click(Control root, string name) => Bring(Find<Button>(root, name)).PerformClick();

        /// <summary>Once the modal dialog is up, hands it to the action and then presses its OK.</summary>
        public static void WhenDialogOpens(Action<Form> edit)
        {
            EventHandler idle = null;
            idle = (s, e) =>
            {
                var dialog = Application.OpenForms.OfType<FuelingPositions>().FirstOrDefault();
                if (dialog == null || !dialog.Visible) return;
                Application.Idle -= idle;
                edit(dialog);
                dialog.Controls.OfType<Button>().Single(b => b.Text == "OK").PerformClick();
            };
            Application.Idle += idle;
        }

        public static DataGridView Grid(Control root) => root.Controls.OfType<DataGridView>().First();
    }
}
