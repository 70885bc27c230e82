/*
 * Per-machine license call record: ids, version, IP details and coordinates, first and last call
 * times, call count and customer name.
 */
namespace AlteRel.Models;

public class LicenseHeartbeat
{
    public int id { get; set; }
    public string? machineid { get; set; }
    public string? productid { get; set; }
    public int licenseid { get; set; }
    public int customerid { get; set; }
    public string? version { get; set; }
    public string? ipaddress { get; set; }
    public string? ipinfo { get; set; }
    public double? latitude { get; set; }
    public double? longitude { get; set; }
    /// <summary>
    /// firstcall is nullable; lastcall is not and defaults to DateTime.MinValue.
    /// </summary>
    public DateTime? firstcall { get; set; }
    public DateTime lastcall { get; set; }
    public int callcount { get; set; }
    public string? customername { get; set; }
}
