/*
 * Records one discovery pass: which message kinds responded as supported, whether expanded
 * messages are used, when it ran, and configuration attempt flags.
 */
using System;

namespace SOLRENIX.Models.Dispensers
{
    public sealed class SmcDiscoveryResult
    {
        public bool DiscoveryCompleted { get; set; }
        public bool StatusSupported { get; set; }
        public bool ConfigSupported { get; set; }
        public bool StatusExtendedSupported { get; set; }
        public bool PscSupported { get; set; }
        public bool TotalsExtendedSupported { get; set; }
        public bool DispatchExtendedSupported { get; set; }
        public bool StatusExpandedSupported { get; set; }
        public bool ConfigExpandedSupported { get; set; }
        public bool UseExpandedMessages { get; set; }
        /// <summary>
        /// Stays at DateTime.MinValue, the default, until set.
        /// </summary>
        public DateTime DiscoveryTime { get; set; }
        public bool MinimumFailureLogged { get; set; }
        public bool ConfigurationAttempted { get; set; }
        public bool ConfigurationBlocked { get; set; }
    }
}
