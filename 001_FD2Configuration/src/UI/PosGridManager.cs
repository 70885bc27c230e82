/*
 * Builds and drives the POS channel grid. Attach creates six columns (comm type, port, protocol
 * and three decimal-place combos) and hooks events: a comm type change swaps the Port cell between
 * a text box and a COM-port list, and a protocol change copies the row into a case-insensitive
 * string dictionary, runs that protocol's ApplyDefaults on it and writes it back. After either
 * change, and for each added row, the decimal-place cells are locked read-only for
 * FuelDirectSocketSerial and unlocked otherwise.
 */
using FD2Configuration.Core;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace FD2Configuration.UI
{
    public sealed class PosGridManager
    {
        /// <summary>
        /// Call before rows are added, since only later rows pass through the RowsAdded handler;
        /// calling it again clears the columns but stacks a second set of handlers.
        /// </summary>
        public void Attach(DataGridView grid)
        {
            grid.Columns.Clear();
            grid.AllowUserToAddRows = false;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            grid.BackgroundColor = System.Drawing.Color.White;

            // Protocol choices come from ProtocolRegistry
            grid.Columns.Add(new DataGridViewComboBoxColumn
            {
                Name = "CommType",
                HeaderText = "Comm Type",
                DataSource = new[] { "Ethernet", "Serial" }
            });
            // Starts as a text column, but ApplyCommType replaces each row's Port cell with a text
            // or combo cell, so one column holds both cell kinds.
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Port", HeaderText = "Port" });
            // A protocol value that TryGetPos does not resolve leaves the row's values unchanged;
            // only the locking still runs.
            grid.Columns.Add(new DataGridViewComboBoxColumn
            {
                Name = "Protocol",
                HeaderText = "Protocol",
                DataSource = ProtocolRegistry.PosKeys
            });
            // Only 0 to 3 are offered; a stored value outside the list raises DataError, which the
            // handler below suppresses.
            grid.Columns.Add(new DataGridViewComboBoxColumn
            {
                Name = "VolumeDP",
                HeaderText = "Volume DP",
                DataSource = new[] { "0", "1", "2", "3" }
            });
            grid.Columns.Add(new DataGridViewComboBoxColumn
            {
                Name = "DollarDP",
                HeaderText = "Dollar DP",
                DataSource = new[] { "0", "1", "2", "3" }
            });
            grid.Columns.Add(new DataGridViewComboBoxColumn
            {
                Name = "PPUDP",
                HeaderText = "PPU DP",
                DataSource = new[] { "0", "1", "2", "3" }
            });

            // Suppressing every DataError keeps values missing from a combo's list, such as a
            // loaded DP of "4", from throwing.
            grid.DataError += (s, e) => { e.ThrowException = false; };

            // Committing a dirty combo at once makes CellValueChanged fire on selection rather
            // than when the cell loses focus.
            grid.CurrentCellDirtyStateChanged += (s, e) =>
            {
                if (grid.IsCurrentCellDirty && grid.CurrentCell is DataGridViewComboBoxCell)
                    grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };

            grid.CellValueChanged += (s, e) =>
            {
                // Header cells report row -1 and have no row to update.
                if (e.RowIndex < 0) return;
                var colName = grid.Columns[e.ColumnIndex].Name;

                if (colName == "CommType")
                    ApplyCommType(grid, e.RowIndex);

                if (colName == "Protocol")
                {
                    // For FuelDirectSocketSerial this resets the DPs to 3/2/3; for other protocols
                    // only blank fields change, and keys that are not grid columns are dropped on
                    // the way back.
                    var row = RowToDictionary(grid, e.RowIndex);
                    if (ProtocolRegistry.TryGetPos(row["Protocol"], out var p))
                    {
                        p.ApplyDefaults(row);
                        DictionaryToRow(grid, e.RowIndex, row);
                    }
                }

                // Runs after the defaults so locking reads the protocol's final values; for
                // FuelDirectSocketSerial it also rebuilds the Port cell.
                if (colName == "CommType" || colName == "Protocol")
                {
                    UpdateRowUiForProtocol(grid, e.RowIndex);
                }
            };

            // Each added row gets Ethernet when CommType is blank, a Port cell of the matching
            // kind and its DP locking, so it is consistent before the user edits it.
            grid.RowsAdded += (s, e) =>
            {
                for (int i = e.RowIndex; i < e.RowIndex + e.RowCount; i++)
                {
                    // The editing placeholder row is skipped, since its cells are not filled.
                    if (grid.Rows[i].IsNewRow) continue;

                    if (string.IsNullOrWhiteSpace(grid.Rows[i].Cells["CommType"]?.Value?.ToString()))
                        grid.Rows[i].Cells["CommType"].Value = "Ethernet";

                    ApplyCommType(grid, i); // ensures Port is textbox or combo appropriately
                    UpdateRowUiForProtocol(grid, i); // <-- apply DP locking at first render
                }
            };
        }

        /// <summary>
        /// Update a single row's UI (read-only state of Volume/Dollar/PPU DPs) based on:
        /// - FuelDirectSocketSerial => force to 3/2/3 and make them read-only
        /// - any other protocol       => let them be editable by the user (value remains what they set)
        /// </summary>
        public static void UpdateRowUiForProtocol(DataGridView grid, int rowIndex)
        {
            // Negative indices and an empty grid are ignored.
            if (rowIndex < 0 || grid.Rows.Count == 0) return;

            var row = grid.Rows[rowIndex];
            var protocol = row.Cells["Protocol"]?.Value?.ToString() ?? string.Empty;
            var isFds = protocol.Equals("FuelDirectSocketSerial", StringComparison.OrdinalIgnoreCase);

            // 1) Make the three DP cells read-only ONLY for FDS; editable for others.
            SetCellReadOnly(grid, rowIndex, "VolumeDP", isFds);
            SetCellReadOnly(grid, rowIndex, "DollarDP", isFds);
            SetCellReadOnly(grid, rowIndex, "PPUDP", isFds);

            // 2) If NOT FDS, make sure they at least have sane defaults (so forms/opts render).
            if (!isFds)
            {
                // These match the 3/2/3 defaults of the other POS protocols but are set on the
                // cells directly, so they also apply when no protocol is resolved.
                if (string.IsNullOrWhiteSpace(row.Cells["VolumeDP"]?.Value?.ToString()))
                    row.Cells["VolumeDP"].Value = "3";
                if (string.IsNullOrWhiteSpace(row.Cells["DollarDP"]?.Value?.ToString()))
                    row.Cells["DollarDP"].Value = "2";
                if (string.IsNullOrWhiteSpace(row.Cells["PPUDP"]?.Value?.ToString()))
                    row.Cells["PPUDP"].Value = "3";
            }

            // 3) For FDS, apply the canonical values (3/2/3) and refresh the Port cell.
            EnforceFuelDirectSocketSerialLock(grid, rowIndex);
        }
        /// <summary>
        /// Locked cells are shaded ControlLight (ControlDark when selected); unlocking restores the
        /// grid's default colours, not a previous custom style.
        /// </summary>
        private static void SetCellReadOnly(DataGridView grid, int rowIndex, string columnName, bool readOnly)
        {
            if (!grid.Columns.Contains(columnName)) return;
            var cell = grid.Rows[rowIndex].Cells[columnName];
            cell.ReadOnly = readOnly;
            cell.Style.BackColor = readOnly ? System.Drawing.SystemColors.ControlLight : grid.DefaultCellStyle.BackColor;
            cell.Style.SelectionBackColor = readOnly ? System.Drawing.SystemColors.ControlDark : grid.DefaultCellStyle.SelectionBackColor;
        }
        /// <summary>
        /// Handles the FuelDirectSocketSerial side of UpdateRowUiForProtocol: reruns the protocol's
        /// ApplyDefaults, rebuilds the Port cell, then sets the read-only state again, repeating
        /// its caller's DP locking and always unlocking CommType and Port.
        /// </summary>
        private static void EnforceFuelDirectSocketSerialLock(DataGridView grid, int rowIndex)
        {
            if (rowIndex < 0 || grid.Rows.Count == 0) return;

            var row = grid.Rows[rowIndex];
            var protocol = row.Cells["Protocol"]?.Value?.ToString() ?? string.Empty;
            var isFds = protocol.Equals("FuelDirectSocketSerial", StringComparison.OrdinalIgnoreCase);

            if (isFds)
            {
                // 1) Force canonical DP values
                var map = RowToDictionary(grid, rowIndex);
                if (ProtocolRegistry.TryGetPos(map["Protocol"], out var p))
                {
                    p.ApplyDefaults(map);                 // sets 3/2/3 always for FDS
                    DictionaryToRow(grid, rowIndex, map);
                }

                // IMPORTANT: ensure Port cell type is correct while FDS is selected
                ApplyCommType(grid, rowIndex);
            }

            // 2) Lock/unlock DP cells
            SetCellReadOnly(grid, rowIndex, "CommType", false);
            SetCellReadOnly(grid, rowIndex, "Port", false);
            SetCellReadOnly(grid, rowIndex, "VolumeDP", isFds);
            SetCellReadOnly(grid, rowIndex, "DollarDP", isFds);
            SetCellReadOnly(grid, rowIndex, "PPUDP", isFds);
        }
        /// <summary>
        /// A null CommType counts as Ethernet, but an empty string or any text other than exactly
        /// Ethernet, such as Serial, gets the COM1 to COM25 list.
        /// </summary>
        private static void ApplyCommType(DataGridView grid, int rowIndex)
        {
            var row = grid.Rows[rowIndex];
            var commType = row.Cells["CommType"]?.Value?.ToString() ?? "Ethernet";

            if (commType == "Ethernet")
            {
                // A typed TCP port is kept; a COM port or a blank goes back to 9200.
                var current = row.Cells["Port"]?.Value?.ToString();
                // Any integer text passes TryParse, so "-5" or "70000" survive while "COM3"
                // becomes Defaults.PosPort.
                GridFactory.ReplaceCell(row, "Port", new DataGridViewTextBoxCell { Value = int.TryParse(current, out _) ? current : Defaults.PosPort });
            }
            else
            {
                var portCell = new DataGridViewComboBoxCell();
                for (int i = 1; i <= 25; i++) portCell.Items.Add($"COM{i}");
                var current = row.Cells["Port"]?.Value?.ToString();
                // Any text starting with COM is kept even when not in the list, e.g. "com30"; a
                // numeric port such as "5000" becomes COM1.
                portCell.Value = (!string.IsNullOrWhiteSpace(current) && current.StartsWith("COM", StringComparison.OrdinalIgnoreCase))
                                 ? current : "COM1";
                GridFactory.ReplaceCell(row, "Port", portCell);
            }
        }
        /// <summary>
        /// Every column becomes a key and null cells become empty strings, so protocols see blanks
        /// rather than missing keys and map["Protocol"] always resolves.
        /// </summary>
        private static Dictionary<string, string> RowToDictionary(DataGridView grid, int rowIndex)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (DataGridViewCell c in grid.Rows[rowIndex].Cells)
            {
                var name = grid.Columns[c.ColumnIndex].Name;
                d[name] = c.Value?.ToString() ?? "";
            }
            return d;
        }

        /// <summary>
        /// Only keys naming a grid column are written back, so extra keys a protocol adds are
        /// discarded.
        /// </summary>
        private static void DictionaryToRow(DataGridView grid, int rowIndex, Dictionary<string, string> map)
        {
            foreach (var kv in map)
                if (grid.Columns.Contains(kv.Key))
                    grid.Rows[rowIndex].Cells[kv.Key].Value = kv.Value;
        }
    }
}
