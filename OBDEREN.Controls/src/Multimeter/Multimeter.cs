using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace OBDEREN.Controls.Multimeter
{
    /// <summary>
    /// A labelled display of one value with unit and SI prefix, and the minimum and maximum since
    /// the last reset (context menu) unless HideMinMax. Several units can be registered by index
    /// (SetUnit); UnitFormatSelect or a click on the value picks the one shown. With a maximum
    /// absolute value and an LSB the value is rounded to the LSB and shown with
    /// as many significant digits as max / LSB has, never finer than the LSB; without them with 4.
    /// Value, Min and Max may be set from any thread.
    /// </summary>
    public class Multimeter : UserControl
    {
        private class UnitFormat
        {
            public string Unit;
            public double Factor = 1, MaxValAbs, Lsb;
        }

        private static readonly string[] Prefixes = { "p", "n", "\u00B5", "m", "", "k", "M", "G", "T" };

        private readonly Label _label = new Label { AutoSize = true, Font = new Font(FontFamily.GenericSansSerif, 8F) };
        private readonly Label _value = new Label
        {
            AutoSize = true, MinimumSize = new Size(180, 0), TextAlign = ContentAlignment.MiddleRight,
            Font = new Font(FontFamily.GenericMonospace, 16F, FontStyle.Bold), BackColor = Color.Black, ForeColor = Color.Lime
        };
        private readonly Label _minMax = new Label { AutoSize = true, Font = new Font(FontFamily.GenericSansSerif, 7.5F) };
        private readonly SortedDictionary<int, UnitFormat> _units = new SortedDictionary<int, UnitFormat>();
        private int _unitIndex;
        private double _val, _min = double.NaN, _max = double.NaN;
        private bool _hidePositiveSign;

        public Multimeter()
        {
            var table = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, RowCount = 3, Location = new Point(0, 0) };
            table.Controls.Add(_label, 0, 0);
            table.Controls.Add(_value, 0, 1);
            table.Controls.Add(_minMax, 0, 2);
            Controls.Add(table);
            _value.Click += (s, e) =>
            {
                // Cycles through the registered units.
                var next = _units.Keys.FirstOrDefault(k => k > _unitIndex);
                UnitFormatSelect = next > _unitIndex ? next : _units.Keys.FirstOrDefault();
            };
            var menu = new ContextMenu();
            menu.MenuItems.Add("Reset min/max", (s, e) => ResetMinMax());
            _value.ContextMenu = menu;
            _units[0] = new UnitFormat { Unit = "" };
        }

        public string ValLable
        {
            get => _label.Text;
            set => _label.Text = value;
        }

        public bool HideMinMax
        {
            get => !_minMax.Visible;
            set => _minMax.Visible = !value;
        }

        public bool HidePositiveSign
        {
            get => _hidePositiveSign;
            set
            {
                _hidePositiveSign = value;
                UpdateDisplay();
            }
        }

        public Color DisplayForeColor
        {
            get => _value.ForeColor;
            set => _value.ForeColor = value;
        }

        public Color DisplayBackColor
        {
            get => _value.BackColor;
            set => _value.BackColor = value;
        }

        public double Value
        {
            get => _val;
            set
            {
                _val = value;
                if (double.IsNaN(_min) || value < _min) _min = value;
                if (double.IsNaN(_max) || value > _max) _max = value;
                UpdateDisplay();
            }
        }

        public double Min
        {
            get => _min;
            set
            {
                _min = value;
                UpdateDisplay();
            }
        }

        public double Max
        {
            get => _max;
            set
            {
                _max = value;
                UpdateDisplay();
            }
        }

        /// <summary>Index of the unit shown (see SetUnit); an index without a unit is ignored.</summary>
        public int UnitFormatSelect
        {
            get => _unitIndex;
            set
            {
                if (!_units.ContainsKey(value)) return;
                _unitIndex = value;
                UpdateDisplay();
            }
        }

        /// <summary>Sets the unit name of index (a new index shows value times 1 with 4 digits).</summary>
        public void SetUnit(int index, string unit)
        {
            if (!_units.TryGetValue(index, out var uf)) _units[index] = uf = new UnitFormat();
            uf.Unit = unit ?? "";
            UpdateDisplay();
        }

        /// <summary>Unit index shows value times factor; maxValAbs and lsb are in that unit.</summary>
        public void SetUnit(int index, string unit, double factor, double maxValAbs, double lsb)
        {
            _units[index] = new UnitFormat { Unit = unit ?? "", Factor = factor, MaxValAbs = maxValAbs, Lsb = lsb };
            UpdateDisplay();
        }

        private void ResetMinMax()
        {
            _min = _max = _val;
            UpdateDisplay();
        }

        internal string ValueText => _value.Text;
        internal string MinMaxText => _minMax.Text;

        private void UpdateDisplay()
        {
            if (InvokeRequired)
            {
                if (IsHandleCreated) BeginInvoke(new Action(UpdateDisplay));
                return;
            }
            _value.Text = Format(_val);
            _minMax.Text = double.IsNaN(_min) ? "" : "min " + Format(_min) + "   max " + Format(_max);
        }

        internal string Format(double v)
        {
            var uf = _units[_unitIndex];
            var d = v * uf.Factor;
            if (double.IsNaN(d) || double.IsInfinity(d)) return d + " " + uf.Unit;
            var digits = 4;
            if (uf.Lsb > 0)
            {
                d = Math.Round(d / uf.Lsb) * uf.Lsb;
                if (uf.MaxValAbs > uf.Lsb) digits = (int)Math.Floor(Math.Log10(uf.MaxValAbs / uf.Lsb) + 1e-9) + 1;
            }
            var abs = Math.Abs(d);
            var exp3 = abs == 0 ? 0 : (int)Math.Floor(Math.Log10(abs) / 3);
            exp3 = Math.Max(-4, Math.Min(4, exp3));
            var scale = Math.Pow(10, 3 * exp3);
            var scaled = abs / scale;
            var intDigits = scaled < 1 ? 1 : (int)Math.Floor(Math.Log10(scaled)) + 1;
            var decimals = Math.Max(0, digits - intDigits);
            if (uf.Lsb > 0)
                decimals = Math.Min(decimals, Math.Max(0, (int)Math.Ceiling(-Math.Log10(uf.Lsb / scale) - 1e-9)));
            var sign = d < 0 ? "-" : _hidePositiveSign ? "" : "+";
            return sign + scaled.ToString("F" + decimals, CultureInfo.InvariantCulture) + " " + Prefixes[exp3 + 4] + uf.Unit;
        }
    }
}
