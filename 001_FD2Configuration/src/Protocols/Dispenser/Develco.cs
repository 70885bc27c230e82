/*
 * Declares the Develco dispenser protocol with no editable fields at either level. Its only effect
 * is to set VolumeDP, DollarDP and PPUDP to 3, 2 and 3 when they are blank.
 */
using FD2Configuration.Core;
using System.Collections.Generic;

namespace FD2Configuration.Protocols.Dispenser;

public sealed class Develco : IDispenserProtocol
{
    public string Key => "Develco";
    public string MachineKey => "Develco";

    public IEnumerable<FieldDefinition> ChannelFields()
    {
        yield break;
    }

    public IEnumerable<FieldDefinition> PositionFields()
    {
        yield break;
    }

    public void ApplyChannelDefaults(IDictionary<string, string> values)
    {
        if (string.IsNullOrWhiteSpace(values.GetOrEmpty("VolumeDP"))) values["VolumeDP"] = "3";
        if (string.IsNullOrWhiteSpace(values.GetOrEmpty("DollarDP"))) values["DollarDP"] = "2";
        if (string.IsNullOrWhiteSpace(values.GetOrEmpty("PPUDP"))) values["PPUDP"] = "3";
    }

    public void ApplyPositionDefaults(IDictionary<string, string> values)
    {
        // Positions receive the same three defaults as channels, so changing the channel defaults
        // changes both.
        ApplyChannelDefaults(values);
    }
}
