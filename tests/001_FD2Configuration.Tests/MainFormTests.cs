// Each test drives one thing the configuration tool does through the main window, as a user would:
// buttons, menu items, cell edits and the positions dialog, then the file the controller reads.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using FD2Configuration;
using FD2Configuration.Core;
using Xunit;
using static FD2Configuration.Tests.Ui;

namespace FD2Configuration.Tests
{
    /// <summary>
    /// Each test builds a MainForm inside Run, edits it through controls it finds by their Name,
    /// and then usually checks the XML that the save menu item writes to the path the form was
    /// opened with.
    /// </summary>
    public class MainFormTests
    {
        /// <summary>
        /// Each call gives a new name under the temp folder, using a GUID in its 32-digit "N" form,
        /// so no two tests share a file. Nothing is created on disk here.
        /// </summary>
        private static string TempFile() => Path.Combine(Path.GetTempPath(), "fd2cfg-" + Guid.NewGuid().ToString("N") + ".xml");

        /// <summary>
        /// Show followed by Application.DoEvents handles the queued window messages. The form is
        /// then on screen and laid out before any test reads or edits a control. The caller owns
        /// the form and disposes it through using.
        /// </summary>
        private static MainForm Open(string path)
        {
            var form = new MainForm(path);
            form.Show();
            Application.DoEvents();
            return form;
        }

        /// <summary>
        /// Searches only the first level of drop-down items under each top-level menu, because
        /// searchAllChildren is false. Single throws if the name matches no item or several items.
        /// Cast throws if a top-level item is not a ToolStripMenuItem. PerformClick raises Click
        /// the way a user's click would.
        /// </summary>
        private static void Menu(MainForm form, string name) =>
            form.MainMenuStrip.Items.Cast<ToolStripMenuItem>().SelectMany(m => m.DropDownItems.Find(name, false)).Single().PerformClick();

        /// <summary>
        /// Setting SelectedTab matters: the remove-channel steps click removeChannelButton right
        /// after choosing a tab, and expect exactly that tab to go. Single throws if no page, or
        /// more than one page, has the name.
        /// </summary>
        private static TabPage Tab(MainForm form, string tabs, string name)
        {
            var control = Bring(Find<TabControl>(form, tabs));
            var tab = control.TabPages.Cast<TabPage>().Single(t => t.Name == name);
            control.SelectedTab = tab;
            return tab;
        }

        /// <summary>
        /// Clicks Save and then reads back the file at path. This only works because every test
        /// passes Saved the same path it gave Open.
        /// </summary>
        private static XElement Saved(MainForm form, string path)
        {
            Menu(form, "saveMenuItem");
            return XDocument.Load(path).Root;
        }

        [Fact]
        public void WindowOpensWithItsGridsAndTabs()
        {
            Run(() =>
            {
                using (var form = Open(TempFile()))
                {
                    // The title must end with the current version string; the rest checks the
                    // defaults in the first row of each grid and the first tab of each tab
                    // control.
                    Assert.EndsWith(AppVersion.Current, form.Text);
                    var pos = Find<DataGridView>(form, "posGrid");
                    Assert.Equal("PCC", pos.Rows[0].Cells["Protocol"].Value);
                    Assert.Equal("9200", pos.Rows[0].Cells["Port"].Value);
                    Assert.Equal("Tab_Channel_1", Find<TabControl>(form, "dispenserTabs").TabPages[0].Name);
                    Assert.Equal("Tab_ReaderChannel_1", Find<TabControl>(form, "readerTabs").TabPages[0].Name);
                    var atg = Find<DataGridView>(form, "atgGrid");
                    Assert.Equal("VR350", atg.Rows[0].Cells["Protocol"].Value);
                    Assert.Equal("9600", atg.Rows[0].Cells["Baud"].Value);
                }
            });
        }

