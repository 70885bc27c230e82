/*
 * Holds a tank's id, label, fuel grade and readings; each reading is a nullable decimal, so one
 * never set stays null rather than zero.
 */
using AlteRel;

namespace SOLRENIX.Models;

public class Tank
{
    public int TankId { get; set; }
    public string? Label { get; set; }
    public decimal? capacity { get; set; }
    public FuelGrade fuelGrade { get; set; }
    public decimal? tcVolume { get; set; }
    public decimal? ullage { get; set; }
    public decimal? height { get; set; }
    public decimal? water { get; set; }
    public decimal? temp { get; set; }
}
