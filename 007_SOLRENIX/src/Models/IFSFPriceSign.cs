/*
 * A numbered price sign holding its lines, starting with an empty list.
 */
using System.Collections.Generic;

namespace SOLRENIX.Models
{
    public class IFSFPriceSign
    {
        public int signID { get; set; }
        public List<IFSFPriceSignLine> signLines { get; set; } = new List<IFSFPriceSignLine>();
    }
}
