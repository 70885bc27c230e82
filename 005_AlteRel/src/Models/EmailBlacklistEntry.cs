/*
 * A single blacklisted email address, defaulting to empty.
 */
namespace AlteRel.Models;

public class EmailBlacklistEntry
{
    public string email { get; set; } = "";
}
