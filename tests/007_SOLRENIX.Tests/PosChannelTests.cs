/*
 * Runs the controller's POS channel end to end. Each test starts a Controller with a POS element,
 * connects a Client over TCP or a linked pseudo-terminal pair, and asserts the exact framed reply
 * to each request, while the Board moves pumps and Until polls for the state the request should
 * cause. PamFrame and PccFrame build both the requests and the expected replies, so a framing
 * mismatch shows as unequal strings. Each Board is stopped only after the controller's using block
 * has ended, and Client keeps one pending read between requests, so bytes that arrive late count
 * toward the next reply.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Sockets;
using System.Text;
using PumpBoard;
using SOLRENIX.Models;

namespace SOLRENIX.Tests;

/// <summary>
/// The POS jobs, each through SOLRENIX's own Main with a &lt;POS&gt; element and the pump board
/// stand-in: PAM and HyperPIB framed as 010's "PAM/PIB Send" frames them, PCC as 003 frames it.
/// </summary>
public class PosChannelTests
{
    /// <summary>
    /// These are single chars so that frames can be built and compared as strings; Client maps
    /// every char to one byte through Latin-1.
    /// </summary>
    private const string STX = "\u0002", ETX = "\u0003", ACK = "\u0006", NAK = "\u0015";

    /// <summary>
    /// Only the link and the protocol vary between tests; the three decimal-place fields are the
    /// same in every POS element built here.
    /// </summary>
    private static string Pos(string commType, string port, string protocol) =>
        $"<POS><CommType>{commType}</CommType><Port>{port}</Port><Protocol>{protocol}</Protocol>" +
        "<VolumeDP>3</VolumeDP><DollarDP>2</DollarDP><PPUDP>3</PPUDP></POS>";

    /// <summary>010: STX text ETX, then the XOR of text and ETX.</summary>
    private static string PamFrame(string text) =>
        STX + text + ETX + (char)AlteRel.Utils.calculateLRC(Encoding.ASCII.GetBytes(text + ETX));

    /// <summary>003 PccFramedService: the byte sum of STX..ETX negated, low seven bits.</summary>
    private static string PccFrame(string text)
    {
        string frame = STX + text + ETX;
        // The sum wraps within a byte, so only its low eight bits are negated.
        byte check = 0;
        foreach (byte b in Encoding.ASCII.GetBytes(frame)) check += b;
        // Worked example for "K": 2 + 75 + 3 = 80, 0 − 80 is 176 (0xB0) as a byte, and 0xB0 & 0x7F
        // is 0x30, so the frame ends in '0'.
        return frame + (char)((byte)(0 - check) & 0x7F);
    }

    /// <summary>A POS client on the controller's POS port; each request waits for its whole reply.</summary>
    private sealed class Client : IDisposable
    {
        /// <summary>
        /// When the serial constructor is used this stays unconnected, and Dispose still disposes
        /// it.
        /// </summary>
        private readonly TcpClient tcp = new();
        private readonly Stream stream;

        public Client(int port)
        {
            // The connect is retried until it succeeds, so the test does not race the controller
            // while it opens its listener.
            Controller.Until(() => { try { tcp.Connect("127.0.0.1", port); return true; } catch (SocketException) { return false; } });
            stream = tcp.GetStream();
        }

        public Client(Stream serial) => stream = serial;

        public string Send(string frame) => Send(Encoding.Latin1.GetBytes(frame));

        /// <summary>
        /// Each write is followed by 100 ms, so the controller sees split writes as separate reads;
        /// the replies to all of them are then collected as one string.
        /// </summary>
        public string Send(params byte[][] writes)
        {
            foreach (byte[] w in writes) { stream.Write(w); Thread.Sleep(100); }
            return Receive();
        }

        private readonly byte[] buffer = new byte[8192];
        /// <summary>
        /// A read that has not finished when Receive stops waiting stays here and is reused by the
        /// next Receive, so no bytes are lost, but bytes that arrive late become part of the next
        /// reply.
        /// </summary>
        private Task<int> read;

        /// <summary>The reply: what arrives until 300 ms pass with nothing more (3 s for the first byte).</summary>
        public string Receive()
        {
            var reply = new StringBuilder();
            // The first chunk may take up to 3 s; after that, 300 ms with nothing more ends the
            // reply, and a request that gets no answer returns an empty string.
            for (int wait = 3000; ; wait = 300)
            {
                // A new read is started only when none is still pending from an earlier timeout.
                read ??= stream.ReadAsync(buffer).AsTask();
                if (!read.Wait(wait)) return reply.ToString();
                reply.Append(Encoding.Latin1.GetString(buffer, 0, read.Result));
                // The task is cleared only once its bytes have been appended, which is what keeps
                // a timed-out read for the next round.
                read = null;
            }
        }

        public void Dispose() { stream.Dispose(); tcp.Dispose(); }
    }

    [Fact]
    public void Pam5000DrivesThePumpsThrough010Envelopes()
    {
        // Pump 1 hose 1 starts with totals of 1234.56 and 987.654; the C reply after the sale must
        // show both grown by exactly that sale.
        var board = new Board(0, new[] { 1, 2 });
        board.Pumps[1].AmountTotals[1] = 1234.56m;
        board.Pumps[1].VolumeTotals[1] = 987.654m;
        int posPort = Controller.FreePort();
        // The nested usings dispose the client and then the controller; the board is stopped only
        // after both are gone.
        using (new Controller(Controller.Channel(1, "Mechanical", board.Port, 1), Pos("Ethernet", posPort.ToString(), "PAM5000")))
        using (var pos = new Client(posPort))
        {
            var gdm = Program.GDM;
            Assert.Equal(ACK, pos.Send(PamFrame("L02")));
            // After L02 the test waits for dispenser 2 as well as dispenser 1; the
            // null-conditional covers the time before dispenser 2 exists.
            Controller.Until(() => gdm.getDispenser(2)?.LoggedOn == true && gdm.getDispenser(1).LoggedOn);
            // grade 1 on hose 1 of pump 1, then its credit price
            Assert.Equal(ACK, pos.Send(PamFrame("X0111")));
            Assert.Equal(ACK, pos.Send(PamFrame("X0010001259")));
            // The ACK only means the request was accepted, so the new price is polled on the board
            // before the status request below.
            Controller.Until(() => board.Pumps[1].Prices[1] == 1.259m);
            Assert.Equal(PamFrame("B011"), pos.Send(PamFrame("B01")));

            PresetSaleStoppedAndResumed(pos, board, "P011000002000");
            Assert.Equal(PamFrame("A0110" + "00004000" + "00005040" + "0" + "1259" + "0"), pos.Send(PamFrame("A01")));
            // the sale's totals are read again from the board
            Controller.Until(() => gdm.getDispenser(1).getHose(1).volumeTotal == 991.654m);
            Assert.Equal(PamFrame("C0110" + "0000991654" + "0000123960" + "0" + "0000"), pos.Send(PamFrame("C0110")));
            Assert.Equal(ACK, pos.Send(PamFrame("R01")));
            // Releasing the sale must clear SaleReady before the next lift, so that the
            // authorisation below starts with no sale pending.
            Controller.Until(() => !gdm.getDispenser(1).SaleReady);

            // authorise by grade, then the stop of an authorised pump deauthorises it
            board.Lift(1, 1);
            Controller.Until(() => gdm.getDispenser(1).OffHook);
            Assert.Equal(PamFrame("@03001001101"), pos.Send(PamFrame("@03001")));
            // price-change delay: option 1 sets it (here on), option 2 reports it
            Assert.Equal(PamFrame("@120011"), pos.Send(PamFrame("@1200111")));
            Assert.Equal(PamFrame("@1200121"), pos.Send(PamFrame("@120012")));
            Assert.Equal(ACK, pos.Send(PamFrame("S0101")));
            // Both conditions are retried together, so the B01 status request is sent again until
            // its reply shows the authorised pump.
            Controller.Until(() => board.StateOf(1) == 'A' && pos.Send(PamFrame("B01")) == PamFrame("B019"));
            Assert.Equal(ACK, pos.Send(PamFrame("E01")));
            // Both sides are waited on: after E01 on an authorised pump, the board must reach 'S'
            // and the controller must drop its authorisation flag.
            Controller.Until(() => board.StateOf(1) == 'S' && !gdm.getDispenser(1).Authorization_Enabled);
        }
        board.Stop();
    }

    /// <summary>
    /// The sale PAM and HyperPIB carry alike: lift hose 1 of pump 1, the $20 preset, 4 litres,
    /// stop (E) and resume (G), hang up; status B follows it.
    /// </summary>
    private static void PresetSaleStoppedAndResumed(Client pos, Board board, string preset)
    {
        board.Lift(1, 1);
        // The status is polled because the lift reaches the controller asynchronously; B015 is
        // expected only once the lifted hose is seen.
        Controller.Until(() => pos.Send(PamFrame("B01")) == PamFrame("B015"));
        Assert.Equal(ACK, pos.Send(PamFrame(preset)));
        // The $20 preset has to reach the board as its limit before any fuel flows; both
        // protocols' presets are checked against the same 20m.
        Controller.Until(() => board.StateOf(1) == 'A' && board.Pumps[1].Limit == 20m);
        board.Flow(1, 4m);
        // The 4 litres must show in the controller's sale volume before E01, so that the stop acts
        // on a sale in progress.
        Controller.Until(() => Program.GDM.GetSaleVolume(1) == 4m);
        Assert.Equal(ACK, pos.Send(PamFrame("E01")));
        Controller.Until(() => board.StateOf(1) == 'S');
        Assert.Equal(ACK, pos.Send(PamFrame("G01")));
        Controller.Until(() => board.StateOf(1) == 'F');
        board.HangUp(1);
        // After the hang-up the status is polled until it reads B013, which both tests rely on
        // before asking for the sale.
        Controller.Until(() => pos.Send(PamFrame("B01")) == PamFrame("B013"));
    }

    [Fact]
    public void WayneHyperPibPricesStatusSaleTotalsAndControl()
    {
        // The channel is given 1 and 3 to match the board's two pumps.
        var board = new Board(0, new[] { 1, 3 });
        board.Pumps[1].AmountTotals[1] = 1234.56m;
        board.Pumps[1].VolumeTotals[1] = 987.654m;
        int posPort = Controller.FreePort();
        using (new Controller(Controller.Channel(1, "Mechanical", board.Port, 1, 3), Pos("Ethernet", posPort.ToString(), "WayneHyperPIB")))
        using (var pos = new Client(posPort))
        {
            var gdm = Program.GDM;
            Controller.Until(() => gdm.getDispenser(1).LoggedOn);
            Assert.Equal(PamFrame("g1"), pos.Send(PamFrame("g011000000")));
            Assert.Equal(PamFrame("g1"), pos.Send(PamFrame("g032000000")));
            // the check byte of this read is NUL
            Assert.Equal(PamFrame("g032000000"), pos.Send(PamFrame("g03g")));
            Assert.Equal(PamFrame("a1"), pos.Send(PamFrame("a1001259")));
            // Each value set is read back: g03g returns the g03 value written above, and a100a
            // returns the 1.259 price written by a1001259.
            Assert.Equal(PamFrame("a1259"), pos.Send(PamFrame("a100a")));
            Controller.Until(() => board.Pumps[1].Prices[1] == 1.259m);
            Assert.Equal(PamFrame("B011"), pos.Send(PamFrame("B01")));

            // This is the same sale as in the PAM test, but this protocol's preset request carries
            // one extra trailing character.
            PresetSaleStoppedAndResumed(pos, board, "P0100000020001");
            Assert.Equal(PamFrame("A0110" + "00004000" + "00005040" + "01259" + "0"), pos.Send(PamFrame("A010")));
            // The same wait as in the PAM test: the sale's 4 litres and 5.04 must be in the reread
            // totals before C0110 is sent.
            Controller.Until(() => gdm.getDispenser(1).getHose(1).volumeTotal == 991.654m);
            Assert.Equal(PamFrame("C01100" + "00991654" + "0" + "0000123960" + "00000"), pos.Send(PamFrame("C0110")));
            Assert.Equal(ACK, pos.Send(PamFrame("R01")));
            Controller.Until(() => !gdm.getDispenser(1).SaleReady);
        }
        board.Stop();
    }

    [Fact]
    public void PccAnswersEvery003Request()
    {
        var board = new Board(0, new[] { 1 });
        board.Pumps[1].AmountTotals[1] = 1234.56m;
        board.Pumps[1].VolumeTotals[1] = 987.654m;
        int posPort = Controller.FreePort();
        using (var controller = new Controller(Controller.Channel(1, "Mechanical", board.Port, 1), Pos("Ethernet", posPort.ToString(), "PCC")))
        using (var pos = new Client(posPort))
        {
            var gdm = Program.GDM;
            // The reply embeds General.version, so the expected frame is built from it rather than
            // written out.
            Assert.Equal(PccFrame($"PCC {General.version} "), pos.Send(PccFrame("K")));
            Controller.Until(() => gdm.getDispenser(1).LoggedOn);
            Assert.Equal(PccFrame("1" + new string('6', 63)), pos.Send(PccFrame("F1")));
            Assert.Equal(PccFrame("011"), pos.Send(PccFrame("FE")));
            Assert.Equal(PccFrame("00011"), pos.Send(PccFrame("!FE")));
            // no licence is kept: FILE_NOT_EXIST
            Assert.Equal(NAK + PccFrame("0091"), pos.Send(PccFrame("*T")));

            // one hose, the others, a custom price (credit, then cash)
            Assert.Equal(ACK, pos.Send(PccFrame("J011W001112001111")));
            Assert.Equal(ACK, pos.Send(PccFrame("J012W002222002221")));
            Assert.Equal(ACK, pos.Send(PccFrame("J011W001259001199")));
            // The second J011 request replaces the first, so Prices[1] is waited on at 1.259, not
            // at 1.112.
            Controller.Until(() => board.Pumps[1].Prices[1] == 1.259m && board.Pumps[1].Prices[2] == 2.222m);

            board.Lift(1, 1);
            Controller.Until(() => gdm.getDispenser(1).OffHook);
            Assert.Equal(ACK, pos.Send(PccFrame("A0110002000000000")));
            Controller.Until(() => board.StateOf(1) == 'A');
            board.Flow(1, 4m);
            Controller.Until(() => gdm.GetSaleVolume(1) == 4m);
            // C01 stops the flowing pump and D01 resumes it; each is confirmed through the board's
            // state before the next request.
            Assert.Equal(ACK, pos.Send(PccFrame("C01")));
            Controller.Until(() => board.StateOf(1) == 'S');
            Assert.Equal(ACK, pos.Send(PccFrame("D01")));
            Controller.Until(() => board.StateOf(1) == 'F');
            board.HangUp(1);
            // B01R is sent only once SaleReady is set after the hang-up, so its reply describes
            // the finished sale: 00004000 litres, 00000504 in money and the price 001259.
            Controller.Until(() => gdm.getDispenser(1).SaleReady);
            Assert.Equal(PccFrame("B01R" + "310" + "00004000" + "00000504" + "001259"), pos.Send(PccFrame("B01R")));
            Assert.Equal(PccFrame("!B0001ES3H1M0V00004000P001259L00002000$00000504"), pos.Send(PccFrame("!B0001ESHMVPL$")));
            // B01C clears the finished sale; clearing SaleReady is the sign that it took effect.
            Assert.Equal(ACK, pos.Send(PccFrame("B01C")));
            Controller.Until(() => !gdm.getDispenser(1).SaleReady);
            Controller.Until(() => gdm.getDispenser(1).getHose(1).volumeTotal == 991.654m);
            Assert.Equal(PccFrame("I011" + "000000991654" + "000000000000" + "000000123960"), pos.Send(PccFrame("I011")));

            // multi-hose authorisation (hose 1 only), then deauthorise
            board.Lift(1, 1);
            Controller.Until(() => gdm.getDispenser(1).OffHook);
            Assert.Equal(ACK, pos.Send(PccFrame("!A0001?1" + "0000001000" + "0000000000" + "01")));
            // The 10m limit on the board confirms that the amount field of the multi-hose request
            // was applied.
            Controller.Until(() => board.StateOf(1) == 'A' && board.Pumps[1].Limit == 10m);
            Assert.Equal(ACK, pos.Send(PccFrame("N01")));
            Controller.Until(() => board.StateOf(1) == 'S');

            // *CR: the loaded config file, as 003 saves it
            string config = pos.Send(PccFrame("*CR"));
            // This drops the leading STX and the trailing ETX and check character.
            string payload = config.Substring(1, config.Length - 3);
            // The payload layout checked below: 'a', then a 12-digit length of the decoded file,
            // then 19 digits of last-write ticks in UTC, then base64 from position 32.
            byte[] xml = Convert.FromBase64String(payload.Substring(32));
            Assert.Equal('a', payload[0]);
            Assert.Equal(xml.Length, long.Parse(payload.Substring(1, 12)));
            Assert.Equal(File.GetLastWriteTimeUtc(controller.ConfigFile).Ticks, long.Parse(payload.Substring(13, 19)));
            Assert.Equal(File.ReadAllBytes(controller.ConfigFile), xml);

            // *VL: the logs folder as a zip over the redirect
            string vtp = pos.Send(PccFrame("*VL"));
            // The VTP reply carries 32 characters between STX and the ETX-plus-check pair.
            // Counting STX as position 0, the id is at 4, the port at 8, the byte size at 13 and
            // the chunk count at 27.
            Assert.Equal(32, vtp.Length - 3);
            Assert.StartsWith(STX + "VTP", vtp);
            byte[] zip = ReceiveTransfer(int.Parse(vtp.Substring(4, 4)), int.Parse(vtp.Substring(8, 5)), int.Parse(vtp.Substring(27, 6)));
            Assert.Equal(long.Parse(vtp.Substring(13, 10)), zip.Length);
            using var archive = new ZipArchive(new MemoryStream(zip));
            // Only an entry name prefix is checked, so the archive may also hold other log files.
            Assert.Contains(archive.Entries, e => e.Name.StartsWith("SOLRENIX"));
        }
        board.Stop();
    }

    /// <summary>003 ReadFilesWindow: VBR + id, then VBC chunks in order and VBE.</summary>
    private static byte[] ReceiveTransfer(int id, int port, int chunkCount)
    {
        // Opens a second connection, on the port named in the VTP reply, and asks for the transfer
        // by its four-digit id.
        using var tcp = new TcpClient("127.0.0.1", port);
        var stream = tcp.GetStream();
        stream.Write(Encoding.ASCII.GetBytes($"VBR{id:0000}"));
        var data = new MemoryStream();
        byte[] type = new byte[3];
        // index counts from 0, and each VBC chunk must carry the next index, so a missing or
        // reordered chunk fails the test.
        for (int index = 0; ; index++)
        {
            stream.ReadExactly(type);
            if (Encoding.ASCII.GetString(type) == "VBE") break;
            Assert.Equal("VBC", Encoding.ASCII.GetString(type));
            // The header is a two-byte id, a four-byte chunk index and a two-byte chunk length,
            // all big-endian, so one chunk holds at most 65535 bytes.
            byte[] header = new byte[8];
            stream.ReadExactly(header);
            Assert.Equal(id, (header[0] << 8) | header[1]);
            Assert.Equal(index, (header[2] << 24) | (header[3] << 16) | (header[4] << 8) | header[5]);
            byte[] chunk = new byte[(header[6] << 8) | header[7]];
            stream.ReadExactly(chunk);
            data.Write(chunk);
        }
        // VBE is followed by six bytes: the id, then the chunk count as four bytes whose upper two
        // are zero. For id 7 and 3 chunks these are 00 07 00 00 00 03.
        byte[] end = new byte[6];
        stream.ReadExactly(end);
        Assert.Equal(new byte[] { (byte)(id >> 8), (byte)id, 0, 0, (byte)(chunkCount >> 8), (byte)chunkCount }, end);
        return data.ToArray();
    }

    [Fact]
    public void SerialPosLinkCarriesTheSameFrames()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        // socat links two pseudo-terminals under the temporary folder; the controller opens pos
        // and the test's serial port opens till.
        var socat = Process.Start("socat", $"pty,raw,echo=0,link={dir}/pos pty,raw,echo=0,link={dir}/till");
        var board = new Board(0, new[] { 1 });
        try
        {
            // The links appear only once socat is running, so both are polled for before either is
            // opened.
            Controller.Until(() => File.Exists($"{dir}/pos") && File.Exists($"{dir}/till"));
            using var till = new System.IO.Ports.SerialPort($"{dir}/till", 9600);
            till.Open();
            using (new Controller(Controller.Channel(1, "Mechanical", board.Port, 1), Pos("Serial", $"{dir}/pos", "PCC")))
            {
                // The same Client runs over the serial stream; no TCP connection is made.
                var pos = new Client(till.BaseStream);
                // K is retried until the version reply arrives, which covers the time before the
                // controller has opened its end of the link.
                Controller.Until(() => pos.Send(PccFrame("K")) == PccFrame($"PCC {General.version} "));
                Controller.Until(() => Program.GDM.getDispenser(1).LoggedOn);
                Assert.Equal(ACK, pos.Send(PccFrame("J011W001259001199")));
                Controller.Until(() => board.Pumps[1].Prices[1] == 1.259m);
            }
        }
        finally
        {
            // This cleanup runs even when a wait fails: the board is stopped, socat is killed, and
            // the folder is removed together with its links.
            board.Stop();
            socat.Kill();
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void Framing_RequestsSplitOrJoinedOnTheWireAreAnsweredOneByOne()
    {
        int posPort = Controller.FreePort();
        // Only a POS element is configured, so framing is tested without any pump channel.
        using (new Controller(Pos("Ethernet", posPort.ToString(), "PCC")))
        using (var pos = new Client(posPort))
        {
            string version = PccFrame($"PCC {General.version} ");
            // k is four bytes: STX, 'K', ETX and the check. Splitting at 2 leaves ETX and the
            // check for the second write; splitting at 3 leaves only the check.
            byte[] k = Encoding.ASCII.GetBytes(PccFrame("K"));
            // a frame cut before its check character waits for it
            Assert.Equal(version, pos.Send(k[..2], k[2..]));
            Assert.Equal(version, pos.Send(k[..3], k[3..]));
            // two frames in one write get two replies, in order
            Assert.Equal(version + NAK + PccFrame("0001"), pos.Send(PccFrame("K") + PccFrame("Z")));
            // text before a frame is a request of its own
            Assert.Equal(NAK + PccFrame("00F5") + version, pos.Send("xx" + PccFrame("K")));
        }
    }

    [Fact]
    public void PccErrors_AreAnsweredWithTheirPccErrorCodes()
    {
        var board = new Board(0, new[] { 1 });
        int posPort = Controller.FreePort();
        using (new Controller(Controller.Channel(1, "Mechanical", board.Port, 1, 2), Pos("Ethernet", posPort.ToString(), "PCC")))
        using (var pos = new Client(posPort))
        {
            // Flipping the low bit of the check character ('0' becomes '1' for K) leaves the frame
            // intact except for its check.
            string k = PccFrame("K");
            // SYSTEM_SERIAL_CHECK_DIGIT_ERROR (501 = 0x1F5)
            Assert.Equal(NAK + PccFrame("00F5"), pos.Send(k[..^1] + (char)(k[^1] ^ 1)));
            // SYSTEM_INVALID_FUNC, SYSTEM_INVALID_DATA
            Assert.Equal(NAK + PccFrame("0001"), pos.Send(PccFrame("Y01")));
            // Both are well-formed frames with bad content: the authorise request differs from the
            // accepted one only in its fourth character (7 for 1), and the price field holds a
            // minus sign.
            Assert.Equal(NAK + PccFrame("0002"), pos.Send(PccFrame("A0117002000000000")));
            Assert.Equal(NAK + PccFrame("0002"), pos.Send(PccFrame("J011W00-259001199")));
            // SYSTEM_PUMP_NOT_FOUND (607 = 0x25F), SYSTEM_INVALID_HOSE (608 = 0x260)
            Assert.Equal(NAK + PccFrame("095F"), pos.Send(PccFrame("C09")));
            // Pump 1 exists, so only the hose number 9 is refused here.
            Assert.Equal(NAK + PccFrame("0160"), pos.Send(PccFrame("I019")));
            // SYSTEM_PUMP_CMD_REJECTED (611 = 0x263): position 2 is configured but not on the board
            Assert.Equal(NAK + PccFrame("0263"), pos.Send(PccFrame("A0210002000000000")));
            // FILE_NOT_EXIST for files this controller does not keep
            Assert.Equal(NAK + PccFrame("0091"), pos.Send(PccFrame("*VC")));
        }
        board.Stop();
    }
}
