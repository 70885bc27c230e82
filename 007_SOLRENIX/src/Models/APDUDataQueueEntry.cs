/*
 * Pairs one terminal's command APDU with its response, numbered by sq.
 */
namespace SOLRENIX.Models
{
	public class APDUDataQueueEntry
	{
		public int TerminalID { get; set; }
		public int sq { get; set; }
		public string CAPDU { get; set; }
		public string RAPDU { get; set; }
	}
}
