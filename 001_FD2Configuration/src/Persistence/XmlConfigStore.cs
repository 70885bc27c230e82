/*
 * Saves and loads the whole configuration as one XML document under a Config root, mapping it to
 * and from Windows Forms grids, tab pages and per-channel DataTables. Save reads the POS grid, row
 * 0 of each dispenser and reader tab, the position tables and an optional ATG grid. For each
 * protocol it asks ProtocolRegistry for the extra fields and writes those that have a value. Load
 * rebuilds the POS rows, the tabs (through the caller's grid factories) and both position
 * dictionaries, reading protocol fields back by name. Tab names carry the channel id between the
 * two, position tables are keyed by that id, and booleans are written as 1 or 0.
 */
using System.Data;
using System.Xml.Linq;
using FD2Configuration.Core;
using FD2Configuration.UI;

namespace FD2Configuration.Persistence;

public sealed class XmlConfigStore
{
    /// <summary>
    /// Builds a new document on every call, so the file ends up holding only what the controls and
    /// tables hold now. The final document.Save overwrites filePath. The ATG section is skipped
    /// when atgGrid is null or has no rows.
    /// </summary>
    public void Save(
        string filePath,
        DataGridView posGrid,
        TabControl dispenserTabs,
        TabControl readerTabs,
        Dictionary<int, DataTable> dispenserPositions,
        Dictionary<int, DataTable> readerPositions,
        DataGridView atgGrid = null)
    {
        var document = new XDocument(new XDeclaration("1.0", "utf-8", null));
        var config = new XElement("Config");
        document.Add(config);

        // The GUI port is written as a fixed value and is not read from any control.
        config.Add(new XElement("GUI", new XElement("Port", "9100")));

        foreach (DataGridViewRow row in posGrid.Rows)
        {
            // Skips the grid's blank entry row so it is not saved as an empty POS element.
            if (row.IsNewRow)
            {
                continue;
            }

            // Each value falls back when its column is missing or the cell is blank; for example,
            // an empty VolumeDP cell is written as 3.
            var pos = new XElement(
                "POS",
                new XElement("CommType", Cell(row, "CommType", "Ethernet")),
                new XElement("Port", Cell(row, "Port", Defaults.PosPort)),
                new XElement("Protocol", Cell(row, "Protocol", "PCC")),
                new XElement("VolumeDP", Cell(row, "VolumeDP", "3")),
                new XElement("DollarDP", Cell(row, "DollarDP", "2")),
                new XElement("PPUDP", Cell(row, "PPUDP", "3")));
            config.Add(pos);
        }

        foreach (TabPage tab in dispenserTabs.TabPages)
        {
            // Only the first grid on the tab is used, and only its row 0, which holds the channel
            // settings; other rows are ignored.
            var grid = tab.Controls.OfType<DataGridView>().FirstOrDefault();
            if (grid == null || grid.Rows.Count == 0)
            {
                continue;
            }

            var row = grid.Rows[0];
            var protocol = Cell(row, "Protocol", "Generic");
            var commType = Cell(row, "CommType", "Ethernet");

            // Port is added only when CommType is exactly Serial. For any other type the content
            // item is null, and XElement adds nothing for null, so no Port element appears.
            var channel = new XElement(
                "DISPENSERCHANNEL",
                new XElement("ChannelID", ExtractChannelId(tab)),
                new XElement("CommType", commType),
                new XElement("Protocol", protocol),
                new XElement("IPAddress", Cell(row, "IPAddress", "192.168.0.250")),
                commType == "Serial" ? new XElement("Port", Cell(row, "Port", "COM1")) : null,
                new XElement("VolumeDP", Cell(row, "VolumeDP", "3")),
                new XElement("DollarDP", Cell(row, "DollarDP", "2")),
                new XElement("PPUDP", Cell(row, "PPUDP", "3")));

            // Protocol-specific channel fields are appended in Order, and only when they have a
            // value or a non-blank default. An unregistered protocol writes only the common
            // fields.
            if (ProtocolRegistry.TryGetDispenser(protocol, out var channelDispenser))
            {
                foreach (var field in channelDispenser.ChannelFields().OrderBy(f => f.Order))
                {
                    AddIfPresent(channel, row, field);
                }
            }

            var settings = new XElement("PumpSettings", new XAttribute("Brand", protocol));
            // For this one protocol, matched ignoring case, a non-blank SPEED cell becomes the
            // Type attribute on PumpSettings.
            if (string.Equals(protocol, "Gilbarco", StringComparison.OrdinalIgnoreCase))
            {
                var type = row.Cells["SPEED"]?.Value?.ToString();
                if (!string.IsNullOrWhiteSpace(type))
                {
                    settings.SetAttributeValue("Type", type);
                }
            }

            // Positions are kept under the channel id, as Load stores them.
            var channelId = int.Parse(ExtractChannelId(tab));
            // A channel with no stored position table still gets an empty PumpSettings element.
            if (dispenserPositions.TryGetValue(channelId, out var table))
            {
                foreach (DataRow posRow in table.Rows)
                {
                    // Decimal places fall back to 3, 2 and 3 when the column is missing or the
                    // value is blank, as for the channel row.
                    var dispenser = new XElement(
                        "Dispenser",
                        new XAttribute("No", posRow["DispNo"]?.ToString() ?? "1"),
                        new XElement("VolumeDP", Row(posRow, "VolumeDP", "3")),
                        new XElement("DollarDP", Row(posRow, "DollarDP", "2")),
                        new XElement("PPUDP", Row(posRow, "PPUDP", "3")));

                    if (ProtocolRegistry.TryGetDispenser(protocol, out var dispenserImpl))
                    {
                        // Position-level protocol fields come from the DataTable row, where a bool
                        // value is written as 1 or 0.
                        foreach (var field in dispenserImpl.PositionFields().OrderBy(f => f.Order))
                        {
                            AddIfPresent(dispenser, posRow, field);
                        }
                    }

                    settings.Add(dispenser);
                }
            }

            // PumpSettings is added after the common and protocol fields, so it is the channel's
            // last child.
            channel.Add(settings);
            config.Add(channel);
        }

        foreach (TabPage tab in readerTabs.TabPages)
        {
            var grid = tab.Controls.OfType<DataGridView>().FirstOrDefault();
            if (grid == null || grid.Rows.Count == 0)
            {
                continue;
            }

            var row = grid.Rows[0];
            // Reader channels fall back to the default reader protocol and Ethernet. Unlike
            // dispenser channels, Port is always written.
            var protocol = Cell(row, "Protocol", "CONEXXUS");
            var commType = Cell(row, "CommType", "Ethernet");

            var channel = new XElement(
                "READERCHANNEL",
                new XElement("ChannelID", ExtractChannelId(tab)),
                new XElement("Protocol", protocol),
                new XElement("CommType", commType),
                new XElement("Port", Cell(row, "Port", Defaults.ReaderPort)));

            // Each Reader element carries only its No attribute plus whichever registered reader
            // fields have a value or default.
            var settings = new XElement("ReaderSettings", new XAttribute("Brand", protocol));
            // Positions are kept under the channel id, as Load stores them.
            var channelId = int.Parse(ExtractChannelId(tab));
            if (readerPositions.TryGetValue(channelId, out var table))
            {
                foreach (DataRow posRow in table.Rows)
                {
                    var reader = new XElement("Reader", new XAttribute("No", posRow["ReaderNo"]?.ToString() ?? "1"));
                    if (ProtocolRegistry.TryGetReader(protocol, out var readerImpl))
                    {
                        foreach (var field in readerImpl.ReaderFields().OrderBy(f => f.Order))
                        {
                            AddIfPresent(reader, posRow, field);
                        }
                    }

                    settings.Add(reader);
                }
            }

            channel.Add(settings);
            config.Add(channel);
        }

        // Only row 0 of the ATG grid is saved.
        if (atgGrid != null && atgGrid.Rows.Count > 0)
        {
            var row = atgGrid.Rows[0];
            // The protocol falls back to empty, the IP address to empty, and the port to 10001.
            var protocol = Cell(row, "Protocol", "");
            var atg = new XElement(
                "ATG",
                new XElement("Protocol", protocol),
                new XElement("CommType", Cell(row, "CommType", "Ethernet")),
                new XElement("IPAddress", Cell(row, "IPAddress", "")),
                new XElement("Port", Cell(row, "Port", "10001")));
            if (ProtocolRegistry.TryGetAtg(protocol, out var atgImpl))
            {
                foreach (var field in atgImpl.Fields().OrderBy(f => f.Order))
                {
                    AddIfPresent(atg, row, field);
                }
            }

            config.Add(atg);
        }

        document.Save(filePath);
    }

