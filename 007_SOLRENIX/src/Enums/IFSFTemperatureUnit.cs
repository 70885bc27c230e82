/*
 * Temperature units for IFSF data; Cel is 0 and the default.
 */
namespace SOLRENIX.Enums
{
    public enum IFSFTemperatureUnit
    {
        Cel, Far
    }
}
