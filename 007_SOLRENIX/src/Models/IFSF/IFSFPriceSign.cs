/*
 * Price sign holding an ID and its lines; signLines starts as an empty list.
 */
using System.Collections.Generic;

namespace SOLRENIX.Models.IFSF
{
    public class IFSFPriceSign
    {
        public int signID { get; set; }
        public List<IFSFPriceSignLine> signLines { get; set; } = new List<IFSFPriceSignLine>();
    }
}