    /// <summary>
    /// Reads filePath and replaces the POS rows, the dispenser and reader tabs, and both position
    /// dictionaries with its contents. The ATG grid's row 0 is only overwritten, and only when an
    /// ATG element exists. Missing elements take the same fallbacks Save uses. XDocument.Load
    /// throws for a missing file or malformed XML before any control changes.
    /// </summary>
    public void Load(
        string filePath,
        DataGridView posGrid,
        TabControl dispenserTabs,
        TabControl readerTabs,
        Func<string, DataGridView> createDispenserGrid,
        Func<string, DataGridView> createReaderGrid,
        Dictionary<int, DataTable> dispenserPositions,
        Dictionary<int, DataTable> readerPositions,
        DataGridView atgGrid = null)
    {
        var document = XDocument.Load(filePath);
        // A null Root stops the load before any control or dictionary is cleared.
        var root = document.Root ?? throw new InvalidOperationException("Invalid configuration file.");

        posGrid.Rows.Clear();
        foreach (var posNode in root.Elements("POS"))
        {
            // Rows.Add returns the new row's index, which is used to reach the row and again for
            // the dictionary round trip below.
            var idx = posGrid.Rows.Add();
            var row = posGrid.Rows[idx];
            var commType = posNode.Element("CommType")?.Value ?? "Ethernet";
            var portValue = posNode.Element("Port")?.Value ?? Defaults.PosPort;

            // CommType is set first because it decides which kind of Port cell is installed.
            row.Cells["CommType"].Value = commType;
            if (string.Equals(commType, "Serial", StringComparison.OrdinalIgnoreCase))
            {
                // Serial ports get a dropdown listing COM1 to COM25. A stored value that does not
                // start with COM is replaced by COM1; for example, 9200 becomes COM1.
                var cell = new DataGridViewComboBoxCell();
                for (var i = 1; i <= 25; i++)
                {
                    cell.Items.Add("COM" + i);
                }

                cell.Value = portValue.StartsWith("COM", StringComparison.OrdinalIgnoreCase) ? portValue : "COM1";
                GridFactory.ReplaceCell(row, "Port", cell);
            }
            else
            {
                // Non-serial ports get a text cell, and a blank stored port falls back to the
                // default POS port.
                GridFactory.ReplaceCell(row, "Port", new DataGridViewTextBoxCell { Value = string.IsNullOrWhiteSpace(portValue) ? Defaults.PosPort : portValue });
            }

            row.Cells["Protocol"].Value = posNode.Element("Protocol")?.Value ?? "PCC";
            row.Cells["VolumeDP"].Value = posNode.Element("VolumeDP")?.Value ?? "3";
            row.Cells["DollarDP"].Value = posNode.Element("DollarDP")?.Value ?? "2";
            row.Cells["PPUDP"].Value = posNode.Element("PPUDP")?.Value ?? "3";

            // The row is copied into a case-insensitive dictionary, the POS protocol fills in its
            // defaults, and the values are written back. Check boxes make the round trip as 1 or
            // 0.
            var map = RowToDictionary(posGrid, idx);
            if (ProtocolRegistry.TryGetPos(map["Protocol"], out var pos))
            {
                pos.ApplyDefaults(map);
                DictionaryToRow(posGrid, idx, map);
            }
        }

        dispenserTabs.TabPages.Clear();
        // Tabs and position tables are both cleared so that channels from an earlier load do not
        // remain.
        dispenserPositions.Clear();

        foreach (var channel in root.Elements("DISPENSERCHANNEL"))
        {
            var protocol = channel.Element("Protocol")?.Value ?? Defaults.DispenserProtocol;
            // A missing or non-numeric ChannelID falls back to 1.
            var channelId = int.TryParse(channel.Element("ChannelID")?.Value, out var parsedChannel) ? parsedChannel : 1;

            // The factory builds a grid for the protocol, and it must already contain row 0, since
            // the channel values are written into that row.
            var grid = createDispenserGrid(protocol);
            var row = grid.Rows[0];

            row.Cells["CommType"].Value = channel.Element("CommType")?.Value ?? Defaults.CommType;
            // Port is set only when the element exists, which matches Save writing it only for
            // Serial channels.
            if (channel.Element("Port") is { } port)
            {
                row.Cells["Port"].Value = port.Value;
            }

            var ipValue = channel.Element("IPAddress")?.Value;
            // A blank or missing IP follows the same rule as Defaults.IpForDispenserProtocol:
            // Generic gets the local address and every other protocol gets the other address.
            var ipDefault = string.Equals(protocol, Defaults.DispenserProtocol, StringComparison.OrdinalIgnoreCase)
                ? Defaults.IpGeneric
                : Defaults.IpOther;
            row.Cells["IPAddress"].Value = string.IsNullOrWhiteSpace(ipValue) ? ipDefault : ipValue;
            row.Cells["Protocol"].Value = protocol;
            row.Cells["VolumeDP"].Value = channel.Element("VolumeDP")?.Value ?? "3";
            row.Cells["DollarDP"].Value = channel.Element("DollarDP")?.Value ?? "2";
            row.Cells["PPUDP"].Value = channel.Element("PPUDP")?.Value ?? "3";

            // Protocol fields are read by name. An absent element leaves whatever value the new
            // grid holds, and SetCell skips any field without a grid column.
            if (ProtocolRegistry.TryGetDispenser(protocol, out var channelImpl))
            {
                foreach (var field in channelImpl.ChannelFields())
                {
                    var xml = channel.Element(field.Name);
                    if (xml == null)
                    {
                        continue;
                    }

                    SetCell(row, field.Name, xml.Value);
                }
            }

            // The tab name encodes the channel id, and ExtractChannelId reads it back on save.
            var tab = new TabPage("Channel " + channelId) { Name = "Tab_Channel_" + channelId };
            tab.Controls.Add(grid);
            dispenserTabs.TabPages.Add(tab);

            var pumpSettings = channel.Element("PumpSettings");
            if (pumpSettings != null)
            {
                // Every column is a string column: the five base columns first, then protocol
                // position fields.
                var positionTable = new DataTable();
                positionTable.Columns.Add("DispNo", typeof(string));
                positionTable.Columns.Add("Protocol", typeof(string));
                positionTable.Columns.Add("VolumeDP", typeof(string));
                positionTable.Columns.Add("DollarDP", typeof(string));
                positionTable.Columns.Add("PPUDP", typeof(string));

                if (ProtocolRegistry.TryGetDispenser(protocol, out var columnImpl))
                {
                    foreach (var field in columnImpl.PositionFields())
                    {
                        // The Contains check avoids a DuplicateNameException when a protocol field
                        // has the same name as a base column.
                        if (!positionTable.Columns.Contains(field.Name))
                        {
                            positionTable.Columns.Add(field.Name, typeof(string));
                        }
                    }
                }

                // Each Dispenser element becomes one row. Protocol is taken from the channel,
                // since Save does not write it per dispenser.
                foreach (var dispenser in pumpSettings.Elements("Dispenser"))
                {
                    var positionRow = positionTable.NewRow();
                    positionRow["DispNo"] = dispenser.Attribute("No")?.Value ?? "1";
                    positionRow["Protocol"] = protocol;
                    positionRow["VolumeDP"] = dispenser.Element("VolumeDP")?.Value ?? "3";
                    positionRow["DollarDP"] = dispenser.Element("DollarDP")?.Value ?? "2";
                    positionRow["PPUDP"] = dispenser.Element("PPUDP")?.Value ?? "3";

                    if (ProtocolRegistry.TryGetDispenser(protocol, out var dispenserImpl))
                    {
                        foreach (var field in dispenserImpl.PositionFields())
                        {
                            var xml = dispenser.Element(field.Name);
                            if (xml != null)
                            {
                                // An absent element leaves the cell as DBNull. Its ToString is
                                // empty, so Save treats it as blank and uses the fallback or
                                // default.
                                positionRow[field.Name] = xml.Value;
                            }
                        }
                    }

                    positionTable.Rows.Add(positionRow);
                }

                // A channel without PumpSettings stores no table, so Save writes an empty
                // PumpSettings for it.
                dispenserPositions[channelId] = positionTable;
            }
        }

        readerTabs.TabPages.Clear();
        readerPositions.Clear();

        foreach (var channel in root.Elements("READERCHANNEL"))
        {
            var protocol = channel.Element("Protocol")?.Value ?? Defaults.ReaderProtocol;
            var channelId = int.TryParse(channel.Element("ChannelID")?.Value, out var parsedChannel) ? parsedChannel : 1;

            var grid = createReaderGrid(protocol);
            var row = grid.Rows[0];
            // The channel grid gets only CommType, Port and Protocol; reader-level fields go into
            // the position table below.
            row.Cells["CommType"].Value = channel.Element("CommType")?.Value ?? "Ethernet";
            row.Cells["Port"].Value = channel.Element("Port")?.Value ?? Defaults.ReaderPort;
            row.Cells["Protocol"].Value = protocol;

            // Reader tabs use their own name prefix, so ExtractChannelId can tell them apart from
            // dispenser tabs.
            var tab = new TabPage("Reader Channel " + channelId) { Name = "Tab_ReaderChannel_" + channelId };
            tab.Controls.Add(grid);
            readerTabs.TabPages.Add(tab);

            var settings = channel.Element("ReaderSettings");
            if (settings != null)
            {
                var positionTable = new DataTable();
                positionTable.Columns.Add("ReaderNo", typeof(string));
                positionTable.Columns.Add("Protocol", typeof(string));

                if (ProtocolRegistry.TryGetReader(protocol, out var columnReader))
                {
                    foreach (var field in columnReader.ReaderFields())
                    {
                        if (!positionTable.Columns.Contains(field.Name))
                        {
                            positionTable.Columns.Add(field.Name, typeof(string));
                        }
                    }
                }

                // One row per Reader element, holding its No attribute, the channel protocol and
                // any registered reader fields found by name.
                foreach (var readerNode in settings.Elements("Reader"))
                {
                    var readerRow = positionTable.NewRow();
                    readerRow["ReaderNo"] = readerNode.Attribute("No")?.Value ?? "1";
                    readerRow["Protocol"] = protocol;

                    if (ProtocolRegistry.TryGetReader(protocol, out var reader))
                    {
                        foreach (var field in reader.ReaderFields())
                        {
                            var xml = readerNode.Element(field.Name);
                            if (xml != null)
                            {
                                readerRow[field.Name] = xml.Value;
                            }
                        }
                    }

                    positionTable.Rows.Add(readerRow);
                }

                // Keyed by channel id, like the dispenser positions, so Save can find the table
                // through the tab name.
                readerPositions[channelId] = positionTable;
            }
        }

        var atgNode = root.Element("ATG");
        // ATG values go only into an existing row 0; no row is added to an empty grid.
        if (atgGrid != null && atgNode != null && atgGrid.Rows.Count > 0)
        {
            // CommType first: its change handler swaps the Port cell before the port is set.
            var row = atgGrid.Rows[0];
            SetCell(row, "CommType", atgNode.Element("CommType")?.Value ?? "Ethernet");
            // Every child element is applied by its local name, CommType included again. Names
            // with no matching column are skipped by SetCell.
            foreach (var element in atgNode.Elements())
            {
                SetCell(row, element.Name.LocalName, element.Value);
            }
        }
    }

