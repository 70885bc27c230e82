/*
 * One price sign line linking a product and a mode; both start null.
 */
namespace SOLRENIX.Models.IFSF
{
    public class IFSFPriceSignLine
    {
        public int lineID { get; set; }
        public IFSFFuelProduct product { get; set; }
        public IFSFFuelMode mode { get; set; }
    }
}
