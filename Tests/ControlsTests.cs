/*
 * GUI tests for the expert console, the plot, the multimeter, the register grid and the alert
 * panel. They run on one thread, which drives events by calling protected handlers through
 * reflection. WaitFor keeps the message loop pumping, so posted observer callbacks and background
 * results get through before an assertion. WhenModal queues dialog handling on a timer before a
 * menu click opens a modal dialog. Plot and multimeter tests need no device. The grid and alert
 * tests use OnDemoBoardForm, which connects an OBDEREN2947 over a StandIn on its own tty number.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using OBDEREN.ComInterfaces;
using OBDEREN.Controls.Alerts;
using OBDEREN.Controls.Console;
using OBDEREN.Controls.Grids;
using OBDEREN.Controls.Multimeter;
using OBDEREN.Controls.Plots;
using OBDEREN.MixedSignalBoards;
using OBDEREN.MixedSignalDevices;
using OBDEREN.Observables.Messaging;
using OBDEREN.Testbench;
using Xunit;
using Timer = System.Windows.Forms.Timer;

namespace Tests
{
    /// <summary>The console, plot, multimeter and grid controls (run under Xvfb).</summary>
    public class ControlsTests
    {
        /// <summary>
        /// Polls cond every 10 ms for up to ms milliseconds. Application.DoEvents on each pass lets
        /// messages posted to this thread's SynchronizationContext run, since the tests subscribe
        /// with ObserveOn to that context. Fails the test if cond is still false at the end.
        /// </summary>
        private static void WaitFor(Func<bool> cond, int ms = 5000)
        {
            var end = DateTime.Now.AddMilliseconds(ms);
            while (!cond() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            Assert.True(cond(), "condition not reached in time");
        }

        /// <summary>
        /// Calls Control's protected OnKeyDown through reflection, so the control's KeyDown
        /// handlers run as for a real key press, without input focus.
        /// </summary>
        private static void PressKey(Control c, Keys key)
        {
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(c, new object[] { new KeyEventArgs(key) });
        }

        /// <summary>
        /// Raises DoubleClick the same way, through the protected OnDoubleClick.
        /// </summary>
        private static void DoubleClick(Control c)
        {
            typeof(Control).GetMethod("OnDoubleClick", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(c, new object[] { EventArgs.Empty });
        }

        /// <summary>Runs action on the next timer tick, i.e. inside the modal loop a click opens.</summary>
        private static void WhenModal(Func<bool> action)
        {
            // The timer must be started before the click. PerformClick does not return until the
            // dialog closes, so only timer ticks can run inside that modal loop. The action
            // returns false while its dialog is not yet visible, and the next 50 ms tick tries
            // again. The timer is disposed once the action reports success.
            var timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                if (action()) timer.Dispose();
            };
            timer.Start();
        }

        [Fact]
        public void ConsoleRunsCommandsKeepsHistoryFiltersAndLogs()
        {
            // Console.Out is process-wide. It is saved here and restored in finally, so that any
            // redirection made while the console is running does not carry over into later tests.
            var oldOut = System.Console.Out;
            // A GUID-named directory gives this run its own history and log files, and finally
            // deletes it.
            var dir = Path.Combine(Path.GetTempPath(), "ctrltest" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var device = new OBDEREN2947_8_9();
            // No com or board is given. The console commands used here, GetPhyLsb and
            // PublishMessage, are computed or published by the device itself.
            var tb = new Tba<OBDEREN2947_8_9, ComBase, BoardBase>(device, null, null);
            Form form = null;
            try
            {
                form = new Form();
                var console = new ExpertConsole(tb, null) { HistoryFileName = Path.Combine(dir, "hist.txt") };
                form.Controls.Add(console.ConsoleLayoutControl);
                form.Show();
                console.EnableExpert(true);
                // Creating the Form installs a Windows Forms SynchronizationContext on this
                // thread. ObserveOn to it hands every published message to the console writer on
                // the UI thread, in publish order.
                var ctx = SynchronizationContext.Current;
                using (MessagePublisher.AllObservable.ObserveOn(ctx).Subscribe(console.ExpertConsoleWriter))
                {
                    var layout = (ConsoleLayout)console.ConsoleLayoutControl;
                    var output = console.InternalConsoleControl.InternalRichTextBox;

                    // a double-click on the still empty history recalls nothing
                    DoubleClick(layout.TextBoxCommandHistory);
                    Assert.Equal("", layout.TextBoxCommand.Text);

                    // a typed command runs on the worker and its result line shows
                    layout.TextBoxCommand.Text = "device.GetPhyLsb(144)";
                    PressKey(layout.TextBoxCommand, Keys.Return);
                    // Address 144 is 0x090, which the grid test shows as CURRENT1, so its LSB of 1
                    // mA prints as 0.001. Lines are formatted as "hh:mm:ss.fff | type | text".
                    WaitFor(() => output.Text.Contains("device.GetPhyLsb(144) = 0.001"));
                    Assert.Matches(@"\d\d:\d\d:\d\d\.\d{3} \| Info \| device\.GetPhyLsb\(144\) = 0\.001", output.Text);

                    // history: Up recalls, a lone x is not recorded
                    layout.TextBoxCommand.Text = "x";
                    // Up after the "x" line brings back the previous recorded command. This shows
                    // that "x" neither ran into the history box nor displaced the earlier entry.
                    PressKey(layout.TextBoxCommand, Keys.Return);
                    PressKey(layout.TextBoxCommand, Keys.Up);
                    Assert.Equal("device.GetPhyLsb(144)", layout.TextBoxCommand.Text);
                    Assert.DoesNotContain("x", layout.TextBoxCommandHistory.Lines);
                    // a double-click recalls the line under the caret
                    layout.TextBoxCommand.Text = "";
                    // Puts the caret inside the history text, on the line holding the command, so
                    // the double-click picks that line.
                    layout.TextBoxCommandHistory.Select(layout.TextBoxCommandHistory.Text.IndexOf("GetPhyLsb", StringComparison.Ordinal), 0);
                    DoubleClick(layout.TextBoxCommandHistory);
                    Assert.Equal("device.GetPhyLsb(144)", layout.TextBoxCommand.Text);
                    // on the empty line that each command's line break leaves first, nothing is recalled
                    layout.TextBoxCommand.Text = "";
                    layout.TextBoxCommandHistory.Select(0, 0);
                    DoubleClick(layout.TextBoxCommandHistory);
                    Assert.Equal("", layout.TextBoxCommand.Text);

                    // filter: the dialog unchecks the device's sender type
                    device.PublishMessage(MsgType.Info, "device line one");
                    // Waiting for the line makes sure the console has seen a device message before
                    // the filter is changed.
                    WaitFor(() => output.Text.Contains("device line one"));
                    var menu = output.ContextMenu.MenuItems.Cast<MenuItem>().ToList();
                    WhenModal(() =>
                    {
                        var fb = Application.OpenForms.OfType<FilterBox>().FirstOrDefault(f => f.Visible);
                        if (fb == null) return false;
                        // Unchecking the DeviceBase entry is the filter change. Accepting through
                        // the dialog's AcceptButton closes the modal loop that the menu click
                        // opened.
                        fb.FilterClb.SetItemChecked(fb.FilterClb.Items.IndexOf(typeof(DeviceBase)), false);
                        ((Button)fb.AcceptButton).PerformClick();
                        return true;
                    });
                    menu.Single(m => m.Text == "Filter...").PerformClick();

                    // log: "To file" asks for the file name
                    var logPath = Path.Combine(dir, "log.txt");
                    // The private open-file dialog is fetched so its FileName can be preset.
                    // Clicking Open then accepts that path without typing.
                    var ofd = (OpenFileDialog)typeof(ExpertConsole).GetField("_openFileDialog", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(console);
                    ofd.FileName = logPath;
                    WhenModal(() =>
                    {
                        if (!Application.OpenForms.Cast<Form>().Any(f => f.Visible && f.Text == "Open Log File")) return false;
                        // Mono's file dialog: its Open button
                        ((Button)typeof(FileDialog).GetField("openSaveButton", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(ofd)).PerformClick();
                        return true;
                    });
                    menu.Single(m => m.Text == "To file").PerformClick();

                    device.PublishMessage(MsgType.Info, "device line two");
                    device.PublishMessage(MsgType.Warning, "device warning");
                    tb.PublishMessage(MsgType.Info, "bench line");
                    // Messages reach the console in publish order, so once "bench line" is shown
                    // the two device messages before it have been handled. That makes the
                    // DoesNotContain check meaningful. The device filter hides the device's Info
                    // line but not its Warning, and the bench's own line is not affected.
                    WaitFor(() => output.Text.Contains("bench line"));
                    Assert.DoesNotContain("device line two", output.Text);
                    Assert.Contains("Warning | device warning", output.Text);

                    // The log and history files are read only after FileCleanUp, which the test
                    // relies on to have them written out.
                    console.FileCleanUp();
                    // The log file receives the same filtered set as the screen: the warning and
                    // the bench line, but not the hidden device Info line.
                    var log = File.ReadAllText(logPath);
                    Assert.Contains("Warning | device warning", log);
                    Assert.Contains("Info | bench line", log);
                    Assert.DoesNotContain("device line two", log);
                    var hist = File.ReadAllLines(console.HistoryFileName);
                    Assert.Contains("device.GetPhyLsb(144)", hist);
                    Assert.DoesNotContain("x", hist);
                }
            }
            finally
            {
                System.Console.SetOut(oldOut);
                form?.Dispose();
                tb.Dispose();
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// A fixed 640x480 shown form gives the plot's chart area a real size. Pixel and value
        /// conversions through Transform and ReverseTransform depend on that size. The form is
        /// returned so the caller can dispose it.
        /// </summary>
        private static (Form, PlotCtrl) MakePlot()
        {
            var form = new Form { Size = new Size(640, 480) };
            var scope = new Scope { Dock = DockStyle.Fill };
            form.Controls.Add(scope);
            form.Show();
            return (form, scope.PlotControl);
        }

        [Fact]
        public void DraggedThresholdRaisesItsNewValue()
        {
            var (form, p) = MakePlot();
            using (form)
            {
                p.SetOrAddAxis("Time", "s", "t", "Bottom");
                p.SetOrAddAxis("Current", "A", "I", "Left");
                p.SetOrAddChannel("Current 1", "CURRENT1", "I", "t");
                p.SetOrAddThreshold("CURRENT1", "I1Thl", "I1Ths", PlotCtrl.ThreshSel.Default);
                // The first argument is the value and the second the time, so CURRENT1 rises from
                // 0 to 10 A over 1 s. Both thresholds, 2 and 8, lie inside that range.
                p.UpdateChannel("CURRENT1", 0.0, 0.0);
                p.UpdateChannel("CURRENT1", 10.0, 1.0);
                p.UpdateTrackThreshold("I1Ths", 8);
                p.UpdateTrackThreshold("I1Thl", 2);
                // Zoom-fit and Refresh lay out the pane, so the Y axis scale maps values to pixels
                // before it is read below.
                p.ZoomFit(PlotCtrl.ZoomType.TimeAndYAxis);
                p.Zg.Refresh();

                ThresholdUpdateEventArgs got = null;
                p.ThresholdUpdateEvent += (s, e) => got = e;
                var scale = p.Zg.GraphPane.YAxis.Scale;
                var rect = p.Zg.GraphPane.Chart.Rect;
                var x = (int)(rect.Left + rect.Width / 2);
                // The pixel row of the upper threshold line, which is where the press must land to
                // grab it.
                var y8 = (int)Math.Round(scale.Transform(8.0));

                // a press away from both lines is no drag
                Assert.False(p.ZgMouseDown(p.Zg, new MouseEventArgs(MouseButtons.Left, 1, x, (int)scale.Transform(5.0), 0)));
                Assert.True(p.ZgMouseDown(p.Zg, new MouseEventArgs(MouseButtons.Left, 1, x, y8, 0)));
                p.ZgMouseMove(p.Zg, new MouseEventArgs(MouseButtons.Left, 0, x, y8 - 20, 0));
                // Moving does not raise ThresholdUpdateEvent; only the release does.
                Assert.Null(got);
                p.ZgMouseUp(p.Zg, new MouseEventArgs(MouseButtons.Left, 0, x, y8 - 40, 0));

                // Screen y grows downward, so releasing 40 pixels above the line at 8 gives a
                // value above 8. The event carries the dragged threshold's key and the value under
                // the release point.
                Assert.Equal("I1Ths", got.Key);
                Assert.Equal(scale.ReverseTransform(y8 - 40), got.Val, 6);
                Assert.True(got.Val > 8.5);
            }
        }

        [Fact]
        public void CsvExportWritesEveryChannelWithManipulatedKeys()
        {
            var (form, p) = MakePlot();
            using (form)
            {
                p.SetOrAddAxis("Time", "s", "t", "Bottom");
                p.SetOrAddAxis("Volt", "V", "V", "Left");
                p.SetOrAddChannel("A", "Cell_m1", "V", "t");
                p.SetOrAddChannel("B", "Cell_m2", "V", "t");
                // Keys are rewritten only in the CSV header: "Cell_m1" becomes "Cell_1".
                p.CSVExportKeyManipulation = key => key.Replace("_m", "_");
                p.UpdateChannel("Cell_m1", 1.5, 0.0);
                p.UpdateChannel("Cell_m1", 2.5, 0.5);
                p.UpdateChannel("Cell_m2", -1.0, 0.25);
                var path = Path.GetTempFileName();
                try
                {
                    p.ExportAll(path);
                    // Each channel gets an x column and a y column. Cell_m2 has one point and
                    // Cell_m1 has two, so the second row leaves Cell_2's columns empty.
                    Assert.Equal(new[] { "Cell_1_x,Cell_1,Cell_2_x,Cell_2", "0,1.5,0.25,-1", "0.5,2.5,," }, File.ReadAllLines(path));
                }
                finally
                {
                    File.Delete(path);
                }
            }
        }

        [Fact]
        public void HistogramStatistics()
        {
            var (form, p) = MakePlot();
            using (form)
            {
                p.SetOrAddAxis("adc0", "", "x0", "Bottom", PlotCtrl.AxisType.Horizontal);
                p.SetOrAddAxis("n", "", "n");
                p.SetOrAddChannel("ADC1", "h0", "n", "x0", PlotCtrl.LineSeriesType.Histo);
                p.SetOrAddChannel("ADC2", "h1", "n", "x0", PlotCtrl.LineSeriesType.Histo);
                // The array call and the single value make n=8 with sum 40, so mean=5. The squared
                // deviations sum to 32, and 32/7 = 4.571 gives sd 2.138, the n-1 form. A channel
                // without samples reports "no data", and the lines are joined with "\n".
                p.UpdateHisto("h0", new[] { 2, 4, 4, 4, 5, 5, 7 });
                p.UpdateHisto("h0", 9);
                var text = p.HistoStatistics(new[] { "h0", "h1" });
                Assert.Equal("ADC1: n=8 mean=5 sd=2.138 min=2 max=9\nADC2: no data", text);
                // Here the array call replaces the samples rather than adding to them, leaving
                // n=1. With a single sample the sd is reported as 0.
                p.UpdateHisto("h0", new[] { 1 });
                Assert.Equal("ADC1: n=1 mean=1 sd=0 min=1 max=1", p.HistoStatistics(new[] { "h0" }));
            }
        }

        [Fact]
        public void MultimeterShowsUnitPrefixAndDigits()
        {
            using (var mm = new Multimeter { HidePositiveSign = false })
            {
                // A resolution of 100e-6 V sets the shown decimals: 4 in V, so 3.5 gives "+3.5000
                // V". In mV it is 0.1 mV, so -0.01234 V gives "-12.3 mV".
                mm.SetUnit(0, "V", 1, 6, 100e-6);
                mm.Value = 3.5;
                Assert.Equal("+3.5000 V", mm.ValueText);
                mm.Value = -0.01234;
                Assert.Equal("-12.3 mV", mm.ValueText);
                // Min and max are kept across the values set so far, each formatted like
                // ValueText.
                Assert.Equal("min -12.3 mV   max +3.5000 V", mm.MinMaxText);
                mm.HidePositiveSign = true;
                // 40 uV is below the 100 uV resolution, so it shows as 0.0000 V without a smaller
                // prefix. With HidePositiveSign set, no "+" is shown.
                mm.Value = 0.00004;
                Assert.Equal("0.0000 V", mm.ValueText);
                // a second unit: the same charge in Ah
                mm.SetUnit(1, "Ah", 1 / 3600.0, 1, 0.001);
                mm.UnitFormatSelect = 1;
                // Unit 1 scales by 1/3600, so 7200 becomes 2 Ah. A resolution of 0.001 gives three
                // decimals.
                mm.Value = 7200;
                Assert.Equal("2.000 Ah", mm.ValueText);
            }
        }

        [Fact]
        public void GridShowsPublishedValuesAndWritesEdits() => OnDemoBoardForm(41, (device, form) =>
        {
            // MakeGrid returns the grid and, through updateCell, the delegate that writes a value
            // into the row with a given address. The subscription below feeds it only the device's
            // register and atom publications.
            var grid = (DataGridView)new GridCtrl(device, device).MakeGrid(out var updateCell);
            form.Controls.Add(grid);
            form.Show();
            var ctx = SynchronizationContext.Current;
            using (MessagePublisher.AllObservable
                       .Where(o => o.NameType == device.tRegDevice || o.NameType == device.tAtomValues)
                       .ObserveOn(ctx).Subscribe(o => updateCell((int)o.OName, o.OVal)))
            {
                // Column 1 holds the name. The other columns are address, hex value, value and
                // unit.
                DataGridViewRow Row(string name) => grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells[1].Value == name);
                MessagePublisher.Publish(new ObsVal<OBDEREN2947_8_9.Mem2947.Regs, byte>(device, OBDEREN2947_8_9.Mem2947.Regs.MASK1, 0x2A));
                MessagePublisher.Publish(new ObsVal<OBDEREN2947_8_9.Mem2947.AtomValues, double>(device, OBDEREN2947_8_9.Mem2947.AtomValues.CURRENT1, 0.125));
                // CURRENT1 is published after MASK1 and delivered in order, so once its cell shows
                // 0.125 the MASK1 row is already updated.
                WaitFor(() => Row("CURRENT1").Cells[3].Value as string == "0.125");
                // A register row shows its byte in both hex and decimal and has no unit. An atom
                // row leaves the hex cell empty and shows its physical value with its unit.
                Assert.Equal(new object[] { "0x0E8", "MASK1", "0x2A", "42", "" }, Row("MASK1").Cells.Cast<DataGridViewCell>().Select(c => c.Value));
                Assert.Equal(new object[] { "0x090", "CURRENT1", "", "0.125", "A" }, Row("CURRENT1").Cells.Cast<DataGridViewCell>().Select(c => c.Value));

                // edits go to the chip: a register byte, an atom as physical value (read back
                // in steps of its LSB, 1 mA)
                Row("MASK2").Cells[3].Value = "0x15";
                // 0.2504 A is 250.4 LSB of 1 mA. The chip keeps 250, so the row reads back "0.25".
                Row("I1Ths").Cells[3].Value = "0.2504";
                WaitFor(() => Row("I1Ths").Cells[3].Value as string == "0.25" && Row("MASK2").Cells[2].Value as string == "0x15");
                Assert.Equal(0x15, device.GetDictReg((byte)OBDEREN2947_8_9.Mem2947.Regs.MASK2));
            }
        });

        [Fact]
        public void AlertsFollowRegistersAndMaskClickWritesTheChip() => OnDemoBoardForm(40, (device, form) =>
        {
            // AlertAsCheckBox = false makes bit cells show "0"/"1" text, which the Row lookups
            // below compare against.
            var alerts = new Alerts { MaximumRows = 10, AlertAsCheckBox = false };
            form.Controls.Add(alerts);
            form.Show();
            // Setting DeviceAccess builds one grid per column inside the control's first child, so
            // it must happen before the grids are collected.
            alerts.DeviceAccess = device;
            var grids = alerts.Controls[0].Controls.Cast<DataGridView>().ToList();
            // 3 status registers of 8, 8 and 6 bits in columns of at most 10 rows
            Assert.Equal(new[] { 10, 10, 2 }, grids.Select(g => g.Rows.Count));
            DataGridViewRow Row(string bit) => grids.SelectMany(g => g.Rows.Cast<DataGridViewRow>()).Single(r => (string)r.Cells[1].Value == bit);

            MessagePublisher.Publish(new ObsVal<OBDEREN2947_8_9.Mem2947.Regs, byte>(device, OBDEREN2947_8_9.Mem2947.Regs.ALERT1, 0x11));
            // Publishing ALERT1 is enough to update the bit cells. The wait ends when the control
            // has applied the value on the UI thread.
            WaitFor(() => (string)Row("PH").Cells[2].Value == "1");
            Assert.Equal("1", Row("I1H").Cells[2].Value);
            Assert.Equal("0", Row("I1L").Cells[2].Value);

            // clicking VH's mask cell writes MASK1 = 0x40; the device publishes what the chip holds
            var vh = Row("VH");
            // Calls the protected OnCellClick for column 3, VH's mask cell. The cell only turns
            // true after the device publishes the register it read back from the chip.
            typeof(DataGridView).GetMethod("OnCellClick", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(vh.DataGridView, new object[] { new DataGridViewCellEventArgs(3, vh.Index) });
            WaitFor(() => Equals(vh.Cells[3].Value, true));
            Assert.Equal(0x40, device.GetDictReg((byte)OBDEREN2947_8_9.Mem2947.Regs.MASK1));
            Assert.Equal(false, Row("VL").Cells[3].Value);
        });

        /// <summary>Runs test with an OBDEREN2947 connected over the demo board stand-in and a form for the control.</summary>
        private static void OnDemoBoardForm(int tty, Action<OBDEREN2947_8_9, Form> test)
        {
            // Each test passes its own tty number (40 and 41 here). The StandIn is disposed last,
            // after the bench and the form.
            using (var standIn = new StandIn("dc590", tty, "--device", "OBDEREN2947"))
            {
                var device = new OBDEREN2947_8_9();
                var com = new ComDC590();
                // Tba links the device to the DC590 com. The com is opened on the StandIn's port
                // before the test body runs.
                using (new Tba<OBDEREN2947_8_9, ComBase, BoardBase>(device, com, null))
                using (var form = new Form())
                {
                    Assert.True(com.Open(standIn.Port));
                    test(device, form);
                }
            }
        }
    }
}
