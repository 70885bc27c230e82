/*
 * Four dispenser protocols each report a Key and a MachineKey, which are the same string in every
 * class. Each lists the extra fields that channel and position settings offer, and fills blank
 * entries in a settings dictionary with fixed defaults. A value is replaced only when GetOrEmpty
 * gives a null, empty or whitespace string, so any value already set is kept. Bennett's field
 * lists share the static modelPairs list.
 */
using FD2Configuration.Core;

namespace FD2Configuration.Protocols.Dispenser;

public sealed class Bennett : IDispenserProtocol
{
    /// <summary>
    /// The second element of each pair is the string the MODEL field and the defaults work with.
    /// For example, "1B" belongs to "1-Handle Blender (3+0)" and is the default model.
    /// </summary>
    private static readonly List<OptionItem> modelPairs = new()
    {
        new("1-Handle SPD", "1SPD"),
        new("1-Handle SPD (6000 Series)", "6000"),
        new("1-Handle Blender (3+0)", "1B"),
        new("2-Handle Blender (3+1)", "2B"),
        new("3-Handle MPD", "3MPD"),
        new("3-Handle MPD (8000 Series)", "8000")
    };
    public string Key => "Bennett";
    public string MachineKey => "Bennett";
    /// <summary>
    /// The iterator builds new FieldDefinition objects on each enumeration. PositionFields yields
    /// the same two fields with the same defaults.
    /// </summary>
    public IEnumerable<FieldDefinition> ChannelFields()
    {
        yield return new("NUMOFDISPLAYS", "# of PPU Displays", FieldKind.Combo, new[] { "1", "2" }, "1", 100);
        yield return new("MODEL", "MODEL", modelPairs, "1B", 110);
    }
    public IEnumerable<FieldDefinition> PositionFields()
    {
        yield return new("NUMOFDISPLAYS", "# of PPU Displays", FieldKind.Combo, new[] { "1", "2" }, "1", 100);
        yield return new("MODEL", "MODEL", modelPairs, "1B", 110);
    }
    /// <summary>
    /// The method can safely run again or after saved values are loaded. For example,
    /// {"MODEL":"3MPD"} keeps 3MPD and gains VolumeDP "3", DollarDP "2", PPUDP "3" and
    /// NUMOFDISPLAYS "1".
    /// </summary>
    public void ApplyChannelDefaults(IDictionary<string, string> values)
    {
        if (string.IsNullOrWhiteSpace(values.GetOrEmpty("VolumeDP"))) values["VolumeDP"] = "3";
        if (string.IsNullOrWhiteSpace(values.GetOrEmpty("DollarDP"))) values["DollarDP"] = "2";
        if (string.IsNullOrWhiteSpace(values.GetOrEmpty("PPUDP"))) values["PPUDP"] = "3";
        if (string.IsNullOrWhiteSpace(values.GetOrEmpty("NUMOFDISPLAYS"))) values["NUMOFDISPLAYS"] = "1";
        if (string.IsNullOrWhiteSpace(values.GetOrEmpty("MODEL"))) values["MODEL"] = "1B";
    }
    /// <summary>
    /// Positions get only the defaults for their two fields, not VolumeDP, DollarDP or PPUDP as
    /// channels do.
    /// </summary>
    public void ApplyPositionDefaults(IDictionary<string, string> values)
    {
        if (string.IsNullOrWhiteSpace(values.GetOrEmpty("NUMOFDISPLAYS"))) values["NUMOFDISPLAYS"] = "1";
        if (string.IsNullOrWhiteSpace(values.GetOrEmpty("MODEL"))) values["MODEL"] = "1B";
    }
}

public sealed class Dart : IDispenserProtocol
{
    public string Key => "DW_Dart";
    public string MachineKey => "DW_Dart";
    /// <summary>
    /// Yields nothing, so Dart adds no protocol-specific fields.
    /// </summary>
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
    /// <summary>
    /// Positions reuse the channel defaults, so they also receive the VolumeDP, DollarDP and PPUDP
    /// entries.
    /// </summary>
    public void ApplyPositionDefaults(IDictionary<string, string> values) => ApplyChannelDefaults(values);
}

public sealed class Deer : IDispenserProtocol
{
    public string Key => "Deer";
    public string MachineKey => "Deer";
    public IEnumerable<FieldDefinition> ChannelFields()
    {
        yield return new("NUMOFDISPLAYS", "# of PPU Displays", FieldKind.Combo, new[] { "1", "2" }, "1", 100);
        yield return new("DIGITPRESET", "DIGITPRESET", FieldKind.Combo, new[] { "4", "6" }, "4", 120);
    }
    public IEnumerable<FieldDefinition> PositionFields()
    {
        yield return new("NUMOFDISPLAYS", "# of PPU Displays", FieldKind.Combo, new[] { "1", "2" }, "1", 100);
        yield return new("DIGITPRESET", "DIGITPRESET", FieldKind.Combo, new[] { "4", "6" }, "4", 120);
    }
    /// <summary>
    /// Only the three shared keys get defaults here, so NUMOFDISPLAYS and DIGITPRESET stay as they
    /// are in the dictionary.
    /// </summary>
    public void ApplyChannelDefaults(IDictionary<string, string> values)
    {
        if (string.IsNullOrWhiteSpace(values.GetOrEmpty("VolumeDP"))) values["VolumeDP"] = "3";
        if (string.IsNullOrWhiteSpace(values.GetOrEmpty("DollarDP"))) values["DollarDP"] = "2";
        if (string.IsNullOrWhiteSpace(values.GetOrEmpty("PPUDP"))) values["PPUDP"] = "3";
    }
    public void ApplyPositionDefaults(IDictionary<string, string> values) => ApplyChannelDefaults(values);
}

/// <summary>
/// Behaves like Dart, with no extra fields and the same three defaults for channels and positions,
/// and differs only in its keys.
/// </summary>
public sealed class GenericDispenser : IDispenserProtocol
{
    public string Key => "Generic";
    public string MachineKey => "Generic";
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
    public void ApplyPositionDefaults(IDictionary<string, string> values) => ApplyChannelDefaults(values);
}
