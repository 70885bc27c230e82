/*
 * Car wash protocols with explicit codes.
 */
namespace SOLRENIX.Enums
{
    public enum CarWashProtocol
    {
        /// <summary>
        /// UNKNOWN is -1 and RYKO is 0, so an unset value reads as RYKO, not UNKNOWN.
        /// </summary>
        UNKNOWN = -1,
        RYKO = 0,
        UNITEC = 1,
        EXACT1 = 2,
        UNITECPOS4000 = 3,
        UNITECE3000 = 4,
        UNITECE4000 = 5,
        UNITECENTERLINK = 6,
    }
}
