/*
 * Flat record holding a maximum transaction amount and volume for a dispenser, keyed by product
 * and mode number strings.
 */
namespace SOLRENIX.Models.IFSF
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
