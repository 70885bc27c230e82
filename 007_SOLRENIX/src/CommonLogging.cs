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
            string msg = $"Dispenser {d?.dispenserId} {logEvent} status={d?.statusByte} amount={d?.SaleAmount} volume={d?.SaleVolume} hose={d?.SaleHose}";
            if (!string.IsNullOrEmpty(cmd)) msg += " cmd=" + Utils.ExtractControlChars(cmd);
            if (!string.IsNullOrEmpty(response)) msg += " response=" + Utils.ExtractControlChars(response);
            if (!string.IsNullOrEmpty(extra)) msg += " " + extra;
            Utils.LogMsg(msg, logfile, null, 0, DateTime.Now, true, true, LogLevel.INFO, General.version);
        }

        public static void LogWorkflow(string source, Dispenser d, string logfile, WorkflowState state, string msg)
        {
            Utils.LogMsg($"{state} {source} dispenser {d?.dispenserId}: {msg}", logfile, null, 0, DateTime.Now, true, true, LogLevel.INFO, General.version);
        }
    }
}
