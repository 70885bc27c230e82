/*
 * Reasons an EMV transaction failed.
 */
namespace SOLRENIX.Enums
{
    public enum EMVTransactionFailReasonEnum
    {
        /// <summary>
        /// Unknown is 0, so an unset reason reads as Unknown; the named reasons run from 1 to 11.
        /// </summary>
        Unknown = 0,
        CardBlocked = 1,
        CardError = 2,
        ApplicationBlocked = 3,
        ApplicationUnavailable = 4,
        ApplicationDisabled = 5,
        ProcessingError = 6,
        Declined = 7,
        NotAccepted = 8,
        CustomerCancelled = 9,
        CustomerEntryTimeout = 10,
        PINTriesExceeded = 11
    }
}
