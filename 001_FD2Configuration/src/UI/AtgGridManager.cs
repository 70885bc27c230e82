/*
 * Builds and wires a single-row tank gauge settings grid. Its four base columns hold connection
 * type, address, port and protocol, and columns from the chosen protocol's field list follow them.
 * CreateGrid makes a fresh grid, hands it to Attach and then styles the headers; Attach can also
 * be called alone on an existing grid. After wiring, picking a comm type swaps the Port cell
 * between a text port and a COM list. Picking a protocol passes every row value through that
 * protocol's defaults and writes the results back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using FD2Configuration.Core;

namespace FD2Configuration.UI
{
    public sealed class AtgGridManager
    {
        // Build a new base grid with the common columns; detail columns are
        // built for the requested default protocol.
        public DataGridView CreateGrid(string defaultProtocol = "Generic")
        {
            var grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = System.Drawing.Color.White,
                AllowUserToAddRows = false
            };

            // Columns and events are set up first, because the header styling below loops over the
            // columns Attach has just created.
            Attach(grid, defaultProtocol);

            grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.EnableResizing;
            foreach (DataGridViewColumn col in grid.Columns)
            {
                col.HeaderCell.Style.WrapMode = DataGridViewTriState.True;
                col.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
            }
            // The header height is recomputed once, after wrapping is switched on, so that
            // multi-line header text fits.
            grid.AutoResizeColumnHeadersHeight();
            return grid;
        }

        // Wire an existing (designer-created) DataGridView with the ATG base
        // columns, the protocol columns and the CommType/Protocol change
        // behavior.
        public void Attach(DataGridView grid, string defaultProtocol = "Generic")
        {
            // Earlier columns are dropped, so a designer grid's own columns are replaced by this
            // layout.
            grid.Columns.Clear();
            grid.AllowUserToAddRows = false;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            grid.BackgroundColor = System.Drawing.Color.White;

            // base columns
            grid.Columns.Add(new DataGridViewComboBoxColumn
            {
                Name = "CommType",
                HeaderText = "Comm Type",
                
                DataSource = new[] { "Ethernet", "Serial" }
            });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "IPAddress", HeaderText = "IP Address" });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Port", HeaderText = "Port" });
            grid.Columns.Add(new DataGridViewComboBoxColumn
            {
                Name = "Protocol",
                HeaderText = "Protocol",
                DataSource = ProtocolRegistry.AtgKeys
            });

            // detail columns for the current protocol
            if (ProtocolRegistry.TryGetAtg(defaultProtocol, out var proto))
            {
                // Protocol fields are added in ascending Order; an unknown defaultProtocol leaves
                // only the four base columns.
                foreach (var f in proto.Fields().OrderBy(f => f.Order))
                    grid.Columns.Add(GridFactory.Make(f));
            }

            // single data row
            if (grid.Rows.Count == 0) grid.Rows.Add();
            var row = grid.Rows[0];
            // Only blank cells get defaults, so a row that already holds values keeps them.
            if (string.IsNullOrWhiteSpace(row.Cells["CommType"]?.Value?.ToString()))
                row.Cells["CommType"].Value = "Ethernet";
            if (string.IsNullOrWhiteSpace(row.Cells["Protocol"]?.Value?.ToString()))
                row.Cells["Protocol"].Value = defaultProtocol;

            // seed a protocol-appropriate default IP (only if blank, so a pasted
            // config or
            // a deliberately-changed value is never clobbered)
            var rowProto = row.Cells["Protocol"]?.Value?.ToString() ?? defaultProtocol;
            if (string.IsNullOrWhiteSpace(row.Cells["IPAddress"]?.Value?.ToString()))
                row.Cells["IPAddress"].Value = Defaults.IpForDispenserProtocol(rowProto);
            // 10001 is the same port text that the CommType handler restores when switching back
            // to Ethernet.
            if (string.IsNullOrWhiteSpace(row.Cells["Port"]?.Value?.ToString()))
                row.Cells["Port"].Value = "10001";
            // Blank protocol fields (ID, Baud...) get the protocol's defaults too.
            var defaults = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            proto?.ApplyDefaults(defaults);
            foreach (var kv in defaults.Where(kv => grid.Columns.Contains(kv.Key) && string.IsNullOrWhiteSpace(row.Cells[kv.Key].Value?.ToString())))
                row.Cells[kv.Key].Value = kv.Value;

            // A cell value missing from a combo's list raises DataError; the error is swallowed so
            // it does not throw.
            grid.DataError += (s, e) => { e.ThrowException = false; };
            // Combo picks are committed at once, so CellValueChanged fires on selection rather
            // than when the cell loses focus.
            grid.CurrentCellDirtyStateChanged += (s, e) =>
            {
                if (grid.IsCurrentCellDirty && grid.CurrentCell is DataGridViewComboBoxCell)
                    grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };

            grid.CellValueChanged += (s, e) =>
            {
                // Header-row events have index -1 and are ignored.
                if (e.RowIndex < 0) return;
                string col = grid.Columns[e.ColumnIndex].Name;

                if (col == "CommType")
                {
                    // Only row 0 is read; a null CommType counts as Ethernet.
                    bool eth = (grid.Rows[0].Cells["CommType"]?.Value?.ToString() ?? "Ethernet") == "Ethernet";
                    grid.Columns["IPAddress"].Visible = eth;
                    grid.Columns["Port"].HeaderText = eth ? "Port" : "COM Port";

                    // The Port cell object itself is replaced on every change, so the earlier port
                    // is discarded: Serial always starts at COM1 and Ethernet always at 10001.
                    if (!eth)
                    {
                        var combo = new DataGridViewComboBoxCell();
                        for (int r = 1; r <= 25; r++) combo.Items.Add("COM" + r);
                        combo.Value = "COM1";
                        GridFactory.ReplaceCell(grid.Rows[0], "Port", combo);
                    }
                    else
                    {
                        GridFactory.ReplaceCell(grid.Rows[0], "Port", new DataGridViewTextBoxCell { Value = "10001" });
                    }
                }

                if (col == "Protocol")
                {
                    // Keys match case-insensitively, so a protocol can set "ipaddress" and still
                    // reach the IPAddress column.
                    var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (DataGridViewCell cell in grid.Rows[0].Cells)
                    {
                        map[grid.Columns[cell.ColumnIndex].Name] = cell.Value?.ToString() ?? "";
                    }

                    // An unknown protocol skips the defaults, but the values are still written
                    // back below, check-box cells through Normalize.
                    if (ProtocolRegistry.TryGetAtg(map["Protocol"], out var p)) p.ApplyDefaults(map);
                    foreach (var kv in map)
                    {
                        // Only keys that name an existing column are written. Detail columns are
                        // not rebuilt on a protocol change, so defaults for fields this grid lacks
                        // are dropped.
                        if (grid.Columns.Contains(kv.Key))
                            grid.Rows[0].Cells[kv.Key].Value = grid.Columns[kv.Key] is DataGridViewCheckBoxColumn ? Normalize(kv.Value) : kv.Value;
                    }
                }
            };
        }

        /// <summary>
        /// Turns check-box string values into cell values: "1" or any case of "true" becomes true,
        /// "0" or "false" becomes false, and anything else stays text.
        /// </summary>
        private static object Normalize(string v)
        {
            if (v == null) return "";
            if (v.Equals("1") || v.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
            if (v.Equals("0") || v.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
            return v;
        }
    }
}
