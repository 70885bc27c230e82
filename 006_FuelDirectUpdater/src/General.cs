using System;
using System.Globalization;

namespace FuelDirectUpdater
{
    public class General
    {
        public General()
        {
        }

        /// <summary>
        /// Environment settings, read as the OLE bridge reads its own, point the updater at another
        /// database or update server; the built-in values are the defaults.
        /// </summary>
        public static string ReadSetting(string environmentName, string defaultValue)
        {
            var environmentValue = Environment.GetEnvironmentVariable(environmentName);
            return string.IsNullOrWhiteSpace(environmentValue) ? defaultValue : environmentValue.Trim();
        }

        public static string UpdateConnectionString = ReadSetting("SOLRENIX_UPDATER_CONNECTION_STRING", "server= db-server.example; uid= updater;password=<password>;database=ixbero;Allow Zero Datetime=True;Convert Zero Datetime=True;Use Compression=True;Connect Timeout=60; SslMode=VerifyFull;");
        /// <summary>
        /// Used where database values need a fixed culture rather than the machine's own.
        /// </summary>
        public static CultureInfo dbculture = new CultureInfo("en-us");
        public static int RemoteDBPort = 3306;
    }
}
