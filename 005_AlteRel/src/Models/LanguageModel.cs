/*
 * Carries one integer language value.
 */
namespace AlteRel.Models;

public class LanguageModel
{
    public int language { get; set; }
}
