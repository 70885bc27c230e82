/*
 * Leak test result states with explicit codes.
 */
namespace SOLRENIX.Enums
{
    /// <summary>
    /// No member is 0, and None is 10, so default(CLSDResultStatus) is not None.
    /// </summary>
    public enum CLSDResultStatus
    {
        Pass = 1,
        Fail = 2,
        NoResultsAvailable = 3,
        Invalid_V3_V4_Only = 4,
        Incremental_V5_AndAbove = 8,
        Warning_V5_AndAbove = 9,
        None = 10,
        Warning = 11,
        Increase = 12,
        Invalid = 13,
    }
}
