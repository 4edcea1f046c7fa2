using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using OBDEREN.MixedSignalDevices;

namespace OBDEREN.Controls.Grids
{
    /// <summary>
    /// The register map: one row per address of the device's atoms (physical values and raw
    /// atom registers) and byte registers, with the raw value (hex) and the value with its unit.
    /// An edited value is written: atoms with AsyncDeviceWriter, byte registers with AsyncWriteReg.
    /// </summary>
    public class GridCtrl
    {
        private const int ColRaw = 2, ColValue = 3;

        private readonly OBDEREN2947_8_9 _regDevice;
        private readonly OBDEREN2947_8_9 _atomDevice;
        private readonly Dictionary<int, DataGridViewRow> _rows = new Dictionary<int, DataGridViewRow>();
        private HashSet<int> _atomAddrs;
        private bool _updating;

        /// <param name="regDevice">the device whose byte registers are shown and written</param>
        /// <param name="atomDevice">the device whose atoms are shown and written</param>
        public GridCtrl(OBDEREN2947_8_9 regDevice, OBDEREN2947_8_9 atomDevice)
        {
            _regDevice = regDevice;
            _atomDevice = atomDevice;
        }

        /// <summary>Builds the grid; updateCell(addr, value) shows a published value (call it on the UI thread).</summary>
        public Control MakeGrid(out Action<int, object> updateCell)
        {
            var grid = new DataGridView
            {
                AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.CellSelect,
                Size = new System.Drawing.Size(420, 400)
            };
            // Fixed widths: auto-sized columns would be measured again on every published value.
            var widths = new[] { 60, 110, 110, 90, 40 };
            foreach (var name in new[] { "Address", "Name", "Raw", "Value", "Unit" })
                grid.Columns.Add(name, name);
            foreach (DataGridViewColumn c in grid.Columns)
            {
                c.Width = widths[c.Index];
                c.ReadOnly = c.Index != ColValue;
                c.SortMode = DataGridViewColumnSortMode.NotSortable;
            }

            var names = new SortedDictionary<int, string>();
            foreach (var t in new[] { _atomDevice.tAtomValues, _atomDevice.tAtomRegs })
                foreach (var v in Enum.GetValues(t))
                    if (!names.ContainsKey((int)v)) names[(int)v] = v.ToString();
            _atomAddrs = new HashSet<int>(names.Keys);
            foreach (var v in Enum.GetValues(_regDevice.tRegDevice))
                if (!names.ContainsKey((int)v)) names[(int)v] = v.ToString();

            foreach (var n in names)
            {
                var unit = _atomAddrs.Contains(n.Key) ? _atomDevice.AtomUnit[n.Key] : "";
                var i = grid.Rows.Add($"0x{n.Key:X3}", n.Value, "", "", unit);
                grid.Rows[i].Tag = n.Key;
                _rows[n.Key] = grid.Rows[i];
            }

            grid.CellValueChanged += Grid_CellValueChanged;
            updateCell = UpdateCell;
            return grid;
        }

        /// <summary>
        /// Whole numbers (raw values, registers) go to the raw column, floating point numbers to
        /// the value column; other values (FIFO runs, flags published under these names) are skipped.
        /// </summary>
        private void UpdateCell(int addr, object value)
        {
            if (!_rows.TryGetValue(addr, out var row) || !(value is IConvertible c)) return;
            var code = c.GetTypeCode();
            if (code < TypeCode.SByte || code > TypeCode.Double) return;
            _updating = true;
            try
            {
                if (code == TypeCode.Double || code == TypeCode.Single)
                    row.Cells[ColValue].Value = Convert.ToDouble(value).ToString("G6", CultureInfo.InvariantCulture);
                else
                {
                    var raw = Convert.ToInt64(value);
                    row.Cells[ColRaw].Value = "0x" + raw.ToString("X");
                    if (!_atomAddrs.Contains(addr))
                        row.Cells[ColValue].Value = raw.ToString(CultureInfo.InvariantCulture);
                }
            }
            finally
            {
                _updating = false;
            }
        }

        private void Grid_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            if (_updating || e.RowIndex < 0 || e.ColumnIndex != ColValue) return;
            var grid = (DataGridView)sender;
            var addr = (int)grid.Rows[e.RowIndex].Tag;
            var text = Convert.ToString(grid.Rows[e.RowIndex].Cells[ColValue].Value)?.Trim() ?? "";
            double val;
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                && long.TryParse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var hex))
                val = hex;
            else if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out val))
                return;

            if (_atomAddrs.Contains(addr))
                _atomDevice.AsyncDeviceWriter(addr, val);
            else
                _regDevice.AsyncWriteReg(addr, (byte)val);
        }
    }
}
