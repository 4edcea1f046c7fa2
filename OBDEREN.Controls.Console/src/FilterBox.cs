/*
 * Hosts a caller-supplied CheckedListBox in a dialog whose OK and Cancel buttons carry a
 * DialogResult, so ShowDialog returns that result and the caller then reads the checked items and
 * the SetDefault and Verbose properties. The list sits in a fill-docked panel, so a new list can
 * replace the old one without touching the button row.
 */
using System.Drawing;
using System.Windows.Forms;

namespace OBDEREN.Controls.Console
{
    /// <summary>
    /// Modal "Filter" dialog: the given list of sender types (checked = shown), "Set by default"
    /// for types not seen yet and "Verbose" for verbose messages; OK accepts, Cancel drops.
    /// </summary>
    public class FilterBox : Form
    {
        private readonly Panel _listPanel = new Panel { Dock = DockStyle.Fill };
        private readonly CheckBox _setDefault = new CheckBox { Text = "Set by default", AutoSize = true };
        private readonly CheckBox _verbose = new CheckBox { Text = "Verbose", AutoSize = true };
        private CheckedListBox _clb;

        public FilterBox(CheckedListBox clb)
        {
            Text = "Filter";
            Size = new Size(320, 360);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            ShowInTaskbar = false;

            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.LeftToRight };
            bottom.Controls.AddRange(new Control[] { _setDefault, _verbose, ok, cancel });
            // The fill panel is added before the bottom row, and WinForms docks the control added
            // later first, so the list fills only the space the button row leaves.
            Controls.Add(_listPanel);
            Controls.Add(bottom);
            // Enter and Esc press these buttons, and their DialogResult closes the dialog with OK
            // or Cancel.
            AcceptButton = ok;
            CancelButton = cancel;

            FilterClb = clb;
        }

        public CheckedListBox FilterClb
        {
            get => _clb;
            set
            {
                // Passing the list already shown changes nothing. A different list replaces the
                // old one, which is only removed from the panel, not disposed, so its owner keeps
                // it.
                if (_clb == value) return;
                _listPanel.Controls.Clear();
                _clb = value;
                _clb.Dock = DockStyle.Fill;
                // A single click toggles a check instead of first selecting the item.
                _clb.CheckOnClick = true;
                _listPanel.Controls.Add(_clb);
            }
        }

        public bool SetDefault
        {
            get => _setDefault.Checked;
            set => _setDefault.Checked = value;
        }

        public bool Verbose
        {
            get => _verbose.Checked;
            set => _verbose.Checked = value;
        }
    }
}
