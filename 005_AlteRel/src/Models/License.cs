/*
 * A license for a customer id: product ids, BIOS, processor, MAC, hard drive, machine and Windows
 * ids, version, notes and creation time.
 */
namespace AlteRel.Models;

public class License
{
    public int id { get; set; }
    public int customerid { get; set; }
    public string? productid { get; set; }
    public string? decryptedid { get; set; }
    public string? biosid { get; set; }
    public string? processorid { get; set; }
    public string? macaddress { get; set; }
    public string? harddriveid { get; set; }
    public string? machineid { get; set; }
    public string? winproductid { get; set; }
    public string? version { get; set; }
    public string? notes { get; set; }
    /// <summary>
    /// createdat is not nullable, so an unset value is DateTime.MinValue.
    /// </summary>
    public DateTime createdat { get; set; }
}
