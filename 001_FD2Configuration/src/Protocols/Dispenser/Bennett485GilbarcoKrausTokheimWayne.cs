/*
 * Describes six dispenser protocols for the configuration grids. Each gives a Key and MachineKey
 * (the same string in every class), the fields shown on a channel row and on a fueling-position
 * row, and two methods that fill in blank values. Those methods only write a key when GetOrEmpty,
 * or TryGetValue for Kraus MODEL, yields null, empty or whitespace, so a value the user entered is
 * kept. Every channel method also sets VolumeDP 3, DollarDP 2 and PPUDP 3. Among the position
 * methods, only the two Kraus classes set these.
 */
using FD2Configuration.Core;

namespace FD2Configuration.Protocols.Dispenser;

/// <summary>
/// Channel and position rows carry the same two fields, a display count and a model.
/// </summary>
public sealed class Bennett485 : IDispenserProtocol
{
    /// <summary>
    /// Each item pairs a label with a short code. The defaults below name the code, for example
    /// "1B". One static list is shared by both field lists.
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
    public string Key => "Bennett485";
    public string MachineKey => "Bennett485";
    public IEnumerable<FieldDefinition> ChannelFields()
    {
        yield return new("NUMOFDISPLAYS", "# of PPU Displays", FieldKind.Combo, new[] { "1", "2" }, "1", 100);
        yield return new("MODEL", "Model", modelPairs, "1B", 110);
    }
    public IEnumerable<FieldDefinition> PositionFields()
    {
        yield return new("NUMOFDISPLAYS", "# of PPU Displays", FieldKind.Combo, new[] { "1", "2" }, "1", 100);
        yield return new("MODEL", "Model", modelPairs, "1B", 110);
    }
    /// <summary>
    /// The defaults written here match the default values in the field definitions above, so a
    /// blank cell ends up like a new one.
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
    /// Position rows get the two field defaults but no decimal places.
    /// </summary>
    public void ApplyPositionDefaults(IDictionary<string, string> values)
    {
        if (string.IsNullOrWhiteSpace(values.GetOrEmpty("NUMOFDISPLAYS"))) values["NUMOFDISPLAYS"] = "1";
        if (string.IsNullOrWhiteSpace(values.GetOrEmpty("MODEL"))) values["MODEL"] = "1B";
    }
}

