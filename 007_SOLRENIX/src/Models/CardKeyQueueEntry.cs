/*
 * Queues keypad input from one device as raw bytes plus a count. The size constants are not
 * enforced here.
 */
namespace SOLRENIX.Models
{
	public class CardKeyQueueEntry
	{
		public const int MAX_KEY_SIZE = 25;
		public const int MAX_BARCODE_COUNT = 99;
		public const int MAX_EMV_QUE_SIZE = 99;

		public int DeviceNumber { get; set; }
		public byte[] KeyBuffer { get; set; }
		public uint ByteCount { get; set; }
	}
}
