/*
 * Builds the main window of a desktop tool for a power monitor. The constructor turns key=value
 * start arguments into a device derivate, a communication interface and a testbench, and makes
 * sure a Windows Forms synchronization context is installed. The Load handler creates the plots
 * for that derivate, the register grid, the meters and the menus. It subscribes to the message
 * publisher's shared observable, posting every value to that context, and moves each view into a
 * dockable tool window. Layouts are stored as XML in a per-user folder, with one default file per
 * derivate.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using OBDEREN.ComInterfaces;
using OBDEREN.Common.Forms;
using OBDEREN.Common.Utils;
using OBDEREN.Controls.Console;
using OBDEREN.Controls.Grids;
using OBDEREN.Controls.Multimeter;
using OBDEREN.Controls.Plots;
using OBDEREN.MixedSignalBoards;
using OBDEREN.MixedSignalDevices;
using OBDEREN.Observables.Messaging;
using OBDEREN.Testbench;
using OBDEREN.Testbench.TbOBDEREN2947_8_9;
using WeifenLuo.WinFormsUI.Docking;
using static OBDEREN.MixedSignalDevices.OBDEREN2947_8_9;

namespace ALVAZA
{
	/// <summary>
	/// The main window: fields, start options, construction, loading and the menu handlers that the
	/// other partial files wire up.
	/// </summary>
	public partial class FormMain : Form
	{
		#region designer fields

		private FlowLayoutPanel flowLayoutPanel1;
		private OBDEREN.Controls.Alerts.Alerts alerts;
		private MenuStrip MenuStripMain;
		private ToolStripMenuItem MenuFile;
		private ToolStripMenuItem restartToolStripMenuItem;
		private ToolStripMenuItem dc590Restart;
		private ToolStripMenuItem munBinIFRestart;
		private ToolStripMenuItem restartExpert;
		private ToolStripMenuItem currentRestart;
		private ToolStripSeparator toolStripSeparator2;
		private ToolStripMenuItem exitToolStripMenuItem;
		private ToolStripMenuItem viewToolStripMenuItem;
		private ToolStripMenuItem saveLayoutToolStripMenuItem;
		private ToolStripMenuItem loadLayoutToolStripMenuItem;
		private ToolStripMenuItem setDefaultLayoutToolStripMenuItem;
		private ToolStripMenuItem getDefaultLayoutToolStripMenuItem;
		private ToolStripMenuItem resetDefaultLayoutToolStripMenuItem;
		private ToolStripSeparator toolStripMenuItem1;
		private ToolStripMenuItem MenuTools;
		private ToolStripMenuItem tBCCalculatorToolStripMenuItem;
		private ToolStripSeparator toolStripMenuItem3;
		private ToolStripMenuItem reportLSBsToolStripMenuItem;
		private ToolStripMenuItem reportLSBsGenericToolStripMenuItem;
		private ToolStripMenuItem reportLSBsVarToolStripMenuItem;
		private ToolStripMenuItem reportRegistersToolStripMenuItem;
		private ToolStripMenuItem reportBitMasksToolStripMenuItem;
		private ToolStripSeparator toolStripMenuItem2;
		private ToolStripMenuItem setupToolStripMenuItem;
		private ToolStripMenuItem autoUpdateToolStripMenuItem;
		private ToolStripSeparator toolStripSeparator1;
		private ToolStripTextBox updateTimeToolStripTextBox;
		private ToolStripMenuItem enableToolStripMenuItem;
		private ToolStripMenuItem MenuHelp;
		private ToolStripMenuItem MenuItemAbout;
		private StatusStrip statusStripMain;
		private ToolStripStatusLabel lableConnected;
		private MainCtrl mainOpCtrl;
		private MultimeterView multimeterIVP0;
		private MultimeterView multimeterT;
		private MultimeterView multimeterCET1;
		private MultimeterView multimeterCET2;

		#endregion

		#region fields

		/// <summary>Allowed auto read period in seconds.</summary>
		private const double AutoUpdateTimeMin = 0.05;
		/// <summary>
		/// Upper bound of the auto read period in seconds, the counterpart of AutoUpdateTimeMin.
		/// </summary>
		private const double AutoUpdateTimeMax = 60;

		private readonly string _notConnected = "not connected";
		private readonly OBDEREN2947_8_9 _obderen294X;
		private readonly TbBase _testbench;
		private readonly bool _expertAtStart;
		private readonly IObservable<BaseObsVal> _allObservable;
		private readonly SynchronizationContext _context;
		/// <summary>
		/// Collects each subscription made in this file; disposing the composite disposes all of
		/// them.
		/// </summary>
		private readonly CompositeDisposable _compDisp = new CompositeDisposable();
		private readonly BaseObsVal _timestampedDefault;
		private readonly ProgressDialog _progressDialogConnect = new ProgressDialog("Connecting...");
		private readonly InfoBox _infoBox;
		/// <summary>
		/// Maps each hosted control to the one tool window FillDockPanel made for it; the layout
		/// methods work on these windows.
		/// </summary>
		private readonly Dictionary<Control, ToolWindow> _controlsInsideToolWindows = new Dictionary<Control, ToolWindow>();
		private readonly Dictionary<ToolStripMenuItem, AutoUpdateGroups> _toolStripAutoUpdateDict = new Dictionary<ToolStripMenuItem, AutoUpdateGroups>();
		private readonly List<AutoUpdateGroups> _otherFasts = new List<AutoUpdateGroups>();
		private readonly List<object> _histoChannelObj = new List<object> { null, null };
		private DockPanel _dockPanel;
		private Dictionary<object, ChannelIndex> _dictChannelIndex;
		private ValueEc[] _valuesEc;
		private Scope _plotEc;
		private Scope _plotIvpt;
		private Scope _plotFifos;
		private Scope HistoPlot;
		private StringBuilder _sb;
		private SetupForm _setupForm;
		private TBCForm _tbcForm;
		private ExpertConsole _expertConsole;
		private string[] _boardIDString;
		private StringReader _defaultExpertCommands;
		private MultimeterView multimetersFast;
		private MultimeterView multimeterSlots;
		private GridCtrl _gridControl;
		private Control _atomRegGrid;
		private ToolStripItem[] _defaultAutoUpdateMenuItems;
		private ToolStripTextBox toolStripTextBoxNum;
		private int _fifoReadsPerSlowChannel;
		private bool _autoUpdateRunning;
		/// <summary>
		/// Auto read period in seconds; it starts at 0.1.
		/// </summary>
		private double _autoUpdateTime = 0.1;
		private bool _autoUpdateMenuAllowClose = true;
		// read on the source thread by the value subscriptions while the UI thread adds to them
		private ConcurrentDictionary<string, Multimeter> _spareMultimeters;
		private Dictionary<string, MultimeterView> _spareMultimeterViews;
		private IDisposable _spareMultimetersFilter;
		private Dictionary<string, Scope> _sparePlotViews;
		private ConcurrentDictionary<string, Scope> _sparePlots;
		private IDisposable _sparePlotsFilter;
		private ToolWindow _dockPanelActiveTwdw;
		private bool _clearAllPlotsSucceeded;
		private string[] _fifoChaStrings;
		private Multimeter _fastMultimeterI1;
		private Multimeter _fastMultimeterI2;
		private Multimeter _fastMultimeterPasV;
		private Multimeter _fastMultimeterAux;
		/// <summary>
		/// Option overrides set by Restart just before Close; null until a restart item is chosen.
		/// </summary>
		private IEnumerable<ObjectContainer<string, string>> _restartArgs;

		/// <summary>Channel and value slot of an EC plot atom.</summary>
		private struct ChannelIndex
		{
			public int Channel;
			public int Index;
		}

		#endregion

		#region construction

		/// <summary>
		/// Start options (key=value, keys in any case): device=OBDEREN2947|OBDEREN2948|OBDEREN2949
		/// (default OBDEREN2947), com=DC590|MunBinIF|Munduino (default DC590), expert=1, define=A,B,
		/// log=FILE.
		/// </summary>
		public FormMain(string[] args)
		{
			// Keys ignore case, so Device=, DEVICE= and device= set the same option; a repeated
			// key keeps its last value.
			var opts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			foreach (string arg in args ?? new string[0])
			{
				int eq = arg.IndexOf('=');
				// Only arguments with a non-empty key before the first '=' count: "log=a=b.txt"
				// gives log → a=b.txt, while "=x" and a bare "expert" are skipped. Values lose
				// surrounding blanks and then double quotes, so define= "A,B" gives A,B.
				if (eq > 0) opts[arg.Substring(0, eq).Trim()] = arg.Substring(eq + 1).Trim().Trim('"');
			}

			var derivate = Derivates.OBDEREN2947;
			// Enum.TryParse leaves its out value at the enum's default when it fails, so a bad
			// device name is put back to OBDEREN2947 explicitly; a missing device option keeps the
			// initial value.
			if (opts.TryGetValue("device", out string dev) && !Enum.TryParse(dev, true, out derivate))
				derivate = Derivates.OBDEREN2947;
			opts.TryGetValue("com", out string com);
			// Only the exact value 1 turns expert on; expert=true or expert=yes do not.
			_expertAtStart = opts.TryGetValue("expert", out string expert) && expert == "1";

			_obderen294X = new OBDEREN2947_8_9(derivate);
			// A missing com option means DC590, and any unrecognized name also falls to the DC590
			// branch; ToUpperInvariant makes the match ignore case.
			switch ((com ?? "DC590").ToUpperInvariant())
			{
				case "MUNDUINO":
					// Munduino gets its own testbench type with device, interface and board set;
					// the two other interfaces use the generic testbench with a null board.
					_testbench = new TbMunduinoOBDEREN2947_8_9
					{
						Device = _obderen294X,
						Com = new ComMunduino(),
						Board = new BoardSw_OBDEREN2947_8_9()
					};
					break;
				case "MUNBINIF":
					_testbench = new Tba<OBDEREN2947_8_9, ComBase, BoardBase>(_obderen294X, new ComMunduinoBinIF(), null);
					break;
				default:
					_testbench = new Tba<OBDEREN2947_8_9, ComBase, BoardBase>(_obderen294X, new ComDC590(), null);
					break;
			}
			if (opts.TryGetValue("define", out string defines))
				_testbench.Defines = defines;
			if (opts.TryGetValue("log", out string log))
				_testbench.LogFile = log;
			// Messages stay blocked unless a log file name is set.
			_testbench.BlockAllMsg = string.IsNullOrWhiteSpace(_testbench.LogFile);

			_allObservable = MessagePublisher.AllObservable;
			_timestampedDefault = new ObsVal<string, double>(this, "", 0.0);
			// The About text and the window title name the interface type actually chosen, read
			// back from the testbench.
			_infoBox = new InfoBox("About ALVAZA",
				"ALVAZA - " + derivate + " over " + _testbench.ComB.GetType().Name + Environment.NewLine +
				"Desktop GUI for the OBDEREN2947 / OBDEREN2948 / OBDEREN2949 power monitors." + Environment.NewLine +
				"Version " + GetType().Assembly.GetName().Version + Environment.NewLine + Environment.NewLine +
				"The expert console: select the word expert in this text and press OK." + Environment.NewLine +
				"Start options: device=, com=DC590|MunBinIF|Munduino, expert=1, define=A,B, log=FILE.");

			InitializeComponent();
			Text = $"ALVAZA {derivate} ({_testbench.ComB.GetType().Name})";

			// Values are handed to the controls on the UI thread through this context.
			if (!(SynchronizationContext.Current is WindowsFormsSynchronizationContext))
				SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
			// Taken after the check above, so it is a Windows Forms context; every
			// ObserveOn(_context) in Load posts the observed values through it to the UI thread.
			_context = SynchronizationContext.Current;

			// Hands the testbench's background worker this form under the key "gui", together with
			// its InvokeRequired test and its Invoke method.
			_testbench.BackgrWorker.AddExecutionObject("gui", this, () => InvokeRequired, Invoke);
		}

		/// <summary>
		/// Creates a plot that fills its host, keeps its title in Tag and parks it in the hidden
		/// flowLayoutPanel1, from which FillDockPanel later moves it into a tool window.
		/// </summary>
		private Scope NewScope(string name, string title)
		{
			var scope = new Scope
			{
				BackColor = System.Drawing.SystemColors.Control,
				Dock = DockStyle.Fill,
				Name = name,
				Size = new System.Drawing.Size(494, 381),
				Tag = title,
				ZoomFitAllPlotsDlgt = ZoomFitAllPlots,
			};
			flowLayoutPanel1.Controls.Add(scope);
			return scope;
		}

		/// <summary>
		/// The order matters: every view is created inside flowLayoutPanel1 before FillDockPanel
		/// moves them out, and the saved default layout is applied only afterwards, since
		/// LoadLayout can place only windows already in _controlsInsideToolWindows.
		/// </summary>
		private void FormMain_Load(object sender, EventArgs e)
		{
			// Layout stays suspended until ResumeLayout(true) at the end, so the many added
			// controls are laid out once.
			SuspendLayout();
			_dockPanel = new DockPanel
			{
				Dock = DockStyle.Fill,
				Theme = new DockTheme(),
				DocumentStyle = DocumentStyle.DockingWindow,
				DockLeftPortion = 350,
				DockRightPortion = 320,
			};
			Controls.Add(_dockPanel);
			_dockPanel.BringToFront();
			// The panel only stages controls for FillDockPanel and is not shown.
			flowLayoutPanel1.Visible = false;

			_plotEc = NewScope("plotEc", "EC Plot");
			_plotIvpt = NewScope("plotIvpt", "IVPT Plot");
			HistoPlot = NewScope("histoPlot", "Histogram");
			if (_obderen294X.Derivate == Derivates.OBDEREN2949)
			{
				// the names under which the device publishes the FIFO reads of the fast channels
				_fifoChaStrings = new[] { nameof(Mem2949.AtomRegs.I1), nameof(Mem2949.AtomRegs.I2), nameof(Mem2949.AtomRegs.PasV), nameof(Mem2949.AtomRegs.Aux) };
				_otherFasts.AddRange(new[] { AutoUpdateGroups.FastI1, AutoUpdateGroups.FastI2, AutoUpdateGroups.FastPasV, AutoUpdateGroups.FastAux });
				_plotFifos = NewScope("plotFifos", "FIFO Plot");
				// _fifoChaStrings must be set before these calls, since MakePlotsIvpt2949 and
				// MakePlotFifos loop over it; on the other derivates it stays null and no FIFO
				// plot or FIFO subscription is made.
				MakePlotsEc2949();
				MakePlotsIvpt2949();
				MakePlotFifos();
				MakeHistogram2949();
			}
			else
			{
				MakePlotsEc2947();
				MakePlotsIvpt2947();
				MakeHistogram2947();
			}
			MakeGridRegView();
			InitMultimeter();
			// Mono re-lays the drop-down out while Clear() detaches the update time box, which then keeps its
			// parent but loses its text box; with layout suspended the re-added box is attached anew.
			autoUpdateToolStripMenuItem.DropDown.SuspendLayout();
			MakeAutoUpdateMenu();
			autoUpdateToolStripMenuItem.DropDown.ResumeLayout();
			// Mono's modal loop dismisses the open drop-down (AppClicked) on the click that closes the update time
			// message, re-entering Closing, which shows the message again; a close raised meanwhile is refused.
			autoUpdateToolStripMenuItem.DropDown.Closing -= autoUpdateMenuDropDowns_Closing;
			// inClosing is captured by the lambda and shared by every Closing of this drop-down.
			// The designer-wired handler is removed first so it runs only through this guard, and
			// the finally clears the flag even when the handler throws.
			bool inClosing = false;
			autoUpdateToolStripMenuItem.DropDown.Closing += (s, ce) =>
			{
				if (inClosing) { ce.Cancel = true; return; }
				inClosing = true;
				try { autoUpdateMenuDropDowns_Closing(s, ce); } finally { inClosing = false; }
			};
			InitOperationControl();
			// The alerts view gets the same device object that the rest of the form uses.
			alerts.DeviceAccess = _obderen294X;

			if (_obderen294X.Derivate == Derivates.OBDEREN2949)
				_compDisp.Add(_allObservable
					.Where(o => o.NameType == typeof(Mem2949.AtomRegs) && (o.OVal is FastSSHTSet || o.OVal is bool || _fifoChaStrings.Contains(o.OName.ToString())))
					.ObserveOn(_context)
					.Subscribe(UpdatePlotFifos));
			// The per-cell meters exist only once a daisy chain was set up.
			_compDisp.Add(_allObservable
				.OfType<ObsVal<CmdCode68xx, double[]>>()
				.ObserveOn(_context)
				.Where(o => _spareMultimeters != null)
				.Subscribe(CellMonitorGuiUpdate));
			_testbench.ComB.ConnectedChangedEvent += ComBase_ConnectedChangedEvent;

			FillDockPanel();
			if (File.Exists(DefaultLayoutFile))
				LoadLayout(DefaultLayoutFile);
			// Device controls start disabled.
			EnableDisableControls(false);
			// The console exists from the start (the About box enables it); expert=1 shows it now.
			InitExpert();
			if (_expertAtStart)
				EnableExpert(true, false);
			ResumeLayout(true);
		}

		#endregion

		#region views

		/// <summary>IVPT plot of the OBDEREN2949: currents, pack voltage, slots and powers over time.</summary>
		private void MakePlotsIvpt2949()
		{
			// Axes are keyed by short names (t, I, V, P, T) that the channels below refer to; the
			// temperature axis carries the die temperature and both slots.
			var pc = _plotIvpt.PlotControl;
			pc.SetOrAddAxis("Time", "s", "t", "Bottom");
			pc.SetOrAddAxis("Current", "A", "I", "Left");
			pc.SetOrAddAxis("Voltage", "V", "V", "Right");
			pc.SetOrAddAxis("Power", "W", "P", "Left");
			pc.SetOrAddAxis("Temperature", "°C", "T", "Right");
			var channels = new[]
			{
				new { atom = Mem2949.AtomValues.CURRENT1, axis = "I" }, new { atom = Mem2949.AtomValues.CURRENT2, axis = "I" },
				new { atom = Mem2949.AtomValues.PASVOLT, axis = "V" }, new { atom = Mem2949.AtomValues.DIETEMP, axis = "T" },
				new { atom = Mem2949.AtomValues.SLOT1, axis = "T" }, new { atom = Mem2949.AtomValues.SLOT2, axis = "T" },
				new { atom = Mem2949.AtomValues.POWER1, axis = "P" }, new { atom = Mem2949.AtomValues.POWER2, axis = "P" },
			};
			foreach (var c in channels)
			{
				pc.SetOrAddChannel(_obderen294X.AtomDescription[(int)c.atom], c.atom.ToString(), c.axis, "t");
				pc.SetXAxisPan(c.atom.ToString(), true);
				pc.SetYAxisPan(c.atom.ToString(), true);
			}
			// Averages of the FIFO reads (UpdatePlotFifos)
			for (int i = 0; i < _fifoChaStrings.Length; i++)
				pc.SetOrAddChannel(_fifoChaStrings[i] + " average", _fifoChaStrings[i] + "Avg", i < 2 ? "I" : "V", "t");
			pc.EnableAutoRefresh = true;
			// Export keys have each "_m" replaced by "_", so "A_mB" becomes "A_B".
			pc.CSVExportKeyManipulation = key => key.Replace("_m", "_");
			var atoms = channels.Select(c => c.atom).ToList();
			// Only atom values of this device whose atom is in the list reach the plot, and each
			// is drawn only while GetDictCNTorSSHTMode is true.
			_compDisp.Add(_allObservable
				.Where(o => o.NameType == _obderen294X.tAtomValues && atoms.Contains((Mem2949.AtomValues)o.OName))
				.ObserveOn(_context)
				.Subscribe(o =>
				{
					if (_obderen294X.GetDictCNTorSSHTMode)
						pc.UpdateChannel(o.OName.ToString(), (double)o.OVal, o.Timestamp);
				}));
			pc.AddExportAllContextMenuEntry();
		}

		/// <summary>FIFO plot of the OBDEREN2949's fast channels (filled by UpdatePlotFifos).</summary>
		private void MakePlotFifos()
		{
			// Channel keys are the bare FIFO names, the same strings UpdatePlotFifos gets, unlike
			// the "Avg" keys of the IVPT plot; indices 0 and 1 go on the current axis.
			var pc = _plotFifos.PlotControl;
			pc.SetOrAddAxis("Time", "s", "t", "Bottom");
			pc.SetOrAddAxis("Current", "A", "I", "Left");
			pc.SetOrAddAxis("Voltage", "V", "V", "Right");
			for (int i = 0; i < _fifoChaStrings.Length; i++)
			{
				pc.SetOrAddChannel(_fifoChaStrings[i], _fifoChaStrings[i], i == 0 || i == 1 ? "I" : "V", "t");
				pc.SetXAxisPan(_fifoChaStrings[i], true);
				pc.SetYAxisPan(_fifoChaStrings[i], true);
			}
			pc.EnableAutoRefresh = true;
			pc.CSVExportKeyManipulation = key => key.Replace("_m", "_");
			pc.AddExportAllContextMenuEntry();
		}

		/// <summary>
		/// Moves every control of flowLayoutPanel1 into its own tool window on the dock panel and lists
		/// it in the View menu.
		/// </summary>
		private void FillDockPanel()
		{
			// ToList takes a copy first, because removing from Controls while enumerating it would
			// fail.
			foreach (Control ctrl in flowLayoutPanel1.Controls.Cast<Control>().ToList())
			{
				flowLayoutPanel1.Controls.Remove(ctrl);
				// A control that already has a window is still taken out of the panel, but it gets
				// no second window.
				if (_controlsInsideToolWindows.ContainsKey(ctrl)) continue;
				var win = new ToolWindow(ctrl);
				_controlsInsideToolWindows.Add(ctrl, win);
				// A View menu entry is added only when no item has the window's title yet, so
				// repeated runs add no duplicates.
				if (!viewToolStripMenuItem.DropDownItems.Cast<ToolStripItem>().Any(i => i.Text == win.Text))
					viewToolStripMenuItem.DropDownItems.AddRange(ToolWindow.CreateDropDownMenu(_controlsInsideToolWindows.Values, ctrl));
				win.Show(_dockPanel, DefaultDockState(ctrl));
			}
		}

		/// <summary>Default layout: operation control left, meters right, everything else as tabs.</summary>
		private DockState DefaultDockState(Control ctrl)
		{
			if (ctrl == mainOpCtrl) return DockState.DockLeft;
			if (ctrl is MultimeterView) return DockState.DockRight;
			return DockState.Document;
		}

		#endregion

		#region layout

		private static string LayoutFolder
		{
			get
			{
				// The folder is ALVAZA under the user's application data. CreateDirectory does
				// nothing when it already exists, so callers can write to the path at once.
				string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ALVAZA");
				Directory.CreateDirectory(dir);
				return dir;
			}
		}

		/// <summary>The default layout of this derivate (its windows differ from the others').</summary>
		private string DefaultLayoutFile => Path.Combine(LayoutFolder, $"DefaultLayout_{_obderen294X.Derivate}.xml");

		private void SaveLayout(string file) => _dockPanel.SaveAsXml(file);

		/// <summary>
		/// Docks the windows as the layout file says; windows the file does not name get their default
		/// place. A file that cannot be read leaves the default layout and says so.
		/// </summary>
		private void LoadLayout(string file)
		{
			// Every window is detached first so LoadFromXml places them from scratch.
			List<ToolWindow> windows = _controlsInsideToolWindows.Values.ToList();
			foreach (ToolWindow win in windows)
				win.DockPanel = null;
			try
			{
				// The callback maps each persisted name to the window with that title; a name with
				// no window gives null.
				_dockPanel.LoadFromXml(file, persist => windows.FirstOrDefault(w => w.Text == persist));
			}
			catch (Exception ex)
			{
				// Partly placed windows are detached again, so a failed load leaves all windows at
				// their default places rather than a mix.
				foreach (ToolWindow win in windows.Where(w => w.DockPanel != null))
					win.DockPanel = null;
				MessageBox.Show(this, $"Unable to load the layout {file}: {ex.Message}", "Layout", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}
			// Runs on both paths: after a good load it places only the windows the file did not
			// name, and after a failure it places them all.
			foreach (ToolWindow win in windows.Where(w => w.DockPanel == null))
				win.Show(_dockPanel, DefaultDockState(win.HostedControl));
		}

		private void ResetLayout()
		{
			List<ToolWindow> windows = _controlsInsideToolWindows.Values.ToList();
			foreach (ToolWindow win in windows)
				win.DockPanel = null;
			foreach (ToolWindow win in windows)
				win.Show(_dockPanel, DefaultDockState(win.HostedControl));
		}

		private void layoutToolStripMenuItem_Click(object sender, EventArgs e)
		{
			// One handler serves both items: the sender picks the dialog type, and the using
			// disposes whichever was made.
			FileDialog dlg = sender == saveLayoutToolStripMenuItem ? (FileDialog)new SaveFileDialog() : new OpenFileDialog();
			using (dlg)
			{
				dlg.Filter = "Layout (*.xml)|*.xml|All files (*.*)|*.*";
				dlg.InitialDirectory = LayoutFolder;
				if (dlg.ShowDialog(this) != DialogResult.OK) return;
				if (sender == saveLayoutToolStripMenuItem)
					SaveLayout(dlg.FileName);
				else
					LoadLayout(dlg.FileName);
			}
		}

		/// <summary>Set: saves the current layout as default; get: loads it; reset: deletes it and restores the built-in layout.</summary>
		private void defaultLayoutToolStripMenuItem_Click(object sender, EventArgs e)
		{
			if (sender == setDefaultLayoutToolStripMenuItem)
				SaveLayout(DefaultLayoutFile);
			else if (sender == getDefaultLayoutToolStripMenuItem)
			{
				if (File.Exists(DefaultLayoutFile))
					LoadLayout(DefaultLayoutFile);
				else
					ResetLayout();
			}
			else
			{
				// File.Delete does not throw for a missing file, and LayoutFolder has created the
				// folder, so a reset works without a saved default.
				File.Delete(DefaultLayoutFile);
				ResetLayout();
			}
		}

		#endregion

		#region menu handlers

		private void Restart(params ObjectContainer<string, string>[] args)
		{
			// Each override pairs an option key with its full argument, for example ("com",
			// "com=DC590"); currentRestart passes an empty array, which changes no option.
			_restartArgs = args;
			Close();
		}

		private void dc590Restart_Click(object sender, EventArgs e) => Restart(new ObjectContainer<string, string>("com", "com=DC590"));

		private void munBinIFRestart_Click(object sender, EventArgs e) => Restart(new ObjectContainer<string, string>("com", "com=MunBinIF"));

		private void restartExpert_Click(object sender, EventArgs e) => Restart(new ObjectContainer<string, string>("expert", "expert=1"));

		private void currentRestart_Click(object sender, EventArgs e) => Restart();

		private void exitToolStripMenuItem_Click(object sender, EventArgs e) => Close();

		private void ShowReport(string title, string text)
		{
			// Reports hide the expert button and use a fixed-width font, so their columns line up.
			_infoBox.ExpertDisableBtnVisible = false;
			_infoBox.FixedWidthFont = true;
			_infoBox.ShowDialog(title, text, this);
		}

		private void reportLSBsToolStripMenuItem_Click(object sender, EventArgs e) => ShowReport("Report LSBs", _obderen294X.ReportLSBs());

		private void reportLSBsGenericToolStripMenuItem_Click(object sender, EventArgs e) => ShowReport("Report LSBs Generic", _obderen294X.ReportLSBsGeneric());

		private void reportLSBsVarToolStripMenuItem_Click(object sender, EventArgs e) => ShowReport("Report LSBs Variable", _obderen294X.ReportLSBsVariable());

		private void reportRegistersToolStripMenuItem_Click(object sender, EventArgs e) => ShowReport("Report Registers", _obderen294X.ReportRegisters());

		private void reportBitMasksToolStripMenuItem_Click(object sender, EventArgs e) => ShowReport("Report Bit Masks", _obderen294X.ReportBitMasks());

		/// <summary>The About box's selected text that enables the expert console: the word expert, any case.</summary>
		private bool CheckExtendedModeEnableString(string s) => string.Equals(s?.Trim(), "expert", StringComparison.OrdinalIgnoreCase);

		#endregion
	}
}
