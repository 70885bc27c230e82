/*
 * One station's latest call: account and location ids, machine and network identity, software
 * versions, dispenser count, coordinates, OS and customer name. machineid starts empty, never
 * null, while lastcall, dispensers and coordinates stay null when absent.
 */
namespace AlteRel.Models;

public class CustomerStationCall
{
    public int backofficeid { get; set; }
    public int locationid { get; set; }
    public string? locationname { get; set; }
    public string machineid { get; set; } = string.Empty;
    public string? ipaddress { get; set; }
    public DateTime? lastcall { get; set; }
    public string? managerversion { get; set; }
    public string? version { get; set; }
    public int? dispensers { get; set; }
    public int producttype { get; set; }
    public int registerid { get; set; }
    public double? latitude { get; set; }
    public double? longitude { get; set; }
    public string? ipinfo { get; set; }
    public string? os { get; set; }
    public string? customer { get; set; }
}
