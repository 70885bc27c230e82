/*
 * Turns one carwash XML configuration node into a working carwash object. The constructor parses
 * the child elements into properties, derives the log file names, then picks a serial behavior by
 * protocol and builds the transport and, for UniTec, the side object. Start, GetStatus, GetCode,
 * CheckCode, CancelCode, GetPrices, SetPrices and GetReport all forward to Side. When no side was
 * built they return false or a failed result instead: parsing failed, CommType is not Serial, or
 * the protocol is not UniTec. BuildSerialPortSettings fills defaults for unset serial values, and
 * Log and LogBytes write only while LogFileName is set.
 */
#nullable disable
namespace SOLRENIX.Models.CarWash;

using System.IO.Ports;
using System.Xml;
using SOLRENIX.CarWashSides;
using SOLRENIX.Enums;
using SOLRENIX.Transports.Serial.Behaviors.Protocols;
using SOLRENIX.Transports.Serial.Behaviors;
using SOLRENIX.Transports.Serial.Core;
using SOLRENIX.Transports.Serial.Models;
using Utils = AlteRel.Utils;

public class CarWash
{
    /// <summary>
    /// Keeps the protocol exactly as parsed, such as UNITECE4000, while Protocol holds the
    /// normalized family; BuildUnitecSide reads this one to pick the device variant, and it stays
    /// null when no PROTOCOL element parsed.
    /// </summary>
    public CarWashProtocol? cwProtocol { get; set; }

    public int ID { get; private set; }

    /// <summary>
    /// Stays UNKNOWN when PROTOCOL is missing or does not parse, which selects the default serial
    /// behavior and leaves Side null.
    /// </summary>
    public CarWashProtocol Protocol { get; private set; } = CarWashProtocol.UNKNOWN;

    public string Model { get; private set; } = "Auto";

    public string Variant { get; private set; } = "Standard";

    public CommType CommType { get; private set; }

    public string Port { get; private set; }

    public string IPAddress { get; private set; }

    /// <summary>
    /// COM log used by Log and LogBytes; null turns both into no-ops.
    /// </summary>
    public string LogFileName { get; private set; }

    /// <summary>
    /// Set by the constructor to "cw{ID}-{Protocol}.log", for example "cw1-UNITEC.log"; nothing
    /// else in this class reads it.
    /// </summary>
    public string logfile { get; private set; }

    public bool LogFileEnabled { get; private set; } = true;

    public bool Connected { get; set; }

    public bool Initialized { get; set; }

    public string DetectedManufacturer { get; set; }

    public string DetectedModel { get; set; }

    public string DetectedSoftware { get; set; }

    public SerialPortTransport Transport { get; private set; }

    public ICarWashSide Side { get; private set; }

    public int? Baud { get; private set; }

    public string Parity { get; private set; }

    public int? StopBits { get; private set; }

    public int? DataBits { get; private set; }

    public Parity? ParitySetting { get; private set; }

    public StopBits? StopBitsSetting { get; private set; }

    /// <summary>
    /// Null when built through the public constructor, in which case a plain SerialPortTransport is
    /// created.
    /// </summary>
    private readonly Func<CarWash, ISerialTransportBehavior, SerialPortTransport> transportFactory;

    public CarWash(XmlNode cwConfiguration)
        : this(cwConfiguration, null)
    { }

    /// <summary>
    /// Order matters: configuration is parsed first, then log names are derived from ID and
    /// Protocol, and only then is this instance handed to the transport.
    /// </summary>
    internal CarWash(XmlNode cwConfiguration, Func<CarWash, ISerialTransportBehavior, SerialPortTransport> transportFactory)
    {
        this.transportFactory = transportFactory;

        // On a parse failure no log names, transport or side are set, so the object exists but
        // every forwarded operation reports failure.
        if (LoadConfiguration(cwConfiguration))
        {
            logfile = "cw" + ID + "-" + Protocol + ".log";
            if (LogFileEnabled)
            {
                // An explicit LOGFILE element wins; otherwise, for example, ID 2 with protocol
                // RYKO gives "cw2-RYKO-COM.log".
                if (LogFileName == null)
                    LogFileName = "cw" + ID + "-" + Protocol + "-COM.log";
            }
            else
            {
                LogFileName = null;
            }
            // Runs last so the transport receives this instance with its configuration and log
            // name already final.
            BuildTransportAndSide();
            Utils.LogAndPrintMsg("Carwash Configuration Loaded Successfully (" + ID + " " + Protocol + ")", Program.logfile, null, General.version);
        }
        else
        {
            Utils.LogAndPrintMsg("Carwash Setup Error", Program.logfile, null, General.version);
        }
    }

