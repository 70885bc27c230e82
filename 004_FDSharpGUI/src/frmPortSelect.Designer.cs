using System.Drawing;
using System.Windows.Forms;

namespace FDSharpGUI {
    partial class frmPortSelect {

        private ComboBox cbChannel, cbDeviceType, cbBrand, cbComType, cbPort, cbDeviceID;
        private ComboBox cbDolDP, cbVolDP, cbPPUDP, cbCfg1, cbCfg2, cbCfg3, cbCfg4, cbCfg5;
        private Label lblChannel, lblDeviceType, lblBrand, lblComType, lblPort, lblIPAdr, lblDeviceID, lbl_defaultsNote;
        private Label lblDolDP, lblVolDP, lblPPUDP, lblCfg1, lblCfg2, lblCfg3, lblCfg4, lblCfg5, lbl_LogFileName;
        private TextBox tbIPAddress, tb_logFile;
        private CheckBox chb_Logging;

        private void InitializeComponent()
        {
            SuspendLayout();
            lblChannel = AddLabel("Channel:", 0); cbChannel = AddCombo(0);
            lblDeviceType = AddLabel("Device Type:", 1); cbDeviceType = AddCombo(1);
            lblBrand = AddLabel("Brand / Protocol:", 2); cbBrand = AddCombo(2);
            lblComType = AddLabel("Com Type:", 3); cbComType = AddCombo(3);
            lblPort = AddLabel("Port:", 4); cbPort = AddCombo(4);
            lblIPAdr = AddLabel("IP Address:", 5); tbIPAddress = AddInput(new TextBox(), 5);
            lblDeviceID = AddLabel("Device:", 6); cbDeviceID = AddCombo(6);
            lbl_defaultsNote = AddLabel("Channel Defaults apply to every device of the channel.", 7);
            lblDolDP = AddLabel("$ Decimal Places:", 8); cbDolDP = AddCombo(8);
            lblVolDP = AddLabel("Volume Decimal Places:", 9); cbVolDP = AddCombo(9);
            lblPPUDP = AddLabel("PPU Decimal Places:", 10); cbPPUDP = AddCombo(10);
            lblCfg1 = AddLabel("", 11); cbCfg1 = AddCombo(11);
            lblCfg2 = AddLabel("", 12); cbCfg2 = AddCombo(12);
            lblCfg3 = AddLabel("", 13); cbCfg3 = AddCombo(13);
            lblCfg4 = AddLabel("", 14); cbCfg4 = AddCombo(14);
            lblCfg5 = AddLabel("", 15); cbCfg5 = AddCombo(15);
            chb_Logging = AddInput(new CheckBox { Text = "Logging" }, 16);
            lbl_LogFileName = AddLabel("Log File:", 17); tb_logFile = AddInput(new TextBox(), 17);

            cbChannel.SelectedIndexChanged += ChannelChanged;
            cbDeviceType.SelectedIndexChanged += ChannelChanged;
            cbBrand.SelectedIndexChanged += BrandChanged;
            cbComType.SelectedIndexChanged += ComTypeChanged;
            cbDeviceID.SelectedIndexChanged += DeviceIDChanged;
            foreach (ComboBox cb in new[] { cbDolDP, cbVolDP, cbPPUDP, cbCfg1, cbCfg2, cbCfg3, cbCfg4, cbCfg5 })
                cb.SelectedIndexChanged += ConfigChanged;
            chb_Logging.CheckedChanged += LoggingChanged;
            tb_logFile.TextChanged += LogFileChanged;

            ClientSize = new Size(420, 530);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            Text = "Port Select";
            ResumeLayout(false);
            PerformLayout();
        }

        private Label AddLabel(string text, int row)
        {
            Label label = new Label { Text = text, AutoSize = true, Location = new Point(12, 15 + row * 28) };
            Controls.Add(label);
            return label;
        }

        private ComboBox AddCombo(int row)
        {
            return AddInput(new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, row);
        }

        private T AddInput<T>(T control, int row) where T : Control
        {
            control.Location = new Point(170, 12 + row * 28);
            control.Width = 230;
            Controls.Add(control);
            return control;
        }
    }
}
