/*
 * One page of back-office accounts plus separate total and blocked counts.
 */
namespace AlteRel.Models;

public class BackOfficeAccountsPage
{
    public List<BackOfficeAccount> items { get; set; } = [];
    public int total { get; set; }
    public int blocked { get; set; }
}
