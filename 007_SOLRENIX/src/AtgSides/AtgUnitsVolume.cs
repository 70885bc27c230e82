/*
 * Names the volume units a value may use; zero means Unknown.
 */
namespace SOLRENIX.AtgSides
{
    public enum AtgUnitsVolume
    {
        Unknown = 0,
        Gallons = 1,
        Liters = 2,
    }
}
