using System;
using System.Diagnostics;

namespace FuelDirectUpdater
{
    class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Console.WriteLine($"GIT: {GitInfo.CommitHash}");
            Console.WriteLine("Checking For Updates...");
            Process[] processes = Process.GetProcesses();
            int currProcessId = Process.GetCurrentProcess().Id;
            // Ends any other copies of this updater so that two of them never move the same files
            // at once.
            foreach (Process proc in processes)
            {
                if (proc.Id != currProcessId && proc.ProcessName == "FuelDirectUpdater")
                {
                    proc.Kill();
                }
            }
            // The constructor starts the work; Main waits until the check, and a download the user
            // accepted, have finished. Installing or declining the update ends the process earlier
            // through Environment.Exit.
            new Updater().Completion.Wait();
        }
    }
}