        [Fact]
        public void PosLinkTakesProtocolDefaultsAndSerialPortList()
        {
            Run(() =>
            {
                using (var form = Open(TempFile()))
                {
                    var pos = Find<DataGridView>(form, "posGrid");
                    // After the click, row 0 holds the default link and row 1 is the new one.
                    Click(form, "addPosButton");
                    var row = pos.Rows[1];
                    // VolumeDP and Port are set before Protocol. The asserts can then show that
                    // choosing FuelDirectSocketSerial replaces the decimal places with 3, 2, 3 and
                    // locks VolumeDP, while keeping the port already typed.
                    row.Cells["VolumeDP"].Value = "1";
                    row.Cells["Port"].Value = "9300";
                    row.Cells["Protocol"].Value = "FuelDirectSocketSerial";
                    Assert.Equal("9300", row.Cells["Port"].Value);
                    Assert.Equal(new object[] { "3", "2", "3" }, new[] { "VolumeDP", "DollarDP", "PPUDP" }.Select(c => row.Cells[c].Value));
                    Assert.True(row.Cells["VolumeDP"].ReadOnly);

                    // Switching to PAM1000 and then to Serial replaces the Port cell with a combo
                    // box of 25 entries that starts at COM1. VolumeDP becomes editable again.
                    row.Cells["Protocol"].Value = "PAM1000";
                    row.Cells["CommType"].Value = "Serial";
                    var port = Assert.IsType<DataGridViewComboBoxCell>(row.Cells["Port"]);
                    Assert.Equal(25, port.Items.Count);
                    Assert.Equal("COM1", port.Value);
                    // The swapped Port cell leaves every other value in its own column.
                    Assert.Equal(pos.Columns.Count, row.Cells.Count);
                    Assert.Equal("PAM1000", row.Cells["Protocol"].Value);
                    Assert.False(row.Cells["VolumeDP"].ReadOnly);
                }
            });
        }

        [Fact]
        public void DispenserChannelsAreAddedEditedRemovedAndGetTheirPositions()
        {
            var path = TempFile();
            Run(() =>
            {
                using (var form = Open(path))
                {
                    // Two adds make channels 2 and 3. Removing channel 2 leaves tabs 1 and 3, so
                    // the remaining IDs are not renumbered.
                    Click(form, "addChannelButton");
                    Click(form, "addChannelButton");
                    Tab(form, "dispenserTabs", "Tab_Channel_2");
                    Click(form, "removeChannelButton");
                    Assert.Equal(new[] { "Tab_Channel_1", "Tab_Channel_3" }, Find<TabControl>(form, "dispenserTabs").TabPages.Cast<TabPage>().Select(t => t.Name));

                    var grid = Grid(Tab(form, "dispenserTabs", "Tab_Channel_3"));
                    // CommType and Port are set before Protocol. The asserts then show that
                    // changing to Gilbarco keeps COM3, replaces the IP address with
                    // Defaults.IpOther, and adds a SPEED column set to Modular.
                    grid.Rows[0].Cells["CommType"].Value = "Serial";
                    grid.Rows[0].Cells["Port"].Value = "COM3";
                    grid.Rows[0].Cells["Protocol"].Value = "Gilbarco";
                    Assert.Equal("Modular", grid.Rows[0].Cells["SPEED"].Value);
                    // The chosen COM port stays, and Generic's default IP gives way to Gilbarco's.
                    Assert.Equal("COM3", grid.Rows[0].Cells["Port"].Value);
                    Assert.Equal(Defaults.IpOther, grid.Rows[0].Cells["IPAddress"].Value);

                    // The dispenser count is set first, so the positions dialog opens with two
                    // rows. The handler is registered before the click that opens the dialog.
                    Find<NumericUpDown>(form, "dispenserCount").Value = 2;
                    WhenDialogOpens(dialog =>
                    {
                        var positions = Grid(dialog);
                        Assert.Equal(2, positions.Rows.Count);
                        // SFC starts checked. The test unchecks it only on the second dispenser,
                        // so the save should show SFC as "0" for that dispenser and "1" for the
                        // first.
                        Assert.Equal(true, positions.Rows[1].Cells["SFC"].FormattedValue);
                        positions.Rows[1].Cells["DIGITMODE"].Value = "7";
                        positions.Rows[1].Cells["SFC"].Value = false;
                    });
                    Click(form, "positionsButton");

                    // Protocol and SPEED are written as the Brand and Type attributes of
                    // PumpSettings. Each dispenser is an element with its number in the No
                    // attribute.
                    var channel = Saved(form, path).Elements("DISPENSERCHANNEL").Single(c => (string)c.Element("ChannelID") == "3");
                    var settings = channel.Element("PumpSettings");
                    Assert.Equal("Gilbarco", (string)settings.Attribute("Brand"));
                    Assert.Equal("Modular", (string)settings.Attribute("Type"));
                    var second = settings.Elements("Dispenser").Single(d => (string)d.Attribute("No") == "2");
                    Assert.Equal("7", (string)second.Element("DIGITMODE"));
                    Assert.Equal("0", (string)second.Element("SFC"));
                    Assert.Equal("1", (string)settings.Elements("Dispenser").First().Element("SFC"));
                }
            });
        }

