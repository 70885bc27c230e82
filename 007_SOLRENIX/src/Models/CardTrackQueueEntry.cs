/*
 * Carries the magnetic track strings and chip card data read from one device. The MAX_ constants
 * give size limits, but nothing in this class applies them.
 */
namespace SOLRENIX.Models
{
	public class CardTrackQueueEntry
	{
		public const int MAX_TRACK1_SIZE = 81;
		public const int MAX_TRACK2_SIZE = 41;
		public const int MAX_TRACK3_SIZE = 109;
		public const int MAX_CHIP_CARD_DATA_SIZE = 4096;

		public int DeviceNumber { get; set; }
		public int DeviceType { get; set; }
		public string Track1 { get; set; }
		public string Track2 { get; set; }
		public string Track3 { get; set; }
		public string ChipCardData { get; set; }
		public int ChipCardDataCount { get; set; }
	}
}
