/*
 * Main window code-behind that turns button clicks into commands for one chosen dispenser and
 * sends them over either a TCP socket or a serial port. The selected protocol, the transport
 * choice and the open socket or port are kept in fields. The services read these fields through
 * delegates passed in the constructor, and those delegates include ConnectSocket, so the services
 * can reopen the link. Each Send method branches on the protocol field. Value 5 builds a
 * CRLF-separated text block for FdCfTextService, and any other value builds a short
 * letter-plus-digits command for SendPccAndShow. Both the request and the reply are passed to
 * ShowTxRx.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using FD2TestUtility.Services;
using System;
using System.Globalization;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;

namespace FD2TestUtility;

public partial class MainWindow : Window
{
    /// <summary>
    /// Set from the checked radio button's numeric Tag. Value 1 triggers a system version query
    /// after connecting, value 5 selects the FD text path in every Send method, and any other value
    /// uses the letter commands.
    /// </summary>
    private int protocol = 1;
    /// <summary>
    /// Decides whether ConnectSocket opens a serial port or a TCP socket, and the services read it
    /// through their delegate.
    /// </summary>
    private bool isSerial;
    private Socket? mainSocket;
    private bool isConnected;
    private SerialPort? serialPort;
    /// <summary>
    /// Chooses the sale info format in SendSaleInfo: below 8.0 the short B form is used, otherwise
    /// the extended !B form.
    /// </summary>
    private decimal pccVersion;
    private PccFramedService pccService;
    private TransportHelper transport;
    private FdCfTextService fdService;

    public MainWindow()
    {
        InitializeComponent();
        InitializeUi();
        HookEvents();
        // The services get lambdas rather than the current objects, so a socket or port replaced
        // by a later reconnect is still the one they read. fdService is built last because it
        // wraps transport.
        transport = new TransportHelper(ConnectSocket, () => mainSocket, () => serialPort, () => isSerial);
        pccService = new PccFramedService(ConnectSocket, () => mainSocket, () => serialPort, () => isSerial);
        fdService = new FdCfTextService(transport);
    }

    private void InitializeUi()
    {
        // Items are two-digit strings from "01" to "64", which GetSelectedDispenser parses back to
        // an int.
        for (int f = 1; f <= 64; f++)
        {
            DispenserCombo.Items.Add(f.ToString("00", CultureInfo.InvariantCulture));
        }
        DispenserCombo.SelectedIndex = 0;
        CurrentDispenserLabel.Text = "Selected: 01";

        for (int h = 1; h <= 6; h++)
        {
            PriceHoseCombo.Items.Add(h.ToString(CultureInfo.InvariantCulture));
        }
        PriceHoseCombo.SelectedIndex = 0;

        IpTextBox.Text = "127.0.0.1";
        PortTextBox.Text = "9200";
    }

    private void HookEvents()
    {
        RbPcc.IsCheckedChanged += Protocol_Checked;
        RbPam.IsCheckedChanged += Protocol_Checked;
        RbHyper.IsCheckedChanged += Protocol_Checked;
        RbIfsf.IsCheckedChanged += Protocol_Checked;
        RbFd.IsCheckedChanged += Protocol_Checked;
        RbEth.IsCheckedChanged += Transport_Checked;
        RbSerial.IsCheckedChanged += Transport_Checked;

        ConnectButton.Click += Connect_Click;
        DisconnectButton.Click += Disconnect_Click;
        DispenserCombo.SelectionChanged += DispenserCombo_SelectionChanged;

        BtnSendPrice.Click += BtnSendPrice_Click;
        BtnPriceAll.Click += BtnPriceAll_Click;
        BtnCustomPrice.Click += BtnCustomPrice_Click;
        BtnDisable.Click += BtnDisable_Click;
        BtnAuthorize.Click += BtnAuthorize_Click;
        BtnDeauthorize.Click += BtnDeauthorize_Click;
        BtnStop.Click += QuickStop_Click;
        BtnResume.Click += BtnResume_Click;
        BtnPayout.Click += BtnPayout_Click;
        BtnGetTotals.Click += BtnGetTotals_Click;
        BtnGetTransData.Click += BtnGetTransData_Click;
        BtnAssignGradeMap.Click += BtnAssignGradeMap_Click;
        BtnReleaseReservation.Click += BtnReleaseReservation_Click;
        BtnReserve.Click += BtnReserve_Click;
        BtnReaderCommands.Click += BtnReaderCommands_Click;
        BtnOtherDevices.Click += BtnOtherDevices_Click;
        BtnReadTankCfg.Click += BtnReadTankCfg_Click;
        BtnWriteTankCfg.Click += BtnWriteTankCfg_Click;
        BtnReadGradeUnitPrice.Click += BtnReadGradeUnitPrice_Click;
        BtnF1.Click += GlobalF1_Click;
        BtnFE.Click += GlobalFE_Click;
        BtnLic.Click += GlobalLic_Click;
        BtnSysVer.Click += GlobalSysVersion_Click;
        BtnCustom.Click += GlobalCustom_Click;
        BtnReadFiles.Click += BtnReadFiles_Click;
        BtnIfsf.Click += (_, _) => ShowTxRx("IFSF Commands (not ported)", "");
        BtnHelp.Click += BtnHelp_Click;
    }

    private void Protocol_Checked(object? sender, RoutedEventArgs e)
    {
        // IsCheckedChanged also fires for the radio being unchecked, which is skipped. Tags that
        // are missing or not numeric leave the protocol unchanged.
        if (sender is RadioButton rb && rb.IsChecked == true && int.TryParse(rb.Tag?.ToString(), out int p))
        {
            protocol = p;
        }
    }

    private void Transport_Checked(object? sender, RoutedEventArgs e)
    {
        // The same two text boxes serve both transports: the IP box holds the COM port name and
        // the port box holds the baud rate when serial is chosen. Each toggle overwrites them with
        // defaults. The radio being unchecked also raises this event and is skipped.
        if (sender is RadioButton rb && rb.IsChecked != true) return;
        isSerial = sender == RbSerial;
        SerialPanel.IsVisible = isSerial;
        if (isSerial)
        {
            IpTextBox.Text = "COM1";
            PortTextBox.Text = "9600";
        }
        else
        {
            IpTextBox.Text = "127.0.0.1";
            PortTextBox.Text = "9200";
        }
    }

    private void Connect_Click(object? sender, RoutedEventArgs e)
    {
        // With force set to false, an existing open link is reused rather than reopened.
        if (!ConnectSocket(false))
        {
            LastResponseTextBox.Text = "Connect failed.";
        }

        // The version query runs whether or not the connect above succeeded.
        if (protocol == (int)CommunicationProtocol.PCC)
            GlobalSysVersion_Click(sender, e);
    }

    private bool ConnectSocket(bool force)
    {
        if (isSerial)
        {
            // An already open port is reused unless force asks for a fresh one.
            if (serialPort is not null && serialPort.IsOpen && !force)
            {
                isConnected = true;
                ConnectedLabel.IsVisible = true;
                return true;
            }

            try
            {
                string port = IpTextBox.Text?.Trim() ?? "COM1";
                int baud = ParseIntSafe(PortTextBox.Text, 9600);
                // The old port is closed before the new one is created so the device name is free
                // to open again. Errors from closing are ignored.
                if (serialPort is not null)
                {
                    try { serialPort.Close(); } catch { }
                    serialPort = null;
                }
                serialPort = new SerialPort(port, baud);
                serialPort.Open();
                isConnected = true;
                ConnectedLabel.IsVisible = true;
                ShowTxRx("Serial connected " + port + "@" + baud.ToString(CultureInfo.InvariantCulture), "[ok]");
                return true;
            }
            catch (Exception ex)
            {
                isConnected = false;
                ConnectedLabel.IsVisible = false;
                ShowTxRx("serial connect", ex.Message);
                return false;
            }
        }

        // Socket.Connected reflects the state after the last I/O operation, so a link the peer has
        // dropped can still pass this check until a send fails.
        if (mainSocket is not null && mainSocket.Connected && !force)
        {
            isConnected = true;
            ConnectedLabel.IsVisible = true;
            return true;
        }

        string host = IpTextBox.Text?.Trim() ?? "127.0.0.1";
        int tcpPort = ParseIntSafe(PortTextBox.Text, 9200);
        Socket? sock = null;
        try
        {
            // Resolution runs inside the try, so DNS failures are reported through ShowTxRx and
            // make this method return false.
            IPAddress addr = ResolveHost(host);
            var ep = new IPEndPoint(addr, tcpPort);
            sock = new Socket(addr.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            // Disables Nagle buffering so short commands go out at once instead of waiting to be
            // combined.
            sock.NoDelay = true;
            sock.Connect(ep);
            // The field is assigned only after Connect succeeds, so a failed attempt leaves
            // mainSocket as it was; the socket it replaces is closed.
            mainSocket?.Close();
            mainSocket = sock;
            isConnected = true;
            ConnectedLabel.IsVisible = true;
            ShowTxRx("Connected " + host + ":" + tcpPort.ToString(CultureInfo.InvariantCulture), "[ok]");
            return true;
        }
        catch (Exception ex)
        {
            if (sock != mainSocket) sock?.Close();
            isConnected = false;
            ConnectedLabel.IsVisible = false;
            ShowTxRx("connect " + host + ":" + tcpPort.ToString(CultureInfo.InvariantCulture), ex.Message);
            return false;
        }
    }

    private void Disconnect_Click(object? sender, RoutedEventArgs e)
    {
        // Shutdown and Close are wrapped separately so that a failure in one still lets the fields
        // be cleared and the label hidden.
        if (mainSocket is not null)
        {
            try { mainSocket.Shutdown(SocketShutdown.Both); } catch { }
            try { mainSocket.Close(); } catch { }
            mainSocket = null;
        }
        if (serialPort is not null) { try { serialPort.Close(); } catch { } serialPort = null; }
        isConnected = false;
        ConnectedLabel.IsVisible = false;
        ShowTxRx("Disconnected.", "");
    }

    private IPAddress ResolveHost(string host)
    {
        // A literal address is used as is. Otherwise DNS is queried, an IPv4 address is preferred,
        // and the first address of any family is the fallback.
        if (IPAddress.TryParse(host, out var ip)) return ip;
        IPHostEntry he = Dns.GetHostEntry(host);
        foreach (var a in he.AddressList)
            if (a.AddressFamily == AddressFamily.InterNetwork) return a;
        return he.AddressList[0];
    }

    private int ParseIntSafe(string? text, int fallback)
    {
        // Parses with the current culture. Empty, null or non-numeric text, for example "abc",
        // returns the fallback.
        return int.TryParse(text, out int v) ? v : fallback;
    }

    private int GetSelectedDispenser()
    {
        object? item = DispenserCombo.SelectedItem;
        // For example, "07" parses to 7. With no selection, dispenser 1 is used.
        if (item is not null && int.TryParse(item.ToString(), out int v)) return v;
        return 1;
    }

    private int GetSelectedHose()
    {
        if (PriceHoseCombo.SelectedItem is null) return 1;
        string? s = PriceHoseCombo.SelectedItem.ToString() ?? "1";
        // A value starting with "0" yields hose 0, which SendSetPriceSingleHose sends as hose 1.
        // InitializeUi only adds "1" to "6".
        if (s.StartsWith("0", System.StringComparison.Ordinal)) return 0;
        return int.TryParse(s, out int v) ? v : 1;
    }

    private void DispenserCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        int id = GetSelectedDispenser();
        CurrentDispenserLabel.Text = "Selected: " + id.ToString("00", CultureInfo.InvariantCulture);
    }

    private void QuickStop_Click(object? sender, RoutedEventArgs e)
    {
        SendStop(GetSelectedDispenser());
    }

    private void SendStop(int dispenserId)
    {
        // For dispenser 3 the FD path sends "STOP\r\nFuelingPosition=03\r\n", and the other
        // protocols send "C03".
        if (protocol == (int)CommunicationProtocol.FD)
        {
            string cfText = "STOP" + "\r\n" + "FuelingPosition=" + dispenserId.ToString("00", CultureInfo.InvariantCulture) + "\r\n";
            string resp = fdService.SendRawCfText(cfText);
            ShowTxRx(cfText, resp);
            return;
        }

        string command = "C" + dispenserId.ToString("00", CultureInfo.InvariantCulture);
        SendPccAndShow(command, false);
    }

    private void SendSaleInfo(int dispenserId)
    {
        if (protocol == (int)CommunicationProtocol.FD)
        {
            string cfText = "SALEINFO" + "\r\n" + "FuelingPosition=" + dispenserId.ToString("00", CultureInfo.InvariantCulture) + "\r\n";
            string resp = fdService.SendRawCfText(cfText);
            ShowTxRx(cfText, resp);
            return;
        }

        string command;
        // For dispenser 3 this gives "B03R" below version 8.0, or "!B0003ESHMVPL$" with a
        // four-digit id otherwise.
        if (pccVersion < 8.0m)
            command = "B" + dispenserId.ToString("00", CultureInfo.InvariantCulture) + "R";
        else
            command = "!B" + dispenserId.ToString("0000", CultureInfo.InvariantCulture) + "ESHMVPL$";
        SendPccAndShow(command, false);
    }

    private void SendGetTotals(int dispenserId)
    {
        if (protocol == (int)CommunicationProtocol.FD)
        {
            string cfText = "GETTOTALS" + "\r\n" + "FuelingPosition=" + dispenserId.ToString("00", CultureInfo.InvariantCulture) + "\r\n";
            string resp = fdService.SendRawCfText(cfText);
            ShowTxRx(cfText, resp);
            return;
        }

        // The hose combo's selected value is appended directly, so dispenser 3 with hose 2 gives
        // "I032".
        string command = "I" + dispenserId.ToString("00", CultureInfo.InvariantCulture) + PriceHoseCombo.SelectedValue!.ToString();
        SendPccAndShow(command, false);
    }

    private void SendGetTransData(int dispenserId)
    {
        // Transaction data uses the same request as sale info.
        SendSaleInfo(dispenserId);
    }

    private void SendAuthorizeFillup(int dispenserId)
    {
        if (protocol == (int)CommunicationProtocol.FD)
        {
            // Sends fill-up authorization with MOP=F and a Limit of 999999 as separate CRLF lines.
            string cfText = "AUTHORIZE" + "\r\n" + "FuelingPosition=" + dispenserId.ToString("00", CultureInfo.InvariantCulture) + "\r\n" + "MOP=F" + "\r\n" + "Limit=999999" + "\r\n";
            string resp = fdService.SendRawCfText(cfText);
            ShowTxRx(cfText, resp);
            return;
        }

        // The id is followed by the fixed "4999999", so dispenser 3 gives "A034999999".
        string command = "A" + dispenserId.ToString("00", CultureInfo.InvariantCulture) + "4999999";
        SendPccAndShow(command, false);
    }

    private void SendDeauthorize(int dispenserId)
    {
        if (protocol == (int)CommunicationProtocol.FD)
        {
            string cfText = "DEAUTHORIZE" + "\r\n" + "FuelingPosition=" + dispenserId.ToString("00", CultureInfo.InvariantCulture) + "\r\n";
            string resp = fdService.SendRawCfText(cfText);
            ShowTxRx(cfText, resp);
            return;
        }

        string command = "N" + dispenserId.ToString("00", CultureInfo.InvariantCulture);
        SendPccAndShow(command, false);
    }

    private void SendResume(int dispenserId)
    {
        if (protocol == (int)CommunicationProtocol.FD)
        {
            string cfText = "RESUME" + "\r\n" + "FuelingPosition=" + dispenserId.ToString("00", CultureInfo.InvariantCulture) + "\r\n";
            string resp = fdService.SendRawCfText(cfText);
            ShowTxRx(cfText, resp);
            return;
        }

        // For dispenser 3 the non-FD resume command is "D03".
        string command = "D" + dispenserId.ToString("00", CultureInfo.InvariantCulture);
        SendPccAndShow(command, false);
    }

    private void SendSetPriceSingleHose(int dispenserId, int hose)
    {
        // Both prices are computed before the protocol branch, so both paths send the same values.
        int creditUnits = pccService.BuildCreditPriceForHose(hose);
        int cashUnits = pccService.BuildCashPriceForHose(hose);
        // Hose 0 is sent as hose 1.
        int hoseNumber = hose == 0 ? 1 : hose;

        if (protocol == (int)CommunicationProtocol.FD) // pricing command via PCC-like text
        {
            // Both prices are zero-padded to six digits, so dispenser 3, hose 2, credit 1234 and
            // cash 1200 give "J032W001234001200". A value above 999999 would print more digits and
            // widen the command. FD sends this letter command via SendPccLike instead of a CF text
            // block.
            string command = "J" + dispenserId.ToString("00", CultureInfo.InvariantCulture) + hoseNumber.ToString(CultureInfo.InvariantCulture) + "W" + creditUnits.ToString("000000", CultureInfo.InvariantCulture) + cashUnits.ToString("000000", CultureInfo.InvariantCulture);
            string resp = fdService.SendPccLike(command);
            ShowTxRx(command, resp);
            return;
        }

        string pccCommand = "J" + dispenserId.ToString("00", CultureInfo.InvariantCulture) + hoseNumber.ToString(CultureInfo.InvariantCulture) + "W" + creditUnits.ToString("000000", CultureInfo.InvariantCulture) + cashUnits.ToString("000000", CultureInfo.InvariantCulture);
        SendPccAndShow(pccCommand, false);
    }
}
