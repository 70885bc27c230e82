/*
 * Two-character text codes placed in Tokico message bodies and matched against them.
 */
namespace SOLRENIX.Enums
{
    public static class TokicoTextCodes
    {
        /// <summary>
        /// These are strings, so matching is by exact text: "11" matches, but "011" or the number
        /// 11 does not.
        /// </summary>
        public const string CTL_PERMISSION = "11";
        public const string CTL_CANCEL = "12";
        public const string CTL_LOCK = "13";
        public const string CTL_UNLOCK = "14";
        public const string CTL_STATUS_REQ = "15";
        public const string CTL_TOTALS_REQ = "20";

        /// <summary>
        /// The codes in the 60s form a second group, separate from the 11 to 20 group above.
        /// </summary>
        public const string CTL_CONDITION = "60";
        public const string CTL_STATUS = "61";
        public const string CTL_ERROR = "62";
        public const string CTL_CANCEL_REQUEST = "64";
        public const string CTL_TOTALS = "65";
    }
}
