/*
 * Answers one FD text request (FuelDirectSocketSerial), as 003 in its FD mode and 008's
 * FuelDirectApplication send it: a verb line, then Key=Value lines, CRLF, one block per read.
 * The reply has the same Key=Value CRLF shape: Result=OK for a command carried out, the values
 * asked for, or Error=<name> / Code=<n> / Message=<text> from PccErrorCodes; every error answered
 * also joins the error queue that READERRORQUE reads and CLEARERRORQUE empties.
 * Positions (FuelingPosition) reach the pumps through Program.GDM. A number with a decimal point
 * is taken as it is; one without carries the DollarDP, VolumeDP or PPUDP decimals of the POS
 * element (003 sends Limit=000025 for $0.25, 008 passes Limit=20.00 as the caller typed it).
 * MOP: F fill-up, 1 cash, 2 credit (003's tier 1 is credit and goes out as MOP=2).
 * The car-wash verbs carry the car-wash message after PCC's two command letters in Data: the
 * two-digit car-wash id (01 when there is no Data), and for CARWASHINFORMATIONREQUEST the
 * operation, '|' and its JSON.
 */
using System.Globalization;
using AlteRel;
using SOLRENIX.Enums;
using SOLRENIX.Models;

namespace SOLRENIX.POSProtocolHandlers
{
    public static class POSFDHandler
    {
        private const int Positions = 64;
        private static readonly List<ErrorItem> errorQueue = new List<ErrorItem>();

