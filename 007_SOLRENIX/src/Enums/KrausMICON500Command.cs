/*
 * Kraus MICON 500 command codes.
 */
namespace SOLRENIX.Enums
{
    public enum KrausMICON500Command : byte
    {
        /// <summary>
        /// Counting up from 0x0A, SetPriceTier ends at 0x13, so these codes never collide with the
        /// KrausCommand codes 1 to 8.
        /// </summary>
        Tier2PPU = 0x0A,
        Tier2TotalDollar,
        Tier2TotalVolume,
        VolumePreset,
        GrossVolumeSale,
        GrossVolumeTotal,
        Tier2GrossVolumeTotal,
        ExtendedStatus,
        RequestPrices,
        SetPriceTier,
    }
}
