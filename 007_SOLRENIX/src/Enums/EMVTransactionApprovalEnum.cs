/*
 * EMV approval outcomes, numbered implicitly, so an unset value is Approved.
 */
namespace SOLRENIX.Enums
{
    public enum EMVTransactionApprovalEnum
    {
        Approved,
        Denied,
        Aborted
    }
}
