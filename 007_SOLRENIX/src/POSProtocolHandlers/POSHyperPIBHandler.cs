/*
 * Answers single-character POS commands. ProcessMessage strips an optional STX…ETX frame and
 * checks its XOR check byte in GetCoreMessage. It then dispatches on the first character of the
 * body to one handler per command letter, and re-frames the reply in BuildResponse when the
 * request was framed. Handlers read fields at fixed character offsets, most often a two-digit pump
 * number at offsets 1–2, and read or change state through Program.GDM. Most replies begin with the
 * command letter, or are a lone ACK or NAK. Numbers travel as zero-padded scaled integers: volumes
 * and unit prices ×1000, money amounts ×100 in totalizers and preset limits.
 */
using System;
using AlteRel;
using SOLRENIX.Enums;
using SOLRENIX.Models;
using System.Text;

namespace SOLRENIX.POSProtocolHandlers
{
    /// <summary>
    /// Holds no state of its own. Every handler is stateless apart from what it reads or writes on
    /// Program.GDM, and each returns the reply text that ProcessMessage passes on.
    /// </summary>
    public static class POSHyperPIBHandler
    {
        /// <summary>
        /// Protocol control characters: ACK and NAK are one-character replies, and STX and ETX mark
        /// the start and end of a framed message.
        /// </summary>
        private const char Ack = '\u0006';
        private const char Nak = '\u0015';
        private const char Stx = '\u0002';
        private const char Etx = '\u0003';

        /// <summary>
        /// Entry point for one received message. An unknown command letter leaves the default NAK
        /// in place, and BuildResponse returns a lone NAK unframed. The channel argument is not
        /// read by any of the shown code.
        /// </summary>
        public static string ProcessMessage(string message, POSChannel pc)
        {
            bool framedRequest = false;
            string response = Nak.ToString();

            try
            {
                // Framing is judged on the raw input, so a framed request gets a framed reply;
                // lone ACK/NAK replies are the exception.
                framedRequest = IsFramedMessage(message);
                string core = GetCoreMessage(message);
                // A body that failed its check byte comes back empty from GetCoreMessage and is
                // answered here with a bare NAK, before BuildResponse is reached.
                if (string.IsNullOrWhiteSpace(core))
                    return response;

                // 1. Grade Management & Queries
                switch (core[0])
                {
                    case 'a': response = HandleGradeUnitPrice(core); break;       // Read/Write Grade Unit Price
                    case 'A': response = HandleReadPumpSalesValues(core); break; // Read Pump Sale Values
                    case 'B': response = HandleReadPumpStatus(core); break;      // Read Pump Status
                    case 'b': response = HandleReadSystemPumpStatus(core); break; // Read System Pump Status
                    case 'C': response = HandleReadPumpGradeTotalizers(core); break; // Read Pump Grade Totalizers
                    case 'c': response = HandleGradesInTank(core); break;       // Read Grades in Tank
                    case 'D': response = HandleReadFuelingPointProductSelection(core); break; // Read Fueling Point Product Selection
                    case 'd': response = HandleTanksAtPumpPositions(core); break; // Read Tanks at Pump Positions
                    case 'E': response = HandlePumpStopDeauthorize(core); break;  // Pump Stop/Deauthorize
                    
                    // 2. Grade Mapping and Blending
                    case 'e': response = HandleBlendRatiosGrades6To9(core); break;  // Read/Write Blend Ratios (Grades 6-9)
                    case 'F': response = HandleGradeMapping(core); break;        // Read All Grade Mappings
                    case 'f': response = HandlePreCutOff(core); break;          // Read/Write Pre-Cutoff Volume
                    
                    // 3. Pump Control
                    case 'G': response = HandlePumpStart(core); break;          // Pump Start
                    case 'g': response = HandleGradesAtPump(core); break;       // Read/Write Grades at Pump
                    case 'h': response = HandlePumpAutoAuthorizeOption(core); break; // Read/Write Pump Auto-Authorize Option
                    
                    // 4. System Config & Meta
                    case 'I': response = HandleHyperPIBCommandSet(); break;     // Command Set
                    case 'i': response = HandleReadPumpConfigurationData(core); break; // Read Pump Configuration
                    case 'J': response = HandleWriteFuelingPointUnitDiscountsWhole(core); break; // Write Fueling Point Unit Discounts (Whole)
                    case 'j': response = HandleSaleOption(core); break;         // Read/Write Sale Option
                    case 'K': response = HandleWriteFuelingPointUnitDiscountsFractional(core); break; // Write Fueling Point Unit Discounts (Fractional)
                    case 'k': response = HandlePumpAutoPayOption(core); break;  // Read/Write Pump Auto-Pay Option
                    case 'L': response = HandleAuthorizeFleetSaleWithUnitPriceBlanking(core); break; // Authorize Fleet Sale
                    case 'l': response = HandleGradePositionOption(core); break; // Read/Write Grade Position Option
                    case 'm': response = HandleWriteRemoteDispenserModeControl(core); break; // Write Remote Dispenser Mode Control
                    case 'N': response = HandleSetNumberOfPumpsPricingModeAllStart(core); break; // Set Number Of Pumps
                    case 'n': response = HandleReadAuthorizeErrorCode(core); break; // Read Authorize Error Code
                    case 'o': response = HandleSetPriorityPolling(core); break; // Enable/Disable Priority Polling

                    // 5. Sales & Presets
                    case 'P': response = HandleAuthorizePresetSale(core); break; // Authorize Preset Sale
                    case 'p': response = HandleReadPumpTotalizersPump329(core); break; // Read Pump Totalizers (Pump 329+)
                    case 'q': response = HandlePumpUnitPriceTierLevel(core); break; // Pump Unit Price Tier Level
                    case 'R': response = HandlePayout(core); break;             // Payout
                    case 'r': response = HandleSetReleaseInterlock(core); break; // Set/Release Interlock
                    case 'S': response = HandleFillup(core); break;             // Fillup
                    case 's': response = HandleAuthorizePresetInterlock(core); break; // Authorize Preset Interlock
                    case 'T': response = ReturnAck(); break;                    // Aux Pump Output (Ack)
                    case 't': response = HandleAuthorizeFillupInterlock(core); break; // Authorize Fillup Interlock
                    case 'U': response = HandleModifyFPDeliveryLimit(core); break; // Modify Fueling Point Delivery Limit
                    case 'u': response = HandlePayoutTicketSequence(core); break; // Payout Ticket Sequence
                    case 'v': response = HandleEnhancedReadPumpSaleValues(core); break; // Enhanced Read Pump Sale Values
                    case 'w': response = HandleReadHyperPIBFirmwareID(); break; // Read HyperPIB Firmware ID
                    case 'X': response = HandleGradeUnitPriceOrMap(core); break; // Write Grade Unit Price/ Map
                }

                // Every handler reply, including fixed ones such as "m1", goes through
                // BuildResponse so that framing matches the request.
                return BuildResponse(response, framedRequest);
            }
            catch (Exception)
            {
                return Nak.ToString();
            }
        }

