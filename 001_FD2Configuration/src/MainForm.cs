/*
 * The main window. One page each for the POS links, the dispenser channels, the reader channels
 * and the tank gauge. Each dispenser or reader channel is a tab named Tab_Channel_N or
 * Tab_ReaderChannel_N holding a one-row grid; its fueling positions or readers live in a table
 * kept per channel id and are edited in the FuelingPositions dialog. File > Open and Save read and
 * write the config file through XmlConfigStore; Help opens helper.html.
 */
using System.Data;
using FD2Configuration.Persistence;
using FD2Configuration.UI;

namespace FD2Configuration
{
    public sealed class MainForm : Form
    {
        /// <summary>
        /// Tab names are this prefix followed by the channel id. ChannelId parses the digits after
        /// the prefix, so every tab in dispenserTabs and readerTabs must keep this form, or
        /// int.Parse throws.
        /// </summary>
        private const string DispenserPrefix = "Tab_Channel_";
        private const string ReaderPrefix = "Tab_ReaderChannel_";

        private readonly string configPath;
        private readonly XmlConfigStore store = new XmlConfigStore();
        private readonly DispenserGridManager dispenserManager = new DispenserGridManager();
        private readonly ReaderGridManager readerManager = new ReaderGridManager();
        /// <summary>
        /// Holds fueling-position tables keyed by the id parsed from the tab name. A channel with
        /// no entry has never had positions loaded or confirmed in the dialog. RemoveChannel drops
        /// the entry together with its tab.
        /// </summary>
        private readonly Dictionary<int, DataTable> dispenserPositions = new Dictionary<int, DataTable>();
        private readonly Dictionary<int, DataTable> readerPositions = new Dictionary<int, DataTable>();

        private readonly DataGridView posGrid = new DataGridView { Name = "posGrid", Dock = DockStyle.Fill };
        private readonly TabControl dispenserTabs = new TabControl { Name = "dispenserTabs", Dock = DockStyle.Fill };
        private readonly TabControl readerTabs = new TabControl { Name = "readerTabs", Dock = DockStyle.Fill };
        private readonly DataGridView atgGrid = new DataGridView { Name = "atgGrid", Dock = DockStyle.Fill };
        /// <summary>
        /// The count runs from 1 to 32. EditPositions and EditReaders grow or trim the table to
        /// this value, and ShowCount caps a kept table's row count at Maximum before showing it.
        /// </summary>
        private readonly NumericUpDown dispenserCount = new NumericUpDown { Name = "dispenserCount", Minimum = 1, Maximum = 32, Value = 1, Width = 60 };
        private readonly NumericUpDown readerCount = new NumericUpDown { Name = "readerCount", Minimum = 1, Maximum = 32, Value = 1, Width = 60 };
        private readonly ToolStripStatusLabel status = new ToolStripStatusLabel { Name = "status" };

