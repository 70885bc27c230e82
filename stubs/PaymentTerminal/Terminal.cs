// STAND-IN for a Conexxus payment terminal (an outdoor card reader with display, keypad, printer,
// mag-stripe and chip reader), which is a device and not part of this project. It connects to the
// controller's reader port over TLS 1.2 (any server certificate accepted), answers each command with
// the response the controller reads, keeps the prompts it is given, and sends the events a customer
// makes. Frames: 4-byte big-endian length, then the payload; its own payloads start with a UTF-8 BOM.
using System.Buffers.Binary;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Xml.Linq;

namespace PaymentTerminal;

/// <summary>
/// Opens one TLS connection to a local port, then a background thread reads length-prefixed XML
/// commands, decoded as Latin-1, until the stream closes. Answer takes the first descendant
/// carrying SequenceID or emvIndex (else the last), records it, and replies only when a sequence
/// exists, echoing it as SequenceNumber with Success always true and fixed values such as Ready,
/// Idle, en and RAPDU 9000. The reply is wrapped by the command's parent element name and tagged
/// with the item's TerminalID. Customer methods and replies share Send, whose writeLock keeps a
/// split length-and-payload write whole against the listener thread.
/// </summary>
public sealed class Terminal : IDisposable
{
    public readonly int TerminalId;
    public readonly string Manufacturer;
    /// <summary>Every command received, as its innermost element (the one with the sequence).</summary>
    public readonly List<XElement> Received = new();
    /// <summary>Writes the length and the payload of a frame in two writes, as some terminals do.</summary>
    public bool SplitFrames;
    private readonly Dictionary<string, XElement> prompts = new();
    private readonly TcpClient client;
    private readonly SslStream ssl;
    private readonly object writeLock = new();

    /// <summary>localAddress: the loopback address it connects from, for a second terminal of another IP.</summary>
    public Terminal(int port, int terminalId = 1, string manufacturer = "Stand-in Terminal", string localAddress = "127.0.0.1")
    {
        TerminalId = terminalId;
        Manufacturer = manufacturer;
        client = new TcpClient(new IPEndPoint(IPAddress.Parse(localAddress), 0));
        client.Connect("127.0.0.1", port);
        ssl = new SslStream(client.GetStream(), false, (_, _, _, _) => true);
        ssl.AuthenticateAsClient(new SslClientAuthenticationOptions { TargetHost = "localhost", EnabledSslProtocols = SslProtocols.Tls12 });
        new Thread(Listen) { IsBackground = true }.Start();
    }

    public List<XElement> Commands(string name)
    {
        lock (Received) return Received.Where(c => c.Name.LocalName == name).ToList();
    }

    private void Listen()
    {
        try
        {
            byte[] head = new byte[4];
            while (true)
            {
                ssl.ReadExactly(head);
                byte[] body = new byte[BinaryPrimitives.ReadInt32BigEndian(head)];
                ssl.ReadExactly(body);
                Answer(XElement.Parse(Encoding.Latin1.GetString(body)));
            }
        }
        catch (Exception ex) when (ex is IOException or EndOfStreamException or ObjectDisposedException)
        {
            Console.WriteLine("connection closed");
        }
    }

