/*
 * API address, user, password and OAuth token endpoint settings, each defaulting to an empty
 * string rather than null.
 */
namespace AlteRel.Models;

public class APIConfig
{
    public string apiaddress { get; set; } = string.Empty;
    public string apiuser { get; set; } = string.Empty;
    public string apipassword { get; set; } = string.Empty;
    public string oauthtokenendpoint { get; set; } = string.Empty;
}
