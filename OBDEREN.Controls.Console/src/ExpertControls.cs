using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace OBDEREN.Controls.AdvancedCommands
{
    /// <summary>
    /// The "Advanced..." window: a list of command lines; Run (or a double click) hands the
    /// selected lines to ExecCmd, "Load..." adds the lines of a file. Lines starting with "//"
    /// and blank lines are not listed.
    /// </summary>
    public class ExpertControls
    {
        private readonly OpenFileDialog _openFileDialog;
        private readonly ListBox _list = new ListBox
        {
            Dock = DockStyle.Fill, SelectionMode = SelectionMode.MultiExtended, IntegralHeight = false
        };
        private Form _form;

        /// <summary>The control that shows the commands (Tag is its window title).</summary>
        private Control Control { get; }

        public Action<string> ExecCmd { get; set; }

        /// <summary>Docks Control into the program's window; without it Show opens a window of its own.</summary>
        public Action<Control> DockExpertControls { get; set; }

        public ExpertControls(OpenFileDialog openFileDialog)
        {
            _openFileDialog = openFileDialog;
            var run = new Button { Text = "Run", AutoSize = true };
            run.Click += (s, e) => RunSelected();
            var load = new Button { Text = "Load...", AutoSize = true };
            load.Click += (s, e) => LoadFile();
            var clear = new Button { Text = "Clear", AutoSize = true };
            clear.Click += (s, e) => _list.Items.Clear();
            _list.DoubleClick += (s, e) => RunSelected();

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
            buttons.Controls.AddRange(new Control[] { run, load, clear });
            var ctrl = new UserControl { Tag = "Advanced commands", Name = "AdvancedCommands", Size = new System.Drawing.Size(400, 300) };
            ctrl.Controls.Add(_list);
            ctrl.Controls.Add(buttons);
            Control = ctrl;
        }

        public void AddCommand(IEnumerable<string> lines)
        {
            foreach (var line in lines)
            {
                var l = line.Trim();
                if (l.Length == 0 || l.StartsWith("//")) continue;
                _list.Items.Add(l);
            }
        }

        public void AddCommand(StringReader sr)
        {
            var lines = new List<string>();
            string line;
            while ((line = sr.ReadLine()) != null) lines.Add(line);
            AddCommand(lines);
        }

        /// <summary>Hands the selected lines, one per line, to ExecCmd.</summary>
        private void RunSelected()
        {
            if (_list.SelectedItems.Count == 0) return;
            ExecCmd?.Invoke(string.Join(Environment.NewLine, _list.SelectedItems.Cast<string>()));
        }

        public void DockAdvancedCommands()
        {
            DockExpertControls?.Invoke(Control);
        }

        public void Show()
        {
            if (DockExpertControls != null)
            {
                DockAdvancedCommands();
                return;
            }

            if (_form == null || _form.IsDisposed)
            {
                _form = new Form { Text = (string)Control.Tag, Size = Control.Size, ShowInTaskbar = false };
                // Closing only hides the window, so the control and its list survive.
                _form.FormClosing += (s, e) =>
                {
                    if (e.CloseReason != CloseReason.UserClosing) return;
                    e.Cancel = true;
                    _form.Hide();
                };
                Control.Dock = DockStyle.Fill;
                _form.Controls.Add(Control);
            }
            _form.Show();
            _form.BringToFront();
        }

        private void LoadFile()
        {
            _openFileDialog.Title = "Load commands";
            if (_openFileDialog.ShowDialog() != DialogResult.OK || !File.Exists(_openFileDialog.FileName)) return;
            AddCommand(File.ReadAllLines(_openFileDialog.FileName));
        }
    }
}
