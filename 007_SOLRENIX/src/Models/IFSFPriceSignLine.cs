/*
 * One numbered sign line, pairing a product with a fuel mode.
 */
namespace SOLRENIX.Models
{
    public class IFSFPriceSignLine
    {
        public int lineID { get; set; }
        public IFSFFuelProduct product { get; set; }
        public IFSFFuelMode mode { get; set; }
    }
}