    /// <summary>
    /// Writes XML text into a named cell and does nothing when the grid lacks that column. A
    /// check-box column gets true only for 1, true or yes (ignoring case), so 0 or no give false.
    /// </summary>
    private static void SetCell(DataGridViewRow row, string columnName, string xmlValue)
    {
        if (!row.DataGridView.Columns.Contains(columnName))
        {
            return;
        }

        var column = row.DataGridView.Columns[columnName];
        if (column is DataGridViewCheckBoxColumn)
        {
            var boolValue = xmlValue == "1" || xmlValue.Equals("true", StringComparison.OrdinalIgnoreCase) ||
                            xmlValue.Equals("yes", StringComparison.OrdinalIgnoreCase);
            row.Cells[columnName].Value = boolValue;
        }
        else
        {
            row.Cells[columnName].Value = xmlValue;
        }
    }

    /// <summary>
    /// Takes a snapshot of one row keyed by column name, ignoring case. Check boxes become 1 or 0
    /// and null cells become empty strings, the form DictionaryToRow reads back.
    /// </summary>
    private static Dictionary<string, string> RowToDictionary(DataGridView grid, int rowIndex)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (DataGridViewCell cell in grid.Rows[rowIndex].Cells)
        {
            var key = grid.Columns[cell.ColumnIndex].Name;
            if (grid.Columns[cell.ColumnIndex] is DataGridViewCheckBoxColumn)
            {
                values[key] = (cell.Value is bool v && v) ? "1" : "0";
            }
            else
            {
                values[key] = cell.Value?.ToString() ?? "";
            }
        }

