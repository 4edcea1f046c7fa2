/*
 * Builds and runs the connect dialog that collects the port (or auto-detect), the serial mode and
 * slave address, the CS line and the isoSPI daisy-chain settings. The caller can drop the
 * serial-interface or daisy-chain group before showing the dialog. OnLoad refreshes the port list
 * at each opening, and OnFormClosing commits typed numbers on OK. After that, the properties read
 * the chosen values back, and their setters clamp to each control's range.
 */
using System;
using System.IO.Ports;
using System.Windows.Forms;

namespace ALVAZA
{
	/// <summary>
	/// The connect dialog: port (or auto-detect), serial mode and slave address (OBDEREN2947),
	/// chip-select line, and the isoSPI daisy chain of cell monitors (OBDEREN2948/2949).
	/// </summary>
	public class SetupForm : Form
	{
		private readonly ComboBox _port = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
		private readonly CheckBox _autoDetect = new CheckBox { Text = "Auto-detect port", Checked = true, AutoSize = true };
		private readonly ComboBox _eser = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
		/// <summary>
		/// The range 0..0x7F keeps the address within 7 bits.
		/// </summary>
		private readonly NumericUpDown _slaveAddress = new NumericUpDown { Hexadecimal = true, Maximum = 0x7F, Value = 0x67, Width = 160 };
		private readonly NumericUpDown _csLine = new NumericUpDown { Maximum = 15, Width = 160 };
		/// <summary>
		/// Minimum stays at the default 0, so a chain of zero monitors is allowed.
		/// </summary>
		private readonly NumericUpDown _monitorCount = new NumericUpDown { Maximum = 16, Width = 160 };
		private readonly NumericUpDown _cellsPerMonitor = new NumericUpDown { Minimum = 1, Maximum = 18, Value = 12, Width = 160 };
		private readonly CheckBox _parallel = new CheckBox { Text = "Parallel bus (OBDEREN2949 not on top of the chain)", AutoSize = true };
		private readonly GroupBox _serialIF;
		private readonly GroupBox _daisyChain;

		public SetupForm()
		{
			Text = "Connect Device";
			_eser.Items.AddRange(new object[] { "Auto", "I2C", "SPI" });
			_eser.SelectedIndex = 0;
			// The port list is usable only while auto-detect is off. The initial Enabled = false
			// is set by hand because the checkbox starts checked without raising CheckedChanged.
			_autoDetect.CheckedChanged += (s, e) => _port.Enabled = !_autoDetect.Checked;
			_port.Enabled = false;

			// The empty labels keep the checkboxes aligned under the 130-pixel label column.
			var port = Group("Port", ("Serial port", _port), ("", _autoDetect), ("CS line", _csLine));
			_serialIF = Group("Serial interface", ("Mode", _eser), ("Slave address (hex)", _slaveAddress));
			_daisyChain = Group("isoSPI daisy chain", ("Cell monitors", _monitorCount), ("Cells per monitor", _cellsPerMonitor), ("", _parallel));

			var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
			var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
			var buttons = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false };
			buttons.Controls.Add(ok);
			buttons.Controls.Add(cancel);