        [Fact]
        public void ComboPickedWithMouseAndKeysKeepsItsValueUnderMono()
        {
            // Sends real X input through xdotool, so it needs an X display and xdotool on PATH;
            // otherwise Process.Start throws.
            Run(() =>
            {
                using (var form = Open(TempFile()))
                {
                    var grid = Grid(Tab(form, "dispenserTabs", "Tab_Channel_1"));
                    // Click the Protocol cell twice (select, then open the editor): the editor
                    // starts at the cell's value, so Down picks the next protocol.
                    Xdotool("sleep 0.3");
                    Mouse(grid, "Protocol");
                    Mouse(grid, "Protocol");
                    // The editor opens on the cell's current value, Generic. One Down key
                    // therefore moves to the next entry.
                    Assert.Equal("Generic", ((ComboBox)grid.EditingControl).SelectedItem);
                    Xdotool("key Down");
                    // EndEdit commits the editor's choice. The change must then have the same
                    // effects as a value set in code, including the SPEED column appearing.
                    grid.EndEdit();
                    Assert.Equal("Gilbarco", grid.Rows[0].Cells["Protocol"].Value);
                    Assert.True(grid.Columns.Contains("SPEED"));
                }
            });
        }

        private static void Mouse(DataGridView grid, string column)
        {
            // Aims 20 px to the right of the left edge of the row-0 cell, halfway down it, and
            // converts that point to screen coordinates for xdotool. If the cell is scrolled out
            // of view, GetCellDisplayRectangle returns an empty rectangle and the click lands near
            // the grid's corner.
            var cell = grid.GetCellDisplayRectangle(grid.Columns[column].Index, 0, false);
            var point = grid.PointToScreen(new System.Drawing.Point(cell.X + 20, cell.Y + cell.Height / 2));
            Xdotool($"mousemove {point.X} {point.Y} click 1");
        }

        /// <summary>
        /// Waits for xdotool to exit, then handles window messages 20 times with 25 ms pauses,
        /// about half a second in all. Without this pause the X events could still be waiting in
        /// the queue when the next step or assert runs.
        /// </summary>
        private static void Xdotool(string arguments)
        {
            Process.Start("xdotool", arguments).WaitForExit();
            for (var i = 0; i < 20; i++)
            {
                Application.DoEvents();
                Thread.Sleep(25);
            }
        }

