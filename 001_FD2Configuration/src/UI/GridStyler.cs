/*
 * Gives a DataGridView the program's common look: rows sized to their content, fixed header and
 * row template heights, single full-row selection, grey headers and alternating rows. Double
 * buffering is switched on by reflection because the property is not public; if the lookup finds
 * nothing, that step is skipped.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;


namespace FD2Configuration.UI
{
    public static class GridStyler
    {
        public static void Beautify(DataGridView grid)
        {
            grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
            grid.ColumnHeadersHeight = 36;
            grid.RowTemplate.Height = 28;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.MultiSelect = false;
            // Header visual styles must be off, or the header BackColor set below is ignored.
            grid.EnableHeadersVisualStyles = false;

            grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(240, 240, 240);
            grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(250, 250, 250);

            // Optional: avoid flicker
            typeof(DataGridView)
                .GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic)
                ?.SetValue(grid, true, null);
        }
    }
}
