/*
 * Places the data folder under the machine-wide application data folder and the XML config file
 * inside it, creating the folder when absent.
 */
namespace FD2Configuration.Core;

public static class Paths
{
    public static string DataRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "FuelDirect2");

    public static string ConfigFile => Path.Combine(DataRoot, "config.xml");

    public static void EnsureDataRoot()
    {
        if (!Directory.Exists(DataRoot))
        {
            Directory.CreateDirectory(DataRoot);
        }
    }
}
