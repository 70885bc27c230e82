using System.Linq;
using System.Windows.Forms;

namespace FD2Configuration.UI
{
    public static class GridFactory
    {
        public static DataGridViewColumn Make(FieldDefinition f)
        {
            switch (f.Kind)
            {
                case FieldKind.Text:
                    return new DataGridViewTextBoxColumn { Name = f.Name, HeaderText = f.Label };

                case FieldKind.Check:
                    return new DataGridViewCheckBoxColumn { Name = f.Name, HeaderText = f.Label };

                case FieldKind.Combo:
                    if (f.Pairs != null && f.Pairs.Count > 0)
                    {
                        var c = new DataGridViewComboBoxColumn
                        {
                            Name = f.Name,
                            HeaderText = f.Label,
                            DataSource = f.Pairs.ToList(),
                            FlatStyle = FlatStyle.Flat
                        };
                        c.DisplayMember = "Label";
                        c.ValueMember = "Value";
                        return c;
                    }
                    else
                    {
                        return new DataGridViewComboBoxColumn
                        {
                            Name = f.Name,
                            HeaderText = f.Label,
                            DataSource = f.Options?.ToArray() ?? [],
                            FlatStyle = FlatStyle.Flat
                        };
                    }

                default:
                    return new DataGridViewTextBoxColumn { Name = f.Name, HeaderText = f.Label };
            }
        }
        public static DataGridViewColumn MakeBound(FieldDefinition field)
        {
            switch (field.Kind)
            {
                case FieldKind.Text:
                    return new DataGridViewTextBoxColumn
                    {
                        Name = field.Name,
                        HeaderText = field.Name,
                        DataPropertyName = field.Name
                    };

                case FieldKind.Combo:
                    // Prefer Pairs (value/label). Fall back to Options (values only) if no pairs.
                    if (field.Pairs != null && field.Pairs.Count > 0)
                    {
                        return new DataGridViewComboBoxColumn
                        {
                            Name = field.Name,
                            HeaderText = field.Label,
                            DataPropertyName = field.Name,
                            DataSource = field.Pairs.ToList(),
                            DisplayMember = "Label",
                            ValueMember = "Value",  // <-- returns *value*, not the label
                            FlatStyle = FlatStyle.Flat
                        };
                    }
                    else
                    {
                        var options = field.Options?.ToArray() ?? [];
                        return new DataGridViewComboBoxColumn
                        {
                            Name = field.Name,
                            HeaderText = field.Label,
                            DataPropertyName = field.Name, // value saved back into the dictionary
                            DataSource = options,
                            FlatStyle = FlatStyle.Flat
                        };
                    }

                case FieldKind.Check:
                    // Map checkbox to 1/0
                    return new DataGridViewCheckBoxColumn
                    {
                        Name = field.Name,
                        HeaderText = field.Name,
                        DataPropertyName = field.Name,
                        TrueValue = "1",
                        FalseValue = "0",
                        ThreeState = false,
                        CellTemplate = new TextCheckBoxCell()
                    };
                
                default:
                    return new DataGridViewTextBoxColumn
                    {
                        Name = field.Name,
                        HeaderText = field.Name,
                        DataPropertyName = field.Name
                    };
            }
        }
        public static DataGridViewComboBoxColumn MakeDpCombo(string name, string header)
        {
            var col = new DataGridViewComboBoxColumn
            {
                Name = name,
                HeaderText = header,
                DataPropertyName = name
            };
            col.DataSource = new[] { "0", "1", "2", "3" };
            col.FlatStyle = FlatStyle.Flat;
            return col;
        }

        /// <summary>
        /// A check box bound to "1"/"0" text. Mono reads a check box's state from the raw value
        /// (text shows unchecked and a click can never clear it) and stores a click as
        /// "True"/"False", so the text is read as a bool here; Save writes either form as 1/0.
        /// </summary>
        private sealed class TextCheckBoxCell : DataGridViewCheckBoxCell
        {
            protected override object GetValue(int rowIndex)
            {
                var value = base.GetValue(rowIndex);
                return value is string text ? text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase) : value;
            }
        }

        /// <summary>
        /// Mono's combo editor binds its list only once it is shown, which selects the first item
        /// instead of the cell's value (so merely opening a cell changed it). The editor is bound
        /// at once here and then set to the cell's value.
        /// </summary>
        public static DataGridView KeepValueInComboEditor(DataGridView grid)
        {
            grid.EditingControlShowing += (s, e) =>
            {
                if (!(e.Control is ComboBox box) || box.DataSource == null) return;
                box.BindingContext = grid.BindingContext;
                var value = grid.CurrentCell.Value;
                if (string.IsNullOrEmpty(box.ValueMember)) box.SelectedItem = value;
                else box.SelectedValue = value;
            };
            return grid;
        }

        /// <summary>
        /// Puts a new cell in a row's column. Mono's Cells[name] setter inserts the cell instead of
        /// replacing it, shifting every later value one column, so there the old cell is removed
        /// and the new one inserted at its index.
        /// </summary>
        public static void ReplaceCell(DataGridViewRow row, string columnName, DataGridViewCell cell)
        {
            var index = row.DataGridView.Columns[columnName].Index;
            if (Type.GetType("Mono.Runtime") == null) { row.Cells[index] = cell; return; }
            row.Cells.RemoveAt(index);
            row.Cells.Insert(index, cell);
        }
    }
}