			var main = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Location = new System.Drawing.Point(6, 6) };
			main.Controls.AddRange(new Control[] { port, _serialIF, _daisyChain, buttons });
			Controls.Add(main);
			AcceptButton = ok;
			CancelButton = cancel;
			AutoSize = true;
			AutoSizeMode = AutoSizeMode.GrowAndShrink;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = MinimizeBox = false;
			ShowInTaskbar = false;
		}

		/// <summary>
		/// Each tuple becomes one row: a fixed-width label followed by its control. The 340-pixel
		/// minimum width makes all groups line up in the dialog's top-down flow.
		/// </summary>
		private static GroupBox Group(string title, params (string label, Control ctrl)[] rows)
		{
			var inner = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Location = new System.Drawing.Point(6, 18) };
			foreach (var (label, ctrl) in rows)
			{
				var row = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = new Padding(0) };
				row.Controls.Add(new Label { Text = label, Width = 130, TextAlign = System.Drawing.ContentAlignment.MiddleLeft });
				row.Controls.Add(ctrl);
				inner.Controls.Add(row);
			}
			var group = new GroupBox { Text = title, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new System.Drawing.Size(340, 0) };
			group.Controls.Add(inner);
			return group;
		}

		protected override void OnLoad(EventArgs e)
		{
			// The port list is read again at every opening.
			object selected = _port.SelectedItem;
			// The selection is saved before the list is cleared, so a port still present is
			// selected again. Otherwise the first port is chosen, and with no ports nothing is
			// selected.
			_port.Items.Clear();
			string[] ports = SerialPort.GetPortNames();
			// An ordinal sort puts "COM10" before "COM2".
			Array.Sort(ports, StringComparer.Ordinal);
			_port.Items.AddRange(ports);
			if (selected != null && _port.Items.Contains(selected))
				_port.SelectedItem = selected;
			else if (_port.Items.Count > 0)
				_port.SelectedIndex = 0;
			base.OnLoad(e);
		}

		/// <summary>For the OBDEREN2948/2949, which talk SPI only: the mode is SPI, no choice is shown.</summary>
		public void RemoveSerialIFCtrls()
		{
			// SPI is selected before the group is removed so that Eser still reports "SPI" without
			// the combo box being shown. A second call finds Parent null and does nothing.
			_eser.SelectedItem = "SPI";
			_serialIF.Parent?.Controls.Remove(_serialIF);
		}

		/// <summary>Numbers typed but not yet committed (Mono commits them late) are taken on OK.</summary>
		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			// On OK, each field's text is parsed (hex for the address) and clamped. For example,
			// "FF" typed as the slave address becomes 0x7F. Text that doesn't parse leaves the
			// value unchanged.
			if (DialogResult == DialogResult.OK)
				foreach (NumericUpDown n in new[] { _slaveAddress, _csLine, _monitorCount, _cellsPerMonitor })
					if (long.TryParse(n.Text, n.Hexadecimal ? System.Globalization.NumberStyles.HexNumber : System.Globalization.NumberStyles.Integer, null, out long v))
						n.Value = Math.Max(n.Minimum, Math.Min(n.Maximum, v));
			base.OnFormClosing(e);
		}

		public void RemoveDaisyChain() => _daisyChain.Parent?.Controls.Remove(_daisyChain);

		public bool AutoDetectComPort => _autoDetect.Checked;

		/// <summary>
		/// This returns an empty string when no port is listed or selected.
		/// </summary>
		public string Comport => _port.SelectedItem as string ?? "";

		public string Eser => (string)_eser.SelectedItem;

		public byte SlaveAddress => (byte)_slaveAddress.Value;

		/// <summary>
		/// The setter clamps to the control's range, so CsLine = 20 stores 15.
		/// </summary>
		public int CsLine { get => (int)_csLine.Value; set => _csLine.Value = Math.Max(_csLine.Minimum, Math.Min(_csLine.Maximum, value)); }

		/// <summary>
		/// Only the maximum needs clamping because a byte can't go below the minimum of 0; setting
		/// 30 stores 16.
		/// </summary>
		public byte CellMonitorCount { get => (byte)_monitorCount.Value; set => _monitorCount.Value = Math.Min(_monitorCount.Maximum, value); }

		/// <summary>
		/// A value of 0 is raised to the minimum, 1.
		/// </summary>
		public int CellsPerMonitor { get => (int)_cellsPerMonitor.Value; set => _cellsPerMonitor.Value = Math.Max(_cellsPerMonitor.Minimum, Math.Min(_cellsPerMonitor.Maximum, value)); }

		public bool BusTopologyParallel { get => _parallel.Checked; set => _parallel.Checked = value; }
	}
}
