/*
 * Ryko car wash profiles; Standard is 0 and the default.
 */
namespace SOLRENIX.Enums
{
    public enum RykoProfile
    {
        Standard,
        AutoDetected,
        Legacy
    }
}
