/*
 * Operations the transport exposes to protocol behaviors: connection state, draining queues,
 * resetting engine, address and Bennett state, reading and writing at both wire and logical level,
 * and logging.
 */
using SOLRENIX.Enums;

namespace SOLRENIX.Transports.Behaviors
{
    internal interface IDispenserTransportContext
    {
        bool IsConnected { get; }
        void DrainQueuesCore();
        void DrainTransportAndQueuesCore();
        void ResetEngineStateForRetryCore();
        void ResetAddressStateCore();
        void ResetBennettStateCore();
        bool IsBennett485Core();
        int GetSelectedDispenserIdCore();

        /// <summary>
        /// minLength defaults to 0; the isWayne and isLBRX flags let one read routine serve
        /// different framing cases.
        /// </summary>
        byte[] ReadBytesCore(
            out int iRx,
            out bool ack,
            int expectedRXLen,
            bool waitForByte,
            byte endByte,
            bool isWayne,
            bool isLBRX,
            int minLength = 0);

        /// <summary>
        /// The return type is a nullable byte, so callers must handle a null result.
        /// </summary>
        byte? ReadPlainByteWithTimeoutCore(out bool ack, int logicalTimeoutMs, int maxWaitSliceMs);
        byte[] DrainPlainAvailable(out int iRx, int maxLen);
        void PrependPlainByteCore(byte value);
        void WriteWireBytesForBehavior(byte[] wireBytes);
        void WriteWireByteForBehavior(byte wireByte);
        /// <summary>
        /// Logical bytes carry a LogComType tag, unlike the wire-level writes above.
        /// </summary>
        void WriteLogicalBytesForBehavior(byte[] logicalBytes, LogComType logType);
        void LogInternal(string message);
        void LogBytes(byte[] bytes, LogComType logType);
    }
}
