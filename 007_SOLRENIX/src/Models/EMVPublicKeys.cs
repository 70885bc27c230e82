/*
 * Keydefinitions holds one public key's parts and hash. EMVPublicKeys groups such keys under a RID
 * with send-tracking flags.
 */
using System.Collections.Generic;

namespace SOLRENIX.Models
{
	public class Keydefinitions
	{
		public string SignAlgorithm { get; set; }
		public string Exponent { get; set; }
		public string Modulus { get; set; }
		public string Number { get; set; }
		public string HashAlgorithm { get; set; }
		public string HashValue { get; set; }
	}

	public class EMVPublicKeys
	{
		public string Rid { get; set; }
		public int? sequence { get; set; }
		/// <summary>
		/// Keys starts as an empty list, so entries can be added without a null check.
		/// </summary>
		public List<Keydefinitions> Keys { get; set; } = new List<Keydefinitions>();

		public bool DataSent { get; set; } = false;
		public bool waitForResponse { get; set; } = false;
	}
}
