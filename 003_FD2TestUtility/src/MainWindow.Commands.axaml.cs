/*
 * Handles the main window's command buttons for a forecourt test tool. Each handler reads the
 * selected dispenser and hose and builds a protocol payload string. It sends that string through
 * fdService when protocol equals the FD value, and through pccService otherwise. Price and
 * authorize payloads are fixed-width digit strings built with invariant culture, and their values
 * are clamped so each field keeps its width. Every exchange ends up in LastSentTextBox and
 * LastResponseTextBox, with PCC replies passed through pccService.RenderPccControls. Child
 * windows receive delegates back into this class, so their traffic also appears in the main
 * window's last-exchange boxes.
 */
#nullable enable

using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;

using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;

using FD2TestUtility.Models;
using AlteRel;


namespace FD2TestUtility
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Sends one price-set command for each hose from 1 to maxHose. The payload is J, a
        /// two-digit dispenser, a one-digit hose, W, then six-digit credit and cash prices. For
        /// example, dispenser 3, hose 2, credit 1259 and cash 1199 gives J032W001259001199. On FD
        /// each payload goes through fdService.SendPccLike and ShowTxRx; otherwise it goes through
        /// SendPccAndShow.
        /// </summary>
        private void SendSetPriceAllHoses(int dispenserId, int maxHose)
        {
            // Clamping to 1..6 keeps the hose to a single character so the payload stays fixed
            // width; a zero or negative count still sends hose 1.
            if (maxHose < 1) maxHose = 1;
            if (maxHose > 6) maxHose = 6;

            // The FD branch returns after its loop, so only one transport ever receives these
            // commands.
            if (protocol == (int)CommunicationProtocol.FD)
            {
                for (int h = 1; h <= maxHose; h++)
                {
                    // The hose number selects both prices from pccService, and both branches use
                    // the same builders, so FD and PCC send identical values.
                    int creditPrice = pccService.BuildCreditPriceForHose(h);
                    int cashPrice = pccService.BuildCashPriceForHose(h);

                    string command =
                        "J" +
                        dispenserId.ToString("00", CultureInfo.InvariantCulture) +
                        h.ToString(CultureInfo.InvariantCulture) +
                        "W" +
                        creditPrice.ToString("000000", CultureInfo.InvariantCulture) +
                        cashPrice.ToString("000000", CultureInfo.InvariantCulture);

                    string fdResp = fdService.SendPccLike(command);
                    ShowTxRx(command, fdResp);
                }
                return;
            }

            for (int h = 1; h <= maxHose; h++)
            {
                int creditPrice = pccService.BuildCreditPriceForHose(h);
                int cashPrice = pccService.BuildCashPriceForHose(h);

                string payload =
                    "J" +
                    dispenserId.ToString("00", CultureInfo.InvariantCulture) +
                    h.ToString(CultureInfo.InvariantCulture) +
                    "W" +
                    creditPrice.ToString("000000", CultureInfo.InvariantCulture) +
                    cashPrice.ToString("000000", CultureInfo.InvariantCulture);

                SendPccAndShow(payload);
            }
        }

        /// <summary>
        /// Converts the dialog's decimal prices to integers by shifting them result.PriceDecimals
        /// places, rounding halves away from zero, then clamping to 0..999999 so each fits the
        /// six-digit field. For instance, 1.2345 with 3 decimals becomes 1234.5, which rounds to
        /// 1235 and is sent as 001235.
        /// </summary>
        private void SendCustomPrice(int dispenserId, int hose, CustomPriceResult result)
        {
            int decimals = result.PriceDecimals;
            // The scale is ten to the power of the decimal count, for example 1000 for 3 decimals.
            decimal scale = (decimal)Math.Pow(10, decimals);

            int creditPrice = (int)Math.Round(result.CreditPrice * scale, MidpointRounding.AwayFromZero);
            int cashPrice = (int)Math.Round(result.CashPrice * scale, MidpointRounding.AwayFromZero);

            // Without these clamps a negative value would format with a leading minus sign, and a
            // value above 999999 would run past six digits; either would break the fixed-width
            // layout.
            if (creditPrice < 0) creditPrice = 0;
            if (cashPrice < 0) cashPrice = 0;
            if (creditPrice > 999999) creditPrice = 999999;
            if (cashPrice > 999999) cashPrice = 999999;

            string creditStr = creditPrice.ToString("000000", CultureInfo.InvariantCulture);
            string cashStr = cashPrice.ToString("000000", CultureInfo.InvariantCulture);

            // Both branches build the same J...W payload and differ only in the transport used to
            // send it.
            if (protocol == (int)CommunicationProtocol.FD)
            {
                string command =
                    "J" +
                    dispenserId.ToString("00", CultureInfo.InvariantCulture) +
                    hose.ToString(CultureInfo.InvariantCulture) +
                    "W" +
                    creditStr +
                    cashStr;

                string fdResp = fdService.SendPccLike(command);
                ShowTxRx(command, fdResp);
                return;
            }

            string payload =
                "J" +
                dispenserId.ToString("00", CultureInfo.InvariantCulture) +
                hose.ToString(CultureInfo.InvariantCulture) +
                "W" +
                creditStr +
                cashStr;

            SendPccAndShow(payload);
        }



        private void BtnSendPrice_Click(object? sender, RoutedEventArgs e)
        {
            int id = GetSelectedDispenser();
            int hose = GetSelectedHose();

            SendSetPriceSingleHose(id, hose);
        }

        private void BtnPriceAll_Click(object? sender, RoutedEventArgs e)
        {
            int id = GetSelectedDispenser();
            int selectedHose = GetSelectedHose();

            // A selected hose of 0 means all six hoses; any other selection prices hoses 1 through
            // that number, so hose 4 sends four commands.
            int maxHose = (selectedHose == 0) ? 6 : selectedHose;

            SendSetPriceAllHoses(id, maxHose);
        }

        private void BtnDisable_Click(object? sender, RoutedEventArgs e)
        {
            int id = GetSelectedDispenser();
            GetSelectedHose();

            // Hose 0 is passed instead of the selected hose, so the disable request always targets
            // hose zero.
            SendSetPriceSingleHose(id, 0);
        }


        /// <summary>
        /// Opens the custom price dialog for the selected hose and, unless it is cancelled, sends
        /// the entered prices through SendCustomPrice.
        /// </summary>
        private async void BtnCustomPrice_Click(object? sender, RoutedEventArgs e)
        {
            int dispenserId = GetSelectedDispenser();
            int hose = GetSelectedHose();
            // Hose 0 or below has no single hose to price, so no dialog is shown.
            if (hose <= 0) return;

            int decimals = GetPriceDecimals();

            var dlg = new CustomPriceWindow(hose, decimals);
            CustomPriceResult? result = await dlg.ShowDialog<CustomPriceResult?>(this);
            // A null result means the dialog closed without a value, and nothing is sent.
            if (result == null) return;

            SendCustomPrice(dispenserId, hose, result);
        }