        /// <summary>
        /// Command 'b'. For "b" or "b00" it returns "b" followed by one status character for each
        /// of pumps 1–48. For "b05" it returns "b05" plus pump 5's status character. Because of the
        /// length check, a bare "b" is read as pump 0 rather than failing.
        /// </summary>
        private static string HandleReadSystemPumpStatus(string message)
        {
            try
            {
                int pumpID = message.Length >= 3 ? Utils.ParseInt(message.Substring(1, 2)) : 0;
                string response = "b";
                if (pumpID == 0)
                {
                    for (int i = 1; i <= 48; i++)
                        response += GetDispenserStatus(i);
                }
                else
                {
                    response += pumpID.ToString("00");
                    response += GetDispenserStatus(pumpID);
                }
                return response;
            }
            catch { return Nak.ToString(); }
        }

        /// <summary>
        /// Command 'a'. A request whose last character is 'a' is a read; anything else is a write.
        /// Field layout: [1] grade character, [2] hose digit used as the index into the price
        /// arrays, [3] '1' for cash and anything else for credit. A read of 1.259 replies "a1259";
        /// a price of 10 or more yields more than four digits.
        /// </summary>
        private static string HandleGradeUnitPrice(string message)
        {
            if (Program.GDM == null) return Nak.ToString();
            try
            {
                // A bare "a" also ends in 'a'. It takes the read path, fails on message[1], and is
                // answered with NAK by the outer catch.
                if (message[message.Length - 1] == 'a') // Read
                {
                    char grade = message[1];
                    int hose = Utils.ParseInt(message[2].ToString());
                    string cashOrCredit = message[3].ToString();
                    FuelGrade fuelGrade = Program.GDM.getFuelGrade(grade);
                    if (fuelGrade == null) return Nak.ToString();
                    decimal price = 0;
                    if (cashOrCredit[0] == '1')
                        price = fuelGrade.cashprice[hose];
                    else
                        price = fuelGrade.creditprice[hose];
                    return "a" + (price * 1000).ToString("0000");
                }
                else // Write
                {
                    try
                    {
                        char grade = message[1];
                        int hose = Utils.ParseInt(message[2].ToString());
                        int paymentType = Utils.ParseInt(message[3].ToString());
                        // The four digits at offsets 4–7 are thousandths: "a1211259" sets grade
                        // '1', hose 2, payment type 1 to 1.259. The reply is "a1" if GDM accepts
                        // the price, else "a0".
                        decimal unitPrice = Utils.ParseDecimal(message.Substring(4, 4)) / 1000;
                        return Program.GDM.SetPrice(grade, unitPrice, paymentType, hose) ? "a1" : "a0";
                    }
                    catch { return "a0"; }
                }
            }
            catch (Exception)
            {
                return Nak.ToString();
            }
        }

