/*
 * Draws keyed curves on a ZedGraph pane and lets the user drag horizontal limit lines.
 * SetOrAddAxis maps string keys onto the pane's one x axis or onto its left and right y-axis
 * lists. SetOrAddChannel creates a curve per key and binds it to a y axis through SetChannelYAxis.
 * The UpdateChannel overloads append points. Most mutators end in Changed, which either redraws at
 * once or, with EnableAutoRefresh, marks the plot dirty for the 250 ms timer. RefreshPlot
 * stretches every threshold and track line over its channel's x range before recomputing axes. The
 * mouse handlers move the nearest threshold line and raise ThresholdUpdateEvent when it is
 * dropped.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using ZedGraph;

[assembly: InternalsVisibleTo("Tests")]

namespace OBDEREN.Controls.Plots
{
    /// <summary>
    /// Carries the key and final value of a threshold line the user has just released.
    /// </summary>
    public class ThresholdUpdateEventArgs : EventArgs
    {
        public ThresholdUpdateEventArgs(string key, double val)
        {
            Key = key;
            Val = val;
        }

        public string Key { get; }
        public double Val { get; }
    }

    /// <summary>
    /// A ZedGraph plot with keyed axes and channels: values over time (seconds since TimeOffset),
    /// x/y pairs, sample runs and histograms; horizontal threshold lines the user drags (the drop
    /// raises ThresholdUpdateEvent) and track lines that follow values (UpdateTrackThreshold).
    /// All "Bottom" axes share the pane's one x axis; "Left" and "Right" axes are y axes.
    /// </summary>
    public partial class PlotCtrl : UserControl
    {
        public enum ThreshSel
        {
            /// <summary>Lines labelled with their keys.</summary>
            Default,
            /// <summary>Lines labelled "min" and "max" after the channel title.</summary>
            MaxMin
        }

        /// <summary>
        /// Horizontal puts the axis on the pane's x axis even when position is not "Bottom".
        /// </summary>
        public enum AxisType
        {
            Linear,
            Horizontal
        }

        /// <summary>
        /// Histo channels are drawn as stick curves instead of plain lines.
        /// </summary>
        public enum LineSeriesType
        {
            Value,
            Histo
        }

        public enum ZoomType
        {
            TimeAndYAxis
        }

        public delegate string CSVExportKeyManipulationDelegate(string key);

        /// <summary>
        /// Several keys may share one Axis: every x key uses Pane.XAxis. Index is the position in
        /// YAxisList or Y2AxisList and is what curves store as YAxisIndex.
        /// </summary>
        private class AxisInfo
        {
            public string Key, Title, Unit;
            public bool IsX, IsY2;
            public int Index;
            public Axis Axis;
        }

        /// <summary>
        /// XKey is only recorded; the curve is placed by YKey alone.
        /// </summary>
        private class Channel
        {
            public string Key, Title, XKey, YKey;
            public LineSeriesType Type;
            public LineItem Curve;
            public bool XPan, YPan;
            public readonly SortedDictionary<int, long> Bins = new SortedDictionary<int, long>();
        }

        /// <summary>
        /// A null Value means the line has no points and cannot be grabbed with the mouse.
        /// </summary>
        private class HLine
        {
            public string Key, Label;
            public Channel Channel;
            public bool IsTrack;
            public double? Value;
            public LineItem Curve;
        }

        /// <summary>
        /// A channel takes the colour at its key's position in _channels modulo 8, so the ninth
        /// channel wraps back to Blue.
        /// </summary>
        private static readonly Color[] Palette =
        {
            Color.Blue, Color.Red, Color.Green, Color.DarkOrange, Color.Purple, Color.Brown, Color.Teal, Color.Magenta
        };

        /// <summary>
        /// Internal so tests can reach the ZedGraph control and drive the mouse handlers directly.
        /// </summary>
        internal readonly ZedGraphControl Zg;
        private GraphPane Pane => Zg.GraphPane;
        private readonly Dictionary<string, AxisInfo> _axes = new Dictionary<string, AxisInfo>();
        private readonly Dictionary<string, Channel> _channels = new Dictionary<string, Channel>();
        private readonly List<HLine> _lines = new List<HLine>();
        private readonly FlowLayoutPanel _topPanel = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Visible = false };
        private readonly Timer _timer = new Timer { Interval = 250 };
        private readonly TextObj _indicator;
        private readonly TextObj _statistics;
        /// <summary>
        /// _dirty is set by Changed and cleared by RefreshPlot, so the timer only redraws when
        /// something changed since the last redraw.
        /// </summary>
        private bool _dirty, _histoDirty;
        /// <summary>
        /// Set between mouse down and mouse up; UpdateTrackThreshold skips it so incoming values
        /// don't fight the user's drag.
        /// </summary>
        private HLine _dragged;

        public event EventHandler<ThresholdUpdateEventArgs> ThresholdUpdateEvent;

        public PlotCtrl()
        {
            Zg = new ZedGraphControl { Dock = DockStyle.Fill, IsShowPointValues = true };
            Pane.Title.IsVisible = false;
            Pane.XAxis.Title.Text = "";
            Pane.YAxis.Title.Text = "";
            Pane.XAxis.MajorGrid.IsVisible = true;
            Pane.YAxis.MajorGrid.IsVisible = true;
            Pane.Legend.Position = LegendPos.Top;
            // Panning stays off until some channel asks for it through SetXAxisPan or SetYAxisPan.
            Zg.IsEnableHPan = false;
            Zg.IsEnableVPan = false;

            // The indicator dot is hidden until PlotIndicator is first called.
            _indicator = new TextObj("\u25CF", 0.99, 0.01, CoordType.ChartFraction, AlignH.Right, AlignV.Top) { IsVisible = false, ZOrder = ZOrder.A_InFront };
            _indicator.FontSpec.Border.IsVisible = false;
            _indicator.FontSpec.Fill.IsVisible = false;
            _statistics = new TextObj("", 0.01, 0.01, CoordType.ChartFraction, AlignH.Left, AlignV.Top) { IsVisible = false, ZOrder = ZOrder.A_InFront };
            _statistics.FontSpec.Size = 9;
            _statistics.FontSpec.StringAlignment = StringAlignment.Near;
            Pane.GraphObjList.Add(_indicator);
            Pane.GraphObjList.Add(_statistics);

            // Each handler returns true when it handled the event, which stops ZedGraph's own zoom
            // or pan for that mouse action.
            Zg.MouseDownEvent += ZgMouseDown;
            Zg.MouseMoveEvent += ZgMouseMove;
            Zg.MouseUpEvent += ZgMouseUp;
            Zg.ContextMenuBuilder += ZgContextMenuBuilder;
            _timer.Tick += (s, e) => OnTimerTick();

            // WinForms docks later-added controls first, so the top panel takes its strip before
            // the graph fills the rest.
            Controls.Add(Zg);
            Controls.Add(_topPanel);
            TimeOffset = DateTimeOffset.Now;
        }

        /// <summary>Time zero of the time axes.</summary>
        public DateTimeOffset TimeOffset { get; set; }

        public int ChannelCount => _channels.Count;

        /// <summary>Redraws on a timer (with the histogram and statistics work when asked) instead of on every update.</summary>
        public bool EnableAutoRefresh
        {
            get => _timer.Enabled;
            set => _timer.Enabled = value;
        }

        /// <summary>Histogram curves are rebuilt on the refresh timer only.</summary>
        public bool UpdatePlotModelOnAutoRefresh { get; set; }

        /// <summary>The histogram statistics are recalculated on every refresh tick.</summary>
        public bool UpdateStatisticsOnAutoRefresh { get; set; }

        public CSVExportKeyManipulationDelegate CSVExportKeyManipulation { get; set; }

        public void SetOrAddAxis(string title, string unit, string key, string position = null, AxisType axisType = AxisType.Linear, string format = null)
        {
            // Axis kind is fixed when a key is first added; a later call with another position
            // only changes title, unit and format.
            var isX = position == "Bottom" || axisType == AxisType.Horizontal;
            var isY2 = position == "Right";
            if (!_axes.TryGetValue(key, out var ai))
            {
                ai = new AxisInfo { Key = key, IsX = isX, IsY2 = isY2 };
                if (isX)
                    ai.Axis = Pane.XAxis;
                else
                {
                    // Copies of the pane's current y lists, used to tell whether a pre-existing
                    // axis is still free.
                    var list = isY2 ? Pane.Y2AxisList.Cast<Axis>().ToList() : Pane.YAxisList.Cast<Axis>().ToList();
                    // The pane's first left and right axes are taken before new ones are added.
                    var used = _axes.Values.Count(a => !a.IsX && a.IsY2 == isY2);
                    // The pane starts with one left and one right axis. The first left key gets
                    // index 0, and a second left key makes AddYAxis return index 1.
                    ai.Index = used < list.Count ? used : isY2 ? Pane.AddY2Axis("") : Pane.AddYAxis("");
                    ai.Axis = isY2 ? (Axis)Pane.Y2AxisList[ai.Index] : Pane.YAxisList[ai.Index];
                    // Made visible because the pane's right axis starts hidden.
                    ai.Axis.IsVisible = true;
                    ai.Axis.MajorTic.IsOpposite = false;
                    ai.Axis.MinorTic.IsOpposite = false;
                    ai.Axis.Scale.Align = AlignP.Inside;
                }
                _axes[key] = ai;
            }
            ai.Title = title;
            ai.Unit = unit;
            if (!string.IsNullOrEmpty(format)) ai.Axis.Scale.Format = format;
            // The title joins every key on the same axis. Two bottom keys titled "Time" with unit
            // "s" and "Index" with no unit give "Time [s] / Index".
            ai.Axis.Title.Text = string.Join(" / ", _axes.Values.Where(a => a.Axis == ai.Axis)
                .Select(a => string.IsNullOrEmpty(a.Unit) ? a.Title : $"{a.Title} [{a.Unit}]"));
            Changed();
        }

        public void SetOrAddChannel(string title, string key, string yAxisKey, string xAxisKey)
        {
            SetOrAddChannel(title, key, yAxisKey, xAxisKey, LineSeriesType.Value);
        }

        public void SetOrAddChannel(string title, string key, string yAxisKey, string xAxisKey, LineSeriesType type)
        {
            if (!_channels.TryGetValue(key, out var ch))
            {
                ch = new Channel { Key = key };
                _channels[key] = ch;
            }
            // The curve is rebuilt only when missing or when the type changes, and it keeps its
            // points. The new curve goes to the end of CurveList, so it is drawn above the others.
            if (ch.Curve == null || ch.Type != type)
            {
                var color = Palette[_channels.Keys.ToList().IndexOf(key) % Palette.Length];
                var points = ch.Curve?.Points as PointPairList ?? new PointPairList();
                if (ch.Curve != null) Pane.CurveList.Remove(ch.Curve);
                ch.Curve = type == LineSeriesType.Histo
                    ? Pane.AddStick(title, points, color)
                    : Pane.AddCurve(title, points, color, SymbolType.None);
                ch.Type = type;
            }
            ch.Title = title;
            ch.Curve.Label.Text = title;
            ch.XKey = xAxisKey;
            // Binds the new curve to its axis and triggers the redraw.
            SetChannelYAxis(key, yAxisKey);
        }

        public void SetChannelYAxis(string key, string yAxisKey)
        {
            if (!_channels.TryGetValue(key, out var ch)) return;
            ch.YKey = yAxisKey;
            // An unknown or x-axis key leaves the curve on its current axis while YKey still
            // records the key.
            if (_axes.TryGetValue(yAxisKey, out var ai) && !ai.IsX)
            {
                ch.Curve.IsY2Axis = ai.IsY2;
                ch.Curve.YAxisIndex = ai.Index;
                // Attached threshold and track lines follow the channel to its new axis.
                foreach (var l in _lines.Where(l => l.Channel == ch))
                {
                    l.Curve.IsY2Axis = ai.IsY2;
                    l.Curve.YAxisIndex = ai.Index;
                }
            }
            Changed();
        }

        public void SetChannelVisibility(string key, bool visible)
        {
            if (!_channels.TryGetValue(key, out var ch)) return;
            ch.Curve.IsVisible = visible;
            ch.Curve.Label.IsVisible = visible;
            Changed();
        }

        public void SetXAxisPan(string key, bool enable)
        {
            if (!_channels.TryGetValue(key, out var ch)) return;
            ch.XPan = enable;
            // Panning is one setting for the whole control, on while any channel asks for it; no
            // redraw is triggered.
            Zg.IsEnableHPan = _channels.Values.Any(c => c.XPan);
        }

        public void SetYAxisPan(string key, bool enable)
        {
            if (!_channels.TryGetValue(key, out var ch)) return;
            ch.YPan = enable;
            Zg.IsEnableVPan = _channels.Values.Any(c => c.YPan);
        }

        /// <summary>Two lines the user can drag, on the channel's y axis.</summary>
        public void SetOrAddThreshold(string key, string minKey, string maxKey, ThreshSel sel)
        {
            if (!_channels.TryGetValue(key, out var ch)) return;
            AddLine(ch, minKey, sel == ThreshSel.MaxMin ? ch.Title + " min" : minKey, false);
            AddLine(ch, maxKey, sel == ThreshSel.MaxMin ? ch.Title + " max" : maxKey, false);
        }

        /// <summary>Two lines that follow values given to UpdateTrackThreshold.</summary>
        public void SetOrAddTrack(string key, string minKey, string maxKey)
        {
            if (!_channels.TryGetValue(key, out var ch)) return;
            AddLine(ch, minKey, minKey, true);
            AddLine(ch, maxKey, maxKey, true);
        }

        private void AddLine(Channel ch, string key, string label, bool isTrack)
        {
            // Lines are identified by key, channel and kind, so a threshold and a track with the
            // same key can coexist. Re-adding only relabels the line.
            var line = _lines.FirstOrDefault(l => l.Key == key && l.Channel == ch && l.IsTrack == isTrack);
            if (line == null)
            {
                line = new HLine { Key = key, Channel = ch, IsTrack = isTrack };
                // New lines start without a Value, so a threshold can be dragged only after
                // UpdateTrackThreshold has given it one.
                line.Curve = Pane.AddCurve(label, new PointPairList(), ch.Curve.Color, SymbolType.None);
                line.Curve.Line.Style = isTrack ? DashStyle.Dot : DashStyle.Dash;
                line.Curve.Line.Width = isTrack ? 1 : 2;
                // Copies the channel's current axis; SetChannelYAxis keeps it in step later.
                line.Curve.IsY2Axis = ch.Curve.IsY2Axis;
                line.Curve.YAxisIndex = ch.Curve.YAxisIndex;
                // Kept out of the legend; hovering a line shows its label.
                line.Curve.Label.IsVisible = false;
                _lines.Add(line);
            }
            line.Label = label;
            line.Curve.Label.Text = label;
            Changed();
        }

        /// <summary>Moves every threshold and track line named key to value (not a line being dragged).</summary>
        public void UpdateTrackThreshold(string key, double value)
        {
            // Matches by key across all channels and both kinds of line.
            foreach (var line in _lines.Where(l => l.Key == key && l != _dragged))
                line.Value = value;
            Changed();
        }

        public void UpdateChannel(string key, double y, double x)
        {
            if (!_channels.TryGetValue(key, out var ch)) return;
            ch.Curve.AddPoint(x, y);
            Changed();
        }

        public void UpdateChannel(string key, double y, DateTime time)
        {
            UpdateChannel(key, y, SecondsOf(time));
        }

        /// <summary>
        /// Appends a run of samples sampleTime apart that ends now, or right after the channel's
        /// last point when that is later.
        /// </summary>
        public void UpdateChannel(string key, IEnumerable<double> values, double sampleTime)
        {
            if (!_channels.TryGetValue(key, out var ch)) return;
            var vals = values.ToList();
            // With 4 values, sampleTime 0.5 and now at 100 s, the run starts at 98.5 and ends at
            // 100. An empty run adds nothing.
            var x = SecondsOf(DateTime.Now) - (vals.Count - 1) * sampleTime;
            var pts = ch.Curve.Points;
            // If the last point is at 99, the run instead starts at 99.5, so x never goes
            // backwards or repeats.
            if (pts.Count > 0 && pts[pts.Count - 1].X + sampleTime > x)
                x = pts[pts.Count - 1].X + sampleTime;
            foreach (var v in vals)
            {
                ch.Curve.AddPoint(x, v);
                x += sampleTime;
            }
            Changed();
        }

        /// <summary>
        /// The DateTimeOffset constructor takes the local offset for local or unspecified times and
        /// zero for UTC ones.
        /// </summary>
        private double SecondsOf(DateTime time) => (new DateTimeOffset(time) - TimeOffset).TotalSeconds;

        /// <summary>Shows the indicator dot: green for true, grey for false.</summary>
        public void PlotIndicator(bool value)
        {
            _indicator.IsVisible = true;
            _indicator.FontSpec.FontColor = value ? Color.LimeGreen : Color.Gray;
            Changed();
        }

        /// <summary>Drops all points and histogram data and sets the time zero to now.</summary>
        public void ClearAll()
        {
            foreach (var ch in _channels.Values)
            {
                ((PointPairList)ch.Curve.Points).Clear();
                ch.Bins.Clear();
            }
            _statistics.IsVisible = false;
            // Later samples are timed from this new zero, so the time axis restarts near 0.
            TimeOffset = DateTimeOffset.Now;
            Changed();
        }

        public void ZoomFit(ZoomType zoomType)
        {
            // The zoomType argument is not read: the x axis and all y axes return to automatic
            // range.
            foreach (var axis in new Axis[] { Pane.XAxis }.Concat(Pane.YAxisList).Concat(Pane.Y2AxisList))
            {
                axis.Scale.MinAuto = true;
                axis.Scale.MaxAuto = true;
            }
            RefreshPlot(true);
        }

        private void Changed()
        {
            _dirty = true;
            // Without auto refresh, every change redraws immediately.
            if (!EnableAutoRefresh) RefreshPlot(false);
        }

        private void OnTimerTick()
        {
            if (UpdateStatisticsOnAutoRefresh && _channels.Values.Any(c => c.Type == LineSeriesType.Histo))
                HistoStatistics(_channels.Values.Where(c => c.Type == LineSeriesType.Histo).Select(c => c.Key).ToArray());
            if (_dirty) RefreshPlot(false);
        }

        /// <summary>Brings histogram curves and line extents up to date and redraws; axisChange recomputes the scales.</summary>
        internal void RefreshPlot(bool axisChange)
        {
            if (_histoDirty) RebuildHistos();
            foreach (var line in _lines)
                UpdateLineExtent(line);
            // Scale recomputation runs only when forced or when data changed, so idle timer ticks
            // only invalidate.
            if (axisChange || _dirty) Zg.AxisChange();
            _dirty = false;
            Zg.Invalidate();
        }

        /// <summary>A line spans the x range of its channel's points (or the x scale when the channel has none).</summary>
        private void UpdateLineExtent(HLine line)
        {
            var pts = (PointPairList)line.Curve.Points;
            pts.Clear();
            if (line.Value == null) return;
            var cp = line.Channel.Curve.Points;
            // A channel with no points falls back to the x axis's current scale range.
            double min = Pane.XAxis.Scale.Min, max = Pane.XAxis.Scale.Max;
            if (cp.Count > 0)
            {
                // Scans every point because samples may arrive out of x order through the x/y
                // overload.
                min = double.MaxValue;
                max = double.MinValue;
                for (var i = 0; i < cp.Count; i++)
                {
                    min = Math.Min(min, cp[i].X);
                    max = Math.Max(max, cp[i].X);
                }
            }
            // Two points at the same value draw the horizontal line.
            pts.Add(min, line.Value.Value);
            pts.Add(max, line.Value.Value);
        }

        private Axis YAxisOf(CurveItem curve) =>
            curve.IsY2Axis ? (Axis)Pane.Y2AxisList[curve.YAxisIndex] : Pane.YAxisList[curve.YAxisIndex];

        internal bool ZgMouseDown(ZedGraphControl sender, MouseEventArgs e)
        {
            // Only left clicks inside the chart area can start a drag.
            if (e.Button != MouseButtons.Left || !Pane.Chart.Rect.Contains(e.Location)) return false;
            // Picks the visible threshold with a value whose pixel row is nearest the click,
            // within 5 pixels. With lines at rows 100 and 104 and a click at 103, the distances
            // are 3 and 1, so the second line wins. Track lines are excluded.
            _dragged = _lines.Where(l => !l.IsTrack && l.Value != null && l.Curve.IsVisible)
                .Select(l => new { l, d = Math.Abs(YAxisOf(l.Curve).Scale.Transform(l.Value.Value) - e.Y) })
                .Where(a => a.d <= 5).OrderBy(a => a.d).Select(a => a.l).FirstOrDefault();
            return _dragged != null;
        }

        internal bool ZgMouseMove(ZedGraphControl sender, MouseEventArgs e)
        {
            if (_dragged == null) return false;
            // Converts the mouse row back to a value on the line's own y axis.
            _dragged.Value = YAxisOf(_dragged.Curve).Scale.ReverseTransform(e.Y);
            UpdateLineExtent(_dragged);
            // Invalidates without AxisChange, so the scale stays fixed while dragging.
            Zg.Invalidate();
            return true;
        }

        internal bool ZgMouseUp(ZedGraphControl sender, MouseEventArgs e)
        {
            if (_dragged == null) return false;
            // Takes the final value from the release position.
            ZgMouseMove(sender, e);
            var line = _dragged;
            // Cleared before raising the event, so a handler calling UpdateTrackThreshold can move
            // this line again.
            _dragged = null;
            ThresholdUpdateEvent?.Invoke(this, new ThresholdUpdateEventArgs(line.Key, line.Value.Value));
            return true;
        }

        protected override void Dispose(bool disposing)
        {
            // The timer is disposed explicitly because it is not added to a components container.
            if (disposing) _timer.Dispose();
            base.Dispose(disposing);
        }
    }
}
