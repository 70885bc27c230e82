/*
 * Simple queue entry types for barcode scans, key input, APDU exchanges and PIN block results,
 * each tagged with a device or terminal number.
 */
using SOLRENIX.Enums;
using System.Buffers;

namespace SOLRENIX.Models.Readers
{
    public class BarcodeEntry
    {
        public int DeviceNumber;
        public string BarcodeData;
        public BarcodeType BarcodeType;
    }

    public class CardKeyQueueEntry
    {
        public const int MAX_KEY_SIZE = 25;
        public const int MAX_BARCODE_COUNT = 99;
        public const int MAX_EMV_QUE_SIZE = 99;

        public int DeviceNumber { get; set; }
        public byte[] KeyBuffer { get; set; } // key data
        /// <summary>
        /// ByteCount is set separately from KeyBuffer, and nothing here keeps it consistent with
        /// the array's length.
        /// </summary>
        public uint ByteCount { get; set; } // key count

        public CardKeyQueueEntry()
        {

        }
    }

    public class APDUDataQueueEntry
    {
        public int TerminalID { get; set; }

        public int sq { get; set; }
        public string CAPDU { get; set; }
        public string RAPDU { get; set; }
    }

    public class PINBlockDataQueueEntry
    {
        public int TerminalID { get; set; }
        public int sq { get; set; } = 0;
        public string PINBlock { get; set; }
        public string KSN { get; set; }
        /// <summary>
        /// Both success and Cancelled start false, so a fresh entry reads as neither succeeded nor
        /// cancelled until a result is recorded.
        /// </summary>
        public bool success { get; set; } = false;
        public bool Cancelled { get; set; } = false;


    }

}