        /// <summary>
        /// Command 'A', "ApprR" where pp is the pump and R is the reset digit. The reset digit is
        /// only echoed back in the reply; nothing in this method acts on it.
        /// </summary>
        private static string HandleReadPumpSalesValues(string message)
        {
            if (Program.GDM == null) return Nak.ToString();
            try
            {
                int pumpID = Utils.ParseInt(message.Substring(1, 2));
                int resetOption = Utils.ParseInt(message.Substring(3, 1));

                // 1=Zero Sales Data, 2=Do Not Zero Sales Data
                // Response: A, PumpID(2), SaleHose, Reset(1), Volume(8), Amount(8), Price(5), PriceType(1)
                int volume, amount, price;
                string response = "A" + pumpID.ToString("00");
                int saleHose = Program.GDM.GetSaleHose(pumpID);

                response += saleHose.ToString() + resetOption.ToString();

                // Scaling by 1000 and casting to int truncates. A volume of 12.3456 becomes 12345
                // and is sent as "00012345".
                volume = (int)(Program.GDM.GetSaleVolume(pumpID) * (decimal)Math.Pow(10, 3));
                response += volume.ToString("00000000");

                amount = (int)(Program.GDM.GetSaleAmount(pumpID) * (decimal)Math.Pow(10, 3));
                response += amount.ToString("00000000");

                // Price takes five digits, so 1.259 is sent as "01259".
                price = (int)(Program.GDM.GetSalePrice(pumpID) * (decimal)Math.Pow(10, 3));
                response += price.ToString("00000");

                response += "0"; // ppUnitPriceType
                return response;
            }
            catch (Exception)
            {
                return Nak.ToString();
            }
        }

        /// <summary>
        /// Command 'B'. The whole request is echoed and status characters are appended: 48 of them
        /// for pump 00, otherwise one. A request shorter than three characters throws in Substring
        /// and gets NAK.
        /// </summary>
        private static string HandleReadPumpStatus(string message)
        {
            try
            {
                string response = message;
                int pumpID = Utils.ParseInt(message.Substring(1, 2));
                if (pumpID == 0)
                {
                    for (int i = 1; i <= 48; i++)
                        response += GetDispenserStatus(i);
                }
                else
                {
                    response += GetDispenserStatus(pumpID);
                }
                return response;
            }
            catch (Exception) { return Nak.ToString(); }
        }

        /// <summary>
        /// Command 'C', "Cpphl" with pump, hose and level. The reply is C pp h l, then "0", an
        /// 8-digit volume ×1000, "0", a 10-digit money amount ×100, and "00000". Level 1 reports
        /// the cash total, 2 the credit total, and any other digit their sum. For example, cash
        /// 1234.56 plus credit 100.00 at level 0 gives "0000133456". Any exception here is answered
        /// with ACK rather than NAK.
        /// </summary>
        private static string HandleReadPumpGradeTotalizers(string message)
        {
            try
            {
                int pump = Utils.ParseInt(message.Substring(1, 2));
                int hose = Utils.ParseInt(message.Substring(3, 1));
                int level = Utils.ParseInt(message.Substring(4, 1));
                // The GDM null check comes after field parsing, so a short request fails in
                // Substring first and lands in the ACK catch.
                if (Program.GDM == null) return Nak.ToString();
                Dispenser ds = Program.GDM.getDispenser(pump);
                if (ds == null) return Nak.ToString();
                DispenserHose dh = ds.getHose(hose);
                if (dh == null) return Nak.ToString();
                string response = "C" + pump.ToString("00") + hose.ToString() + level.ToString();
                response += "0";
                int val = (int)(dh.volumeTotal * (decimal)Math.Pow(10, 3));
                response += val.ToString("00000000");
                response += "0";
                int amt = 0;
                switch (level)
                {
                    case 1: amt = (int)(dh.cashTotal * (decimal)Math.Pow(10, 2)); break;
                    case 2: amt = (int)(dh.creditTotal * (decimal)Math.Pow(10, 2)); break;
                    default: amt = (int)((dh.cashTotal + dh.creditTotal) * (decimal)Math.Pow(10, 2)); break;
                }
                response += amt.ToString("0000000000");
                response += "00000";
                return response;
            }
            catch (Exception) { return Ack.ToString(); }
        }

        /// <summary>
        /// Command 'c'. The request "cc", after trimming, reads the nine tank grades. Any other
        /// request writes them from the nine digits after 'c'.
        /// </summary>
        private static string HandleGradesInTank(string message)
        {
            try
            {
                if (Program.GDM == null) return Ack.ToString();
                if (message.Trim() == "cc") // Reading grades
                {
                    string response = "c";
                    for (int i = 0; i < 9; i++)
                        response += GetStandardBlendingTankGrade(Program.GDM.tankconfiguration[i], i);
                    return response;
                }
                else
                {
                    try
                    {
                        for (int i = 0; i < 9; i++)
                        {
                            int grade = Utils.ParseInt(message[i + 1].ToString());
                            // Digits are range-checked one tank at a time. On the first digit
                            // outside 1–5 the reply is "c0", and tanks earlier in the message keep
                            // the values already written to them.
                            if (grade < 1 || grade > 5) return "c0";
                            Program.GDM.tankconfiguration[i] = grade;
                        }
                        return "c1";
                    }
                    catch { return "c0"; }
                }
            }
            catch { return Ack.ToString(); }
        }

