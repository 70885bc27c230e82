/*
 * One report row: account, location, IP address and the last heartbeat time, which may be null.
 */
namespace AlteRel.Models;

public class HeartbeatReportRow
{
    public int accountid { get; set; }
    public string? accountname { get; set; }
    public int locationid { get; set; }
    public string? location { get; set; }
    public string? ip { get; set; }
    public DateTime? lastheartbeat { get; set; }
}
