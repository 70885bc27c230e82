/*
 * Sets up, for one test class, the two hosts the updater talks to: a database reached through
 * MariaDbServer and a python3 web server serving a zipped release, both on 127.0.0.1. The
 * constructor stages the release files, zips them into the served tree and records the zip's
 * SHA-256. It then starts the web server, waits until it accepts connections, and loads the
 * releasedversions table and a read-only updater login. Settings gives the updater the matching
 * connection string and base URL, and Release rewrites the release table before each run.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using MySqlConnector;
using TestSupport;

namespace FuelDirectUpdater.Tests;

/// <summary>
/// The updater's two hosts for one test class: MariaDB (<see cref="MariaDbServer"/>) and
/// python3 -m http.server serving release 01.02.04's SOLRENIX.zip, both on 127.0.0.1.
/// </summary>
public sealed class UpdateHosts : IDisposable
{
    /// <summary>
    /// Both values come from assembly metadata attributes, and Single fails on first use of the
    /// type if a key is missing or appears twice.
    /// </summary>
    public static readonly string Part = Metadata("UpdaterPart"), Build = Metadata("UpdaterBuild");
    public readonly string Root = Directory.CreateTempSubdirectory("fdupd").FullName;
    public readonly int WebPort = FreePort();
    public readonly string ZipSha2;
    readonly MariaDbServer db = new();
    readonly Process web;

    public UpdateHosts()
    {
        string release = Path.Combine(Root, "web", "prisma", "update", "solrenix", "01.02.04");
        // The files are staged outside the web folder, so only the zip is served.
        string staged = Path.Combine(Root, "release");
        Directory.CreateDirectory(release);
        Directory.CreateDirectory(staged);
        File.WriteAllText(Path.Combine(staged, "CurrentVersion.json"), "{\"Version\":\"1.2.4\"}");
        File.WriteAllText(Path.Combine(staged, "SOLRENIX.txt"), "new");
        string zip = Path.Combine(release, "SOLRENIX.zip");
        ZipFile.CreateFromDirectory(staged, zip);
        // Lowercase hex of the zip's SHA-256 (64 characters), the form Release stores in sha2.
        ZipSha2 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(zip))).ToLowerInvariant();
        web = Start("python3", "-m", "http.server", WebPort.ToString(), "--bind", "127.0.0.1", "--directory", Path.Combine(Root, "web"));

        WaitForPort(WebPort);
        // The updater login gets SELECT only on ixbero, which is enough to read releasedversions.
        Admin(File.ReadAllText(Path.Combine(Part, "db", "releasedversions.sql")) +
              "CREATE USER updater@'127.0.0.1' IDENTIFIED BY 'updater-test'; GRANT SELECT ON ixbero.* TO updater@'127.0.0.1';");
    }

    public Dictionary<string, string> Settings => new()
    {
        ["SOLRENIX_UPDATER_CONNECTION_STRING"] = $"server=127.0.0.1;port={db.Port};uid=updater;password=updater-test;database=ixbero;SslMode=None",
        ["SOLRENIX_UPDATER_URL"] = $"http://127.0.0.1:{WebPort}/prisma/update/solrenix/",
    };

    /// <summary>Makes this the only, so the newest, release of software 36.</summary>
    public void Release(string version, string sha2) =>
        Admin("DELETE FROM ixbero.releasedversions; INSERT INTO ixbero.releasedversions (software, version, sha2) VALUES (36, @version, @sha2);",
              ("@version", version), ("@sha2", sha2));

    void Admin(string sql, params (string, object)[] parameters)
    {
        using var connection = new MySqlConnection(db.ConnectionString);
        connection.Open();
        using var command = new MySqlCommand(sql, connection);
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value);
        command.ExecuteNonQuery();
    }

    static string Metadata(string key) =>
        typeof(UpdateHosts).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value!;

    static int FreePort()
    {
        // Port 0 lets the OS pick a free port; the listener is stopped again so the web server can
        // bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    static void WaitForPort(int port)
    {
        // Polls every 200 ms for up to 60 seconds; a refused connect throws SocketException and
        // the loop tries again.
        for (var deadline = DateTime.UtcNow.AddSeconds(60); DateTime.UtcNow < deadline; Thread.Sleep(200))
        {
            try { using var client = new TcpClient("127.0.0.1", port); return; }
            catch (SocketException) { }
        }
        throw new TimeoutException("nothing listens on port " + port);
    }

    static Process Start(string file, params string[] args)
    {
        var info = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string arg in args)
            info.ArgumentList.Add(arg);
        var process = Process.Start(info)!;
        // The empty handlers drain the redirected output so that a full pipe cannot stall the web
        // server.
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    public void Dispose()
    {
        web.Kill();
        web.WaitForExit();
        db.Dispose();
        // The recursive delete comes last, after the web server that serves files from Root has
        // exited.
        Directory.Delete(Root, true);
    }
}