/// <summary>
/// SPEED exists only at channel level. Positions carry the other five fields.
/// </summary>
public sealed class Gilbarco : IDispenserProtocol
{
    public string Key => "Gilbarco";
    public string MachineKey => "Gilbarco";
    public IEnumerable<FieldDefinition> ChannelFields()
    {
        yield return new("SPEED", "Channel Speed", FieldKind.Combo, new[] { "Modular", "Legacy" }, "Modular", 100);
        yield return new("SFC", "SFC", FieldKind.Check, "1", 110);
        yield return new("DIGITMODE", "DIGITMODE", FieldKind.Combo, new[] { "5", "6", "7", "8" }, "5", 120);
        yield return new("PPUX10", "PPUX10", FieldKind.Check, "0", 130);
        yield return new("HOSETEST", "HOSETEST", FieldKind.Check, "1", 140);
        yield return new("NEL", "NEL", FieldKind.Check, "0", 150);
    }
    public IEnumerable<FieldDefinition> PositionFields()
    {
        yield return new("SFC", "SFC", FieldKind.Check, "1", 110);
        yield return new("DIGITMODE", "DIGITMODE", FieldKind.Combo, new[] { "5", "6", "7", "8" }, "5", 120);
        yield return new("PPUX10", "PPUX10", FieldKind.Check, "0", 130);
        yield return new("HOSETEST", "HOSETEST", FieldKind.Check, "1", 140);
        yield return new("NEL", "NEL", FieldKind.Check, "0", 150);
    }
    /// <summary>
    /// For example, SFC "" and no DIGITMODE key become "1" and "5", while a DIGITMODE of "0" or an
    /// NEL of "0" is left as given.
    /// </summary>
    public void ApplyChannelDefaults(IDictionary<string, string> values)
    {
        if (string.IsNullOrWhiteSpace(values.GetOrEmpty("VolumeDP"))) values["VolumeDP"] = "3";
        if (string.IsNullOrWhiteSpace(values.GetOrEmpty("DollarDP"))) values["DollarDP"] = "2";
        if (string.IsNullOrWhiteSpace(values.GetOrEmpty("PPUDP"))) values["PPUDP"] = "3";
        if (string.IsNullOrWhiteSpace(values.GetOrEmpty("SPEED"))) values["SPEED"] = "Modular";
        if (string.IsNullOrWhiteSpace(values.GetOrEmpty("SFC"))) values["SFC"] = "1";
        if (string.IsNullOrWhiteSpace(values.GetOrEmpty("DIGITMODE"))) values["DIGITMODE"] = "5";
        if (string.IsNullOrWhiteSpace(values.GetOrEmpty("PPUX10"))) values["PPUX10"] = "0";
        if (string.IsNullOrWhiteSpace(values.GetOrEmpty("HOSETEST"))) values["HOSETEST"] = "1";
        if (string.IsNullOrWhiteSpace(values.GetOrEmpty("NEL"))) values["NEL"] = "0";
    }
    public void ApplyPositionDefaults(IDictionary<string, string> values)
    {
        if (string.IsNullOrWhiteSpace(values.GetOrEmpty("SFC"))) values["SFC"] = "1";
        if (string.IsNullOrWhiteSpace(values.GetOrEmpty("DIGITMODE"))) values["DIGITMODE"] = "5";
        if (string.IsNullOrWhiteSpace(values.GetOrEmpty("PPUX10"))) values["PPUX10"] = "0";
        if (string.IsNullOrWhiteSpace(values.GetOrEmpty("HOSETEST"))) values["HOSETEST"] = "1";
        if (string.IsNullOrWhiteSpace(values.GetOrEmpty("NEL"))) values["NEL"] = "0";
    }
}

/// <summary>
/// Channels and positions share one MODEL field with choices MTI and KRAUS.
/// </summary>
public sealed class Kraus : IDispenserProtocol
{
    public string Key => "Kraus";
    public string MachineKey => "Kraus";
    public IEnumerable<FieldDefinition> ChannelFields()
    {
        yield return new("MODEL", "MODEL", FieldKind.Combo, new[] { "MTI", "KRAUS" }, "KRAUS", 120);
    }
    public IEnumerable<FieldDefinition> PositionFields()
    {
        yield return new("MODEL", "MODEL", FieldKind.Combo, new[] { "MTI", "KRAUS" }, "KRAUS", 120);
    }
    public void ApplyChannelDefaults(IDictionary<string, string> values)
    {
        if (string.IsNullOrWhiteSpace(values.GetOrEmpty("VolumeDP"))) values["VolumeDP"] = "3";
        if (string.IsNullOrWhiteSpace(values.GetOrEmpty("DollarDP"))) values["DollarDP"] = "2";
        if (string.IsNullOrWhiteSpace(values.GetOrEmpty("PPUDP"))) values["PPUDP"] = "3";
        // Same rule as the other lines: a missing or blank MODEL becomes KRAUS.
        if (!values.TryGetValue("MODEL", out var model) || string.IsNullOrWhiteSpace(model)) values["MODEL"] = "KRAUS";
    }
    /// <summary>
    /// Unlike the channel method, this fills decimal places and does not set MODEL.
    /// </summary>
    public void ApplyPositionDefaults(IDictionary<string, string> values)
    {
        if (string.IsNullOrWhiteSpace(values.GetOrEmpty("VolumeDP"))) values["VolumeDP"] = "3";
        if (string.IsNullOrWhiteSpace(values.GetOrEmpty("DollarDP"))) values["DollarDP"] = "2";
        if (string.IsNullOrWhiteSpace(values.GetOrEmpty("PPUDP"))) values["PPUDP"] = "3";
    }
}