        public MainForm(string configPath)
        {
            this.configPath = configPath;
            Text = "SOLRENIX Configuration Utility " + AppVersion.Current;
            Width = 1100;
            Height = 600;
            // Mono creates the form's binding context when a grid first opens a combo editor, and
            // the grids then rebind and commit the editor's not yet selected first item.
            BindingContext = new BindingContext();

            // Each grid is set up by its manager before KeepValueInComboEditor wraps it. Channel
            // grids made later by the Add buttons and by Load are wrapped the same way.
            new PosGridManager().Attach(posGrid);
            GridStyler.Beautify(posGrid);
            new AtgGridManager().Attach(atgGrid, "VR350");
            GridFactory.KeepValueInComboEditor(posGrid);
            GridFactory.KeepValueInComboEditor(atgGrid);

            var pages = new TabControl { Name = "mainTabs", Dock = DockStyle.Fill };
            pages.TabPages.Add(Page("POS", posGrid,
                Button("addPosButton", "Add POS", (s, e) => AddPos()),
                Button("removePosButton", "Remove POS", (s, e) => RemovePos())));
            pages.TabPages.Add(Page("Dispensers", dispenserTabs,
                Button("addChannelButton", "Add Channel", (s, e) => AddChannel(dispenserTabs, DispenserPrefix, "Channel ", GridFactory.KeepValueInComboEditor(dispenserManager.CreateChannelGrid()))),
                Button("removeChannelButton", "Remove Channel", (s, e) => RemoveChannel(dispenserTabs, DispenserPrefix, dispenserPositions)),
                new Label { Text = "Dispensers:", AutoSize = true, Padding = new Padding(0, 6, 0, 0) },
                dispenserCount,
                Button("positionsButton", "Positions...", (s, e) => EditPositions())));
            pages.TabPages.Add(Page("Readers", readerTabs,
                Button("addReaderChannelButton", "Add Reader Channel", (s, e) => AddChannel(readerTabs, ReaderPrefix, "Reader Channel ", GridFactory.KeepValueInComboEditor(readerManager.CreateChannelGrid()))),
                Button("removeReaderChannelButton", "Remove Reader Channel", (s, e) => RemoveChannel(readerTabs, ReaderPrefix, readerPositions)),
                new Label { Text = "Readers:", AutoSize = true, Padding = new Padding(0, 6, 0, 0) },
                readerCount,
                Button("readersButton", "Readers...", (s, e) => EditReaders())));
            pages.TabPages.Add(Page("ATG", atgGrid));

            // Switching channel tabs shows that channel's kept row count. A channel with no kept
            // table, or an empty one, leaves the control at its current value.
            dispenserTabs.SelectedIndexChanged += (s, e) => ShowCount(dispenserTabs, DispenserPrefix, dispenserPositions, dispenserCount);
            readerTabs.SelectedIndexChanged += (s, e) => ShowCount(readerTabs, ReaderPrefix, readerPositions, readerCount);

            var menu = new MenuStrip { Name = "menu" };
            var file = new ToolStripMenuItem("&File");
            file.DropDownItems.Add(new ToolStripMenuItem("&Open", null, (s, e) => OpenConfig()) { Name = "openMenuItem" });
            file.DropDownItems.Add(new ToolStripMenuItem("&Save", null, (s, e) => SaveConfig()) { Name = "saveMenuItem" });
            file.DropDownItems.Add(new ToolStripMenuItem("E&xit", null, (s, e) => Close()));
            var help = new ToolStripMenuItem("&Help");
            help.DropDownItems.Add(new ToolStripMenuItem("&Help", null, (s, e) => HelpLauncher.Open()) { Name = "helpMenuItem" });
            menu.Items.Add(file);
            menu.Items.Add(help);

            var statusStrip = new StatusStrip();
            statusStrip.Items.Add(status);

            // The filling page control is added first and the menu last. This lets the menu and
            // status strip take their edges and the pages take the remaining space.
            Controls.Add(pages);
            Controls.Add(statusStrip);
            Controls.Add(menu);
            MainMenuStrip = menu;

            // An existing file is loaded as is. Otherwise one POS row and one channel of each kind
            // (id 1) are created in memory, and nothing is written until Save.
            if (File.Exists(configPath))
            {
                OpenConfig();
            }
            else
            {
                AddPos();
                AddChannel(dispenserTabs, DispenserPrefix, "Channel ", GridFactory.KeepValueInComboEditor(dispenserManager.CreateChannelGrid()));
                AddChannel(readerTabs, ReaderPrefix, "Reader Channel ", GridFactory.KeepValueInComboEditor(readerManager.CreateChannelGrid()));
                status.Text = "New configuration: " + configPath;
            }
        }

        private static TabPage Page(string text, Control content, params Control[] tools)
        {
            var page = new TabPage(text) { Name = "Page_" + text };
            page.Controls.Add(content);
            if (tools.Length > 0)
            {
                // The bar is added after the content, so it docks to the top and the content fills
                // the space below it.
                var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 34 };
                bar.Controls.AddRange(tools);
                page.Controls.Add(bar);
            }

            return page;
        }

        private static Button Button(string name, string text, EventHandler click)
        {
            var button = new Button { Name = name, Text = text, AutoSize = true };
            button.Click += click;
            return button;
        }

        private void AddPos()
        {
            // Rows.Add returns the new row's index, which the next line uses. The grid must
            // already have a Protocol column.
            var index = posGrid.Rows.Add();
            posGrid.Rows[index].Cells["Protocol"].Value = Defaults.PosProtocol;
        }

        private void RemovePos()
        {
            if (posGrid.CurrentRow != null)
            {
                posGrid.Rows.Remove(posGrid.CurrentRow);
            }
        }

