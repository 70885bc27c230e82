/*
 * Gathers one terminal's EMV session data: ATR, tags, PIN and queuing flags, the application and
 * key sets, and the approval result or failure reason.
 */
using SOLRENIX.Enums;

namespace SOLRENIX.Models
{
	public class EMVDataQueueEntry
	{
		public int TerminalID { get; set; }
		public string AtrData { get; set; }
		public string EMVTags { get; set; }

		public bool AskedForPIN { get; set; }
		public bool AppQueued { get; set; }
		public bool PublicKeysQueued { get; set; }

		public EMVApplications EMVApplications { get; set; }
		public EMVPublicKeys EMVPublicKeys { get; set; }

		public EMVTransactionApprovalEnum Approval { get; set; }

		public EMVTransactionFailReasonEnum FailReason { get; set; }

		
	}
}