    private bool LoadConfiguration(XmlNode cwConfiguration)
    {
        try
        {
            // Element names match case-insensitively, unknown elements are ignored, and a repeated
            // element overwrites the earlier value.
            foreach (XmlNode detailNode in cwConfiguration.ChildNodes)
            {
                switch (detailNode.Name.ToUpper())
                {
                    case "ID":
                        ID = Utils.ParseInt(detailNode.InnerText);
                        break;
                    case "PROTOCOL":
                        // Case is ignored; an unparseable value leaves both protocol properties as
                        // they were.
                        if (Enum.TryParse<CarWashProtocol>(detailNode.InnerText, true, out var parsedProtocol))
                        {
                            cwProtocol = parsedProtocol;
                            Protocol = NormalizeProtocol(parsedProtocol);
                        }
                        break;
                    case "MODEL":
                        Model = detailNode.InnerText;
                        break;
                    case "VARIANT":
                    // Both element names set the same property, so the later one in document order
                    // wins.
                    case "PROFILE":
                        Variant = detailNode.InnerText;
                        break;
                    case "COMMTYPE":
                        if (Enum.TryParse<CommType>(detailNode.InnerText, true, out var parsedCommType))
                            CommType = parsedCommType;
                        break;
                    case "PORT":
                        Port = detailNode.InnerText;
                        break;
                    case "IPADDRESS":
                        IPAddress = detailNode.InnerText;
                        break;
                    case "BAUD":
                        Baud = Utils.ParseInt(detailNode.InnerText);
                        break;
                    case "STOPBITS":
                        StopBits = Utils.ParseInt(detailNode.InnerText);
                        // The raw number is kept alongside the derived System.IO.Ports value.
                        StopBitsSetting = ParseStopBits(StopBits);
                        break;
                    case "DATABITS":
                        DataBits = Utils.ParseInt(detailNode.InnerText);
                        break;
                    case "PARITY":
                        Parity = detailNode.InnerText;
                        ParitySetting = ParseParity(Parity);
                        break;
                    case "LOGFILE":
                        LogFileName = detailNode.InnerText;
                        break;
                    case "LOGGING":
                    case "LOGFILEENABLED":
                        LogFileEnabled = Utils.ParseBoolean(detailNode.InnerText);
                        break;
                }
            }
            
            // A missing, zero or negative ID becomes 1, so log names always carry a positive
            // number.
            if (ID <= 0)
                ID = 1;

            return true;
        }
        catch (Exception e)
        {
            // Any exception, including a null configuration node, is logged and reported as false,
            // leaving properties set so far in place.
            Utils.LogMsg("CarWash.LoadConfiguration", Program.logfile, e, 0, null, true, true, 25, General.version);
            return false;
        }
    }

    public SerialPortSettings BuildSerialPortSettings()
    {
        // Unset values fall back: with no serial elements this yields port "", 9600 baud, no
        // parity, 8 data bits, one stop bit.
        return new SerialPortSettings
        {
            PortName = Port ?? string.Empty,
            BaudRate = Baud ?? 9600,
            Parity = ParitySetting ?? System.IO.Ports.Parity.None,
            DataBits = DataBits ?? 8,
            StopBits = StopBitsSetting ?? System.IO.Ports.StopBits.One
        };
    }

    public bool Start()
    {
        // False when no side was built, without touching the transport.
        return Side != null && Side.Start();
    }

    public CarWashStatusResult GetStatus()
    {
        // Returns a failed result rather than throwing when there is no side.
        return Side != null
            ? Side.GetStatus()
            : new CarWashStatusResult { Success = false, Message = "Carwash side is not configured." };
    }

    public CarWashCodeResult GetCode(int programNumber, IReadOnlyList<int> options = null)
    {
        return Side != null
            ? Side.GetCode(programNumber, options)
            : new CarWashCodeResult { Success = false, Message = "Carwash side is not configured." };
    }

    public CarWashStatusResult CheckCode(string code)
    {
        return Side != null
            ? Side.CheckCode(code)
            : new CarWashStatusResult { Success = false, Message = "Carwash side is not configured." };
    }

    public bool CancelCode(string code)
    {
        return Side != null && Side.CancelCode(code);
    }

    public CarWashPricesResult GetPrices()
    {
        return Side != null
            ? Side.GetPrices()
            : new CarWashPricesResult { Success = false, Message = "Carwash side is not configured." };
    }

    public bool SetPrices(IReadOnlyList<CarWashPrice> prices)
    {
        return Side != null && Side.SetPrices(prices);
    }

    public CarWashReportResult GetReport()
    {
        return Side != null
            ? Side.GetReport()
            : new CarWashReportResult { Success = false, Message = "Carwash side is not configured." };
    }

    public void Log(string message)
    {
        if (LogFileName != null)
            Utils.LogMsg(message, LogFileName, null, 0, null, true, true, 25, General.version);
    }