        private static void AddChannel(TabControl tabs, string prefix, string text, DataGridView grid)
        {
            // The new id is the highest existing id plus one, so gaps are not filled. Tabs 1 and 3
            // give 4, and no tabs gives DefaultIfEmpty's 0, so 1. Removing the highest tab lets
            // its id be used again.
            var id = tabs.TabPages.Cast<TabPage>().Select(t => ChannelId(t, prefix)).DefaultIfEmpty(0).Max() + 1;
            var tab = new TabPage(text + id) { Name = prefix + id };
            tab.Controls.Add(grid);
            tabs.TabPages.Add(tab);
            tabs.SelectedTab = tab;
        }

        private static void RemoveChannel(TabControl tabs, string prefix, Dictionary<int, DataTable> positions)
        {
            if (tabs.SelectedTab == null)
            {
                return;
            }

            // The kept table is dropped along with the tab. A later channel that reuses this id
            // then starts with no positions instead of inheriting them.
            positions.Remove(ChannelId(tabs.SelectedTab, prefix));
            tabs.TabPages.Remove(tabs.SelectedTab);
        }

        private static int ChannelId(TabPage tab, string prefix) => int.Parse(tab.Name.Substring(prefix.Length));

        /// <summary>
        /// Assumes the tab holds a grid and that its first row is the channel's settings. First
        /// throws on a tab with no grid.
        /// </summary>
        private static DataGridViewRow ChannelRow(TabPage tab) => tab.Controls.OfType<DataGridView>().First().Rows[0];

        private static void ShowCount(TabControl tabs, string prefix, Dictionary<int, DataTable> positions, NumericUpDown count)
        {
            if (tabs.SelectedTab != null && positions.TryGetValue(ChannelId(tabs.SelectedTab, prefix), out var table) && table.Rows.Count > 0)
            {
                // A kept table of 40 rows shows 32, the Maximum.
                count.Value = Math.Min(table.Rows.Count, count.Maximum);
            }
        }

