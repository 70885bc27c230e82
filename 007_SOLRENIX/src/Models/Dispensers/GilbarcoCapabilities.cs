/*
 * Flat record of a protocol mode, a realtime mode and independent yes/no feature flags, with no
 * logic linking them. Every bool starts false, so a flag that was never set reads the same as one
 * set to false.
 */
using SOLRENIX.Enums;

namespace SOLRENIX.Models.Dispensers
{
    public sealed class GilbarcoCapabilities
    {
        public GilbarcoProtocolMode ProtocolMode { get; set; }
        public GilbarcoRealtimeMode RealtimeMode { get; set; }
        /// <summary>
        /// Because all Supports flags default to false, this flag is the only field that can tell
        /// never-detected apart from detected-as-false, provided callers set it.
        /// </summary>
        public bool DetectionAttempted { get; set; }
        public bool SupportsSfc { get; set; }
        public bool SupportsAltStatus { get; set; }
        public bool SupportsRealtimeVolumeCommand7 { get; set; }
        public bool SupportsSfcVersionRequest { get; set; }
        public bool SupportsSfcMiscDataRequest { get; set; }
        public bool SupportsSfcGetSwitchStatus { get; set; }
        public bool SupportsSfcSecurityOperationChange { get; set; }
        public bool SupportsSfcBlendRatios { get; set; }
        public bool SupportsSfcErrorCodeRequest { get; set; }
        public bool SupportsSfcLongPureProductTotals { get; set; }
        public bool SupportsSfcAtcVolumeRequest { get; set; }
        public bool SupportsSfcAlternativeUnitsRequest { get; set; }
        public bool SupportsSfcSetDensityRange { get; set; }
        public bool SupportsSfcPresetConfirmationStandard { get; set; }
        public bool SupportsSfcRecordQuery { get; set; }
        public bool SupportsSfcPresetConfirmationRange { get; set; }
        public bool SupportsSfcTransactionFlowRate { get; set; }
        public bool SupportsSfcRemoteReboot { get; set; }
        /// <summary>
        /// These two flags are independent of RealtimeMode and SupportsAltStatus; nothing here
        /// keeps them consistent with those values.
        /// </summary>
        public bool RealtimeModeForcedByConfig { get; set; }
        public bool AltStatusForcedByConfig { get; set; }
    }
}
