/*
 * Rebuilds the device settings area of the port selection form whenever a dispenser, reader, POS,
 * carwash, ATG or price sign brand is picked. It then loads the stored settings of one device into
 * those controls. Each Select...Brand method sets CurrentBrand, raises populatingConfigs and
 * resets selectedDeviceID to -1. It then selects the brand name in cbBrand and shows, hides or
 * refills the port, comm type, IP, decimal place and five config rows. The dispenser and reader
 * variants finish with SelectDispenserID(0), which is also reached from DeviceIDChanged. That call
 * runs SetDispenserConfigs or SetReaderConfigs, which read the record for selectedChannel and
 * selectedDeviceID and turn each stored value into a dropdown index through the GetDropdownIndex
 * overloads. Those overloads also rewrite values they don't recognise, and the record is then
 * written back with UpdateDispenserChannel or UpdateReaderChannel, so the rows must be filled
 * before any index is assigned.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using FDOS_COMM.Resources.Derived.Carwash;
using FDOS_COMM.Resources.Derived.POS;
using FDOS_COMM.Resources.Derived.ProductCommunication;
using FDOS_COMM.Resources.Derived.VapourRecovery;
using FDSharpGUI.Properties;
using System.IO.Ports;


namespace FDSharpGUI {
    public partial class frmPortSelect : Form {

        /// <summary>
        /// Selects a brand
        /// </summary>
        /// <param name="brand">The ID of the brand</param>
        private void SelectDispenserBrand(int brand)
        {
            // The same int is cast to a different enum in each Select method, so it must be a
            // value of the enum for the device type being edited.
            CurrentBrand = brand;

            DispenserBrands dispenserBrand = (DispenserBrands)CurrentBrand;

            // The flag stays raised until every row below has been rebuilt and is lowered just
            // before the defaults are loaded.
            populatingConfigs = true;
            // Setting -1 keeps the final SelectDispenserID(0) call from stopping at its "same id
            // already selected" check, so the channel defaults are always reloaded after a brand
            // change.
            selectedDeviceID = -1;

            try
            {
                // Items.IndexOf gives -1 for a name that is not listed, which clears the selection
                // rather than throwing. The catch only covers exceptions from the name lookup or
                // the assignment; it falls back to SelectNoBrand and leaves before any row is
                // built.
                cbBrand.SelectedIndex = cbBrand.Items.IndexOf(DispenserBrandStrings[dispenserBrand]);
            }
            catch (Exception) { SelectNoBrand();                return;            }

            // The logging checkbox is shown only for dispenser brands. The file name label and
            // text box follow the checkbox's current state, which SetDispenserConfigs later sets
            // from the channel when the defaults are loaded.
            chb_Logging.Visible = true;
            lbl_LogFileName.Visible = chb_Logging.Checked;
            tb_logFile.Visible = chb_Logging.Checked;

            // Index 0 holds the channel-defaults entry and indexes 1 to 16 hold the boxed ints 1
            // to 16, so an item's index equals its device id. DeviceIDChanged unboxes these items
            // and SelectDispenserID accepts only 0 to 16.
            cbDeviceID.Items.Clear();
            cbDeviceID.Items.Insert(0, CHANNEL_DEFAULTS_STRING);
            for (int i = 0; i < 16; i++)
                cbDeviceID.Items.Insert(i + 1, i + 1);

            //Show the options for the selected brand
            switch (dispenserBrand)
            {
                // Every branch lays out the same pieces: dollar, volume and price decimal lists
                // (null gives a disabled "N/A"), then up to five named rows with a 1-based
                // default. The option order in each row must match what SetDispenserConfigs
                // assigns, e.g. Digit Mode index 2 means "7".
                case DispenserBrands.GILBARCO:
            
                    ShowDeviceID(true);
                    ShowDPOptions(true);
                    // Dollar decimals 0 to 2 with 2 preselected, volume decimals 2 or 3 with 3
                    // preselected, and price decimals 0 to 3 with 3 preselected.
                    AddDPOptions(new int[] {0,1,2}, new int[] {2,3}, new int[] {0,1,2,3}, 2, 3, 3);
                    // This row is driven by the GB_MODEL mapping ("Modular" is index 1).
                    // SetDispenserConfigs enables it only while the channel defaults are shown.
                    AddConfigOptions(1, "Channel Speed", new string[] { "Legacy", "Modular" }, 1);
                    AddConfigOptions(2, "SFC", new string[] { "ON", "OFF" }, 2);
                    AddConfigOptions(3, "Hose Test", new string[] { "ON", "OFF" }, 1);
                    // A default of 2 preselects "6" until the stored digit mode is loaded.
                    AddConfigOptions(4, "Digit Mode", new string[] { "5", "6", "7" , "8"}, 2);
                    AddConfigOptions(5, "No handle to Authorize", new string[] { "Disabled", "Enabled" }, 1);
                    break;
                case DispenserBrands.WAYNE:
                    ShowDeviceID(true);
                    ShowDPOptions(true);
                    // Wayne also allows 3 dollar decimals; the defaults are the same as
                    // Gilbarco's.
                    AddDPOptions(new int[] { 0, 1, 2,3 }, new int[] { 2, 3 }, new int[] { 0, 1, 2, 3 }, 2, 3 ,3);
                    AddConfigOptions(1, "Gallons/Litres", new string[] { "Gallons", "Litres" }, 1);
                    AddConfigOptions(2, "BCD Commands", new string[] { "ON", "OFF" }, 1);
                    AddConfigOptions(3, "Number of PPU Displays", new string[] { "1", "2" }, 2);
                    AddConfigOptions(4, "MOP Buttons", new string[] { "YES", "NO" }, 2);
                    AddConfigOptions(5, "Single Hose", new string[] { "YES", "NO" }, 1);
                    break;
                case DispenserBrands.BENNETT:
                case DispenserBrands.BENNETT485:
                    ShowDeviceID(true);
                    ShowDPOptions(true);
                    // Bennett has no dollar or volume decimal choice, so both lists show a
                    // disabled "N/A".
                    AddDPOptions(null, null, new int[] { 0, 1, 2, 3 }, 2, 3 ,3);
                    // The six model names are listed in the order the BEN_MODEL mapping returns 0
                    // to 5; reordering them changes which model a stored code displays.
                    AddConfigOptions(1, "Model", new string[] { ModelTypeStrings[ModelType.BEN_SPD],
                                                                    ModelTypeStrings[ModelType.BEN_SPD6000],
                                                                    ModelTypeStrings[ModelType.BEN_MPD],
                                                                    ModelTypeStrings[ModelType.BEN_MPD8000],
                                                                    ModelTypeStrings[ModelType.BEN_3_0],
                                                                    ModelTypeStrings[ModelType.BEN_3_1] }
                                                                    , 1);
                    AddConfigOptions(2, "Number of PPU Displays", new string[] { "1", "2" }, 2);
                    // Rows 3 to 5 are only hidden, so their previous items stay in the combo
                    // boxes.
                    ShowConfigOptions(3, false);
                    ShowConfigOptions(4, false);
                    ShowConfigOptions(5, false);
                    break;
                case DispenserBrands.TOKHEIM:
                    ShowDeviceID(true);
                    ShowDPOptions(true);
                    // Tokheim offers only a volume decimal choice.
                    AddDPOptions(null, new int[] { 2, 3 }, null, 2, 3 ,3);
                    AddConfigOptions(1, "Gallons/Litres", new string[] { "Gallons", "Litres" }, 1);
                    // The order must match the TOK_MODEL indexes: 162, 262, MMD, TCS, blender,
                    // variable blender.
                    AddConfigOptions(2, "Model", new string[] { ModelTypeStrings[ModelType.TOK_162],
                                                                    ModelTypeStrings[ModelType.TOK_262],
                                                                    ModelTypeStrings[ModelType.TOK_MMD],
                                                                    ModelTypeStrings[ModelType.TOK_TCS],
                                                                    ModelTypeStrings[ModelType.TOK_TCS_BLENDER],
                                                                    ModelTypeStrings[ModelType.TOK_TCS_VAR_BLENDER] }
                                                                    , 1);
                    ShowConfigOptions(3, false);
                    ShowConfigOptions(4, false);
                    ShowConfigOptions(5, false);
                    break;
                case DispenserBrands.KRAUS:
                    ShowDeviceID(true);
                    ShowDPOptions(true);
                    // Kraus and Tatsuno offer 0 to 3 decimals for all three values.
                    AddDPOptions(new int[] {0,1,2,3}, new int[] { 0, 1, 2, 3 }, new int[] { 0, 1, 2, 3 }, 2, 3 ,3);
                    AddConfigOptions(1, "Kraus/MTI", new string[] { "Kraus", "MTI" }, 1);
                    ShowConfigOptions(2, false);
                    ShowConfigOptions(3, false);
                    ShowConfigOptions(4, false);
                    ShowConfigOptions(5, false);
                    break;
                case DispenserBrands.TATSUNO:
                    ShowDeviceID(true);
                    ShowDPOptions(true);
                    AddDPOptions(new int[] { 0, 1, 2, 3 }, new int[] { 0, 1, 2, 3 }, new int[] { 0, 1, 2, 3 }, 2, 3, 3);
                    ShowConfigOptions(1, false);
                    ShowConfigOptions(2, false);
                    ShowConfigOptions(3, false);
                    ShowConfigOptions(4, false);
                    ShowConfigOptions(5, false);
                    break;
                case DispenserBrands.DEER:
                    ShowDeviceID(true);
                    ShowDPOptions(true);
                    // Deer preselects volume 2 and price 3. Its dollar default of 0 has no effect
                    // because the dollar list is "N/A".
                    AddDPOptions(null, new int[] { 2, 3 }, new int[] { 0, 1, 2, 3 }, 0, 2 ,3 );
                    AddConfigOptions(1, "Number of PPU Displays", new string[] { "1", "2" }, 1);
                    // Row 1 is displays and row 2 is the digit preset, unlike Wayne where displays
                    // is row 3; SetDispenserConfigs follows this layout.
                    AddConfigOptions(2, "Digit Preset", new string[] { "4", "6" }, 2);
                    ShowConfigOptions(3, false);
                    ShowConfigOptions(4, false);
                    ShowConfigOptions(5, false);
                    break;
                case DispenserBrands.PMC:
                    ShowDeviceID(true);
                    // PMC fills its decimal lists with "N/A" without calling ShowDPOptions, so the
                    // visibility of those lists stays as the previous brand left it.
                    AddDPOptions(null, null, null, 2, 3, 3);
                    AddConfigOptions(1, "Preset Type", new string[] { "Volume", "Dollar" }, 1);
                    ShowConfigOptions(2, false);
                    ShowConfigOptions(3, false);
                    ShowConfigOptions(4, false);
                    ShowConfigOptions(5, false);
                    break;
                case DispenserBrands.DART:
                    ShowDeviceID(true);
                    ShowDPOptions(true);
                    // Dart offers 0 to 3 for each value, all defaulting to 2, and has no config
                    // rows to map.
                    AddDPOptions(new int[] { 0, 1, 2, 3 }, new int[] { 0, 1, 2, 3 }, new int[] { 0, 1, 2, 3 }, 2, 2, 2);
                    ShowConfigOptions(1, false);
                    ShowConfigOptions(2, false);
                    ShowConfigOptions(3, false);
                    ShowConfigOptions(4, false);
                    ShowConfigOptions(5, false);
                    break;
                case DispenserBrands.GENERIC:
                case DispenserBrands.DONGHWA:
                case DispenserBrands.MECHANICAL:
                case DispenserBrands.HONGYANG:
                    // These brands hide the device id and every row. ShowDPOptions runs after
                    // AddDPOptions and clears the three decimal lists, so the hidden lists end up
                    // empty.
                    ShowDeviceID(false);
                    AddDPOptions(null, null, null, 2, 3, 3 );
                    ShowDPOptions(false);
                    ShowConfigOptions(1, false);
                    ShowConfigOptions(2, false);
                    ShowConfigOptions(3, false);
                    ShowConfigOptions(4, false);
                    ShowConfigOptions(5, false);
                    break;
                case DispenserBrands.NO_BRAND:
                    // After SelectNoBrand the method still runs on to lower the flag and call
                    // SelectDispenserID(0).
                    SelectNoBrand();
                    break;
            }

            // The defaults (device 0) are loaded only once all rows for the new brand exist,
            // because their indexes refer to these option lists.
            populatingConfigs = false;
            SelectDispenserID(0);
            this.Refresh();
        }

        /// <summary>
        /// Selects a Reader device
        /// </summary>
        /// <param name="brand">The type of the reader</param>
        private void SelectReaderBrand(int brand)
        {
            // This follows the dispenser pattern, with the id read as a ReaderBrands value.
            CurrentBrand = brand;

            ReaderBrands readerBrand = (ReaderBrands)CurrentBrand;

            populatingConfigs = true;
            // Set to -1 for the same reason as in SelectDispenserBrand: SelectDispenserID(0) at
            // the end must not return early.
            selectedDeviceID = -1;

            SelectNonDispenserChannel();

            // This builds the same 0 to 16 device id layout as the dispenser path.
            cbDeviceID.Items.Clear();
            cbDeviceID.Items.Insert(0, CHANNEL_DEFAULTS_STRING);
            for (int i = 0; i < 16; i++)
                cbDeviceID.Items.Insert(i + 1, i + 1);

            try {
                // If the lookup throws, the flag is lowered and the method returns before any
                // config row is added.
                cbBrand.SelectedIndex = cbBrand.Items.IndexOf(ReaderBrandStrings[readerBrand]);
            }
            catch (Exception) {
                SelectNonDispenserChannel();
                populatingConfigs = false;
                return;
            }

            // Only Conexxus and Gilbarco get a device id and config rows, and only they have
            // matching cases in SetReaderConfigs; the other brands add nothing here.
            switch (readerBrand)
            {
                case ReaderBrands.GENERIC:
                    break;
                case ReaderBrands.BENNETT:
                    break;
                case ReaderBrands.CONEXXUS:
                    ShowDeviceID(true);
                    // The order matches the CON_MODEL mapping: Wayne is 0, Bennett 1, Invenco 2.
                    AddConfigOptions(1, "Model:", new string[] {"Wayne","Bennett","Invenco"}, 1);
                    AddConfigOptions(2, "Quickchip:", new string[] { "YES", "NO" }, 1);
                    break;
                case ReaderBrands.GILBARCO:
                    ShowDeviceID(true);
                    // The order matches GB_BAUD: 4800 is 0, 9600 is 1, 19200 is 2. The RFID, EMV
                    // and Barcode rows list YES first, so an enabled stored value maps to index 0.
                    AddConfigOptions(1,"Baud Rate:", new string[] {"4800","9600","19200"} , 1);
                    AddConfigOptions(2,"Display Type:", new string[] { "Single" , "Monochrome" } , 2);
                    AddConfigOptions(3,"RFID Installed:", new string[] {"YES","NO"} , 2);
                    AddConfigOptions(4,"EMV Enabled:", new string[] {"YES","NO"} , 2);
                    AddConfigOptions(5,"Barcode Enabled:", new string[] {"YES","NO"} , 2);
                    break;
                case ReaderBrands.TOKHEIM:
                    break;
                case ReaderBrands.NO_BRAND:
                    break;
            }
            populatingConfigs = false;
            // This loads the channel defaults into the rows just built; the -1 set above ensures
            // the call is not skipped.
            SelectDispenserID(0);
        }

        /// <summary>
        /// Selects a POS Protocol
        /// </summary>
        /// <param name="protocol"></param>
        private void SelectPOSProtocol(int protocol)
        {
            // POS protocols have no device ids or config rows; only the comm type, serial port and
            // IP controls are set.
            CurrentBrand = protocol;

            POSProtocols posProtocol = (POSProtocols)CurrentBrand;

            populatingConfigs = true;
            selectedDeviceID = -1;

            SelectNonDispenserChannel();

            // For NO_BRAND all six controls are hidden. Otherwise all are shown first and the
            // check below hides either the port or the IP pair.
            bool show = posProtocol != POSProtocols.NO_BRAND;
            lblComType.Visible = show;
            cbComType.Visible = show;
            lblPort.Visible = show;
            cbPort.Visible = show;
            lblIPAdr.Visible = show;
            tbIPAddress.Visible = show;
            // selectedChannel is 1-based, hence the -1. A comm type equal to "ETHERNET" in any
            // case hides the serial port and selects cbComType index 1; any other text hides the
            // IP and selects index 0. This runs for NO_BRAND too, while the controls are hidden.
            if (POSChannels[selectedChannel - 1].COMType.ToUpper() == "ETHERNET")
            {
                lblPort.Visible = false;
                cbPort.Visible = false;
                cbComType.SelectedIndex = 1;
            }
            else
            {
                lblIPAdr.Visible = false;
                tbIPAddress.Visible = false;
                cbComType.SelectedIndex = 0;
            }
          
            try
            {
                // Nothing follows this try, so the catch only lowers the flag after
                // SelectNonDispenserChannel.
                cbBrand.SelectedIndex = cbBrand.Items.IndexOf(POSProtocolStrings[posProtocol]);
            }
            catch (Exception)
            {
                SelectNonDispenserChannel();
                populatingConfigs = false;
            }

        }

        /// <summary>
        /// Selects a carwash device
        /// </summary>
        /// <param name="brand">The type of the carwash device</param>
        private void SelectCarwashBrand(int brand)
        {
            CurrentBrand = brand;

            CarwashBrands carwashBrand = (CarwashBrands)CurrentBrand;

            populatingConfigs = true;
            selectedDeviceID = -1;

            SelectNonDispenserChannel();


            // The serial port is shown for every brand except NO_BRAND. The comm type and IP
            // controls are hidden here, and the comm type is shown again below for Unitec and
            // Ryko.
            bool show = carwashBrand != CarwashBrands.NO_BRAND;

            lblPort.Visible = show;
            cbPort.Visible = show;
            lblComType.Visible = false;
            cbComType.Visible = false;
            lblIPAdr.Visible = false;
            tbIPAddress.Visible = false;
            
            try
            {
                cbBrand.SelectedIndex = cbBrand.Items.IndexOf(CarwashBrandStrings[carwashBrand]);
            }
            catch (Exception) {
                SelectNonDispenserChannel();
                populatingConfigs = false;
                return;
            }

            switch (carwashBrand)
            {
                // For Unitec, cbComType becomes a model picker: its items are replaced by model
                // names and the channel's stored Model is matched exactly. An unmatched model
                // gives IndexOf -1, which leaves nothing selected. Index 1 ("POS4000") is chosen
                // only when the lookup or assignment throws.
                case CarwashBrands.UNITEC:
                    
                    lblComType.Visible = true;
                    cbComType.Visible = true;
                    string[] unitecModels = new string[] { "Default", "POS4000", "CE3000", "CE4000" , "ENTERLINK" };
                    cbComType.Items.Clear();
                    foreach (string m in unitecModels)
                        cbComType.Items.Add(m);
                    try
                    {
                        cbComType.SelectedIndex = cbComType.Items.IndexOf(CarwashChannels[(selectedChannel - 1)].Model);
                    }
                    catch (Exception)
                    {
                        cbComType.SelectedIndex = 1;
                    }
                    break;
                // Ryko uses the same model picker with its own three names; if the lookup throws,
                // index 1 ("EXACTA") is chosen.
                case CarwashBrands.RYKO:

                    lblComType.Visible = true;
                    cbComType.Visible = true;
                    string[] rykoModels = new string[] { "Default", "EXACTA", "HAMILTON"};
                    cbComType.Items.Clear();
                    foreach (string m in rykoModels)
                        cbComType.Items.Add(m);
                    try {
                        cbComType.SelectedIndex = cbComType.Items.IndexOf(CarwashChannels[(selectedChannel - 1)].Model);
                    }
                    catch (Exception)
                    {
                        cbComType.SelectedIndex = 1;
                    }
                    break;
                // Any other carwash brand keeps the comm type hidden, as it was already set above.
                default :
                    lblComType.Visible = false;
                    cbComType.Visible = false;
                    break;
            }
        }

        /// <summary>
        /// The ATG path shows both the serial port and the IP address for any brand other than
        /// NO_BRAND, hides the comm type, and builds no device ids or rows.
        /// </summary>
        private void SelectATGBrand(int brand)
        {
            CurrentBrand = brand;

            //Set to ATGBrands
            ATGBrands atgBrand = (ATGBrands)CurrentBrand;

            populatingConfigs = true;
            selectedDeviceID = -1;

            SelectNonDispenserChannel();

            bool show = atgBrand != ATGBrands.NO_BRAND;
            lblPort.Visible = show;
            cbPort.Visible = show;
            lblIPAdr.Visible = show;
            tbIPAddress.Visible = show;

            lblComType.Visible = false;
            cbComType.Visible = false;
            
            try
            {
                cbBrand.SelectedIndex = cbBrand.Items.IndexOf(ATGBrandStrings[atgBrand]);
            }
            catch (Exception)
            {
                SelectNonDispenserChannel();
                populatingConfigs = false;
            }
        }
        /// <summary>
        /// The price sign path shows only the serial port for any brand other than NO_BRAND; the
        /// comm type and IP stay hidden.
        /// </summary>
        private void SelectPriceSignBrand(int brand)
        {
            CurrentBrand = brand;
            PricesignBrands priceSignBrand = (PricesignBrands)CurrentBrand;

            populatingConfigs = true;
            selectedDeviceID = -1;

            SelectNonDispenserChannel();

            bool show = priceSignBrand != PricesignBrands.NO_BRAND;
            lblPort.Visible = show;
            cbPort.Visible = show;
            lblComType.Visible = false;
            cbComType.Visible = false;
            lblIPAdr.Visible = false;
            tbIPAddress.Visible = false;
            
            try
            {
                cbBrand.SelectedIndex = cbBrand.Items.IndexOf(PriceSignBrandStrings[priceSignBrand]);
            }
            catch (Exception)
            {
                SelectNonDispenserChannel();
                populatingConfigs = false;
            }
        }

        //Selects each dispenser
        private void DeviceIDChanged(object sender, EventArgs e)
        {
            System.Windows.Forms.ComboBox cb = sender as System.Windows.Forms.ComboBox;

            object deviceIDString = cb.SelectedItem;

            // Only dispenser and reader channels have per-device settings; for any other device
            // type a pick is ignored.
            if (selectedDeviceType == DeviceType.DISPENSERS || selectedDeviceType == DeviceType.READERS)
            {
                if(deviceIDString != null)
                {
                    int newDeviceID = 0;

                    // The defaults entry stands for device 0. Every other item is a boxed int
                    // placed by the Select methods, so the unboxing cast yields 1 to 16.
                    if(deviceIDString.ToString() == CHANNEL_DEFAULTS_STRING)
                    {
                        newDeviceID = 0;
                    }
                    else
                    {
                        newDeviceID = (int)deviceIDString;
                    }

                    SelectDispenserID(newDeviceID);
                }
            }
        }

        private void SelectDispenserID(int id)
        {
            // 0 selects the channel defaults and 1 to 16 select a device; anything else is ignored
            // without any change.
            if (id <0 || id > 16)
                return;

            if (selectedDeviceID == id)
                return;

            // The id is stored before the combo box is changed. A selection-change handler that
            // calls back here with the same id therefore stops at the equality check above.
            selectedDeviceID = id;

            // This only keeps the combo box in step with the id, and any exception is ignored so
            // the settings still load. The defaults note is visible only for device 0.
            try { 
            if (id == 0)
            {
                cbDeviceID.SelectedIndex = cbDeviceID.Items.IndexOf(CHANNEL_DEFAULTS_STRING);
                lbl_defaultsNote.Visible = true;
            }
                else
            {
                cbDeviceID.SelectedIndex = cbDeviceID.Items.IndexOf(id);
                lbl_defaultsNote.Visible = false;
            }
            }
            catch(Exception) { }

            // Per-device values exist only for dispensers and readers. The channel comes from
            // selectedChannel and the device from selectedDeviceID.
            switch (selectedDeviceType)
            {
                case DeviceType.DISPENSERS:
                    SetDispenserConfigs(selectedChannel);
                    break;
                case DeviceType.READERS:
                    SetReaderConfigs(selectedChannel);
                    break;
            }          
        }

        /// <summary>
        /// Shows a Dispenser's configured values 
        /// </summary>
        /// <param name="channelID">1 - Max_Channels</param>
        private void SetDispenserConfigs(int channelID)
        {
            DispenserChannel Channel = FindDispenserChannelByID(channelID);

            // A brand number below 1 returns before any control or stored value is touched.
            int brand = BrandStringToInt(Channel.brand , DeviceType.DISPENSERS);

          bool defaults = false;
            if (brand < 1)
                return;

            Dispenser dispenser;

            // Device 0 edits the channel's defaults record and also loads the channel-wide logging
            // checkbox and file name. Devices 1 to 16 use Dispensers[id - 1].
            if(selectedDeviceID == 0)
            {
                defaults = true;
                dispenser = Channel.ChannelDefaults;
                chb_Logging.Checked = Channel.LoggingEnabled;
                tb_logFile.Text = Channel.LogFileName; 
            }
            else
            {
                dispenser = Channel.Dispensers[selectedDeviceID - 1];
            }

            // A stored decimal count is selected only if its list offers it. The lists hold boxed
            // ints, so an "N/A" list or a missing value keeps the selection AddDPOptions made; for
            // example, Gilbarco volDP 0 still shows 3.
            int dolDP = dispenser.dolDP;
            if (cbDolDP.Items.Contains(dolDP))
                cbDolDP.SelectedIndex = cbDolDP.Items.IndexOf(dolDP);

			int volDP = dispenser.volDP;
            if (cbVolDP.Items.Contains(volDP))
                cbVolDP.SelectedIndex = cbVolDP.Items.IndexOf(volDP);

			int PPUDP = dispenser.PPUDP;
            if (cbPPUDP.Items.Contains(PPUDP))
                cbPPUDP.SelectedIndex = cbPPUDP.Items.IndexOf(PPUDP);

            //Show all the relevant configs for the current brand
            switch((DispenserBrands)brand)
            {
                // Each GetDropdownIndex call turns a stored field into a row index. Through ref it
                // also replaces an unrecognised value with the one that index stands for, so the
                // stored data and the display agree.
                case DispenserBrands.GILBARCO:
                    // The channel speed row can be edited only on the defaults. For devices 1 to
                    // 16 it is disabled, keeps its current selection, and modelType is left
                    // unchanged.
                    if (defaults)
                    {
                        cbCfg1.Enabled = true;
                        cbCfg1.SelectedIndex = GetDropdownIndex(ConfigType.GB_MODEL, ref dispenser.modelType);
                    }
                    else cbCfg1.Enabled = false;
                    cbCfg2.SelectedIndex = GetDropdownIndex(ConfigType.GB_SFC, ref dispenser.SFC);
                    cbCfg3.SelectedIndex = GetDropdownIndex(ConfigType.GB_HOSE_TEST, ref dispenser.HoseTest);
                    cbCfg4.SelectedIndex = GetDropdownIndex(ConfigType.GB_DIGIT_MODE, ref dispenser._5_6_Digit);
                    cbCfg5.SelectedIndex = GetDropdownIndex(ConfigType.NO_HANDLE_AUTH, ref dispenser.NoHoseAuth);

                    break;
                case DispenserBrands.WAYNE:
                    // An IsGallons value of 0 shows "Litres"; any other value is stored as 1 and
                    // shows "Gallons".
                    cbCfg1.SelectedIndex = GetDropdownIndex(ConfigType.GALLONS_LITRES, ref dispenser.IsGallons);
                    cbCfg2.SelectedIndex = GetDropdownIndex(ConfigType.DW_BCD, ref dispenser.BCD);
                    cbCfg3.SelectedIndex = GetDropdownIndex(ConfigType.NUM_OF_DISPLAYS, ref dispenser.numOfDisplays);
                    cbCfg4.SelectedIndex = GetDropdownIndex(ConfigType.DW_MOP, ref dispenser.MOPButtons);
                    cbCfg5.SelectedIndex = GetDropdownIndex(ConfigType.DW_SINGLE_HOSE, ref dispenser.SingleHose);
                    break;
                case DispenserBrands.BENNETT:
                case DispenserBrands.BENNETT485:
                    // Bennett model codes map to the six-name list built in SelectDispenserBrand,
                    // and unknown codes become "1SPD".
                    cbCfg1.SelectedIndex = GetDropdownIndex(ConfigType.BEN_MODEL, ref dispenser.modelType);
                    cbCfg2.SelectedIndex = GetDropdownIndex(ConfigType.NUM_OF_DISPLAYS, ref dispenser.numOfDisplays);
                    break;
                case DispenserBrands.TOKHEIM:
                    cbCfg1.SelectedIndex = GetDropdownIndex(ConfigType.GALLONS_LITRES, ref dispenser.IsGallons);
                    cbCfg2.SelectedIndex = GetDropdownIndex(ConfigType.TOK_MODEL, ref dispenser.modelType);
                    break;
                case DispenserBrands.KRAUS:
                    cbCfg1.SelectedIndex = GetDropdownIndex(ConfigType.KRAUS_MTI, ref dispenser.modelType);
                    break;
                case DispenserBrands.DEER:
                    // Deer rows follow the Deer layout: row 1 is displays and row 2 is the 4 or 6
                    // digit preset.
                    cbCfg1.SelectedIndex = GetDropdownIndex(ConfigType.NUM_OF_DISPLAYS, ref dispenser.numOfDisplays);
                    cbCfg2.SelectedIndex = GetDropdownIndex(ConfigType.DEER_DIGIT, ref dispenser._4DigitPreset);
                    break;
                case DispenserBrands.PMC:
                    cbCfg1.SelectedIndex = GetDropdownIndex(ConfigType.PMC_PRESET_TYPE, ref dispenser.VolumePreset);
                    break;
                // Dart has only the decimal lists, which are handled above.
                case DispenserBrands.DART:
                    break;
            }

            // The record goes back with any normalised values, and UpdateDispenserChannel stores
            // the channel under the same id. Simply viewing a device can therefore change its
            // stored settings.
            if (selectedDeviceID == 0)
                Channel.ChannelDefaults = dispenser;
            else
                Channel.Dispensers[selectedDeviceID - 1] = dispenser;

            UpdateDispenserChannel(channelID, Channel);
        }

        /// <summary>
        /// Shows a Reader's configured values
        /// </summary>
        /// <param name="channelID">1 - Max_Channels</param>
        private void SetReaderConfigs(int channelID)
        {
            // The brand number is looked up by the upper-cased brand name. If that throws, brand
            // stays -1, and any value below 1 returns before anything changes.
            ReaderChannel Channel = FindReaderChannelByID(channelID);
            int brand = -1;

            try
            {
                brand = (int)ReaderBrandStringToInt[Channel.brand.ToUpper()];
            }
            catch(Exception) { }

            if (brand < 1)
                return;

            Reader r;

            // Device 0 edits the channel defaults; devices 1 to 16 use Readers[id - 1].
            if (selectedDeviceID == 0)
                r = Channel.ChannelDefaults;
             else
                r = Channel.Readers[selectedDeviceID - 1];
            

            switch ((ReaderBrands)brand)
            {
                case ReaderBrands.GILBARCO:
                    // The Gilbarco reader fields are strings, and the ref calls normalise them in
                    // place.
                    cbCfg1.SelectedIndex = GetDropdownIndex_Reader(ConfigTypeReader.GB_BAUD, ref r.BaudRate);
                    cbCfg2.SelectedIndex = GetDropdownIndex_Reader(ConfigTypeReader.GB_DISPLAY, ref r.DisplayType);
                    cbCfg3.SelectedIndex = GetDropdownIndex_Reader(ConfigTypeReader.GB_RFID, ref r.RFID);
                    cbCfg4.SelectedIndex = GetDropdownIndex_Reader(ConfigTypeReader.GB_EMV, ref r.EMV);
                    cbCfg5.SelectedIndex = GetDropdownIndex_Reader(ConfigTypeReader.GB_BARCODE, ref r.Barcode);
                    break;
                case ReaderBrands.CONEXXUS:
                    cbCfg1.SelectedIndex = GetDropdownIndex_Reader(ConfigTypeReader.CON_MODEL, ref  r.Model);
                    // QuickChip is passed by value and only read: true shows "YES" and false shows
                    // "NO", with nothing written back.
                    cbCfg2.SelectedIndex = GetDropdownIndex_Reader(ConfigTypeReader.CON_QC, r.QuickChip);
                    break;
            }

            // The reader record is written back with any normalised strings, then
            // UpdateReaderChannel stores the channel.
            if (selectedDeviceID == 0)
                Channel.ChannelDefaults = r;
            else
                Channel.Readers[selectedDeviceID - 1] = r;

            UpdateReaderChannel(channelID, Channel);
        }

        //Usage:
        //index = GetDropdownIndex(ConfigType.PMC_PRESET_TYPE, ref dispenser.VolumePreset);
        private int GetDropdownIndex(ConfigType type, ref int val)
        {
            switch (type)
            {
                // The options are "ON" then "OFF": 1 shows ON, and any other value (2 or -1, say)
                // becomes 0 and shows OFF. Hose test, BCD, MOP and single hose follow the same
                // rule.
                case ConfigType.GB_SFC:
                    if (val == 1)
                        return 0;
                    else
                    {
                        val = 0;
                        return 1;
                    }

                case ConfigType.GB_HOSE_TEST:
                    if (val == 1)
                        return 0;
                    else
                    {
                        val = 0;
                        return 1;
                    }

                // The options are 5, 6, 7 and 8. A value of 0 or 5 is stored as 5 at index 0, 7
                // gives 2, and 8 gives 3. Anything else, e.g. 6 or 9, is stored as 6 at index 1.
                case ConfigType.GB_DIGIT_MODE:
                    if (val == 0 || val == 5)
                    {
                        val = 5;
                        return 0;
                    }
                    else if (val == 7)
                    {
                        return 2;
                    }
                    else if (val == 8)
                    {
                        return 3;
                    }
                    else
                    {
                        val = 6;
                        return 1;
                    }

                case ConfigType.DW_BCD:
                    if (val == 1)
                        return 0;
                    else
                    {
                        val = 0;
                        return 1;
                    }

                case ConfigType.DW_MOP:
                    if (val == 1)
                        return 0;
                    else
                    {
                        val = 0;
                        return 1;
                    }

                case ConfigType.DW_SINGLE_HOSE:
                    if (val == 1)
                        return 0;
                    else
                    {
                        val = 0;
                        return 1;
                    }

                // 1 and 2 are kept and map to the same index. Any other value is stored as 0 at
                // index 0.
                case ConfigType.BEN_2F:
                    if (val == 1)
                        return 1;
                    else if (val == 2)
                        return 2;
                    else
                    {
                        val = 0;
                        return 0;
                    }

                // The options are "4" then "6". A value of 1 or 4 maps to index 0 unchanged;
                // anything else is stored as 2 and shows index 1.
                case ConfigType.DEER_DIGIT:
                    if (val == 1 || val == 4)
                        return 0;
                    else
                    {
                        val = 2;
                        return 1;
                    }

                // The options are Volume then Dollar: 1 shows Volume, and any other value becomes
                // 0 and shows Dollar.
                case ConfigType.PMC_PRESET_TYPE:
                    if (val == 1)
                        return 0;
                    else
                    {
                        val = 0;
                        return 1;
                    }
                // Here the options run Disabled then Enabled, so 1 maps to index 1. Any other
                // value becomes 0 and maps to index 0.
                case ConfigType.NO_HANDLE_AUTH:
                    if (val == 1)
                        return 1;
                    else
                    {
                        val = 0;
                        return 0;
                    }
                // The options are "1" then "2": 1 maps to index 0, and any other value, including
                // 0, is stored as 2 at index 1.
                case ConfigType.NUM_OF_DISPLAYS:
                    if (val == 1)
                        return 0;
                    else
                    {
                        val = 2;
                        return 1;
                    }
                // The options are Gallons then Litres: 0 shows Litres at index 1, and any other
                // value is stored as 1 and shows Gallons at index 0.
                case ConfigType.GALLONS_LITRES:
                    if (val == 0)
                        return 1;
                    else
                    {
                        val = 1;
                        return 0;
                    }
                default:
                    return 0;
            }
        }
        /// <summary>
        /// Maps stored text to a row index. A null value is written back as empty text and then,
        /// like any unmatched text, ends up as the type's default.
        /// </summary>
        private int GetDropdownIndex(ConfigType type, ref string val)
        {
            val = val ?? "";
            switch (type)
            {
                case ConfigType.GB_MODEL:
                    // Matching ignores case and surrounding spaces, so " modular " selects
                    // Modular. Everything else is rewritten to "Legacy".
                    if (val.Trim().ToUpper() == "MODULAR")
                    {
                        return 1;
                    }
                    else
                    {
                        val = "Legacy";
                        return 0;   // set Legacy as default.
                    }

                case ConfigType.BEN_MODEL:
                    // The order follows the Bennett model list: "6000" is 1, "3MPD" 2, "8000" 3,
                    // "1B" 4, "2B" 5. Any other code becomes "1SPD" at index 0.
                    switch (val.Trim().ToUpper())
                    {
                        case "1B":
                            {
                                return 4;
                            }
                        case "6000":
                            {
                                return 1;
                            }
                        case "2B":
                            {
                                return 5;
                            }
                        case "3MPD":
                            {
                                return 2;
                            }
                        case "8000":
                            {
                                return 3;
                            }
                        default:
                            {
                                val = "1SPD";
                                return 0;
                            }
                    }

                // "mti" in any case selects MTI; any other text is rewritten to "KRAUS" at index
                // 0.
                case ConfigType.KRAUS_MTI:
                    if (val.Trim().ToUpper() == "MTI")
                    {
                        return 1;
                    }
                    else
                    {
                        val = "KRAUS";
                        return 0;
                    }

                case ConfigType.TOK_MODEL:
                    // This match is exact, with no trimming or upper-casing: "262" is 1, "MMD" 2,
                    // "TCS" 3, "TCSBLENDER" 4, "TCSVARIABLE" 5. Lower-case or padded text, e.g.
                    // "mmd", falls to the default and is rewritten to "162".
                    switch (val)
                    {
                        case "262":
                            {
                                return 1;
                            }
                        case "MMD":
                            {
                                return 2;
                            }
                        case "TCS":
                            {
                                return 3;
                            }
                        case "TCSBLENDER":
                            {
                                return 4;
                            }
                        case "TCSVARIABLE":
                            {
                                return 5;
                            }
                        default:
                            {
                                val = "162";
                                return 0;
                            }
                    }

                // BEN_2F and any unlisted type return 0; val changes only through the null
                // replacement above.
                case ConfigType.BEN_2F:
                    break;


            }
            return 0;
        }
        /// <summary>
        /// The comparison uses trimmed upper-case text, but val itself is rewritten only in the
        /// default branches. A matched value such as " 9600" is kept as stored and shows index 1.
        /// </summary>
        private int GetDropdownIndex_Reader(ConfigTypeReader type, ref string val)
        {
            string realVal = (val ?? "").Trim().ToUpper();
            switch (type)
            {
                case ConfigTypeReader.CON_MODEL:
                    switch (realVal)
                    {
                        case "BENNETT":
                            {
                                return 1;
                            }
                        case "INVENCO":
                            {
                                return 2;
                            }
                        default:
                            {
                                val = "Wayne";
                                return 0;
                            }
                    }
                    
                // 9600 maps to 1 and 19200 to 2; anything else, such as 2400, is rewritten to
                // "4800" at index 0.
                case ConfigTypeReader.GB_BAUD:
                    switch (realVal)
                    {
                        case "9600":
                            {
                                return 1;
                            }
                        case "19200":
                            {
                                return 2;
                            }
                        default:
                            {
                                val = "4800";
                                return 0;
                            }
                    }

                // Three spellings all show Monochrome at index 1; anything else is rewritten to
                // "Single" at index 0.
                case ConfigTypeReader.GB_DISPLAY:
                    switch (realVal)
                    {
                        case "MONOCHROME":
                        case "INFOSCREEN":
                        case "INFO":
                            {
                                return 1;
                            }
                        default:
                            {
                                val = "Single";
                                return 0;
                            }
                    }

                // ENABLED, YES and ON show YES at index 0. Anything else, e.g. "off" or null, is
                // rewritten to "NO" at index 1. EMV and Barcode use the same rule.
                case ConfigTypeReader.GB_RFID:
                    switch (realVal)
                    {
                        case "ENABLED":
                        case "YES":
                        case "ON":
                            {
                                return 0;
                            }
                        default:
                            {
                                val = "NO";
                                return 1;
                            }
                    }

                case ConfigTypeReader.GB_EMV:
                    switch (realVal)
                    {
                        case "ENABLED":
                        case "YES":
                        case "ON":
                            {
                                return 0;
                            }
                        default:
                            {
                                val = "NO";
                                return 1;
                            }
                    }
                case ConfigTypeReader.GB_BARCODE:
                    switch (realVal)
                    {
                        case "ENABLED":
                        case "YES":
                        case "ON":
                            {
                                return 0;
                            }
                        default:
                            {
                                val = "NO";
                                return 1;
                            }
                    }
            }
            return 0;
        }
        /// <summary>
        /// For CON_QC, true maps to index 0 (YES) and false to index 1 (NO); any other type gives
        /// 0.
        /// </summary>
        private int GetDropdownIndex_Reader(ConfigTypeReader type, bool val)
        {
            switch (type)
            {
                case ConfigTypeReader.CON_QC:
                    if (val)
                        return 0;
                    else
                        return 1;
            }
            return 0;
        }

        /// <summary>
        /// Hides the device id, all three decimal lists and all five rows, and ShowDPOptions also
        /// empties the decimal lists. The logging controls are hidden too.
        /// </summary>
        private void HideAllConfigs()
        {
            ShowDeviceID(false);
            ShowDPOptions(false);
            for (int i = 0; i < 5; i++ )
                ShowConfigOptions(i+1, false);

            chb_Logging.Visible      = false;
            lbl_LogFileName.Visible  = false;
            tb_logFile.Visible       = false;
        }

        private void ShowDeviceID(bool show)
        {
            lblDeviceID.Visible = show;
            cbDeviceID.Visible = show;
        }
        /// <summary>
        /// The three decimal lists are cleared whether show is true or false, so AddDPOptions must
        /// run after this for the lists to keep their items.
        /// </summary>
        private void ShowDPOptions(bool show)
        {
            lblDolDP.Visible = show;
            cbDolDP.Visible = show;
            cbDolDP.Items.Clear();
            lblVolDP.Visible = show;
            cbVolDP.Visible = show;
            cbVolDP.Items.Clear();
            lblPPUDP.Visible = show;
            cbPPUDP.Visible = show;
            cbPPUDP.Items.Clear();
        }

        /// <summary>
        /// Only visibility changes; the items and label text stay. Numbers outside 1 to 5 are
        /// ignored.
        /// </summary>
        private void ShowConfigOptions(int number, bool show)
        {
            switch (number)
            {
                case 1:
                    lblCfg1.Visible = show;
                    cbCfg1.Visible = show;
                    break;
                case 2:
                    lblCfg2.Visible = show;
                    cbCfg2.Visible = show;
                    break;
                case 3:
                    lblCfg3.Visible = show;
                    cbCfg3.Visible = show;
                    break;
                case 4:
                    lblCfg4.Visible = show;
                    cbCfg4.Visible = show;
                    break;
                case 5:
                    lblCfg5.Visible = show;
                    cbCfg5.Visible = show;
                    break;
            }
        }
        /// <summary>
        /// Each of the three lists is handled the same way. A null or empty array gives a single
        /// disabled "N/A" that is selected. Otherwise the list is enabled, the values are inserted
        /// in order, and the one equal to its default is selected; e.g. Tokheim volume {2,3} with
        /// default 3 selects index 1. A default not in the array leaves no selection, because
        /// clearing resets it.
        /// </summary>
        private void AddDPOptions(int[] Dol, int[] Vol, int[] PPU,int defaultDol = 2, int defaultVol = 3, int defaultPPU = 3)
        {
            cbDolDP.Items.Clear();
            cbVolDP.Items.Clear();
            cbPPUDP.Items.Clear();

            if (Dol == null || Dol.Length == 0)
            {
                cbDolDP.Items.Insert(0, "N/A");
                cbDolDP.SelectedIndex = 0;
                cbDolDP.Enabled = false;
            }
            else
            {
                cbDolDP.Enabled = true;
                for (int i = 0; i < Dol.Length; i++)
                {
                    cbDolDP.Items.Insert(i, Dol[i]);
                    if (Dol[i] == defaultDol)
                        cbDolDP.SelectedIndex = i;
                }
                
            }
            if (Vol == null || Vol.Length == 0)
            {
                cbVolDP.Items.Insert(0, "N/A");
                cbVolDP.SelectedIndex = 0;
                cbVolDP.Enabled = false;
            }
            else
            {
                cbVolDP.Enabled = true;
                for (int i = 0; i < Vol.Length; i++)
                {
                    cbVolDP.Items.Insert(i, Vol[i]);
                    if (Vol[i] == defaultVol)
                        cbVolDP.SelectedIndex = i;
                }
            }
            if (PPU == null || PPU.Length == 0)
            {
                cbPPUDP.Items.Insert(0, "N/A");
                cbPPUDP.SelectedIndex = 0;
                cbPPUDP.Enabled = false;
            }
            else
            {
                cbPPUDP.Enabled = true;
                for (int i = 0; i < PPU.Length; i++)
                {
                    cbPPUDP.Items.Insert(i, PPU[i]);
                    if (PPU[i] == defaultPPU)
                        cbPPUDP.SelectedIndex = i;
                }
            }
        }

        /// <summary>
        /// Ids 1 to 5 pick a row and any other id returns without changes. defaultIdx is 1-based:
        /// SFC with 2 selects "OFF", while 0 or a number past the end leaves nothing selected. A
        /// null or empty options array gives a single "N/A". The row is always made visible at the
        /// end, so callers don't need a separate ShowConfigOptions call.
        /// </summary>
        private void AddConfigOptions(int id, string configName, string[] options, int defaultIdx)
        {
            ComboBox combobox;
            Label label;
            switch (id)
            {
                case 1:
                    label = lblCfg1;
                    combobox = cbCfg1;
                    break;
                case 2:
                    label = lblCfg2;
                    combobox = cbCfg2;
                    break;
                case 3:
                    label = lblCfg3;
                    combobox = cbCfg3;
                    break;
                case 4:
                    label = lblCfg4;
                    combobox = cbCfg4;
                    break;
                case 5:
                    label = lblCfg5;
                    combobox = cbCfg5;
                    break;
                default:
                    return;
            }
            label.Text = configName;
            combobox.Items.Clear();
            if (options == null || options.Length == 0)
            {
                combobox.Items.Insert(0, "N/A");
                combobox.SelectedIndex = 0;
            }
            else
            {
                for(int i = 0; i < options.Length; i++)
                {
                    combobox.Items.Insert(i, options[i]);
                    if ((i+1) == defaultIdx)
                        combobox.SelectedIndex = i;
                }
            }
            ShowConfigOptions(id, true);
        }
    }
}