        /// <summary>
        /// Edits the selected channel's fueling positions. The kept table is reused while the
        /// channel's protocol is unchanged; otherwise a new one is built for the protocol. Rows are
        /// added (with defaults) or dropped to match the Dispensers count. The dialog edits a copy,
        /// which is kept only on OK.
        /// </summary>
        private void EditPositions()
        {
            var tab = dispenserTabs.SelectedTab;
            if (tab == null)
            {
                return;
            }

            var id = ChannelId(tab, DispenserPrefix);
            var channel = ChannelRow(tab);
            // A blank protocol cell falls back to the default protocol name. A name the registry
            // does not know makes the button do nothing.
            var protocol = channel.Cells["Protocol"].Value?.ToString() ?? Defaults.DispenserProtocol;
            if (!ProtocolRegistry.TryGetDispenser(protocol, out var proto))
            {
                return;
            }

            // A kept table is copied so that cancelling the dialog leaves it untouched. A missing
            // table, or one for another protocol, is replaced by a new one for the current
            // protocol.
            var table = SameProtocol(dispenserPositions, id, protocol) ? dispenserPositions[id].Copy() : dispenserManager.CreatePositionsTable(protocol);
            FitRows(table, "DispNo", (int)dispenserCount.Value, () =>
            {
                // FitRows calls this once per added row. Keys ignore case, so the assignments
                // below overwrite a field of the same name in any case.
                var values = proto.PositionFields().ToDictionary(f => f.Name, DispenserGridManager.DefaultFor, StringComparer.OrdinalIgnoreCase);
                values["ChannelID"] = id.ToString();
                values["Protocol"] = protocol;
                foreach (var dp in new[] { "VolumeDP", "DollarDP", "PPUDP" })
                {
                    // Each new position takes the channel row's decimal places, and a null cell
                    // becomes an empty string.
                    values[dp] = channel.Cells[dp].Value?.ToString() ?? "";
                }

                dispenserManager.ApplyPositionDefaults(values, protocol);
                return values;
            });

            using (var dialog = new FuelingPositions(table, proto.PositionFields()))
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    dispenserPositions[id] = dialog.ModifiedData;
                }
            }
        }

        /// <summary>
        /// Edits the selected reader channel's readers the same way, with a table of ReaderNo,
        /// Protocol and the protocol's reader fields (the layout Load builds).
        /// </summary>
        private void EditReaders()
        {
            var tab = readerTabs.SelectedTab;
            if (tab == null)
            {
                return;
            }

            var id = ChannelId(tab, ReaderPrefix);
            var protocol = ChannelRow(tab).Cells["Protocol"].Value?.ToString() ?? Defaults.ReaderProtocol;
            if (!ProtocolRegistry.TryGetReader(protocol, out var proto))
            {
                return;
            }

            DataTable table;
            if (SameProtocol(readerPositions, id, protocol))
            {
                table = readerPositions[id].Copy();
            }
            else
            {
                // A new reader table starts with ReaderNo and Protocol. Reader fields whose names
                // are already columns are skipped so no column is added twice.
                table = new DataTable();
                table.Columns.Add("ReaderNo", typeof(string));
                table.Columns.Add("Protocol", typeof(string));
                foreach (var field in proto.ReaderFields().Where(f => !table.Columns.Contains(f.Name)))
                {
                    table.Columns.Add(field.Name, typeof(string));
                }
            }

            FitRows(table, "ReaderNo", (int)readerCount.Value, () =>
            {
                // Reader rows have no ChannelID value. Their defaults come from the same
                // DefaultFor used for dispenser fields.
                var values = proto.ReaderFields().ToDictionary(f => f.Name, DispenserGridManager.DefaultFor, StringComparer.OrdinalIgnoreCase);
                values["Protocol"] = protocol;
                proto.ApplyDefaults(values);
                return values;
            });

            using (var dialog = new FuelingPositions(table, proto.ReaderFields()) { Text = "Readers" })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    readerPositions[id] = dialog.ModifiedData;
                }
            }
        }

        /// <summary>
        /// Only the first row's Protocol is compared, ignoring case, so a kept "gilbarco" table is
        /// reused for "Gilbarco". An empty kept table always counts as a match.
        /// </summary>
        private static bool SameProtocol(Dictionary<int, DataTable> positions, int id, string protocol) =>
            positions.TryGetValue(id, out var table)
            && (table.Rows.Count == 0 || string.Equals(table.Rows[0]["Protocol"]?.ToString(), protocol, StringComparison.OrdinalIgnoreCase));

        /// <summary>Drops rows past the count, or numbers and fills new ones up to it.</summary>
        private static void FitRows(DataTable table, string keyColumn, int count, Func<IDictionary<string, string>> defaults)
        {
            while (table.Rows.Count > count)
            {
                // Rows are removed from the end, so the lowest-numbered positions survive a lower
                // count.
                table.Rows.RemoveAt(table.Rows.Count - 1);
            }

            while (table.Rows.Count < count)
            {
                var row = table.NewRow();
                // Default keys without a matching column are skipped.
                foreach (var kv in defaults().Where(kv => table.Columns.Contains(kv.Key)))
                {
                    row[kv.Key] = kv.Value;
                }

                // The key is set after the defaults, so it wins over any default for that column.
                // It is the row's position plus one, so a table with 2 rows gets "3". Existing
                // keys are not renumbered.
                row[keyColumn] = (table.Rows.Count + 1).ToString();
                table.Rows.Add(row);
            }
        }

        private void OpenConfig()
        {
            // Load rebuilds the grids, tabs and both dictionaries, asking each factory for a grid
            // for the channel's protocol. Only after that can ShowCount read the loaded tables.
            store.Load(configPath, posGrid, dispenserTabs, readerTabs,
                protocol => GridFactory.KeepValueInComboEditor(dispenserManager.CreateChannelGrid(protocol)),
                protocol => GridFactory.KeepValueInComboEditor(readerManager.CreateChannelGrid(protocol)),
                dispenserPositions, readerPositions, atgGrid);
            ShowCount(dispenserTabs, DispenserPrefix, dispenserPositions, dispenserCount);
            ShowCount(readerTabs, ReaderPrefix, readerPositions, readerCount);
            status.Text = "Opened " + configPath;
        }

        private void SaveConfig()
        {
            // EndEdit commits any cell still in edit on every grid, so a value being typed is
            // included in the save.
            var channelGrids = dispenserTabs.TabPages.Cast<TabPage>().Concat(readerTabs.TabPages.Cast<TabPage>()).Select(t => t.Controls.OfType<DataGridView>().First());
            foreach (var grid in channelGrids.Concat(new[] { posGrid, atgGrid }))
            {
                grid.EndEdit();
            }

            store.Save(configPath, posGrid, dispenserTabs, readerTabs, dispenserPositions, readerPositions, atgGrid);
            status.Text = "Saved " + configPath;
        }
    }
}
