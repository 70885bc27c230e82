/*
 * Price sign protocols, numbered implicitly from 0.
 */
namespace SOLRENIX.Enums
{
    /// <summary>
    /// BEVER is the default, and adding members anywhere but the end renumbers the ones after.
    /// </summary>
    public enum PriceSignProtocol
    {
        BEVER,
        NOVYC,
        NUMERITEX,
        NUMERITEXTOPPER,
        DAKTRONICS,
        EVERBRITE,
        SKYLINE,
        PWM,
        PASSPORTCOMPATIBLE,
        VERIFONECOMPATIBLE,
        GENERIC
    }
}
