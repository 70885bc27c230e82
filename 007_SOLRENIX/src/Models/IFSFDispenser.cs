/*
 * Describes a dispenser by number, its current fuel mode and its nozzles.
 */
using System.Collections.Generic;

namespace SOLRENIX.Models
{
    public class IFSFDispenser
    {
        public int dispenserID { get; set; }
        public IFSFFuelMode mode { get; set; }
        /// <summary>
        /// Starts empty rather than null, so nozzles can be added at once.
        /// </summary>
        public List<IFSFNozzle> nozzleList { get; set; } = new List<IFSFNozzle>();
    }
}
