/*
 * Holds a logged-in admin's session: identity, login and activity times, preferences, MFA state
 * and a comma-separated privilege string. privileges re-parses privilegecsv on every read, and
 * Has, HasAnyReport and the can* flags all search that parsed list.
 */
using System;
namespace AlteRel.Models;

public class AdminSessionUserData
{
    public const int MfaLoginLimit = 10;

    public uint id { get; set; }
    public DateTime logintime { get; set; }
    public DateTime lastactivity { get; set; }
    public int userid { get; set; }
    public string? key { get; set; }
    public string? user { get; set; }
    public string? name { get; set; }
    public string? email { get; set; }
    public bool usermanagement { get; set; }
    public int language { get; set; } = 1;
    public string initials => Utils.GetInitials(name ?? string.Empty);

    public bool mfaenabled { get; set; }
    public string? mfasecret { get; set; }
    public bool darkmode { get; set; }
    public bool mustchangepassword { get; set; }
    public int logincount { get; set; }

    /// <summary>
    /// True only when MFA is off and logincount exceeds MfaLoginLimit: at 10 logins it is false, at
    /// 11 it is true.
    /// </summary>
    public bool mustSetupMfa => !mfaenabled && logincount > MfaLoginLimit;

    public string? privilegecsv { get; set; }

    /// <summary>
    /// Null or empty text gives an empty list; entries are not trimmed, so "a, b" yields " b" and
    /// Has("b") is false.
    /// </summary>
    public List<string> privileges =>
        string.IsNullOrEmpty(privilegecsv)
            ? []
            : privilegecsv.Split(',').ToList();

    public bool Has(string privilegeKey) => privileges.Contains(privilegeKey);

    public bool HasAnyReport => privileges.Any(p => p.StartsWith("view_report_", StringComparison.Ordinal));

    public bool canpublishreleases => Has("publish_releases");
    public bool canapproverequests => Has("approve_requirements");
    public bool canviewcallers => Has("view_callers");
}
