/*
 * Holds a back-office customer account: contact details, database location, product flags,
 * industry, country, update group and charge settings.
 */
namespace AlteRel.Models;

public class BackOfficeAccount
{
    public int id { get; set; }
    public string? customer { get; set; }
    public string? phone { get; set; }
    public string? fax { get; set; }
    public string? address { get; set; }
    public string? city { get; set; }
    public string? state { get; set; }
    public string? zip { get; set; }
    /// <summary>
    /// server defaults to 1 and port to 3306, the standard MySQL port, when not set.
    /// </summary>
    public int server { get; set; } = 1;
    public string? db { get; set; }
    public int port { get; set; } = 3306;
    public int transactions { get; set; }
    public string? email { get; set; }
    public bool phonepay { get; set; }
    public bool lite { get; set; }
    public int industry { get; set; }
    public int country { get; set; }
    public int updategroup { get; set; }
    public bool topupauthorized { get; set; }
    /// <summary>
    /// A charge amount can exist with a null chargedate.
    /// </summary>
    public decimal chargeamount { get; set; }
    public DateTime? chargedate { get; set; }
    public string? password { get; set; }
}
