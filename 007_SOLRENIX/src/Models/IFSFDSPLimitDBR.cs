/*
 * Plain record pairing a dispenser number with product and mode number strings and two maximums,
 * MaxTrxAmount and MaxTrxVolume.
 */
namespace SOLRENIX.Models
{
    public class IFSFDSPLimitDBR
    {
        public int Id { get; set; }
        public int Dispenser { get; set; }
        public string ProductNo { get; set; }
        public string ModeNo { get; set; }
        public decimal MaxTrxAmount { get; set; }
        public decimal MaxTrxVolume { get; set; }

    }
}
