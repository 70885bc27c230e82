/*
 * Shows a caller-supplied table of dispenser positions (or of a reader channel's readers, keyed by
 * ReaderNo, without decimal places) in a grid and hands the same table back on
 * confirm. The constructor stores the field list, builds explicit columns, then binds the grid, so
 * the columns exist before data arrives. OK commits the pending edit and closes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using FD2Configuration.Core;
using FD2Configuration.UI;

namespace FD2Configuration
{
    public partial class FuelingPositions : Form
    {
        private readonly IEnumerable<FieldDefinition> protocolFields;
        public DataTable ModifiedData { get; private set; }

        public FuelingPositions(DataTable table, IEnumerable<FieldDefinition> positionFields)
        {
            InitializeComponent();
            // A null field list becomes empty, so only the four fixed columns are built.
            protocolFields = positionFields?.ToList() ?? new System.Collections.Generic.List<FieldDefinition>();
            // The caller's own table is edited in place, not a copy.
            ModifiedData = table;
            BuildColumns();
            positionsGrid.DataSource = ModifiedData;
        }

        private void BuildColumns()
        {
            positionsGrid.AutoGenerateColumns = false;
            positionsGrid.AllowUserToAddRows = false;
            positionsGrid.AllowUserToDeleteRows = false;
            positionsGrid.Columns.Clear();

            // A reader table is keyed by ReaderNo and has no decimal places.
            var keyColumn = ModifiedData.Columns.Contains("ReaderNo") ? "ReaderNo" : "DispNo";
            positionsGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = keyColumn,
                HeaderText = "No",
                DataPropertyName = keyColumn,
                ReadOnly = true,
                Width = 60
            });

            if (keyColumn == "DispNo")
            {
                positionsGrid.Columns.Add(GridFactory.MakeDpCombo("VolumeDP", "Volume DP"));
                positionsGrid.Columns.Add(GridFactory.MakeDpCombo("DollarDP", "Dollar DP"));
                positionsGrid.Columns.Add(GridFactory.MakeDpCombo("PPUDP", "PPU DP"));
            }

            foreach (var f in protocolFields.OrderBy(f => f.Order))
            {
                // A missing column is added as string so the grid column can bind; existing
                // columns keep their type and values.
                if (!ModifiedData.Columns.Contains(f.Name))
                    ModifiedData.Columns.Add(f.Name, typeof(string));
                positionsGrid.Columns.Add(GridFactory.MakeBound(f));
            }

            GridFactory.KeepValueInComboEditor(positionsGrid);

            // Bad cell values are swallowed instead of raising an exception.
            positionsGrid.DataError += (s, e) => { e.ThrowException = false; };
        }

        private void OkButton_Click(object sender, EventArgs e)
        {
            // Commits the cell still being edited so its value reaches the table.
            positionsGrid.EndEdit();
            DialogResult = DialogResult.OK;
            Close();
        }

        private void CancelButton_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }
    }
}
