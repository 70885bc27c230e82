/*
 * One report row pairing an account with its server, database name and database version.
 */
namespace AlteRel.Models;

public class DbVersionReportRow
{
    public int accountid { get; set; }
    public string? accountname { get; set; }
    public int server { get; set; }
    public string? db { get; set; }
    public string? dbversion { get; set; }
}
