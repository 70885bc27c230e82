/*
 * Carries an account id with a charge amount and optional charge date.
 */
namespace AlteRel.Models;

public class CustomerChargeModel
{
    public int id { get; set; }
    public decimal chargeamount { get; set; }
    public DateTime? chargedate { get; set; }
}
