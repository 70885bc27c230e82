/*
 * Common car wash states with explicit codes.
 */
namespace SOLRENIX.Enums
{
    public enum CarWashCommonStatus
    {
        /// <summary>
        /// Unknown is 0, so an unset status reads as Unknown.
        /// </summary>
        Unknown = 0,
        Online = 1,
        Offline = 2,
        OutOfService = 3,
        Fault = 4,
    }
}
