/*
 * Fills a POS row's settings dictionary with this protocol's defaults each time it is applied.
 */
using FD2Configuration.Core;

namespace FD2Configuration.Protocols.Pos
{
    public sealed class FuelDirectSocketSerial : IPosProtocol
    {
        public string Key => "FuelDirectSocketSerial";
        public string MachineKey => "FuelDirectSocketSerial";

        public void ApplyDefaults(IDictionary<string, string> values)
        {
            // These three are overwritten every time, so any user choice is replaced; the POS grid
            // also locks them read-only for this protocol.
            values["VolumeDP"] = "3";
            values["DollarDP"] = "2";
            values["PPUDP"] = "3";
            if (string.IsNullOrWhiteSpace(values.GetOrEmpty("Port"))) values["Port"] = Defaults.PosPort;
        }
    }
}
