/*
 * Dispenser model grouping a fuel mode and its nozzles; nozzleList starts as an empty list, never
 * null, while mode starts null.
 */
using System.Collections.Generic;

namespace SOLRENIX.Models.IFSF
{
    public class IFSFDispenser
    {
        public int dispenserID { get; set; }
        public IFSFFuelMode mode { get; set; }
        public List<IFSFNozzle> nozzleList { get; set; } = new List<IFSFNozzle>();
    }
}
