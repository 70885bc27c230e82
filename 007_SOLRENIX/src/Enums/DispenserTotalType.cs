/*
 * Dispenser total report kinds; NOTAVAILABLE is 0 and the default.
 */
namespace SOLRENIX.Enums
{
    public enum DispenserTotalType
    {
        NOTAVAILABLE = 0,
        PUMPBUSY = 1,
        COMBINEDMONEY = 2,
        SEPARATEDMONEY = 3
    }
}
