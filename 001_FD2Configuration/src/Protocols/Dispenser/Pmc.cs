/*
 * Dispenser protocol entry for Pmc. It adds one Dollar/Volume preset choice, defaulting to Dollar
 * and ordered 110, at both channel and position level, and fills in blank decimal-place values.
 */
using FD2Configuration.Core;

namespace FD2Configuration.Protocols.Dispenser;

public sealed class Pmc : IDispenserProtocol
{
    public string Key => "PMC";
    public string MachineKey => "PMC";

    public IEnumerable<FieldDefinition> ChannelFields()
    {
        yield return new FieldDefinition("PRESETTYPE", "PRESETTYPE", FieldKind.Combo, new[] { "Dollar", "Volume" }, "Dollar", 110);
    }

    public IEnumerable<FieldDefinition> PositionFields()
    {
        yield return new FieldDefinition("PRESETTYPE", "PRESETTYPE", FieldKind.Combo, new[] { "Dollar", "Volume" }, "Dollar", 110);
    }

    /// <summary>
    /// Fills only blank or missing VolumeDP, DollarDP and PPUDP, with 3, 2 and 3. Values already
    /// set are kept.
    /// </summary>
    public void ApplyChannelDefaults(IDictionary<string, string> values)
    {
        if (string.IsNullOrWhiteSpace(values.GetOrEmpty("VolumeDP"))) values["VolumeDP"] = "3";
        if (string.IsNullOrWhiteSpace(values.GetOrEmpty("DollarDP"))) values["DollarDP"] = "2";
        if (string.IsNullOrWhiteSpace(values.GetOrEmpty("PPUDP"))) values["PPUDP"] = "3";
    }

    /// <summary>
    /// Positions use the same defaults as the channel.
    /// </summary>
    public void ApplyPositionDefaults(IDictionary<string, string> values)
    {
        ApplyChannelDefaults(values);
    }
}
