/*
 * An industry record: numeric id and optional name.
 */
namespace AlteRel.Models;

public class Industry
{
    public int id { get; set; }
    public string? industry { get; set; }
}
