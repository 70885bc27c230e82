/*
 * General volume units.
 */
namespace SOLRENIX.Enums
{
    /// <summary>
    /// The numeric values match IFSFVolumeUnit, so an integer cast maps between the two enums.
    /// </summary>
    public enum VolumeUnit
    {
        Gallon = 0,
        Liters,
        Litres,
        Imperial
    }
}
