/*
 * Carries a single dark-mode on/off flag.
 */
namespace AlteRel.Models;

public class DarkModeModel
{
    public bool darkmode { get; set; }
}
