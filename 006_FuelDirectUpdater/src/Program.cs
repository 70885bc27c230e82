using System;
using System.Diagnostics;

namespace FuelDirectUpdater
{
    class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Console.Write($"GIT: {GitInfo.CommitHash}");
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
            // The constructor does all the work and its async calls return early, so Main has to
            // keep the process alive.
            _ = new Updater();
            // Busy wait that never returns; the process ends through Environment.Exit once the
            // update is installed or declined.
            while (true) { }
        }
    }
}
