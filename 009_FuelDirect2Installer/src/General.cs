namespace FuelDirect2Installer;

public static class General
{
    /// <summary>
    /// The setup's version, shown in the window title and written to the uninstall entry.
    /// </summary>
    public static readonly string version = typeof(General).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
}