/// <summary>
/// Fields and defaults match Kraus; only the keys differ.
/// </summary>
public sealed class Kraus4Channel : IDispenserProtocol
{
    public string Key => "Kraus4Channel";
    public string MachineKey => "Kraus4Channel";
    public IEnumerable<FieldDefinition> ChannelFields()
    {
        yield return new("MODEL", "MODEL", FieldKind.Combo, new[] { "MTI", "KRAUS" }, "KRAUS", 120);
    }
    public IEnumerable<FieldDefinition> PositionFields()
    {
        yield return new("MODEL", "MODEL", FieldKind.Combo, new[] { "MTI", "KRAUS" }, "KRAUS", 120);
    }
    public void ApplyChannelDefaults(IDictionary<string, string> values)
    {
        if (string.IsNullOrWhiteSpace(values.GetOrEmpty("VolumeDP"))) values["VolumeDP"] = "3";
        if (string.IsNullOrWhiteSpace(values.GetOrEmpty("DollarDP"))) values["DollarDP"] = "2";
        if (string.IsNullOrWhiteSpace(values.GetOrEmpty("PPUDP"))) values["PPUDP"] = "3";
        if (!values.TryGetValue("MODEL", out var model) || string.IsNullOrWhiteSpace(model)) values["MODEL"] = "KRAUS";
    }
    public void ApplyPositionDefaults(IDictionary<string, string> values)
    {
        if (string.IsNullOrWhiteSpace(values.GetOrEmpty("VolumeDP"))) values["VolumeDP"] = "3";
        if (string.IsNullOrWhiteSpace(values.GetOrEmpty("DollarDP"))) values["DollarDP"] = "2";
        if (string.IsNullOrWhiteSpace(values.GetOrEmpty("PPUDP"))) values["PPUDP"] = "3";
    }
}

public sealed class Tokheim : IDispenserProtocol
{
    /// <summary>
    /// Label-and-code pairs for MODEL. The default "162" is a code.
    /// </summary>
    private static readonly List<OptionItem> modelPairs = new()
    {
        new("162 (Mechanical)", "162"),
        new("262 (incl. Kraus emulation)", "262"),
        new("TCS Blender", "TCSBLENDER"),
        new("TCS Variable Blender", "TCSVARIABLE"),
        new("MMD", "MMD"),
        new("TCS", "TCS")
    };
    public string Key => "Tokheim";
    public string MachineKey => "Tokheim";
    public IEnumerable<FieldDefinition> ChannelFields()
    {
        yield return new("MODEL", "MODEL", modelPairs, "162", 100);
        yield return new("GALLONS", "Gallons/Liters", FieldKind.Combo, new[] { "Gallons", "Liters" }, "Gallons", 110);
    }
    public IEnumerable<FieldDefinition> PositionFields()
    {
        yield return new("MODEL", "MODEL", modelPairs, "162", 100);
        yield return new("GALLONS", "Gallons/Liters", FieldKind.Combo, new[] { "Gallons", "Liters" }, "Gallons", 110);
    }
    public void ApplyChannelDefaults(IDictionary<string, string> values)
    {
        if (string.IsNullOrWhiteSpace(values.GetOrEmpty("VolumeDP"))) values["VolumeDP"] = "3";
        if (string.IsNullOrWhiteSpace(values.GetOrEmpty("DollarDP"))) values["DollarDP"] = "2";
        if (string.IsNullOrWhiteSpace(values.GetOrEmpty("PPUDP"))) values["PPUDP"] = "3";
        if (string.IsNullOrWhiteSpace(values.GetOrEmpty("MODEL"))) values["MODEL"] = "162";
        if (string.IsNullOrWhiteSpace(values.GetOrEmpty("GALLONS"))) values["GALLONS"] = "Gallons";
    }
    /// <summary>
    /// Positions get the model and unit defaults, but not decimal places.
    /// </summary>
    public void ApplyPositionDefaults(IDictionary<string, string> values)
    {
        if (string.IsNullOrWhiteSpace(values.GetOrEmpty("MODEL"))) values["MODEL"] = "162";
        if (string.IsNullOrWhiteSpace(values.GetOrEmpty("GALLONS"))) values["GALLONS"] = "Gallons";
    }
}

