/*
 * Defines label/value choice items and the field definitions that protocol classes return.
 * XmlConfigStore uses a definition's Name as both the grid column name and the XML element name.
 * It uses DefaultValue as the fallback when a value is blank, and sorts fields by Order before
 * writing them.
 */
namespace FD2Configuration.Core;

public sealed class OptionItem
{
    public string Label { get; }
    public string Value { get; }

    public OptionItem(string label, string value)
    {
        Label = label;
        Value = value;
    }

    /// <summary>
    /// Shows the label, or the value when the label is null, or the type name when both are null.
    /// </summary>
    public override string ToString() => Label ?? Value ?? base.ToString()!;
}

/// <summary>
/// One grid column / XML element. For <see cref="FieldKind.Combo"/>, supply either
/// <paramref name="options"/> (strings) or <paramref name="pairs"/> (label/value items).
/// </summary>
public sealed class FieldDefinition
{
    public string Name { get; }
    public string Label { get; }
    public FieldKind Kind { get; }
    public IReadOnlyList<string>? Options { get; }
    public IReadOnlyList<OptionItem>? Pairs { get; }
    public string DefaultValue { get; }
    /// <summary>Sort order of the field; lower first.</summary>
    public int Order { get; }

    /// <summary>
    /// A plain field with no choice list, so Options and Pairs both stay null.
    /// </summary>
    public FieldDefinition(
        string name,
        string label,
        FieldKind kind,
        string defaultValue = "",
        int order = 0)
    {
        Name = name;
        Label = label;
        Kind = kind;
        // A null default is stored as an empty string, so DefaultValue is never null.
        DefaultValue = defaultValue ?? "";
        Order = order;
        Options = null;
        Pairs = null;
    }

    /// <summary>
    /// A string choice list with a caller-chosen Kind; Pairs stays null, so at most one of the two
    /// lists is set.
    /// </summary>
    public FieldDefinition(
        string name,
        string label,
        FieldKind kind,
        IReadOnlyList<string>? options,
        string defaultValue = "",
        int order = 0)
    {
        Name = name;
        Label = label;
        Kind = kind;
        Options = options;
        DefaultValue = defaultValue ?? "";
        Order = order;
        Pairs = null;
    }

    /// <summary>
    /// A label/value choice list; Kind is fixed to Combo and Options stays null.
    /// </summary>
    public FieldDefinition(
        string name,
        string label,
        IReadOnlyList<OptionItem>? pairs,
        string defaultValue = "",
        int order = 0)
    {
        Name = name;
        Label = label;
        Kind = FieldKind.Combo;
        Pairs = pairs;
        DefaultValue = defaultValue ?? "";
        Order = order;
        Options = null;
    }
}
