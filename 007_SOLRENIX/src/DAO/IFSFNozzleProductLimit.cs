/*
 * Carries a maximum transaction amount, a maximum transaction volume and an IFSF fuel mode as
 * settable properties.
 */
using SOLRENIX.Models.IFSF;

namespace SOLRENIX.DAO
{
    public class IFSFNozzleProductLimit
    {
        public decimal MaxTrxAmount { get; set; }
        public decimal MaxTrxVolume { get; set; }
        public IFSFFuelMode fuelMode { get; set; }

        public IFSFNozzleProductLimit() { }
    }
}