        /// <summary>
        /// Command 'D'. The reply is "D" + two-digit pump + the dispenser's current sale hose +
        /// that hose's grade character + "0". An unknown pump, missing hose or hose without a grade
        /// yields ACK.
        /// </summary>
        private static string HandleReadFuelingPointProductSelection(string message)
        {
            try
            {
                if (Program.GDM == null) return Nak.ToString();
                int id = Utils.ParseInt(message.Substring(1, 2));
                Dispenser d = Program.GDM.getDispenser(id);
                if (d == null) return Ack.ToString();
                DispenserHose dh = d.getHose(d.SaleHose);
                if (dh == null || dh.assignedFuelGrade == null) return Ack.ToString();
                return "D" + id.ToString("00") + d.SaleHose.ToString() + dh.assignedFuelGrade.grade + "0";
            }
            catch { return Ack.ToString(); }
        }

        /// <summary>
        /// Command 'd' never consults GDM. "dNNd" replies "d" followed by the same two-digit pump
        /// number, and any other form replies "d1".
        /// </summary>
        private static string HandleTanksAtPumpPositions(string message)
        {
            try
            {
                int id = Utils.ParseInt(message.Substring(1, 2));
                if (message[0] == 'd' && message[3] == 'd')
                    return "d" + id.ToString("00");
                return "d1";
            }
            catch { return Ack.ToString(); }
        }

        /// <summary>
        /// Command 'E'. Pump 00 stops every dispenser. For a single pump the action depends on its
        /// current status.
        /// </summary>
        private static string HandlePumpStopDeauthorize(string message)
        {
            if (Program.GDM == null) return Nak.ToString();
            try
            {
                int pumpId = Utils.ParseInt(message.Substring(1, 2));
                if (pumpId == 0)
                    return Program.GDM.StopAll() ? Ack.ToString() : Nak.ToString();
                // Status '9' means logged on and Armed with none of Stopped, SaleReady or
                // FuelFlowing set; such a pump is deauthorized. In every other state Stop is sent
                // instead. ACK or NAK reflects the GDM result.
                return (GetDispenserStatus(pumpId) == '9') ? Program.GDM.Deauth(pumpId) ? Ack.ToString() : Nak.ToString() : Program.GDM.Stop(pumpId) ? Ack.ToString() : Nak.ToString();
            }
            catch { return Nak.ToString(); }
        }

        /// <summary>
        /// Command 'e', blend ratios for grades 6–9. "ee" reads all four as three-digit groups. Any
        /// other request writes four three-digit groups in order for grades '6', '7', '8' and '9',
        /// for example "e050060070080".
        /// </summary>
        private static string HandleBlendRatiosGrades6To9(string message)
        {
            if (Program.GDM == null) return Nak.ToString();
            try
            {
                if (message == "ee") // Read all blend ratios
                {
                    string response = "e";
                    for (int i = 6; i < 10; i++)
                    {
                        // "101" is what a grade reports when no matching grade exists or its
                        // low-blend percent is null or zero. When several grades match, the last
                        // one in Program.GDM.Grades wins.
                        string p = "101";
                        foreach (FuelGrade g in Program.GDM.Grades)
                        {
                            // A grade whose character does not parse as 6–9 never matches. A grade
                            // '7' with lowblendpercent 40 contributes "040".
                            if (Utils.ParseInt(g.grade.ToString()) == i && g.lowblendpercent > 0 && g.lowblendpercent != null)
                                p = g.lowblendpercent?.ToString("000");
                        }
                        response += p;
                    }
                    return response;
                }
                else
                {
                    for (int i = 0; i < 4; i++)
                    {
                        char g = (char)('6' + i);
                        int p = Utils.ParseInt(message.Substring(1 + i * 3, 3));
                        // Writing stops at the first ratio GDM rejects, replying "e0". Grades
                        // earlier in the request keep their new ratios.
                        if (!Program.GDM.SetGradeBlendRatio(g, p)) return "e0";
                    }
                    return "e1";
                }
            }
            catch { return Ack.ToString(); }
        }

        /// <summary>
        /// Command 'F'. "FF" replies "F" followed by the nine grademap entries concatenated. Any
        /// other request replies "F1" and changes nothing. An exception, for example when GDM is
        /// null, replies "F0".
        /// </summary>
        private static string HandleGradeMapping(string message)
        {
            try
            {
                if (message == "FF")
                {
                    string response = "F";
                    for (int i = 0; i < 9; i++)
                        response += Program.GDM.grademap[i].ToString();
                    return response;
                }
                return "F1";
            }
            catch { return "F0"; }
        }