        [Fact]
        public void ReaderChannelsReadersAndAtgAreEdited()
        {
            var path = TempFile();
            Run(() =>
            {
                using (var form = Open(path))
                {
                    // The new reader channel gets ID 2, which the save is later searched for.
                    Click(form, "addReaderChannelButton");
                    Find<NumericUpDown>(form, "readerCount").Value = 2;
                    WhenDialogOpens(dialog =>
                    {
                        Assert.Equal("Readers", dialog.Text);
                        // Only the model of reader 2 is set by the test. The saved reader must
                        // still hold three child values in this order, so the other two come from
                        // the form itself.
                        Grid(dialog).Rows[1].Cells["MODEL"].Value = "BENNETT";
                    });
                    Click(form, "readersButton");

                    var atg = Find<DataGridView>(form, "atgGrid").Rows[0];
                    // Choosing INCON alone sets StopBits to 1, before any serial setting is made.
                    atg.Cells["Protocol"].Value = "INCON";
                    Assert.Equal("1", atg.Cells["StopBits"].Value);
                    atg.Cells["CommType"].Value = "Serial";
                    atg.Cells["Port"].Value = "COM2";
                    atg.Cells["ID"].Value = "2";

                    var root = Saved(form, path);
                    var readers = root.Elements("READERCHANNEL").Single(c => (string)c.Element("ChannelID") == "2").Element("ReaderSettings");
                    var reader = readers.Elements("Reader").Single(r => (string)r.Attribute("No") == "2");
                    Assert.Equal(new[] { "BENNETT", "9700", "1" }, reader.Elements().Select(e => e.Value));
                    // Element names are upper-cased to build the keys, so the asserts do not
                    // depend on how the ATG element names are capitalised. PARITY is never set by
                    // the test and must be saved as None.
                    var saved = root.Element("ATG").Elements().ToDictionary(e => e.Name.LocalName.ToUpperInvariant(), e => e.Value);
                    Assert.Equal("INCON", saved["PROTOCOL"]);
                    Assert.Equal("Serial", saved["COMMTYPE"]);
                    Assert.Equal("COM2", saved["PORT"]);
                    Assert.Equal("2", saved["ID"]);
                    Assert.Equal("1", saved["STOPBITS"]);
                    Assert.Equal("None", saved["PARITY"]);
                }
            });
        }

        [Fact]
        public void SavedConfigOpensAgainWithTheSameValues()
        {
            var path = TempFile();
            Run(() =>
            {
                string first;
                using (var form = Open(path))
                {
                    var pos = Find<DataGridView>(form, "posGrid").Rows[0];
                    // Unlike the other dispenser test, this one sets Wayne before CommType and
                    // Port.
                    pos.Cells["Protocol"].Value = "FuelDirectSocketSerial";
                    pos.Cells["Port"].Value = "9300";
                    Click(form, "addChannelButton");
                    Click(form, "addChannelButton");
                    Tab(form, "dispenserTabs", "Tab_Channel_2");
                    Click(form, "removeChannelButton");
                    var grid = Grid(Tab(form, "dispenserTabs", "Tab_Channel_3"));
                    grid.Rows[0].Cells["Protocol"].Value = "Wayne";
                    var channel = grid.Rows[0];
                    channel.Cells["CommType"].Value = "Serial";
                    channel.Cells["Port"].Value = "COM4";
                    Find<NumericUpDown>(form, "dispenserCount").Value = 3;
                    // The dialog is told to set NUMOFDISPLAYS to 2 on the third of the three
                    // dispensers.
                    WhenDialogOpens(dialog => Grid(dialog).Rows[2].Cells["NUMOFDISPLAYS"].Value = "2");
                    Click(form, "positionsButton");
                    Find<DataGridView>(form, "atgGrid").Rows[0].Cells["ID"].Value = "3";
                    Saved(form, path);
                    first = File.ReadAllText(path);
                }

                // The second session opens the file the first session saved, checks the edited
                // values and saves again without changes. The final assert needs the two saved
                // texts to be identical.
                using (var form = Open(path))
                {
                    Assert.Equal("9300", Find<DataGridView>(form, "posGrid").Rows[0].Cells["Port"].Value);
                    var channel = Grid(Tab(form, "dispenserTabs", "Tab_Channel_3")).Rows[0];
                    Assert.Equal("COM4", channel.Cells["Port"].Value);
                    Assert.Equal(3m, Find<NumericUpDown>(form, "dispenserCount").Value);
                    Assert.Equal("3", Find<DataGridView>(form, "atgGrid").Rows[0].Cells["ID"].Value);
                    Saved(form, path);
                }

                Assert.Equal(first, File.ReadAllText(path));
                var wayne = XDocument.Parse(first).Root.Elements("DISPENSERCHANNEL").Single(c => (string)c.Element("ChannelID") == "3");
                // The value set on the third dispenser must come out on the last Dispenser element
                // of channel 3.
                Assert.Equal("2", (string)wayne.Element("PumpSettings").Elements("Dispenser").Last().Element("NUMOFDISPLAYS"));
            });
        }