        public static string ProcessMessage(string message, POSChannel pc)
        {
            string[] lines = message.Replace("\r\n", "\n").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (lines.Length == 0) return "";
            string verb = lines[0].ToUpperInvariant();
            var data = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in lines.Skip(1))
            {
                int equals = line.IndexOf('=');
                if (equals > 0) data[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
            List<string> reply;
            try
            {
                reply = Program.GDM == null ? Error(0, 4) : Answer(verb, data, pc);
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is ArgumentException || ex is KeyNotFoundException)
            {
                reply = Error(0, 2, ex.Message);
            }
            catch (Exception ex)
            {
                Utils.LogMsg("POSFDHandler " + verb, Program.logfile, ex);
                reply = Error(0, 1000);
            }
            return string.Concat(reply.Select(line => line + "\r\n"));
        }

        private static List<string> Answer(string verb, Dictionary<string, string> data, POSChannel pc)
        {
            switch (verb)
            {
                case "PING":
                    return Ok();
                case "SYSTEMVERSIONS":
                case "K":
                    return new List<string> { "SOLRENIX=" + General.version };
                case "F1":
                    return new List<string> { "Status=" + string.Concat(Enumerable.Range(1, Positions).Select(Status)) };
                case "FE":
                case "!FE":
                    return Enumerable.Range(1, Positions).Where(i => Program.GDM.getDispenser(i) != null)
                        .Select(i => "FuelingPosition" + i.ToString(verb == "FE" ? "00" : "0000", CultureInfo.InvariantCulture) + "=" + Status(i)).ToList();
                case "*T":
                    // No licence is kept by this controller, so there is no licence state to report.
                    return Error(0, 913);
                case "STOP":
                    return Command(data, Program.GDM.Stop);
                case "RESUME":
                    return Command(data, Program.GDM.Resume);
                case "DEAUTHORIZE":
                    return Command(data, Program.GDM.Deauth);
                case "PAYOUTSALE":
                    return Command(data, Program.GDM.Payout);
                case "AUTHORIZE":
                    return Authorize(data, pc);
                case "AUTHORIZEAMOUNT":
                    return Command(data, id => Program.GDM.Authorize(id, MOPType.Credit, Number(data["AmountCents"], 2), null, null, null, null));
                case "AUTHORIZEVOLUME":
                    return Command(data, id => Program.GDM.Authorize(id, MOPType.Credit, null, Number(data["VolumeThousandths"], 3), null, null, null));
                case "PRICE":
                    return SetPrice(data, pc);
                case "SALEINFO":
                    return PositionLines(data, false, false);
                case "FUELINGPOSITIONINFORMATION":
                    return PositionLines(data, true, false);
                case "DISPENSERINFORMATION":
                case "GETTOTALS":
                    return PositionLines(data, false, true);
                case "READERRORQUE":
                    lock (errorQueue)
                        return errorQueue.Select((e, i) => $"Item{i + 1}={e},{e.Name},{e.Message}").Prepend("Count=" + errorQueue.Count).ToList();
                case "CLEARERRORQUE":
                    lock (errorQueue) errorQueue.Clear();
                    return Ok();
                case "TANKMONITORSTARTREPORT":
                case "TANKMONITORREPORTSTATUS":
                case "TANKMONITORREPORT":
                    return ATG.AnswerTankVerb(verb, data);
                case "CARWASHREQUESTSTATUS":
                    return CarWash(Program.CarWashCommands.HandleStatus, data);
                case "CARWASHOPERATIONSTATUS":
                    return CarWash(Program.CarWashCommands.HandleOperationStatus, data);
                case "CARWASHINFORMATIONREQUEST":
                    return CarWash(Program.CarWashCommands.HandleInformationRequest, data);
                case "CARWASHREADDATA":
                    return CarWash(Program.CarWashCommands.HandleReadData, data);
                case "CARDQUE":
                case "KEYQUE":
                case "CLEARTOPCARDQUE":
                case "CLEARTOPKEYQUE":
                case "QUECOUNTQUERY":
                case "READERINFORMATION":
                case "KEYPADCONFIGURATION":
                case "KEYENTRYTYPE":
                case "DISPLAYDATA":
                case "PRINTEROUTPUT":
                case "BEEPERCONTROL":
                case "PRELOADDISPLAYMESSAGE":
                    return Program.GRM.AnswerReaderVerb(verb, data);
                // No code of the project keeps a cash acceptor (CASHQUE, CASHOUTPUT, CLEARTOPCASHQUE) or a
                // packet queue (PACKETINDATA, PACKETQUEOUTPUT, CLEARPACKETENTRY): invalid function as well.
                default:
                    return Error(0, 1);
            }
        }

        private static List<string> Ok() => new List<string> { "Result=OK" };

        /// <summary>The number of errors waiting in the error queue (QUECOUNTQUERY's ErrorEntryCount).</summary>
        public static int ErrorCount
        {
            get { lock (errorQueue) return errorQueue.Count; }
        }

        private static List<string> Error(int position, int code, string message = null)
        {
            var item = new ErrorItem(position, code, 0, message);
            lock (errorQueue) errorQueue.Add(item);
            return new List<string> { "Error=" + item.Name, "Code=" + code.ToString(CultureInfo.InvariantCulture), "Message=" + item.Message };
        }

        private static string Status(int position) => DispenserUtilities.getDispenserStatus(Program.GDM.channels, position).ToString(CultureInfo.InvariantCulture);

        private static decimal Number(string value, int decimals)
        {
            return value.Contains('.') ? decimal.Parse(value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture)
                : long.Parse(value, NumberStyles.None, CultureInfo.InvariantCulture) / (decimal)Math.Pow(10, decimals);
        }

        private static string Text(decimal value) => value.ToString(CultureInfo.InvariantCulture);

        private static List<string> Command(Dictionary<string, string> data, Func<int, bool> command)
        {
            int id = int.Parse(data["FuelingPosition"], NumberStyles.None, CultureInfo.InvariantCulture);
            if (Program.GDM.getDispenser(id) == null) return Error(id, 607);
            return command(id) ? Ok() : Error(id, 611);
        }

        /// <summary>
        /// MOP=F is a fill-up (its Limit, 999999, is no preset); otherwise a Limit above zero is a
        /// money preset and a Volume a volume preset. Hose names the one hose allowed.
        /// </summary>
        private static List<string> Authorize(Dictionary<string, string> data, POSChannel pc)
        {
            string mopText = data.GetValueOrDefault("MOP", "2");
            MOPType mop = mopText.ToUpperInvariant() switch
            {
                "F" => MOPType.Fillup,
                "1" => MOPType.Cash,
                "2" => MOPType.Credit,
                _ => Enum.Parse<MOPType>(mopText, true)
            };
            decimal? amount = mop == MOPType.Fillup || !data.ContainsKey("Limit") ? null : Number(data["Limit"], pc.amountDecimalPlaces);
            decimal? volume = data.ContainsKey("Volume") ? Number(data["Volume"], pc.volumeDecimalPlaces) : null;
            int hose = int.Parse(data.GetValueOrDefault("Hose", "0"), NumberStyles.None, CultureInfo.InvariantCulture);
            return Command(data, id => Program.GDM.Authorize(id, mop, amount > 0 ? amount : null, volume > 0 ? volume : null, null, hose == 0 ? null : hose, null));
        }

        /// <summary>
        /// Tier1 is the credit and Tier2 the cash unit price of one hose, sent to the pump on the
        /// side's next pass.
        /// </summary>
        private static List<string> SetPrice(Dictionary<string, string> data, POSChannel pc)
        {
            decimal credit = Number(data["Tier1"], pc.priceDecimalPlaces);
            decimal cash = Number(data["Tier2"], pc.priceDecimalPlaces);
            int hoseId = int.Parse(data["Hose"], NumberStyles.None, CultureInfo.InvariantCulture);
            return Command(data, id =>
            {
                DispenserHose dh = Program.GDM.getDispenser(id).getHose(hoseId);
                if (dh == null) return false;
                dh.creditPrice = credit;
                dh.cashPrice = cash;
                dh.sendPrices = true;
                return true;
            });
        }

        /// <summary>
        /// The sale of a position (SALEINFO), with its state flags (FUELINGPOSITIONINFORMATION), or
        /// its decimals and hoses with grade, prices and totals (DISPENSERINFORMATION, GETTOTALS).
        /// </summary>
        private static List<string> PositionLines(Dictionary<string, string> data, bool flags, bool hoses)
        {
            var lines = new List<string>();
            List<string> reply = Command(data, id =>
            {
                Dispenser d = Program.GDM.getDispenser(id);
                lines.Add("FuelingPosition=" + id.ToString("00", CultureInfo.InvariantCulture));
                if (flags)
                    lines.AddRange(new[] { $"LoggedOn={d.LoggedOn}", $"Authorized={d.Authorization_Enabled}", $"Stopped={d.Stopped}",
                        $"OffHook={d.OffHook}", $"FuelFlowing={d.FuelFlowing}", $"SaleReady={d.SaleReady}" });
                if (hoses)
                {
                    lines.AddRange(new[] { $"VolumeDP={d.volumeDecimalPlaces}", $"DollarDP={d.amountDecimalPlaces}", $"PPUDP={d.priceDecimalPlaces}", $"Hoses={d.hoses.Count}" });
                    foreach (DispenserHose dh in d.hoses)
                        lines.AddRange(new[] { $"Hose{dh.hoseId}Grade={dh.assignedFuelGrade?.grade}", $"Hose{dh.hoseId}CreditPrice={Text(dh.creditPrice)}",
                            $"Hose{dh.hoseId}CashPrice={Text(dh.cashPrice)}", $"Hose{dh.hoseId}VolumeTotal={Text(dh.volumeTotal)}",
                            $"Hose{dh.hoseId}CashTotal={Text(dh.cashTotal)}", $"Hose{dh.hoseId}CreditTotal={Text(dh.creditTotal)}" });
                    return true;
                }
                lines.AddRange(new[] { "Status=" + Status(id), $"Hose={d.SaleHose}", "MOP=" + Program.GDM.GetDispenserMop(id),
                    "Volume=" + Text(d.SaleVolume), "Amount=" + Text(d.SaleAmount), "Price=" + Text(Program.GDM.GetSalePrice(id)) });
                return true;
            });
            return lines.Count > 0 ? lines : reply;
        }

        /// <summary>
        /// NAK becomes invalid data, ACK Result=OK, and a payload Data=&lt;payload&gt;.
        /// </summary>
        private static List<string> CarWash(Func<string, PccCarWashReply> handle, Dictionary<string, string> data)
        {
            PccCarWashReply reply = handle("CW" + data.GetValueOrDefault("Data", "01"));
            return reply.Kind switch
            {
                PccCarWashReplyKind.Ack => Ok(),
                PccCarWashReplyKind.Payload => new List<string> { "Data=" + reply.Payload },
                _ => Error(0, 2)
            };
        }
    }
}
