/*
 * Byte constants used to frame, acknowledge and address Tokico pump messages.
 */
namespace SOLRENIX.Enums
{
    public static class TokicoProtocolBytes
    {
        public const byte EOT = 0x04;
        public const byte ENQ = 0x05;
        /// <summary>
        /// Both acknowledgments start with 0x10, so ACK0 and ACK1 are two-byte pairs told apart
        /// only by their second byte, 0x30 or 0x31.
        /// </summary>
        public const byte ACK0_A = 0x10;
        public const byte ACK0_B = 0x30;
        public const byte ACK1_A = 0x10;
        public const byte ACK1_B = 0x31;
        public const byte NAK = 0x15;
        public const byte STX = 0x02;
        public const byte ETX = 0x03;

        /// <summary>
        /// The select address is the base plus 1, and the poll address is the base plus 0x11.
        /// </summary>
        public const byte PumpBaseAddress = 0x40;
        public const byte SelectUnitAddress = 0x41;
        public const byte PollUnitAddress = 0x51;
    }
}
