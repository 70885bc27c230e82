/*
 * Two parallel data holders describe the same nineteen device queues in the same order: QueueCount
 * holds a count for each queue and QueueSize holds a size for each. The queues cover card tracks,
 * keys, packets in and out, key config, display, preload messages, beeper, print, cash in and out,
 * errors, barcodes, three EMV stages, APDUs, PIN blocks and PINs.
 */
namespace SOLRENIX.Models
{
    /// <summary>
    /// Every count defaults to zero. Nothing here links a count to its matching size, so callers
    /// must pair them by name.
    /// </summary>
    public class QueueCount
    {
        public int TrackEntryCount { get; set; }
        public int KeyEntryCount { get; set; }
        public int PacketInEntryCount { get; set; }
        public int KeyConfigEntryCount { get; set; }
        public int DisplayEntryCount { get; set; }
        public int PreloadMsgEntryCount { get; set; }
        public int BeeperEntryCount { get; set; }
        public int PrintEntryCount { get; set; }
        public int PacketOutEntryCount { get; set; }
        public int CashInEntryCount { get; set; }
        public int CashOutEntryCount { get; set; }
        public int ErrorEntryCount { get; set; }
        public int BarcodeEntryCount { get; set; }
        public int EMVAppSelectedCount { get; set; }
        public int EMVOnlineApprRequestCount { get; set; }
        public int EMVTransactionResultCount { get; set; }
        public int APDUEntryCount { get; set; }
        public int PinBlockEntryCount { get; set; }
        public int PinEntryCount { get; set; }

    }

    /// <summary>
    /// Sizes are plain ints with no bounds checks. The three EMV names differ from QueueCount's
    /// (EMV_OnlineApprovalSize against EMVOnlineApprRequestCount), so the names cannot be matched
    /// mechanically.
    /// </summary>
    public class QueueSize
    {
        public int TrackEntrySize { get; set; }
        public int KeyEntrySize { get; set; }
        public int PacketInEntrySize { get; set; }
        public int KeyConfigEntrySize { get; set; }
        public int DisplayEntrySize { get; set; }
        public int PreloadMsgEntrySize { get; set; }
        public int BeeperEntrySize { get; set; }
        public int PrintEntrySize { get; set; }
        public int PacketOutEntrySize { get; set; }
        public int CashInEntrySize { get; set; }
        public int CashOutEntrySize { get; set; }
        public int ErrorEntrySize { get; set; }
        public int BarcodeEntrySize { get; set; }
        public int EMV_AppSelectedSize { get; set; }
        public int EMV_OnlineApprovalSize { get; set; }
        public int EMV_TransactionResultSize { get; set; }
        public int APDUEntrySize { get; set; }
        public int PinBlockEntrySize { get; set; }
        public int PinEntrySize { get; set; }


    }
}