        /// <summary>
        /// Command 'f'. "fNNf" reads the pre-cutoff volume. Any other form writes it from the four
        /// digits at offsets 3–6. The pump number is only echoed in the read reply; a single shared
        /// value is read and written.
        /// </summary>
        private static string HandlePreCutOff(string message)
        {
            try
            {
                int pumpId = Utils.ParseInt(message.Substring(1, 2));
                if (message[0] == 'f' && message[3] == 'f')
                {
                    // The reply is "f" + pump + volume ×1000 in four digits. For example, 0.25 for
                    // pump 1 gives "f010250".
                    return "f" + pumpId.ToString("00") + (Program.GDM.precutoffvolume * 1000).ToString("0000");
                }
                else
                {
                    try
                    {
                        // Digits "0250" become 0.250. A non-numeric or short field lands in the
                        // inner catch and replies "f0".
                        Program.GDM.precutoffvolume = Utils.ParseDecimal(message.Substring(3, 4)) / 1000;
                        return "f1";
                    }
                    catch { return "f0"; }
                }
            }
            catch { return Ack.ToString(); }
        }

        /// <summary>
        /// Command 'G' passes the pump number to GDM.Resume and maps its result to ACK or NAK.
        /// </summary>
        private static string HandlePumpStart(string message)
        {
            if (Program.GDM == null) return Nak.ToString();
            try
            {
                int pumpId = Utils.ParseInt(message.Substring(1, 2));
                return Program.GDM.Resume(pumpId) ? Ack.ToString() : Nak.ToString();
            }
            catch { return Nak.ToString(); }
        }

        /// <summary>
        /// Command 'g'. "gNNg" reads the grade characters on hoses 1–7. Any other form writes them
        /// from the seven characters at offsets 3–9.
        /// </summary>
        private static string HandleGradesAtPump(string message)
        {
            if (Program.GDM == null) return Nak.ToString();
            try
            {
                int id = Utils.ParseInt(message.Substring(1, 2));
                if (message[0] == 'g' && message[3] == 'g') // Read
                {
                    Dispenser d = Program.GDM.getDispenser(id);
                    if (d == null) return Ack.ToString();
                    string response = "g" + id.ToString("00");
                    // Hoses are numbered from 1 here, and a missing or unassigned hose reports
                    // '0'. "g01" followed by seven characters is always the reply length.
                    for (int i = 1; i < 8; i++)
                    {
                        DispenserHose dh = d.getHose(i);
                        if (dh == null || dh.assignedFuelGrade == null) response += "0";
                        else response += dh.assignedFuelGrade.grade;
                    }
                    return response;
                }
                else // Write
                {
                    try
                    {
                        // The result of SetGradeMap is not checked. A request shorter than ten
                        // characters throws partway through, replies "g0", and leaves the earlier
                        // hoses already mapped.
                        for (int i = 0; i < 7; i++)
                            Program.GDM.SetGradeMap(id, message[i + 3], i + 1);
                        return "g1";
                    }
                    catch { return "g0"; }
                }
            }
            catch { return Ack.ToString(); }
        }

        /// <summary>
        /// Command 'h' needs a known pump, otherwise it replies ACK. "hNNh" replies just "h". Any
        /// other form replies "h1" without changing anything.
        /// </summary>
        private static string HandlePumpAutoAuthorizeOption(string message)
        {
            if (Program.GDM == null) return Nak.ToString();
            try
            {
                int pumpId = Utils.ParseInt(message.Substring(1, 2));
                if (Program.GDM.getDispenser(pumpId) == null) return Ack.ToString();
                if (message[0] == 'h' && message[3] == 'h') return "h";
                try 
                {
                    return "h1";
                } catch { return "h0"; }
            }
            catch { return Ack.ToString(); }
        }

        /// <summary>
        /// Command 'I' lists the command letters as one fixed string.
        /// </summary>
        private static string HandleHyperPIBCommandSet()
        {
            return "ABCDEFGIJKLNPRSTUXabcdefghijklmnopqrstuvw";
        }

        /// <summary>
        /// Command 'i' is answered with a bare ACK regardless of content.
        /// </summary>
        private static string HandleReadPumpConfigurationData(string message)
        {
            return Ack.ToString();
        }

        /// <summary>
        /// Command 'J' always replies "J1"; the request is not parsed.
        /// </summary>
        private static string HandleWriteFuelingPointUnitDiscountsWhole(string message)
        {
            try { return "J1"; }
            catch { return "J0"; }
        }

        /// <summary>
        /// Command 'j' is answered with a bare ACK regardless of content.
        /// </summary>
        private static string HandleSaleOption(string message)
        {
            return Ack.ToString();
        }

