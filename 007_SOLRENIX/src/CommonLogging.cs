/*
 * Writes one-line INFO log entries through Utils.LogMsg, each stamped with General.version.
 * Dispenser events and workflow steps go to a log file the caller names and carry the dispenser's
 * id, status byte, sale amount, volume and hose. Card reader steps all go to one fixed file, each
 * prefixed with the reader id. ExtractAidFromEmvTags is a standalone parser that walks hex BER-TLV
 * data and returns the first application id value it meets.
 */
using SOLRENIX.Enums;
using SOLRENIX.Models;
using AlteRel;

namespace SOLRENIX
{
    /// <summary>
    /// One line per dispenser event or workflow step in the channel's log, with the state the
    /// dispenser is in at that moment.
    /// </summary>
    public static class CommonLogging
    {
        public static void LogDispenserEvent(DispenserLogEvent logEvent, Dispenser d, string logfile, string cmd = "", string response = "", string extra = "")
        {
            // With a null dispenser the null-conditional reads leave each of these fields empty,
            // and the line is still written.
            string msg = $"Dispenser {d?.dispenserId} {logEvent} status={d?.statusByte} amount={d?.SaleAmount} volume={d?.SaleVolume} hose={d?.SaleHose}";
            if (!string.IsNullOrEmpty(cmd)) msg += " cmd=" + Utils.ExtractControlChars(cmd);
            if (!string.IsNullOrEmpty(response)) msg += " response=" + Utils.ExtractControlChars(response);
            if (!string.IsNullOrEmpty(extra)) msg += " " + extra;
            Utils.LogMsg(msg, logfile, null, 0, DateTime.Now, true, true, LogLevel.INFO, General.version);
        }

        /// <summary>
        /// Every Reader* method funnels through LogReader into this single file, so lines from all
        /// readers interleave there whatever file the dispenser lines use.
        /// </summary>
        private const string ReaderLogFile = "readers.log";

        public static void ReaderBeginOrContinue(int readerId, string note) => LogReader(readerId, note);

        public static void ReaderAtr(int readerId, string atr) => LogReader(readerId, "ATR " + atr);

        public static void ReaderAidSelected(int readerId, string aid) => LogReader(readerId, "application selected " + aid);

        public static void ReaderOnlineApproval(int readerId, bool askedForPin) => LogReader(readerId, "online approval requested, PIN asked " + askedForPin);

        public static void ReaderResult(int readerId, string approval, string reasonCode) => LogReader(readerId, $"transaction result {approval} ({reasonCode})");

        public static void ReaderComplete(int readerId) => LogReader(readerId, "EMV complete");

        public static void ReaderPinEntry(int readerId, bool cancelled) => LogReader(readerId, cancelled ? "PIN entry cancelled" : "PIN entered");

        private static void LogReader(int readerId, string msg)
        {
            Utils.LogMsg($"Reader {readerId} {msg}", ReaderLogFile, null, 0, DateTime.Now, true, true, LogLevel.INFO, General.version);
        }

        /// <summary>
        /// The application id in a run of BER-TLV hex: the value of 4F (AID), 84 (DF name) or
        /// 9F06 (terminal AID), whichever comes first; null when none is there.
        /// </summary>
        public static string ExtractAidFromEmvTags(string tlvHex)
        {
            byte[] data = Convert.FromHexString(tlvHex);
            int i = 0;
            while (i < data.Length)
            {
                int tag = data[i++];
                // A first byte whose low five bits are all set starts a multi-byte tag; following
                // bytes are shifted in while their top bit is set, so 9F 06 yields 0x9F06.
                if ((tag & 0x1F) == 0x1F)
                    do tag = (tag << 8) | data[i]; while ((data[i++] & 0x80) != 0);
                int length = data[i++];
                // Above 0x80 the low seven bits count the length bytes that follow, read
                // big-endian: 82 01 00 gives 256. A byte below 0x80 is the length itself.
                if (length > 0x80)
                {
                    int bytes = length & 0x7F;
                    length = 0;
                    while (bytes-- > 0) length = (length << 8) | data[i++];
                }
                // The first matching tag wins, and its value comes back as uppercase hex.
                if (tag == 0x4F || tag == 0x84 || tag == 0x9F06)
                    return Convert.ToHexString(data, i, length);
                // Every other tag, a constructed template included, is stepped over whole, so tags
                // nested inside a template are never visited.
                i += length;
            }
            return null;
        }

        public static void LogWorkflow(string source, Dispenser d, string logfile, WorkflowState state, string msg)
        {
            Utils.LogMsg($"{state} {source} dispenser {d?.dispenserId}: {msg}", logfile, null, 0, DateTime.Now, true, true, LogLevel.INFO, General.version);
        }
    }
}
