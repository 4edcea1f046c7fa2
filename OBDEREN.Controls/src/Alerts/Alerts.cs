/*
 * Builds bit-level grids from the device's alert register list and keeps them in step with
 * register values published through MessagePublisher. Setting DeviceAccess ends the previous
 * subscription, rebuilds the grids through Build, then subscribes to published values of the
 * device's register type at alert register addresses. SetRegister stores each value in _regValues
 * and repaints every row whose status or mask register matches. A mask click goes through
 * ToggleMask, which writes to the device and changes nothing on screen; the cell changes only when
 * the new value is published and reaches SetRegister.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Windows.Forms;
using OBDEREN.MixedSignalDevices;
using OBDEREN.Observables.Messaging;

namespace OBDEREN.Controls.Alerts
{
    /// <summary>
    /// "Status, Alerts, Masks": one row per bit of each alert status register, with the bit's
    /// state and, where a mask register has the same bits, its mask. Follows the published
    /// register values once DeviceAccess is set; clicking a mask cell writes the mask register
    /// with that bit toggled. Rows are split into columns of at most MaximumRows.
    /// </summary>
    public class Alerts : UserControl
    {
        /// <summary>
        /// Indexes follow the order MakeGrid adds its columns: Register 0, Bit 1, Alert 2, Mask 3.
        /// </summary>
        private const int ColStatus = 2, ColMask = 3;

        /// <summary>
        /// One grid row per single bit of a status register; MaskAddr stays -1 when no mask
        /// register has the same Flags type.
        /// </summary>
        private class BitRow
        {
            public DataGridViewRow Row;
            public int StatusAddr, MaskAddr = -1, Bit;
        }

        private readonly FlowLayoutPanel _panel = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true };
        private readonly List<BitRow> _bitRows = new List<BitRow>();
        /// <summary>
        /// Last known value per register address, seeded by Build and overwritten by published
        /// values; ToggleMask reads the current mask from here.
        /// </summary>
        private readonly Dictionary<int, int> _regValues = new Dictionary<int, int>();
        /// <summary>
        /// Address to register name, for the Register column and the mask column header.
        /// </summary>
        private readonly Dictionary<int, string> _regNames = new Dictionary<int, string>();
        private OBDEREN2947_8_9 _device;
        private IDisposable _subscription;

        public Alerts()
        {
            Controls.Add(_panel);
        }

        /// <summary>Status bits shown as check boxes instead of coloured 0/1 cells.</summary>
        public bool AlertAsCheckBox { get; set; }

        /// <summary>Rows per column.</summary>
        public int MaximumRows { get; set; } = 26;

        /// <summary>The mask column header names the mask registers.</summary>
        public bool ShowMaskNameInHeader { get; set; }

        /// <summary>Shown as every status register's value until the device publishes one (null: none).</summary>
        public byte? EmulatedAlertStatus { get; set; }

        /// <summary>False makes the masks read only (null or true: writable).</summary>
        public bool? GlobalAlertEnable { get; set; }

        public OBDEREN2947_8_9 DeviceAccess
        {
            get => _device;
            set
            {
                _subscription?.Dispose();
                _subscription = null;
                _device = value;
                Build();
                if (_device == null) return;
                // Published values are delivered on the context current when DeviceAccess is set,
                // or on a new WindowsFormsSynchronizationContext, so the publisher's thread never
                // writes grid cells directly.
                var context = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
                // Only values whose OName, read as an int, is one of the alert register addresses
                // get through the filter.
                var addrs = new HashSet<int>(_device.AlertRegs.Select(r => r.Addr));
                var regType = _device.tRegDevice;
                _subscription = MessagePublisher.AllObservable
                    .Where(v => v.NameType == regType && addrs.Contains((int)v.OName))
                    .ObserveOn(context)
                    .Subscribe(v => SetRegister((int)v.OName, Convert.ToInt32(v.OVal)));
            }
        }

        private void Build()
        {
            // Everything from a previous device is dropped first; with a null device the control
            // stays empty.
            _panel.Controls.Clear();
            _bitRows.Clear();
            _regValues.Clear();
            _regNames.Clear();
            if (_device == null) return;

            var regs = _device.AlertRegs;
            // Names are recorded for mask registers too, since the mask header looks them up.
            foreach (var r in regs) _regNames[r.Addr] = r.Name;
            var rows = new List<BitRow>();
            foreach (var status in regs.Where(r => !r.IsMask && r.Flags != null))
            {
                // The first mask register with the same Flags enum type is paired with this status
                // register.
                var mask = regs.FirstOrDefault(r => r.IsMask && r.Flags == status.Flags);
                // Keeps only enum values with exactly one bit set: 0x04 & 0x03 = 0 is kept, 0x06 &
                // 0x05 = 0x04 is dropped, and 0 is dropped.
                foreach (var bit in Enum.GetValues(status.Flags).Cast<object>().Select(Convert.ToInt32).Where(b => b != 0 && (b & (b - 1)) == 0))
                    rows.Add(new BitRow { StatusAddr = status.Addr, MaskAddr = mask?.Addr ?? -1, Bit = bit });
            }

            // A MaximumRows of zero or less is treated as 1, so the loop always advances. With 60
            // rows and 26 per grid, the grids hold 26, 26 and 8 rows.
            var perGrid = Math.Max(1, MaximumRows);
            for (var start = 0; start < rows.Count; start += perGrid)
                _panel.Controls.Add(MakeGrid(rows.Skip(start).Take(perGrid).ToList()));
            // Rows are registered only after MakeGrid has set their Row, which SetRegister below
            // needs.
            _bitRows.AddRange(rows);
            // Status registers start at EmulatedAlertStatus when it is set, otherwise 0. Masks
            // always start at 0, so a toggle before any published mask XORs against 0.
            foreach (var r in regs)
                SetRegister(r.Addr, !r.IsMask && EmulatedAlertStatus != null ? EmulatedAlertStatus.Value : 0);
        }

        private DataGridView MakeGrid(List<BitRow> rows)
        {
            var grid = new DataGridView
            {
                AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
                RowHeadersVisible = false, ReadOnly = true, ScrollBars = ScrollBars.None, Width = 250,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, SelectionMode = DataGridViewSelectionMode.CellSelect
            };
            grid.Columns.Add("Register", "Register");
            grid.Columns.Add("Bit", "Bit");
            if (AlertAsCheckBox)
                grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Alert", HeaderText = "Alert" });
            else
                grid.Columns.Add("Alert", "Alert");
            // Joins the distinct mask register names of this grid's rows with "/". With no masks
            // the result is empty, and the header falls back to "Mask".
            var maskHeader = ShowMaskNameInHeader
                ? string.Join("/", rows.Where(r => r.MaskAddr >= 0).Select(r => _regNames[r.MaskAddr]).Distinct())
                : "Mask";
            grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Mask", HeaderText = maskHeader.Length > 0 ? maskHeader : "Mask" });
            foreach (DataGridViewColumn c in grid.Columns) c.SortMode = DataGridViewColumnSortMode.NotSortable;

            var flagsOf = _device.AlertRegs.ToDictionary(r => r.Addr, r => r.Flags);
            foreach (var br in rows)
            {
                // Rows start with no alert value and an unchecked mask; Enum.GetName gives the
                // bit's flag name.
                var i = grid.Rows.Add(_regNames[br.StatusAddr], Enum.GetName(flagsOf[br.StatusAddr], br.Bit), null, false);
                br.Row = grid.Rows[i];
                // Rows without a mask register get a blank text cell instead of a check box, and
                // ToggleMask ignores them.
                if (br.MaskAddr < 0) br.Row.Cells[ColMask] = new DataGridViewTextBoxCell { Value = "" };
            }
            // Scroll bars are off, so the height is the header plus one template row height per
            // row.
            grid.Height = grid.ColumnHeadersHeight + rows.Count * grid.RowTemplate.Height + 3;
            grid.CellClick += (s, e) =>
            {
                // Header clicks (row -1) and other columns are ignored. Row indexes match the rows
                // list because the rows are added in that order and cannot be sorted, added or
                // deleted.
                if (e.RowIndex < 0 || e.ColumnIndex != ColMask) return;
                ToggleMask(rows[e.RowIndex]);
            };
            return grid;
        }

        /// <summary>Writes the mask register with the row's bit toggled (unless GlobalAlertEnable is false).</summary>
        private void ToggleMask(BitRow br)
        {
            // Only an explicit false blocks writes; null counts as enabled.
            if (br.MaskAddr < 0 || GlobalAlertEnable == false || _device == null) return;
            // A mask with no stored value reads as 0. With mask 0x05 and bit 0x04, 0x01 is
            // written.
            _regValues.TryGetValue(br.MaskAddr, out var mask);
            _device.AsyncWriteReg(br.MaskAddr, (byte)(mask ^ br.Bit));
        }

        private void SetRegister(int addr, int value)
        {
            _regValues[addr] = value;
            foreach (var br in _bitRows)
            {
                // A row can match both as a status and as a mask register, so the two checks are
                // not exclusive.
                if (br.StatusAddr == addr)
                {
                    var set = (value & br.Bit) != 0;
                    var cell = br.Row.Cells[ColStatus];
                    if (AlertAsCheckBox)
                        cell.Value = set;
                    else
                    {
                        cell.Value = set ? "1" : "0";
                        cell.Style.BackColor = set ? Color.Red : Color.LightGreen;
                    }
                }
                if (br.MaskAddr == addr)
                    br.Row.Cells[ColMask].Value = (value & br.Bit) != 0;
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Ending the subscription stops published values from reaching grids that have been
            // disposed.
            if (disposing) _subscription?.Dispose();
            base.Dispose(disposing);
        }
    }
}
