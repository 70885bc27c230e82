/*
 * One test per feature of the POS test tool, each driving the real MainWindow (and its dialogs)
 * through its own click handlers against PosPeer on 127.0.0.1 or a socat pty, or against SOLRENIX
 * started in this process.
 */
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using FD2TestUtility.Services;
using SOLRENIX.Enums;
using SOLRENIX.Tests;
using Xunit;

namespace FD2TestUtility.Tests;

/// <summary>
/// Controls are found by name, and buttons are clicked by raising their Click event, not through
/// the mouse. The peer's request queue records frames in click order, so each test compares one
/// ordered list.
/// </summary>
public class MainWindowTests
{
    /// <summary>
    /// Because of the null-forgiving operator, a misspelled name yields null and fails with a
    /// NullReferenceException where the control is used.
    /// </summary>
    private static T C<T>(Window w, string name) where T : Control => w.FindControl<T>(name)!;

    private static void Click(Window w, string name)
    {
        // The routed Click event reaches the handler without hit testing, so layout does not
        // matter; RunJobs then runs the work the handler posted.
        C<Button>(w, name).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    private static T Dialog<T>(Window owner) where T : Window
    {
        // Jobs are pumped first so a dialog opened by the previous click is already among the
        // owned windows, and Last picks the newest when several of that type are owned.
        Dispatcher.UIThread.RunJobs();
        return owner.OwnedWindows.OfType<T>().Last();
    }

    private static void WaitFor(Func<bool> done)
    {
        // The loop polls at most 250 times with 20 ms sleeps, about 5 s, pumping UI jobs each
        // time, and the final assert fails the test if the condition never held.
        for (int i = 0; i < 250 && !done(); i++) { Dispatcher.UIThread.RunJobs(); Thread.Sleep(20); }
        Assert.True(done());
    }

    private static MainWindow Open(PosPeer peer, bool fd = false) => Open(peer.Port, fd);

    private static MainWindow Open(int port, bool fd = false)
    {
        var w = new MainWindow();
        w.Show();
        // The FD text mode has to be chosen before Connect; the connect itself sends a K, which
        // later request lists include or Drain discards.
        if (fd) C<RadioButton>(w, "RbFd").IsChecked = true;
        C<TextBox>(w, "PortTextBox").Text = port.ToString();
        Click(w, "ConnectButton");
        return w;
    }

    private static List<string> Drain(PosPeer peer)
    {
        var list = new List<string>();
        while (peer.Requests.TryDequeue(out var r)) list.Add(r);
        return list;
    }

    /// <summary>Price buttons then the authorize dialog twice (12.34 on credit, then 20.00 on hoses 1 and 3).</summary>
    private static void PricesAndAuthorize(MainWindow w)
    {
        // Index 2 is the third hose entry, which the expected FD blocks show as hose 3.
        C<ComboBox>(w, "PriceHoseCombo").SelectedIndex = 2;
        Click(w, "BtnSendPrice");
        Click(w, "BtnPriceAll");
        Click(w, "BtnDisable");
        Click(w, "BtnCustomPrice");
        var price = Dialog<CustomPriceWindow>(w);
        // The three-decimal prices reach the peer as Tier1=3499 and Tier2=3399 for the selected
        // hose 3.
        C<TextBox>(price, "CreditBox").Text = "3.499";
        C<TextBox>(price, "CashBox").Text = "3.399";
        Click(price, "BtnOk");

        Click(w, "BtnAuthorize");
        var auth = Dialog<AuthorizeWindow>(w);
        // 12.34 is sent as 1234 cents, as the FD test's AmountCents=1234 shows.
        C<TextBox>(auth, "AmountBox").Text = "12.34";
        Click(auth, "OkButton");

        Click(w, "BtnAuthorize");
        auth = Dialog<AuthorizeWindow>(w);
        C<TextBox>(auth, "AmountBox").Text = "20";
        // The second authorisation limits the sale to hoses 1 and 3 and sends 2000 cents.
        C<RadioButton>(auth, "HoseMultiRadio").IsChecked = true;
        C<CheckBox>(auth, "Hose1Check").IsChecked = true;
        C<CheckBox>(auth, "Hose3Check").IsChecked = true;
        Click(auth, "OkButton");
    }

    private static void PumpAndStatusButtons(MainWindow w)
    {
        // The order of these clicks sets the order of the expected frames.
        foreach (var b in new[] { "BtnStop", "BtnResume", "BtnDeauthorize", "BtnPayout", "BtnGetTotals", "BtnGetTransData", "BtnF1", "BtnFE" })
            Click(w, b);
        // With extended status ticked, the next FE press is sent as !FE in both modes.
        C<CheckBox>(w, "ChkExtendedStatus").IsChecked = true;
        foreach (var b in new[] { "BtnFE", "BtnLic", "BtnSysVer" })
            Click(w, b);
    }

    [AvaloniaTheory]
    [InlineData(false)]
    [InlineData(true)]
    public void ConnectAndDisconnect_OverTcpOrSerialPty(bool serial)
    {
        using var peer = serial ? PosPeer.StartSerial() : PosPeer.StartTcp();
        var w = new MainWindow();
        w.Show();
        if (serial)
        {
            C<RadioButton>(w, "RbSerial").IsChecked = true;
            // The serial choice sticks (the unchecked TCP radio no longer resets it).
            Assert.True(C<StackPanel>(w, "SerialPanel").IsVisible);
            // Choosing serial fills the address box with COM1, which the test then replaces with
            // the pty path socat gave the tool side.
            Assert.Equal("COM1", C<TextBox>(w, "IpTextBox").Text);
            C<TextBox>(w, "IpTextBox").Text = peer.ToolPty;
        }
        else
            C<TextBox>(w, "PortTextBox").Text = peer.Port.ToString();

        Click(w, "ConnectButton");
        Assert.True(C<TextBlock>(w, "ConnectedLabel").IsVisible);
        // Connecting sends a single K and nothing else.
        Assert.Equal(["K"], Drain(peer));
        Assert.Contains("PCC 8.00", C<TextBox>(w, "LastResponseTextBox").Text);

        Click(w, "DisconnectButton");
        Assert.False(C<TextBlock>(w, "ConnectedLabel").IsVisible);
        w.Close();
    }

    [AvaloniaFact]
    public void PccButtons_SendTheirFrames()
    {
        using var peer = PosPeer.StartTcp();
        var w = Open(peer);
        PricesAndAuthorize(w);
        // The expected list starts with the connect's K; its last three frames come from the
        // clicks made after extended status was ticked.
        PumpAndStatusButtons(w);

        // The K reply has ETX right after "8.00": the version still parses, so sale info uses !B.
        Assert.Equal(
        [
            "K", "J013W003332003331", "J011W001112001111", "J012W002222002221", "J013W003332003331",
            "J011W000000000000", "J013W003499003399", "A0100001234000000", "!A0001?" + "0" + "0000002000" + "0000000000" + "05",
            "C01", "D01", "N01", "B01C", "I013", "!B0001ESHMVPL$", "F1", "FE", "!FE", "*T", "K",
        ], Drain(peer));
        w.Close();
    }

    [AvaloniaFact]
    public void FdButtons_SendTextBlocks_AndShowTheReplyAsIs()
    {
        using var peer = PosPeer.StartTcp();
        var w = Open(peer, fd: true);
        PricesAndAuthorize(w);
        PumpAndStatusButtons(w);

        // Each line ends with CRLF, the last one included, so Block("K") is "K\r\n".
        static string Block(params string[] lines) => string.Join("", lines.Select(l => l + "\r\n"));
        static string Price(int hose, string t1, string t2) => Block("PRICE", "FuelingPosition=01", "Hose=" + hose, "Tier1=" + t1, "Tier2=" + t2);
        Assert.Equal(
        [
            Price(3, "3332", "3331"), Price(1, "1112", "1111"), Price(2, "2222", "2221"), Price(3, "3332", "3331"),
            Price(1, "0", "0"), Price(3, "3499", "3399"),
            Block("AUTHORIZEAMOUNT", "FuelingPosition=01", "AmountCents=1234"),
            Block("AUTHORIZEAMOUNT", "FuelingPosition=01", "AmountCents=2000"),
            Block("STOP", "FuelingPosition=01"), Block("RESUME", "FuelingPosition=01"), Block("DEAUTHORIZE", "FuelingPosition=01"),
            Block("PAYOUTSALE", "FuelingPosition=01"),
            Block("GETTOTALS", "FuelingPosition=01"), Block("SALEINFO", "FuelingPosition=01"),
            Block("F1"), Block("FE"), Block("!FE"), Block("*T"), Block("K"),
        ], Drain(peer));
        // In FD mode the reply is shown as received, CRLF line ends included.
        Assert.Equal("Result=OK\r\nVerb=K\r\n", C<TextBox>(w, "LastResponseTextBox").Text);
        w.Close();
    }

    [AvaloniaFact]
    public void IfsfEnvelope_OverTheToolsTransport_KeepsBytesAbove0x7F()
    {
        using var peer = PosPeer.StartTcp();
        var w = Open(peer);
        // The private transport field is read by reflection, so the IFSF service uses the socket
        // the window already connected.
        var transport = (TransportHelper)typeof(MainWindow).GetField("transport", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(w)!;
        // 132 characters (length byte 0x84), a digest with bytes of 0x80 and above, and an é in the body.
        string xml = "<ServiceRequest RequestType=\"GetFPState\" ApplicationSender=\"Café\" WorkstationID=\"POS1\" RequestID=\"1\"><FP FPID=\"1\"/></ServiceRequest>";
        // The test expects the single reply to equal the request, which holds only if no byte
        // above 0x7F is changed on the way out or back.
        Assert.Equal([xml], new IfsfFramedService(transport, () => "secret").SendIfsf(xml));
        w.Close();
    }

    /// <summary>SOLRENIX's own Main with an FD text POS port and one Mechanical channel to the board stand-in, nozzle 1 lifted.</summary>
    private static Controller FdSolrenix(PumpBoard.Board board, int pos)
    {
        // The POS block sets an Ethernet port on the chosen free port with the
        // FuelDirectSocketSerial protocol.
        var controller = new Controller(Controller.Channel(1, "Mechanical", board.Port, 1),
            $"<POS><CommType>Ethernet</CommType><Port>{pos}</Port><Protocol>FuelDirectSocketSerial</Protocol></POS>");
        // The nozzle is lifted only once the dispenser is logged on, and the wait for OffHook
        // means every caller starts with a calling pump.
        WaitFor(() => SOLRENIX.Program.GDM!.getDispenser(1).LoggedOn);
        board.Lift(1, 1);
        WaitFor(() => SOLRENIX.Program.GDM!.getDispenser(1).OffHook);
        return controller;
    }

    [AvaloniaFact]
    public void FdPayout_ClearsTheSaleOnAStartedSolrenix()
    {
        var board = new PumpBoard.Board(0, new[] { 1 });
        int pos = Controller.FreePort();
        using (FdSolrenix(board, pos))
        {
            var d = SOLRENIX.Program.GDM!.getDispenser(1);
            // Authorising, flowing 2 and hanging up, each step waited for, leaves a finished sale
            // for the payout to clear.
            Assert.True(SOLRENIX.Program.GDM.Authorize(1, MOPType.Credit, null, null, null, null, null));
            WaitFor(() => board.StateOf(1) == 'A');
            board.Flow(1, 2m);
            WaitFor(() => d.FuelFlowing);
            board.HangUp(1);
            WaitFor(() => d.SaleReady);
            // The window connects only now, on the controller's POS port, so its connect comes
            // after the sale is ready.
            var w = Open(pos, fd: true);
            Click(w, "BtnPayout");
            Assert.Equal("Result=OK\r\n", C<TextBox>(w, "LastResponseTextBox").Text);
            WaitFor(() => !d.SaleReady);
            w.Close();
        }
        // The board is stopped after the using block, so the controller is disposed first.
        board.Stop();
    }

    [AvaloniaFact]
    public void FdFillupCash_AuthorisesAtTheCashTierOnAStartedSolrenix()
    {
        var board = new PumpBoard.Board(0, new[] { 1 });
        int pos = Controller.FreePort();
        using (FdSolrenix(board, pos))
        {
            var w = Open(pos, fd: true);
            Click(w, "BtnAuthorize");
            var auth = Dialog<AuthorizeWindow>(w);
            C<RadioButton>(auth, "FillupRadio").IsChecked = true;
            C<RadioButton>(auth, "FillupCashRadio").IsChecked = true;
            Click(auth, "OkButton");
            // a fill-up: no preset reaches the board
            WaitFor(() => board.StateOf(1) == 'A' && board.Pumps[1].Limit == 9999.99m);
            // The fill-up cash choice appears as the Cash method of payment on the dispenser.
            Assert.Equal(MOPType.Cash, SOLRENIX.Program.GDM!.getDispenser(1).Authorization_MOPType);
            w.Close();
        }
        board.Stop();
    }

    [AvaloniaFact]
    public void CustomCommandWindow_SendsInBothModes()
    {
        using var peer = PosPeer.StartTcp();
        var w = Open(peer);
        // The K sent by the connect is discarded, so each later Drain holds only the custom
        // command.
        Drain(peer);

        Click(w, "BtnCustom");
        var win = Dialog<CustomCommandWindow>(w);
        C<TextBox>(win, "PayloadBox").Text = "F1";
        Click(win, "BtnSend");
        Assert.Equal(["F1"], Drain(peer));
        // In PCC mode the response shows each control byte as its hex value followed by its name.
        Assert.StartsWith("[06](ACK)[02](STX)F1[03](ETX)", C<TextBox>(win, "ResponseBox").Text);
        Assert.Equal("F1", C<TextBox>(w, "LastSentTextBox").Text);
        win.Close();

        C<RadioButton>(w, "RbFd").IsChecked = true;
        Click(w, "BtnCustom");
        win = Dialog<CustomCommandWindow>(w);
        C<TextBox>(win, "PayloadBox").Text = "STATUS\nFuelingPosition=02\n";
        Click(win, "BtnSend");
        // LF line ends typed in the payload are sent as CRLF.
        Assert.Equal(["STATUS\r\nFuelingPosition=02\r\n"], Drain(peer));
        Assert.Equal("Result=OK\r\nVerb=STATUS\r\n", C<TextBox>(win, "ResponseBox").Text);
        win.Close();
        w.Close();
    }

    [AvaloniaFact]
    public void ReadFiles_SavesConfigAndLogZip()
    {
        using var peer = PosPeer.StartTcp();
        var w = Open(peer);
        Click(w, "BtnReadFiles");
        var win = Dialog<ReadFilesWindow>(w);
        // The folder picker is the only writer of this field; the headless platform has no picker.
        string folder = Directory.CreateTempSubdirectory("p003files").FullName;
        // The private field is set by reflection, so the read buttons save into this folder
        // without a picker.
        typeof(ReadFilesWindow).GetField("fixedSaveFolder", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(win, folder);

        Click(win, "BtnReadConfig");
        // the file appears before the window has written all of it
        WaitFor(() => Directory.GetFiles(folder, "solrenix-config-*.xml") is [var xml] && File.ReadAllText(xml).TrimStart('\uFEFF').Length >= PosPeer.ConfigXml.Length);
        Assert.Equal(PosPeer.ConfigXml, File.ReadAllText(Directory.GetFiles(folder, "*.xml")[0]).TrimStart('\uFEFF'));

        Click(win, "BtnLogs");
        WaitFor(() => Directory.GetFiles(folder, "solrenix-logs-*.zip") is [var zip] && new FileInfo(zip).Length >= PosPeer.LogZip.Length);
        Assert.Equal(PosPeer.LogZip, File.ReadAllBytes(Directory.GetFiles(folder, "*.zip")[0]));
        // After the connect's K come the requests from the config read and then the log read.
        Assert.Equal(["K", "*CR", "*VL", "VBR0007"], Drain(peer));
        win.Close();
        w.Close();
        // The temporary folder is removed only once both files have been checked.
        Directory.Delete(folder, true);
    }

    [AvaloniaFact]
    public void Help_OpensHelpHtml()
    {
        // A stand-in xdg-open on PATH records the address it was asked to open.
        string dir = Directory.CreateTempSubdirectory("p003help").FullName;
        string opened = Path.Combine(dir, "opened.txt");
        // The script writes its first argument into opened.txt.
        File.WriteAllText(Path.Combine(dir, "xdg-open"), "#!/bin/sh\necho \"$1\" > " + opened + "\n");
        File.SetUnixFileMode(Path.Combine(dir, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        string path = Environment.GetEnvironmentVariable("PATH")!;
        // The script's folder is put first on PATH so it is found before any system xdg-open.
        Environment.SetEnvironmentVariable("PATH", dir + ":" + path);
        try
        {
            var w = new MainWindow();
            w.Show();
            Click(w, "BtnHelp");
            WaitFor(() => File.Exists(opened) && File.ReadAllText(opened).Length > 0);
            // The help opens as the file URI of help.html in the test's base directory.
            Assert.Equal(new Uri(Path.Combine(AppContext.BaseDirectory, "help.html")).AbsoluteUri, File.ReadAllText(opened).Trim());
            w.Close();
        }
        finally
        {
            // PATH is restored and the folder deleted even when the test fails.
            Environment.SetEnvironmentVariable("PATH", path);
            Directory.Delete(dir, true);
        }
    }
}
