/*
 * Builds a fixed-size modal dialog with a label, a marquee progress bar and a Cancel button, all
 * showing the same text. Work running elsewhere polls IsCancellationPending and ends the dialog
 * through CloseOK, which moves itself onto the dialog's UI thread before touching the form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace OBDEREN.Common.Forms
{
	/// <summary>
	/// Modal "work in progress" dialog. Cancel sets <see cref="IsCancellationPending"/> and closes it;
	/// <see cref="CloseOK"/> closes it from any thread.
	/// </summary>
	public class ProgressDialog : Form
	{
		public ProgressDialog(string text)
		{
			var label = new Label { Text = text, AutoSize = true, Location = new Point(12, 12) };
			var bar = new ProgressBar { Style = ProgressBarStyle.Marquee, Location = new Point(12, 40), Size = new Size(276, 20) };
			var cancel = new Button { Text = "Cancel", Location = new Point(213, 72) };
			cancel.Click += (s, e) =>
			{
				IsCancellationPending = true;
				// Setting DialogResult on a modal form closes it, so one click both flags the work
				// and ends ShowDialog.
				DialogResult = DialogResult.Cancel;
			};
			Controls.AddRange(new Control[] { label, bar, cancel });
			CancelButton = cancel;
			Text = text;
			ClientSize = new Size(300, 108);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			ControlBox = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
		}

		public bool IsCancellationPending { get; set; }

		public void CloseOK()
		{
			if (InvokeRequired)
			{
				BeginInvoke(new Action(CloseOK));
				return;
			}
			if (Visible)
				DialogResult = DialogResult.OK;
		}
	}
}
