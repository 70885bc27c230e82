/*
 * Boolean startup progress flags for a reader; every flag is false on a new instance.
 */
namespace SOLRENIX.Models.Readers
{
    public class ReaderStartupFlags
    {
        /// <summary>
        /// No member checks the flags together, so any all-steps-done test must read each property
        /// itself.
        /// </summary>
        public bool DeviceManufacturerReceived { get; set; }
        public bool PromptsRetrieved { get; set; }
        public bool AllPromptsSent { get; set; }
        public bool BootPromptDisplayed { get; set; }
        public bool OperationalStateReceived { get; set; }
        public bool TerminalStateReceived { get; set; }
        public bool EMVStatusReceived { get; set; }
        public bool EMVKeysDownloaded { get; set; }
        public bool EMVAppsDownloaded { get; set; }
        public bool MagStripeStatusReceived { get; set; }
        public bool DisplayStatusReceived { get; set; }
        public bool PrinterStatusReceived { get; set; }
        public bool KeypadStatusReceived { get; set; }
        public bool SupportedLanguagesReceived { get; set; }
        public bool CurrentLanguageReceived { get; set; }
        public bool FinalPromptSent { get; set; }
        public bool EMVReaderOpened { get; set; }
        /// <summary>
        /// Unlike the others, ClearedTags has an internal setter, so only code in the same assembly
        /// can set it, though any caller can read it.
        /// </summary>
        public bool ClearedTags { get; internal set; }
    }
}
