/*
 * Status bits for a W line pump status byte.
 */
namespace SOLRENIX.Enums
{
    /// <summary>
    /// Each member is a single bit, from 0x80 down to 0x08, so several can be set at once and each
    /// is tested by masking.
    /// </summary>
    public enum WLineStatus
    {
        PumpInUse = 0x80,
        PumpPause = 0x40,
        LocalAuthSwitch = 0x20,
        PumpStopped = 0x10,
        PumpAuthorized = 0x08,

    }
}