        /// <summary>
        /// Command 'K' always replies "K1"; the request is not parsed.
        /// </summary>
        private static string HandleWriteFuelingPointUnitDiscountsFractional(string message)
        {
            try { return "K1"; }
            catch { return "K0"; }
        }

        /// <summary>
        /// Command 'k' follows the same pattern as 'h': an unknown pump gets ACK, "kNNk" gets "k",
        /// and any other form gets "k1" with no state change.
        /// </summary>
        private static string HandlePumpAutoPayOption(string message)
        {
            if (Program.GDM == null) return Nak.ToString();
            try
            {
                int pumpId = Utils.ParseInt(message.Substring(1, 2));
                if (Program.GDM.getDispenser(pumpId) == null) return Ack.ToString();
                if (message[0] == 'k' && message[3] == 'k') return "k";
                try 
                {
                    return "k1";
                } catch { return "k0"; }
            }
            catch { return Ack.ToString(); }
        }

        /// <summary>
        /// Command 'L', exactly 14 characters: L pp m t vvvvvvvv h. The limit mode m selects
        /// between a volume limit and a money limit. Price type t of 1 means cash and anything else
        /// credit. Hose 0 means no specific hose.
        /// </summary>
        private static string HandleAuthorizeFleetSaleWithUnitPriceBlanking(string message)
        {
            if (Program.GDM == null) return Nak.ToString();
            try
            {
                int pumpId = Utils.ParseInt(message.Substring(1, 2));
                int moneyOrVolume = Utils.ParseInt(message.Substring(3, 1));
                int priceType = Utils.ParseInt(message.Substring(4, 1));
                decimal limitValue = Utils.ParseDecimal(message.Substring(5, 8));
                int hose = Utils.ParseInt(message.Substring(13, 1));

                MOPType type = GetMopFromPriceType(priceType, true);
                
                // For mode 1, the eight digits are a volume in thousandths passed in the volume
                // slot: "00012500" gives 12.5. For any other mode they are money in hundredths
                // passed in the money slot: "00002500" gives 25.00.
                if (moneyOrVolume == 1)
                {
                    limitValue /= 1000;
                    return Program.GDM.Authorize(pumpId, type, null, limitValue, null, NormalizeHose(hose), null) ? Ack.ToString() : Nak.ToString();
                }
                else
                {
                    limitValue /= 100;
                    return Program.GDM.Authorize(pumpId, type, limitValue, null, null, NormalizeHose(hose), null) ? Ack.ToString() : Nak.ToString();
                }
            }
            catch (Exception) { return Nak.ToString(); }
        }

        /// <summary>
        /// Command 'l'. "ll" replies "l", and any other request replies "l1" without changing
        /// anything.
        /// </summary>
        private static string HandleGradePositionOption(string message)
        {
            if (Program.GDM == null) return Nak.ToString();
            try
            {
                if (message == "ll") return "l";
                try 
                {
                    return "l1";
                } catch { return "l0"; }
            }
            catch { return Ack.ToString(); }
        }

        /// <summary>
        /// Command 'm' always replies "m1".
        /// </summary>
        private static string HandleWriteRemoteDispenserModeControl(string message)
        {
            return "m1";
        }

        /// <summary>
        /// Command 'N' is answered with a bare ACK regardless of content.
        /// </summary>
        private static string HandleSetNumberOfPumpsPricingModeAllStart(string message)
        {
            return Ack.ToString();
        }

        /// <summary>
        /// Command 'n' echoes the request with "00" appended, so "n05" replies "n0500".
        /// </summary>
        private static string HandleReadAuthorizeErrorCode(string message)
        {
            return message + "00";
        }

        /// <summary>
        /// Command 'o' always replies "o1".
        /// </summary>
        private static string HandleSetPriorityPolling(string message)
        {
            return "o1";
        }

        /// <summary>
        /// Command 'P' uses the same field layout and limit scaling as 'L'. The only difference is
        /// that the hose digit at offset 13 is optional: a 13-character request authorizes with no
        /// hose.
        /// </summary>
        private static string HandleAuthorizePresetSale(string message)
        {
            if (Program.GDM == null) return Nak.ToString();
            try
            {
                int pumpId = Utils.ParseInt(message.Substring(1, 2));
                int modeType = Utils.ParseInt(message.Substring(3, 1));
                MOPType type = GetMopFromPriceType(Utils.ParseInt(message.Substring(4, 1)), true);
                decimal limitValue = Utils.ParseDecimal(message.Substring(5, 8));
                int hose = message.Length > 13 ? Utils.ParseInt(message.Substring(13, 1)) : 0; 
                
                // Mode 1 puts the limit in the volume slot scaled by 1000; any other mode puts it
                // in the money slot scaled by 100.
                if (modeType == 1)
                {
                    limitValue /= 1000;
                    return Program.GDM.Authorize(pumpId, type, null, limitValue, null, NormalizeHose(hose), null) ? Ack.ToString() : Nak.ToString();
                }
                else
                {
                    limitValue /= 100;
                    return Program.GDM.Authorize(pumpId, type, limitValue, null, null, NormalizeHose(hose), null) ? Ack.ToString() : Nak.ToString();
                }
            }
            catch { return Nak.ToString(); }
        }

