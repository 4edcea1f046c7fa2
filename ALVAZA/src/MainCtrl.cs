/*
 * Builds the operation control panel in code as a top-down stack of group boxes. Clicks become
 * writes through DeviceAccess's asynchronous register methods, or calls to host-supplied delegates
 * such as Connect, AutoUpdate, SetTbc and SetRsns. Register addresses and bit masks are plain
 * properties the host has to set, and they stay 0 until it does. The Update methods take values
 * the device reports and show them in the controls; ShowBits raises _updating meanwhile, so
 * WriteBits writes nothing. Setting a parameter address property also adds an input box to the NTC
 * group.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using OBDEREN.Common.Utils;
using OBDEREN.MixedSignalDevices;

namespace ALVAZA
{
	/// <summary>
	/// The "Operation Control" panel: connection, auto read, the operation commands, the time base
	/// and, on the OBDEREN2949, fast channel control, ADC configuration, mux slots, NTC and Rsns; on the
	/// OBDEREN2947 the ARA request. Writes go through the device's own queued methods.
	/// </summary>
	public class MainCtrl : UserControl
	{
		private readonly FlowLayoutPanel _panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
		private readonly Button _connect = new Button { Text = "Connect", AutoSize = true };
		private readonly Button _disconnect = new Button { Text = "Disconnect", AutoSize = true };
		/// <summary>
		/// Empty until ShowConnectInfo fills it; setting IsConnected to true clears it again.
		/// </summary>
		private readonly Label _connectInfo = new Label { AutoSize = true, MaximumSize = new Size(290, 0), ForeColor = Color.DarkRed };
		private readonly CheckBox _autoRead = new CheckBox { Text = "Auto Read", Appearance = Appearance.Button, AutoSize = true };
		private readonly Button _clearPlots = new Button { Text = "Clear plots", AutoSize = true };
		private readonly Label _state = new Label { AutoSize = true, Text = "Status: -" };
		private readonly FlowLayoutPanel _opButtons = Row();
		private readonly FlowLayoutPanel _opButtons2 = Row();
		private readonly Button _clear = new Button { Text = "Clear", AutoSize = true };
		private readonly Button _reset = new Button { Text = "Reset", AutoSize = true };
		private readonly Button _single = new Button { Text = "Single", AutoSize = true };
		private readonly CheckBox _cont = new CheckBox { Text = "Continuous", Appearance = Appearance.Button, AutoSize = true };
		private readonly CheckBox _sleep = new CheckBox { Text = "Sleep", Appearance = Appearance.Button, AutoSize = true };
		private readonly TextBox _clock = new TextBox { Width = 90 };
		private readonly CheckBox _internalClock = new CheckBox { Text = "internal", AutoSize = true, Enabled = false };
		/// <summary>
		/// A maximum of 255 and the default minimum of 0 keep both values inside a byte, so the
		/// (byte) casts in the Set TBC handler cannot overflow.
		/// </summary>
		private readonly NumericUpDown _pre = new NumericUpDown { Maximum = 255, Width = 60 };
		private readonly NumericUpDown _div = new NumericUpDown { Maximum = 255, Width = 60 };
		private readonly Button _calcTbc = new Button { Text = "Calc", AutoSize = true };
		private readonly Button _setTbc = new Button { Text = "Set TBC", AutoSize = true };
		private readonly Button _ara = new Button { Text = "ARA", AutoSize = true };
		private readonly Label _araResponse = new Label { AutoSize = true, MaximumSize = new Size(290, 0) };
		private readonly CheckBox _fastI1 = new CheckBox { Text = "I1", AutoSize = true };
		private readonly CheckBox _fastI2 = new CheckBox { Text = "I2", AutoSize = true };
		private readonly CheckBox _fastAux = new CheckBox { Text = "Aux", AutoSize = true };
		private readonly CheckBox _fastCont = new CheckBox { Text = "Continuous", AutoSize = true };
		private readonly CheckBox _ntc1 = new CheckBox { Text = "NTC1", AutoSize = true };
		private readonly CheckBox _ntc2 = new CheckBox { Text = "NTC2", AutoSize = true };
		private readonly CheckBox _p1Asv = new CheckBox { Text = "P1 ASV", AutoSize = true };
		private readonly CheckBox _p2Asv = new CheckBox { Text = "P2 ASV", AutoSize = true };
		private readonly CheckBox _ntcSlot1 = new CheckBox { Text = "NTC slot 1", AutoSize = true };
		/// <summary>
		/// Six mux boxes: indices 0 to 3 are slots 1 to 4, and 4 and 5 are the two fast slots.
		/// </summary>
		private readonly ComboBox[] _mux = Enumerable.Range(0, 6).Select(i => new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 }).ToArray();
		private readonly ComboBox _ntc1Type = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
		private readonly ComboBox _ntc2Type = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
		private readonly TextBox _rsns = new TextBox { Width = 90 };
		private readonly Button _setRsns = new Button { Text = "Set Rsns", AutoSize = true };
		/// <summary>
		/// Keyed by parameter address and filled by SetParAddr.
		/// </summary>
		private readonly Dictionary<int, TextBox> _parBoxes = new Dictionary<int, TextBox>();
		private readonly GroupBox _groupAra;
		/// <summary>
		/// Groups for the OBDEREN2949, in the order fast channel, ADC configuration, mux slots,
		/// NTC, sense resistor; SetParAddr relies on NTC being at index 3.
		/// </summary>
		private readonly List<GroupBox> _groups2949 = new List<GroupBox>();
		private readonly GroupBox _groupOperation;
		private readonly GroupBox _groupTbc;
		private Button _adjustUpdate;
		/// <summary>
		/// The last operation register value given to UpdateState; Clear and Adjust update copy its
		/// continuous bit.
		/// </summary>
		private byte _stateValue;
		/// <summary>
		/// True only while ShowBits is setting check boxes.
		/// </summary>
		private bool _updating;
		private int _ntc1AAddr, _ntc1BAddr, _ntc1CAddr, _ntc2AAddr, _ntc2BAddr, _ntc2CAddr, _rRef1Addr, _rRef2Addr, _r2RAddr;

		public MainCtrl()
		{
			_connect.Click += (s, e) => Connect?.Invoke();
			_disconnect.Click += (s, e) => Disconnect?.Invoke();
			_autoRead.Click += (s, e) => AutoUpdate?.Invoke(_autoRead.Checked);
			_clearPlots.Click += (s, e) => ClearPlotsAction?.Invoke();
			// Clear keeps the continuous bit of the last reported state, so a running continuous
			// measurement stays on; Reset and Single send only their own bit as the whole register
			// value.
			_clear.Click += (s, e) => WriteOp((byte)(ClearBitMask | (_stateValue & ContMeasBitMask)));
			_reset.Click += (s, e) => WriteOp((byte)ResetBitMask);
			_single.Click += (s, e) => WriteOp((byte)SingleMeasBitMask);
			// Each toggle writes the whole register: checked gives just its bit and unchecked
			// gives 0, so Continuous and Sleep each clear every other bit, including one
			// another's.
			_cont.Click += (s, e) => WriteOp((byte)(_cont.Checked ? ContMeasBitMask : 0));
			_sleep.Click += (s, e) => WriteOp((byte)(_sleep.Checked ? SleepBitMask : 0));
			_calcTbc.Click += (s, e) => CalcTbc();
			_setTbc.Click += (s, e) =>
			{
				// The clock is parsed with the invariant culture, so "1.5e6" works and "1,5" does
				// nothing; the bool that SetTbc returns is not used.
				if (TryParse(_clock.Text, out double clock))
					SetTbc?.Invoke((byte)_div.Value, (byte)_pre.Value, clock);
			};
			_ara.Click += (s, e) => DeviceAccess?.AsyncAra();
			foreach (var cb in new[] { _fastI1, _fastI2, _fastAux, _fastCont })
				cb.Click += (s, e) => WriteBits(FaCtlAddr, (_fastI1, FastI1Bitmask), (_fastI2, FastI2Bitmask), (_fastAux, FastAuxBitmask), (_fastCont, FastContBitmask));
			foreach (var cb in new[] { _ntc1, _ntc2, _p1Asv, _p2Asv, _ntcSlot1 })
				cb.Click += (s, e) => WriteBits(AdcCtlAddr, (_ntc1, ADCCfgNTC1Bitmask), (_ntc2, ADCCfgNTC2Bitmask), (_p1Asv, ADCCfgP1ASVBitmask), (_p2Asv, ADCCfgP2ASVBitmask), (_ntcSlot1, ADCCfgNTCSLOT1Bitmask));
			for (int i = 0; i < _mux.Length; i++)
			{
				// A copy per iteration, so each handler keeps its own slot index instead of the
				// loop's final value.
				int slot = i;
				_mux[i].SelectionChangeCommitted += (s, e) =>
				{
					if (_mux[slot].SelectedItem is MuxItem item)
						DeviceAccess?.AsyncWriteReg(slot < 4 ? SlotAddr + slot : SlotFAddr + slot - 4, item.Value);
				};
			}
			// The address fields are read at selection time, so addresses set after construction
			// are used.
			_ntc1Type.SelectionChangeCommitted += (s, e) => WriteNtc(_ntc1Type, _ntc1AAddr, _ntc1BAddr, _ntc1CAddr, _rRef1Addr);
			_ntc2Type.SelectionChangeCommitted += (s, e) => WriteNtc(_ntc2Type, _ntc2AAddr, _ntc2BAddr, _ntc2CAddr, _rRef2Addr);
			_setRsns.Click += (s, e) =>
			{
				if (TryParse(_rsns.Text, out double rsns))
					SetRsns?.Invoke(rsns);
			};

			var connection = Group("Connection", Row(_connect, _disconnect), Row(_autoRead, _clearPlots), _connectInfo);
			_groupOperation = Group("Operation", _state, _opButtons, _opButtons2);
			_opButtons.Controls.AddRange(new Control[] { _clear, _reset, _single });
			_opButtons2.Controls.AddRange(new Control[] { _cont, _sleep });
			_groupTbc = Group("Time base", Row(new Label { Text = "Clock (Hz)", AutoSize = true }, _clock, _internalClock),
				Row(new Label { Text = "Prescaler", AutoSize = true }, _pre, new Label { Text = "Divider", AutoSize = true }, _div),
				Row(_calcTbc, _setTbc));
			_groupAra = Group("Alert response", Row(_ara, _araResponse));
			_groups2949.Add(Group("Fast channel", Row(_fastI1, _fastI2, _fastAux, _fastCont)));
			_groups2949.Add(Group("ADC configuration", Row(_ntc1, _ntc2, _ntcSlot1), Row(_p1Asv, _p2Asv)));
			// Labels read Slot 1 to Slot 4, then Fast 1 and Fast 2 (index 4 gives 4 − 3 = 1).
			_groups2949.Add(Group("Mux slots", _mux.Select((m, i) => Row(new Label { Text = i < 4 ? $"Slot {i + 1}" : $"Fast {i - 3}", AutoSize = true, Width = 50 }, m)).ToArray()));
			_groups2949.Add(Group("NTC", Row(new Label { Text = "NTC1", AutoSize = true }, _ntc1Type), Row(new Label { Text = "NTC2", AutoSize = true }, _ntc2Type)));
			_groups2949.Add(Group("Sense resistor", Row(new Label { Text = "Rsns (Ohm)", AutoSize = true }, _rsns, _setRsns)));

			_panel.Controls.Add(connection);
			_panel.Controls.Add(_groupAra);
			_panel.Controls.Add(_groupOperation);
			_panel.Controls.Add(_groupTbc);
			_panel.Controls.AddRange(_groups2949.ToArray());
			Controls.Add(_panel);
		}

		private static FlowLayoutPanel Row(params Control[] controls)
		{
			var row = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = new Padding(0) };
			row.Controls.AddRange(controls);
			return row;
		}

		private static GroupBox Group(string title, params Control[] rows)
		{
			// The inner panel sits at (6, 18) to clear the group's caption; each group is at least
			// 300 pixels wide.
			var inner = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Location = new Point(6, 18) };
			inner.Controls.AddRange(rows);
			var group = new GroupBox { Text = title, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(300, 0) };
			group.Controls.Add(inner);
			return group;
		}

		private static bool TryParse(string text, out double value) =>
			double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

		private void WriteOp(byte value) => DeviceAccess?.AsyncWriteReg(OpCtlAddr, value);

		private void WriteBits(int addr, params (CheckBox box, int mask)[] bits)
		{
			if (_updating) return;
			// ORs together the masks of the checked boxes, so no checked box gives 0 and checked
			// masks 1 and 4 give 5.
			int value = bits.Where(b => b.box.Checked).Aggregate(0, (v, b) => v | b.mask);
			DeviceAccess?.AsyncWriteReg(addr, (byte)value);
		}

		private void WriteNtc(ComboBox box, int aAddr, int bAddr, int cAddr, int rAddr)
		{
			// Nothing is written without a selected item or a device. Obj1 is only the display
			// name; Obj2, Obj3 and Obj4 go to the A, B and C addresses, and Obj5 goes to the
			// reference resistor address.
			if (!(box.SelectedItem is NtcItem ntc) || DeviceAccess == null) return;
			DeviceAccess.AsyncDeviceWriter(aAddr, ntc.Pars.Obj2);
			DeviceAccess.AsyncDeviceWriter(bAddr, ntc.Pars.Obj3);
			DeviceAccess.AsyncDeviceWriter(cAddr, ntc.Pars.Obj4);
			DeviceAccess.AsyncDeviceWriter(rAddr, ntc.Pars.Obj5);
		}

		/// <summary>Prescaler and divider for the clock in the box, from the device's own calculation.</summary>
		private void CalcTbc()
		{
			// Does nothing unless the device, CalcPreDiv and a parsable clock are all present; the
			// clock is stored in ExternalClock before CalcPreDiv is called.
			if (DeviceAccess == null || CalcPreDiv == null || !TryParse(_clock.Text, out double clock)) return;
			DeviceAccess.ExternalClock = clock;
			OBDEREN2947_8_9.TbcPreDiv preDiv = CalcPreDiv();
			_pre.Value = preDiv.Pre;
			_div.Value = preDiv.Div;
		}

		private class MuxItem
		{
			public string Text;
			public byte Value;
			public override string ToString() => Text;
		}

		private class NtcItem
		{
			public ObjectContainer<string, double, double, double, double> Pars;
			public override string ToString() => Pars.Obj1;
		}

		#region addresses and bit masks

		/// <summary>
		/// Addresses and masks are 0 until the host sets them.
		/// </summary>
		public int OpCtlAddr { get; set; }
		public int FaCtlAddr { get; set; }
		public int AdcCtlAddr { get; set; }
		public int SlotAddr { get; set; }
		public int SlotFAddr { get; set; }
		public int TbCtlAddr { get; set; }
		public int ClearBitMask { get; set; }
		public int ResetBitMask { get; set; }
		public int SingleMeasBitMask { get; set; }
		public int ContMeasBitMask { get; set; }
		public int SleepBitMask { get; set; }
		public int AdjustUpdateBitMask { get; set; }
		/// <summary>
		/// Write-only: the setter stores the address and adds an input box for it.
		/// </summary>
		public int R2RAddr { set => SetParAddr(ref _r2RAddr, value); }
		public int RRef1Addr { set => SetParAddr(ref _rRef1Addr, value); }
		public int RRef2Addr { set => SetParAddr(ref _rRef2Addr, value); }
		public int NTC1AAddr { set => SetParAddr(ref _ntc1AAddr, value); }
		public int NTC1BAddr { set => SetParAddr(ref _ntc1BAddr, value); }
		public int NTC1CAddr { set => SetParAddr(ref _ntc1CAddr, value); }
		public int NTC2AAddr { set => SetParAddr(ref _ntc2AAddr, value); }
		public int NTC2BAddr { set => SetParAddr(ref _ntc2BAddr, value); }
		public int NTC2CAddr { set => SetParAddr(ref _ntc2CAddr, value); }
		public int ADCCfgNTC1Bitmask { get; set; }
		public int ADCCfgNTC2Bitmask { get; set; }
		public int ADCCfgNTCSLOT1Bitmask { get; set; }
		public int ADCCfgP1ASVBitmask { get; set; }
		public int ADCCfgP2ASVBitmask { get; set; }
		public int FastI1Bitmask { get; set; }
		public int FastI2Bitmask { get; set; }
		public int FastAuxBitmask { get; set; }
		public int FastContBitmask { get; set; }

		#endregion

		#region actions and device

		/// <summary>
		/// While DeviceAccess is null, every write handler does nothing.
		/// </summary>
		public OBDEREN2947_8_9 DeviceAccess { get; set; }
		public Action Connect { get; set; }
		public Action Disconnect { get; set; }
		public Action<bool> AutoUpdate { get; set; }
		public Action ClearPlotsAction { get; set; }
		/// <summary>
		/// Called with divider, prescaler and clock, in that order.
		/// </summary>
		public Func<byte, byte, double, bool> SetTbc { get; set; }
		public Func<OBDEREN2947_8_9.TbcPreDiv> CalcPreDiv { get; set; }
		public Func<double, bool> SetRsns { get; set; }

		#endregion

		#region state shown

		public bool AutoUpdateState { set => _autoRead.Checked = value; }

		public bool IsConnected
		{
			set
			{
				_connect.Enabled = !value;
				_disconnect.Enabled = value;
				_autoRead.Enabled = value;
				// Only a true value clears the connect info; false leaves it as it is.
				if (value) _connectInfo.Text = "";
			}
		}

		public bool DeviceControlsEnabled
		{
			set
			{
				// The list also covers groups removed from the panel, since they remain in their
				// fields.
				foreach (Control c in new Control[] { _groupOperation, _groupTbc, _groupAra }.Concat(_groups2949))
					c.Enabled = value;
			}
		}

		public string Rsns { set => _rsns.Text = value; }

		public bool AraEnable { set => _ara.Enabled = value; }
		public bool AraVisible { set => _groupAra.Visible = value; }
		public string AraResponse { set => _araResponse.Text = value; }
		public Color AraForeColor { set => _araResponse.ForeColor = value; }
		public Color AraBackColor { set => _araResponse.BackColor = value; }

		/// <summary>Shown after a failed connect.</summary>
		public void ShowConnectInfo()
		{
			_connectInfo.Text = "Not connected. Check the cable and the board, then press Connect to choose the port and the interface again.";
		}

		/// <summary>
		/// The ARA group leaves the panel but is still enabled and disabled through
		/// DeviceControlsEnabled.
		/// </summary>
		public void AraRemoveAllControls() => _panel.Controls.Remove(_groupAra);

		public void RemoveAllControls2949()
		{
			foreach (GroupBox g in _groups2949)
				_panel.Controls.Remove(g);
		}

		public void AddAdjustUpdateButton()
		{
			// At most one button is ever added; later calls do nothing.
			if (_adjustUpdate != null) return;
			_adjustUpdate = new Button { Text = "Adjust update", AutoSize = true };
			// Like Clear, this keeps the continuous bit of the last reported state.
			_adjustUpdate.Click += (s, e) => WriteOp((byte)(AdjustUpdateBitMask | (_stateValue & ContMeasBitMask)));
			_opButtons2.Controls.Add(_adjustUpdate);
		}

		/// <summary>The operation control register as the device reports it.</summary>
		public void UpdateState(byte value)
		{
			_stateValue = value;
			// Sleep takes priority over continuous in the text: with ContMeasBitMask 4 and no
			// sleep bit set, a value of 4 shows "Status: continuous (0x04)".
			bool run = (value & ContMeasBitMask) != 0;
			// With SleepBitMask at 0, the Sleep box always shows unchecked.
			bool sleep = SleepBitMask != 0 && (value & SleepBitMask) != 0;
			_cont.Checked = run;
			_sleep.Checked = sleep;
			_state.Text = $"Status: {(sleep ? "sleep" : run ? "continuous" : "idle")} (0x{value:X2})";
		}

		public void UpdateStateFastControl(byte value) => ShowBits(value, (_fastI1, FastI1Bitmask), (_fastI2, FastI2Bitmask), (_fastAux, FastAuxBitmask), (_fastCont, FastContBitmask));

		public void UpdateStateAdcConfig(byte value) => ShowBits(value, (_ntc1, ADCCfgNTC1Bitmask), (_ntc2, ADCCfgNTC2Bitmask), (_p1Asv, ADCCfgP1ASVBitmask), (_p2Asv, ADCCfgP2ASVBitmask), (_ntcSlot1, ADCCfgNTCSLOT1Bitmask));

		private void ShowBits(byte value, params (CheckBox box, int mask)[] bits)
		{
			_updating = true;
			foreach (var b in bits)
				b.box.Checked = (value & b.mask) != 0;
			_updating = false;
		}

		private (byte, byte, bool)? _shownTbc;

		/// <summary>
		/// Shows the device's clock settings, only when its registers changed since last shown, so
		/// a typed clock and its Calc result stay until Set TBC.
		/// </summary>
		public void UpdateTbc(byte pre, byte div, double externalClock, bool internalClock)
		{
			// Compares nullable tuples, so the first call always shows its values because
			// _shownTbc is null. externalClock is not part of the key, so a new clock alone does
			// not refresh the box.
			if (_shownTbc == (pre, div, internalClock)) return;
			_shownTbc = (pre, div, internalClock);
			_pre.Value = pre;
			_div.Value = div;
			_clock.Text = externalClock.ToString(CultureInfo.InvariantCulture);
			_internalClock.Checked = internalClock;
		}

		public void MuxClear()
		{
			foreach (ComboBox m in _mux)
				m.Items.Clear();
		}

		public void MuxPopulate(IEnumerable<ObjectContainer<string, byte>> items)
		{
			// All six boxes share the same item objects. Call MuxClear first, because adding again
			// appends duplicates.
			var list = items.Select(i => new MuxItem { Text = i.Tag, Value = i.Obj }).ToArray();
			foreach (ComboBox m in _mux)
				m.Items.AddRange(list.Cast<object>().ToArray());
		}

		/// <summary>Selects the slot's mux input that the device reports.</summary>
		public void UpdateMuxSlotConfig(int slot, byte value)
		{
			if (slot < 0 || slot >= _mux.Length) return;
			// With no matching value, or no items, the selection is cleared; a slot outside 0 to 5
			// is ignored.
			_mux[slot].SelectedItem = _mux[slot].Items.Cast<MuxItem>().FirstOrDefault(i => i.Value == value);
		}

		public void NTCClear()
		{
			_ntc1Type.Items.Clear();
			_ntc2Type.Items.Clear();
		}

		public void NTCPopulate(ObjectContainer<string, double, double, double, double>[] items)
		{
			foreach (var pars in items)
			{
				// Each box gets its own NtcItem around the same parameter set.
				_ntc1Type.Items.Add(new NtcItem { Pars = pars });
				_ntc2Type.Items.Add(new NtcItem { Pars = pars });
			}
		}

		/// <summary>An NTC or resistor parameter the device reports, shown in its box.</summary>
		public void UpdateNTCRsnsPars(int atom, double value)
		{
			// The key is the address passed to a parameter address property, so atom must be that
			// address, and unknown keys are ignored. Values are shown in G6, so 0.0012345678
			// appears as "0.00123457".
			if (_parBoxes.TryGetValue(atom, out TextBox box))
				box.Text = value.ToString("G6", CultureInfo.InvariantCulture);
		}

		/// <summary>Each parameter address gets a box in the NTC group; Enter writes the value.</summary>
		private void SetParAddr(ref int field, int addr)
		{
			// The field is set before the name lookup below, so a new address finds its own name.
			// An address of 0, or one that already has a box, adds nothing.
			field = addr;
			if (addr == 0 || _parBoxes.ContainsKey(addr)) return;
			var box = new TextBox { Width = 90 };
			box.KeyDown += (s, e) =>
			{
				// Enter with a number writes it; text that does not parse writes nothing.
				if (e.KeyCode == Keys.Return && TryParse(box.Text, out double v))
					DeviceAccess?.AsyncDeviceWriter(addr, v);
			};
			_parBoxes[addr] = box;
			// Any address that matches none of the first eight fields is labelled NTC2 C.
			string name = addr == _r2RAddr ? "R2R" : addr == _rRef1Addr ? "Rref1" : addr == _rRef2Addr ? "Rref2"
				: addr == _ntc1AAddr ? "NTC1 A" : addr == _ntc1BAddr ? "NTC1 B" : addr == _ntc1CAddr ? "NTC1 C"
				: addr == _ntc2AAddr ? "NTC2 A" : addr == _ntc2BAddr ? "NTC2 B" : "NTC2 C";
			// _groups2949[3] is the NTC group, and its only child is the inner panel that Group
			// made.
			var ntcGroup = (FlowLayoutPanel)_groups2949[3].Controls[0];
			ntcGroup.Controls.Add(Row(new Label { Text = name, AutoSize = true, Width = 50 }, box));
		}

		#endregion
	}
}
