/*
 * POS protocols; FuelDirectSocketSerial is 0, so it is the default value.
 */
namespace SOLRENIX.Enums
{
    public enum POSProtocol
    {
        FuelDirectSocketSerial,
        PCC,
        PAM1000,
        WayneHyperPIB,
        PAM5000,
        IFSF,
        Conexxus,
        ANDI
    }
}