/// <summary>
/// Reads the price decimal places from PriceDecimalsTextBox, falls back to 3 when the text is not
/// an integer, and clamps the result to 0..6. For example, text 8 yields 6 and text abc yields 3.
/// </summary>
private int GetPriceDecimals()
{
    int decimals;
    if (!int.TryParse(
            PriceDecimalsTextBox.Text,
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out decimals))
    {
        decimals = 3;
    }

    if (decimals < 0) decimals = 0;
    if (decimals > 6) decimals = 6;

    return decimals;
}



        

       


        //-------------------------------------------

        private async void BtnAuthorize_Click(object? sender, RoutedEventArgs e)
        {
            int id = GetSelectedDispenser();
            AuthorizeWindow dlg = new AuthorizeWindow(id);
            AuthorizeWindowResult? result = await dlg.ShowDialog<AuthorizeWindowResult?>(this);
            if (result == null) return;

            // The handlers take the dispenser from the dialog result rather than the combo box; a
            // protocol value with no matching case sends nothing.
            switch (protocol)
            {
                case (int)CommunicationProtocol.PCC:
                    HandlePccAuthorize(result);
                    break;

                case (int)CommunicationProtocol.FD:
                    HandleFdAuthorize(result);
                    break;



            
                case (int)CommunicationProtocol.PAM:
                    HandlePamAuthorize(result);
                    break;

                case (int)CommunicationProtocol.HyperPIB:
                    HandleHyperPibAuthorize(result);
                    break;

                case (int)CommunicationProtocol.IFSF:
                    HandleIfsfAuthorize(result);
                    break;
            }    
    }

    private void BtnDeauthorize_Click(object? sender, RoutedEventArgs e)
    {
        int id = GetSelectedDispenser();
        SendDeauthorize(id);
    }

    private void BtnResume_Click(object? sender, RoutedEventArgs e)
    {
        int id = GetSelectedDispenser();
        SendResume(id);
    }

    private void BtnPayout_Click(object? sender, RoutedEventArgs e)
    {
        // On FD the payout is a PAYOUTSALE text block, using the combo's SelectedValue as the
        // fueling position; a null SelectedValue concatenates as an empty string.
        if (protocol == (int)CommunicationProtocol.FD)
        {
            string fdCf =
                "PAYOUTSALE\r\n" +
                "FuelingPosition=" + DispenserCombo.SelectedValue + "\r\n";

            string fdResp = fdService.SendRawCfText(fdCf);
            ShowTxRx(fdCf, fdResp);
            return;
        }

        // On other protocols the payload is B, then the string form of SelectedValue, then C, so
        // the dispenser part is whatever that value renders to rather than a zero-padded number.
        string payload = "B" + DispenserCombo.SelectedValue + "C";
        SendPccAndShow(payload);
    }


    

    private void BtnGetTotals_Click(object? sender, RoutedEventArgs e)
    {
        int id = GetSelectedDispenser();
        SendGetTotals(id);
    }

    private void BtnGetTransData_Click(object? sender, RoutedEventArgs e)
    {
        int id = GetSelectedDispenser();
        SendGetTransData(id);
    }

    private void BtnAssignGradeMap_Click(object? sender, RoutedEventArgs e)
    {
        ShowTxRx("Assign Grade Map (not implemented)", "");
    }

    private void BtnReleaseReservation_Click(object? sender, RoutedEventArgs e)
    {
        ShowTxRx("Release Reservation (not implemented)", "");
    }

    private void BtnReserve_Click(object? sender, RoutedEventArgs e)
    {
        ShowTxRx("Reserve (not implemented)", "");
    }

    private void BtnReaderCommands_Click(object? sender, RoutedEventArgs e)
    {
        ShowTxRx("Reader Commands (not implemented)", "");
    }

    private void BtnOtherDevices_Click(object? sender, RoutedEventArgs e)
    {
        ShowTxRx("Other Devices (not implemented)", "");
    }

    private void BtnReadTankCfg_Click(object? sender, RoutedEventArgs e)
    {
        ShowTxRx("Read Tank Configuration (not implemented)", "");
    }

    private void BtnWriteTankCfg_Click(object? sender, RoutedEventArgs e)
    {
        ShowTxRx("Write Tank Configuration (not implemented)", "");
    }

    private void BtnReadGradeUnitPrice_Click(object? sender, RoutedEventArgs e)
    {
        ShowTxRx("Read Grade Unit Price (not implemented)", "");
    }


 
    //-------------------------------------------
        private void GlobalF1_Click(object? sender, RoutedEventArgs e)
        {
            // FD sends the command text with CR LF appended through SendRawCfText; every other
            // protocol goes through SendPccAndShow.
            if (protocol == (int)CommunicationProtocol.FD)
            {
                string fdCf = "F1\r\n";
                string fdResp = fdService.SendRawCfText(fdCf);
                ShowTxRx(fdCf, fdResp);
                return;
            }

            SendPccAndShow("F1", false);
        }

        private void GlobalFE_Click(object? sender, RoutedEventArgs e)
        {
            // A null check state counts as unchecked; when checked, the payload gets a leading !
            // for the extended form.
            bool extended = ChkExtendedStatus.IsChecked ?? false;
            string payload = extended ? "!FE"
                                      : "FE";

            if (protocol == (int)CommunicationProtocol.FD)
            {
                string fdCf = payload + "\r\n";
                string fdResp = fdService.SendRawCfText(fdCf);
                ShowTxRx(fdCf, fdResp);
                return;
            }

            SendPccAndShow(payload);              
        }

        private void GlobalLic_Click(object? sender, RoutedEventArgs e)
        {
            if (protocol == (int)CommunicationProtocol.FD)
            {
                string fdCf = "*T\r\n";
                string fdResp = fdService.SendRawCfText(fdCf);
                ShowTxRx(fdCf, fdResp);
                return;
            }
            SendPccAndShow("*T", true);
        }

        private void GlobalSysVersion_Click(object? sender, RoutedEventArgs e)
        {
            if (protocol == (int)CommunicationProtocol.FD)
            {
                string fdCf = "K\r\n";
                string fdResp = fdService.SendRawCfText(fdCf);
                ShowTxRx(fdCf, fdResp);                
                return;
            }

            // The raw reply goes to pccService.GetPccVersion, and the parsed result is stored in
            // pccVersion. The FD branch returns earlier and leaves pccVersion unchanged.
            string resp = SendPccAndShow("K", true);
            pccVersion = Utils.ParseDecimal(pccService.GetPccVersion(resp));
        }


        private void GlobalCustom_Click(object? sender, RoutedEventArgs e)
        {
            // The display name passed to the dialog follows the protocol value; an unlisted value
            // shows Unknown.
            string protocolString = protocol switch
            {
                (int)CommunicationProtocol.PCC => "PCC",
                (int)CommunicationProtocol.PAM => "PAM 5000",
                (int)CommunicationProtocol.HyperPIB => "Hyper PIB",
                (int)CommunicationProtocol.IFSF => "IFSF",
                (int)CommunicationProtocol.FD => "FD Socket",
                _ => "Unknown",
            };

            // The dialog receives SendCustomFromWindow as its send callback and RenderPccControls
            // for display. ShowDialog is not awaited, so this handler returns while the window
            // stays open.
            var win = new CustomCommandWindow(SendCustomFromWindow, protocolString, pccService.RenderPccControls);
            win.ShowDialog(this);
        }

        /// <summary>
        /// Serves as the send callback for the custom command window. FD sends the payload text
        /// unchanged through SendRawCfText, while other protocols use pccService.SendPcc with the
        /// caller's showRaw flag. When copyToMain is set, the exchange is also shown in the main
        /// boxes; in both branches the returned reply is the unrendered one.
        /// </summary>
        public string SendCustomFromWindow(string payload, bool showRaw, bool copyToMain)
        {
            if (protocol == (int)CommunicationProtocol.FD)
            {
                // This test utility path is PCC/RXD framing (payload + CR),
                // so for live socket testing we bypass framing here.
                // This lets you still exercise FD enquiry code paths.

                string fdResp = fdService.SendRawCfText(payload);

                if (copyToMain)
                    ShowTxRx(payload, fdResp);

                return fdResp;
            }

            string resp = pccService.SendPcc(payload, showRaw);
            if (copyToMain)
                ShowTxRx(payload, resp);

            return resp;
        }



        private void BtnReadFiles_Click(object? sender, RoutedEventArgs e)
        {
            // The read-files window gets three callbacks: one that sends and returns both raw and
            // rendered replies, one that copies an exchange to the main boxes, and one that
            // supplies the host address. It also takes this window's icon.
            var win = new ReadFilesWindow(
                                SendCommandDetailsFromChild,
                                CopyToMainTxRx,
                                GetCurrentTransferHost)
            {
                Icon = this.Icon
            };

            win.ShowDialog(this);
        }


        private void BtnHelp_Click(object? sender, RoutedEventArgs e)
        {
            // The help file is looked up beside the application binaries; if it is missing, the
            // click does nothing.
            string htmlPath = Path.Combine(AppContext.BaseDirectory, "help.html");
            OpenLocalHtmlInBrowser(htmlPath);
        }


        /// <summary>
        /// Turns an existing absolute path into a file URI and opens it; blank or nonexistent paths
        /// return without doing anything.
        /// </summary>
        private static void OpenLocalHtmlInBrowser(string absolutePath)
        {
            if (string.IsNullOrWhiteSpace(absolutePath))
                return;

            if (!File.Exists(absolutePath))
                return;

            // AbsoluteUri escapes the path, so characters such as spaces in folder names are
            // percent-encoded before the launcher receives it.
            var uri = new Uri(absolutePath);
            OpenUrl(uri.AbsoluteUri);
        }

        /// <summary>
        /// Opens the URL with each platform's usual launcher: shell execute on Windows, the open
        /// command on macOS, and xdg-open elsewhere. Any exception from starting the process is
        /// caught and ignored, so the click just has no effect.
        /// </summary>
        private static void OpenUrl(string url)
        {
            try
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    // UseShellExecute lets Windows choose the default handler for the URL instead
                    // of trying to run it as an executable.
                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    Process.Start(new ProcessStartInfo("open", url));
                }
                else
                {
                    Process.Start(new ProcessStartInfo("xdg-open", url));
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A multi-hose lock needs a non-empty hose list to build the two hose characters, so only
        /// that case goes to the extended command. Every other case, including a single-hose lock,
        /// uses the simple A command.
        /// </summary>
        private void HandlePccAuthorize(AuthorizeWindowResult result)
        {
            int id = result.DispenserId;

            if (result.HoseLockEnabled && result.IsMultiHose && result.MultiHoses != null && result.MultiHoses.Length > 0)
            {
                // Extended command required for multi-hose lock
                SendPccAuthorizeExtended(id, result);
                return;
            }

            SendPccAuthorizeSimple(id, result);
        }

        /// <summary>
        /// Builds the simple command: A, a two-digit dispenser, a hose digit, a mode digit, a
        /// six-digit amount and a six-digit volume. Tier 1 maps to mode 0 and tier 2 to mode 1;
        /// volume presets shift these to 2 and 3, and fill-ups use 4, 5 or 6. Any other tier
        /// returns before anything is sent, fill-ups included.
        /// </summary>
        private void SendPccAuthorizeSimple(int dispenserId, AuthorizeWindowResult result)
        {
            decimal amount = result.AmountOrVolume;

            // Amounts are scaled by 100 and volumes by 1000 before being written as whole numbers.
            int amountDecimals = 2;
            int volumeDecimals = 3;

            string modeChar;
            if (result.Tier == 1) modeChar = "0";
            else if (result.Tier == 2) modeChar = "1";
            else return;

            // Hose 0 is sent unless a single-hose lock is chosen.
            string hoseDigit = "0";

            if (result.HoseLockEnabled && !result.IsMultiHose)
            {
                // A missing single hose becomes 0, and the value is clamped to one decimal digit
                // so the field stays one character wide.
                int singleHose = result.SingleHose ?? 0;
                if (singleHose < 0) singleHose = 0;
                if (singleHose > 9) singleHose = 9;  // avoid 'A' on this path
                hoseDigit = singleHose.ToString(CultureInfo.InvariantCulture);
            }

            if (result.PresetType == AuthorizePresetType.Fillup ||
                result.PresetType == AuthorizePresetType.FillupCash ||
                result.PresetType == AuthorizePresetType.FillupCredit)
            {
                // A fill-up sends 999999 in the amount field and zeros for volume, whatever amount
                // was entered. For example, dispenser 7, hose 0, plain fill-up gives
                // A0704999999000000.
                string fillupMode = "4";
                if (result.PresetType == AuthorizePresetType.FillupCash) fillupMode = "5";
                else if (result.PresetType == AuthorizePresetType.FillupCredit) fillupMode = "6";

                string payloadFill =
                    "A" +
                    dispenserId.ToString("00", CultureInfo.InvariantCulture) +
                    hoseDigit +
                    fillupMode +
                    "999999" +
                    "000000";

                SendPccAndShow(payloadFill);
                return;
            }

            string amountStr = "000000";
            string volumeStr = "000000";

            if (result.PresetType == AuthorizePresetType.Volume)
            {
                // A volume preset keeps the tier and moves the mode up by two: mode 0 becomes 2
                // and mode 1 becomes 3.
                modeChar = (modeChar == "0") ? "2" : "3";

                // The cast truncates rather than rounds: 12.3456 times 1000 is 12345.6, which is
                // sent as 012345.
                int scaledVol = (int)(amount * (decimal)Math.Pow(10, volumeDecimals));
                if (scaledVol < 0) scaledVol = 0;
                if (scaledVol > 999999) scaledVol = 999999;

                volumeStr = scaledVol.ToString("000000", CultureInfo.InvariantCulture);
            }
            else
            {
                // For example, an amount of 25.50 times 100 is 2550, written as 002550 with the
                // volume field left at zeros.
                int scaledAmt = (int)(amount * (decimal)Math.Pow(10, amountDecimals));
                if (scaledAmt < 0) scaledAmt = 0;
                if (scaledAmt > 999999) scaledAmt = 999999;

                amountStr = scaledAmt.ToString("000000", CultureInfo.InvariantCulture);
            }

            string payload =
                "A" +
                dispenserId.ToString("00", CultureInfo.InvariantCulture) +
                hoseDigit +
                modeChar +
                amountStr +
                volumeStr;

            SendPccAndShow(payload);
        }

        /// <summary>
        /// Builds the extended command: !A, a four-digit dispenser, ?, one mode digit, a ten-digit
        /// cash amount, a ten-digit volume, then two hex characters for the hose mask. Mode digits
        /// follow the simple command's scheme, except that an unexpected tier falls back to mode 0
        /// instead of stopping.
        /// </summary>
        private void SendPccAuthorizeExtended(int dispenserId, AuthorizeWindowResult result)
        {
            int modeDigit;

            if (result.PresetType == AuthorizePresetType.Fillup ||
                result.PresetType == AuthorizePresetType.FillupCash ||
                result.PresetType == AuthorizePresetType.FillupCredit)
            {
                modeDigit = 4;
                if (result.PresetType == AuthorizePresetType.FillupCash) modeDigit = 5;
                else if (result.PresetType == AuthorizePresetType.FillupCredit) modeDigit = 6;
            }
            else
            {
                if (result.Tier == 1) modeDigit = 0;
                else if (result.Tier == 2) modeDigit = 1;
                else modeDigit = 0;

                // A volume preset overrides the tier digit: tier 2 gives 3 and any other tier
                // gives 2.
                if (result.PresetType == AuthorizePresetType.Volume)
                {
                    modeDigit = (result.Tier == 2) ? 3 : 2;
                }
            }

            string cashAmt = "0000000000";
            string volume = "0000000000";

            // Only one of the two ten-digit fields gets a value, and fill-ups leave both as zeros.
            // Volumes scale by 1000 and amounts by 100 with truncation, so a volume of 40.5
            // becomes 0000040500.
            if (result.PresetType == AuthorizePresetType.Volume)
            {
                long scaledVol = (long)(result.AmountOrVolume * 1000m);
                if (scaledVol < 0) scaledVol = 0;
                if (scaledVol > 9999999999L) scaledVol = 9999999999L;
                volume = scaledVol.ToString("0000000000", CultureInfo.InvariantCulture);
            }
            else if (result.PresetType != AuthorizePresetType.Fillup &&
                     result.PresetType != AuthorizePresetType.FillupCash &&
                     result.PresetType != AuthorizePresetType.FillupCredit)
            {
                long scaledAmt = (long)(result.AmountOrVolume * 100m);
                if (scaledAmt < 0) scaledAmt = 0;
                if (scaledAmt > 9999999999L) scaledAmt = 9999999999L;
                cashAmt = scaledAmt.ToString("0000000000", CultureInfo.InvariantCulture);

            }

            int hi;
            int lo;
            // The hose mask is split into high and low nibbles, and each is written as one hex
            // character, high first.
            BuildMultiHoseNibbles(result, out hi, out lo);

            char hoseChar1 = ToProtocolNibble(hi);
            char hoseChar2 = ToProtocolNibble(lo);

            // For example, dispenser 12, tier 1, amount 20.00 and hoses 1 and 3 give !A0012?, then
            // mode 0, cash 0000002000, volume 0000000000, and finally 05.
            string payload =
                "!A" +
                dispenserId.ToString("0000", CultureInfo.InvariantCulture) +
                "?" +
                modeDigit.ToString(CultureInfo.InvariantCulture) + cashAmt + volume + hoseChar1 + hoseChar2;

            SendPccAndShow(payload);
        }

        /// <summary>
        /// Maps the low four bits of a value to one uppercase hex character; higher bits are masked
        /// off first, so 0x1A becomes A.
        /// </summary>
        private static char ToProtocolNibble(int nibble)
        {
            nibble &= 0x0F;
            // Protocol uses 0-9, A-F
            const string table = "0123456789ABCDEF";
            return table[nibble];
        }

        /// <summary>
        /// Packs hoses 1 to 8 into an eight-bit mask, with hose n setting bit n-1, then splits the
        /// mask into high and low nibbles. Out-of-range and duplicate hose numbers change nothing,
        /// and a null result, disabled lock or empty list gives 0 for both. For example, hoses 2
        /// and 6 give mask 0x22, so hi is 2 and lo is 2.
        /// </summary>
        private void BuildMultiHoseNibbles(AuthorizeWindowResult result, out int hi, out int lo)
        {
            hi = 0;
            lo = 0;
            if (result == null) return;

            if (!result.HoseLockEnabled)
                return;

            if (result.MultiHoses == null || result.MultiHoses.Length == 0)
                return;

            int mask = 0;

            for (int i = 0; i < result.MultiHoses.Length; i++)
            {
                int h = result.MultiHoses[i];
                if (h >= 1 && h <= 8)
                {
                    mask |= (1 << (h - 1));
                }
            }

            hi = (mask >> 4) & 0x0F;
            lo = (mask & 0x0F);
        }





        /// <summary>
        /// Sends the dialog's authorization as FD text blocks.
        /// </summary>
        private void HandleFdAuthorize(AuthorizeWindowResult result)
        {
            // Fillup, Amount and the cash and credit fill-ups have their own paths; every other
            // preset is sent as a volume. Values are truncated, so an amount of 12.349 becomes
            // 1234 cents.
            int dispenserId = result.DispenserId;

            if (result.PresetType == AuthorizePresetType.Fillup)
            {
                SendAuthorizeFillup(dispenserId);
                return;
            }

            // The cash (mode 1) and credit (mode 0) fill-ups go out as an A command with no amount,
            // which FdCfTextService sends as AUTHORIZE with MOP=1 or MOP=2 and Limit=000000.
            if (result.PresetType == AuthorizePresetType.FillupCash || result.PresetType == AuthorizePresetType.FillupCredit)
            {
                string command = "A" + dispenserId.ToString("00", CultureInfo.InvariantCulture) + "0" + (result.PresetType == AuthorizePresetType.FillupCash ? "1" : "0") + "000000";
                string fdResp = fdService.SendPccLike(command);
                ShowTxRx(command, fdResp);
                return;
            }

            if (result.PresetType == AuthorizePresetType.Amount)
            {
                int cents = (int)(result.AmountOrVolume * 100m);
                SendAuthorizeAmountCents(dispenserId, cents);
                return;
            }

            // Volume
            int thousandths = (int)(result.AmountOrVolume * 1000m);
            SendAuthorizeVolumeThousandths(dispenserId, thousandths);
        }



        private void HandlePamAuthorize(AuthorizeWindowResult result)
        {
            // Placeholder PAM command sending logic
            ShowTxRx("PAM Authorize (not implemented in test utility)", "");
        }


        private void HandleHyperPibAuthorize(AuthorizeWindowResult result)
        {
            // Placeholder HyperPIB authorize logic
            ShowTxRx("HyperPIB Authorize (not implemented in test utility)", "");
        }


        private void HandleIfsfAuthorize(AuthorizeWindowResult result)
        {
            // Placeholder IFSF authorize logic
            ShowTxRx("IFSF Authorize (not implemented in test utility)", "");
        }

        /// <summary>
        /// Sends an AUTHORIZEAMOUNT text block of key=value lines, each ending in CR LF, with the
        /// fueling position zero-padded to two digits and the cents written as an unpadded integer.
        /// </summary>
        private void SendAuthorizeAmountCents(int dispenserId, int amountCents)
        {
            string fdCf =
                "AUTHORIZEAMOUNT\r\n" +
                "FuelingPosition=" + dispenserId.ToString("00", CultureInfo.InvariantCulture) + "\r\n" +
                "AmountCents=" + amountCents.ToString(CultureInfo.InvariantCulture) + "\r\n";

            string fdResp = fdService.SendRawCfText(fdCf);
            ShowTxRx(fdCf, fdResp);
        }

        /// <summary>
        /// Uses the same block layout as the amount command, with the volume in thousandths; for
        /// example, 5.25 becomes VolumeThousandths=5250.
        /// </summary>
        private void SendAuthorizeVolumeThousandths(int dispenserId, int volumeThousandths)
        {
            string fdCf =
                "AUTHORIZEVOLUME\r\n" +
                "FuelingPosition=" + dispenserId.ToString("00", CultureInfo.InvariantCulture) + "\r\n" +
                "VolumeThousandths=" + volumeThousandths.ToString(CultureInfo.InvariantCulture) + "\r\n";

            string fdResp = fdService.SendRawCfText(fdCf);
            ShowTxRx(fdCf, fdResp);
        }



        //-------------------------------------------



        /// <summary>
        /// Sends a PCC frame over the main connection and shows the exchange.
        /// </summary>
        private string SendPccAndShow(string payload, bool getRaw = false)
        {
            // Records the payload, sends it through pccService.SendPcc with true as the second
            // argument, and renders the reply into the response box. Callers get the raw reply
            // when getRaw is set (the version button parses it), else the rendered text.
            LastSentTextBox.Text = payload;

            var resp = pccService.SendPcc(payload, true);
            var displayResp = pccService.RenderPccControls(resp);
            LastResponseTextBox.Text = displayResp;
            return getRaw ? resp : displayResp;
        }

        /// <summary>
        /// Display-only counterpart for exchanges already made elsewhere, mostly on the FD socket
        /// path. FD text replies are shown as they are; others pass through RenderPccControls.
        /// </summary>
        private void ShowTxRx(string tx, string rx)
        {
            LastSentTextBox.Text = tx;
            var displayResp = protocol == (int)CommunicationProtocol.FD ? rx : pccService.RenderPccControls(rx);
            LastResponseTextBox.Text = displayResp;
        }

   
        /// <summary>
        /// Sends a child window's payload with its forceRaw flag passed to SendPcc, updates the
        /// main window's boxes, and returns the rendered reply.
        /// </summary>
        public string SendCommandFromChild(string payload, bool forceRaw)
        {
            // Child "last sent" must become the main "last sent"
            LastSentTextBox.Text = payload;


            // forceRaw is used when STX/ETX framing should NOT be applied (T1/T2 TCP inject commands)
            var resp = pccService.SendPcc(payload, forceRaw);

            var displayResp = pccService.RenderPccControls(resp);
            LastResponseTextBox.Text = displayResp;

            return displayResp;
        }

        /// <summary>
        /// Updates the main boxes like SendCommandFromChild but returns both the unrendered and
        /// rendered replies, so the child window can decode the raw text itself.
        /// </summary>
        public PccExchangeResult SendCommandDetailsFromChild(string payload, bool forceRaw)
        {
            // Child "last sent" must become the main "last sent"
            LastSentTextBox.Text = payload;


            var resp = pccService.SendPcc(payload, true);

            var displayResp = pccService.RenderPccControls(resp);
            LastResponseTextBox.Text = displayResp;

            // IMPORTANT: keep the raw (if available) so the child can decode later without breaking.
            return new PccExchangeResult
            {
                RawResponse = resp,
                DisplayResponse = displayResp
            };
        }


     
        /// <summary>
        /// Falls back to the loopback address when the IP box is null, empty or whitespace;
        /// otherwise returns the trimmed text.
        /// </summary>
        private string GetCurrentTransferHost()
        {
            if (IpTextBox.Text == null)
                return "127.0.0.1";

            var ip = IpTextBox.Text.Trim();
            return string.IsNullOrWhiteSpace(ip) ? "127.0.0.1" : ip;
        }

        /// <summary>
        /// Callback given to child windows so exchanges they perform themselves appear in the main
        /// window, rendered like every other reply.
        /// </summary>
        public void CopyToMainTxRx(string sent, string received)
        {
            LastSentTextBox.Text = sent;
            var displayResp = pccService.RenderPccControls(received);
            LastResponseTextBox.Text = displayResp;
        }

    }
}
