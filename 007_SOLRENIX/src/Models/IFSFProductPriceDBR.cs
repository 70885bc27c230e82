/*
 * Flat price record keyed by product and mode number strings instead of objects.
 */
namespace SOLRENIX.Models
{
    public class IFSFProductPriceDBR
    {
        public int Id { get; set; }
        public string ProductNo { get; set; }
        public string ModeNo { get; set; }
        public decimal Price { get; set; }
    }
}