        /// <summary>
        /// Command 'p' is answered with a bare ACK regardless of content.
        /// </summary>
        private static string HandleReadPumpTotalizersPump329(string message)
        {
            return Ack.ToString();
        }

        /// <summary>
        /// Command 'q' needs a known pump, otherwise it replies ACK. "qNNq" replies "q00", and any
        /// other form replies "q1".
        /// </summary>
        private static string HandlePumpUnitPriceTierLevel(string message)
        {
            if (Program.GDM == null) return Nak.ToString();
            try
            {
                int pumpId = Utils.ParseInt(message.Substring(1, 2));
                if (Program.GDM.getDispenser(pumpId) == null) return Ack.ToString();
                if (message[0] == 'q' && message[3] == 'q') return "q00";
                return "q1";
            }
            catch { return Ack.ToString(); }
        }

        /// <summary>
        /// Command 'R' passes the pump number to GDM.Payout and maps its result to ACK or NAK.
        /// </summary>
        private static string HandlePayout(string message)
        {
            if (Program.GDM == null) return Nak.ToString();
            try
            {
                int pumpId = Utils.ParseInt(message.Substring(1, 2));
                return Program.GDM.Payout(pumpId) ? Ack.ToString() : Nak.ToString();
            }
            catch { return Nak.ToString(); }
        }

        /// <summary>
        /// Command 'r' always replies "r1".
        /// </summary>
        private static string HandleSetReleaseInterlock(string message)
        {
            return "r1";
        }

        /// <summary>
        /// Command 'S', "Sppth". Price type 3 deauthorizes the pump instead of authorizing it.
        /// Otherwise the pump is authorized with no money or volume limit, as fill-up cash when t
        /// is 1 and fill-up credit for any other value.
        /// </summary>
        private static string HandleFillup(string message)
        {
            if (Program.GDM == null) return Nak.ToString();
            try
            {
                int pumpId = Utils.ParseInt(message.Substring(1, 2));
                int priceType = Utils.ParseInt(message.Substring(3, 1));
                int hose = Utils.ParseInt(message.Substring(4, 1));
                if (priceType == 3)
                    return Program.GDM.Deauth(pumpId) ? Ack.ToString() : Nak.ToString();

                MOPType type = GetMopFromPriceType(priceType, false);
                
                return Program.GDM.Authorize(pumpId, type, null, null, null, NormalizeHose(hose), null) ? Ack.ToString() : Nak.ToString();
            }
            catch { return Nak.ToString(); }
        }

        /// <summary>
        /// Command 's' swaps its letter for 'P' and reuses the preset handler, so its fields,
        /// scaling and reply match 'P' exactly. A bare "s" still works because Substring(1) yields
        /// an empty string.
        /// </summary>
        private static string HandleAuthorizePresetInterlock(string message)
        {
            return HandleAuthorizePresetSale("P" + message.Substring(1));
        }

        /// <summary>
        /// Used for command 'T', whose content is not parsed.
        /// </summary>
        private static string ReturnAck() => Ack.ToString();

        /// <summary>
        /// Command 't' swaps its letter for 'S' and is handled exactly as a fill-up.
        /// </summary>
        private static string HandleAuthorizeFillupInterlock(string message)
        {
            return HandleFillup("S" + message.Substring(1));
        }

        /// <summary>
        /// Command 'U' always replies "U1".
        /// </summary>
        private static string HandleModifyFPDeliveryLimit(string message)
        {
            return "U1";
        }

        /// <summary>
        /// Command 'u' always replies "u0".
        /// </summary>
        private static string HandlePayoutTicketSequence(string message)
        {
            return "u0";
        }

        /// <summary>
        /// Command 'v' is answered with a bare ACK regardless of content.
        /// </summary>
        private static string HandleEnhancedReadPumpSaleValues(string message)
        {
            return Ack.ToString();
        }

        /// <summary>
        /// Command 'w' replies with one fixed string.
        /// </summary>
        private static string HandleReadHyperPIBFirmwareID()
        {
            return "w600090022000000";
        }

        /// <summary>
        /// Command 'X' is answered with a bare ACK regardless of content.
        /// </summary>
        private static string HandleGradeUnitPriceOrMap(string message)
        {
            return Ack.ToString();
        }

        /// <summary>
        /// Keeps a configured grade in 1–5. Otherwise it falls back to a position-based grade:
        /// tanks 0–4 map to grades 1–5, and tanks 5–8 all map to 5.
        /// </summary>
        private static int GetStandardBlendingTankGrade(int configuredGrade, int tankIndex)
        {
            if (configuredGrade >= 1 && configuredGrade <= 5)
                return configuredGrade;

            return tankIndex < 5 ? tankIndex + 1 : 5;
        }

