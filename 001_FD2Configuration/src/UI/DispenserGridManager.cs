/*
 * Builds and rebuilds a single-row pump channel grid. Fixed connection, protocol and decimal-place
 * columns sit on the left, followed by columns listed by the selected protocol. Choosing a
 * protocol in the grid calls RebuildForProtocol. It snapshots row 0 by column name, recreates all
 * columns, restores matching values, and fills blanks from the base defaults and then the
 * protocol's own defaults. A flag captured by the grid's event handler stops a rebuild started
 * from a Protocol edit from starting another. The same protocol registry also supplies extra
 * columns and defaults for a separate per-position DataTable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using FD2Configuration.Core;

namespace FD2Configuration.UI
{
    public sealed class DispenserGridManager
    {
        // ---------- channel (dispenser) grid ----------

        public DataGridView CreateChannelGrid(string protocolKey = null)
        {
            // Null or blank keys fall back to Generic; the key is not checked here against the
            // registry.
            string key = string.IsNullOrWhiteSpace(protocolKey) ? "Generic" : protocolKey;
            // The base grid carries only event handlers and no columns; RebuildForProtocol creates
            // every column.
            var grid = CreateBaseChannelGrid();
            RebuildForProtocol(grid, key);

            // base defaults so a brand new grid is immediately usable
            SetBaseDefaults(grid, key);
            // This runs after the defaults so that the seeded CommType decides which of IP and
            // Port is shown.
            EnsureCommVisibility(grid);
            return grid;
        }

        /// <summary>
        /// Fills only blank base cells, so it can run after a restore without overwriting entered
        /// values. Decimal places default to "3" for volume, "2" for money and "3" for unit price,
        /// as strings so they match the combo lists.
        /// </summary>
        private static void SetBaseDefaults(DataGridView grid, string protocolKey)
        {
            if (grid.Rows.Count == 0) grid.Rows.Add();
            var row = grid.Rows[0];
            if (string.IsNullOrWhiteSpace(row.Cells["CommType"]?.Value?.ToString()))
                row.Cells["CommType"].Value = "Ethernet";
            if (string.IsNullOrWhiteSpace(row.Cells["Protocol"]?.Value?.ToString()))
                row.Cells["Protocol"].Value = protocolKey;
            if (string.IsNullOrWhiteSpace(row.Cells["IPAddress"]?.Value?.ToString()))
                row.Cells["IPAddress"].Value = Defaults.IpForDispenserProtocol(protocolKey);
            if (string.IsNullOrWhiteSpace(row.Cells["VolumeDP"]?.Value?.ToString()))
                row.Cells["VolumeDP"].Value = "3";
            if (string.IsNullOrWhiteSpace(row.Cells["DollarDP"]?.Value?.ToString()))
                row.Cells["DollarDP"].Value = "2";
            if (string.IsNullOrWhiteSpace(row.Cells["PPUDP"]?.Value?.ToString()))
                row.Cells["PPUDP"].Value = "3";
        }

        // Re-generate the protocol-specific detail columns while preserving the
        // base values (CommType/IP/Port/Protocol/DP).
        public void RebuildForProtocol(DataGridView grid, string protocolKey)
        {
            // An unknown key returns at once, leaving the existing columns and values untouched.
            var proto = ProtocolRegistry.TryGetDispenser(protocolKey, out var d) ? d : null;
            if (proto == null) return;

            // 1) snapshot the current row values. Capturing by column NAME
            // (not index) keeps it safe if columns shift.
            var snapshot = SnapshotRow(grid);
            // The old protocol is kept only to recognise its default IP further down. It is the
            // one the grid was last built for (its Tag): a Protocol edit has already stored the
            // new key in the cell.
            var oldProtocol = grid.Tag as string;

            // 2) suspend layout during the whole tear-down + rebuild + wire.
            grid.SuspendLayout();
            // The finally block resumes layout even if a step inside throws partway through.
            try
            {
                // Clearing the columns discards their cells and values, which is why the snapshot
                // is taken first.
                grid.Columns.Clear();

                // base columns FIRST so they occupy the left positions and
                // appear in a stable order regardless of protocol.
                grid.Columns.Add(new DataGridViewComboBoxColumn
                {
                    Name = "CommType",
                    HeaderText = "Comm Type",
                    DataSource = new[] { "Ethernet", "Serial" }
                });
                grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "IPAddress", HeaderText = "IP Address" });
                // Port starts hidden; EnsureCommVisibility shows it when CommType is Serial.
                grid.Columns.Add(new DataGridViewTextBoxColumn
                {
                    Name = "Port",
                    HeaderText = "Port",
                    Visible = false
                });
                grid.Columns.Add(new DataGridViewComboBoxColumn
                {
                    Name = "Protocol",
                    HeaderText = "Protocol",
                    DataSource = ProtocolRegistry.DispenserKeys
                });
                // Decimal-place choices are the strings "0" to "3". Any other restored or
                // defaulted value raises DataError, which is swallowed.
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

                // detail columns for this protocol
                foreach (var f in proto.ChannelFields().OrderBy(f => f.Order))
                    grid.Columns.Add(GridFactory.Make(f));

                // ensure row 0 exists, then restore the snapshot.
                if (grid.Rows.Count == 0) grid.Rows.Add();
                // Values come back by column name, so a detail field shared by both protocols
                // keeps its value and one the new protocol lacks is dropped. Protocol is then
                // forced to the new key, because the snapshot may still hold the old one.
                RestoreRow(grid, snapshot);
                grid.Rows[0].Cells["Protocol"].Value = protocolKey;
                grid.Tag = protocolKey;

                // re-apply header styling after column creation
                grid.EnableHeadersVisualStyles = false;
                grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
                grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.EnableResizing;
                foreach (DataGridViewColumn col in grid.Columns)
                {
                    col.HeaderCell.Style.WrapMode = DataGridViewTriState.True;
                    col.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
                }
                grid.AutoResizeColumnHeadersHeight();

                // if the IP cell still holds the OLD protocol's default
                // (or is blank), seed it with the NEW protocol's default.
                // A user-typed IP (different from either default) is preserved.
                var oldDefault = Defaults.IpForDispenserProtocol(oldProtocol ?? protocolKey);
                var newDefault = Defaults.IpForDispenserProtocol(protocolKey);
                var curIp = grid.Rows[0].Cells["IPAddress"]?.Value?.ToString();
                // Example: switching from A to B while the cell holds exactly A's default gives
                // B's default, while any other typed address stays. With no old protocol, both
                // defaults are the new one, so a blank cell or a cell holding the default ends up
                // with the new default.
                if (string.IsNullOrWhiteSpace(curIp) || curIp == oldDefault)
                    grid.Rows[0].Cells["IPAddress"].Value = newDefault;

                // fill column defaults for anything still empty
                SetBaseDefaults(grid, protocolKey);
                EnsureCommVisibility(grid);
                // Protocol defaults run last, so they see the final base values and the Port cell
                // chosen by CommType.
                ApplyDefaults(grid, proto);
            }
            finally
            {
                grid.ResumeLayout();
            }
        }

        // ---------- positions (detail) table ----------

        public System.Data.DataTable CreatePositionsTable(string protocolKey)
        {
            // Six fixed string columns come first; protocol position columns are also added as
            // plain strings, whatever their field kind.
            var dt = new System.Data.DataTable();
            dt.Columns.Add("ChannelID", typeof(string));
            dt.Columns.Add("DispNo", typeof(string));
            dt.Columns.Add("Protocol", typeof(string));
            dt.Columns.Add("VolumeDP", typeof(string));
            dt.Columns.Add("DollarDP", typeof(string));
            dt.Columns.Add("PPUDP", typeof(string));

            // An unknown key yields just the six fixed columns.
            if (ProtocolRegistry.TryGetDispenser(protocolKey, out var proto))
            {
                foreach (var f in proto.PositionFields())
                {
                    // A field whose name matches a fixed column or an earlier field is skipped,
                    // which avoids DataTable's duplicate-column exception.
                    if (!dt.Columns.Contains(f.Name))
                        dt.Columns.Add(f.Name, typeof(string));
                }
            }

            return dt;
        }

        /// <summary>
        /// Hands the name-to-value map to the protocol's position defaults; with an unknown key
        /// nothing is called.
        /// </summary>
        public void ApplyPositionDefaults(System.Collections.Generic.IDictionary<string, string> values, string protocolKey)
        {
            if (ProtocolRegistry.TryGetDispenser(protocolKey, out var proto))
                proto.ApplyPositionDefaults(values);
        }

        // ---------- construction helpers ----------

        private DataGridView CreateBaseChannelGrid()
        {
            var grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = System.Drawing.Color.White,
                AllowUserToAddRows = false
            };

            // A cell value outside a combo's list raises DataError; swallowing it keeps the grid
            // from throwing.
            grid.DataError += (s, e) =>
            {
                e.ThrowException = false;
            };

            // Each grid gets its own flag, captured by the handler below. It is true only while a
            // rebuild started from a Protocol edit is running.
            bool rebuilding = false;

            // Combo picks commit at once, so a Protocol or CommType selection takes effect
            // immediately instead of on leaving the cell.
            grid.CurrentCellDirtyStateChanged += (s, e) =>
            {
                if (grid.IsCurrentCellDirty && grid.CurrentCell is DataGridViewComboBoxCell)
                    grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };

            grid.CellValueChanged += (s, e) =>
            {
                if (e.RowIndex < 0) return;
                // Do NOT rebuild while we're already inside a RebuildForProtocol
                // (restoring the row fires CellValueChanged, which would re-
                // enter and cascade-rebuild the whole grid).
                if (rebuilding) return;
                string col = grid.Columns[e.ColumnIndex].Name;
                if (col == "Protocol")
                {
                    // Reads the edited row's Protocol, and a null value falls back to Generic.
                    var newProtocol = grid.Rows[e.RowIndex].Cells["Protocol"]?.Value?.ToString() ?? "Generic";
                    rebuilding = true;
                    // The finally block clears the flag even if the rebuild throws; otherwise
                    // every later Protocol edit would be ignored.
                    try
                    {
                        RebuildForProtocol(grid, newProtocol);
                    }
                    finally
                    {
                        rebuilding = false;
                    }
                }
                else if (col == "CommType")
                {
                    // A CommType change only toggles columns and the Port cell, so no rebuild is
                    // needed.
                    EnsureCommVisibility(grid);
                }
            };

            return grid;
        }

        /// <summary>
        /// Shows IP and hides Port for Ethernet and does the reverse for Serial; a null CommType
        /// counts as Ethernet. The Port cell is replaced only when its type is wrong, so a typed
        /// TCP port or a chosen COM port survives repeated calls. A real switch resets it to 9200
        /// or COM1; a COM value already in a text cell (after a rebuild) stays.
        /// </summary>
        private static void EnsureCommVisibility(DataGridView grid)
        {
            string commType = grid.Rows[0].Cells["CommType"]?.Value?.ToString() ?? "Ethernet";
            bool eth = commType == "Ethernet";
            if (grid.Columns.Contains("IPAddress")) grid.Columns["IPAddress"].Visible = eth;
            if (grid.Columns.Contains("Port")) grid.Columns["Port"].Visible = !eth;

            if (eth)
            {
                // default a serial Port cell back to a TCP port
                if (!(grid.Rows[0].Cells["Port"] is DataGridViewTextBoxCell))
                    GridFactory.ReplaceCell(grid.Rows[0], "Port", new DataGridViewTextBoxCell { Value = "9200" });
            }
            else
            {
                if (!(grid.Rows[0].Cells["Port"] is DataGridViewComboBoxCell))
                {
                    var combo = new DataGridViewComboBoxCell();
                    for (int i = 1; i <= 25; i++) combo.Items.Add("COM" + i);
                    // A COM port carried over by a rebuild or a load is kept.
                    var current = grid.Rows[0].Cells["Port"]?.Value?.ToString() ?? "";
                    combo.Value = current.StartsWith("COM", StringComparison.OrdinalIgnoreCase) ? current : "COM1";
                    GridFactory.ReplaceCell(grid.Rows[0], "Port", combo);
                }
            }
        }

        /// <summary>
        /// Captures the raw cell objects, so bools stay bools, keyed case-insensitively by column
        /// name. An empty grid gives an empty map, which RestoreRow treats as nothing to restore.
        /// </summary>
        private static Dictionary<string, object> SnapshotRow(DataGridView grid)
        {
            var map = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            if (grid.Rows.Count == 0) return map;
            foreach (DataGridViewCell cell in grid.Rows[0].Cells)
            {
                string name = grid.Columns[cell.ColumnIndex].Name;
                map[name] = cell.Value;
            }
            return map;
        }

        private static void RestoreRow(DataGridView grid, Dictionary<string, object> map)
        {
            if (map == null || map.Count == 0) return;
            foreach (var kv in map)
            {
                // Names the new layout lacks, such as an old protocol's detail fields, are
                // skipped.
                if (!grid.Columns.Contains(kv.Key)) continue;
                grid.Rows[0].Cells[kv.Key].Value = kv.Value;
            }
        }

        /// <summary>
        /// Works in two passes over row 0: field-definition defaults fill only blank cells, then
        /// the protocol's channel defaults can change any cell by name.
        /// </summary>
        private static void ApplyDefaults(DataGridView grid, IDispenserProtocol protocol)
        {
            var row = grid.Rows[0];

            # region Defaults from field definitions
            // Each protocol field is looked up by name in row 0. A blank check field gets a bool
            // that is true only when DefaultFor returned "1"; other kinds get the default string.
            foreach (var f in protocol.ChannelFields().OrderBy(f => f.Order))
            {
                var cell = row.Cells[f.Name];
                var current = cell?.Value?.ToString();
                if (string.IsNullOrWhiteSpace(current))
                {
                    var def = DefaultFor(f);
                    if (f.Kind == FieldKind.Check)
                    {
                        cell.Value = def == "1";
                    }
                    else
                    {
                        cell.Value = def;
                    }
                }
            }
            #endregion
            // then let the protocol's richer defaults override by column name.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Every cell, not just the protocol's fields, is turned into a string through
            // AsString, so bools reach the protocol as "1" or "0".
            foreach (DataGridViewCell cell in row.Cells)
            {
                string name = grid.Columns[cell.ColumnIndex].Name;
                map[name] = AsString(cell.Value);
            }

            // The protocol receives the whole row and may change any entry, including base ones
            // such as the IP or the decimal places.
            protocol.ApplyChannelDefaults(map);

            // Every entry naming a column is written back, changed or not, so what the protocol
            // leaves wins over the first pass. Check-box columns take "1" or any case of "true" as
            // true and everything else as false; other columns get the string as is.
            foreach (var kv in map)
            {
                if (!grid.Columns.Contains(kv.Key)) continue;
                var cell = row.Cells[kv.Key];
                if (grid.Columns[kv.Key] is DataGridViewCheckBoxColumn)
                {
                    cell.Value = kv.Value == "1" || kv.Value.Equals("true", StringComparison.OrdinalIgnoreCase);
                }
                else
                {
                    cell.Value = kv.Value;
                }
            }
        }

        /// <summary>
        /// Check fields give "1" for a default of "1" or "true" in any case, and "0" otherwise.
        /// Combo fields keep their default only when it is in Options; for example, default "X"
        /// with Options A and B gives "A", and no Options gives "". Other kinds give their default,
        /// or "" for null.
        /// </summary>
        internal static string DefaultFor(FieldDefinition f)
        {
            if (f.Kind == FieldKind.Check)
                return string.Equals(f.DefaultValue, "1") || string.Equals(f.DefaultValue, "true", StringComparison.OrdinalIgnoreCase) ? "1" : "0";
            if (f.Kind == FieldKind.Combo)
            {
                if (!string.IsNullOrWhiteSpace(f.DefaultValue) && f.Options?.Contains(f.DefaultValue) == true)
                    return f.DefaultValue;
                return f.Options?.FirstOrDefault() ?? "";
            }
            return f.DefaultValue ?? "";
        }

        /// <summary>
        /// Examples: true gives "1", the text "False" gives "0", 7 gives "7" and null gives "".
        /// Check values therefore share the "1"/"0" form that DefaultFor and the write-back in
        /// ApplyDefaults use.
        /// </summary>
        internal static string AsString(object value)
        {
            if (value == null) return "";
            if (value is bool b) return b ? "1" : "0";
            var s = value.ToString() ?? "";
            if (bool.TryParse(s, out var bv)) return bv ? "1" : "0";
            return s;
        }
    }
}