        return values;
    }

    /// <summary>
    /// Writes the dictionary back into the row and skips keys that have no column. A check-box
    /// column becomes true only for exactly 1.
    /// </summary>
    private static void DictionaryToRow(DataGridView grid, int rowIndex, Dictionary<string, string> map)
    {
        foreach (var kv in map)
        {
            if (!grid.Columns.Contains(kv.Key))
            {
                continue;
            }

            if (grid.Columns[kv.Key] is DataGridViewCheckBoxColumn)
            {
                grid.Rows[rowIndex].Cells[kv.Key].Value = kv.Value == "1";
            }
            else
            {
                grid.Rows[rowIndex].Cells[kv.Key].Value = kv.Value;
            }
        }
    }

    /// <summary>
    /// Reads a cell as text for saving. A missing column or blank value gives the fallback;
    /// otherwise the value is trimmed and true/yes or false/no become 1 or 0. A checked check box
    /// has the text True and is therefore written as 1.
    /// </summary>
    private static string Cell(DataGridViewRow row, string name, string fallback)
    {
        if (!row.DataGridView.Columns.Contains(name))
        {
            return fallback;
        }

        var value = row.Cells[name]?.Value?.ToString();
        return string.IsNullOrWhiteSpace(value) ? fallback : NormalizeBool(value);
    }

    /// <summary>
    /// The same rule as Cell, applied to a DataRow. DBNull reads as empty text and so takes the
    /// fallback.
    /// </summary>
    private static string Row(DataRow row, string name, string fallback)
    {
        if (!row.Table.Columns.Contains(name))
        {
            return fallback;
        }

        var value = row[name]?.ToString();
        return string.IsNullOrWhiteSpace(value) ? fallback : NormalizeBool(value);
    }

    /// <summary>
    /// Appends one protocol field from a grid row. A check box gives 1 or 0, and any other cell
    /// gives its text. A blank value falls back to the field default, and if that is also blank no
    /// element is written. An unchecked box gives 0, which is not blank, so a check-box field is
    /// always written when its column exists.
    /// </summary>
    private static void AddIfPresent(XElement parent, DataGridViewRow row, FieldDefinition field)
    {
        if (!row.DataGridView.Columns.Contains(field.Name))
        {
            return;
        }

        var column = row.DataGridView.Columns[field.Name];
        var cell = row.Cells[field.Name];
        string value;

        if (column is DataGridViewCheckBoxColumn)
        {
            value = (cell.Value is bool b && b) ? "1" : "0";
        }
        else
        {
            value = cell.Value?.ToString();
        }

        if (string.IsNullOrWhiteSpace(value))
        {
            value = field.DefaultValue;
        }

        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        parent.Add(new XElement(field.Name, NormalizeBool(value)));
    }

    /// <summary>
    /// The DataRow form of the same rule: a bool value gives 1 or 0, while DBNull gives empty text
    /// and so falls back to the default.
    /// </summary>
    private static void AddIfPresent(XElement parent, DataRow row, FieldDefinition field)
    {
        if (!row.Table.Columns.Contains(field.Name))
        {
            return;
        }

        string value;
        if (row[field.Name] is bool)
        {
            value = (bool)row[field.Name] ? "1" : "0";
        }
        else
        {
            value = row[field.Name]?.ToString();
        }

        if (string.IsNullOrWhiteSpace(value))
        {
            value = field.DefaultValue;
        }

        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        parent.Add(new XElement(field.Name, NormalizeBool(value)));
    }

    /// <summary>
    /// Trims the text and maps true/yes to 1 and false/no to 0, ignoring case. Other text is
    /// returned trimmed; for example, " COM3 " becomes COM3.
    /// </summary>
    private static string NormalizeBool(string value)
    {
        var trimmed = value.Trim();
        if (string.Equals(trimmed, "true", StringComparison.OrdinalIgnoreCase) || string.Equals(trimmed, "yes", StringComparison.OrdinalIgnoreCase))
        {
            return "1";
        }

        if (string.Equals(trimmed, "false", StringComparison.OrdinalIgnoreCase) || string.Equals(trimmed, "no", StringComparison.OrdinalIgnoreCase))
        {
            return "0";
        }

        return trimmed;
    }

    /// <summary>
    /// Recovers the id from the tab names that Load assigns. Any other name falls back to TabIndex
    /// + 1, so TabIndex 0 gives 1, and a null tab gives 1.
    /// </summary>
    private static string ExtractChannelId(TabPage? tab)
    {
        if (tab == null)
        {
            return "1";
        }

        if (tab.Name.StartsWith("Tab_Channel_"))
        {
            return tab.Name.Replace("Tab_Channel_", "");
        }

        if (tab.Name.StartsWith("Tab_ReaderChannel_"))
        {
            return tab.Name.Replace("Tab_ReaderChannel_", "");
        }

        return (tab.TabIndex + 1).ToString();
    }
}
