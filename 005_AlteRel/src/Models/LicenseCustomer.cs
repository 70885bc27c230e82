/*
 * A license customer's contact, address, tax id and notes, with an active flag that starts true
 * and a non-nullable creation time.
 */
namespace AlteRel.Models;

public class LicenseCustomer
{
    public int id { get; set; }
    public string? name { get; set; }
    public string? contactname { get; set; }
    public string? email { get; set; }
    public string? phone { get; set; }
    public string? address { get; set; }
    public string? city { get; set; }
    public string? state { get; set; }
    public string? zip { get; set; }
    public string? taxid { get; set; }
    public bool active { get; set; } = true;
    /// <summary>
    /// Unset, createdat stays DateTime.MinValue.
    /// </summary>
    public DateTime createdat { get; set; }
    public string? notes { get; set; }
}
