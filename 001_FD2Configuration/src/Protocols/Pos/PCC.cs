/*
 * Supplies PCC defaults for a POS row, writing a key only when its current value is blank so that
 * user choices survive.
 */
using FD2Configuration.Core;

namespace FD2Configuration.Protocols.Pos
{
    public sealed class Pcc : IPosProtocol
    {
        public string Key => "PCC";
        public string MachineKey => "PCC";

        public void ApplyDefaults(IDictionary<string, string> values)
        {
            // Default to three decimal places for volume & PPU
            if (string.IsNullOrWhiteSpace(values.GetOrEmpty("VolumeDP"))) values["VolumeDP"] = "3";
            // Dollars use 2 places: a row with blank DPs and Port becomes 3/2/3 with Port set to
            // Defaults.PosPort.
            if (string.IsNullOrWhiteSpace(values.GetOrEmpty("DollarDP"))) values["DollarDP"] = "2";
            if (string.IsNullOrWhiteSpace(values.GetOrEmpty("PPUDP"))) values["PPUDP"] = "3";
            if (string.IsNullOrWhiteSpace(values.GetOrEmpty("Port"))) values["Port"] = Defaults.PosPort;
        }
    }
}