        /// <summary>
        /// Only price type 1 is treated as cash. Every other value becomes credit, or fill-up
        /// credit when preset is false.
        /// </summary>
        private static MOPType GetMopFromPriceType(int priceType, bool preset)
        {
            if (preset)
                return priceType == 1 ? MOPType.Cash : MOPType.Credit;

            return priceType == 1 ? MOPType.FillupCash : MOPType.FillupCredit;
        }

        /// <summary>
        /// Hose 0 or any negative value becomes null, meaning no hose restriction is passed to
        /// Authorize.
        /// </summary>
        private static int? NormalizeHose(int hose)
        {
            if (hose <= 0)
                return null;

            return hose;
        }

        /// <summary>
        /// Maps a dispenser to a one-character status. A missing dispenser, one not logged on, or
        /// an exception gives '7'. For a logged-on dispenser the flags are tested in a fixed order
        /// (Stopped '8', SaleReady '3', FuelFlowing '2', Armed '9', OffHook '5'), and the first one
        /// set wins; otherwise '1'. With GDM null the NAK character itself is returned and ends up
        /// inside status strings.
        /// </summary>
        private static char GetDispenserStatus(int dispenserid)
        {
            if (Program.GDM == null) return Nak;
            try
            {
                Dispenser d = Program.GDM.getDispenser(dispenserid);
                if (d == null) return '7';
                if (d.LoggedOn)
                {
                    if (d.Stopped) return '8';
                    else if (d.SaleReady) return '3';
                    else if (d.FuelFlowing) return '2';
                    else if (d.Armed) return '9';
                    else if (d.OffHook) return '5';
                    else return '1';
                }
                return '7';
            }
            catch (Exception) { return '7'; }
        }

        /// <summary>
        /// Returns the command body. Unframed text is returned with leading and trailing NUL/CR/LF
        /// removed. Framed text returns only what lies between STX and ETX, and only when the byte
        /// after ETX equals the XOR of the body plus ETX. Any failure gives an empty string.
        /// </summary>
        private static string GetCoreMessage(string message)
        {
            try
            {
                if (string.IsNullOrEmpty(message))
                    return string.Empty;

                // Only what precedes STX is trimmed: the check byte after ETX may itself be NUL,
                // CR or LF.
                string cleaned = message.TrimStart(new[] { '\0', '\r', '\n' });
                if (!IsFramedMessage(cleaned))
                    return cleaned.TrimEnd(new[] { '\0', '\r', '\n' });

                int start = cleaned.IndexOf(Stx);
                int end = cleaned.IndexOf(Etx, start + 1);
                // A frame with nothing after ETX has no check byte and is rejected. Characters
                // after the check byte are ignored.
                if (start < 0 || end <= start || end + 1 >= cleaned.Length)
                    return string.Empty;

                string framedBody = cleaned.Substring(start + 1, end - start);
                byte expected = CalculateLRC(new ASCIIEncoding().GetBytes(framedBody));
                // A character above 255 makes Convert.ToByte throw, and the catch turns that into
                // an empty body.
                byte actual = System.Convert.ToByte(cleaned[end + 1]);
                return expected == actual ? cleaned.Substring(start + 1, end - start - 1) : string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Counts as framed when an STX exists anywhere and an ETX follows it later; text between
        /// or around them is not examined. With no STX, start is -1, the ETX search begins at 0,
        /// and the start test fails.
        /// </summary>
        private static bool IsFramedMessage(string message)
        {
            if (string.IsNullOrEmpty(message))
                return false;

            int start = message.IndexOf(Stx);
            int end = message.IndexOf(Etx, start + 1);
            return start >= 0 && end > start;
        }

        /// <summary>
        /// Leaves unframed requests, empty replies and lone ACK/NAK untouched. Every other reply
        /// becomes STX + reply + ETX + check byte, with the check byte computed the same way
        /// GetCoreMessage verifies it. For example, "c1" gives 0x63 ^ 0x31 ^ 0x03 = 0x51, so it is
        /// sent as STX "c1" ETX 'Q'.
        /// </summary>
        private static string BuildResponse(string response, bool framedRequest)
        {
            if (!framedRequest || string.IsNullOrEmpty(response) || (response.Length == 1 && (response[0] == Ack || response[0] == Nak)))
                return response;

            string body = response + Etx;
            byte lrc = CalculateLRC(Encoding.ASCII.GetBytes(body));
            return Stx + body + System.Convert.ToChar(lrc);
        }

        /// <summary>
        /// XOR of all bytes. Seeding with the first byte gives the same result as starting from
        /// zero, and an empty array returns 0.
        /// </summary>
        public static byte CalculateLRC(byte[] bytes)
        {
            byte lrc = 0;
            bool first = true;

            foreach (byte b in bytes)
            {
                if (first)
                {
                    lrc = b;
                    first = false;
                }
                else
                {
                    lrc = (byte)(lrc ^ b);
                }
            }

            return lrc;
        }
    }
}
