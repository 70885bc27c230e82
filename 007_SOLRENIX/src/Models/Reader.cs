using System.Collections.Generic;
using System.Collections.Concurrent;

using SOLRENIX.Enums;
using SOLRENIX.Models;

using Newtonsoft.Json;
using static SOLRENIX.GeneralReaderCommand;

namespace SOLRENIX.Models
{
	public class Reader
	{
        public int readerId { get; set; }
		public ReaderModel? readerModel { get; set; }
		public string config { get; set; }

		public string PackageVersion { get; set; }
        public string DeviceManufacturer { get; set; }
        public string DeviceType { get; set; }
		public string OperationalState { get; set; }
		public string TerminalState { get; set; }
		public string BatteryState { get; set; }
		public string DisplayStatus { get; set; }

        public List<string> SupportedDisplayLanguages { get; set; } = new List<string>();
        public string CurrentDisplayLanguage { get; set; }

		public List<DisplayPrompts> PromptList { get; set; } = new List<DisplayPrompts>();
		public string MagStripeStatus { get; set; }
		public string[] TrackData { get; set; } = new string[3];
		public bool MagStripeOpen { get; set; }
		public string CardPosition { get; set; }
		public string EMVStatus { get; set; }
		public string EMVPosition { get; set; }
		public string EMV_AtrData { get; set; }
		public string EMV_RAPDU { get; set; }
		public int EMV_RAPDU_seq { get; set; } = 0;
		public string EMV_State { get; set; }
		public string PrinterStatus { get; set; }
		public string PaperStatus { get; set; }
		public List<string> PrinterFonts { get; set; }
		public List<string> DisplayFonts { get; set; }
		
		public string KeypadStatus { get; set; }
		public string KeypadType { get; set; }
		public string[] SoftKeyStrings { get; set; }
		public bool EMVOpenedAtStartup { get; set; }
		public bool EMVOpen { get; set; } = false;

		public byte PrintCapabilities { get; set; } = 255;

		public bool isStartingUp { get; set; } = true; // Flag to indicate if the reader is starting up
		public bool isLoggedOn { get; set; } = false; // Flag to indicate if the reader is logged on

		public bool contactless_enabled { get; set; } = false; // Flag to indicate if contactless is enabled
		public bool AskedForPIN { get; set; } = false; // Flag to indicate if the reader has asked for PIN

		public bool DEBUG_CARD_OPEN_CHECK { get; set; } = true; //Flag to indicate if debug card open checks are enabled
		public bool DEBUG_CHIP_DEACTIVATE_CHECK { get; set; } = true; //Flag to indicate if debug chip deactivate checks are enabled

		public bool EMVApplicationsRequired { get; set; } = false; // Flag to indicate if EMV application is required

		public List<EMVApplications> EMVApplications { get; set; } = new List<EMVApplications>();// List of available EMV applications

		public List<Readers.EMVPublicKeys> EMVPublicKeys { get; set; } = new List<Readers.EMVPublicKeys>(); // List of EMV public keys
		public List<Readers.RemoteAIDFilter> RemoteAIDFilter { get; set; } = new List<Readers.RemoteAIDFilter>(); // List of remote AID filters

		public List<Readers.SupportedKeyHierarchies> hierarchies { get; set; } = new List<Readers.SupportedKeyHierarchies>(); // List of supported keys

		public bool StartMessageSent { get; set; } = false; // Flag to indicate if the start message has been sent to the POS system
		public bool BootMessageSent { get; set; } = false; // Flag to indicate if the boot message has been sent to the POS system
		public bool BootMessagePrep { get; set; } = false; // Flag to indicate if the boot message has been prepared
		public bool GetHierarchies { get; set; } = true; // Flag to indicate if supported hierarchies and keys has been retrieved
		public bool StartupPromptCheck { get; set; } = true; // Flag to indicate if the startup prompts have been retrieved
		public bool PendingRemoveCard { get; set; } = false; // Flag to indicate if the reader is waiting for the card to be removed
		public bool EMVCOMPLETE { get; set; } = false; // Flag to indicate if the reader has completed the EMV process
		public bool AppsCleared { get; set; } = false; // Flag to indicate if the applications have been cleared
		public ConcurrentQueue<GeneralReaderCommand> Commands { get; set; } = new ConcurrentQueue<GeneralReaderCommand>();
		public List<Readers.APDUDataQueueEntry> APDUCommands { get; set; } = new List<Readers.APDUDataQueueEntry>();
		
		public bool quickChip { get; set; } = true;     // Flag to indicate if quick chip is enabled, default is true
		public bool barcode { get; set; } = false;      // Flag to indicate if barcode scanner is present
		public bool cashAcceptor { get; set; } = false;  // Flag to indicate if cash acceptor is present
		public string? Chip_Status {  get; set; } // Flag to indicate chip status
		public string? Chip_Message { get; set; } // Chip message to display on the screen
		public string? Chip_State { get; set; } // Chip state to display on the screen
		public bool RFID { get; set; } = false;         // Flag to indicate if RFID reader is present       
		
		public bool loggedOn { get; set; } = false;
		public bool customerMadeSelection { get; set; } = false;
		public bool printerIdle { get; set; } = false;
		public bool printerError { get; set; } = false;
		public bool printerPaperOut { get; set; } = false;
		public bool printerPaperLow { get; set; } = false;
		
		public KeyEntryType KeyEntryType { get; set; } = KeyEntryType.Unknown;
		public bool KeyEntryEcho { get; set; } = false;
		public Readers.ReaderStartupFlags Flags { get; set; } = new Readers.ReaderStartupFlags();

		public string PrintBody { get; set; }
		public string PrintHeader { get; set; }
		public string PrintFooter { get; set; }
		
		public string KeyConfig { get; set; }
	}
}
