using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using OBDEREN.MixedSignalDevices;

namespace ALVAZA
{
	/// <summary>
	/// Time base calculator: for an external clock, the prescaler and divider the device would
	/// choose (its CalcPreDiv) and the resulting tick (one conversion period).
	/// </summary>
	public class TBCForm : Form
	{
		private readonly Func<OBDEREN2947_8_9.TbcPreDiv> _calcPreDiv;
		private readonly TextBox _clock = new TextBox { Width = 120, Text = "4e6" };
		private readonly TextBox _result = new TextBox { Multiline = true, ReadOnly = true, Width = 300, Height = 80 };

		public TBCForm(Func<OBDEREN2947_8_9.TbcPreDiv> calcPreDiv)
		{
			_calcPreDiv = calcPreDiv;
			Text = "TBC Calculator";
			var calc = new Button { Text = "Calculate", AutoSize = true };
			calc.Click += (s, e) => Calculate();
			var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, AutoSize = true };
			var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
			row.Controls.AddRange(new Control[] { new Label { Text = "External clock (Hz)", AutoSize = true, Anchor = AnchorStyles.Left }, _clock, calc });
			panel.Controls.AddRange(new Control[] { row, _result });
			Controls.Add(panel);
			AcceptButton = calc;
			ClientSize = new Size(340, 130);
			FormBorderStyle = FormBorderStyle.FixedToolWindow;
			ShowInTaskbar = false;
		}

		/// <summary>The calculator hides on closing, so it keeps its input for the next opening.</summary>
		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			if (e.CloseReason == CloseReason.UserClosing)
			{
				e.Cancel = true;
				Hide();
			}
			base.OnFormClosing(e);
		}

		private void Calculate()
		{
			if (!double.TryParse(_clock.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double clock) || clock <= 0)
			{
				_result.Text = "Enter the clock frequency in Hz, e.g. 4e6.";
				return;
			}
			// CalcPreDiv divides the device's ExternalClock: set it for the calculation, then restore it.
			var device = (OBDEREN2947_8_9)_calcPreDiv.Target;
			double saved = device.ExternalClock;
			device.ExternalClock = clock;
			OBDEREN2947_8_9.TbcPreDiv preDiv = _calcPreDiv();
			device.ExternalClock = saved;
			if (preDiv == null)
			{
				_result.Text = $"No prescaler and divider give {OBDEREN2947_8_9.TimeBaseTick} Hz from {clock} Hz.";
				return;
			}
			double tick = clock / ((1 << preDiv.Pre) * preDiv.Div);
			_result.Text = string.Format(CultureInfo.InvariantCulture,
				"Prescaler: 2^{0} = {1}\r\nDivider: {2}\r\nTime base: {3:G6} Hz\r\nConversion time: {4:G6} s",
				preDiv.Pre, 1 << preDiv.Pre, preDiv.Div, tick, 1 / tick);
		}
	}
}
