/*
 * Internal holder, visible only inside its assembly, for reported settings and sale-tracking
 * values; it has no behaviour of its own.
 */
using System;
using SOLRENIX.Enums;

namespace SOLRENIX.Models.Dispensers
{
    internal sealed class DeerRuntimeState
    {
        internal string Version { get; set; } = string.Empty;
        /// <summary>
        /// Defaults assume one hose and four preset digits until something overwrites them.
        /// </summary>
        internal int HoseCount { get; set; } = 1;
        internal bool TwoPriceDisplays { get; set; }
        internal int PresetDigits { get; set; } = 4;
        internal DateTime LastGoodResponseUtc { get; set; } = DateTime.MinValue;
        internal bool MotorStopped { get; set; }
        internal bool SaleCompletionAcknowledged { get; set; }
        internal byte LastStatus { get; set; }
        internal int LastSaleHose { get; set; }
        internal MOPType DisplayedMop { get; set; }
    }
}
