/*
 * Adds histogram counting and statistics, CSV export and context-menu extras to PlotCtrl, all
 * working on the shared _channels dictionary and _lines list. Samples are counted in each
 * channel's Bins (value to count), and RebuildHistos copies the counts into the curve's points.
 * HistoChanged records the pending copy in _histoDirty and either redraws or leaves the redraw to
 * auto refresh. The menu options and commands set here are read when ZgContextMenuBuilder builds
 * the menu.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ZedGraph;

namespace OBDEREN.Controls.Plots
{
    /// <summary>Histograms, CSV export, the context menu and the channel select boxes.</summary>
    public partial class PlotCtrl
    {
        /// <summary>
        /// Commands in the order added; each becomes one item of the context menu.
        /// </summary>
        private readonly List<KeyValuePair<string, Action>> _commands = new List<KeyValuePair<string, Action>>();
        /// <summary>
        /// All start false. The Remove methods set the first three to leave items out, the export
        /// method sets the last, and nothing here sets any of them back.
        /// </summary>
        private bool _noChannelsItem, _noTrackersItem, _noThreshItem, _exportItem;

        /// <summary>Replaces the histogram's samples.</summary>
        public void UpdateHisto(string key, IEnumerable<int> values)
        {
            // An unknown key is ignored.
            if (!_channels.TryGetValue(key, out var ch)) return;
            // Old counts are dropped, then repeats are counted: values 3, 3, 5 give bins {3: 2, 5:
            // 1}.
            ch.Bins.Clear();
            foreach (var v in values) AddToBin(ch, v);
            HistoChanged();
        }

        /// <summary>Adds one sample to the histogram.</summary>
        public void UpdateHisto(string key, int value)
        {
            if (!_channels.TryGetValue(key, out var ch)) return;
            AddToBin(ch, value);
            HistoChanged();
        }

        private static void AddToBin(Channel ch, int v)
        {
            // For a value not seen yet, n stays 0, so its bin becomes 1.
            ch.Bins.TryGetValue(v, out var n);
            ch.Bins[v] = n + 1;
        }

        private void HistoChanged()
        {
            _histoDirty = true;
            // When auto refresh updates the plot model, only _dirty is set and the redraw waits
            // for the refresh, so adding samples one at a time does not redraw on every call.
            // Otherwise Changed redraws at once.
            if (UpdatePlotModelOnAutoRefresh && EnableAutoRefresh)
                _dirty = true;
            else
                Changed();
        }

        private void RebuildHistos()
        {
            foreach (var ch in _channels.Values.Where(c => c.Type == LineSeriesType.Histo))
            {
                var pts = (PointPairList)ch.Curve.Points;
                pts.Clear();
                // Each bin becomes one point, with the value as X and its count as Y.
                foreach (var b in ch.Bins) pts.Add(b.Key, b.Value);
            }
            _histoDirty = false;
        }

        /// <summary>
        /// Count, mean, standard deviation (n - 1), min and max of each histogram, shown in the
        /// plot's corner; returns the text shown.
        /// </summary>
        public string HistoStatistics(string[] keys)
        {
            var lines = new List<string>();
            foreach (var key in keys)
            {
                // Unknown or hidden channels are left out entirely; visible empty ones show "no
                // data".
                if (!_channels.TryGetValue(key, out var ch) || !ch.Curve.IsVisible) continue;
                long n = ch.Bins.Values.Sum();
                if (n == 0)
                {
                    lines.Add($"{ch.Title}: no data");
                    continue;
                }
                double sum = 0, sumSq = 0;
                foreach (var b in ch.Bins)
                {
                    // Sums are weighted by bin count and kept in double so large products do not
                    // overflow int.
                    sum += (double)b.Key * b.Value;
                    sumSq += (double)b.Key * b.Key * b.Value;
                }
                var mean = sum / n;
                // Sample variance is computed as (sumSq - n·mean²)/(n - 1), clamped at 0 against
                // rounding. Bins {2: 1, 4: 1} give n=2, mean 3 and variance (20 - 18)/1 = 2, so sd
                // ≈ 1.414; with n=1, sd is 0.
                var sd = n > 1 ? Math.Sqrt(Math.Max(0, (sumSq - n * mean * mean) / (n - 1))) : 0;
                lines.Add(string.Format(CultureInfo.InvariantCulture, "{0}: n={1} mean={2:0.###} sd={3:0.###} min={4} max={5}",
                    ch.Title, n, mean, sd, ch.Bins.Keys.First(), ch.Bins.Keys.Last()));
            }
            _statistics.Text = string.Join("\n", lines);
            // The corner text is hidden when no channel produced a line.
            _statistics.IsVisible = lines.Count > 0;
            Changed();
            return _statistics.Text;
        }

        public void AddCommand(string text, Action action)
        {
            _commands.Add(new KeyValuePair<string, Action>(text, action));
        }

        public void RemoveChannelsMenuItem() => _noChannelsItem = true;
        public void RemoveTrackersMenuItem() => _noTrackersItem = true;
        public void RemoveThreshhMenuItem() => _noThreshItem = true;

        public void AddExportAllContextMenuEntry() => _exportItem = true;

        private void ZgContextMenuBuilder(ZedGraphControl sender, ContextMenuStrip menuStrip, Point mousePt, ZedGraphControl.ContextMenuObjectState objState)
        {
            menuStrip.Items.Add(new ToolStripSeparator());
            if (!_noChannelsItem && _channels.Count > 0)
            {
                var mi = new ToolStripMenuItem("Channels");
                foreach (var ch in _channels.Values)
                {
                    var c = ch;
                    var sub = new ToolStripMenuItem(c.Title) { Checked = c.Curve.IsVisible };
                    // Visibility is read when the item is clicked, so the item flips the channel's
                    // current state.
                    sub.Click += (s, e) => SetChannelVisibility(c.Key, !c.Curve.IsVisible);
                    mi.DropDownItems.Add(sub);
                }
                menuStrip.Items.Add(mi);
            }
            // The Trackers and Thresholds items appear only when at least one line of that kind
            // exists.
            if (!_noTrackersItem && _lines.Any(l => l.IsTrack))
                menuStrip.Items.Add(LinesVisibleItem("Trackers", true));
            if (!_noThreshItem && _lines.Any(l => !l.IsTrack))
                menuStrip.Items.Add(LinesVisibleItem("Thresholds", false));
            foreach (var cmd in _commands)
            {
                var a = cmd.Value;
                menuStrip.Items.Add(cmd.Key, null, (s, e) => a());
            }
            if (_exportItem)
                menuStrip.Items.Add("Export all to CSV...", null, (s, e) => ExportAllDialog());
        }

        private ToolStripMenuItem LinesVisibleItem(string text, bool tracks)
        {
            // The lines are captured when the menu is built. The item is checked if any of them is
            // visible; a click hides all of them then, otherwise it shows all. With two trackers
            // and one visible, a click hides both.
            var lines = _lines.Where(l => l.IsTrack == tracks).ToList();
            var mi = new ToolStripMenuItem(text) { Checked = lines.Any(l => l.Curve.IsVisible) };
            mi.Click += (s, e) =>
            {
                var show = !mi.Checked;
                foreach (var l in lines)
                    l.Curve.IsVisible = show;
                Changed();
            };
            return mi;
        }

        private void ExportAllDialog()
        {
            using (var dlg = new SaveFileDialog { Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*", DefaultExt = "csv", Title = "Export all channels" })
            {
                // Cancelling the dialog writes nothing.
                if (dlg.ShowDialog() != DialogResult.OK) return;
                ExportAll(dlg.FileName);
            }
        }

        /// <summary>
        /// Writes every channel as two columns, "key_x" and "key" (key through
        /// CSVExportKeyManipulation), one point a row; shorter channels leave empty cells.
        /// </summary>
        internal void ExportAll(string path)
        {
            var chans = _channels.Values.ToList();
            // Pending histogram samples are copied to the curves first, so the export matches
            // Bins.
            if (_histoDirty) RebuildHistos();
            using (var sw = new StreamWriter(path))
            {
                // Each channel gives two header names: key "ch1" becomes "ch1_x,ch1". When
                // CSVExportKeyManipulation is unset or returns null, the plain key is used.
                sw.WriteLine(string.Join(",", chans.Select(c => CSVExportKeyManipulation?.Invoke(c.Key) ?? c.Key)
                    .SelectMany(k => new[] { k + "_x", k })));
                // The row count is the longest channel's point count; with no channels, only an
                // empty header line is written.
                var rows = chans.Count == 0 ? 0 : chans.Max(c => c.Curve.Points.Count);
                for (var i = 0; i < rows; i++)
                    sw.WriteLine(string.Join(",", chans.SelectMany(c => i < c.Curve.Points.Count
                        ? new[] { c.Curve.Points[i].X.ToString("R", CultureInfo.InvariantCulture), c.Curve.Points[i].Y.ToString("R", CultureInfo.InvariantCulture) }
                        : new[] { "", "" })));
            }
        }

        /// <summary>
        /// A text box above the plot with completion from names; Enter calls onSelect with the
        /// text, a refused name stays red until one is accepted.
        /// </summary>
        public void AddChannelSelectTextBox(string key, Func<string, bool> onSelect, string[] names)
        {
            // The box starts with the channel's title when the key exists, otherwise empty.
            var tb = new TextBox
            {
                Width = 150,
                Text = _channels.TryGetValue(key, out var ch) ? ch.Title : "",
                AutoCompleteMode = AutoCompleteMode.SuggestAppend,
                AutoCompleteSource = AutoCompleteSource.CustomSource
            };
            tb.AutoCompleteCustomSource.AddRange(names);
            tb.KeyDown += (s, e) =>
            {
                if (e.KeyCode != Keys.Enter) return;
                // Enter is not passed on to the box as input. The box turns red when onSelect
                // refuses the text and back to the window colour when it accepts.
                e.SuppressKeyPress = true;
                tb.BackColor = onSelect(tb.Text.Trim()) ? SystemColors.Window : Color.Red;
            };
            _topPanel.Controls.Add(new System.Windows.Forms.Label { Text = key + ":", AutoSize = true, Margin = new Padding(3, 6, 0, 0) });
            _topPanel.Controls.Add(tb);
            // The top panel is made visible so the label and box appear above the plot.
            _topPanel.Visible = true;
        }
    }
}
