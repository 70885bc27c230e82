/*
 * Keeps the settings of four channels for each of six device types in memory and shows them on a
 * form. Changing the channel or device type combo runs ChannelChanged, which reloads the brand
 * list, hides the option controls and reapplies the channel's stored brand through SelectBrand.
 * Picking a brand runs BrandChanged, which writes the brand name into the channel through the
 * ChannelBrand reference. Edits of dispenser or reader options reach ConfigChanged, which copies
 * them into the channel defaults or one device slot, as chosen by selectedDeviceID. Channel
 * numbers are 1-based on screen and in selectedChannel, and one is subtracted to index the arrays.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Windows.Forms;
using FDOS_COMM.Resources.Derived.Carwash;
using FDOS_COMM.Resources.Derived.POS;
using FDOS_COMM.Resources.Derived.ProductCommunication;
using FDOS_COMM.Resources.Derived.VapourRecovery;

namespace FDSharpGUI {
    /// <summary>
    /// The order must match the items added to cbDeviceType, since ChannelChanged casts the combo
    /// index to this enum. ChannelBrand also relies on ATG and PRICESIGN coming last, mapping them
    /// to rows 0 and 1 of OtherChannelBrands.
    /// </summary>
    public enum DeviceType { DISPENSERS, READERS, POS, CARWASH, ATG, PRICESIGN }

    /// <summary>
    /// Chooses which option list DropdownValue and GetDropdownIndex use for a dispenser setting.
    /// </summary>
    public enum ConfigType { GB_SFC, GB_HOSE_TEST, GB_DIGIT_MODE, DW_BCD, DW_MOP, DW_SINGLE_HOSE, BEN_2F, DEER_DIGIT, PMC_PRESET_TYPE, NO_HANDLE_AUTH, NUM_OF_DISPLAYS, GALLONS_LITRES, GB_MODEL, BEN_MODEL, KRAUS_MTI, TOK_MODEL }

    public enum ConfigTypeReader { CON_MODEL, CON_QC, GB_BAUD, GB_DISPLAY, GB_RFID, GB_EMV, GB_BARCODE }

    public partial class frmPortSelect : Form {

        /// <summary>
        /// Sizes every channel array and the channel combo, which offers 1 to 4.
        /// </summary>
        private const int MAX_CHANNELS = 4;
        private const string CHANNEL_DEFAULTS_STRING = "Channel Defaults";

        /// <summary>
        /// Display names of the dispenser brands. They fill the brand combo and are what a
        /// dispenser channel's brand field stores; BrandStringToInt matches them back to the enum.
        /// </summary>
        private static readonly Dictionary<DispenserBrands, string> DispenserBrandStrings = new Dictionary<DispenserBrands, string> {
            { DispenserBrands.NO_BRAND, "None" }, { DispenserBrands.GILBARCO, "Gilbarco" }, { DispenserBrands.WAYNE, "Wayne" },
            { DispenserBrands.BENNETT, "Bennett" }, { DispenserBrands.BENNETT485, "Bennett485" }, { DispenserBrands.TOKHEIM, "Tokheim" },
            { DispenserBrands.KRAUS, "Kraus" }, { DispenserBrands.TATSUNO, "Tatsuno" }, { DispenserBrands.DEER, "Deer" },
            { DispenserBrands.PMC, "PMC" }, { DispenserBrands.DART, "Dart" }, { DispenserBrands.GENERIC, "Generic" },
            { DispenserBrands.DONGHWA, "Donghwa" }, { DispenserBrands.MECHANICAL, "Mechanical" }, { DispenserBrands.HONGYANG, "HongYang" } };
        private static readonly Dictionary<ReaderBrands, string> ReaderBrandStrings = new Dictionary<ReaderBrands, string> {
            { ReaderBrands.NO_BRAND, "None" }, { ReaderBrands.GENERIC, "Generic" }, { ReaderBrands.BENNETT, "Bennett" },
            { ReaderBrands.CONEXXUS, "Conexxus" }, { ReaderBrands.GILBARCO, "Gilbarco" }, { ReaderBrands.TOKHEIM, "Tokheim" } };
        /// <summary>
        /// Maps upper-cased reader names to the enum, e.g. "CONEXXUS" to ReaderBrands.CONEXXUS.
        /// ToDictionary would throw if two names differed only in case.
        /// </summary>
        private static readonly Dictionary<string, ReaderBrands> ReaderBrandStringToInt = ReaderBrandStrings.ToDictionary(b => b.Value.ToUpper(), b => b.Key);
        private static readonly Dictionary<POSProtocols, string> POSProtocolStrings = new Dictionary<POSProtocols, string> {
            { POSProtocols.NO_BRAND, "None" }, { POSProtocols.FUELDIRECTSOCKETSERIAL, "FuelDirectSocketSerial" }, { POSProtocols.PCC, "PCC" },
            { POSProtocols.PAM1000, "PAM1000" }, { POSProtocols.WAYNEHYPERPIB, "WayneHyperPIB" } };
        private static readonly Dictionary<CarwashBrands, string> CarwashBrandStrings = new Dictionary<CarwashBrands, string> {
            { CarwashBrands.NO_BRAND, "None" }, { CarwashBrands.UNITEC, "Unitec" }, { CarwashBrands.RYKO, "Ryko" } };
        private static readonly Dictionary<ATGBrands, string> ATGBrandStrings = new Dictionary<ATGBrands, string> {
            { ATGBrands.NO_BRAND, "None" }, { ATGBrands.VR350, "VR350" }, { ATGBrands.VR250, "VR250" }, { ATGBrands.INCON, "INCON" } };
        /// <summary>
        /// Built from the enum itself, so each price sign brand is shown by its member name, e.g.
        /// NUMERITEXTOPPER, while NO_BRAND shows as "None".
        /// </summary>
        private static readonly Dictionary<PricesignBrands, string> PriceSignBrandStrings = Enum.GetValues(typeof(PricesignBrands)).Cast<PricesignBrands>()
            .ToDictionary(b => b, b => b == PricesignBrands.NO_BRAND ? "None" : b.ToString());

        private static readonly Dictionary<ModelType, string> ModelTypeStrings = new Dictionary<ModelType, string> {
            { ModelType.BEN_SPD, "1-Handle SPD" }, { ModelType.BEN_SPD6000, "1-Handle SPD (6000 Series)" },
            { ModelType.BEN_MPD, "3-Handle MPD" }, { ModelType.BEN_MPD8000, "3-Handle MPD (8000 Series)" },
            { ModelType.BEN_3_0, "1-Handle Blender (3+0)" }, { ModelType.BEN_3_1, "2-Handle Blender (3+1)" },
            { ModelType.TOK_162, "162 (Mechanical)" }, { ModelType.TOK_262, "262 (incl. Kraus emulation)" }, { ModelType.TOK_MMD, "MMD" },
            { ModelType.TOK_TCS, "TCS" }, { ModelType.TOK_TCS_BLENDER, "TCS Blender" }, { ModelType.TOK_TCS_VAR_BLENDER, "TCS Variable Blender" } };
        /// <summary>
        /// Maps stored model codes to display text, e.g. "6000" to "1-Handle SPD (6000 Series)".
        /// StoreDispenserConfigs searches it in reverse to save the code for Bennett and Tokheim
        /// models.
        /// </summary>
        private static readonly Dictionary<string, string> ModelTypeXMLToDisplay = new Dictionary<string, string> {
            { "1SPD", ModelTypeStrings[ModelType.BEN_SPD] }, { "6000", ModelTypeStrings[ModelType.BEN_SPD6000] },
            { "3MPD", ModelTypeStrings[ModelType.BEN_MPD] }, { "8000", ModelTypeStrings[ModelType.BEN_MPD8000] },
            { "1B", ModelTypeStrings[ModelType.BEN_3_0] }, { "2B", ModelTypeStrings[ModelType.BEN_3_1] },
            { "162", ModelTypeStrings[ModelType.TOK_162] }, { "262", ModelTypeStrings[ModelType.TOK_262] }, { "MMD", ModelTypeStrings[ModelType.TOK_MMD] },
            { "TCS", ModelTypeStrings[ModelType.TOK_TCS] }, { "TCSBLENDER", ModelTypeStrings[ModelType.TOK_TCS_BLENDER] },
            { "TCSVARIABLE", ModelTypeStrings[ModelType.TOK_TCS_VAR_BLENDER] } };

        /// <summary>
        /// One channel object per channel number minus one. Each dispenser channel holds its
        /// defaults and 16 per-dispenser slots.
        /// </summary>
        private readonly DispenserChannel[] DispenserChannels = Enumerable.Range(0, MAX_CHANNELS).Select(i => new DispenserChannel()).ToArray();
        private readonly ReaderChannel[] ReaderChannels = Enumerable.Range(0, MAX_CHANNELS).Select(i => new ReaderChannel()).ToArray();
        private readonly POSChannel[] POSChannels = Enumerable.Range(0, MAX_CHANNELS).Select(i => new POSChannel()).ToArray();
        private readonly CarwashChannel[] CarwashChannels = Enumerable.Range(0, MAX_CHANNELS).Select(i => new CarwashChannel()).ToArray();
        // ATG and price-sign channels hold only their brand
        private readonly string[,] OtherChannelBrands = new string[2, MAX_CHANNELS];

        /// <summary>
        /// Integer value of the shown brand in the current device type's enum. BrandChanged skips
        /// work when the picked brand equals it, and the store methods switch on it. It starts at
        /// -1, which no brand enum value equals.
        /// </summary>
        private int CurrentBrand = -1;
        /// <summary>
        /// 0 means the channel defaults and n above 0 means device slot n-1. A negative value makes
        /// ConfigChanged ignore edits.
        /// </summary>
        private int selectedDeviceID = -1;
        private int selectedChannel = 1;
        private DeviceType selectedDeviceType = DeviceType.DISPENSERS;
        /// <summary>
        /// While true, ConfigChanged ignores combo events, so filling the option combos from stored
        /// settings does not write back into them.
        /// </summary>
        private bool populatingConfigs = false;

        public frmPortSelect()
        {
            InitializeComponent();
            for (int i = 1; i <= MAX_CHANNELS; i++)
                cbChannel.Items.Add(i);
            cbDeviceType.Items.AddRange(new object[] { "Dispensers", "Readers", "POS", "Car Wash", "ATG", "Price Signs" });
            // Ports are read once here, so a port that appears later is not listed.
            cbPort.Items.AddRange(SerialPort.GetPortNames());
            // InitializeComponent has already wired ChannelChanged, so this fires it while
            // cbChannel has no selection and it returns early. The next line fires it again with
            // both combos set, which shows the channel 1 dispensers.
            cbDeviceType.SelectedIndex = 0;
            cbChannel.SelectedIndex = 0;
        }

        /// <summary>
        /// Shows the brand and options of the chosen channel and device type
        /// </summary>
        private void ChannelChanged(object sender, EventArgs e)
        {
            if (cbChannel.SelectedIndex < 0 || cbDeviceType.SelectedIndex < 0)
                return;
            // Combo index 0 is channel 1.
            selectedChannel = cbChannel.SelectedIndex + 1;
            selectedDeviceType = (DeviceType)cbDeviceType.SelectedIndex;

            cbBrand.Items.Clear();
            cbBrand.Items.AddRange(BrandStrings(selectedDeviceType).Values.ToArray());
            cbComType.Items.Clear();
            cbComType.Items.AddRange(new object[] { "Serial", "Ethernet" });

            // Hides every option control before the brand is reapplied, so controls of the
            // previous device type do not stay visible.
            SelectNoBrand();
            // A channel never given a brand holds null, which matches no name, so BrandStringToInt
            // gives 0 and NO_BRAND is applied.
            SelectBrand(BrandStringToInt(ChannelBrand(), selectedDeviceType));
        }

        private void BrandChanged(object sender, EventArgs e)
        {
            if (cbBrand.SelectedIndex < 0)
                return;
            string brandString = cbBrand.SelectedItem.ToString();
            int brand = BrandStringToInt(brandString, selectedDeviceType);
            // Reselecting the brand already shown leaves the stored brand and its options as they
            // are.
            if (brand == CurrentBrand)
                return;
            // Assigns through the returned reference, so the name lands straight in the channel
            // object or the OtherChannelBrands cell. It is stored before SelectBrand runs.
            ChannelBrand() = brandString;
            SelectBrand(brand);
        }

        private void SelectBrand(int brand)
        {
            switch (selectedDeviceType)
            {
                case DeviceType.DISPENSERS: SelectDispenserBrand(brand); break;
                case DeviceType.READERS: SelectReaderBrand(brand); break;
                case DeviceType.POS: SelectPOSProtocol(brand); break;
                case DeviceType.CARWASH: SelectCarwashBrand(brand); break;
                case DeviceType.ATG: SelectATGBrand(brand); break;
                case DeviceType.PRICESIGN: SelectPriceSignBrand(brand); break;
            }
        }

        /// <summary>
        /// Returns a reference to the brand storage of the selected channel and device type, so
        /// callers can both read it and assign it. For example, PRICESIGN on channel 3 gives
        /// OtherChannelBrands[1, 2].
        /// </summary>
        private ref string ChannelBrand()
        {
            int i = selectedChannel - 1;
            switch (selectedDeviceType)
            {
                case DeviceType.DISPENSERS: return ref DispenserChannels[i].brand;
                case DeviceType.READERS: return ref ReaderChannels[i].brand;
                case DeviceType.POS: return ref POSChannels[i].brand;
                case DeviceType.CARWASH: return ref CarwashChannels[i].brand;
                default: return ref OtherChannelBrands[selectedDeviceType - DeviceType.ATG, i];
            }
        }

        /// <summary>
        /// Builds a fresh int-keyed copy on each call, which lets one code path serve all six brand
        /// enums.
        /// </summary>
        private static Dictionary<int, string> BrandStrings(DeviceType type)
        {
            switch (type)
            {
                case DeviceType.DISPENSERS: return DispenserBrandStrings.ToDictionary(b => (int)b.Key, b => b.Value);
                case DeviceType.READERS: return ReaderBrandStrings.ToDictionary(b => (int)b.Key, b => b.Value);
                case DeviceType.POS: return POSProtocolStrings.ToDictionary(b => (int)b.Key, b => b.Value);
                case DeviceType.CARWASH: return CarwashBrandStrings.ToDictionary(b => (int)b.Key, b => b.Value);
                case DeviceType.ATG: return ATGBrandStrings.ToDictionary(b => (int)b.Key, b => b.Value);
                default: return PriceSignBrandStrings.ToDictionary(b => (int)b.Key, b => b.Value);
            }
        }

        /// <returns>The brand named by brand (any case), or 0 (NO_BRAND)</returns>
        private int BrandStringToInt(string brand, DeviceType type)
        {
            // Names are compared ignoring case, e.g. "gilbarco" gives 1 for dispensers. When
            // nothing matches, FirstOrDefault yields a default pair whose key 0 is NO_BRAND in
            // every brand enum.
            return BrandStrings(type).FirstOrDefault(b => string.Equals(b.Value, brand, StringComparison.OrdinalIgnoreCase)).Key;
        }

        private void SelectNoBrand()
        {
            HideAllConfigs();
            lbl_defaultsNote.Visible = false;
            lblComType.Visible = cbComType.Visible = false;
            lblPort.Visible = cbPort.Visible = false;
            lblIPAdr.Visible = tbIPAddress.Visible = false;
        }

        private void SelectNonDispenserChannel()
        {
            SelectNoBrand();
        }

        /// <summary>
        /// Channel IDs are 1-based; 0 or anything above MAX_CHANNELS throws
        /// IndexOutOfRangeException.
        /// </summary>
        private DispenserChannel FindDispenserChannelByID(int channelID)
        {
            return DispenserChannels[channelID - 1];
        }

        private void UpdateDispenserChannel(int channelID, DispenserChannel channel)
        {
            DispenserChannels[channelID - 1] = channel;
        }

        private ReaderChannel FindReaderChannelByID(int channelID)
        {
            return ReaderChannels[channelID - 1];
        }

        private void UpdateReaderChannel(int channelID, ReaderChannel channel)
        {
            ReaderChannels[channelID - 1] = channel;
        }

        /// <summary>
        /// Writes an edited option of the shown dispenser or reader back to its channel
        /// </summary>
        private void ConfigChanged(object sender, EventArgs e)
        {
            if (populatingConfigs || selectedDeviceID < 0)
                return;
            // Only dispensers and readers have per-device options; other device types store
            // nothing here.
            if (selectedDeviceType == DeviceType.DISPENSERS)
                StoreDispenserConfigs(selectedChannel);
            else if (selectedDeviceType == DeviceType.READERS)
                StoreReaderConfigs(selectedChannel);
        }

        private void StoreDispenserConfigs(int channelID)
        {
            DispenserChannel Channel = FindDispenserChannelByID(channelID);
            // Dispenser is a struct, so d is a copy. Edits reach the channel only through the
            // assignment after the switch.
            Dispenser d = selectedDeviceID == 0 ? Channel.ChannelDefaults : Channel.Dispensers[selectedDeviceID - 1];

            // Only an int item is taken, so with no selection the stored decimal places stay
            // unchanged.
            if (cbDolDP.SelectedItem is int dolDP) d.dolDP = dolDP;
            if (cbVolDP.SelectedItem is int volDP) d.volDP = volDP;
            if (cbPPUDP.SelectedItem is int PPUDP) d.PPUDP = PPUDP;

            // Which cfg combo feeds which field depends on the brand. Brands without a case keep
            // only the decimal places.
            switch ((DispenserBrands)CurrentBrand)
            {
                case DispenserBrands.GILBARCO:
                    // Gilbarco and Kraus store the model text as shown, while Bennett and Tokheim
                    // store the code from ModelTypeXMLToDisplay.
                    d.modelType = cbCfg1.Text;
                    d.SFC = DropdownValue(ConfigType.GB_SFC, cbCfg2);
                    d.HoseTest = DropdownValue(ConfigType.GB_HOSE_TEST, cbCfg3);
                    d._5_6_Digit = DropdownValue(ConfigType.GB_DIGIT_MODE, cbCfg4);
                    d.NoHoseAuth = DropdownValue(ConfigType.NO_HANDLE_AUTH, cbCfg5);
                    break;
                case DispenserBrands.WAYNE:
                    d.IsGallons = DropdownValue(ConfigType.GALLONS_LITRES, cbCfg1);
                    d.BCD = DropdownValue(ConfigType.DW_BCD, cbCfg2);
                    d.numOfDisplays = DropdownValue(ConfigType.NUM_OF_DISPLAYS, cbCfg3);
                    d.MOPButtons = DropdownValue(ConfigType.DW_MOP, cbCfg4);
                    d.SingleHose = DropdownValue(ConfigType.DW_SINGLE_HOSE, cbCfg5);
                    break;
                case DispenserBrands.BENNETT:
                case DispenserBrands.BENNETT485:
                    // First throws InvalidOperationException when the combo text is not one of the
                    // display names, e.g. when nothing is selected.
                    d.modelType = ModelTypeXMLToDisplay.First(m => m.Value == cbCfg1.Text).Key;
                    d.numOfDisplays = DropdownValue(ConfigType.NUM_OF_DISPLAYS, cbCfg2);
                    break;
                case DispenserBrands.TOKHEIM:
                    d.IsGallons = DropdownValue(ConfigType.GALLONS_LITRES, cbCfg1);
                    d.modelType = ModelTypeXMLToDisplay.First(m => m.Value == cbCfg2.Text).Key;
                    break;
                case DispenserBrands.KRAUS:
                    d.modelType = cbCfg1.Text;
                    break;
                case DispenserBrands.DEER:
                    d.numOfDisplays = DropdownValue(ConfigType.NUM_OF_DISPLAYS, cbCfg1);
                    d._4DigitPreset = DropdownValue(ConfigType.DEER_DIGIT, cbCfg2);
                    break;
                case DispenserBrands.PMC:
                    d.VolumePreset = DropdownValue(ConfigType.PMC_PRESET_TYPE, cbCfg1);
                    break;
            }

            if (selectedDeviceID == 0)
                Channel.ChannelDefaults = d;
            else
                Channel.Dispensers[selectedDeviceID - 1] = d;
            UpdateDispenserChannel(channelID, Channel);
        }

        /// <returns>The stored value that GetDropdownIndex shows at the combo's selected index</returns>
        private int DropdownValue(ConfigType type, ComboBox combobox)
        {
            // Tries values 0 to 8 in turn and returns the first one that GetDropdownIndex maps to
            // the selected index and leaves unchanged in its ref argument. A value above 8, or no
            // match, gives 0.
            for (int value = 0; value <= 8; value++)
            {
                // A copy is passed because GetDropdownIndex may rewrite its ref argument, and the
                // loop still needs value.
                int val = value;
                if (GetDropdownIndex(type, ref val) == combobox.SelectedIndex && val == value)
                    return value;
            }
            return 0;
        }

        private void StoreReaderConfigs(int channelID)
        {
            ReaderChannel Channel = FindReaderChannelByID(channelID);
            // Reader is a struct too, so r must be written back after the switch.
            Reader r = selectedDeviceID == 0 ? Channel.ChannelDefaults : Channel.Readers[selectedDeviceID - 1];

            // Brands without a case write the unchanged copy back.
            switch ((ReaderBrands)CurrentBrand)
            {
                case ReaderBrands.GILBARCO:
                    r.BaudRate = cbCfg1.Text;
                    r.DisplayType = cbCfg2.Text;
                    r.RFID = cbCfg3.Text;
                    r.EMV = cbCfg4.Text;
                    r.Barcode = cbCfg5.Text;
                    break;
                case ReaderBrands.CONEXXUS:
                    r.Model = cbCfg1.Text;
                    // QuickChip is on only when the first item is selected.
                    r.QuickChip = cbCfg2.SelectedIndex == 0;
                    break;
            }

            if (selectedDeviceID == 0)
                Channel.ChannelDefaults = r;
            else
                Channel.Readers[selectedDeviceID - 1] = r;
            UpdateReaderChannel(channelID, Channel);
        }

        /// <summary>
        /// Writes the com type of a POS channel, or the model of a car wash channel, back to the channel
        /// </summary>
        private void ComTypeChanged(object sender, EventArgs e)
        {
            if (cbComType.SelectedIndex < 0)
                return;
            // cbComType serves two device types: it holds the com type for POS channels and the
            // model for car wash channels. Other types ignore it.
            if (selectedDeviceType == DeviceType.POS)
            {
                POSChannels[selectedChannel - 1].COMType = cbComType.Text;
                // Reapplies the current POS protocol after the new com type is stored.
                SelectPOSProtocol(CurrentBrand);
            }
            else if (selectedDeviceType == DeviceType.CARWASH)
                CarwashChannels[selectedChannel - 1].Model = cbComType.Text;
        }

        private void LoggingChanged(object sender, EventArgs e)
        {
            lbl_LogFileName.Visible = tb_logFile.Visible = chb_Logging.Checked;
            // Logging is a setting of the whole dispenser channel with the selected number,
            // whatever device type is shown.
            FindDispenserChannelByID(selectedChannel).LoggingEnabled = chb_Logging.Checked;
        }

        private void LogFileChanged(object sender, EventArgs e)
        {
            // Stored on every text change, so the field always holds the box's current text.
            FindDispenserChannelByID(selectedChannel).LogFileName = tb_logFile.Text;
        }
    }
}
