/*
 * A language record: numeric Id and its name, defaulting to empty.
 */
namespace AlteRel.Models;

public class Language
{
    public int Id { get; set; }
    public string language { get; set; } = "";
}