    public void LogBytes(byte[] bytes, LogComType logType, string overrideText = null)
    {
        // Skips when logging is off or there is neither data nor override text.
        if (LogFileName == null || (bytes == null && overrideText == null))
            return;

        // Any log type other than TX is labelled as received.
        string direction = logType == LogComType.TX ? " T -> " : " R -> ";
        // Override text replaces the byte dump entirely.
        string text = overrideText ?? GetPrintableString(bytes ?? Array.Empty<byte>());
        Utils.LogMsg(
            "\n" + Utils.FormatTimestampWithTimezone(DateTime.Now) + direction + text,
            LogFileName,
            null,
            0,
            null,
            false,
            false,
            25,
            General.version);
    }

    private void BuildTransportAndSide()
    {
        // Switching on the normalized Protocol lets every UniTec variant share one behavior;
        // unknown protocols get the default.
        ISerialTransportBehavior behavior = Protocol switch
        {
            CarWashProtocol.RYKO => new RykoSerialTransportBehavior(),
            CarWashProtocol.UNITEC or CarWashProtocol.UNITECPOS4000 or CarWashProtocol.UNITECE3000 or CarWashProtocol.UNITECE4000 or CarWashProtocol.UNITECENTERLINK => new UnitecSerialTransportBehavior(),
            CarWashProtocol.EXACT1 => new Exact1SerialTransportBehavior(),
            _ => new DefaultSerialTransportBehavior()
        };

        // Only serial carwashes get a transport; a null factory, or a factory returning null,
        // falls back to a new SerialPortTransport.
        if (CommType == CommType.Serial)
            Transport = transportFactory?.Invoke(this, behavior) ?? new SerialPortTransport(this, behavior);

        // RYKO and EXACT1 get no side: no file of the project describes their protocols.
        if (Protocol == CarWashProtocol.UNITEC && Transport != null)
            Side = BuildUnitecSide(Transport);
    }

    /// <summary>
    /// Variants are tried in order E3000, E4000, Enterlink, matching either the parsed protocol or
    /// a substring of Model, so a Model naming E3000 beats a parsed UNITECE4000; plain UNITEC with
    /// the default Model "Auto" ends at POS 4000.
    /// </summary>
    private ICarWashSide BuildUnitecSide(SerialPortTransport transport)
    {
        var detected = cwProtocol ?? CarWashProtocol.UNITEC;
        if (detected == CarWashProtocol.UNITECE3000 || Model.Contains("E3000", StringComparison.OrdinalIgnoreCase))
            return new Unitec(this, transport, "UniTec E3000");
        if (detected == CarWashProtocol.UNITECE4000 || Model.Contains("E4000", StringComparison.OrdinalIgnoreCase))
            return new Unitec(this, transport, "UniTec E4000");
        if (detected == CarWashProtocol.UNITECENTERLINK || Model.Contains("ENTERLINK", StringComparison.OrdinalIgnoreCase))
            return new Unitec(this, transport, "UniTec Enterlink");
        return new Unitec(this, transport, "UniTec POS 4000");
    }

    /// <summary>
    /// Collapses the UniTec variants into UNITEC; other values pass through unchanged.
    /// </summary>
    private static CarWashProtocol NormalizeProtocol(CarWashProtocol protocol) => protocol switch
    {
        CarWashProtocol.UNITECPOS4000 or CarWashProtocol.UNITECE3000 or CarWashProtocol.UNITECE4000 or CarWashProtocol.UNITECENTERLINK => CarWashProtocol.UNITEC,
        _ => protocol
    };

    /// <summary>
    /// Matching trims and ignores case and accepts the word or its first letter; blank, "NONE", "N"
    /// or anything unrecognized give None.
    /// </summary>
    private static Parity ParseParity(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return System.IO.Ports.Parity.None;

        return value.Trim().ToUpper() switch
        {
            "EVEN" or "E" => System.IO.Ports.Parity.Even,
            "ODD" or "O" => System.IO.Ports.Parity.Odd,
            "MARK" or "M" => System.IO.Ports.Parity.Mark,
            "SPACE" or "S" => System.IO.Ports.Parity.Space,
            _ => System.IO.Ports.Parity.None
        };
    }

    private static StopBits ParseStopBits(int? value)
    {
        // Only 2 gives two stop bits; null, 0, 1 and any other number give one.
        return value == 2 ? System.IO.Ports.StopBits.Two : System.IO.Ports.StopBits.One;
    }

    /// <summary>
    /// Keeps printable ASCII 32 to 126 and writes other bytes as two-digit hex in brackets, so 0x02
    /// 'A' 0x03 prints as "[02]A[03]".
    /// </summary>
    private static string GetPrintableString(byte[] bytes)
    {
        string result = "";
        foreach (byte b in bytes)
        {
            if (b >= 32 && b <= 126)
                result += (char)b;
            else
                result += "[" + b.ToString("X2") + "]";
        }
        return result;
    }
}
