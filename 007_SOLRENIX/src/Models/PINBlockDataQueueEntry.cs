/*
 * Carries one terminal's PIN block and KSN, with flags for success and cancellation.
 */
namespace SOLRENIX.Models
{
	public class PINBlockDataQueueEntry
	{
		public int TerminalID { get; set; }
		public int sq { get; set; }
		public string PINBlock { get; set; }
		public string KSN { get; set; }
		public bool success { get; set; }
		public bool Cancelled { get; set; }
	}
}
