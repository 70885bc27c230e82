/*
 * Brings up one controller with a TLS reader channel and a text POS port, connects a Terminal test
 * client to the reader port and the Fd application to the POS port, and drives card, key, PIN,
 * chip, barcode, prompt, print and beep traffic both ways. ReaderSite is an xunit class fixture,
 * so every ReaderTests test shares one controller, terminal and set of queues; tests read queue
 * counts before acting and compare against them, and they put back any terminal setting they
 * change. Requests from the POS side are checked through the commands the terminal records, and
 * terminal events through QUECOUNTQUERY counts or the Program.GRM queues.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;
using FuelDirectOleBridge;
using PaymentTerminal;
using SOLRENIX.Enums;
using SOLRENIX.Models;

namespace SOLRENIX.Tests;

/// <summary>
/// A site with one payment terminal: SOLRENIX's own Main in this process on a config with a Conexxus
/// READERCHANNEL (a server certificate made here, its password a setting) and an FD text POS port,
/// the shipped prompts, an EMV file with one key and one application, and the payment terminal
/// stand-in connected to the reader port through the start-up sequence. The POS side is 008's
/// FuelDirectApplication on the FD text port.
/// </summary>
public sealed class ReaderSite : IDisposable
{
    /// <summary>
    /// Field initialisers run before the constructor, so both ports are chosen before the config
    /// and the bridge settings use them.
    /// </summary>
    public readonly int PosPort = Controller.FreePort();
    public readonly int ReaderPort = Controller.FreePort();
    public readonly Terminal Terminal;
    public readonly FuelDirectApplication Fd;
    private readonly Controller controller;
    /// <summary>
    /// A temporary folder for the certificate and the JSON files, deleted in Dispose.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("readers").FullName;
    /// <summary>
    /// The program's JSON folder before the site redirects it; Dispose puts it back so later tests
    /// see the original.
    /// </summary>
    private readonly string jsonFolder = Program.JSON_DIRECTORY_NAME;

    public ReaderSite()
    {
        // A fresh 2048-bit self-signed certificate for localhost, valid from a day ago to a day
        // ahead, is exported with the same password that the READERCHANNEL element gives.
        using (var rsa = RSA.Create(2048))
        using (var certificate = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)))
            File.WriteAllBytes(Path.Combine(folder, "server.pfx"), certificate.Export(X509ContentType.Pfx, "test-password"));
        // The program's JSON folder is swapped for an empty one that holds only the shipped
        // prompts and the EMV file written below.
        Program.JSON_DIRECTORY_NAME = Directory.CreateDirectory(Path.Combine(folder, "json")).FullName;
        File.Copy(Path.Combine(AppContext.BaseDirectory, "json", "prompts.json"), Path.Combine(Program.JSON_DIRECTORY_NAME, "prompts.json"));
        // The file holds one public key and one application for the same RID; the start-up test
        // expects exactly one of each to be downloaded.
        File.WriteAllText(Path.Combine(Program.JSON_DIRECTORY_NAME, "emvpublickeys.json"), """
            {"PublicKeys":[{"Rid":"A000000003","KeyDefinitions":[{"SignAlgorithm":"RSA","Exponent":"03","Modulus":"C696034213D7D8546984579D1D0F0EA519CFF8DEFFC429354CF3A871A6F7183F","Number":"92","HashAlgorithm":"SHA-1","HashValue":"429C954A3859CEF91295F663C963E582ED6EB253"}]}],
             "APPLICATION_DATA":[{"Name":"VISA CREDIT","Rid":"A000000003","Pix":"1010","Version":"008C","TACDefault":"DC4000A800","TACDenial":"0010000000","TACOnline":"DC4004F800","SelectionIndicator":"1","DDOL":"9F3704","TDOL":"","FloorLimit":"0","ThresholdValue":"0","TargetPercentage":"0","MaxPercentage":"0","PinBypass":false,"TermCap":"E0F8C8"}],
             "RemoteAIDData":[{"AID":"A0000000031010","SoftkeyLabel":"VISA"}]}
            """);
        // Cleared so that the wait below sees the reader manager of this controller, not one left
        // over from an earlier controller in the process.
        Program.GRM = null;
        controller = new Controller(
            $"<READERCHANNEL><ChannelID>1</ChannelID><Protocol>CONEXXUS</Protocol><CommType>Ethernet</CommType><Port>{ReaderPort}</Port>" +
            $"<Certificate>{Path.Combine(folder, "server.pfx")}</Certificate><CertificatePassword>test-password</CertificatePassword></READERCHANNEL>",
            $"<POS><Protocol>FuelDirectSocketSerial</Protocol><CommType>Ethernet</CommType><Port>{PosPort}</Port></POS>");
        Controller.Until(() => Program.GRM != null);
        Terminal = new Terminal(ReaderPort);
        // Start-up is a long sequence of commands, so up to 60 s are allowed for the one reader to
        // finish it.
        Controller.Until(() => Program.GRM.channels[0].ReaderDevices.Count == 1 && !Program.GRM.channels[0].ReaderDevices[0].isStartingUp, 60000);
        // The bridge settings are set before the Fd application is constructed and cleared again
        // in Dispose.
        foreach (var (name, value) in new[] { ("HOST", "127.0.0.1"), ("PORT", PosPort.ToString()), ("TIMEOUT_MS", "10000") })
            Environment.SetEnvironmentVariable("SOLRENIX_OLE_BRIDGE_" + name, value);
        Fd = new FuelDirectApplication();
    }

    /// <summary>One count of QUECOUNTQUERY's reply.</summary>
    public int Count(string name) =>
        int.Parse(Fd.QueCountQuery.Split("\r\n").Single(l => l.StartsWith(name + "=")).Substring(name.Length + 1));

    /// <summary>
    /// Waits up to 15 s and returns the most recent match. Because the terminal is shared, it
    /// returns at once if an earlier test already left a command that matches.
    /// </summary>
    public XElement WaitForCommand(string name, Func<XElement, bool> match)
    {
        Controller.Until(() => Terminal.Commands(name).Any(match), 15000);
        return Terminal.Commands(name).Last(match);
    }

    /// <summary>
    /// Tear-down runs in reverse of start-up: the POS side first, then the bridge settings, the
    /// terminal, the controller, and last the JSON folder and the temporary files.
    /// </summary>
    public void Dispose()
    {
        Fd.Dispose();
        foreach (string name in new[] { "HOST", "PORT", "TIMEOUT_MS" }) Environment.SetEnvironmentVariable("SOLRENIX_OLE_BRIDGE_" + name, null);
        Terminal.Dispose();
        controller.Dispose();
        Program.JSON_DIRECTORY_NAME = jsonFolder;
        Directory.Delete(folder, true);
    }
}

/// <summary>
/// The four card-reader flows, each through SOLRENIX's own Main with the payment terminal
/// stand-in and the FD reader verbs, then split frames, barcodes, a terminal that closes and the verbs' error paths.
/// </summary>
public class ReaderTests : IClassFixture<ReaderSite>
{
    private readonly ReaderSite site;

    public ReaderTests(ReaderSite site) => this.site = site;

    [Fact]
    public void TerminalConnectsOverTlsAndCompletesStartUpWithPromptsAndEmvData()
    {
        Terminal t = site.Terminal;
        // Each start-up step must have been sent at least once; their order is not checked here.
        foreach (string step in new[] { "EFTGetSupportedTerminalIDCommand", "GetDeviceManufacturerCommand", "DeleteAllPromptsCommand",
            "GetOperationalStateCommand", "GetSupportedKeyHierarchiesCommand", "ChipCardOpenCommand" })
            Assert.NotEmpty(t.Commands(step));
        // The first eight prompt definitions are sorted by ID string, so the order in which they
        // were sent does not matter.
        Assert.Equal(new[] { "1", "100", "101", "102", "103", "104", "105", "106" },
            t.Commands("SetPromptDetailsCommand").Take(8).Select(c => (string)c.Elements().Single(e => e.Name.LocalName == "Prompt").Attribute("ID")).Order());
        Assert.Equal("A000000003", (string)t.Commands("DownloadPublicKeyCommand").Single().Attribute("rid"));
        Assert.Equal("VISA CREDIT", (string)t.Commands("DownloadApplicationCommand").Single().Attribute("Name"));
        Assert.Contains(t.Commands("DisplayPromptCommand"), c => (string)c.Attribute("PromptID") == "1");
        Reader r = Program.GRM.GetReader(1);
        // DataSent on both entries shows that the controller itself recorded the downloads, beyond
        // the terminal having received them.
        Assert.True(r.EMVPublicKeys.Single().DataSent && r.EMVApplications.Single().DataSent);

        string info = site.Fd.ReaderInformation("1");
        Assert.Contains("Exists=1\r\nLoggedOn=1\r\n", info);
        Assert.Contains("Manufacturer=Stand-in Terminal\r\nOperationalState=Ready\r\nTerminalState=Idle\r\n", info);

        // Heartbeats are counted before and after, because the shared terminal may already have
        // exchanged some.
        int beats = t.Commands("HeartBeatCommand").Count;
        t.Heartbeat();
        Controller.Until(() => t.Commands("HeartBeatCommand").Count == beats + 1);
    }

    [Fact]
    public void SwipeKeysAndPinReachTheirQueuesAndTheFdVerbsReadAndClearThem()
    {
        // The PIN count is taken relative to its current value, because the shared site keeps PIN
        // entries from earlier tests.
        int pins = site.Count("PinBlockEntryCount");
        TextWriter console = Console.Out;
        var printed = new StringWriter();
        // Console output is captured through a synchronised writer, since the controller may write
        // while the test runs, and it is restored in finally even if the wait fails.
        Console.SetOut(TextWriter.Synchronized(printed));
        try
        {
            site.Terminal.Swipe("%B4111111111111111^TEST/CARD^2512101?", ";4111111111111111=2512101?");
            site.Terminal.Keys("1234");
            site.Terminal.Pin("0123456789ABCDEF", "FFFF9876543210E00001");
            // Waiting on the PIN count alone relies on the swipe and the keys, sent first, having
            // reached their queues by then.
            Controller.Until(() => site.Count("PinBlockEntryCount") == pins + 1);
        }
        finally { Console.SetOut(console); }
        Assert.Equal(1, site.Count("TrackEntryCount"));
        Assert.Equal(1, site.Count("KeyEntryCount"));

        Assert.Equal("Count=1\r\nReaderPosition=1\r\nTrack1=%B4111111111111111^TEST/CARD^2512101?\r\nTrack2=;4111111111111111=2512101?\r\nTrack3=\r\n", site.Fd.CardQue);
        Assert.Equal("Count=1\r\nReaderPosition=1\r\nKeys=1234E\r\n", site.Fd.KeyQue);
        // Clearing the top entry of each queue leaves both counts at zero, which the two reads
        // below confirm.
        Assert.Equal("Result=OK\r\n", site.Fd.ClearTopCardQue);
        Assert.Equal("Result=OK\r\n", site.Fd.ClearTopKeyQue);
        Assert.Equal("Count=0\r\n", site.Fd.CardQue);
        Assert.Equal("Count=0\r\n", site.Fd.KeyQue);
        PINBlockDataQueueEntryMatches(Program.GRM.pinQueue.Last());
        // the console shows what came in as the log does, tracks and PIN block masked
        Assert.Contains("TrackData=\"***\"", printed.ToString());
        Assert.Contains("PINBlock=\"***\"", printed.ToString());
        Assert.DoesNotContain("4111111111111111", printed.ToString());
        // The card number is also checked in hex, so that a hex dump of the track data would fail
        // the test too.
        Assert.DoesNotContain(Convert.ToHexString(Encoding.ASCII.GetBytes("4111111111111111")), printed.ToString());
    }

    private static void PINBlockDataQueueEntryMatches(SOLRENIX.Models.Readers.PINBlockDataQueueEntry pin)
    {
        Assert.Equal((1, "0123456789ABCDEF", "FFFF9876543210E00001", false), (pin.TerminalID, pin.PINBlock, pin.KSN, pin.Cancelled));
    }

    [Fact]
    public void DisplayKeyEntryPrintAndBeepFromThePosReachTheTerminal()
    {
        // FD puts take newline-separated Key=Value text. The text arrives as a new prompt
        // definition, and the display command then names its ID.
        site.Fd.DisplayData = "ReaderPosition=1\nData=Lift nozzle";
        XElement prompt = site.WaitForCommand("SetPromptDetailsCommand", c => c.Elements().Any(p => (string)p.Attribute("Template") == "Lift nozzle"));
        string id = (string)prompt.Elements().Single().Attribute("ID");
        site.WaitForCommand("DisplayPromptCommand", c => (string)c.Attribute("PromptID") == id);

        site.Fd.KeyEntryType = "ReaderPosition=1\nKeyEntryType=7\nMinLength=4\nMaxLength=6";
        // KeyEntryType 7 with lengths 4 to 6 must come out as an unencrypted numeric secure prompt
        // with those limits.
        XElement entry = site.WaitForCommand("DisplaySecurePromptCommand", c => true);
        Assert.Equal(("Unencrypted", "Numeric", "4", "6"), ((string)entry.Attribute("SecurityLevel"), (string)entry.Attribute("EntryType"), (string)entry.Attribute("MinLength"), (string)entry.Attribute("MaxLength")));

        // the FD text port reads UTF-8, as 008 writes it
        site.Fd.PrintOutput = "ReaderPosition=1\nData=Thank you, danke schön";
        Assert.Contains("Thank you, danke schön", site.WaitForCommand("PrinterPrintCommand", c => true).Value);

        site.Fd.BeeperControl = "ReaderPosition=1\nData=300";
        // The beep length given in Data appears unchanged as the command's ontime.
        site.WaitForCommand("BeepCommand", c => (string)c.Attribute("ontime") == "300");

        // function keys enabled before any is set go out with none, and the prompt put off for its new text still follows
        site.Fd.DisplayData = "ReaderPosition=1\nData=Pump two ready";
        site.Fd.KeyEntryType = "ReaderPosition=1\nKeyEntryType=3";
        site.WaitForCommand("EnableFunctionKeysCommand", c => !c.Elements().Any());
        // The prompt ID is read afresh because each new text gets its own definition.
        prompt = site.WaitForCommand("SetPromptDetailsCommand", c => c.Elements().Any(p => (string)p.Attribute("Template") == "Pump two ready"));
        id = (string)prompt.Elements().Single().Attribute("ID");
        site.WaitForCommand("DisplayPromptCommand", c => (string)c.Attribute("PromptID") == id);
    }

    [Fact]
    public void ChipFlowAtrApplicationOnlineRequestAndResultEachReachTheirQueue()
    {
        // All three counts are taken first, since the fixture's queues may already hold entries.
        int selected = site.Count("EMVAppSelectedCount"), online = site.Count("EMVOnlineApprRequestCount"), results = site.Count("EMVTransactionResultCount");
        site.Terminal.InsertChip("3B6800000073C84013009000");
        XElement initiate = site.WaitForCommand("InitiateTransactionCommand", c => true);
        // The tag must match one element's value as a whole string.
        Assert.Contains("9F0206000000015000", initiate.Elements().Select(e => e.Value));

        // Tags are sent with spaces between them and stored without: "4F07A0000000031010
        // 500456495341" becomes "4F07A0000000031010500456495341".
        site.Terminal.ApplicationSelected("4F07A0000000031010 500456495341");
        Controller.Until(() => site.Count("EMVAppSelectedCount") == selected + 1);
        site.Terminal.OnlineApprovalRequest("9F0206000000001500 9F2608AABBCCDDEEFF0011");
        Controller.Until(() => site.Count("EMVOnlineApprRequestCount") == online + 1);
        site.Terminal.TransactionResult("Denied", "Declined", "9F2608AABBCCDDEEFF0011 8A023035");
        Controller.Until(() => site.Count("EMVTransactionResultCount") == results + 1);
        // After the transaction result, the controller closes the chip reader.
        site.WaitForCommand("CloseChipReaderCommand", c => true);

        var result = Program.GRM.emvTransactionResultQueue.Last();
        Assert.Equal((1, "3B6800000073C84013009000", "9F2608AABBCCDDEEFF00118A023035"), (result.TerminalID, result.AtrData, result.EMVTags));
        Assert.Equal((EMVTransactionApprovalEnum.Denied, EMVTransactionFailReasonEnum.Declined), (result.Approval, result.FailReason));
        Assert.Equal("4F07A0000000031010500456495341", Program.GRM.emvAppSelectedQueue.Last().EMVTags);
    }

    [Fact]
    public void FrameWithItsLengthWrittenAloneAndScannedBarcodeReachTheirQueues()
    {
        // This is set on the shared terminal, so it is turned off in finally whatever the outcome.
        site.Terminal.SplitFrames = true;
        try
        {
            // Only track 2 is sent; the card queue shows it once the split frame has been
            // reassembled.
            site.Terminal.Swipe("", ";6011000000000004=2512?");
            Controller.Until(() => site.Fd.CardQue.Contains("Track2=;6011000000000004=2512?"));
            // The card is cleared again, so the card queue stays empty for other tests.
            Assert.Equal("Result=OK\r\n", site.Fd.ClearTopCardQue);
        }
        finally { site.Terminal.SplitFrames = false; }

        int barcodes = site.Count("BarcodeEntryCount");
        site.Terminal.Scan("4006381333931", "EAN_13");
        Controller.Until(() => site.Count("BarcodeEntryCount") == barcodes + 1);
        // Both the data and the symbology must come through unchanged.
        Assert.Equal(("4006381333931", BarcodeType.EAN_13), (Program.GRM.barcodeQueue.Last().BarcodeData, Program.GRM.barcodeQueue.Last().BarcodeType));
    }

    [Fact]
    public void TerminalThatClosesEndsItsConnection()
    {
        // a second terminal, from another address so that the site's terminal keeps its reader
        string log = Path.Combine(AppContext.BaseDirectory, "Logs", "conexxus-127.0.0.2_0.log");
        // The log may hold lines from earlier runs, so reading starts at its current end.
        long start = File.Exists(log) ? new FileInfo(log).Length : 0;
        // The second terminal is disposed as soon as the controller has begun its start-up with
        // it.
        using (var second = new Terminal(site.ReaderPort, 2, localAddress: "127.0.0.2"))
            Controller.Until(() => second.Commands("GetDeviceManufacturerCommand").Any());
        Controller.Until(() =>
        {
            // Opened with ReadWrite sharing because the controller may still have the log open for
            // writing.
            using var stream = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            stream.Seek(start, SeekOrigin.Begin);
            return new StreamReader(stream).ReadToEnd().Contains("Client connection closed.");
        });
    }

    [Fact]
    public void ReaderVerbsRefuseAnUnknownReaderAndMissingData()
    {
        // The error count is taken first; the three refusals below must each add one.
        int errors = site.Count("ErrorEntryCount");
        // The unknown reader is answered in the reply text, while the two puts below surface as
        // COM exceptions that carry the same kind of error text.
        Assert.Equal("Error=SYSTEM_INVALID_DATA\r\nCode=2\r\nMessage=Unknown reader 7\r\n", site.Fd.ReaderInformation("7"));
        // a put without its text, and one without its reader
        Assert.StartsWith("Error=SYSTEM_INVALID_DATA\r\nCode=2\r\n", Assert.Throws<COMException>(() => site.Fd.DisplayData = "ReaderPosition=1").Message);
        Assert.StartsWith("Error=SYSTEM_INVALID_DATA\r\nCode=2\r\n", Assert.Throws<COMException>(() => site.Fd.BeeperControl = "Data=300").Message);
        // each error joins the FD error queue, which QUECOUNTQUERY counts
        Assert.Equal(errors + 3, site.Count("ErrorEntryCount"));
    }
}
