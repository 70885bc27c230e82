/*
 * Level units for IFSF data; mm is 0 and the default.
 */
namespace SOLRENIX.Enums
{
    public enum IFSFLevelUnit
    {
        mm,
        cm,
        inch,
    }
}
