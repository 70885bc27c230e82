/*
 * Kraus command codes.
 */
namespace SOLRENIX.Enums
{
    /// <summary>
    /// The byte backing lets a member be cast straight into a message byte; the codes run from 1 to
    /// 8.
    /// </summary>
    public enum KrausCommand : byte
    {
        StatusCommand = 1,
        IdCommand = 2,
        SaleCommand = 3,
        TotalDollarCommand = 4,
        TotalVolumeCommand = 5,
        PresetCommand = 6,
        PPUCommand = 7,
        ClearSaleCommand = 8
    }
}
