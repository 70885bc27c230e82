/*
 * Pairs a local IP address and mask with Display text, which ToString returns.
 */
using System.Net;

public sealed class NicChoice
{
    public string Display { get; set; } = string.Empty;
    public IPAddress LocalIp { get; set; } = IPAddress.Any;
    public IPAddress Mask { get; set; } = IPAddress.Any;
    public override string ToString() => Display;
}
