using System;
using System.Globalization;

namespace FuelDirectUpdater
{
    public class General
    {
        public General()
        {
        }

        public static string UpdateConnectionString = "server= db-server.example; uid= updater;password=<password>;database=ixbero;Allow Zero Datetime=True;Convert Zero Datetime=True;Use Compression=True;Connect Timeout=60; SslMode=VerifyFull;";
        /// <summary>
        /// Used where database values need a fixed culture rather than the machine's own.
        /// </summary>
        public static CultureInfo dbculture = new CultureInfo("en-us");
        public static int RemoteDBPort = 3306;
    }
}
