/*
 * Carries an admin account's profile, status flags, last access time and privileges.
 */
namespace AlteRel.Models;

public class AdminAccount
{
    public int id { get; set; }
    public string? user { get; set; }
    public string? name { get; set; }
    public string? email { get; set; }
    public bool disabled { get; set; }
    public bool mfaenabled { get; set; }
    public int language { get; set; } = 1;
    public DateTime? lastaccess { get; set; }
    /// <summary>
    /// privileges and privilegecsv are separate properties; this class does not keep the list and
    /// the comma-separated text in step.
    /// </summary>
    public List<string> privileges { get; set; } = [];
    public string? privilegecsv { get; set; }
    public string? password { get; set; }
}
