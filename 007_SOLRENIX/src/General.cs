using System.Xml;

namespace SOLRENIX
{
    /// <summary>
    /// Settings every side reads: the version written into each log line, the loaded
    /// configuration and the fixed limits.
    /// </summary>
    public static class General
    {
        public static string version = typeof(General).Assembly.GetName().Version?.ToString() ?? "";
        /// <summary>
        /// Fuel flowing with no change of the sale amount for this long counts as a drive-away.
        /// </summary>
        public static int DRIVEAWAY_SECONDS = 60;
        /// <summary>
        /// Hoses per position (the hybrid board addresses hoses with one digit).
        /// </summary>
        public static int MAX_HOSES = 8;
        /// <summary>
        /// The &lt;Config&gt; document that 001 writes; the managers walk its nodes.
        /// </summary>
        public static XmlDocument configuration;
    }
}
