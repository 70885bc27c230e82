/*
 * Defines the hooks a dispenser protocol plugs into the shared transport: loopback checking,
 * writing, reading the response, retry preparation, attempt limits, plain-byte timing and failure
 * handling. Each hook that acts on the link receives an IDispenserTransportContext and calls back
 * into the transport through it.
 */
using SOLRENIX.Enums;

namespace SOLRENIX.Transports.Behaviors
{
    internal interface IDispenserTransportBehavior
    {
        bool ShouldValidateLoopback(bool ignoreLB);

        void BeforeWrite(IDispenserTransportContext transport);

        void WriteMessage(IDispenserTransportContext transport, byte[] adjusted);

        byte[] ReadResponse(
            IDispenserTransportContext transport,
            out int iRx,
            out bool ack,
            int expectedRXLen,
            bool waitForByte,
            byte endByte,
            TransportEnums.ResponseExpectation responseExpectation,
            int minLength);

        void BeforeRetry(IDispenserTransportContext transport, int attempt);

        int GetMaxAttempts(TransportEnums.ResponseExpectation responseExpectation);

        int GetPlainByteTimeoutMs();

        int GetPlainByteWaitSliceMs();

        void OnPlainByteReceived();

        void OnExchangeFailed();

        /// <summary>
        /// This default returns false, so delayed loopback filtering stays off unless a behavior
        /// overrides it.
        /// </summary>
        bool EnableDelayedLoopbackFiltering() => false;
    }
}
