/*
 * Holds configuration column names as compile-time constants, so every reader and writer of a
 * column shares one spelling. Some values differ in case or form from their member names, for
 * example Model is "MODEL" and PpuDp is "PPUDP".
 */
namespace FD2Configuration.Core
{
    /// <summary>
    /// Column names used in configuration documents.
    /// </summary>
    public static class ColumnNames
    {
        public const string CommType = "CommType";
        public const string IpAddress = "IPAddress";
        public const string Port = "Port";
        public const string Protocol = "Protocol";
        public const string VolumeDp = "VolumeDP";
        public const string DollarDp = "DollarDP";
        public const string PpuDp = "PPUDP";
        public const string ReaderNo = "ReaderNo";
        public const string Model = "MODEL";
        public const string QuickChip = "QUICKCHIP";
        /// <summary>
        /// Unlike the other names, this value holds spaces and a '#' sign.
        /// </summary>
        public const string NUMOFDISPLAYS = "# of PPU Displays";
        public const string Id = "ID";
        public const string Baud = "Baud";
        public const string DataBits = "DataBits";
        public const string StopBits = "StopBits";
        public const string Parity = "Parity";
    }
}
