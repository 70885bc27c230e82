/*
 * Describes a fuel product with a price per fuel mode and a first tank; the second tank and blend
 * ratio are optional.
 */
using System.Collections.Generic;

namespace SOLRENIX.Models
{
    public class IFSFFuelProduct
    {
        /// <summary>
        /// Defaults to an empty string instead of null.
        /// </summary>
        public string productno { get; set; } = "";
        public string productname { get; set; }
        public List<IFSFProductPrice> productprices { get; set; } = new List<IFSFProductPrice>();
        public int tank1 { get; set; } = 0;
        public int? tank2 { get; set; } = null;
        public int? blendRatio { get; set; } = null;
    }
}
