/*
 * Turns one framed point-of-sale request into a reply, acting on the shared dispenser manager held
 * in Program.GDM. ProcessMessage strips the frame with GetCoreMessage, which checks the XOR check
 * byte, and then switches on the first body character. Most commands call the manager and answer
 * with a bare ACK (ASCII 6) or NAK (ASCII 21) character. Status, sale-data and '@' extended
 * commands build a text reply instead, which PrepareMessage wraps in STX, ETX and a new check
 * byte. The '@' helpers return a "@" code followed by a result digit: 0 for success, 1 for an
 * exception, 2 for a rejection.
 */
using SOLRENIX.Enums;
using SOLRENIX.Models;
using System;
using System.Text;

namespace SOLRENIX.POSProtocolHandlers
{
    /// <summary>
    /// Holds no state of its own; everything it reads or changes sits behind Program.GDM.
    /// </summary>
    public static class POSPAMHandler
    {

        /// <summary>
        /// message is the whole frame: STX, body, ETX, check byte. pc is not read here, and
        /// protocol only matters for '@' commands. Branches that end in return send their reply
        /// unframed, while those that reach the break after the switch are framed. Any exception
        /// anywhere gives an unframed NAK.
        /// </summary>
        public static string ProcessMessage(string message, POSChannel pc, POSProtocol protocol)
        {
            // NAK is the default reply, so branches that set nothing else answer NAK.
            string returnText = Convert.ToString(Convert.ToChar(21));

            try
            {
                returnText = Convert.ToString(Convert.ToChar(21));

                // With no manager nothing can be acted on, so NAK is sent before any parsing.
                if (Program.GDM == null)
                {
                    return returnText;
                }

                // A bad frame or check byte yields an empty body, which makes the Substring below
                // throw. The outer catch then returns NAK, so a corrupted request is never acted
                // on.
                string cleanedMessage = GetCoreMessage(message);

                // The pump number is body characters 1-2, for example "05" in body "L05". For '@'
                // commands these characters hold the sub-command instead, and the helpers read the
                // pump from characters 4-5.
                int dispenserid = AlteRel.Utils.ParseInt(cleanedMessage.Substring(1, 2));
                int mopid = 0;
                char fuelGrade = '0';
                int level = 0;
                decimal price = 0.000M;
                decimal amount = 0.00M;
                int hose = 0;

                switch (cleanedMessage[0])
                {
                    case '@':

                        // Two-digit sub-command, for example "03" in a body starting "@03".
                        string protocolMessageType = cleanedMessage.Substring(1, 2);

                        // Extended commands are only accepted on the PAM5000 protocol; any other
                        // protocol gets an unframed NAK.
                        if(protocol != POSProtocol.PAM5000)
                        {
                            returnText = Convert.ToString(Convert.ToChar(21));
                            return returnText;
                        }

                        // An unlisted sub-command leaves returnText as NAK and falls through to
                        // the final framing, so it is answered with a framed NAK rather than a
                        // bare one.
                        switch (protocolMessageType)
                        {
                            case "02":
                                returnText = HandleMHL(cleanedMessage);
                                break;
                            case "12":
                                returnText = SetOrGetPriceChangeDelay(cleanedMessage);
                                break;
                            case "03":
                                returnText = HandleCustomerActionStatus(cleanedMessage);
                                break;
                            case "04":
                                // Answered with a fixed reply that reads and changes no state.
                                returnText = "@041";
                                break;
                            case "07":
                                // The reset clears the manager's grade list and replies with an
                                // empty body, which still goes out framed as STX, ETX and check
                                // byte.
                                ResetPAM();
                                returnText = "";
                                break;
                            case "08":
                                returnText = SetPriceDiscount(cleanedMessage);
                                break;
                            case "09":
                                returnText = CancelPriceDiscount(cleanedMessage);
                                break;
                            case "10":
                                returnText = RequestSuperPumpTotals(cleanedMessage);
                                break;
                            case "11":
                                returnText = RequestMiscPumpData(cleanedMessage);
                                break;
                        }
                    break;
                    case 'L':

                        // For log on, pump 0 or a negative number is refused without calling the
                        // manager; otherwise ACK is sent only if AddDispenser succeeds.
                        if (dispenserid > 0)
                        {
                            if (Program.GDM.AddDispenser(dispenserid))
                            {
                                returnText = Convert.ToString(Convert.ToChar(6));
                            }
                            else
                            {
                                returnText = Convert.ToString(Convert.ToChar(21));
                            }
                        }
                        else
                        {
                            returnText = Convert.ToString(Convert.ToChar(21));
                        }

                        return returnText;
                    case 'U':

                        // For log off, the && short-circuit keeps pump 0 from ever reaching
                        // RemoveDispenser.
                        if (dispenserid > 0 && Program.GDM.RemoveDispenser(dispenserid))
                        {
                            returnText = Convert.ToString(Convert.ToChar(6));
                        }
                        else
                        {
                            returnText = Convert.ToString(Convert.ToChar(21));
                        }
                        
                        return returnText;
                    case 'S':

                        // Grade authorisation reads the pump at 1-2, the MOP digit at 3 and the
                        // grade character at 4. hoseid stays null when the pump or a hose assigned
                        // to that grade cannot be found, and Authorize is still called with that
                        // null.
                        int? hoseid = null;

                        // The lookup has its own guard so that a short body or unknown grade does
                        // not stop the authorisation attempt.
                        try
                        {
                            fuelGrade = cleanedMessage.Substring(4, 1)[0];

                            Dispenser disp = Program.GDM.getDispenser(dispenserid);

                            if(disp != null)
                            {
                                DispenserHose dispenserHose = disp.getHoseByAssignedFuelGrade(fuelGrade);

                                if(dispenserHose != null)
                                {
                                    hoseid = dispenserHose.hoseId;
                                }
                            }
                            
                        }
                        catch
                        {
                            //ignore
                        }

                        // If the MOP digit cannot be read, mopid keeps 0 and the sale is treated
                        // as credit.
                        try
                        {
                            mopid = AlteRel.Utils.ParseInt(cleanedMessage.Substring(3, 1));
                        }
                        catch
                        {
                            //ignore
                        }

                        // Only MOP digit 1 gives cash; every other value, including 0, gives
                        // credit.
                        MOPType mopType = MOPType.Credit;

                        if (mopid == 1)
                        {
                            mopType = MOPType.Cash;
                        }

                        if (Program.GDM != null && Program.GDM.Authorize(dispenserid, mopType, null, null, null, hoseid, null, null))
                        {
                            returnText = Convert.ToString(Convert.ToChar(6));
                        }
                        else
                        {
                            returnText = Convert.ToString(Convert.ToChar(21));
                        }


                        return returnText;
                    case 'P':

                        // Preset authorisation reads the MOP digit at 4 and a five-digit preset in
                        // hundredths at 8-12.
                        int? availablehoses = AlteRel.Utils.ParseInt(cleanedMessage.Substring(3, 1));

                        mopid = AlteRel.Utils.ParseInt(cleanedMessage.Substring(4, 1));
                        
                        MOPType mop = MOPType.Credit;

                        if (mopid == 1)
                        {
                            mop = MOPType.Cash;
                        }
                        
                        // Hundredths become currency units: "01250" gives 12.50 and "00000" gives
                        // 0.
                        decimal? preset = AlteRel.Utils.ParseInt(cleanedMessage.Substring(8, 5)) / 100.0M;

                        // A non-zero preset below 0.10 is refused, for example "00005" giving
                        // 0.05. A zero preset passes on to Authorize.
                        if(preset > 0.0M && preset < 0.1M)
                        {
                            returnText = Convert.ToString(Convert.ToChar(21));
                            return returnText;
                        }

                        if (Program.GDM != null && Program.GDM.Authorize(dispenserid, mop, preset, null, null, null, null, null))
                        {
                            returnText = Convert.ToString(Convert.ToChar(6));
                        }
                        else
                        {
                            returnText = Convert.ToString(Convert.ToChar(21));
                        }

                        return returnText;
                    case 'E':

                        // Pump 0 stops every pump. A pump reporting '9' (authorisation flags set,
                        // no sale flags) is deauthorised instead of stopped. Any other state is
                        // sent Stop.
                        if (dispenserid == 0)
                        {
                            if (Program.GDM != null && Program.GDM.StopAll())
                            {
                                returnText = Convert.ToString(Convert.ToChar(6));
                            }
                            else
                            {
                                returnText = Convert.ToString(Convert.ToChar(21));
                            }
                        }
                        else if (GetDispenserStatus(dispenserid, false) == '9')
                        {
                            if (Program.GDM != null && Program.GDM.Deauth(dispenserid))
                            {
                                returnText = Convert.ToString(Convert.ToChar(6));
                            }
                            else
                            {
                                returnText = Convert.ToString(Convert.ToChar(21));
                            }
                        }
                        else
                        {
                            if (Program.GDM != null && Program.GDM.Stop(dispenserid))
                            {
                                returnText = Convert.ToString(Convert.ToChar(6));
                            }
                            else
                            {
                                returnText = Convert.ToString(Convert.ToChar(21));
                            }
                        }

                        return returnText;
                    case 'G':

                        // Resume ('G'): ACK only when the manager accepts the resume for this
                        // pump.
                        if (Program.GDM != null && Program.GDM.Resume(dispenserid))
                        {
                            returnText = Convert.ToString(Convert.ToChar(6));
                        }
                        else
                        {
                            returnText = Convert.ToString(Convert.ToChar(21));
                        }

                        return returnText;
                    case 'R':

                        // Payout ('R'): ACK only when the manager's Payout for this pump succeeds.
                        if (Program.GDM != null && Program.GDM.Payout(dispenserid))
                        {
                            returnText = Convert.ToString(Convert.ToChar(6));
                        }
                        else
                        {
                            returnText = Convert.ToString(Convert.ToChar(21));
                        }

                        return returnText;
                    case 'N':

                        // Reads a MOP digit at 3, a digit at 4 and a four-digit amount at 5-8. The
                        // amount is scaled by a power of ten taken from the pump's price decimal
                        // places.
                        int mopdiscount = AlteRel.Utils.ParseInt(cleanedMessage.Substring(3, 1));
                        int preauth = AlteRel.Utils.ParseInt(cleanedMessage.Substring(4, 1));
                        int? pricedecimalplaces = Program.GDM.GetPriceDecimals(dispenserid);

                        // A pump whose price decimal places are unknown cannot have its amount
                        // scaled, so the request gets NAK.
                        if(pricedecimalplaces == null)
                        {
                            returnText = Convert.ToString(Convert.ToChar(21));
                            return returnText;
                        }

                        amount = AlteRel.Utils.ParseInt(cleanedMessage.Substring(5, 4)) * (decimal)Math.Pow(10, (double)pricedecimalplaces);

                        MOPType mopTypeDiscount = MOPType.Credit;

                        // Here digit 1 selects credit and every other value selects cash.
                        if (mopdiscount != 1)
                        {
                            mopTypeDiscount = MOPType.Cash;
                        }

                        if (Program.GDM != null && Program.GDM.Authorize(dispenserid, mopTypeDiscount, 0.0M, amount, null, null, null, null))
                        {
                            returnText = Convert.ToString(Convert.ToChar(6));
                        }
                        else
                        {
                            returnText = Convert.ToString(Convert.ToChar(21));
                        }

                        return returnText;
                    case 'M':

                        // Same layout as 'N', with a five-digit value added at 9-13. That value is
                        // passed as the fourth Authorize argument and the scaled amount as the
                        // fifth.
                        int mop2 = AlteRel.Utils.ParseInt(cleanedMessage.Substring(3, 1));
                        int preauth2 = AlteRel.Utils.ParseInt(cleanedMessage.Substring(4, 1));
                        int? pricedecimalplaces2 = Program.GDM.GetPriceDecimals(dispenserid);

                        if (pricedecimalplaces2 == null)
                        {
                            returnText = Convert.ToString(Convert.ToChar(21));
                            return returnText;
                        }

                        amount = AlteRel.Utils.ParseInt(cleanedMessage.Substring(5, 4)) * (decimal)Math.Pow(10, (double)pricedecimalplaces2);
                        decimal volume = AlteRel.Utils.ParseInt(cleanedMessage.Substring(9, 5)) * (decimal)Math.Pow(10, 2);

                        MOPType mopType2 = MOPType.Credit;

                        // As in 'N', digit 1 keeps credit and any other value selects cash.
                        if (mop2 != 1)
                        {
                            mopType2 = MOPType.Cash;
                        }

                        if (Program.GDM != null && Program.GDM.Authorize(dispenserid, mopType2, 0.0M, volume, amount, null, null, null))
                        {
                            returnText = Convert.ToString(Convert.ToChar(6));
                        }
                        else
                        {
                            returnText = Convert.ToString(Convert.ToChar(21));
                        }

                        return returnText;
                    case 'B':
                    case 'K':

                        // The reply is the request body followed by one status character per pump.
                        // Body "B00" returns "B00" plus 36 characters for pumps 1-36, while "B05"
                        // returns "B05" plus one character.
                        returnText = cleanedMessage;
                        bool extended = false;

                        if (cleanedMessage[0] == 'K')
                        {
                            extended = true;
                        }

                        if (dispenserid == 0)
                        {
                            for (byte i = 1; i <= 36; i++)
                            {
                                returnText = returnText + GetDispenserStatus(i, extended);
                            }
                        }
                        else
                        {
                            returnText = returnText + GetDispenserStatus(dispenserid, extended);
                        }

                        break;
                    case 'T':

                        // Tier digit 1 selects the credit tier; any other value selects cash.
                        int dispensertier = AlteRel.Utils.ParseInt(cleanedMessage.Substring(3, 1));
                        MOPType tiermop = MOPType.Credit;

                        if(dispensertier != 1)
                        {
                            tiermop = MOPType.Cash;
                        }

                        if (Program.GDM != null && Program.GDM.SetOperatingTier(dispenserid, tiermop))
                        {
                            returnText = Convert.ToString(Convert.ToChar(6));
                        }
                        else
                        {
                            returnText = Convert.ToString(Convert.ToChar(21));
                        }

                        return returnText;
                    case 'F':

                        // Reads the grade character at 3 and a three-digit level at 4-6, for
                        // example "050". The ratio is set per grade, not per pump, so the pump
                        // number is not passed on.
                        fuelGrade = cleanedMessage.Substring(3, 1)[0];
                        level = AlteRel.Utils.ParseInt(cleanedMessage.Substring(4,3));

                        if(Program.GDM.SetGradeBlendRatio(fuelGrade, level))
                        {
                            returnText = Convert.ToString(Convert.ToChar(6));
                        }
                        else
                        {
                            returnText = Convert.ToString(Convert.ToChar(21));
                        }

                        return returnText;
                    case 'X':

                        fuelGrade = cleanedMessage.Substring(3, 1)[0];

                        // Pump 0 sets a grade price. Any other pump maps the grade character to a
                        // PAM grade number for that pump.
                        if(dispenserid == 0)
                        {
                            mopid = AlteRel.Utils.ParseInt(cleanedMessage.Substring(4, 1));
                            
                            int priceSetDecimalPlaces = 3;

                            // The price is four digits at 7-10 read with three decimals, so "2599"
                            // becomes 2.599. level is still 0 here, because only the 'F' branch
                            // assigns it.
                            price = AlteRel.Utils.ParseInt(cleanedMessage.Substring(7, 4)) / (decimal)Math.Pow(10, (double)priceSetDecimalPlaces);
                            if (Program.GDM != null && Program.GDM.SetPrice(fuelGrade, price, mopid, level))
                            {
                                returnText = Convert.ToString(Convert.ToChar(6));
                            }
                            else
                            {
                                returnText = Convert.ToString(Convert.ToChar(21));
                            }
                        }
                        else
                        {
                            int pamgrade = AlteRel.Utils.ParseInt(cleanedMessage.Substring(4, 1));

                            // PAM grade 0 is refused before the manager is called.
                            if(pamgrade == 0)
                            {
                                returnText = Convert.ToString(Convert.ToChar(21));
                            }
                            else if (Program.GDM != null && Program.GDM.SetGradeMap(dispenserid, fuelGrade, pamgrade))
                            {
                                returnText = Convert.ToString(Convert.ToChar(6));
                            }
                            else
                            {
                                returnText = Convert.ToString(Convert.ToChar(21));
                            }
                        }


                        return returnText;
                    case 'A':

                        // Sale data is only given for pumps 1-96.
                        if (dispenserid > 96 || dispenserid == 0)
                        {
                            returnText = Convert.ToString(Convert.ToChar(21));
                        }
                        else if (Program.GDM != null)
                        {
                            char status = GetDispenserStatus(dispenserid, true);

                            // The reply starts with the command letter and the two-digit pump from
                            // the request.
                            returnText = cleanedMessage.Substring(0, 3);

                            // For a pump in the SaleReady state ('3'), the reply adds product,
                            // MOP, volume and amount each times 1000 as eight digits, a sale-type
                            // "0", price times 1000 as four digits and a tier "0". The int cast
                            // truncates, so volume 12.3456 gives 12345, sent as "00012345".
                            if (status == '3')
                            {
                                returnText += Program.GDM.GetDispensedProduct(dispenserid);
                                returnText += Program.GDM.GetDispenserMop(dispenserid);

                                int scaled = (int)(Program.GDM.GetSaleVolume(dispenserid) * (decimal)Math.Pow(10, 3));
                                returnText += scaled.ToString("00000000");

                                scaled = (int)(Program.GDM.GetSaleAmount(dispenserid) * (decimal)Math.Pow(10, 3));
                                returnText += scaled.ToString("00000000");
                                returnText += "0"; //Sale Type

                                scaled = (int)(Program.GDM.GetSalePrice(dispenserid) * (decimal)Math.Pow(10, 3));
                                returnText += scaled.ToString("0000");
                                returnText += "0"; //Price Tier
                            }
                            else
                            {
                                // For any other state, ten zeros take the place of the leading
                                // fields, followed by the amount as eight digits and six zeros.
                                returnText += "0000000000";

                                int scaled = (int)(Program.GDM.GetSaleAmount(dispenserid) * (decimal)Math.Pow(10, 3));
                                returnText += scaled.ToString("00000000");
                                returnText += "000000"; //Sale Type & Price Tier
                            }
                        }
                        else
                        {
                            returnText = Convert.ToString(Convert.ToChar(21));
                        }

                        break;
                    case 'C':

                        // Reads the grade character at 3 and a key digit at 4. A known pump with
                        // no hose for that grade gets an unframed NAK. An unknown pump gets only
                        // the echoed body.
                        fuelGrade = cleanedMessage.Substring(3, 1)[0];
                        int key = AlteRel.Utils.ParseInt(cleanedMessage.Substring(4, 1));

                        returnText = cleanedMessage;
                        Dispenser totalsDispenser = Program.GDM.getDispenser(dispenserid);

                        if (totalsDispenser != null)
                        {
                            DispenserHose gradeHose = totalsDispenser.getHoseByAssignedFuelGrade(fuelGrade);

                            if(gradeHose == null)
                            {
                                returnText = Convert.ToString(Convert.ToChar(21));
                                return returnText;
                            }

                            decimal volumeTotal = gradeHose.volumeTotal;
                            decimal amountTotal = gradeHose.cashTotal + gradeHose.creditTotal;

                            // Key 0 sums the cash and credit totals, 1 takes cash only and 2 takes
                            // credit only; any other key keeps the summed default.
                            switch (key)
                            {
                                case 0:
                                    amountTotal = gradeHose.cashTotal + gradeHose.creditTotal;
                                    break;
                                case 1:
                                    amountTotal = gradeHose.cashTotal;
                                    break;
                                case 2:
                                    amountTotal = gradeHose.creditTotal;
                                    break;
                            }

                            decimal scalingPrice = gradeHose.cashPrice;

                            // Key 2 reports the credit price; key 0, key 1 and any other key
                            // report the cash price.
                            switch (key)
                            {
                                case 1:
                                    scalingPrice = gradeHose.cashPrice;
                                    break;
                                case 2:
                                    scalingPrice = gradeHose.creditPrice;
                                    break;
                            }

                            // Each value is scaled by the pump's decimal places (3, 2 and 3 when
                            // unset) and rounded. For example, volume 1234.5678 with 3 places
                            // becomes 1234568, sent as "0001234568". The single "0" between amount
                            // and price is a fixed field.
                            returnText += ScalePer(volumeTotal, totalsDispenser.volumeDecimalPlaces ?? 3).ToString("0000000000");
                            returnText += ScalePer(amountTotal, totalsDispenser.amountDecimalPlaces ?? 2).ToString("0000000000");
                            returnText += "0";
                            returnText += ScalePer(scalingPrice, totalsDispenser.priceDecimalPlaces ?? 3).ToString("0000");
                        }

                        break;
                    case 'W':

                        // Only pumps flagged as blenders answer; a missing or non-blender pump
                        // gets NAK. The reply is the body plus the high and low product volumes,
                        // each times 1000 as ten digits.
                        Dispenser dispenserw = Program.GDM.getDispenser(dispenserid);

                        if(dispenserw == null || (dispenserw != null && !dispenserw.blender))
                        {
                            returnText = Convert.ToString(Convert.ToChar(21));
                        }
                        else
                        {
                            returnText = cleanedMessage;
                            returnText += (dispenserw.highproductvolume * (decimal)Math.Pow(10, 3)).ToString("0000000000");
                            returnText += (dispenserw.lowproductvolume * (decimal)Math.Pow(10, 3)).ToString("0000000000");
                        }

                        break;
                    case 'H':

                        // Uses the same blender check as 'W' and, on success, only echoes the
                        // body.
                        Dispenser dispenserh = Program.GDM.getDispenser(dispenserid);

                        if (dispenserh == null || (dispenserh != null && !dispenserh.blender))
                        {
                            returnText = Convert.ToString(Convert.ToChar(21));
                        }
                        else
                        {
                            returnText = cleanedMessage;
                        }

                        break;
                    default:
                        // An unknown command letter gets an unframed NAK.
                        returnText = Convert.ToString(Convert.ToChar(21));
                        return returnText;
                }

                // Only replies that break out of the switch reach this point and are framed.
                returnText = PrepareMessage(returnText);
                return returnText;
            }
            catch (Exception)
            {
                // Any exception, including a body too short for a Substring, becomes an unframed
                // NAK.
                returnText = Convert.ToString(Convert.ToChar(21));
                return returnText;
            }
        }

