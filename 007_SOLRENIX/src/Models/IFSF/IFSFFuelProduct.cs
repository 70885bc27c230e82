/*
 * Fuel product: productno starts empty, productprices starts as an empty list, and tank2 and
 * blendRatio may be null.
 */
using System.Collections.Generic;

namespace SOLRENIX.Models.IFSF
{
    public class IFSFFuelProduct
    {
        public string productno { get; set; } = "";
        public string productname { get; set; }
        public int tank1 { get; set; }
        public int? tank2 { get; set; }
        public int? blendRatio { get; set; }
        public List<IFSFProductPrice> productprices { get; set; } = new List<IFSFProductPrice>();
    }
}
