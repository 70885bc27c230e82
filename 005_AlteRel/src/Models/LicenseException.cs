/*
 * One recorded license exception: time, machine, product, license and customer ids, version,
 * message, IP address and customer name.
 */
namespace AlteRel.Models;

public class LicenseException
{
    public int id { get; set; }
    /// <summary>
    /// exceptiontime is not nullable, so it is DateTime.MinValue when unset.
    /// </summary>
    public DateTime exceptiontime { get; set; }
    public string? machineid { get; set; }
    public string? productid { get; set; }
    public int licenseid { get; set; }
    public int customerid { get; set; }
    public string? version { get; set; }
    public string? message { get; set; }
    public string? ipaddress { get; set; }
    public string? customername { get; set; }
}
