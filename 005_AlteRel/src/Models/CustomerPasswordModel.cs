/*
 * Pairs a customer id with a new password value.
 */
namespace AlteRel.Models;

public class CustomerPasswordModel
{
    public int id { get; set; }
    public string? newPassword { get; set; }
}
