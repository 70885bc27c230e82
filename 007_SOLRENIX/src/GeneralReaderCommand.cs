using SOLRENIX.Enums;

namespace SOLRENIX
{
    /// <summary>
    /// One request of the POS side for a card reader, put on the reader's Commands queue by the
    /// reader manager and carried out by the reader side on its next pass. Only the settings of
    /// its type are filled in.
    /// </summary>
    public class GeneralReaderCommand
    {
        public enum CommandType
        {
            beepercontrol,
            displaydata,
            keyentrytype,
            printoutput,
            softkeydata,
            barcodecontrol,
            emv_continuetransaction,
            emv_completetransaction,
            apdurequest,
            validatepinblock,
            preloaddisplaymessage,
            chipcardcommand,
            setemvappdata,
            setemvpublickey,
            pinprompt,
            sendemvdata
        }

        public enum KeyEntryType
        {
            Unknown
        }

        public class Settings
        {
            public int beepDurationMs;
            public string displayString;
            public int keyEntry_type;
            public int keyEntry_echo;
            public int keyEntry_securePromptID;
            public int keyEntry_spMin;
            public int keyEntry_spMax;
            public bool keyEntry_Encrypt;
            public string PANforPIN = "";
            public string printBuffer;
            public char printJob;
            public SoftKeyAction softkeyaction;
            public int softkeyID;
            public string softkeyString;
            public string CAPDU;
            public string PINBlock;
            public bool ChipCardEnable;
            public object EmvAppData;
            public object EmvPublicKey;
        }

        public CommandType type;
        public Settings settings = new Settings();

        public GeneralReaderCommand(CommandType type)
        {
            this.type = type;
        }
    }
}
