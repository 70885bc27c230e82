/*
 * Exposes a COM object whose property gets, property puts and methods are each turned into a text
 * command block and sent over a single TCP connection, returning the reply text. A block has the
 * upper-cased command name on its first line, then key=value lines whose keys are mapped to
 * canonical names, with every line ending in CRLF. The socket is opened lazily on the first call,
 * reused while a poll says it is alive, and guarded by one lock for the whole request and reply.
 * Host, port and timeout come from an environment variable, then the current-user registry, then
 * the 64-bit and 32-bit machine registry views, then built-in defaults. Configure replaces them
 * and drops the connection so the next call reconnects.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace FuelDirectOleBridge;

/// <summary>
/// Dual interface, so script clients can bind late through the DispId numbers and compiled clients
/// through the vtable. Read-only properties return the server's reply text, while write-only
/// properties carry one string to the server.
/// </summary>
[ComVisible(true)]
[Guid("2D50D111-43AD-4F7B-AD9D-4FC9B1D363B6")]
[InterfaceType(ComInterfaceType.InterfaceIsDual)]
public interface IFuelDirectApplication
{
    [DispId(1)] string SystemVersions { get; }
    [DispId(2)] string WindowControl { set; }
    [DispId(3)] string ReadErrorQue { get; }
    [DispId(4)] string ClearErrorQue { get; }
    [DispId(5)] string FuelingPositionInformation(string data);
    [DispId(6)] string Price { set; }
    [DispId(7)] string Authorize { set; }
    [DispId(8)] string PayOutSale { set; }
    [DispId(9)] string Stop { set; }
    [DispId(10)] string Resume { set; }
    [DispId(11)] string Deauthorize { set; }
    [DispId(12)] string DispenserInformation(string data);
    [DispId(13)] string KeyPadConfiguration { set; }
    [DispId(14)] string KeyEntryType { set; }
    [DispId(15)] string DisplayData { set; }
    [DispId(16)] string PrintOutput { set; }
    [DispId(17)] string BeeperControl { set; }
    [DispId(18)] string PreloadDisplayMessage { set; }
    [DispId(19)] string QueCountQuery { get; }
    [DispId(20)] string CardQue { get; }
    [DispId(21)] string KeyQue { get; }
    [DispId(22)] string CashInQue { get; }
    [DispId(23)] string CashOutQue { get; }
    [DispId(24)] string PacketQueInput { get; }
    [DispId(25)] string PacketQueOutput { set; }
    [DispId(26)] string ClearTopCardQue { get; }
    [DispId(27)] string ClearTopKeyQue { get; }
    [DispId(28)] string ClearTopCashInQue { get; }
    [DispId(29)] string ClearPacketEntry { get; }
    [DispId(30)] string ReaderInformation(string data);
    [DispId(31)] string TankMonitorStartReport { set; }
    [DispId(32)] string TankMonitorReportStatus { get; }
    [DispId(33)] string TankMonitorReport { get; }
    [DispId(34)] string CarWashRequestStatus { get; }
    [DispId(35)] string CarWashOperationStatus { get; }
    [DispId(36)] string CarWashInformationRequest { set; }
    [DispId(37)] string CarWashReadData { get; }

    /// <summary>
    /// These members from DispId 100 up set the endpoint, send a raw text block, or build a block
    /// from a command name and key=value lines.
    /// </summary>
    [DispId(100)] string Configure(string host, int port, int timeoutMs);
    [DispId(101)] string Ping();
    [DispId(102)] string SendCommand(string commandBlock);
    [DispId(103)] string SendBlock(string command, string keyValueLines);
}

[Guid("2C89DEE7-9317-4123-9CA1-DBE387EB9E8B")]
[ProgId("FuelDirect.Application")]
[ClassInterface(ClassInterfaceType.None)]
[ComDefaultInterface(typeof(IFuelDirectApplication))]
[ComVisible(true)]
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class FuelDirectApplication : IFuelDirectApplication, IDisposable
{
    /// <summary>
    /// Subkey path looked up first under the current user, then under the local machine in both
    /// registry views.
    /// </summary>
    private const string SettingsKey = @"Software\PIE\FuelDirectOleBridge";
    private string host;
    private int port;
    private int timeoutMs;
    /// <summary>
    /// client and stream are set together only after a successful connect, cleared together by
    /// DropConnection, and only touched while socketLock is held.
    /// </summary>
    private TcpClient? client;
    private NetworkStream? stream;
    /// <summary>
    /// Held across connect, write and read, so a reply is always read by the same call that sent
    /// its request.
    /// </summary>
    private readonly object socketLock = new();

    /// <summary>
    /// Chooses how a bare value with no '=' is turned into a key line before it is sent.
    /// </summary>
    private enum LegacyDataMode
    {
        Block,
        FuelingPosition,
        ReaderPosition,
        RawData
    }

    /// <summary>
    /// Settings are read once here and nothing connects yet. An unparseable number falls back to
    /// its default.
    /// </summary>
    public FuelDirectApplication()
    {
        host = ReadSetting("Host", "SOLRENIX_OLE_BRIDGE_HOST", "127.0.0.1");
        port = ReadIntSetting("Port", "SOLRENIX_OLE_BRIDGE_PORT", 9201);
        timeoutMs = ReadIntSetting("TimeoutMs", "SOLRENIX_OLE_BRIDGE_TIMEOUT_MS", 10000);
    }

    public string SystemVersions => SendBlock("SYSTEMVERSIONS", string.Empty);

    public string WindowControl
    {
        set
        {
            // A null value is treated as empty, and empty or "Hide" is accepted as a no-op. Any
            // other value raises a COMException.
            var mode = (value ?? string.Empty).Trim();
            if (mode.Equals("Hide", StringComparison.OrdinalIgnoreCase) || mode.Length == 0)
                return;
            if (mode.Equals("Visible", StringComparison.OrdinalIgnoreCase) || mode.Equals("Show", StringComparison.OrdinalIgnoreCase))
                throw new COMException("WindowControl=Visible is not supported by the SOLRENIX headless OLE bridge.", unchecked((int)0x80004005));
            throw new COMException("Unsupported WindowControl value: " + mode, unchecked((int)0x80004005));
        }
    }

    public string ReadErrorQue => SendBlock("READERRORQUE", string.Empty);
    public string ClearErrorQue => SendBlock("CLEARERRORQUE", string.Empty);

    /// <summary>
    /// Block mode sends a bare value unchanged, while FuelingPosition mode wraps it as a two-digit
    /// FuelingPosition key. For example, Stop = "7" sends "FuelingPosition=07".
    /// </summary>
    public string Price { set => SendLegacyPut("PRICE", value, LegacyDataMode.Block); }
    public string Authorize { set => SendLegacyPut("AUTHORIZE", value, LegacyDataMode.Block); }
    public string PayOutSale { set => SendLegacyPut("PAYOUTSALE", value, LegacyDataMode.FuelingPosition); }
    public string Stop { set => SendLegacyPut("STOP", value, LegacyDataMode.FuelingPosition); }
    public string Resume { set => SendLegacyPut("RESUME", value, LegacyDataMode.FuelingPosition); }
    public string Deauthorize { set => SendLegacyPut("DEAUTHORIZE", value, LegacyDataMode.FuelingPosition); }
    public string KeyPadConfiguration { set => SendLegacyPut("KEYPADCONFIGURATION", value, LegacyDataMode.Block); }
    public string KeyEntryType { set => SendLegacyPut("KEYENTRYTYPE", value, LegacyDataMode.Block); }
    public string DisplayData { set => SendLegacyPut("DISPLAYDATA", value, LegacyDataMode.Block); }
    public string PrintOutput { set => SendLegacyPut("PRINTEROUTPUT", value, LegacyDataMode.Block); }
    public string BeeperControl { set => SendLegacyPut("BEEPERCONTROL", value, LegacyDataMode.Block); }
    public string PreloadDisplayMessage { set => SendLegacyPut("PRELOADDISPLAYMESSAGE", value, LegacyDataMode.Block); }

    /// <summary>
    /// The wire name is passed as written and can differ from the member name; for example,
    /// CashInQue sends CASHQUE and PacketQueInput sends PACKETINDATA.
    /// </summary>
    public string QueCountQuery => SendBlock("QUECOUNTQUERY", string.Empty);
    public string CardQue => SendBlock("CARDQUE", string.Empty);
    public string KeyQue => SendBlock("KEYQUE", string.Empty);
    public string CashInQue => SendBlock("CASHQUE", string.Empty);
    public string CashOutQue => SendBlock("CASHOUTPUT", string.Empty);
    public string PacketQueInput => SendBlock("PACKETINDATA", string.Empty);
    public string PacketQueOutput { set => SendLegacyPut("PACKETQUEOUTPUT", value, LegacyDataMode.Block); }
    public string ClearTopCardQue => SendBlock("CLEARTOPCARDQUE", string.Empty);
    public string ClearTopKeyQue => SendBlock("CLEARTOPKEYQUE", string.Empty);
    public string ClearTopCashInQue => SendBlock("CLEARTOPCASHQUE", string.Empty);
    public string ClearPacketEntry => SendBlock("CLEARPACKETENTRY", string.Empty);

    /// <summary>
    /// RawData mode wraps a bare value as "Data=value".
    /// </summary>
    public string TankMonitorStartReport { set => SendLegacyPut("TANKMONITORSTARTREPORT", value, LegacyDataMode.RawData); }
    public string TankMonitorReportStatus => SendBlock("TANKMONITORREPORTSTATUS", string.Empty);
    public string TankMonitorReport => SendBlock("TANKMONITORREPORT", string.Empty);

    public string CarWashRequestStatus => SendBlock("CARWASHREQUESTSTATUS", string.Empty);
    public string CarWashOperationStatus => SendBlock("CARWASHOPERATIONSTATUS", string.Empty);
    public string CarWashInformationRequest { set => SendLegacyPut("CARWASHINFORMATIONREQUEST", value, LegacyDataMode.RawData); }
    public string CarWashReadData => SendBlock("CARWASHREADDATA", string.Empty);

    /// <summary>
    /// For example, passing "3" sends "FUELINGPOSITIONINFORMATION\r\nFuelingPosition=03\r\n" and
    /// returns the reply unchanged, error text included.
    /// </summary>
    public string FuelingPositionInformation(string data)
    {
        return SendBlock("FUELINGPOSITIONINFORMATION", NormalizeLegacyData(data, LegacyDataMode.FuelingPosition));
    }

    public string DispenserInformation(string data)
    {
        return SendBlock("DISPENSERINFORMATION", NormalizeLegacyData(data, LegacyDataMode.FuelingPosition));
    }

    /// <summary>
    /// A bare reader value is not padded, so "2" becomes "ReaderPosition=2".
    /// </summary>
    public string ReaderInformation(string data)
    {
        return SendBlock("READERINFORMATION", NormalizeLegacyData(data, LegacyDataMode.ReaderPosition));
    }

    /// <summary>
    /// Arguments are validated before the lock is taken, so bad input leaves both the settings and
    /// the current connection unchanged.
    /// </summary>
    public string Configure(string host, int port, int timeoutMs)
    {
        if (string.IsNullOrWhiteSpace(host))
            throw new ArgumentException("Host is required.", nameof(host));
        if (port <= 0 || port > 65535)
            throw new ArgumentOutOfRangeException(nameof(port));
        if (timeoutMs <= 0)
            throw new ArgumentOutOfRangeException(nameof(timeoutMs));

        lock (socketLock)
        {
            this.host = host.Trim();
            this.port = port;
            this.timeoutMs = timeoutMs;
            // Dropping the socket makes the next call's EnsureConnected open a new connection to
            // the new endpoint.
            DropConnection();
        }
        return string.Empty;
    }

    /// <summary>
    /// Sends the four bytes "PING" with no line ending added.
    /// </summary>
    public string Ping() => SendCommand("PING");

    /// <summary>
    /// The text is sent as UTF-8 exactly as given, with no line ending added or converted.
    /// </summary>
    public string SendCommand(string commandBlock)
    {
        return SendCommand(commandBlock, expectResponse: true);
    }

    /// <summary>
    /// On IO, socket or disposed-object errors the connection is dropped before rethrowing, so the
    /// next call starts fresh. A read that hits ReceiveTimeout surfaces as an IOException, so a
    /// partly read reply is never left for a later call.
    /// </summary>
    private string SendCommand(string commandBlock, bool expectResponse)
    {
        if (commandBlock == null)
            commandBlock = string.Empty;

        lock (socketLock)
        {
            try
            {
                EnsureConnected();
                return SendCommandOnCurrentConnection(commandBlock, expectResponse);
            }
            catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException)
            {
                DropConnection();
                throw;
            }
        }
    }

    private void EnsureConnected()
    {
        // Reuses the open socket only when both fields are set and the poll finds the peer still
        // there.
        if (client is not null && stream is not null && IsConnected(client))
            return;

        // Clears any half-dead pair before building a new client.
        DropConnection();
        var newClient = new TcpClient
        {
            ReceiveTimeout = timeoutMs,
            SendTimeout = timeoutMs,
            NoDelay = true
        };
        newClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
        // The receive and send timeouts do not bound a connect, so the connect is started
        // asynchronously and its wait handle is waited on for timeoutMs.
        var connect = newClient.BeginConnect(host, port, null, null);
        if (!connect.AsyncWaitHandle.WaitOne(timeoutMs))
        {
            newClient.Close();
            throw new TimeoutException("Timed out connecting to SOLRENIX at " + host + ":" + port.ToString(CultureInfo.InvariantCulture));
        }

        try
        {
            // EndConnect raises the actual connect failure, such as a refused connection; the
            // client is closed before the exception propagates.
            newClient.EndConnect(connect);
        }
        catch
        {
            newClient.Close();
            throw;
        }
        // The fields are assigned only here, after the connect has succeeded.
        client = newClient;
        stream = newClient.GetStream();
    }

    private string SendCommandOnCurrentConnection(string commandBlock, bool expectResponse)
    {
        if (stream is null)
            throw new InvalidOperationException("SOLRENIX socket stream is not connected.");

        var request = Encoding.UTF8.GetBytes(commandBlock);
        stream.Write(request, 0, request.Length);
        stream.Flush();

        // Returns without reading, so any reply stays on the socket.
        if (!expectResponse)
        {
            return string.Empty;
        }

        var buffer = new byte[8192];
        var reply = new MemoryStream();
        // Every line of a reply ends with CRLF, so reads go on until what has arrived ends with
        // one and nothing more is waiting; a longer or split reply is read whole.
        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            reply.Write(buffer, 0, read);
            // Only the last byte of the latest chunk is checked, and DataAvailable is false when
            // nothing is buffered yet.
            if (buffer[read - 1] == '\n' && !stream.DataAvailable)
                break;
        }
        // Zero bytes means the server closed the connection; what arrived is returned, and the
        // next call's IsConnected check triggers a reconnect.
        return Encoding.UTF8.GetString(reply.ToArray());
    }

    /// <summary>
    /// A zero-timeout read poll reports true when data is waiting or when the peer has closed.
    /// Readable with zero bytes available therefore means closed. Any exception counts as
    /// disconnected.
    /// </summary>
    private static bool IsConnected(TcpClient tcpClient)
    {
        try
        {
            var socket = tcpClient.Client;
            var polledDisconnected = socket.Poll(0, SelectMode.SelectRead) && socket.Available == 0;
            return socket.Connected && !polledDisconnected;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Errors from disposing are swallowed so this can run inside catch blocks without replacing
    /// the original exception. Callers hold socketLock.
    /// </summary>
    private void DropConnection()
    {
        try { stream?.Dispose(); } catch { }
        try { client?.Close(); } catch { }
        stream = null;
        client = null;
    }

    /// <summary>
    /// Takes the lock so a request in flight is not cut off. A later call simply reconnects.
    /// </summary>
    public void Dispose()
    {
        lock (socketLock)
        {
            DropConnection();
        }
    }

    /// <summary>
    /// For example, SendBlock("price", "pump=1\nTier1=3.459") sends
    /// "PRICE\r\nFuelingPosition=01\r\nTier1=3.459\r\n".
    /// </summary>
    public string SendBlock(string command, string keyValueLines)
    {
        return SendBlock(command, keyValueLines, expectResponse: true);
    }

    private string SendBlock(string command, string keyValueLines, bool expectResponse)
    {
        var sb = new StringBuilder();
        // AppendLine uses the platform newline, and ToCrLf later makes every ending CRLF.
        sb.AppendLine((command ?? string.Empty).Trim().ToUpperInvariant());

        var normalized = NormalizeLineEndings(keyValueLines);
        if (!string.IsNullOrWhiteSpace(normalized))
        {
            // Blank lines are dropped. Each remaining line has its key mapped and a
            // FuelingPosition value padded to two digits.
            foreach (var line in normalized.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                sb.AppendLine(NormalizeLegacyKey(line));
            }
        }

        return SendCommand(ToCrLf(sb.ToString()), expectResponse);
    }

    private void SendLegacyPut(string command, string data, LegacyDataMode mode)
    {
        // Puts read the server's reply like gets, so it is never left on the socket for the next
        // call to read; an error reply is raised as a COMException.
        var response = SendBlock(command, NormalizeLegacyData(data, mode));
        // Only an error-looking reply raises. Any other reply text is discarded.
        if (LooksLikeError(response))
        {
            throw new COMException(response, unchecked((int)0x80004005));
        }
    }

    /// <summary>
    /// The result is normalized again by SendBlock, and that second pass leaves it unchanged:
    /// canonical keys fall to the default branch and already padded numbers format to themselves.
    /// Text that contains '=' anywhere is treated as a key/value block whatever the mode.
    /// </summary>
    private static string NormalizeLegacyData(string data, LegacyDataMode mode)
    {
        var normalized = NormalizeLineEndings(data).Trim('\n', '\r', '\0', ' ', '\t');
        if (normalized.Length == 0)
            return string.Empty;
        if (normalized.Contains("="))
            return NormalizeLegacyBlock(normalized);

        return mode switch
        {
            LegacyDataMode.FuelingPosition => "FuelingPosition=" + FormatTwoDigitNumber(normalized),
            LegacyDataMode.ReaderPosition => "ReaderPosition=" + normalized,
            LegacyDataMode.RawData => "Data=" + normalized,
            _ => normalized,
        };
    }

    private static string NormalizeLegacyKey(string line)
    {
        // A separator index of zero or less means there is no '=' or the line starts with one;
        // either way the line is only trimmed. Only the first '=' splits, so a value may contain
        // further '=' characters.
        var separator = line.IndexOf('=');
        if (separator <= 0)
            return line.Trim();
        var key = line.Substring(0, separator).Trim();
        var value = line.Substring(separator + 1).Trim();
        var normalized = NormalizeDispenserKey(key);
        if (normalized.Equals("FuelingPosition", StringComparison.OrdinalIgnoreCase))
            value = FormatTwoDigitNumber(value);
        return normalized + "=" + value;
    }

    private static string NormalizeLegacyBlock(string block)
    {
        var normalized = NormalizeLineEndings(block);
        var builder = new StringBuilder(normalized.Length);
        foreach (var line in normalized.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            builder.AppendLine(NormalizeLegacyKey(line));
        }
        // The trailing newline is removed so the result is a plain block without an empty last
        // line.
        return builder.ToString().TrimEnd('\r', '\n');
    }

    /// <summary>
    /// The "00" format is a minimum width: "5" gives "05", " 3 " gives "03", "123" stays "123" and
    /// "-4" gives "-04". Non-numeric text is returned trimmed.
    /// </summary>
    private static string FormatTwoDigitNumber(string value)
    {
        var trimmed = (value ?? string.Empty).Trim();
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number))
            return trimmed;
        return number.ToString("00", CultureInfo.InvariantCulture);
    }

    private static string NormalizeDispenserKey(string key)
    {
        // Spaces, underscores and hyphens are removed before matching, so "Pump No", "pump_no" and
        // "PUMP-NO" all become PUMPNO and map to FuelingPosition.
        var normalized = (key ?? string.Empty)
            .Trim()
            .Replace(" ", string.Empty)
            .Replace("_", string.Empty)
            .Replace("-", string.Empty)
            .ToUpperInvariant();

        return normalized switch
        {
            "FUELPOSITION" or "FUELPOS" or "FUELPOSNO" or "DISPENSER" or "FUELPOSNUMBER" or "FUELINGPOSITIONNO" or "FUELINGPOSITIONNUMBER" or "POSITION" or "POSITIONNO" or "PUMPNUMBER" or "POSITIONNUMBER" or "PUMP" or "PUMPNO" or "FP" or "FPN" or "DISPENSERNO" or "DISPENSERNUMBER" => "FuelingPosition",
            "NOZZLENUMBER" or "NOZZLENO" or "NOZZLEID" => "Nozzle",
            "PRODUCT" or "GRADENO" or "PRODUCTNO" or "PRODUCTNUMBER" or "HOSENUMBER" or "HOSEID" or "HOSENO" or "GRADENUMBER" or "GRADE" => "Hose",
            "PAYMENT" or "PAYTYPE" or "TENDERTYPE" or "TENDER" or "PAYMENTTYPE" => "MOP",
            "PRESETAMOUNT" or "AMOUNTPRESET" or "DOLLARS" or "MONEYLIMIT" or "PRESET" or "AMOUNT" or "DOLLAR" or "AMOUNTLIMIT" or "DOLLARLIMIT" or "MONEY" => "Limit",
            "PRESETVOLUME" or "VOLUMEPRESET" or "GALLONS" or "VOLUMELIMIT" or "GALLONLIMIT" => "Volume",
            "CREDITPPU" or "TIER1PPU" or "TIER1PRICE" or "CREDIT" or "CREDITPRICE" => "Tier1",
            "CASHPPU" or "CASHPRICE" or "TIER2PPU" or "TIER2PRICE" or "CASH" => "Tier2",
            "SLOWPOINT" or "SLOWDOWN" or "SLOWDOWNVOLUME" or "SLOWDOWNAMOUNT" => "SlowdownPoint",
            "BLENDPERCENT" or "BLENDRATIO" or "BLENDPERCENTAGE" => "Blend",
            _ => (key ?? string.Empty).Trim(),
        };
    }

    private static bool LooksLikeError(string response)
    {
        if (string.IsNullOrWhiteSpace(response))
            return false;
        // Leading whitespace is ignored, so a reply such as " error=5" matches case-insensitively.
        var trimmed = response.TrimStart();
        return trimmed.StartsWith("Error=", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("SYSTEM_", StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeLineEndings(string value)
    {
        // CRLF is collapsed before lone CR is replaced, so "\r\n" yields one LF rather than two.
        // NUL characters are removed and null becomes empty.
        return (value ?? string.Empty)
            .Replace("\r\n", "\n")
            .Replace('\r', '\n')
            .Replace("\0", string.Empty);
    }

    private static string ToCrLf(string value)
    {
        // CRLF and CR are first reduced to LF so that existing CRLF pairs do not turn into
        // "\r\r\n".
        return value.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", "\r\n");
    }

    private static string ReadSetting(string registryName, string environmentName, string defaultValue)
    {
        // A non-blank environment variable wins and is trimmed; registry values are returned
        // untrimmed.
        var environmentValue = Environment.GetEnvironmentVariable(environmentName);
        if (!string.IsNullOrWhiteSpace(environmentValue))
            return environmentValue.Trim();

        using (var key = Registry.CurrentUser.OpenSubKey(SettingsKey))
        {
            var value = key?.GetValue(registryName);
            if (value is not null)
                return Convert.ToString(value, CultureInfo.InvariantCulture) ?? defaultValue;
        }

        using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        using (var settings = key.OpenSubKey(SettingsKey))
        {
            var value = settings?.GetValue(registryName);
            if (value is not null)
                return Convert.ToString(value, CultureInfo.InvariantCulture) ?? defaultValue;
        }

        using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
        using (var settings = key.OpenSubKey(SettingsKey))
        {
            var value = settings?.GetValue(registryName);
            if (value is not null)
                return Convert.ToString(value, CultureInfo.InvariantCulture) ?? defaultValue;
        }

        return defaultValue;
    }

    private static int ReadIntSetting(string registryName, string environmentName, int defaultValue)
    {
        // If the chosen source does not parse, the default is used; a non-numeric environment
        // variable does not fall through to the registry.
        return int.TryParse(ReadSetting(registryName, environmentName, defaultValue.ToString(CultureInfo.InvariantCulture)), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : defaultValue;
    }
}
