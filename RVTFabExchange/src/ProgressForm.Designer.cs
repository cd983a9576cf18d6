using System.Windows.Forms;
using System.Drawing;
namespace RVTFabExchange
{
    partial class ProgressForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void  InitializeComponent()
		{
			this.progressBar = new System.Windows.Forms.ProgressBar();
			this.cancelProgressBarButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// progressBar
			// 
			this.progressBar.Dock = System.Windows.Forms.DockStyle.Left;
			this.progressBar.Location = new System.Drawing.Point(0, 0);
			this.progressBar.Name = "progressBar";
			this.progressBar.Size = new System.Drawing.Size(316, 34);
			this.progressBar.Step = 1;
			this.progressBar.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
			this.progressBar.TabIndex = 0;
			// 
			// cancelProgressBarButton
			// 
			this.cancelProgressBarButton.BackColor = System.Drawing.SystemColors.ButtonFace;
			this.cancelProgressBarButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelProgressBarButton.Dock = System.Windows.Forms.DockStyle.Fill;
			this.cancelProgressBarButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.cancelProgressBarButton.Location = new System.Drawing.Point(316, 0);
			this.cancelProgressBarButton.Name = "cancelProgressBarButton";
			this.cancelProgressBarButton.Size = new System.Drawing.Size(63, 34);
			this.cancelProgressBarButton.TabIndex = 1;
			this.cancelProgressBarButton.Text = "Cancel";
			this.cancelProgressBarButton.UseVisualStyleBackColor = false;
			this.cancelProgressBarButton.Click += new System.EventHandler(this.cancelProgressBarButton_Click);
			// 
			// ProgressForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(379, 34);
			this.ControlBox = false;
			this.Controls.Add(this.cancelProgressBarButton);
			this.Controls.Add(this.progressBar);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ProgressForm";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.Text = "Progress";
			this.ResumeLayout(false);

		}

        public ProgressBar progressBar;
        private Button cancelProgressBarButton;
    }
}
