/*
 * Creates a card-reader channel grid that fills its parent, styled by GridStyler, with comm type,
 * port and protocol columns and a single preset row. Unlike the POS grid it hooks no value-change
 * handlers, so changing protocol or comm type neither swaps the Port cell nor applies reader
 * defaults.
 */
using FD2Configuration.Core;
using FD2Configuration.UI;
using System.Windows.Forms;

namespace FD2Configuration.UI
{
    public sealed class ReaderGridManager
    {
        public DataGridView CreateChannelGrid(string protocolKey = null)
        {
            // A null or blank key falls back to CONEXXUS; any other key is used as given, even one
            // absent from ReaderKeys.
            string initialKey = string.IsNullOrWhiteSpace(protocolKey) ? "CONEXXUS" : protocolKey;

            var grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                AllowUserToAddRows = false,
                BackgroundColor = System.Drawing.Color.White
            };
            GridStyler.Beautify(grid);

            // columns
            grid.Columns.Add(new DataGridViewComboBoxColumn
            {
                Name = "CommType",
                HeaderText = "Comm Type",
                DataSource = new[] { "Ethernet", "Serial" }
            });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Port", HeaderText = "Port" });
            grid.Columns.Add(new DataGridViewComboBoxColumn
            {
                Name = "Protocol",
                HeaderText = "Protocol",
                DataSource = ProtocolRegistry.ReaderKeys
            });

            // make sure combos apply selection immediately
            grid.DataError += (s, e) => { e.ThrowException = false; };
            // Committing dirty combos at once stores the chosen value without the user leaving the
            // cell.
            grid.CurrentCellDirtyStateChanged += (s, e) =>
            {
                if (grid.IsCurrentCellDirty && grid.CurrentCell is DataGridViewComboBoxCell)
                    grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };

            // always have one row with a perfect default
            if (grid.Rows.Count == 0)
                grid.Rows.Add();

            // The preset row always gets Ethernet and Defaults.ReaderPort, whichever protocol was
            // requested.
            grid.Rows[0].Cells["CommType"].Value = "Ethernet";
            grid.Rows[0].Cells["Port"].Value = Defaults.ReaderPort;
            grid.Rows[0].Cells["Protocol"].Value = initialKey;

            return grid;
        }
    }
}
