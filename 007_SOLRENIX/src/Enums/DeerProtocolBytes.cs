/*
 * Groups the byte constants used to build and decode Deer pump messages: status bits, error bits
 * and link-control bytes.
 */
namespace SOLRENIX.Enums
{
    public static class DeerProtocolBytes
    {
        /// <summary>
        /// The status and error groups both use 0x01 and 0x10, so a value means something only
        /// together with the byte it was read from.
        /// </summary>
        public const byte StatusHandle = 0x01;
        public const byte StatusMotor = 0x02;
        public const byte StatusSaleComplete = 0x10;

        public const byte ErrorPowerRestart = 0x01;
        /// <summary>
        /// 0x0C covers bits 2 and 3, so it is tested by masking with AND and checking for a nonzero
        /// result.
        /// </summary>
        public const byte ErrorPumpFailureMask = 0x0C;
        public const byte ErrorLocalPriceChange = 0x10;

        public const byte Enquiry = 0x05;
        public const byte Acknowledge = 0x06;
        public const byte NegativeAcknowledge = 0x15;
        public const byte Sequence = 0x20;
        public const byte Delimiter = 0x7F;
    }
}
