/*
 * Method of payment kinds; Unknown is 0 and the default.
 */
namespace SOLRENIX.Enums
{
    public enum MOPType
    {
        Unknown = 0,
        Credit = 1,
        Cash = 2,
        Fillup = 3,
        FillupCash = 4,
        FillupCredit = 5
    }
}
