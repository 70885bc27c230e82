/*
 * Fallback protocol names, communication type, addresses and ports, used wherever a configuration
 * value is missing or blank.
 */
namespace FD2Configuration.Core;

public static class Defaults
{
    public const string DispenserProtocol = "Generic";
    public const string ReaderProtocol = "CONEXXUS";
    public const string PosProtocol = "PCC";

    public const string CommType = "Ethernet";
    public const string IpGeneric = "127.0.0.1";
    public const string IpOther = "192.168.0.200";
    public const string PosPort = "9200";
    public const string ReaderPort = "9700";

    /// <summary>
    /// Matching ignores case. Only the default dispenser protocol gets the local address, and any
    /// other name gets the other address. A null name is treated as empty.
    /// </summary>
    public static string IpForDispenserProtocol(string protocol)
    {
        return string.Equals(protocol ?? "", DispenserProtocol, StringComparison.OrdinalIgnoreCase)
            ? IpGeneric
            : IpOther;
    }
}
