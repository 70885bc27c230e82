/*
 * Defines the PCC car-wash target contract: an id, a protocol name, a status query and
 * string-based operation execution, plus the reply kinds.
 */
using SOLRENIX.Models.CarWash;

namespace SOLRENIX.POSProtocolHandlers
{
    internal interface IPccCarWashTarget
    {
        int Id { get; }
        string ProtocolName { get; }

        CarWashStatusResult GetStatus();
        PccCarWashOperationResult Execute(string operation, string requestData);
    }

    internal enum PccCarWashReplyKind
    {
        Nak = 0,
        Ack = 1,
        Payload = 2,
    }
}
