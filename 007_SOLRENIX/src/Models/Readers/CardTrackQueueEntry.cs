/*
 * Data holders for card reader input: one stripe-and-chip read per device, the EMV session state
 * for a terminal, and the public keys for one RID. The keys carry separate sent, waiting and
 * sequence state for contact and contactless delivery.
 */
using System.Collections.Generic;

namespace SOLRENIX.Models.Readers
{
    public class CardTrackQueueEntry
    {
        /// <summary>
        /// These limits are only constants. The string setters below do not check them, so any
        /// length check has to happen where entries are filled.
        /// </summary>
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
        /// <summary>
        /// ChipCardDataCount is stored separately from ChipCardData and is not derived from it, so
        /// both must be set together.
        /// </summary>
        public int ChipCardDataCount { get; set; }

    }

    /// <summary>
    /// EMV QUEUE
    /// </summary>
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
        /// <summary>
        /// Approval and FailReason start at each enum's zero value until a result is assigned.
        /// </summary>
        public SOLRENIX.Enums.EMVTransactionApprovalEnum Approval { get; set; }
        public SOLRENIX.Enums.EMVTransactionFailReasonEnum FailReason { get; set; }
    }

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
        /// <summary>
        /// Keys starts as an empty list, so keys can be added without a null check unless a caller
        /// replaces it with null.
        /// </summary>
        public List<Keydefinitions> Keys { get; set; } = new List<Keydefinitions>();
        public bool DataSent { get; set; } = false;
        public bool waitForResponse { get; set; } = false;
        /// <summary>
        /// A nullable sequence lets "no sequence set" be told apart from a sequence of 0.
        /// </summary>
        public int? sequence { get; set; } = null;

        /// <summary>
        /// These three mirror DataSent, waitForResponse and sequence for the contactless interface,
        /// so the two interfaces can progress independently.
        /// </summary>
        public bool ContactlessDataSent { get; set; } = false;
        public bool ContactlessWaitForResponse { get; set; } = false;
        public int? ContactlessSequence { get; set; } = null;
    }
}
