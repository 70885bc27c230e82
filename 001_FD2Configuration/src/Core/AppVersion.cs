/*
 * Holds the version numbers; with their defaults, Current reads "v25.12.2".
 */
namespace FD2Configuration.Core;

public static class AppVersion
{
    public static int Major { get; private set; } = 25;
    public static int Minor { get; private set; } = 12;
    public static int Patch { get; private set; } = 2;

    public static string Current => $"v{Major}.{Minor}.{Patch}";
}
