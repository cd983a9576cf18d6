/*
 * Changes how the grid handles keys while a cell is being edited in an editable combo box, meaning
 * any style other than DropDownList. End or Ctrl+Right moves the text caret to the end, and Home
 * or Ctrl+Left moves it to the start. Left and Right move the caret by one character. Returning
 * true marks the key as handled, so the grid does not move to another cell.
 */
using System.Windows.Forms;

namespace RVTFabExchange.Import
{
    class DimMappingDataGridView : DataGridView
    {
        protected override bool ProcessDataGridViewKey(KeyEventArgs e)
        {
            // This is an exact type check, so a class derived from
            // DataGridViewComboBoxEditingControl is not matched and gets the grid's normal key
            // handling.
            if (this.EditingControl != null && this.EditingControl.GetType() == typeof(DataGridViewComboBoxEditingControl))
            {
                ComboBox comboBox = this.EditingControl as ComboBox;

                if (comboBox.DropDownStyle != ComboBoxStyle.DropDownList)
                {
                    switch (e.KeyData)
                    {
                        // Up and Ctrl+Up are not handled here; they fall through to the grid's own
                        // handling.
                        case Keys.Up:
                        case Keys.Control | Keys.Up:
                            break;
                        case Keys.End:
                        case Keys.Control | Keys.Right:
                            comboBox.SelectionStart = comboBox.Text.Length;
                            return true;
                        case Keys.Home:
                        case Keys.Control | Keys.Left:
                            comboBox.SelectionStart = 0;
                            return true;
                        case Keys.Left:
                            // With the caret already at position 0, Left falls through to the base
                            // handler, so the grid moves to the previous cell.
                            if (comboBox.SelectionStart > 0)
                            {
                                comboBox.SelectionStart = comboBox.SelectionStart - 1;
                                return true;
                            }
                            break;
                        case Keys.Right:
                            if (comboBox.SelectionStart < comboBox.Text.Length)
                            {
                                comboBox.SelectionStart = comboBox.SelectionStart + 1;
                                return true;
                            }
                            break;
                    }
                }
            }
            return base.ProcessDataGridViewKey(e);
        }
    }
}
