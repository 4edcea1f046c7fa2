/*
 * Drives FormMain's menus, views and console through reflection. Member and Get fetch private
 * fields and properties by name, Call runs private methods, and clicks go through PerformClick or
 * the protected Control.OnClick. Each test registers the StandIn objects it needs on numbered
 * ports, starts the form with program arguments, and where needed connects through the setup
 * dialog. Modal dialogs are answered by WhenShown timers armed before the click that opens them.
 * WaitFor pumps the message loop while polling, so the program's asynchronous updates reach the
 * controls before each assertion.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ALVAZA;
using OBDEREN.Common.Forms;
using OBDEREN.Controls.Console;
using OBDEREN.Controls.Multimeter;
using OBDEREN.Controls.Plots;
using OBDEREN.MixedSignalDevices;
using OBDEREN.Observables.Messaging;
using WeifenLuo.WinFormsUI.Docking;
using Xunit;
using Timer = System.Windows.Forms.Timer;

namespace Tests
{
	/// <summary>
	/// The program's menus, views and console through FormMain as Program creates it, against the board
	/// stand-in on /dev/ttyUSB50..59 (run under Xvfb with the ioctl shim preloaded).
	/// </summary>
	public class AlvazaTests : IDisposable
	{
		/// <summary>
		/// Instance members of every visibility, so private fields, properties and methods of
		/// FormMain and its controls can be reached.
		/// </summary>
		private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
		/// <summary>
		/// Every StandIn a test creates; Dispose disposes each one after the form has been closed.
		/// </summary>
		private readonly List<StandIn> _standIns = new List<StandIn>();
		/// <summary>
		/// The form under test; it stays null until Start runs, and Get, Call and Status all read
		/// from it.
		/// </summary>
		private FormMain _form;

		public void Dispose()
		{
			if (_form != null && !_form.IsDisposed)
			{
				// RestartSetsTheArgumentsAndLayoutRoundTrips leaves an Owner set on the form, so
				// it is cleared before Close.
				_form.Owner = null;
				_form.Close();
			}
			_standIns.ForEach(s => s.Dispose());
			MessagePublisher.BlockMessages = false; // the program blocks text messages while no console listens
		}

		#region helpers

		/// <summary>
		/// Walks from the runtime type up through each base class and looks only at members
		/// declared on that class. GetField with NonPublic does not return private members
		/// inherited from a base, so this walk is what finds them. A field wins over a property of
		/// the same name on the same class. A name found on no class throws MissingMemberException.
		/// </summary>
		private static object Member(object o, string name)
		{
			for (Type t = o.GetType(); t != null; t = t.BaseType)
			{
				FieldInfo f = t.GetField(name, Any | BindingFlags.DeclaredOnly);
				if (f != null) return f.GetValue(o);
				PropertyInfo p = t.GetProperty(name, Any | BindingFlags.DeclaredOnly);
				if (p != null) return p.GetValue(o);
			}
			throw new MissingMemberException(name);
		}

		/// <summary>
		/// The cast unboxes value types, as in Get&lt;bool&gt;("_autoUpdateRunning"), and throws
		/// InvalidCastException on a wrong T.
		/// </summary>
		private T Get<T>(string name) => (T)Member(_form, name);

		/// <summary>
		/// Takes the first FormMain method with that name and the same number of parameters,
		/// ignoring their types. A null argument is passed as an element, so Call("x", null, e) has
		/// two arguments. Exceptions thrown inside the method arrive wrapped in
		/// TargetInvocationException.
		/// </summary>
		private object Call(string name, params object[] args) =>
			typeof(FormMain).GetMethods(Any).First(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(_form, args);

		/// <summary>
		/// Polls every 10 ms and runs Application.DoEvents between polls, so timers, Invoke calls
		/// and control updates on the UI thread keep running while the test waits. The condition is
		/// checked once more after the deadline, so one that turns true on the last pass still
		/// passes. The why text is built only for the failure message.
		/// </summary>
		private static void WaitFor(Func<bool> cond, int ms = 15000, Func<string> why = null)
		{
			DateTime end = DateTime.Now.AddMilliseconds(ms);
			while (!cond() && DateTime.Now < end)
			{
				Application.DoEvents();
				Thread.Sleep(10);
			}
			Assert.True(cond(), "condition not reached in time " + why?.Invoke());
		}

		/// <summary>Acts on the first shown form of type T (a dialog's modal loop runs the timer).</summary>
		private static void WhenShown<T>(Action<T> act, Func<T, bool> match = null) where T : Form
		{
			// A Windows Forms timer ticks from the UI thread's message loop, so it fires both
			// during WaitFor's DoEvents and inside a dialog's modal loop.
			var timer = new Timer { Interval = 50 };
			timer.Tick += (s, e) =>
			{
				// Only visible forms count, and match can narrow by title. This lets several
				// watchers wait at once for different dialogs.
				T f = Application.OpenForms.OfType<T>().FirstOrDefault(x => x.Visible && (match == null || match(x)));
				if (f == null) return;
				// The timer is disposed before act runs, so the action runs at most once even if
				// act itself pumps messages.
				timer.Dispose();
				act(f);
			};
			timer.Start();
		}

		/// <summary>
		/// Depth first over the whole control tree, each control before its children.
		/// </summary>
		private static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

		/// <summary>
		/// CheckBox has no PerformClick, so the protected OnClick is invoked by reflection; the
		/// override of the control's own type is the one that runs.
		/// </summary>
		private static void Click(Control c) => typeof(Control).GetMethod("OnClick", Any).Invoke(c, new object[] { EventArgs.Empty });

		private static string Port(int n) => "/dev/ttyUSB" + n;

		private FormMain Start(params string[] args)
		{
			_form = new FormMain(args);
			_form.Show();
			// Get throws while the member doesn't exist; the wait ends once the dock panel has
			// been assigned.
			WaitFor(() => Get<DockPanel>("_dockPanel") != null);
			return _form;
		}

		/// <summary>
		/// Every StandIn gets the device type plus current 1.5 and voltage 12, the values the DC590
		/// test later expects on the meters; extra options are appended after these.
		/// </summary>
		private void StandIn(string protocol, int n, string device = "OBDEREN2947", params string[] opts) =>
			_standIns.Add(new StandIn(protocol, n, new[] { "--device", device, "--current", "1.5", "--voltage", "12" }.Concat(opts).ToArray()));

		/// <summary>Tools > Connect Device with the port chosen in the setup dialog.</summary>
		private void Connect(int n, Action<SetupForm> more = null)
		{
			// Armed before the menu click, because the setup dialog is modal and PerformClick
			// returns only after it closes. Auto-detect is switched off so the chosen port is the
			// one used. The port is added when the list lacks it. more runs after the port is
			// chosen, and setting DialogResult then closes the dialog.
			WhenShown<SetupForm>(f =>
			{
				All(f).OfType<CheckBox>().First(c => c.Text.StartsWith("Auto-detect")).Checked = false;
				var port = All(f).OfType<ComboBox>().First();
				if (!port.Items.Contains(Port(n))) port.Items.Add(Port(n));
				port.SelectedItem = Port(n);
				more?.Invoke(f);
				f.DialogResult = DialogResult.OK;
			});
			Get<ToolStripMenuItem>("setupToolStripMenuItem").PerformClick();
		}

		private string Status => Get<ToolStripStatusLabel>("lableConnected").Text;

		private Multimeter Meter(string view, string name) => Get<MultimeterView>(view).GetMultimeter(name);

		/// <summary>Checks an Auto Read group and closes the menu, which applies it.</summary>
		private void AutoRead(OBDEREN2947_8_9.AutoUpdateGroups group)
		{
			// Clicks the menu item mapped to the group, then calls the drop-down Closing handler
			// directly with CloseCalled in place of a real menu close.
			var dict = Get<Dictionary<ToolStripMenuItem, OBDEREN2947_8_9.AutoUpdateGroups>>("_toolStripAutoUpdateDict");
			dict.First(kv => kv.Value == group).Key.PerformClick();
			Call("autoUpdateMenuDropDowns_Closing", null, new ToolStripDropDownClosingEventArgs(ToolStripDropDownCloseReason.CloseCalled));
		}

		/// <summary>Text of the InfoBox that the action opens (closed with OK).</summary>
		private static string InfoText(Action open)
		{
			// Stays null when no InfoBox appears. Because the box is modal, open() returns only
			// after the watcher has read and closed it.
			string text = null;
			WhenShown<InfoBox>(b =>
			{
				text = All(b).OfType<TextBox>().First().Text;
				b.DialogResult = DialogResult.OK;
			});
			open();
			return text;
		}

		private static int Points(Scope scope, string channel)
		{
			// Reaches through the plot control's private _channels dictionary, keyed by channel
			// name, to the channel's Curve.Points.Count.
			var channels = (IDictionary)Member(scope.PlotControl, "_channels");
			return (int)Member(Member(Member(channels[channel], "Curve"), "Points"), "Count");
		}

		#endregion

		[Fact] // 1, 15
		public void StartShowsTheToolWindowsAndExitDisposes()
		{
			Start("device=OBDEREN2949");
			// The titles come from the private map of controls to their docking tool windows.
			string[] titles = Get<Dictionary<Control, ToolWindow>>("_controlsInsideToolWindows").Values.Select(w => w.Text).ToArray();
			foreach (string t in new[] { "Operation Control", "Status, Alerts, Masks", "EC Plot", "IVPT Plot", "FIFO Plot", "Histogram", "Register Map", "Fast Channel", "Slot 1/2", "Current, Voltage, Power Meter" })
				Assert.Contains(t, titles);
			Assert.Equal("not connected", Status);
			Assert.All(Get<Dictionary<Control, ToolWindow>>("_controlsInsideToolWindows").Values, w => Assert.False(w.IsHidden));

			Get<ToolStripMenuItem>("exitToolStripMenuItem").PerformClick();
			WaitFor(() => _form.IsDisposed);
			// A disposed CompositeDisposable shows that closing through Exit released the form's
			// subscriptions.
			Assert.True(Get<System.Reactive.Disposables.CompositeDisposable>("_compDisp").IsDisposed);
		}

		[Fact] // 2, 3, 4, 5, 8
		public void ConnectOperateAutoReadAndDisconnectOverDC590()
		{
			StandIn("dc590", 50);
			Start("device=OBDEREN2947");
			Connect(50);
			WaitFor(() => Status.StartsWith("Connected via " + Port(50)));
			Assert.True(Get<Control>("alerts").Enabled);

			// continuous measurement from the operation control; the state comes back from the chip
			var ctrl = Get<MainCtrl>("mainOpCtrl");
			Click(All(ctrl).OfType<CheckBox>().First(c => c.Text == "Continuous"));
			// The status label changes only when the state has been read back, so this waits for
			// the chip's answer, not for the click.
			WaitFor(() => All(ctrl).OfType<Label>().Any(l => l.Text.StartsWith("Status: continuous")));

			AutoRead(OBDEREN2947_8_9.AutoUpdateGroups.AAAA);
			// 1.5 A and 12 V are the values each StandIn is started with, within tolerances of
			// 0.01 and 0.05.
			WaitFor(() => Math.Abs(Meter("multimeterIVP0", "Current").Value - 1.5) < 0.01 && Math.Abs(Meter("multimeterIVP0", "Voltage").Value - 12) < 0.05);
			WaitFor(() => Points(Get<Scope>("_plotIvpt"), "CURRENT1") > 1 && Meter("multimeterCET1", "Charge 1").Value > 0);
			// the histogram's default channels (ADC1_Value, ADC2_Value) count the raw values
			var histo = (IDictionary)Member(Get<Scope>("HistoPlot").PlotControl, "_channels");
			WaitFor(() => ((ICollection)Member(histo["h0"], "Bins")).Count > 0 && ((ICollection)Member(histo["h1"], "Bins")).Count > 0);

			// an update time out of range is refused with the allowed range
			string refused = null;
			// "100 s" lies out of range, so the Closing handler must show a form titled "Update
			// time error", which the watcher records and closes.
			WhenShown<Form>(f => { refused = f.Text; f.DialogResult = DialogResult.OK; }, f => f.Text == "Update time error");
			Get<ToolStripTextBox>("updateTimeToolStripTextBox").Text = "100 s";
			Call("autoUpdateMenuDropDowns_Closing", null, new ToolStripDropDownClosingEventArgs(ToolStripDropDownCloseReason.CloseCalled));
			Assert.Equal("Update time error", refused);

			ctrl.Disconnect();
			WaitFor(() => Status == "not connected" && !Get<Control>("alerts").Enabled);
			// Disconnecting also stops auto read.
			Assert.False(Get<bool>("_autoUpdateRunning"));

			// the menu built once more holds each group once, and a click on Enable still toggles it
			Call("MakeAutoUpdateMenu");
			Assert.Equal(Get<OBDEREN2947_8_9>("_obderen294X").AutoUpdateGroupsEnum.Count(), Get<Dictionary<ToolStripMenuItem, OBDEREN2947_8_9.AutoUpdateGroups>>("_toolStripAutoUpdateDict").Count);
			var enable = Get<ToolStripMenuItem>("enableToolStripMenuItem");
			bool wasEnabled = enable.Checked;
			enable.PerformClick();
			Assert.NotEqual(wasEnabled, enable.Checked);
		}

		[Fact] // 2
		public void ConnectOverMunBinIFAndFailedConnectShowsTheDetails()
		{
			StandIn("munbinif", 51, "OBDEREN2949");
			Start("device=OBDEREN2949", "com=MunBinIF");
			Connect(51);
			// The status names both the port and the interface class chosen by com=MunBinIF.
			WaitFor(() => Status.StartsWith("Connected via " + Port(51)) && Status.Contains("ComMunduinoBinIF"));
			Get<MainCtrl>("mainOpCtrl").Disconnect();
			WaitFor(() => Status == "not connected");

			// no board on the port: the retry question is answered No, the details are shown
			string details = null;
			// Both watchers are armed before Connect, which adds a third for the setup dialog.
			// Port 59 has no StandIn, so the connect fails, the retry question is answered No, and
			// the details InfoBox is read.
			WhenShown<Form>(f => f.DialogResult = DialogResult.No, f => f.Text == "Connection failed");
			WhenShown<InfoBox>(b => { details = All(b).OfType<TextBox>().First().Text; b.DialogResult = DialogResult.OK; });
			Connect(59);
			WaitFor(() => details != null);
			Assert.Contains("Error Details", details);
			Assert.Contains(Port(59), details);
			Assert.Equal("not connected", Status);
		}

		[Fact] // 6, 7, 8 (ARA over I2C), 10, 14
		public void HistogramThresholdAraTbcAndReports()
		{
			StandIn("dc590", 52);
			Start();
			// I2C is picked in the setup dialog's mode combo, and the status must then name it.
			Connect(52, f => All(f).OfType<ComboBox>().First(c => c.Items.Contains("I2C")).SelectedItem = "I2C");
			WaitFor(() => Status.StartsWith("Connected") && Status.Contains("I2C"));

			Button ara = All(Get<MainCtrl>("mainOpCtrl")).OfType<Button>().First(b => b.Text == "ARA");
			Assert.True(ara.Enabled);
			ara.PerformClick();
			WaitFor(() => All(Get<MainCtrl>("mainOpCtrl")).OfType<Label>().Any(l => l.Text == "No slave response!"));

			// An unknown register name is refused with false, while "I2" is accepted.
			Assert.False((bool)Call("HistoSetChannel", "NoSuchRegister", 1));
			Assert.True((bool)Call("HistoSetChannel", "I2", 1));

			// a dropped threshold line is written to the chip and read back from it
			double readBack = double.NaN;
			// Every published message is watched. readBack takes the value of each I1Thl message,
			// and the using block ends the subscription after the wait.
			using (MessagePublisher.AllObservable.Subscribe(o => { if (o.OName is OBDEREN2947_8_9.Mem2947.AtomValues a && a == OBDEREN2947_8_9.Mem2947.AtomValues.I1Thl) readBack = (double)o.OVal; }))
			{
				PlotCtrl pc = Get<Scope>("_plotIvpt").PlotControl;
				// The event's delegate is read from its backing field and invoked, as a dropped
				// threshold line would raise it.
				var handler = (EventHandler<ThresholdUpdateEventArgs>)Member(pc, "ThresholdUpdateEvent");
				handler(pc, new ThresholdUpdateEventArgs("I1Thl", 0.75));
				WaitFor(() => Math.Abs(readBack - 0.75) < 0.01);
			}

			Get<ToolStripMenuItem>("tBCCalculatorToolStripMenuItem").PerformClick();
			TBCForm tbc = Application.OpenForms.OfType<TBCForm>().Single();
			All(tbc).OfType<TextBox>().First().Text = "2e6";
			All(tbc).OfType<Button>().First(b => b.Text == "Calculate").PerformClick();
			// The expected divider comes from the device class's own CalcPreDiv at 2 MHz, so the
			// form must agree with it.
			var expected = new OBDEREN2947_8_9 { ExternalClock = 2e6 }.CalcPreDiv();
			Assert.Contains($"Divider: {expected.Div}", All(tbc).OfType<TextBox>().Last().Text);
			tbc.Dispose();

			foreach (string item in new[] { "reportLSBsToolStripMenuItem", "reportLSBsGenericToolStripMenuItem", "reportLSBsVarToolStripMenuItem", "reportRegistersToolStripMenuItem", "reportBitMasksToolStripMenuItem" })
				Assert.True(InfoText(() => Get<ToolStripMenuItem>(item).PerformClick())?.Length > 50, item);
		}

		[Fact] // 9
		public void ExpertUnlockAcceptsOnlyTheWordAndRunsCommands()
		{
			Start("define=ENABLE_EXPERT_DEFAULT_NO_FILTER");
			// Opens About, selects the word in the InfoBox text and closes the box with the given
			// result. Selecting "expert console" leaves expert mode off. Only "expert" with OK
			// turns it on, and Yes turns it off.
			Action<string, DialogResult> about = (word, result) =>
			{
				WhenShown<InfoBox>(b =>
				{
					TextBox t = All(b).OfType<TextBox>().First();
					t.Select(t.Text.IndexOf(word, StringComparison.Ordinal), word.Length);
					b.DialogResult = result;
				});
				Get<ToolStripMenuItem>("MenuItemAbout").PerformClick();
			};
			about("expert console", DialogResult.OK);
			var console = Get<ExpertConsole>("_expertConsole");
			// Command history goes to a temporary file, which is deleted at the end.
			console.HistoryFileName = Path.GetTempFileName();
			Assert.False(console.ExpertEnabled);
			about("expert", DialogResult.OK);
			Assert.True(console.ExpertEnabled);

			var layout = (ConsoleLayout)console.ConsoleLayoutControl;
			layout.TextBoxCommand.Text = "device.Derivate";
			// Return is sent through the protected OnKeyDown, and the console must echo the
			// evaluated property.
			typeof(Control).GetMethod("OnKeyDown", Any).Invoke(layout.TextBoxCommand, new object[] { new KeyEventArgs(Keys.Return) });
			WaitFor(() => console.InternalConsoleControl.InternalRichTextBox.Text.Contains("device.Derivate = OBDEREN2947"), why: () => console.InternalConsoleControl.InternalRichTextBox.Text);

			about("expert", DialogResult.Yes);
			Assert.False(console.ExpertEnabled);
			about("expert", DialogResult.OK); // and enabled again
			Assert.True(console.ExpertEnabled);
			File.Delete(console.HistoryFileName);
		}

		[Fact] // 11
		public void DaisyChainSetupAddsTheCellMonitorViews()
		{
			StandIn("dc590", 53, "OBDEREN2949", "--chain-length", "2", "--cells", "3");
			Start("device=OBDEREN2949");
			Connect(53, f =>
			{
				// Two monitors with three cells each match the StandIn's chain length 2 and cells
				// 3.
				f.CellMonitorCount = 2;
				f.CellsPerMonitor = 3;
			});
			WaitFor(() => Status.StartsWith("Connected"));
			string[] titles = Get<Dictionary<Control, ToolWindow>>("_controlsInsideToolWindows").Values.Select(w => w.Text).ToArray();
			foreach (string t in new[] { "IC1 Cell Voltages", "IC2 Cell Voltages", "IC1 Cells Plot", "IC2 Cells Plot" })
				Assert.Contains(t, titles);

			Get<MainCtrl>("mainOpCtrl").AutoUpdate(true);
			// The meter names count from zero, while the window titles count from one. For
			// example, i = 4 gives IC1_Cell1, so i = 0..5 covers IC0_Cell0 to IC1_Cell2.
			WaitFor(() => Enumerable.Range(0, 6).All(i => _form.GetMultimeter($"IC{i / 3}_Cell{i % 3}").Value > 0.5));
		}

		[Fact] // 12, 13
		public void RestartSetsTheArgumentsAndLayoutRoundTrips()
		{
			Start("device=OBDEREN2947", "com=MunBinIF");
			var windows = Get<Dictionary<Control, ToolWindow>>("_controlsInsideToolWindows").Values;
			ToolWindow op = windows.First(w => w.Text == "Operation Control");
			string file = Path.GetTempFileName();
			try
			{
				Call("SaveLayout", file);
				op.Hide();
				// Loading the saved layout must show the hidden window again, docked left.
				Call("LoadLayout", file);
				Assert.False(op.IsHidden);
				Assert.Equal(DockState.DockLeft, op.DockState);
			}
			finally { File.Delete(file); }

			Get<ToolStripMenuItem>("setDefaultLayoutToolStripMenuItem").PerformClick();
			string defaultFile = (string)Member(_form, "DefaultLayoutFile");
			Assert.Contains("Operation Control", File.ReadAllText(defaultFile));
			op.DockState = DockState.DockRight;
			// Get must restore the saved left dock after the window was moved right, and Reset
			// deletes the file.
			Get<ToolStripMenuItem>("getDefaultLayoutToolStripMenuItem").PerformClick();
			Assert.Equal(DockState.DockLeft, op.DockState);
			Get<ToolStripMenuItem>("resetDefaultLayoutToolStripMenuItem").PerformClick();
			Assert.False(File.Exists(defaultFile));

			// with an owner the form only hides, so no new process starts here
			_form.Owner = new Form();
			// Each restart item stores its argument in _restartArgs. currentRestart stores none,
			// so SingleOrDefault gives null.
			foreach (var (item, arg) in new[] { ("dc590Restart", "com=DC590"), ("munBinIFRestart", "com=MunBinIF"), ("restartExpert", "expert=1"), ("currentRestart", null) })
			{
				Get<ToolStripMenuItem>(item).PerformClick();
				var args = Get<IEnumerable<OBDEREN.Common.Utils.ObjectContainer<string, string>>>("_restartArgs").ToList();
				Assert.Equal(arg, args.SingleOrDefault()?.Obj);
				// The restart hides the form, so it is shown again before the next item.
				_form.Show();
			}
		}
	}
}
