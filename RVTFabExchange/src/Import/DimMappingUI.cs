/*
 * The constructor copies every MappingDimension of the caller's list into editedDimensions, and
 * SetGridDataSources binds the grid to those copies. Grid events go to static handlers that get
 * the grid and the Item Dimensions column as arguments, so a second grid can reuse them. During an
 * edit, EditingControlShowing decides whether the item combo box accepts typing. CellValidating
 * writes the new text into the bound MappingDimension and flags rows whose map type changed, and
 * CellValidated then writes those rows' item text into their cells. The Item Dimensions column's
 * Items hold the dimension names and also every constant and formula text, because a combo box
 * cell can only show a value listed in its Items.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

namespace RVTFabExchange.Import
{
    /// <summary>
    /// The "Edit Dimension ..." dialog: one row per Revit parameter of the mapped family or curve
    /// type, each mapped from an item dimension, a constant or a formula. It edits copies; OK puts
    /// them into the list it was given, Cancel leaves that list as it was.
    /// The static grid helpers are shared with MappingUI's grid, so both grids behave alike.
    /// </summary>
    internal class DimMappingUI : Form
    {
        /// <summary>
        /// The caller's list; it is written only in okButton_Click.
        /// </summary>
        private MappingDimensions mappingDimensions;
        /// <summary>
        /// The working copies the grid is bound to and edits.
        /// </summary>
        private MappingDimensions editedDimensions;
        /// <summary>
        /// The caller's list of item dimensions, kept as given; it fills the Item Dimensions combo
        /// box.
        /// </summary>
        private List<ImpDimension> impDimensions;
        private DimMappingDataGridView dimensionGrid;
        private DataGridViewTextBoxColumn revitDimensionColumn;
        private DataGridViewComboBoxColumn dimensionMapTypeColumn;
        private DataGridViewComboBoxColumn impDimensionColumn;
        private Button okButton;
        private Button cancelButton;

        /// <summary>
        /// The list passed by ref is never reassigned; only its entries are replaced on OK.
        /// </summary>
        public DimMappingUI(ref MappingDimensions mappingDimensions, List<ImpDimension> impDimensions)
        {
            this.mappingDimensions = mappingDimensions;
            this.impDimensions = impDimensions;
            this.editedDimensions = new MappingDimensions();
            foreach (MappingDimension md in mappingDimensions)
            {
                // New objects, so grid edits cannot reach the caller's entries before OK.
                MappingDimension copy = new MappingDimension(md.RevitDimName, md.ImpDimName);
                copy.DimTypeItem = md.DimTypeItem;
                copy.ConstValue = md.ConstValue;
                copy.Formula = md.Formula;
                this.editedDimensions.Add(copy);
            }
            // InitializeComponent has to run first, because bindGrid uses the grid and columns
            // created there.
            this.InitializeComponent();
            this.bindGrid();
        }

        private void bindGrid()
        {
            SetGridDataSources(this.editedDimensions, this.impDimensions, this.dimensionGrid, this.revitDimensionColumn, this.dimensionMapTypeColumn, this.impDimensionColumn);
        }

        private void okButton_Click(object sender, EventArgs e)
        {
            // EndEdit commits a cell still being edited, so its CellValidating runs and the last
            // typed value is part of what gets copied back.
            this.dimensionGrid.EndEdit();
            // The caller's list object stays the same, only its entries are replaced.
            this.mappingDimensions.Clear();
            // The edited copies themselves go into the caller's list, not further copies.
            this.mappingDimensions.AddRange(this.editedDimensions);
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        private void dimensionGrid_ColumnHeaderMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            // A pending edit is committed before the list is reordered, so it stays with its own
            // row.
            this.dimensionGrid.EndEdit();
            if (e.ColumnIndex == this.revitDimensionColumn.Index)
            {
                this.editedDimensions.Sort(MappingDimension.RevitNameComparison);
            }
            else if (e.ColumnIndex == this.impDimensionColumn.Index)
            {
                this.editedDimensions.Sort(MappingDimension.ItemNameComparison);
            }
            else
            {
                // A click on the Map Type header sorts nothing and leaves the binding as it is.
                return;
            }
            // The grid is bound to the list, so it is rebound to show the new order.
            this.bindGrid();
        }

        /// <summary>
        /// A constant or formula is kept as text among the item dimensions, so the combo box of
        /// the Item Dimensions column can show it. A constant without text is shown by its value.
        /// </summary>
        public static void CheckDimensions(List<ImpDimension> impDimensions, string impDimName, double constValue)
        {
            // For example, a null name with constant 2.5 gives the text "2.5" and adds
            // ImpDimension("2.5", 2.5); a formula text with a NaN constant is added with value 0.
            string text = impDimName;
            if (text == null && !double.IsNaN(constValue))
            {
                text = constValue.ToString();
            }
            // Names are matched exactly and case-sensitively here, so each text is added once.
            if (text != null && !impDimensions.Exists(x => x.Name == text))
            {
                impDimensions.Add(new ImpDimension(text, double.IsNaN(constValue) ? 0.0 : constValue));
            }
        }

        public static void SetGridDataSources(MappingDimensions mappingDimensions, List<ImpDimension> impDimensions, DataGridView grid, DataGridViewTextBoxColumn revitDimensionColumn, DataGridViewComboBoxColumn dimensionMapTypeColumn, DataGridViewComboBoxColumn impDimensionColumn)
        {
            // Clearing DataSource first makes the grid rebuild its rows even when the same list is
            // bound again after a sort.
            grid.DataSource = null;
            // This must be false before binding, or the grid would add a column of its own for
            // every public property of MappingDimension.
            grid.AutoGenerateColumns = false;
            revitDimensionColumn.DataPropertyName = "RevitDimName";
            dimensionMapTypeColumn.DataPropertyName = "DimTypeItem";
            dimensionMapTypeColumn.DataSource = Constants.DimTypes;
            dimensionMapTypeColumn.DisplayMember = "Name";
            dimensionMapTypeColumn.ValueMember = "Type";
            // The Map Type cell's value is the DimType in DimTypeItem, while the combo box shows
            // the matching Name from Constants.DimTypes.
            dimensionMapTypeColumn.ValueType = typeof(DimType);
            impDimensionColumn.DataPropertyName = "ImpDimName";
            // Items are rebuilt on each bind, one entry per distinct name, in the order of the
            // item dimension list.
            impDimensionColumn.Items.Clear();
            foreach (ImpDimension impDimension in impDimensions)
            {
                if (!impDimensionColumn.Items.Contains(impDimension.Name))
                {
                    impDimensionColumn.Items.Add(impDimension.Name);
                }
            }
            grid.DataSource = mappingDimensions;
        }

        /// <summary>
        /// Bad values are marked on their row instead of raising the grid's own error dialog.
        /// </summary>
        public static void dimensionGrid_DataError(object sender, DataGridViewDataErrorEventArgs e)
        {
            DataGridView grid = sender as DataGridView;
            // The grid's own exception dialog is suppressed; header rows (index -1) or a missing
            // exception leave no error text.
            e.ThrowException = false;
            if (grid != null && e.RowIndex >= 0 && e.Exception != null)
            {
                grid.Rows[e.RowIndex].ErrorText = e.Exception.Message;
            }
        }

        /// <summary>
        /// A constant or formula may be typed into the Item Dimensions combo box; a dimension can
        /// only be picked from the list.
        /// </summary>
        public static void MappingDimensionsGrid_EditingControlShowing(DataGridView grid, DataGridViewComboBoxColumn impDimensionColumn, DataGridViewEditingControlShowingEventArgs e)
        {
            ComboBox comboBox = e.Control as ComboBox;
            // The Revit Dimensions column is a read-only text column, so only the two combo
            // columns get past this check.
            if (comboBox == null)
            {
                return;
            }
            MappingDimension md = grid.CurrentRow.DataBoundItem as MappingDimension;
            // For example, a Constant row's Item Dimensions box becomes editable, while a
            // Dimension row's box and every Map Type box only allow a pick from the list.
            if (grid.CurrentCell.ColumnIndex == impDimensionColumn.Index && md != null && md.DimTypeItem != DimType.Dimension)
            {
                comboBox.DropDownStyle = ComboBoxStyle.DropDown;
            }
            else
            {
                comboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            }
        }

        /// <summary>
        /// The new cell text is put into the mapping here, before the grid commits it: a typed
        /// constant (which must be a number) or formula becomes one of the column's values, and a
        /// changed map type turns the item text into the new kind of value.
        /// </summary>
        public static void MappingDimensionsGrid_CellValidating(DataGridView grid, DataGridViewComboBoxColumn impDimensionColumn, DataGridViewCellValidatingEventArgs e)
        {
            if (e.RowIndex < 0)
            {
                return;
            }
            MappingDimension md = grid.Rows[e.RowIndex].DataBoundItem as MappingDimension;
            string text = e.FormattedValue as string;
            // A non-string formatted value leaves text null, which only the map type branch below
            // handles.
            if (md == null || e.FormattedValue == null)
            {
                return;
            }
            double value;
            // Empty text falls through and leaves the mapping unchanged.
            if (e.ColumnIndex == impDimensionColumn.Index && md.DimTypeItem != DimType.Dimension && text.Length > 0)
            {
                if (md.DimTypeItem == DimType.Constant)
                {
                    // Parsed with the current culture; for example, "12.5" gives 12.5, while "abc"
                    // marks the row and Cancel keeps the focus in the cell.
                    if (!double.TryParse(text, out value))
                    {
                        grid.Rows[e.RowIndex].ErrorText = "A constant must be a number.";
                        e.Cancel = true;
                        return;
                    }
                    md.ConstValue = value;
                }
                else
                {
                    md.Formula = text;
                }
                md.ImpDimName = text;
                grid.Rows[e.RowIndex].ErrorText = string.Empty;
                // The text must be in Items before the cell takes it as its value, or the combo
                // cell would raise a DataError.
                if (!impDimensionColumn.Items.Contains(text))
                {
                    impDimensionColumn.Items.Add(text);
                }
                grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value = text;
            }
            else if (e.ColumnIndex != impDimensionColumn.Index && grid.Columns[e.ColumnIndex] is DataGridViewComboBoxColumn)
            {
                // The formatted value is the display text, or under Mono the DimType itself.
                DimType dimType = e.FormattedValue is DimType ? (DimType)e.FormattedValue : Constants.DimTypes.GetType(text);
                // Picking the type the row already has returns here, so its constant or formula is
                // not reset.
                if (dimType == md.DimTypeItem)
                {
                    return;
                }
                md.DimTypeItem = dimType;
                // The flag is read by MappingDimensionsGrid_CellValidated, which runs after the
                // grid has committed the cell.
                md.NeedsToBeUpdatedInDataGridView = true;
                if (dimType == DimType.Dimension)
                {
                    // A constant or formula is no dimension name: fall back to the first item
                    // dimension ("n/a").
                    md.ImpDimName = impDimensionColumn.Items.Count > 0 ? impDimensionColumn.Items[0] as string : null;
                    md.Formula = null;
                    md.ConstValue = double.NaN;
                }
                else if (dimType == DimType.Constant)
                {
                    // For example, a row showing "3" keeps 3 and shows "3", while a row showing
                    // "Width" gets 0.0 and shows "0".
                    md.ConstValue = double.TryParse(md.ImpDimName, out value) ? value : 0.0;
                    md.ImpDimName = md.ConstValue.ToString();
                    md.Formula = null;
                }
                else
                {
                    // A dimension name is itself a formula giving that dimension's value.
                    md.Formula = md.ImpDimName;
                    // The constant is reset so only the formula holds the value of this row.
                    md.ConstValue = double.NaN;
                }
            }
        }

        public static void MappingDimensionsGrid_CellEnter(object sender, DataGridViewCellEventArgs e)
        {
            DataGridView grid = sender as DataGridView;
            // Matching on DataPropertyName rather than on a column object lets the handler serve
            // any grid bound this way.
            if (grid == null || e.RowIndex < 0 || grid.Columns[e.ColumnIndex].DataPropertyName != "ImpDimName")
            {
                return;
            }
            MappingDimension md = grid.Rows[e.RowIndex].DataBoundItem as MappingDimension;
            // Dimension rows get no tooltip, because their value is only picked from the list.
            if (md != null && md.DimTypeItem == DimType.Constant)
            {
                grid.Rows[e.RowIndex].Cells[e.ColumnIndex].ToolTipText = "Type a number.";
            }
            else if (md != null && md.DimTypeItem == DimType.Calculation)
            {
                grid.Rows[e.RowIndex].Cells[e.ColumnIndex].ToolTipText = "Type a formula of item dimension names, e.g. Width / 2.";
            }
        }

        public static void MappingDimensionsGrid_CellLeave(object sender, DataGridViewCellEventArgs e)
        {
            DataGridView grid = sender as DataGridView;
            if (grid != null && e.RowIndex >= 0)
            {
                // The tooltip of every cell left is cleared, whichever column it belongs to.
                grid.Rows[e.RowIndex].Cells[e.ColumnIndex].ToolTipText = string.Empty;
            }
        }

        /// <summary>
        /// Shows the item text of rows whose map type was changed.
        /// </summary>
        public static void MappingDimensionsGrid_CellValidated(DataGridView grid, DataGridViewComboBoxColumn impDimensionColumn, DataGridViewCellEventArgs e)
        {
            // Every row is scanned, since the flagged row need not be the one just validated.
            foreach (DataGridViewRow row in grid.Rows)
            {
                MappingDimension md = row.DataBoundItem as MappingDimension;
                if (md != null && md.NeedsToBeUpdatedInDataGridView)
                {
                    md.NeedsToBeUpdatedInDataGridView = false;
                    bool known = false;
                    foreach (object item in impDimensionColumn.Items)
                    {
                        // known stays true once any item matches; a null name is never treated as
                        // known.
                        known |= md.ImpDimName != null && md.EqualsImpDimName(item as string);
                    }
                    // The text is added to Items before it is written into the cell, so the combo
                    // cell can display it.
                    if (!known && md.ImpDimName != null)
                    {
                        impDimensionColumn.Items.Add(md.ImpDimName);
                    }
                    // Writing the cell value makes the grid show the text CellValidating put into
                    // the mapping.
                    row.Cells[impDimensionColumn.Index].Value = md.ImpDimName;
                }
            }
        }

        /// <summary>
        /// The shared handlers that take extra arguments are attached through lambdas passing this
        /// dialog's grid and Item Dimensions column. Cancel closes through its DialogResult and
        /// leaves the caller's list alone, while OK goes through okButton_Click.
        /// </summary>
        private void InitializeComponent()
        {
            this.dimensionGrid = new DimMappingDataGridView();
            this.revitDimensionColumn = new DataGridViewTextBoxColumn();
            this.dimensionMapTypeColumn = new DataGridViewComboBoxColumn();
            this.impDimensionColumn = new DataGridViewComboBoxColumn();
            this.okButton = new Button();
            this.cancelButton = new Button();
            ((ISupportInitialize)(this.dimensionGrid)).BeginInit();
            this.SuspendLayout();
            // 
            // dimensionGrid
            // 
            this.dimensionGrid.AllowUserToAddRows = false;
            this.dimensionGrid.AllowUserToDeleteRows = false;
            this.dimensionGrid.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom) | AnchorStyles.Left) | AnchorStyles.Right)));
            this.dimensionGrid.BackgroundColor = System.Drawing.SystemColors.Window;
            this.dimensionGrid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dimensionGrid.Columns.AddRange(new DataGridViewColumn[] {
            this.revitDimensionColumn,
            this.dimensionMapTypeColumn,
            this.impDimensionColumn});
            this.dimensionGrid.EditMode = DataGridViewEditMode.EditOnEnter;
            this.dimensionGrid.Location = new System.Drawing.Point(12, 12);
            this.dimensionGrid.MultiSelect = false;
            this.dimensionGrid.Name = "dimensionGrid";
            this.dimensionGrid.RowHeadersVisible = false;
            this.dimensionGrid.SelectionMode = DataGridViewSelectionMode.CellSelect;
            this.dimensionGrid.ShowEditingIcon = false;
            this.dimensionGrid.Size = new System.Drawing.Size(510, 318);
            this.dimensionGrid.StandardTab = true;
            this.dimensionGrid.TabIndex = 0;
            this.dimensionGrid.CellEnter += new DataGridViewCellEventHandler(MappingDimensionsGrid_CellEnter);
            this.dimensionGrid.CellLeave += new DataGridViewCellEventHandler(MappingDimensionsGrid_CellLeave);
            this.dimensionGrid.CellValidated += (s, e) => MappingDimensionsGrid_CellValidated(this.dimensionGrid, this.impDimensionColumn, e);
            this.dimensionGrid.CellValidating += (s, e) => MappingDimensionsGrid_CellValidating(this.dimensionGrid, this.impDimensionColumn, e);
            this.dimensionGrid.DataError += new DataGridViewDataErrorEventHandler(dimensionGrid_DataError);
            this.dimensionGrid.EditingControlShowing += (s, e) => MappingDimensionsGrid_EditingControlShowing(this.dimensionGrid, this.impDimensionColumn, e);
            this.dimensionGrid.ColumnHeaderMouseClick += new DataGridViewCellMouseEventHandler(this.dimensionGrid_ColumnHeaderMouseClick);
            // 
            // revitDimensionColumn
            // 
            this.revitDimensionColumn.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            this.revitDimensionColumn.HeaderText = "Revit Dimensions";
            this.revitDimensionColumn.Name = "revitDimensionColumn";
            this.revitDimensionColumn.ReadOnly = true;
            this.revitDimensionColumn.SortMode = DataGridViewColumnSortMode.Programmatic;
            // 
            // dimensionMapTypeColumn
            // 
            this.dimensionMapTypeColumn.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            this.dimensionMapTypeColumn.DisplayStyle = DataGridViewComboBoxDisplayStyle.ComboBox;
            this.dimensionMapTypeColumn.DisplayStyleForCurrentCellOnly = true;
            this.dimensionMapTypeColumn.HeaderText = "Map Type";
            this.dimensionMapTypeColumn.Name = "dimensionMapTypeColumn";
            // 
            // impDimensionColumn
            // 
            this.impDimensionColumn.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            this.impDimensionColumn.DisplayStyle = DataGridViewComboBoxDisplayStyle.ComboBox;
            this.impDimensionColumn.DisplayStyleForCurrentCellOnly = true;
            this.impDimensionColumn.HeaderText = "Item Dimensions";
            this.impDimensionColumn.Name = "impDimensionColumn";
            this.impDimensionColumn.SortMode = DataGridViewColumnSortMode.Programmatic;
            // 
            // okButton
            // 
            this.okButton.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            this.okButton.Location = new System.Drawing.Point(366, 338);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(75, 23);
            this.okButton.TabIndex = 1;
            this.okButton.Text = "&OK";
            this.okButton.UseVisualStyleBackColor = true;
            this.okButton.Click += new EventHandler(this.okButton_Click);
            // 
            // cancelButton
            // 
            this.cancelButton.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            this.cancelButton.DialogResult = DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(447, 338);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 23);
            this.cancelButton.TabIndex = 2;
            this.cancelButton.Text = "&Cancel";
            this.cancelButton.UseVisualStyleBackColor = true;
            // 
            // DimMappingUI
            // 
            this.AcceptButton = this.okButton;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(534, 373);
            this.Controls.Add(this.dimensionGrid);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.cancelButton);
            this.MinimizeBox = false;
            this.MaximizeBox = false;
            this.Name = "DimMappingUI";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Edit Dimension Mapping";
            ((ISupportInitialize)(this.dimensionGrid)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
