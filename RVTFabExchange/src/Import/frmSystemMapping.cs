/*
 * A dialog in which the user pairs each fabrication service with a Revit MEP system type, reading
 * and writing the shared ImportCmd.ImpServiceSystem. On load it puts a blank (-1, "") entry at the
 * front of the system type list so a row can stay unassigned, then fills the grid with service
 * names and any saved choices. The Apply button rebuilds lstSystemMappings from the grid, asks for
 * confirmation based on how many rows are unassigned, and restores the previous list if the user
 * answers No. On closing, the blank entry is removed again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace RVTFabExchange.Import
{
    public partial class frmSystemMapping : System.Windows.Forms.Form
    {
        /// <summary>
        /// These values must match the column order given in the designer's Columns.AddRange.
        /// </summary>
        private enum ColumnIndex
        {
            serviceName = 0,
            revitSystemId = 1,
        }

        private System.ComponentModel.IContainer components = null;

        public frmSystemMapping()
        {
            InitializeComponent();
        }
        
        private void frmSystemMapping_Load(Object sender, EventArgs e)
        {
            bindMappingGrid();
        }

        private void frmSystemMapping_FormClosing(Object sender, FormClosingEventArgs e)
        {
            removeEmptyListEntry();
        }

        private void bindMappingGrid()
        {
            DataGridViewRow row;
            DataGridViewTextBoxCell textCell;
            DataGridViewComboBoxColumn dgvComboBox;

            String fabServiceName = String.Empty;
            gvMappings.Rows.Clear();
            // The blank entry is inserted before the list becomes the combo's DataSource, so it is
            // offered as the first choice.
            insertEmptyListEntry();

            int numMapEntries = ImportCmd.ImpServiceSystem.lstSystemMappings.Count;

            dgvComboBox = (DataGridViewComboBoxColumn) gvMappings.Columns[(int)ColumnIndex.revitSystemId];
            dgvComboBox.DataPropertyName = "value";
            dgvComboBox.DataSource = ImportCmd.ImpServiceSystem.lstRevitSystemTypes;
            dgvComboBox.DisplayMember = "value";
            dgvComboBox.ValueMember = "key";

            for (int i = 0; i < ImportCmd.ImpServiceSystem.lstFabServiceNames.Count; ++i)
            {
                //bind fab names
                row = new DataGridViewRow();
                // Rows were cleared and users cannot add rows, so grid row i always matches
                // lstFabServiceNames[i].
                gvMappings.Rows.Add(row);
                textCell = (DataGridViewTextBoxCell) gvMappings.Rows[i].Cells[(int)ColumnIndex.serviceName];
                fabServiceName = ImportCmd.ImpServiceSystem.lstFabServiceNames[i];
                textCell.Value = fabServiceName;

                // The per-row lookup is skipped when no mappings have been saved yet.
                if (numMapEntries > 0)
                {
                    //if element entries, check for saved mapping in lstSystemMappings, set values to cells according to sorted 
                    //order of revit systems to comply with built in combobox setup
                    int assignedSystemId = 0;
                    if (checkExistingMapping(fabServiceName,ref assignedSystemId))
                    {
                        DataGridViewComboBoxCell comboBoxCell;

                        comboBoxCell = (DataGridViewComboBoxCell) gvMappings.Rows[i].Cells[(int)ColumnIndex.revitSystemId];

                        // The cell takes the saved system id, which the combo shows as the system
                        // name through ValueMember.
                        comboBoxCell.Value = assignedSystemId;
                    }
                }
            }
        }

        private void btnApplyMappings_Click(Object sender, EventArgs e)
        {
            String fabServiceName = String.Empty;
            int unassignedServiceTypes = 0;
            // Equals the number of services, because the grid holds exactly one row per service.
            int numFabSystems = gvMappings.Rows.Count;

            //clear list / replace entries; answering No below puts the previous entries back
            List<KeyValuePair<int, String>> previousMappings = new List<KeyValuePair<int, String>>(ImportCmd.ImpServiceSystem.lstSystemMappings);
            // The copy is taken before clearing, so answering No can put the earlier pairings
            // back.
            ImportCmd.ImpServiceSystem.lstSystemMappings.Clear();
            for (int i = 0; i < gvMappings.Rows.Count; ++i)
            {
                DataGridViewComboBoxCell comboBoxCell = (DataGridViewComboBoxCell)gvMappings.Rows[i].Cells[(int)ColumnIndex.revitSystemId];
                // -1 is the blank entry. With 3 services and 1 blank row, 2 pairings are stored
                // and the partial prompt appears.
                if (comboBoxCell.Value == null || (int)(comboBoxCell.Value) == -1)
                {
                    unassignedServiceTypes++;
                }
                else
                {
                    fabServiceName = gvMappings.Rows[i].Cells[(int)ColumnIndex.serviceName].Value.ToString();
                    int revitSystemId = (int)(comboBoxCell.Value);
                    ImportCmd.ImpServiceSystem.applyMappingToList(new KeyValuePair<int, String>(revitSystemId, fabServiceName));
                }
            }
            // With no services at all, 0 equals 0 and this branch also runs. Yes closes the dialog
            // with an empty mapping list.
            if (unassignedServiceTypes == numFabSystems)
            {
                if (MessageBox.Show("No Mappings assigned, Cancel?", "Information", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
                {
                    this.Close();
                }
                else
                {
                    // The dialog stays open, and the list is replaced by the copy taken before the
                    // grid was read.
                    ImportCmd.ImpServiceSystem.lstSystemMappings = previousMappings;
                }
                return;
            }
            else if (unassignedServiceTypes < numFabSystems &&
                     unassignedServiceTypes > 0)
            {
                if (MessageBox.Show("Partial Mappings Assigned, Continue?", "Information", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
                {
                    this.Close();
                }
                else
                {
                    ImportCmd.ImpServiceSystem.lstSystemMappings = previousMappings;
                }
                return;
            }
            else
            {
                // Reached only when every row has a system type assigned.
                if (MessageBox.Show("All Mappings assigned, Save?", "Information", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
                {
                    this.Close();
                }
                else
                {
                    ImportCmd.ImpServiceSystem.lstSystemMappings = previousMappings;
                }
                return;
            }
        }

        private void insertEmptyListEntry()
        {
            KeyValuePair<int,String> emptyListEntry = new KeyValuePair<int,String>(-1,"");
            // Checking first keeps a repeated load from inserting the blank entry twice.
            if (!ImportCmd.ImpServiceSystem.lstRevitSystemTypes.Contains(emptyListEntry))
            {
                ImportCmd.ImpServiceSystem.lstRevitSystemTypes.Insert(0, emptyListEntry);
            }
        }

        private void removeEmptyListEntry()
        {
            KeyValuePair<int,String> emptyListEntry = new KeyValuePair<int,String>(-1,"");
            if (ImportCmd.ImpServiceSystem.lstRevitSystemTypes.Contains(emptyListEntry))
            {
                ImportCmd.ImpServiceSystem.lstRevitSystemTypes.Remove(emptyListEntry);
            }
        }

        private bool checkExistingMapping(String fabServiceName, ref int sysId)
        {
            // When nothing matches, Find returns a default pair whose Value is null, which the
            // next test reads as no saved mapping.
            KeyValuePair<int, String> selectedMapping = ImportCmd.ImpServiceSystem.lstSystemMappings.Find(item => item.Value == fabServiceName);

            if (selectedMapping.Value != null)
            {
                sysId = selectedMapping.Key;
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Disposes the components container when it exists, then lets Form release the grid and
        /// the button.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

    }
}
