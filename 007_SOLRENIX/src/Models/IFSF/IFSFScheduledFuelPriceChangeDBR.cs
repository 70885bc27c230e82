/*
 * Scheduled price change for a product and mode; EffectiveDateTime may be null, while ScheduledOn
 * is non-nullable and reads DateTime.MinValue until set.
 */
using System;

namespace SOLRENIX.Models.IFSF
{
    public class IFSFScheduledFuelPriceChangeDBR
    {
        public int Id { get; set; }
        public string ModeNo { get; set; }
        public string ProductNo { get; set; }
        public decimal Price { get; set; }
        public DateTime? EffectiveDateTime { get; set; }
        public DateTime ScheduledOn { get; set; }
    }
}
