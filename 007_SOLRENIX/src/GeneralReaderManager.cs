/*
 * Collects reader events from the channels' reader sides and serves them to the POS. Reader sides
 * push cards, keys, PIN blocks, barcodes, APDU replies and EMV steps into concurrent queues
 * through the *Enqueue methods, which drop new entries once a queue is full. AnswerReaderVerb
 * turns FD verbs into answers as "Name=value" strings. The queue verbs peek at the oldest entry or
 * drop it. The other verbs look up the reader by ReaderPosition and put a GeneralReaderCommand on
 * its Commands queue, updating the reader's recorded key-entry state or key configuration
 * immediately.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Xml;
using AlteRel;
using SOLRENIX.Enums;
using SOLRENIX.Models;
using SOLRENIX.POSProtocolHandlers;
using static SOLRENIX.GeneralReaderCommand;

namespace SOLRENIX
{
    using SOLRENIX.Models.Readers;

    /// <summary>
    /// Holds one ReaderChannel per READERCHANNEL element and the queues its reader sides fill
    /// (cards, keys, PIN blocks, barcodes, APDU replies and the three EMV steps), which the POS
    /// reads and clears with the FD reader verbs. The POS's requests for a reader go on that
    /// reader's Commands queue, carried out by the reader side on its next pass. Readers are
    /// numbered by the terminal ids their terminals report.
    /// </summary>
    public class GeneralReaderManager
    {
        public List<ReaderChannel> channels = new List<ReaderChannel>();

        /// <summary>
        /// These queues are concurrent because reader threads add entries while the POS thread
        /// reads and removes them. Card, key, PIN and APDU queues are effectively unbounded;
        /// barcode and the three EMV queues are capped.
        /// </summary>
        public ConcurrentQueue<CardTrackQueueEntry> cardQueue = new ConcurrentQueue<CardTrackQueueEntry>();
        public ConcurrentQueue<CardKeyQueueEntry> keyQueue = new ConcurrentQueue<CardKeyQueueEntry>();
        public ConcurrentQueue<PINBlockDataQueueEntry> pinQueue = new ConcurrentQueue<PINBlockDataQueueEntry>();
        public ConcurrentQueue<BarcodeEntry> barcodeQueue = new ConcurrentQueue<BarcodeEntry>();
        public ConcurrentQueue<APDUDataQueueEntry> apduQueue = new ConcurrentQueue<APDUDataQueueEntry>();
        public ConcurrentQueue<EMVDataQueueEntry> emvAppSelectedQueue = new ConcurrentQueue<EMVDataQueueEntry>();
        public ConcurrentQueue<EMVDataQueueEntry> emvOnlineApprovalQueue = new ConcurrentQueue<EMVDataQueueEntry>();
        public ConcurrentQueue<EMVDataQueueEntry> emvTransactionResultQueue = new ConcurrentQueue<EMVDataQueueEntry>();

        /// <summary>
        /// Channels are read and their reader sides started during construction.
        /// </summary>
        public GeneralReaderManager()
        {
            // Only direct children of the document element named READERCHANNEL (trimmed,
            // case-insensitive) are read.
            foreach (XmlNode node in General.configuration.DocumentElement.ChildNodes)
            {
                if (node.Name.Trim().ToUpper() != "READERCHANNEL") continue;
                // Construction blocks until each channel has been created; a channel that comes
                // back null is skipped and the rest still load.
                ReaderChannel channel = ReaderChannel.CreateAsync(node).GetAwaiter().GetResult();
                if (channel != null) channels.Add(channel);
            }
        }

        public void Close()
        {
            // Channels without a reader side are passed over.
            channels.ForEach(c => c.readerSide?.StopServer());
        }

        public void CardEnqueueCommand(CardTrackQueueEntry entry) => Enqueue(cardQueue, entry, int.MaxValue);

        public void KeyEnqueue(CardKeyQueueEntry entry) => Enqueue(keyQueue, entry, int.MaxValue);

        public void PINEntryEnqueueCommand(PINBlockDataQueueEntry entry) => Enqueue(pinQueue, entry, int.MaxValue);

        public void BarcodeEnqueue(BarcodeEntry entry) => Enqueue(barcodeQueue, entry, CardKeyQueueEntry.MAX_BARCODE_COUNT);

        public void APDUEnqueueCommand(APDUDataQueueEntry entry) => Enqueue(apduQueue, entry, int.MaxValue);

        public void EMVAppSelectionEnqueue(EMVDataQueueEntry entry) => Enqueue(emvAppSelectedQueue, entry, CardKeyQueueEntry.MAX_EMV_QUE_SIZE);

        public void EMVOnlineApprovalRequestEnqueue(EMVDataQueueEntry entry) => Enqueue(emvOnlineApprovalQueue, entry, CardKeyQueueEntry.MAX_EMV_QUE_SIZE);

        public void EMVTransactionResultEnqueue(EMVDataQueueEntry entry) => Enqueue(emvTransactionResultQueue, entry, CardKeyQueueEntry.MAX_EMV_QUE_SIZE);

        private static void Enqueue<T>(ConcurrentQueue<T> queue, T entry, int size)
        {
            // A full queue rejects the newest entry and logs it at ERROR, keeping the older ones.
            // With MAX_EMV_QUE_SIZE EMV results already waiting, the next result is discarded.
            if (queue.Count >= size)
            {
                Utils.LogMsg($"Reader queue of {typeof(T).Name} full ({size}), entry dropped", Program.logfile, null, 0, DateTime.Now, true, true, LogLevel.ERROR, General.version);
                return;
            }
            queue.Enqueue(entry);
        }

        public Reader GetReader(int readerId)
        {
            // Every logical reader of every device in every channel is searched; the first with a
            // matching id wins. No match throws KeyNotFoundException, which reaches the caller of
            // AnswerReaderVerb.
            return channels.SelectMany(c => c.ReaderDevices.ToArray()).SelectMany(d => d.logicalReaders.ToArray()).FirstOrDefault(r => r.readerId == readerId)
                ?? throw new KeyNotFoundException("Unknown reader " + readerId);
        }

        public QueueCount GetQueueCount()
        {
            return new QueueCount
            {
                TrackEntryCount = cardQueue.Count,
                KeyEntryCount = keyQueue.Count,
                BarcodeEntryCount = barcodeQueue.Count,
                EMVAppSelectedCount = emvAppSelectedQueue.Count,
                EMVOnlineApprRequestCount = emvOnlineApprovalQueue.Count,
                EMVTransactionResultCount = emvTransactionResultQueue.Count,
                APDUEntryCount = apduQueue.Count,
                PinBlockEntryCount = pinQueue.Count,
                ErrorEntryCount = POSFDHandler.ErrorCount
            };
        }

        /// <summary>
        /// The state of one reader as the POS reads it (READERINFORMATION).
        /// </summary>
        public GeneralReader GetGeneralReader(int readerId)
        {
            // Unknown ids throw in GetReader, so the returned object always has exists = 1.
            Reader r = GetReader(readerId);
            return new GeneralReader(readerId)
            {
                exists = 1,
                Status = r,
                LoggedOn = r.loggedOn ? 1 : 0,
                PrinterIdle = r.printerIdle ? 1 : 0,
                PrinterError = r.printerError ? 1 : 0,
                PrinterPaperOut = r.printerPaperOut ? 1 : 0,
                PrinterPaperLow = r.printerPaperLow ? 1 : 0,
                KeyEntryType = (int)r.KeyEntryType,
                KeyEntryEcho = r.KeyEntryEcho ? 1 : 0,
                CustomerMadeSelection = r.customerMadeSelection ? 1 : 0,
                startupKeyConfig = r.KeyConfig ?? ""
            };
        }

        /// <summary>
        /// Answers the FD reader verbs. ReaderPosition names the reader; text goes in Data. The
        /// queue verbs read or drop the oldest entry; the others become commands for the reader.
        /// An unknown reader or a missing key throws KeyNotFoundException.
        /// </summary>
        public List<string> AnswerReaderVerb(string verb, Dictionary<string, string> data)
        {
            // These verbs need no reader lookup, or do their own. The queue verbs only peek, so
            // the POS sees the same entry until it sends the matching CLEARTOP verb.
            switch (verb)
            {
                case "CARDQUE":
                    // Count is the total waiting, including the entry shown. Trailing NULs are
                    // trimmed, and a null track gives an empty value after '='.
                    if (!cardQueue.TryPeek(out CardTrackQueueEntry card)) return new List<string> { "Count=0" };
                    return new List<string> { "Count=" + cardQueue.Count, "ReaderPosition=" + card.DeviceNumber,
                        "Track1=" + card.Track1?.TrimEnd('\0'), "Track2=" + card.Track2?.TrimEnd('\0'), "Track3=" + card.Track3?.TrimEnd('\0') };
                case "KEYQUE":
                    if (!keyQueue.TryPeek(out CardKeyQueueEntry key)) return new List<string> { "Count=0" };
                    // Only the first ByteCount bytes of KeyBuffer are decoded.
                    return new List<string> { "Count=" + keyQueue.Count, "ReaderPosition=" + key.DeviceNumber,
                        "Keys=" + Encoding.ASCII.GetString(key.KeyBuffer, 0, (int)key.ByteCount) };
                case "CLEARTOPCARDQUE":
                    // Clearing an empty queue is a no-op that still answers OK.
                    cardQueue.TryDequeue(out _);
                    return Ok();
                case "CLEARTOPKEYQUE":
                    keyQueue.TryDequeue(out _);
                    return Ok();
                case "QUECOUNTQUERY":
                    QueueCount count = GetQueueCount();
                    // Every public property of QueueCount is listed as Name=value, in the order
                    // reflection returns them.
                    return typeof(QueueCount).GetProperties().Select(p => p.Name + "=" + p.GetValue(count)).ToList();
                case "READERINFORMATION":
                    GeneralReader g = GetGeneralReader(Position(data));
                    return new List<string> { "ReaderPosition=" + g.readerid, "Exists=" + g.exists, "LoggedOn=" + g.LoggedOn,
                        "PrinterIdle=" + g.PrinterIdle, "PrinterError=" + g.PrinterError, "PrinterPaperOut=" + g.PrinterPaperOut,
                        "PrinterPaperLow=" + g.PrinterPaperLow, "KeyEntryType=" + g.KeyEntryType, "KeyEntryEcho=" + g.KeyEntryEcho,
                        "CustomerMadeSelection=" + g.CustomerMadeSelection, "KeyConfig=" + g.startupKeyConfig,
                        "Manufacturer=" + g.Status.DeviceManufacturer, "OperationalState=" + g.Status.OperationalState,
                        "TerminalState=" + g.Status.TerminalState, "CardPosition=" + g.Status.CardPosition, "EMVState=" + g.Status.EMV_State };
            }

            // The reader is looked up before the verb is checked, so an unknown verb naming an
            // unknown reader throws KeyNotFoundException rather than ArgumentException.
            Reader r = GetReader(Position(data));
            GeneralReaderCommand c;
            switch (verb)
            {
                case "DISPLAYDATA":
                case "PRELOADDISPLAYMESSAGE":
                    c = new GeneralReaderCommand(verb == "DISPLAYDATA" ? CommandType.displaydata : CommandType.preloaddisplaymessage);
                    c.settings.displayString = data["Data"];
                    break;
                case "KEYENTRYTYPE":
                    c = new GeneralReaderCommand(CommandType.keyentrytype);
                    // KeyEntryType must be present. The others default as follows: Echo 0,
                    // SecurePromptID 1, MinLength 1, MaxLength 225.
                    c.settings.keyEntry_type = Number(data["KeyEntryType"]);
                    c.settings.keyEntry_echo = Number(data.GetValueOrDefault("Echo", "0"));
                    c.settings.keyEntry_securePromptID = Number(data.GetValueOrDefault("SecurePromptID", "1"));
                    c.settings.keyEntry_spMin = Number(data.GetValueOrDefault("MinLength", "1"));
                    c.settings.keyEntry_spMax = Number(data.GetValueOrDefault("MaxLength", "225"));
                    c.settings.PANforPIN = data.GetValueOrDefault("PAN", "");
                    // The reader's recorded state changes as soon as the command is queued, so
                    // READERINFORMATION reports the new type and echo before the reader side acts
                    // on it.
                    r.KeyEntryType = (KeyEntryType)c.settings.keyEntry_type;
                    r.KeyEntryEcho = c.settings.keyEntry_echo == 1;
                    break;
                case "KEYPADCONFIGURATION":
                    c = new GeneralReaderCommand(CommandType.softkeydata);
                    // Action is matched case-insensitively against SoftKeyAction names and
                    // defaults to SET; an unknown name throws ArgumentException.
                    c.settings.softkeyaction = Enum.Parse<SoftKeyAction>(data.GetValueOrDefault("Action", "SET"), true);
                    c.settings.softkeyID = Number(data.GetValueOrDefault("KeyID", "0"));
                    c.settings.softkeyString = data.GetValueOrDefault("Data", "");
                    r.KeyConfig = c.settings.softkeyString;
                    break;
                case "PRINTEROUTPUT":
                    c = new GeneralReaderCommand(CommandType.printoutput);
                    // Only the first character of Job counts, upper-cased, with R as the default;
                    // an empty Job value throws IndexOutOfRangeException.
                    c.settings.printJob = char.ToUpperInvariant(data.GetValueOrDefault("Job", "R")[0]);
                    c.settings.printBuffer = data["Data"];
                    break;
                case "BEEPERCONTROL":
                    c = new GeneralReaderCommand(CommandType.beepercontrol);
                    // Data holds the beep length in milliseconds, defaulting to 500.
                    c.settings.beepDurationMs = Number(data.GetValueOrDefault("Data", "500"));
                    break;
                default:
                    throw new ArgumentException("Unknown reader verb " + verb);
            }
            r.Commands.Enqueue(c);
            return Ok();
        }

        private static List<string> Ok() => new List<string> { "Result=OK" };

        private static int Position(Dictionary<string, string> data) => Number(data["ReaderPosition"]);

        /// <summary>
        /// NumberStyles.None accepts plain digits only: "12" parses, while " 12", "+12" or "-1"
        /// throw FormatException.
        /// </summary>
        private static int Number(string value) => int.Parse(value, NumberStyles.None, CultureInfo.InvariantCulture);
    }
}
