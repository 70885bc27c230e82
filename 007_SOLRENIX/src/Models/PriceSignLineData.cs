/*
 * Carries one price-sign line's id and price, with a change flag that is true whether set by the
 * property initializer or by the constructor.
 */
namespace SOLRENIX.Models
{
        public class PriceSignLineData
        {
            public int lineId { get; set; }

            public decimal price { get; set; }

            public bool change { get; set; } = true;

            public PriceSignLineData(int lineId, decimal price)
            {
                this.lineId = lineId;
                this.price = price;
                this.change = true;
            }
        }
}
