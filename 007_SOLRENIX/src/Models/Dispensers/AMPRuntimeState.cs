/*
 * Plain holder of poll, reset and price-attempt times, sale and flow flags, and ticket, volume and
 * amount values; it has no logic or locking, so callers decide when and in what order fields
 * change.
 */
using System;

namespace SOLRENIX.Models.Dispensers
{
    public sealed class AMPRuntimeState
    {
        /// <summary>
        /// Starts at DateTime.MinValue, so until first set it is earlier than any real time; the
        /// reset and price attempt times start the same way.
        /// </summary>
        public DateTime LastStatusPollUtc { get; set; } = DateTime.MinValue;
        public string LastDispenserStatus { get; set; } = string.Empty;
        public DateTime LastResetAttemptUtc { get; set; } = DateTime.MinValue;
        public decimal LastReportedUnitPrice { get; set; }
        public DateTime LastPriceAttemptUtc { get; set; } = DateTime.MinValue;
        public bool ResetRequiredAfterPayout { get; set; }
        public bool PostPayoutInitializeAccepted { get; set; }
        public bool SaleObserved { get; set; }
        public bool FlowObserved { get; set; }
        public bool SaleReadyLogged { get; set; }
        public string LastDispenserTicketId { get; set; } = string.Empty;
        public string LastAuthorizationWaitStatus { get; set; } = string.Empty;
        public bool SaleClearedByPos { get; set; }
        /// <summary>
        /// The Cleared fields are kept apart from the Last fields below, so the values captured for
        /// a cleared sale stay distinct from the latest readings.
        /// </summary>
        public string ClearedTicketId { get; set; } = string.Empty;
        public decimal ClearedDispensingVolume { get; set; }
        public decimal ClearedDispensingAmount { get; set; }
        public decimal LastDispensingVolume { get; set; }
        public decimal LastDispensingAmount { get; set; }
    }
}
