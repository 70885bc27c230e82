/*
 * A brand record: id, name text and an optional logo.
 */
namespace AlteRel.Models;

public class Brand
{
    public int Id { get; set; }
    public string brand { get; set; } = "";
    public string? logo { get; set; }
}
