/*
 * Holds one EMV application's parameters as strings: identifiers, terminal action codes, data
 * object lists, floor limit, thresholds, PIN bypass and capabilities. The trailing members track
 * this entry's transfer to a reader.
 */
using System;

namespace SOLRENIX.Models
{
	public class EMVApplications
	{
		public string Name { get; set; }
		public string Rid { get; set; }
		public string Pix { get; set; }
		public string Version { get; set; }
		public string TerminalActionCodeDefault { get; set; }
		public string TerminalActionCodeDenial { get; set; }
		public string TerminalActionCodeOnline { get; set; }
		public string SelectionIndicator { get; set; }
		public string DDOL { get; set; }
		public string TDOL { get; set; }
		public string FloorLimit { get; set; }
		public string ThresholdValue { get; set; }
		public string TargetPercentage { get; set; }
		public string MaxTargetPercentage { get; set; }
		public string PinBypass { get; set; }
		public string TerminalCapability { get; set; }
		public string ApprovalAmount { get; set; }

		//Used in reader management purposes (not real)
		public int? sequence { get; set; }
		public int ID { get; set; }
		/// <summary>
		/// Both flags start false on each new instance, and this class never changes them.
		/// </summary>
		public bool DataSent { get; set; } = false;
		public bool waitForResponse { get; set; } = false;
	}
}