        [Fact]
        public void ChannelsLoadedOutOfIdOrderKeepTheirPositionsOnSave()
        {
            var path = TempFile();
            // Channel 2 is listed before channel 1 in the file, and each channel has a different
            // number of dispensers and readers. A mix-up between the channels would therefore show
            // in the counts.
            File.WriteAllText(path, "<Config>"
                + "<DISPENSERCHANNEL><ChannelID>2</ChannelID><Protocol>Wayne</Protocol><PumpSettings><Dispenser No=\"1\"><NUMOFDISPLAYS>2</NUMOFDISPLAYS></Dispenser></PumpSettings></DISPENSERCHANNEL>"
                + "<DISPENSERCHANNEL><ChannelID>1</ChannelID><Protocol>Generic</Protocol><PumpSettings><Dispenser No=\"1\" /><Dispenser No=\"2\" /></PumpSettings></DISPENSERCHANNEL>"
                + "<READERCHANNEL><ChannelID>2</ChannelID><ReaderSettings><Reader No=\"1\"><MODEL>BENNETT</MODEL></Reader></ReaderSettings></READERCHANNEL>"
                + "<READERCHANNEL><ChannelID>1</ChannelID><ReaderSettings><Reader No=\"1\" /><Reader No=\"2\" /></ReaderSettings></READERCHANNEL>"
                + "</Config>");
            Run(() =>
            {
                using (var form = Open(path))
                {
                    // Nothing is edited here: the file is loaded and saved straight away, and each
                    // channel must keep its own dispensers and readers.
                    var root = Saved(form, path);
                    XElement Channel(string name, string id) => root.Elements(name).Single(c => (string)c.Element("ChannelID") == id);
                    Assert.Equal(new[] { "2" }, Channel("DISPENSERCHANNEL", "2").Element("PumpSettings").Elements("Dispenser").Select(d => (string)d.Element("NUMOFDISPLAYS")));
                    Assert.Equal(2, Channel("DISPENSERCHANNEL", "1").Element("PumpSettings").Elements("Dispenser").Count());
                    Assert.Equal(new[] { "BENNETT" }, Channel("READERCHANNEL", "2").Element("ReaderSettings").Elements("Reader").Select(r => (string)r.Element("MODEL")));
                    Assert.Equal(2, Channel("READERCHANNEL", "1").Element("ReaderSettings").Elements("Reader").Count());
                }
            });
        }

        [Fact]
        public void HelpOpensHelperHtml()
        {
            // A stand-in for the desktop's opener records what the tool asks it to open.
            var bin = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "fd2cfg-" + Guid.NewGuid().ToString("N"))).FullName;
            var opened = Path.Combine(bin, "opened.txt");
            // A shell script named xdg-open writes its first argument to opened.txt. Putting its
            // folder first on PATH makes it run in place of the real opener. The ":" separator is
            // the Unix PATH form.
            File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\necho \"$1\" > " + opened + "\n");
            Process.Start("chmod", "+x " + Path.Combine(bin, "xdg-open")).WaitForExit();
            var oldPath = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", bin + ":" + oldPath);
            try
            {
                Run(() =>
                {
                    using (var form = Open(TempFile()))
                    {
                        Menu(form, "helpMenuItem");
                    }
                });
                // Polls for up to 100 × 100 ms, that is 10 s, because the opener can run after the
                // form has already closed.
                for (var i = 0; i < 100 && !File.Exists(opened); i++) Thread.Sleep(100);
                var target = File.ReadAllText(opened).Trim();
                // The opened path must end in Resources/helper.html, and that file must exist and
                // contain HTML.
                Assert.EndsWith(Path.Combine("Resources", "helper.html"), target);
                Assert.Contains("<html", File.ReadAllText(target));
            }
            finally
            {
                // PATH is restored in finally, so a failed assert does not leave the fake opener
                // active for later tests in the same process.
                Environment.SetEnvironmentVariable("PATH", oldPath);
            }
        }
    }
}