    private void Answer(XElement root)
    {
        // an application download carries its sequence as emvIndex
        XElement command = root.Descendants().FirstOrDefault(e => e.Attribute("SequenceID") != null || e.Attribute("emvIndex") != null) ?? root.Descendants().Last();
        lock (Received) Received.Add(command);
        Console.WriteLine("<- " + command.Name.LocalName + string.Concat(command.Attributes().Select(a => $" {a.Name.LocalName}={a.Value}")));
        string seq = (string)command.Attribute("SequenceID") ?? (string)command.Attribute("emvIndex");
        if (seq == null) return; // the heartbeat needs no answer

        string name = command.Name.LocalName;
        var response = new XElement(name switch
        {
            "EFTGetSupportedTerminalIDCommand" => "GetSupportedTerminalIdsResponse",
            "ChipCardOpenCommand" => "OpenChipCardReaderResponse",
            "DownloadPublicKeyCommand" => "DownloadApplicationPublicKeysResponse",
            "ProcessAPDUCommand" => "ChipCardProcessAPDUResponse",
            _ => name.Replace("Command", "Response")
        }, new XAttribute("SequenceNumber", seq), new XAttribute("Success", "true"));
        switch (name)
        {
            case "EFTGetSupportedTerminalIDCommand": response.Add(new XElement("SupportedTerminal", new XAttribute("TerminalId", TerminalId))); break;
            case "GetDeviceManufacturerCommand": response.Add(new XAttribute("DeviceManufacturer", Manufacturer), new XAttribute("Type", Manufacturer)); break;
            case "GetOperationalStateCommand": response.Add(new XAttribute("OperationalState", "Ready")); break;
            case "GetTerminalStateCommand": response.Add(new XAttribute("TerminalState", "Idle")); break;
            case "GetStatusCommand": response.Add(new XAttribute("State", "Ready")); break;
            case "GetOpenedCommand": response.Add(new XAttribute("Open", "true")); break;
            case "GetKeypadTypeCommand": response.Add(new XAttribute("KeypadType", "Numeric")); break;
            case "GetCurrentLanguageCommand": response.Add(new XAttribute("Language", "en")); break;
            case "GetSupportedLanguagesCommand": response.Add(new XElement("SupportedLanguage", new XAttribute("Language", "en"))); break;
            case "GetEMVModuleStatusCommand": response.Add(new XAttribute("EMVModuleState", "Idle")); break;
            case "GetSupportedKeyHierarchiesCommand":
                response.Add(new XElement("KeyHierarchy", new XAttribute("Id", 1), new XAttribute("Name", "DUKPT"), new XAttribute("HierarchyType", "DUKPT"), new XAttribute("Active", "true")));
                break;
            case "ProcessAPDUCommand": response.Add(new XAttribute("RAPDU", "9000")); break;
            case "DeleteAllPromptsCommand": lock (prompts) prompts.Clear(); break;
            case "SetPromptDetailsCommand":
                XElement prompt = command.Elements().First(e => e.Name.LocalName == "Prompt");
                lock (prompts) prompts[(string)prompt.Attribute("ID")] = prompt;
                break;
            case "GetPromptListCommand":
                lock (prompts)
                    response.Add(prompts.Values.Select(p => new XElement("PromptSummary", new XAttribute("PromptId", (string)p.Attribute("ID")),
                        new XAttribute("PromptText", (string)p.Attribute("Template") ?? ""), new XAttribute("Description", (string)p.Attribute("description") ?? ""))));
                break;
        }

        XElement item = root.Elements().First();
        string wrapper = command.Parent == item ? null : command.Parent.Name.LocalName switch
        {
            "EFTDisplayCommand" => "DisplayResponse",
            "EFTPrinterCommand" => "PrinterResponse",
            "EFTKeypadCommand" => "KeypadResponse",
            "ExtendedMagStripeReaderCommand" => "MagStripeReaderResponse",
            "EFTChipCardReaderCommand" => "ChipCardReaderResponse",
            "EFTKeyManagementCommand" => "SecurityModuleResponse",
            "EFTBeepCommand" => "BeepResponse",
            _ => "EMVModuleResponse"
        };
        var terminalResponse = new XElement("TerminalResponse", wrapper == null ? response : new XElement(wrapper, response));
        if (item.Attribute("TerminalID") != null) terminalResponse.Add(new XAttribute("TerminalId", (string)item.Attribute("TerminalID")));
        Send(terminalResponse);
    }

    private void Send(XElement message)
    {
        byte[] payload = Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(new XElement("TerminalMessage", message).ToString(SaveOptions.DisableFormatting))).ToArray();
        byte[] frame = new byte[4 + payload.Length];
        BinaryPrimitives.WriteInt32BigEndian(frame, payload.Length);
        payload.CopyTo(frame, 4);
        lock (writeLock)
        {
            if (!SplitFrames) ssl.Write(frame);
            else
            {
                ssl.Write(frame, 0, 4);
                ssl.Flush();
                Thread.Sleep(50);
                ssl.Write(frame, 4, payload.Length);
            }
        }
    }

    private void Event(params XElement[] events) => Send(new XElement("TerminalEvent", new XAttribute("TerminalId", TerminalId), events));

    private static XElement[] Tags(string tlvs) =>
        tlvs.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(t => new XElement("EmvDataElement", t)).ToArray();

    public void Swipe(params string[] tracks) => Event(new XElement("MagStripeReaderEvent", new XElement("MagStripeData",
        tracks.Select((t, i) => new XElement("Track", new XAttribute("TrackNumber", i + 1), new XAttribute("TrackData", t))))));

    public void Keys(string keys, bool cancelled = false) => Event(new XElement("KeypadEvent",
        new XElement("EntryComplete", new XAttribute("KeyData", keys), new XAttribute("Cancelled", cancelled ? "true" : "false"))));

    public void Pin(string pinBlock, string ksn, bool cancelled = false) => Event(new XElement("KeypadEvent",
        new XElement("PINEntryComplete", new XAttribute("PINBlock", pinBlock), new XAttribute("KSN", ksn), new XAttribute("Cancelled", cancelled ? "true" : "false"))));

    public void InsertChip(string atr) => Event(new XElement("ChipCardReaderEvent",
        new XElement("CardPositionChanged", new XAttribute("CardPosition", "Inserted")), new XElement("ChipCardData", new XAttribute("AtrData", atr))));

    /// <summary>EMV tags are TLV hex strings, separated by blanks.</summary>
    public void ApplicationSelected(string tags) => Event(new XElement("EMVModuleEvent", new XElement("ApplicationSelected", Tags(tags))));

    public void OnlineApprovalRequest(string tags) => Event(new XElement("EMVModuleEvent", new XElement("OnlineApprovalRequest", Tags(tags))));

    public void TransactionResult(string status, string reason, string tags) => Event(new XElement("EMVModuleEvent", new XElement("TransactionResult",
        new XAttribute("TransactionCompletionStatus", status), new XAttribute("FailureReasonCode", reason), Tags(tags))));

    public void Scan(string barcode, string symbology) => Event(new XElement("BarcodeReaderEvent",
        new XElement("BarcodeData", new XAttribute("Barcode", barcode), new XAttribute("Symbology", symbology))));

    public void Heartbeat() => Send(new XElement("TerminalEvent", new XElement("Heartbeat")));

    public void Dispose()
    {
        ssl.Dispose();
        client.Dispose();
    }
}
