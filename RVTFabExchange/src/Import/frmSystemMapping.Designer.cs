using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace RVTFabExchange.Import
{
    public partial class frmSystemMapping : Form
    {
        /// <summary>
        /// Rows cannot be added or deleted, so the grid always holds exactly the service names
        /// bound at load.
        /// </summary>
        private void InitializeComponent()
        {
            this.gvMappings = new DataGridView();
            this.colServiceName = new DataGridViewTextBoxColumn();
            this.colRevitSystemType = new DataGridViewComboBoxColumn();
            this.btnApplyMappings = new Button();
            ((ISupportInitialize)(this.gvMappings)).BeginInit();
            this.SuspendLayout();
            // 
            // gvMappings
            // 
            this.gvMappings.AllowUserToAddRows = false;
            this.gvMappings.AllowUserToDeleteRows = false;
            this.gvMappings.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            this.gvMappings.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
            this.gvMappings.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.gvMappings.Columns.AddRange(new DataGridViewColumn[] {
            this.colServiceName,
            this.colRevitSystemType});
            this.gvMappings.EditMode = DataGridViewEditMode.EditOnEnter;
            this.gvMappings.Location = new System.Drawing.Point(12, 12);
            this.gvMappings.Name = "gvMappings";
            this.gvMappings.Size = new System.Drawing.Size(543, 242);
            this.gvMappings.TabIndex = 0;
            // 
            // colServiceName
            // 
            this.colServiceName.HeaderText = "FAB Service Name";
            this.colServiceName.Name = "colServiceName";
            this.colServiceName.ReadOnly = true;
            // 
            // colRevitSystemType
            // 
            this.colRevitSystemType.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            this.colRevitSystemType.DisplayStyle = DataGridViewComboBoxDisplayStyle.ComboBox;
            this.colRevitSystemType.DisplayStyleForCurrentCellOnly = true;
            this.colRevitSystemType.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.colRevitSystemType.HeaderText = "Revit MEP System Type";
            this.colRevitSystemType.MinimumWidth = 100;
            this.colRevitSystemType.Name = "colRevitSystemType";
            // 
            // btnApplyMappings
            // 
            this.btnApplyMappings.Location = new System.Drawing.Point(456, 260);
            this.btnApplyMappings.Name = "btnApplyMappings";
            this.btnApplyMappings.Size = new System.Drawing.Size(99, 23);
            this.btnApplyMappings.TabIndex = 1;
            this.btnApplyMappings.Text = "Apply Mappings";
            this.btnApplyMappings.UseVisualStyleBackColor = true;
            this.btnApplyMappings.Click += new EventHandler(this.btnApplyMappings_Click);
            // 
            // frmSystemMapping
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(571, 294);
            this.Controls.Add(this.btnApplyMappings);
            this.Controls.Add(this.gvMappings);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmSystemMapping";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Service to System Mappings";
            this.FormClosing += new FormClosingEventHandler(this.frmSystemMapping_FormClosing);
            this.Load += new EventHandler(this.frmSystemMapping_Load);
            ((ISupportInitialize)(this.gvMappings)).EndInit();
            this.ResumeLayout(false);

        }

        #region Windows Form Designer generated code
        private System.Windows.Forms.DataGridView gvMappings;
        private System.Windows.Forms.Button btnApplyMappings;
        private System.Windows.Forms.DataGridViewTextBoxColumn colServiceName;
        private DataGridViewComboBoxColumn colRevitSystemType;

        #endregion
    }
}