/// <summary>
/// Channel and position rows carry the same five fields: a display count and four check boxes
/// stored as "1" or "0".
/// </summary>
public sealed class Wayne : IDispenserProtocol
{
    public string Key => "Wayne";
    public string MachineKey => "Wayne";
    public IEnumerable<FieldDefinition> ChannelFields()
    {
        yield return new("NUMOFDISPLAYS", "# of PPU Displays", FieldKind.Combo, new[] { "1", "2" }, "1", 100);
        yield return new("DIGITDOLLAR7", "7 Digit Auth", FieldKind.Check, "0", 110);
        yield return new("BCD", "BCD", FieldKind.Check, "1", 130);
        yield return new("MOP", "MOP Buttons", FieldKind.Check, "0", 140);
        yield return new("WVDECIMALS", "Use Dispenser DP Settings", FieldKind.Check, "0", 150);
    }
    public IEnumerable<FieldDefinition> PositionFields()
    {
        yield return new("NUMOFDISPLAYS", "# of PPU Displays", FieldKind.Combo, new[] { "1", "2" }, "1", 100);
        yield return new("DIGITDOLLAR7", "7 Digit Auth", FieldKind.Check, "0", 110);
        yield return new("BCD", "BCD", FieldKind.Check, "1", 130);
        yield return new("MOP", "MOP Buttons", FieldKind.Check, "0", 140);
        yield return new("WVDECIMALS", "Use Dispenser DP Settings", FieldKind.Check, "0", 150);
    }
    public void ApplyChannelDefaults(IDictionary<string, string> values)
    {
        if (string.IsNullOrWhiteSpace(values.GetOrEmpty("VolumeDP"))) values["VolumeDP"] = "3";
        if (string.IsNullOrWhiteSpace(values.GetOrEmpty("DollarDP"))) values["DollarDP"] = "2";
        if (string.IsNullOrWhiteSpace(values.GetOrEmpty("PPUDP"))) values["PPUDP"] = "3";
        if (string.IsNullOrWhiteSpace(values.GetOrEmpty("NUMOFDISPLAYS"))) values["NUMOFDISPLAYS"] = "1";
        if (string.IsNullOrWhiteSpace(values.GetOrEmpty("DIGITDOLLAR7"))) values["DIGITDOLLAR7"] = "0";
        if (string.IsNullOrWhiteSpace(values.GetOrEmpty("BCD"))) values["BCD"] = "1";
        if (string.IsNullOrWhiteSpace(values.GetOrEmpty("MOP"))) values["MOP"] = "0";
        if (string.IsNullOrWhiteSpace(values.GetOrEmpty("WVDECIMALS"))) values["WVDECIMALS"] = "0";
    }
    /// <summary>
    /// Repeats the channel defaults except for the three decimal places.
    /// </summary>
    public void ApplyPositionDefaults(IDictionary<string, string> values)
    {
        if (string.IsNullOrWhiteSpace(values.GetOrEmpty("NUMOFDISPLAYS"))) values["NUMOFDISPLAYS"] = "1";
        if (string.IsNullOrWhiteSpace(values.GetOrEmpty("DIGITDOLLAR7"))) values["DIGITDOLLAR7"] = "0";
        if (string.IsNullOrWhiteSpace(values.GetOrEmpty("BCD"))) values["BCD"] = "1";
        if (string.IsNullOrWhiteSpace(values.GetOrEmpty("MOP"))) values["MOP"] = "0";
        if (string.IsNullOrWhiteSpace(values.GetOrEmpty("WVDECIMALS"))) values["WVDECIMALS"] = "0";
    }
}
