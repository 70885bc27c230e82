/*
 * Drives a car-wash controller over a serial transport using framed ASCII commands. Start connects
 * and handshakes, then reads the system type (command 10), the configuration (160) and three price
 * levels (141), filling the shared feature list and the program, option and group counts. Every
 * public operation calls EnsureStarted first, so this loading happens lazily on first use. Each
 * request goes through ExchangeCommand, which takes the next sequence number, builds a
 * SOH/STX/ETX/CRC/EOT frame, retries up to five times and accepts only a reply whose CRC checks
 * and whose sequence matches. Public methods catch exceptions, log them and return a failure
 * result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using SOLRENIX.Enums;
using SOLRENIX.Models.CarWash;

namespace SOLRENIX.CarWashSides
{
    /// <summary>
    /// UniTec car-wash controller adapter over a serial transport.
    /// </summary>
    public sealed class Unitec : ICarWashSide
    {
        /// <summary>
        /// The controller tables have twelve feature slots. Price and audit replies are parsed at
        /// this fixed width, and GetCode caps the program plus its options at this count.
        /// </summary>
        private const int MaxFeatures = 12;
        /// <summary>
        /// Number of send attempts per command in ExchangeCommand before it gives up and returns
        /// null.
        /// </summary>
        private const int RetryCount = 5;

        private readonly SOLRENIX.Models.CarWash.CarWash carWash;
        private readonly Transports.Serial.Core.SerialPortTransport transport;
        /// <summary>
        /// Slot i holds feature number i+1, in the order programs, then options, then groups,
        /// padded to MaxFeatures. LoadPrices and SetPrices index it directly, so LoadConfiguration
        /// must fill it before prices are read.
        /// </summary>
        private readonly List<UnitecFeature> features = new();
        private readonly string configuredModel;
        /// <summary>
        /// The next frame sequence number. GetSequence keeps it cycling through 32..254 so it
        /// always formats as three digits.
        /// </summary>
        private int sequence = 32;
        /// <summary>
        /// Counts parsed from the configuration reply. GetCode uses them for range checks and
        /// option numbering, and BuildPriceResults uses them to limit the list.
        /// </summary>
        private int programCount;
        private int optionCount;
        private int groupCount;
        /// <summary>
        /// Set only after every startup step succeeds, so any failure makes the next EnsureStarted
        /// call repeat the whole sequence.
        /// </summary>
        private bool started;

        /// <summary>
        /// Frame control bytes: SOH opens the frame, STX precedes the body, ETX ends it, and EOT
        /// follows the CRC.
        /// </summary>
        private const byte Soh = 0x01;
        private const byte Stx = 0x02;
        private const byte Etx = 0x03;
        private const byte Eot = 0x04;

        internal string ConfiguredModel => configuredModel;
        public CarWashCapabilities Capabilities => CarWashCapabilities.All;

        public Unitec(SOLRENIX.Models.CarWash.CarWash carWash, Transports.Serial.Core.SerialPortTransport transport, string configuredModel)
        {
            this.carWash = carWash;
            this.transport = transport;
            this.configuredModel = configuredModel;
        }

        public bool Start()
        {
            try
            {
                // Once startup has succeeded, later calls return at once and do not reload
                // configuration or prices.
                if (started)
                    return true;

                if (!transport.Connect() || !transport.StartupHandshake())
                {
                    carWash.Log("UNITEC startup failed for " + configuredModel);
                    return false;
                }

                // The command 10 reply body is taken as ASCII text. A blank reply falls back to
                // the configured model name for DetectedModel.
                var system = ExchangeCommand(10, string.Empty);
                if (system == null)
                {
                    carWash.Log("UNITEC system-type request failed");
                    return false;
                }

                string systemType = Encoding.ASCII.GetString(system.Body).Trim();
                carWash.DetectedManufacturer = "UniTec";
                carWash.DetectedModel = string.IsNullOrWhiteSpace(systemType) ? configuredModel : systemType;

                // Configuration must load before prices, because LoadPrices writes into the
                // feature slots that LoadConfiguration creates.
                var configuration = ExchangeCommand(160, string.Empty);
                if (configuration == null || !LoadConfiguration(configuration.Body))
                {
                    carWash.Log("UNITEC configuration request failed");
                    return false;
                }

                if (!LoadPrices())
                {
                    carWash.Log("UNITEC price request failed");
                    return false;
                }

                carWash.Log("UNITEC DETECTED model=" + carWash.DetectedModel
                    + " configured=" + configuredModel
                    + " programs=" + programCount.ToString()
                    + " options=" + optionCount.ToString()
                    + " groups=" + groupCount.ToString());
                started = true;
                return true;
            }
            catch (Exception ex)
            {
                AlteRel.Utils.LogMsg("Unitec.Start", carWash.logfile ?? Program.logfile, ex,
                    0, null, true, true, 25, General.version);
                return false;
            }
        }

        public SOLRENIX.Models.CarWash.CarWashStatusResult GetStatus()
        {
            try
            {
                if (!EnsureStarted())
                    return new SOLRENIX.Models.CarWash.CarWashStatusResult { Success = false, Status = CarWashCommonStatus.Offline, Message = "UniTec startup failed." };

                // Only the first two ASCII bytes of the reply are examined: "01" maps to Online,
                // "99" to Fault, and anything else to Unknown. The full raw body is still
                // returned.
                var response = ExchangeCommand(161, string.Empty);
                if (response == null || response.Body.Length < 2)
                    return new SOLRENIX.Models.CarWash.CarWashStatusResult { Success = false, Status = CarWashCommonStatus.Offline, Message = "No UniTec status response." };

                string raw = Encoding.ASCII.GetString(response.Body, 0, 2);
                var status = raw.Equals("01", StringComparison.OrdinalIgnoreCase)
                    ? CarWashCommonStatus.Online
                    : raw.Equals("99", StringComparison.OrdinalIgnoreCase)
                        ? CarWashCommonStatus.Fault
                        : CarWashCommonStatus.Unknown;

                return new SOLRENIX.Models.CarWash.CarWashStatusResult
                {
                    Success = true,
                    Status = status,
                    RawStatus = response.Body,
                    Message = $"{status} ({raw})"
                };
            }
            catch (Exception ex)
            {
                AlteRel.Utils.LogMsg("Unitec.GetStatus", carWash.logfile ?? Program.logfile, ex,
                    0, null, true, true, 25, General.version);
                return new SOLRENIX.Models.CarWash.CarWashStatusResult { Success = false, Status = CarWashCommonStatus.Unknown, Message = ex.Message };
            }
        }

        public SOLRENIX.Models.CarWash.CarWashCodeResult GetCode(int programNumber, IReadOnlyList<int> options)
        {
            try
            {
                if (!EnsureStarted())
                    return new SOLRENIX.Models.CarWash.CarWashCodeResult { Success = false, Message = "UniTec startup failed." };
                // The program must lie in 1..programCount as read from the configuration.
                if (programNumber < 1 || programNumber > programCount)
                    return new SOLRENIX.Models.CarWash.CarWashCodeResult { Success = false, Message = "Program number is outside the configured UniTec program range." };

                options ??= Array.Empty<int>();
                // The program itself takes one slot, so at most eleven options fit. Each option
                // must be numbered 1..optionCount.
                if (options.Count + 1 > MaxFeatures || options.Any(option => option < 1 || option > optionCount))
                    return new SOLRENIX.Models.CarWash.CarWashCodeResult { Success = false, Message = "One or more UniTec options are invalid." };

                // The body is a two-digit item count, then a '0' plus a two-digit feature number
                // for the program and for each option, with options shifted past the programs. For
                // example, with programCount 4, program 2 and options [1,3], the body is "03"
                // "002" "005" "007", giving "03002005007".
                var body = new StringBuilder((options.Count + 1).ToString("D2", CultureInfo.InvariantCulture));
                body.Append('0');
                body.Append(programNumber.ToString("D2", CultureInfo.InvariantCulture));
                foreach (int option in options)
                {
                    body.Append('0');
                    body.Append((programCount + option).ToString("D2", CultureInfo.InvariantCulture));
                }

                var response = ExchangeCommand(110, body.ToString());
                // A reply is accepted only when it has at least 16 bytes and the digit '1' in its
                // first byte.
                if (response == null || response.Body.Length < 16 || response.Body[0] != '1')
                    return new SOLRENIX.Models.CarWash.CarWashCodeResult { Success = false, Message = "UniTec rejected the wash-code request." };

                // Reply layout: bytes 1-10 hold the code, bytes 11-12 the returned option count,
                // then two bytes per option, then a five-digit value. With 2 options the value
                // starts at 13+4=17 and needs a body of at least 22 bytes. A shorter body gives a
                // value of 0.
                string code = Encoding.ASCII.GetString(response.Body, 1, 10).Trim();
                int returnedOptions = ParseDecimal(response.Body.AsSpan(11, 2));
                int valueOffset = 13 + returnedOptions * 2;
                int value = response.Body.Length >= valueOffset + 5
                    ? ParseDecimal(response.Body.AsSpan(valueOffset, 5))
                    : 0;
                // The reply is acknowledged with command 199 only after it has been fully read.
                // The acknowledgement's own outcome is ignored.
                AcknowledgeLastMessage();
                // Success depends only on the code being non-blank, even though the controller has
                // already accepted the request.
                bool generated = !string.IsNullOrWhiteSpace(code);
                return new SOLRENIX.Models.CarWash.CarWashCodeResult
                {
                    Success = generated,
                    Code = code,
                    CodeValue = value,
                    ActivationConfirmed = generated,
                    Message = generated ? "UniTec wash code generated." : "UniTec returned an empty wash code."
                };
            }
            catch (Exception ex)
            {
                AlteRel.Utils.LogMsg("Unitec.GetCode", carWash.logfile ?? Program.logfile, ex,
                    0, null, true, true, 25, General.version);
                return new SOLRENIX.Models.CarWash.CarWashCodeResult { Success = false, Message = ex.Message };
            }
        }

        public SOLRENIX.Models.CarWash.CarWashStatusResult CheckCode(string code)
        {
            try
            {
                // The code is reduced to ten zero-padded digits before it is sent, so "1234" goes
                // out as "0000001234".
                if (!EnsureStarted() || !TryNormalizeCode(code, out string normalized))
                    return new SOLRENIX.Models.CarWash.CarWashStatusResult { Success = false, Status = CarWashCommonStatus.Unknown, Message = "UniTec startup failed or the wash code is invalid." };

                var response = ExchangeCommand(111, normalized);
                if (response == null || response.Body.Length < 11)
                    return new SOLRENIX.Models.CarWash.CarWashStatusResult { Success = false, Status = CarWashCommonStatus.Offline, Message = "No UniTec code-status response." };

                // The eleventh body byte carries the state digit. Any unlisted value reads as
                // "Invalid".
                char state = (char)response.Body[10];
                string message = state switch
                {
                    '1' => "Valid",
                    '2' => "Used",
                    '3' => "Not found",
                    '4' => "Previously canceled",
                    _ => "Invalid",
                };

                // A valid code maps to Online, used or previously canceled codes map to Fault, and
                // not-found or invalid codes map to Unknown. Success stays true in every case
                // because a reply was received.
                var status = state == '1'
                    ? CarWashCommonStatus.Online
                    : state == '2' || state == '4'
                        ? CarWashCommonStatus.Fault
                        : CarWashCommonStatus.Unknown;

                AcknowledgeLastMessage();
                return new SOLRENIX.Models.CarWash.CarWashStatusResult
                {
                    Success = true,
                    Status = status,
                    RawStatus = response.Body,
                    Message = message
                };
            }
            catch (Exception ex)
            {
                AlteRel.Utils.LogMsg("Unitec.CheckCode", carWash.logfile ?? Program.logfile, ex,
                    0, null, true, true, 25, General.version);
                return new SOLRENIX.Models.CarWash.CarWashStatusResult { Success = false, Status = CarWashCommonStatus.Unknown, Message = ex.Message };
            }
        }

        public bool CancelCode(string code)
        {
            try
            {
                if (!EnsureStarted() || !TryNormalizeCode(code, out string normalized))
                    return false;

                var response = ExchangeCommand(112, normalized);
                // Cancellation counts as successful only when the trimmed reply body equals the
                // normalized ten-digit code.
                return response != null && Encoding.ASCII.GetString(response.Body).Trim() == normalized;
            }
            catch (Exception ex)
            {
                AlteRel.Utils.LogMsg("Unitec.CancelCode", carWash.logfile ?? Program.logfile, ex,
                    0, null, true, true, 25, General.version);
                return false;
            }
        }

        public SOLRENIX.Models.CarWash.CarWashPricesResult GetPrices()
        {
            try
            {
                // Prices are read again from the controller on every call rather than served from
                // the values cached at startup.
                if (!EnsureStarted() || !LoadPrices())
                    return new SOLRENIX.Models.CarWash.CarWashPricesResult { Success = false, Message = "Unable to read UniTec prices." };

                return new SOLRENIX.Models.CarWash.CarWashPricesResult
                {
                    Success = true,
                    Prices = BuildPriceResults(),
                    Message = "UniTec prices loaded."
                };
            }
            catch (Exception ex)
            {
                AlteRel.Utils.LogMsg("Unitec.GetPrices", carWash.logfile ?? Program.logfile, ex,
                    0, null, true, true, 25, General.version);
                return new SOLRENIX.Models.CarWash.CarWashPricesResult { Success = false, Message = ex.Message };
            }
        }

        public bool SetPrices(IReadOnlyList<SOLRENIX.Models.CarWash.CarWashPrice> prices)
        {
            try
            {
                if (!EnsureStarted())
                    return false;

                foreach (CarWashPrice price in prices)
                {
                    // ProgramNumber is checked against features.Count, which is twelve after
                    // configuration, so option and group slots can be priced too. An out-of-range
                    // entry returns false partway through: earlier entries are already changed
                    // locally, and nothing is sent.
                    if (price.ProgramNumber < 1 || price.ProgramNumber > features.Count)
                        return false;

                    var feature = features[price.ProgramNumber - 1];
                    // Clamping to 0..99999 keeps each price within the five digits the frame
                    // allows.
                    feature.FullPrice = ClampPrice(price.FullPrice);
                    feature.Discount1Price = ClampPrice(price.Discount1Price);
                    feature.Discount2Price = ClampPrice(price.Discount2Price);
                }

                // Each level (0 full, 1 and 2 discounts) is sent as its own command 142. The body
                // is the level digit followed by twelve five-digit prices, 61 characters in all.
                // Slots not in the request keep the values from the last LoadPrices.
                for (int level = 0; level <= 2; level++)
                {
                    var body = new StringBuilder(level.ToString(CultureInfo.InvariantCulture));
                    for (int featureIndex = 0; featureIndex < MaxFeatures; featureIndex++)
                    {
                        int value = featureIndex < features.Count
                            ? GetPrice(features[featureIndex], level)
                            : 0;
                        body.Append(value.ToString("D5", CultureInfo.InvariantCulture));
                    }

                    // A failed level stops the loop, so levels already sent stay written on the
                    // controller while later levels are not sent.
                    if (ExchangeCommand(142, body.ToString()) == null)
                        return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                AlteRel.Utils.LogMsg("Unitec.SetPrices", carWash.logfile ?? Program.logfile, ex,
                    0, null, true, true, 25, General.version);
                return false;
            }
        }

        public SOLRENIX.Models.CarWash.CarWashReportResult GetReport()
        {
            try
            {
                if (!EnsureStarted())
                    return new SOLRENIX.Models.CarWash.CarWashReportResult { Success = false, Message = "UniTec startup failed." };

                var sb = new StringBuilder();
                // Level 1 is requested before level 2. If level 1 fails, level 2 is never
                // requested, and whatever text has been gathered so far is returned with the
                // failure.
                if (!AppendAuditReport(sb, 1, "Non-resettable") || !AppendAuditReport(sb, 2, "Resettable"))
                    return new SOLRENIX.Models.CarWash.CarWashReportResult { Success = false, ReportData = sb.ToString(), Message = "Unable to read all UniTec audit totals." };

                return new SOLRENIX.Models.CarWash.CarWashReportResult
                {
                    Success = true,
                    ReportData = sb.ToString(),
                    Message = "UniTec audit totals loaded."
                };
            }
            catch (Exception ex)
            {
                AlteRel.Utils.LogMsg("Unitec.GetReport", carWash.logfile ?? Program.logfile, ex,
                    0, null, true, true, 25, General.version);
                return new SOLRENIX.Models.CarWash.CarWashReportResult { Success = false, Message = ex.Message };
            }
        }

        /// <summary>
        /// Lazy startup: every public operation passes through here, so a failed start is retried
        /// on the next call.
        /// </summary>
        private bool EnsureStarted() => started || Start();

        private UnitecFrame ExchangeCommand(int command, string body)
        {
            // One sequence number is taken per command and reused for every retry, so a reply to
            // any attempt matches it.
            int seq = GetSequence();
            byte[] frame = BuildFrame(command, seq, body);
            // BuildFrame returns an empty array when the command does not format to three
            // characters or the body exceeds 999 bytes.
            if (frame.Length == 0)
                return null;

            for (int attempt = 0; attempt < RetryCount; attempt++)
            {
                // A null reply is retried without logging. Replies that fail parsing or carry the
                // wrong sequence are logged with their reason before the next attempt.
                byte[] response = transport.Exchange(frame);
                if (response != null)
                {
                    if (TryParseFrame(response, out UnitecFrame parsed, out string failure))
                    {
                        if (parsed.Sequence == seq)
                            return parsed;
                        failure = "sequence mismatch";
                    }

                    carWash.Log("UNITEC response rejected command=" + command.ToString()
                        + " attempt=" + (attempt + 1).ToString()
                        + " reason=" + failure);
                }
            }

            // Null after all attempts. Every caller treats null as failure.
            return null;
        }

        private int GetSequence()
        {
            // Returns the current value, then advances it. For example, 254 is returned and the
            // counter reaches 255, which resets it to 32.
            int value = sequence++;
            if (sequence >= 255)
                sequence = 32;
            return value;
        }

        private bool LoadConfiguration(byte[] body)
        {
            // The header is six ASCII digits, two each for the program, option and group counts.
            if (body.Length < 6)
                return false;
            programCount = ParseDecimal(body.AsSpan(0, 2));
            optionCount = ParseDecimal(body.AsSpan(2, 2));
            groupCount = ParseDecimal(body.AsSpan(4, 2));
            // The total is capped at twelve, and each feature record takes 32 bytes: a status
            // digit, a type digit and a 30-character name. For example, 4 programs, 6 options and
            // 2 groups give 12 records, which need a body of at least 6+384=390 bytes.
            int totalFeatures = Math.Min(MaxFeatures, programCount + optionCount + groupCount);
            if (totalFeatures <= 0 || body.Length < 6 + totalFeatures * 32)
                return false;

            // The list is cleared before refilling, so a repeated start does not append duplicate
            // features.
            features.Clear();
            int offset = 6;
            for (int i = 0; i < totalFeatures; i++)
            {
                // A non-digit status or type byte is stored as 0 rather than rejected.
                int status = body[offset] is >= (byte)'0' and <= (byte)'9' ? body[offset] - '0' : 0;
                int type = body[offset + 1] is >= (byte)'0' and <= (byte)'9'
                    ? body[offset + 1] - '0' : 0;
                string name = Encoding.ASCII.GetString(body, offset + 2, 30).Trim();
                features.Add(new UnitecFeature
                {
                    Number = i + 1,
                    Status = status,
                    Type = type,
                    Name = name
                });
                offset += 32;
            }

            // Padding to twelve slots lets LoadPrices and SetPrices index every slot even when
            // fewer features are configured.
            while (features.Count < MaxFeatures)
                features.Add(new UnitecFeature { Number = features.Count + 1 });
            return true;
        }

        private bool LoadPrices()
        {
            for (int level = 0; level <= 2; level++)
            {
                // The body is the level digit. The reply must hold two leading bytes plus twelve
                // five-digit prices, at least 62 bytes, with slot i's price at offset 2+i*5.
                var response = ExchangeCommand(141, level.ToString(CultureInfo.InvariantCulture));
                if (response == null || response.Body.Length < 2 + MaxFeatures * 5)
                    return false;

                for (int i = 0; i < MaxFeatures; i++)
                {
                    int value = ParseDecimal(response.Body.AsSpan(2 + i * 5, 5));
                    SetPrice(features[i], level, value);
                }
            }
            return true;
        }

        private List<SOLRENIX.Models.CarWash.CarWashPrice> BuildPriceResults()
        {
            // Only programs and options are listed. Group slots are priced but not reported.
            int count = Math.Min(features.Count, programCount + optionCount);
            var result = new List<SOLRENIX.Models.CarWash.CarWashPrice>(count);
            for (int i = 0; i < count; i++)
            {
                var feature = features[i];
                result.Add(new SOLRENIX.Models.CarWash.CarWashPrice
                {
                    ProgramNumber = feature.Number,
                    Name = feature.Name,
                    FullPrice = feature.FullPrice,
                    Discount1Price = feature.Discount1Price,
                    Discount2Price = feature.Discount2Price
                });
            }
            return result;
        }

        private bool AppendAuditReport(StringBuilder report, int level, string label)
        {
            var response = ExchangeCommand(120, level.ToString(CultureInfo.InvariantCulture));
            // Reply layout: one leading byte, twelve pairs of 10-digit issued and used counters
            // (240 bytes), then eleven 10-digit totals (110 bytes), for a minimum of 351 bytes.
            if (response == null || response.Body.Length < 1 + MaxFeatures * 20 + 11 * 10)
                return false;

            report.AppendLine(label + " audit totals");
            int offset = 1;
            for (int i = 0; i < MaxFeatures; i++)
            {
                long issued = ParseLong(response.Body.AsSpan(offset, 10));
                long used = ParseLong(response.Body.AsSpan(offset + 10, 10));
                // Features without a configured name are labelled by their one-based slot number.
                string name = i < features.Count && !string.IsNullOrWhiteSpace(features[i].Name)
                    ? features[i].Name
                    : "Feature " + (i + 1).ToString();
                report.AppendLine($"{name}: issued={issued} used={used}");
                offset += 20;
            }

            // The eleven labels are matched by position to the ten-digit fields that follow the
            // feature counters.
            string[] totals =
            {
                "Fleets used", "Backup washes used", "Coin-box cash purchases", "Coin-box upgrades",
                "Number of washes", "Console sales value", "Console void value", "Console tax value",
                "Console tax-void value", "Coin-box purchase value", "Coin-box overpayment value"
            };
            foreach (string totalLabel in totals)
            {
                long value = ParseLong(response.Body.AsSpan(offset, 10));
                report.AppendLine(totalLabel + "=" + value.ToString());
                offset += 10;
            }
            report.AppendLine();
            return true;
        }

        private void AcknowledgeLastMessage()
        {
            ExchangeCommand(199, string.Empty);
        }

        private static bool TryNormalizeCode(string code, out string normalized)
        {
            normalized = string.Empty;
            string trimmed = (code ?? string.Empty).Trim();
            // After trimming, the code must be one to ten characters, all digits. It is
            // left-padded with zeros to exactly ten.
            if (trimmed.Length == 0 || trimmed.Length > 10 || trimmed.Any(character => !char.IsDigit(character)))
                return false;
            normalized = trimmed.PadLeft(10, '0');
            return true;
        }

        /// <summary>
        /// A blank or unparsable field reads as 0 instead of failing, so malformed numeric fields
        /// look like zero values.
        /// </summary>
        private static int ParseDecimal(ReadOnlySpan<byte> value)
        {
            string text = Encoding.ASCII.GetString(value).Trim();
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed)
                ? parsed
                : 0;
        }

        private static long ParseLong(ReadOnlySpan<byte> value)
        {
            string text = Encoding.ASCII.GetString(value).Trim();
            return long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long parsed)
                ? parsed
                : 0L;
        }

        /// <summary>
        /// Keeps a price within what formats in five digits.
        /// </summary>
        private static int ClampPrice(int price) => Math.Clamp(price, 0, 99999);

        /// <summary>
        /// Level 1 and level 2 select the discount prices. Level 0, or any other value, selects the
        /// full price.
        /// </summary>
        private static int GetPrice(UnitecFeature feature, int level)
            => level switch
            {
                1 => feature.Discount1Price,
                2 => feature.Discount2Price,
                _ => feature.FullPrice,
            };

        private static void SetPrice(UnitecFeature feature, int level, int value)
        {
            if (level == 1)
                feature.Discount1Price = value;
            else if (level == 2)
                feature.Discount2Price = value;
            else
                feature.FullPrice = value;
        }

        /// <summary>
        /// Formats the command as three digits and encodes the body as ASCII before building the
        /// frame.
        /// </summary>
        public static byte[] BuildFrame(int command, int sequence, string body)
            => BuildFrame(
                command.ToString("D3", CultureInfo.InvariantCulture),
                sequence,
                Encoding.ASCII.GetBytes(body));

        /// <summary>
        /// The header is the command, a three-digit body length, a three-digit sequence and five
        /// '0' characters, 14 bytes in all. This places SOH at 0, STX at 15 and the body at 16,
        /// followed by ETX, four hex CRC characters and EOT. Total length is 22 plus the body
        /// length, so an empty body gives a 22-byte frame.
        /// </summary>
        public static byte[] BuildFrame(string command, int sequence, ReadOnlySpan<byte> body)
        {
            if (command.Length != 3 || body.Length > 999)
                return Array.Empty<byte>();

            string header = command
                + body.Length.ToString("D3", CultureInfo.InvariantCulture)
                + sequence.ToString("D3", CultureInfo.InvariantCulture)
                + "00000";

            var frame = new List<byte>(22 + body.Length) { Soh };
            frame.AddRange(Encoding.ASCII.GetBytes(header));
            frame.Add(Stx);
            for (int i = 0; i < body.Length; i++)
                frame.Add(body[i]);
            frame.Add(Etx);

            // The CRC covers SOH through ETX inclusive and is appended as four uppercase
            // hexadecimal ASCII characters.
            ushort crc = CalculateCrc(frame.ToArray());
            frame.AddRange(Encoding.ASCII.GetBytes(crc.ToString("X4", CultureInfo.InvariantCulture)));
            frame.Add(Eot);
            return frame.ToArray();
        }

        public static bool TryParseFrame(
            ReadOnlySpan<byte> frame,
            out SOLRENIX.Models.CarWash.UnitecFrame parsed,
            out string failure)
        {
            parsed = new SOLRENIX.Models.CarWash.UnitecFrame();
            failure = string.Empty;

            // The fixed-length header puts STX at byte 15. Twenty-two bytes is the size of a frame
            // with an empty body.
            if (frame.Length < 22
                || frame[0] != Soh
                || frame[^1] != Eot
                || frame[15] != Stx)
            {
                failure = "Malformed UniTec frame.";
                return false;
            }

            // The body length is read from bytes 4-6 and must match the total frame length
            // exactly.
            if (!int.TryParse(Encoding.ASCII.GetString(frame.Slice(4, 3)), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out int bodyLength)
                || bodyLength < 0
                || frame.Length != bodyLength + 22)
            {
                failure = "Invalid UniTec frame length.";
                return false;
            }

            // ETX must sit directly after the body and be followed by four hex CRC characters.
            int crcOffset = 16 + bodyLength;
            if (frame[crcOffset] != Etx
                || !ushort.TryParse(
                    Encoding.ASCII.GetString(frame.Slice(crcOffset + 1, 4)),
                    NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ushort received))
            {
                failure = "Invalid UniTec frame trailer.";
                return false;
            }

            // The CRC is recomputed over the same span BuildFrame covers: SOH through ETX.
            ushort expected = CalculateCrc(frame.Slice(0, crcOffset + 1));
            if (received != expected)
            {
                failure = "UniTec CRC mismatch.";
                return false;
            }

            // The sequence is read from bytes 7-9. The command field at bytes 1-3 is copied
            // without validation.
            if (!int.TryParse(Encoding.ASCII.GetString(frame.Slice(7, 3)), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out int sequence))
            {
                failure = "Invalid UniTec sequence number.";
                return false;
            }

            parsed = new SOLRENIX.Models.CarWash.UnitecFrame
            {
                Command = Encoding.ASCII.GetString(frame.Slice(1, 3)),
                Sequence = sequence,
                Body = frame.Slice(16, bodyLength).ToArray(),
            };
            return true;
        }

        /// <summary>
        /// Bitwise reflected CRC-16 with polynomial 0xA001, initial value 0 and no final XOR, which
        /// is the CRC-16/ARC form.
        /// </summary>
        public static ushort CalculateCrc(ReadOnlySpan<byte> data)
        {
            ushort crc = 0;
            foreach (byte item in data)
            {
                crc ^= item;
                for (int i = 0; i < 8; i++)
                    crc = (crc & 0x0001) != 0
                        ? (ushort)((crc >> 1) ^ 0xA001)
                        : (ushort)(crc >> 1);
            }
            return crc;
        }

        /// <summary>
        /// One feature slot. Number, Status, Type and Name are fixed when configuration loads,
        /// while the three prices are updated by LoadPrices and SetPrices.
        /// </summary>
        private sealed class UnitecFeature
        {
            public int Number { get; init; }
            public int Status { get; init; }
            public int Type { get; init; }
            public string Name { get; init; } = string.Empty;
            public int FullPrice { get; set; }
            public int Discount1Price { get; set; }
            public int Discount2Price { get; set; }
        }
    }
}
