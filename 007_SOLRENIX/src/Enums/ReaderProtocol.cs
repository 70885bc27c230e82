/*
 * Card reader protocols with explicit codes.
 */
namespace SOLRENIX.Enums
{
    /// <summary>
    /// No member is 0, so an unset value matches no protocol; the codes run from 202 to 227, plus
    /// CONEXXUS at 500.
    /// </summary>
    public enum ReaderProtocol
    {
        GILBARCO = 202,
        GILBARCO_ETHERNET = 203,
        LEGACYCAT = 205,
        SECUREIXCAT = 206,
        ETHERNETIXCAT = 207,
        TOKHEIM = 208,
        GENERIC = 210,
        PITERM = 220,
        ORPAK485 = 223,
        ORPAKETH = 224,
        BENNETT = 226,
        VERIFONE = 227,

        CONEXXUS = 500,
    }
}
