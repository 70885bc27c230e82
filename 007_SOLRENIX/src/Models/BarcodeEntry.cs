using SOLRENIX.Enums;
using System;

namespace SOLRENIX.Models
{
	/// <summary>
	/// Single FIFO entry - data only, no logic.
	/// </summary>
	public class BarcodeEntry
	{
		public int DeviceNumber;
		public string BarcodeData;   // full text from 0x0700
		public BarcodeType BarcodeType;
	}
}
