// Model types of the FDOS_COMM library that frmPortSelect edits: dispenser and reader channels and
// the brand lists, with the members the form uses.
namespace FDOS_COMM.Resources.Derived.ProductCommunication
{
    public enum DispenserBrands { NO_BRAND = 0, GILBARCO, WAYNE, BENNETT, BENNETT485, TOKHEIM, KRAUS, TATSUNO, DEER, PMC, DART, GENERIC, DONGHWA, MECHANICAL, HONGYANG }

    public enum ReaderBrands { NO_BRAND = 0, GENERIC, BENNETT, CONEXXUS, GILBARCO, TOKHEIM }

    public enum PricesignBrands { NO_BRAND = 0, BEVER, NOVYC, NUMERITEX, NUMERITEXTOPPER, DAKTRONICS, EVERBRITE, SKYLINE, PWM, PASSPORTCOMPATIBLE, VERIFONECOMPATIBLE, GENERIC }

    public enum ModelType { BEN_SPD, BEN_SPD6000, BEN_MPD, BEN_MPD8000, BEN_3_0, BEN_3_1, TOK_162, TOK_262, TOK_MMD, TOK_TCS, TOK_TCS_BLENDER, TOK_TCS_VAR_BLENDER }

    /// <summary>
    /// The settings of one dispenser, or the defaults of a channel
    /// </summary>
    public struct Dispenser
    {
        public int dolDP, volDP, PPUDP;
        public int SFC, HoseTest, _5_6_Digit, NoHoseAuth;
        public int IsGallons, BCD, numOfDisplays, MOPButtons, SingleHose;
        public int _4DigitPreset, VolumePreset;
        public string modelType;
    }

    public class DispenserChannel
    {
        public string brand;
        public Dispenser ChannelDefaults;
        public bool LoggingEnabled;
        public string LogFileName;
        public Dispenser[] Dispensers = new Dispenser[16];
    }

    /// <summary>
    /// The settings of one card reader, or the defaults of a channel
    /// </summary>
    public struct Reader
    {
        public string BaudRate, DisplayType, RFID, EMV, Barcode, Model;
        public bool QuickChip;
    }

    public class ReaderChannel
    {
        public string brand;
        public Reader ChannelDefaults;
        public Reader[] Readers = new Reader[16];
    }
}
