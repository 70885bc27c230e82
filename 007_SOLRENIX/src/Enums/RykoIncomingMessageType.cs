/*
 * Kinds of incoming messages under the Ryko name, with Unknown as the zero default.
 */
namespace SOLRENIX.Enums
{
    public enum RykoIncomingMessageType
    {
        Unknown = 0,
        Status = 1,
        CardInformation = 2,
        AdditionalInformation = 3,
        ReceiptRequest = 4,
        Cancel = 5,
        EndTransaction = 6,
        Error = 7,
    }
}
