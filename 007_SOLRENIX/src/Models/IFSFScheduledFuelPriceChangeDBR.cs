/*
 * Records a price for a product and mode, when it was scheduled, and an optional effective time.
 */
using System;

namespace SOLRENIX.Models
{
    public class IFSFScheduledFuelPriceChangeDBR
    {
        public int Id { get; set; }
        public string ModeNo { get; set; }
        public string ProductNo { get; set; }
        public decimal Price { get; set; }
        /// <summary>
        /// Nullable, so a record can carry no effective time.
        /// </summary>
        public DateTime? EffectiveDateTime { get; set; }
        public DateTime ScheduledOn { get; set; }
    }
}
