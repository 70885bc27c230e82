/*
 * Holds the commit hash that the program prints when it starts.
 */
namespace FuelDirectUpdater;

public static class GitInfo
{
    public const string CommitHash = "4534e485d0873591bdb59b40731cc479402760b0";
}
