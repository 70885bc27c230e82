/*
 * Nozzle model: product starts as a new empty product, but nozzleProductLimits has no initializer
 * and stays null until assigned.
 */
using SOLRENIX.DAO;
using System.Collections.Generic;

namespace SOLRENIX.Models.IFSF
{
    public class IFSFNozzle
    {
        public int id { get; set; }
        public IFSFFuelProduct product { get; set; } = new IFSFFuelProduct();
        public List<IFSFNozzleProductLimit> nozzleProductLimits { get; set; }
    }
}
