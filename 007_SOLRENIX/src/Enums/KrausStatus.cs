/*
 * Kraus pump states, with values 0 to 7.
 */
namespace SOLRENIX.Enums
{
    /// <summary>
    /// Each pair of states differs only in its odd second member, such as StopNoSale 0 and StopSale
    /// 1.
    /// </summary>
    public enum KrausStatus
    {
        StopNoSale = 0,
        StopSale = 1,
        CollectNoHandle = 2,
        CollectHandle = 3,
        HandleNoSale = 4,
        HandleSale = 5,
        PumpingNoSale = 6,
        PumpingSale = 7
    };
}
