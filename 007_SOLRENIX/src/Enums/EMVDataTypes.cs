/*
 * EMV data message kinds; Unknown is 0 and the default.
 */
namespace SOLRENIX.Enums
{
    public enum EMVDataTypes
    {
        Unknown = 0,
        ApplicationSelected = 1,
        OnlineApprovalRequest = 2,
        TransactionResult = 3
    }
}
