/*
 * A country record: numeric Id and its name, defaulting to empty.
 */
namespace AlteRel.Models;

public class Country
{
    public int Id { get; set; }
    public string country { get; set; } = "";
}