        /// <summary>
        /// The check byte is the XOR of the body and ETX without STX, the same range that
        /// GetCoreMessage checks on incoming frames.
        /// </summary>
        private static string PrepareMessage(string message)
        {
            try
            {
                message = Convert.ToChar(2) + message + Convert.ToChar(3);

                // ASCIIEncoding turns any non-ASCII character into '?' before the XOR is taken.
                byte lrc = CalculateLRC(new ASCIIEncoding().GetBytes(message.Substring(1)));

                message += Convert.ToChar(lrc);

                return message;
            }
            catch (Exception ex)
            {
                // A failure yields a bare NAK instead of a frame.
                return Convert.ToString(Convert.ToChar(21));
            }
        }

        /// <summary>
        /// Converts a decimal to a whole count of its smallest unit, rounding halves away from
        /// zero. For example, 2.5995 with 3 places is 2599.5, which rounds to 2600.
        /// </summary>
        private static long ScalePer(decimal value, int decimalPlaces)
        {
            return (long)Math.Round(
                value * (decimal)Math.Pow(10, decimalPlaces),
                0,
                MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Only empties the manager's Grades collection; nothing else is reset here.
        /// </summary>
        private static void ResetPAM()
        {
            if(Program.GDM != null)
            {
                Program.GDM.Grades.Clear();
            }
        }

        /// <summary>
        /// Returns the body between STX and the first ETX when the character after that ETX equals
        /// the XOR of everything from after STX through ETX. Otherwise it returns an empty string.
        /// For example, frame STX "A" ETX 0x42 passes and yields "A".
        /// </summary>
        private static string GetCoreMessage(string message)
        {
            try
            {
                string retVal = string.Empty;

                // Substring(1, Length - 2) skips STX and the final check byte, so the XOR covers
                // the body and ETX.
                byte lrc = CalculateLRC(new ASCIIEncoding().GetBytes(message.Substring(1, message.Length - 2)));
                // With no ETX present, IndexOf gives -1 and the first character of the frame is
                // compared instead.
                byte lrc2 = Convert.ToByte(message[message.IndexOf(Convert.ToChar(3)) + 1]);

                if (lrc == lrc2)
                {
                    retVal = message.Substring(1, message.IndexOf(Convert.ToChar(3)) - 1);
                }

                return retVal;
            }
            catch (Exception ex)
            {
                // Any failure, for example a frame shorter than two characters, gives the empty
                // string that leads the caller to send NAK.
                return string.Empty;
            }
        }

        /// <summary>
        /// XOR of all the bytes. Seeding with the first byte equals starting from zero, so an empty
        /// array gives 0. For example, 'A' (0x41) then ETX (0x03) gives 0x42.
        /// </summary>
        private static byte CalculateLRC(byte[] bytes)
        {
            byte lrc = 0;
            bool first = true;

            foreach (byte val in bytes)
            {
                if (first)
                {
                    lrc = val;
                    first = false;
                }
                else
                {
                    lrc = (byte)(lrc ^ val);
                }
            }

            return lrc;
        }

        /// <summary>
        /// Maps a pump's flags to one status character: '6' for no manager or unknown pump, '0' for
        /// a pump not logged on or any exception. Logged-on pumps are checked in this order:
        /// Stopped '8', SaleReady '3', fuel flowing or sale in progress '2', either authorisation
        /// flag '9', OffHook '5', otherwise '1'. A stopped pump with a sale ready therefore still
        /// reports '8'.
        /// </summary>
        private static char GetDispenserStatus(int dispenserid, bool extended)
        {
            try
            {
                if (Program.GDM == null)
                {
                    return '6';
                }
                Dispenser disp = Program.GDM.getDispenser(dispenserid);

                if (disp == null)
                {
                    return '6';
                }

                if (disp.LoggedOn)
                {
                    if (disp.Stopped)
                    {
                        return '8';
                    }
                    else if(disp.SaleReady)
                    {
                        return '3';
                    }
                    else if (disp.FuelFlowing || disp.SaleInProgress)
                    {
                        return '2';
                    }
                    else if (disp.Authorization_Enabled || disp.Authorization_Received)
                    {
                        return '9';
                    }
                    else if (disp.OffHook)
                    {
                        return '5';
                    }
                    else
                    {
                        return '1';
                    }
                }

                return '0';
            }
            catch (Exception ex)
            {
                return '0';
            }
        }

        private static string HandleCustomerActionStatus(string message)
        {
            try
            {
                if (Program.GDM != null)
                {
                    int dispid = AlteRel.Utils.ParseInt(message.Substring(4, 2));
                    
                    Dispenser disp = Program.GDM.getDispenser(dispid);

                    string retVal = "@030";

                    if(disp != null)
                    {
                        retVal += string.Format("{0:00}", dispid);
                        retVal += "0"; //MOP type (no longer used)
                        retVal += "0"; //MOP selection status
                        if (disp.SaleHose == 0)
                        {
                            retVal += "0"; //Preset Amount 0: C 1: P
                        }
                        else
                        {
                            retVal += "1";
                        }

                        retVal += disp.OffHook ? "1" : "0"; //Nozzle status
                        retVal += disp.CustomerMadeSelection.ToString(); //Has preselected fuel grade
                        retVal += (disp.SaleHose).ToString(); //Selected fuel grade

                        return retVal;
                    }
                    else
                    {
                        return "@032";
                    }
                }
                else
                {
                    return "@032";
                }
            }
            catch
            {
                return "@031";
            }
        }

        private static string SetPriceDiscount(string message)
        {
            try
            {
                if (Program.GDM != null)
                {
                    int dispid = AlteRel.Utils.ParseInt(message.Substring(4, 2));
                    Dispenser disp = Program.GDM.getDispenser(dispid);

                    if (disp != null)
                    {
                        /*
                         * mop (0: All, 1-6: MOP)
                         * all (0: Don't apply to all dispenserIDs [individual], 1: Apply to all dispenserIDs)
                         * cash (1: Enable Discount, 2: Disable Discount)
                         * radio (1-3)
                         * speaker (1-2)
                         * multi-hose (1-2)
                         */

                        int mop = message[6] - 48;
                        // Each option is one character turned into a digit by subtracting 48, the
                        // code of '0'. So '3' gives 3, and any non-digit falls outside every range
                        // below.
                        int all = message[7] - 48;
                        int cash = message[8] - 48;
                        int radio = message[9] - 48;
                        int speaker = message[10] - 48;
                        int multiHose = message[11] - 48;
                        
                        // One out-of-range option rejects the whole request with "@082" before the
                        // manager is called.
                        if(mop < 0 || mop > 6 || all < 0 || all > 1 || cash < 1 || cash > 2 || radio < 1 || radio > 3 || speaker < 1 || speaker > 2 || multiHose < 1 || multiHose > 2)
                        {
                            return "@082";
                        }

                        int[] amount = new int[12];

                        // Six four-digit amounts, or twelve when mop is 5 or 6, are read starting
                        // at position 12. A missing or unreadable group is stored as 0 rather than
                        // failing the request.
                        int loops = 6;

                        if (mop > 4)
                        {
                            loops = 12;
                        }

                        int pos = 12;
                        int amounts = 0;
                        
                        for (int i = 0; i < loops; i++)
                        {
                            try
                            {
                                amount[amounts] = AlteRel.Utils.ParseInt(message.Substring(pos, 4));
                            }
                            catch (Exception ex)
                            {
                                amount[amounts] = 0;
                            }

                            amounts++;
                            pos += 4;
                        }

                        // Cash option 2 disables discount pricing and 1 enables it. The call
                        // passes true as its second argument, where CancelPriceDiscount passes
                        // false.
                        bool enable = true;

                        if(cash == 2)
                        {
                            enable = false;
                        }

                        if (Program.GDM.EnableDisableDiscountPrices(dispid, true, enable))
                        {
                            return "@080";
                        }
                        else
                        {
                            return "@082";
                        }
                    }
                    else
                    {
                        return "@082";
                    }
                }
                else
                {
                    return "@082";
                }
            }
            catch
            { }

            // Reached only after an exception inside the try.
            return "@081";
        }

        private static string RequestMiscPumpData(string message)
        {
            try
            {
                if (Program.GDM != null)
                {
                    string retVal = "@110";
                    int dispid = AlteRel.Utils.ParseInt(message.Substring(4, 2));

                    Dispenser disp = Program.GDM.getDispenser(dispid);

                    if (disp != null)
                    {
                        retVal += string.Format("{0:00}", dispid);

                        //Add Misc Pump Data
                        int price = 2514;
                        int amount = 123198;
                        int preset = 0;
                        int status = 0;
                        int grade = 10;
                        int mopType = 1;
                        // Decimal places are sent plus one, so two amount places are sent as "03".
                        // A null count stays null, and string.Format writes it as an empty string.
                        int? amountDecimalPlaces = disp.amountDecimalPlaces + 1;
                        int volumeDecimal = 0;
                        // Volume decimals are coded: 3 places gives 1, 2 places gives 2, anything
                        // else gives 0.
                        if (disp.volumeDecimalPlaces == 3)
                        {
                            volumeDecimal = 1;
                        }
                        else if (disp.volumeDecimalPlaces == 2)
                        {
                            volumeDecimal = 2;
                        }

                        int? priceDecimalPlaces = disp.priceDecimalPlaces + 1;
                        int multihose = 1;
                        int priceSet = 0;

                        retVal += string.Format("{0:0000}{1:000000}{2:00000000}{3:0000}{4:00}{5:00}{6:00}{7:00}{8:00}{9:00}{10:00}", price, amount, preset, status, grade, mopType, amountDecimalPlaces, volumeDecimal, priceDecimalPlaces, multihose, priceSet);

                        return retVal;
                    }
                    else
                    {
                        return "@112";
                    }
                }
                else
                {
                    return "@112";
                }
            }
            catch (Exception e)
            {
                return "@111";
            }
        }

        private static string RequestSuperPumpTotals(string message)
        {
            try
            {
                if (Program.GDM != null)
                {
                    string retVal = "@100";
                    int dispid = AlteRel.Utils.ParseInt(message.Substring(4, 2));

                    Dispenser disp = Program.GDM.getDispenser(dispid);
                    
                    if(disp != null)
                    {
                        retVal += string.Format("{0:00}", dispid);
                        
                        //Add Super Pump Totals
                        string productData = "";
                        int validHoses = 0;

                        for (int hoseid = 0; hoseid < General.MAX_HOSES; hoseid++)
                        {
                            uint addsale = 0;
                            uint addvol = 0;
                            uint disccash = 0;
                            uint disccredit = 0;

                            ulong discountCash = 0;
                            ulong discountCredit = 0;
                            ulong displayTotal = 0;
                            char tag = '0';

                            if (addsale != 0 || addvol != 0)
                            {
                                validHoses++;

                                if (tag == '\0')
                                {
                                    productData += "/";
                                }
                                else
                                {
                                    productData += tag;
                                }

                                productData += string.Format("{0:0000000000}", displayTotal);
                                productData += string.Format("{0:0000000000}", discountCash + discountCredit);

                                if (disp.isDiscountEnabled)
                                {
                                    productData += string.Format("{0:0000}", disccredit);
                                    productData += string.Format("{0:0000}", disccash);
                                }
                                else
                                {
                                    productData += string.Format("{0:0000}", addvol);
                                    productData += string.Format("{0:0000}", addsale);
                                }
                            }
                        }

                        if(validHoses != 0)
                        {
                            retVal += string.Format("{0}{1}", validHoses, productData);

                            return retVal;
                        }
                    }
                }
                return "@102";
            }
            catch (Exception e)
            {
                return "@101";
            }
        }

        private static string SetOrGetPriceChangeDelay(string message)
        {
            try
            {
                if (Program.GDM != null)
                {
                    string retVal = "@120";
                    int dispid = AlteRel.Utils.ParseInt(message.Substring(4, 2));
                    bool setPriceChangeDelay = false;

                    if (message[6] == '1')
                    {
                        setPriceChangeDelay = true;
                    }
                    else if (message[6] == '2')
                    {
                        setPriceChangeDelay = false;
                    }
                    else
                    {
                        return "@122";
                    }

                    if (setPriceChangeDelay)
                    {
                        bool setEnablePriceChangeDelay = false;

                        if (message[7] == '1')
                        {
                            setEnablePriceChangeDelay = true;
                        }
                        else if (message[7] == '2')
                        {
                            setEnablePriceChangeDelay = false;
                        }
                        else
                        {
                            return "@122";
                        }

                        // Pump 0 applies the setting to pumps 1-16. Unknown pumps are skipped, and
                        // the reply still ends in '1'.
                        if (dispid == 0)
                        {
                            for (int i = 0; i < 16; i++)
                            {
                                Dispenser disp = Program.GDM.getDispenser(i + 1);
                                if (disp != null)
                                    disp.isPriceDelayEnabled = setEnablePriceChangeDelay;
                            }
                        }
                        else
                        {
                            Dispenser disp = Program.GDM.getDispenser(dispid);
                            if (disp != null)
                                disp.isPriceDelayEnabled = setEnablePriceChangeDelay;
                        }
                        // The set reply is "@120", the two-digit pump and '1'.
                        retVal += string.Format("{0:00}1", dispid);
                    }
                    else
                    {
                        // The report reply is "@120", the pump and '2', followed by one character
                        // per pump: '1' for on, '2' for off or unknown.
                        retVal += string.Format("{0:00}2", dispid);
                        if (dispid == 0)
                        {
                            for (int i = 0; i < 16; i++)
                            {
                                bool delayEnabled = false;
                                Dispenser disp = Program.GDM.getDispenser(i + 1);
                                if (disp != null && disp.isPriceDelayEnabled)
                                    delayEnabled = true;

                                if (delayEnabled)
                                {
                                    retVal += "1";
                                }
                                else
                                {
                                    retVal += "2";
                                }
                            }

                            // Pumps 17-24 are always reported as '2', so a pump-0 report carries
                            // 24 flags.
                            for (int i = 16; i < 24; i++)
                            {
                                retVal += "2";
                            }
                        }
                        else
                        {
                            bool delayEnabled = false;
                            Dispenser disp = Program.GDM.getDispenser(dispid);
                            if (disp != null && disp.isPriceDelayEnabled)
                                delayEnabled = true;

                            if (delayEnabled)
                            {
                                retVal += "1";
                            }
                            else
                            {
                                retVal += "2";
                            }
                        }
                    }

                    return retVal;
                }

                return "@122";
            }
            catch (Exception e)
            {
                return "@121";
            }
        }

        private static string CancelPriceDiscount(string message)
        {
            try
            {
                int dispid = AlteRel.Utils.ParseInt(message.Substring(4, 2));

                if (Program.GDM != null && Program.GDM.EnableDisableDiscountPrices(dispid, false, true))
                    return "@090";
                else
                    return "@092";
            }
            catch (Exception e)
            {
                return "@091";
            }
        }

        /// <summary>
        /// Needs at least 20 body characters. It reads the pump at 4-5, the MOP at 7 ('1' for cash,
        /// anything else credit), a six-digit preset at 8-13 and six grade flags at 14-19.
        /// </summary>
        private static string HandleMHL(string message)
        {
            try
            {
                if(message.Length >= 20)
                {
                    if(Program.GDM != null)
                    {
                        int dispid = AlteRel.Utils.ParseInt(message.Substring(4, 2));
                        int mopDigit = message[7] - 48;
                        MOPType mop = MOPType.Cash;

                        if (mopDigit != 1)
                        {
                            mop = MOPType.Credit;
                        }
                        
                        int preset = AlteRel.Utils.ParseInt(message.Substring(8, 6));
                        int allowedgrades = 0;
                        byte val = 0x01;

                        // Each '1' flag sets one bit, with the first flag as the lowest bit:
                        // "101001" gives 1 + 4 + 32 = 37.
                        for(int i = 14; i < 20; i++)
                        {
                            if (message[i] == '1')
                            {
                                allowedgrades |= val;
                            }

                            val <<= 1;
                        }

                        // The grade bits are the seventh Authorize argument, and the hose argument
                        // is 0. "@020" means the request was accepted. A refusal, a short body or
                        // a missing manager gives "@022", and an exception gives "@021".
                        if (Program.GDM.Authorize(dispid, mop, preset, 0.0M, 0.0M, 0, allowedgrades, null))
                        {
                            return "@020";
                        }
                    }
                }

                return "@022";
            }
            catch
            {
                return "@021";
            }
        }
    }
}
