/*
 * The Cancel button sets the public Canceled flag for callers to read; nothing resets it
 * afterwards.
 */
using System.Windows.Forms;

namespace RVTFabExchange
{
	public partial class ProgressForm : Form
	{
		public bool Canceled;

		public ProgressForm()
		{
			InitializeComponent();
			Canceled = false;
		}

		private void cancelProgressBarButton_Click(object sender, System.EventArgs e)
		{
			Canceled = true;
		}
	}
}
