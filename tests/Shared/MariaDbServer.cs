/*
 * Runs a temporary MariaDB server for tests. The constructor picks a free loopback port, sets up a
 * data directory with mariadb-install-db, starts mariadbd with its socket and pid file in the temp
 * folder, and waits until the server accepts TCP connections. Tests then use ConnectionString or
 * send SQL through the mariadb client. Dispose stops the server and removes the folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace TestSupport
{
    /// <summary>A throw-away MariaDB server (Debian's mariadb-server) in a temp folder on 127.0.0.1.</summary>
    public sealed class MariaDbServer : IDisposable
    {
        public string Folder { get; } = Directory.CreateTempSubdirectory("mariadb").FullName;
        public int Port { get; }
        private readonly Process process;

        public string ConnectionString => $"Server=127.0.0.1;Port={Port};User ID=root;Password=;SslMode=None;";

        public MariaDbServer()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Port 0 makes the OS pick a free port, which is read and then released so mariadbd
            // can bind it.
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string data = Path.Combine(Folder, "data");
            Run("mariadb-install-db", $"--no-defaults --datadir={data} --user=root --auth-root-authentication-method=normal --skip-test-db");
            process = Process.Start(new ProcessStartInfo("mariadbd",
                $"--no-defaults --datadir={data} --user=root --bind-address=127.0.0.1 --port={Port} --socket={Folder}/sock --pid-file={Folder}/pid --skip-log-bin")
            { RedirectStandardError = true, RedirectStandardOutput = true })!;
            // Tries up to 300 times at 100 ms intervals, about 30 seconds, and returns on the
            // first successful connection.
            for (int i = 0; i < 300; i++)
            {
                try { using var c = new TcpClient("127.0.0.1", Port); return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            throw new InvalidOperationException("MariaDB did not start");
        }

        /// <summary>Runs SQL through the mariadb client.</summary>
        public void Sql(string sql)
        {
            var p = Process.Start(new ProcessStartInfo("mariadb", $"--no-defaults -h127.0.0.1 -P{Port} -uroot")
            { RedirectStandardInput = true, RedirectStandardError = true })!;
            p.StandardInput.Write(sql);
            // Closing stdin ends the input, so the client runs the statements and exits.
            p.StandardInput.Close();
            p.WaitForExit();
            if (p.ExitCode != 0) throw new InvalidOperationException(p.StandardError.ReadToEnd());
        }

        private static void Run(string file, string args)
        {
            var p = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardOutput = true, RedirectStandardError = true })!;
            // Stdout is read to the end before waiting, so the child cannot block on a full pipe.
            p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            if (p.ExitCode != 0) throw new InvalidOperationException(file + ": " + p.StandardError.ReadToEnd());
        }

        public void Dispose()
        {
            // Kills the whole process tree. Errors are ignored so that the folder is still
            // deleted.
            try { process.Kill(true); process.WaitForExit(); } catch { }
            try { Directory.Delete(Folder, true); } catch { }
        }
    }
}
