/*
 * Price for one fuel mode; fuelMode starts as an empty mode, not null.
 */
namespace SOLRENIX.Models.IFSF
{
    public class IFSFProductPrice
    {
        public IFSFFuelMode fuelMode { get; set; } = new IFSFFuelMode();
        public decimal price { get; set; }
    }
}
