/*
 * Volume units for IFSF data; Liters and Litres are separate values.
 */
namespace SOLRENIX.Enums
{
    public enum IFSFVolumeUnit
    {
        Gallon = 0,
        Liters,
        Litres,
        Imperial,
    }
}
