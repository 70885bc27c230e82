/*
 * Writes a licensing error line to the given log file at ERROR level through Utils.LogMsg and
 * returns the code unchanged.
 */
using AlteRel;

namespace SOLRENIX.Diagnostics.Licensing
{
    public static class ErrorTracer
    {
        private const string DevLogFile = "licensing.dev.log";

        private const bool WriteDeveloperLog = false;

        public static int Log(int code, string detail, string logfile)
        {
            // Null or blank detail gives "ERROR 100404"; detail "x" gives "ERROR 100404 x".
            string message = string.IsNullOrWhiteSpace(detail) ? $"ERROR {code}" : $"ERROR {code} {detail}";
            Utils.LogMsg(message, logfile, null, 0, null, true, true, LogLevel.ERROR, General.version);
            return code;
        }
    }
}
