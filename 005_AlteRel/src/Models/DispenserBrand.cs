/*
 * A dispenser brand record: numeric id and optional name.
 */
namespace AlteRel.Models;

public class DispenserBrand
{
    public int id { get; set; }
    public string? dispenserbrand { get; set; }
}
