/*
 * A nozzle has an id, product limits and a product that starts as an empty object.
 */
using SOLRENIX.DAO;
using System.Collections.Generic;

namespace SOLRENIX.Models
{
    public class IFSFNozzle
    {
        public int id { get; set; }
        /// <summary>
        /// Unlike product, this list has no initializer and stays null until assigned.
        /// </summary>
        public List<IFSFNozzleProductLimit> nozzleProductLimits { get; set; }
        public IFSFFuelProduct product { get; set; } = new IFSFFuelProduct();
    }
}
