/*
 * Builds the charge/energy-over-time plot for four channels, reacts to connection changes,
 * switches device controls with the connection state, and sets up the expert console.
 * MakePlotsEc2949 fills _dictChannelIndex and _valuesEc, then defines axes, channels, pan,
 * threshold lines and two Rx subscriptions on _allObservable that run on _context. Those
 * subscriptions, and the ones made for the expert console, go into _compDisp.
 * ComBase_ConnectedChangedEvent runs its UI work on the form's thread and calls
 * EnableDisableControls, which also reads the board ID string. InitExpert must run before
 * EnableExpert, because EnableExpert uses _expertConsole without a null check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Forms;
using OBDEREN.ComInterfaces;
using OBDEREN.Controls;
using OBDEREN.Controls.Console;
using OBDEREN.Controls.Plots;
using OBDEREN.MixedSignalDevices;
using OBDEREN.Observables.Messaging;
using OBDEREN.Testbench.TbOBDEREN2947_8_9;
using ALVAZA.Resources;
using WeifenLuo.WinFormsUI.Docking;

namespace ALVAZA
{
    public partial class FormMain : Form
    {
        /// <summary>
        /// Needs _obderen294X, _plotEc, _allObservable and _context to be set first, because every
        /// step below reads them.
        /// </summary>
        private void MakePlotsEc2949()
        {
			// Maps each telemetry atom to a zero-based channel and a slot: 0 is charge, 1 is
			// energy, 2 is timestamp. Channel 2 (CH3) has no energy entry and channel 3 (CH4) has
			// no charge entry, so these two channels have only two slots each.
			_dictChannelIndex = new Dictionary<object, ChannelIndex>
            {
				{ OBDEREN2947_8_9.Mem2949.AtomValues.CH1_Charge, new ChannelIndex{Channel = 0, Index = 0}},
				{ OBDEREN2947_8_9.Mem2949.AtomValues.CH1_Energy, new ChannelIndex{Channel = 0, Index = 1}},
				{ OBDEREN2947_8_9.Mem2949.AtomValues.CH1_Timestamp, new ChannelIndex{Channel = 0, Index = 2}},
				{ OBDEREN2947_8_9.Mem2949.AtomValues.CH2_Charge, new ChannelIndex{Channel = 1, Index = 0}},
				{ OBDEREN2947_8_9.Mem2949.AtomValues.CH2_Energy, new ChannelIndex{Channel = 1, Index = 1}},
				{ OBDEREN2947_8_9.Mem2949.AtomValues.CH2_Timestamp, new ChannelIndex{Channel = 1, Index = 2}},
				{ OBDEREN2947_8_9.Mem2949.AtomValues.CH3_Charge, new ChannelIndex{Channel = 2, Index = 0}},
				{ OBDEREN2947_8_9.Mem2949.AtomValues.CH3_Timestamp, new ChannelIndex{Channel = 2, Index = 2}},
				{ OBDEREN2947_8_9.Mem2949.AtomValues.CH4_Energy, new ChannelIndex{Channel = 3, Index = 1}},
				{ OBDEREN2947_8_9.Mem2949.AtomValues.CH4_Timestamp, new ChannelIndex{Channel = 3, Index = 2}}
				};

            // init _valuesEc
            _valuesEc = new ValueEc[4]
            {
                new ValueEc
                {
                    // All three slots start as the shared _timestampedDefault. FlagsFull has one
                    // bit per Index that _dictChannelIndex lists for the channel: CH1 has slots 0,
                    // 1 and 2, so 1+2+4=7; CH3 has slots 0 and 2, so 1+4=5; CH4 has slots 1 and 2,
                    // so 2+4=6. CKey or EKey is null for the quantity a channel lacks.
                    Tscetb = new BaseObsVal[] {this._timestampedDefault, this._timestampedDefault, this._timestampedDefault},
					Cetb = new double[3],
                    Flags = 0,
                    FlagsFull = 7,
                     CKey = OBDEREN2947_8_9.Mem2949.AtomValues.CH1_Charge.ToString(),
					 EKey = OBDEREN2947_8_9.Mem2949.AtomValues.CH1_Energy.ToString()
                },
                new ValueEc
                {
                    Tscetb = new BaseObsVal[] {this._timestampedDefault, this._timestampedDefault, this._timestampedDefault},
					Cetb = new double[3],
                    Flags = 0,
                    FlagsFull = 7,
					CKey = OBDEREN2947_8_9.Mem2949.AtomValues.CH2_Charge.ToString(),
					EKey = OBDEREN2947_8_9.Mem2949.AtomValues.CH2_Energy.ToString()
				},
                new ValueEc
                {
                    Tscetb = new BaseObsVal[] {this._timestampedDefault, this._timestampedDefault, this._timestampedDefault},
					Cetb = new double[3],
                    Flags = 0,
                    FlagsFull = 5,
					CKey = OBDEREN2947_8_9.Mem2949.AtomValues.CH3_Charge.ToString(),
					EKey = null
                },
                new ValueEc
                {
                    Tscetb = new BaseObsVal[] {this._timestampedDefault, this._timestampedDefault, this._timestampedDefault},
					Cetb = new double[3],
                    Flags = 0,
                    FlagsFull = 6,
                    CKey = null,
					EKey = OBDEREN2947_8_9.Mem2949.AtomValues.CH4_Energy.ToString()
				}
            };

            // set up the axes
            // y axis for charge
            this._plotEc.PlotControl.SetOrAddAxis("Charge", this._obderen294X.AtomUnit[(int)OBDEREN2947_8_9.Mem2949.AtomValues.CH1_Charge],
                "C", "Left");
            // y axis for energy
            this._plotEc.PlotControl.SetOrAddAxis("Energy", this._obderen294X.AtomUnit[(int)OBDEREN2947_8_9.Mem2949.AtomValues.CH1_Energy],
                "E", "Right");
            // x axis for timestamps
            this._plotEc.PlotControl.SetOrAddAxis("Time 1",
                this._obderen294X.AtomUnit[(int)OBDEREN2947_8_9.Mem2949.AtomValues.CH1_Timestamp],
                ((OBDEREN2947_8_9.Mem2949.AtomRegs)OBDEREN2947_8_9.Mem2949.AtomValues.CH1_Timestamp).ToString(), "Bottom");
            // Each x axis key is the AtomRegs name got by casting the channel's timestamp atom.
            // SetOrAddChannel below passes the same cast as its x-axis argument, so each series is
            // drawn against its own channel's time axis.
            this._plotEc.PlotControl.SetOrAddAxis("Time 2",
                this._obderen294X.AtomUnit[(int)OBDEREN2947_8_9.Mem2949.AtomValues.CH2_Timestamp],
                ((OBDEREN2947_8_9.Mem2949.AtomRegs)OBDEREN2947_8_9.Mem2949.AtomValues.CH2_Timestamp).ToString(), "Bottom");
            this._plotEc.PlotControl.SetOrAddAxis("Time 3",
                this._obderen294X.AtomUnit[(int)OBDEREN2947_8_9.Mem2949.AtomValues.CH3_Timestamp],
                ((OBDEREN2947_8_9.Mem2949.AtomRegs)OBDEREN2947_8_9.Mem2949.AtomValues.CH3_Timestamp).ToString(), "Bottom");
            this._plotEc.PlotControl.SetOrAddAxis("Time 4",
                this._obderen294X.AtomUnit[(int)OBDEREN2947_8_9.Mem2949.AtomValues.CH4_Timestamp],
                ((OBDEREN2947_8_9.Mem2949.AtomRegs)OBDEREN2947_8_9.Mem2949.AtomValues.CH4_Timestamp).ToString(), "Bottom");

            // set up the channels using our axes
            this._plotEc.PlotControl.SetOrAddChannel("Charge 1", OBDEREN2947_8_9.Mem2949.AtomValues.CH1_Charge.ToString(),
                "C", ((OBDEREN2947_8_9.Mem2949.AtomRegs)OBDEREN2947_8_9.Mem2949.AtomValues.CH1_Timestamp).ToString());
            // Every charge series uses the "C" axis, whose unit came from CH1_Charge. Only three
            // charge series exist because CH4 has no charge atom.
            this._plotEc.PlotControl.SetOrAddChannel("Charge 2", OBDEREN2947_8_9.Mem2949.AtomValues.CH2_Charge.ToString(),
                "C", ((OBDEREN2947_8_9.Mem2949.AtomRegs)OBDEREN2947_8_9.Mem2949.AtomValues.CH2_Timestamp).ToString());
            this._plotEc.PlotControl.SetOrAddChannel("Charge 3", OBDEREN2947_8_9.Mem2949.AtomValues.CH3_Charge.ToString(),
                "C", ((OBDEREN2947_8_9.Mem2949.AtomRegs)OBDEREN2947_8_9.Mem2949.AtomValues.CH3_Timestamp).ToString());
            // Energy series share the "E" axis on the right. CH3 is skipped because it has no
            // energy atom.
            this._plotEc.PlotControl.SetOrAddChannel("Energy 1", OBDEREN2947_8_9.Mem2949.AtomValues.CH1_Energy.ToString(), "E",
                ((OBDEREN2947_8_9.Mem2949.AtomRegs)OBDEREN2947_8_9.Mem2949.AtomValues.CH1_Timestamp).ToString());
            this._plotEc.PlotControl.SetOrAddChannel("Energy 2", OBDEREN2947_8_9.Mem2949.AtomValues.CH2_Energy.ToString(), "E",
                ((OBDEREN2947_8_9.Mem2949.AtomRegs)OBDEREN2947_8_9.Mem2949.AtomValues.CH2_Timestamp).ToString());
            this._plotEc.PlotControl.SetOrAddChannel("Energy 4", OBDEREN2947_8_9.Mem2949.AtomValues.CH4_Energy.ToString(), "E",
                ((OBDEREN2947_8_9.Mem2949.AtomRegs)OBDEREN2947_8_9.Mem2949.AtomValues.CH4_Timestamp).ToString());

            // allow zoom / shift for all channels / axis
            this._plotEc.PlotControl.SetXAxisPan(OBDEREN2947_8_9.Mem2949.AtomValues.CH1_Charge.ToString(), true);
            // Pan is turned on, by series key, for the same six series that were added above.
            this._plotEc.PlotControl.SetXAxisPan(OBDEREN2947_8_9.Mem2949.AtomValues.CH2_Charge.ToString(), true);
            this._plotEc.PlotControl.SetXAxisPan(OBDEREN2947_8_9.Mem2949.AtomValues.CH3_Charge.ToString(), true);
            this._plotEc.PlotControl.SetXAxisPan(OBDEREN2947_8_9.Mem2949.AtomValues.CH1_Energy.ToString(), true);
            this._plotEc.PlotControl.SetXAxisPan(OBDEREN2947_8_9.Mem2949.AtomValues.CH2_Energy.ToString(), true);
            this._plotEc.PlotControl.SetXAxisPan(OBDEREN2947_8_9.Mem2949.AtomValues.CH4_Energy.ToString(), true);

            // The Y-axis pan uses the same six keys as the X-axis calls.
            this._plotEc.PlotControl.SetYAxisPan(OBDEREN2947_8_9.Mem2949.AtomValues.CH1_Charge.ToString(), true);
            this._plotEc.PlotControl.SetYAxisPan(OBDEREN2947_8_9.Mem2949.AtomValues.CH2_Charge.ToString(), true);
            this._plotEc.PlotControl.SetYAxisPan(OBDEREN2947_8_9.Mem2949.AtomValues.CH3_Charge.ToString(), true);
            this._plotEc.PlotControl.SetYAxisPan(OBDEREN2947_8_9.Mem2949.AtomValues.CH1_Energy.ToString(), true);
            this._plotEc.PlotControl.SetYAxisPan(OBDEREN2947_8_9.Mem2949.AtomValues.CH2_Energy.ToString(), true);
            this._plotEc.PlotControl.SetYAxisPan(OBDEREN2947_8_9.Mem2949.AtomValues.CH4_Energy.ToString(), true);

			// alert level threshold lines
			_plotEc.PlotControl.SetOrAddThreshold(OBDEREN2947_8_9.Mem2949.AtomValues.CH1_Charge.ToString(), OBDEREN2947_8_9.Mem2949.AtomValues.CH1_ChargeAlertLevMin.ToString(), OBDEREN2947_8_9.Mem2949.AtomValues.CH1_ChargeAlertLevMax.ToString(), PlotCtrl.ThreshSel.MaxMin);
			// Each threshold line is keyed by its series name and takes the min and max
			// alert-level atom names as the sources of its two levels.
			_plotEc.PlotControl.SetOrAddThreshold(OBDEREN2947_8_9.Mem2949.AtomValues.CH2_Charge.ToString(), OBDEREN2947_8_9.Mem2949.AtomValues.CH2_ChargeAlertLevMin.ToString(), OBDEREN2947_8_9.Mem2949.AtomValues.CH2_ChargeAlertLevMax.ToString(), PlotCtrl.ThreshSel.MaxMin);
			_plotEc.PlotControl.SetOrAddThreshold(OBDEREN2947_8_9.Mem2949.AtomValues.CH3_Charge.ToString(), OBDEREN2947_8_9.Mem2949.AtomValues.CH3_ChargeAlertLevMin.ToString(), OBDEREN2947_8_9.Mem2949.AtomValues.CH3_ChargeAlertLevMax.ToString(), PlotCtrl.ThreshSel.MaxMin);
			_plotEc.PlotControl.SetOrAddThreshold(OBDEREN2947_8_9.Mem2949.AtomValues.CH1_Energy.ToString(), OBDEREN2947_8_9.Mem2949.AtomValues.CH1_EnergyAlertLevMin.ToString(), OBDEREN2947_8_9.Mem2949.AtomValues.CH1_EnergyAlertLevMax.ToString(), PlotCtrl.ThreshSel.MaxMin);
			_plotEc.PlotControl.SetOrAddThreshold(OBDEREN2947_8_9.Mem2949.AtomValues.CH2_Energy.ToString(), OBDEREN2947_8_9.Mem2949.AtomValues.CH2_EnergyAlertLevMin.ToString(), OBDEREN2947_8_9.Mem2949.AtomValues.CH2_EnergyAlertLevMax.ToString(), PlotCtrl.ThreshSel.MaxMin);
			_plotEc.PlotControl.SetOrAddThreshold(OBDEREN2947_8_9.Mem2949.AtomValues.CH4_Energy.ToString(), OBDEREN2947_8_9.Mem2949.AtomValues.CH4_EnergyAlertLevMin.ToString(), OBDEREN2947_8_9.Mem2949.AtomValues.CH4_EnergyAlertLevMax.ToString(), PlotCtrl.ThreshSel.MaxMin);

			// threshold update
			IDisposable subscrPlotEc = _allObservable
				.Where(obsval => obsval.NameType == this._obderen294X.tAtomValues) // only telemetry values
										 .Where(obsval => (int)obsval.OName <= (int)OBDEREN2947_8_9.Mem2949.AtomValues.CH4_Timestamp)
										 .ObserveOn(this._context)
										 .Subscribe(this.UpdatePlotEc);
			// The subscription above keeps only telemetry atoms whose enum value is at or below
			// CH4_Timestamp, and hands them to UpdatePlotEc on _context. It is added to _compDisp
			// so it is disposed with the form's other subscriptions.
			_compDisp.Add(subscrPlotEc);
			// These are the twelve alert-level atoms, a min and a max for each of the six series
			// that have threshold lines.
			List<OBDEREN2947_8_9.Mem2949.AtomValues> listEcTrackThresh = new List<OBDEREN2947_8_9.Mem2949.AtomValues>
				{
					OBDEREN2947_8_9.Mem2949.AtomValues.CH1_ChargeAlertLevMax, OBDEREN2947_8_9.Mem2949.AtomValues.CH1_ChargeAlertLevMin,
					OBDEREN2947_8_9.Mem2949.AtomValues.CH2_ChargeAlertLevMax, OBDEREN2947_8_9.Mem2949.AtomValues.CH2_ChargeAlertLevMin,
					OBDEREN2947_8_9.Mem2949.AtomValues.CH3_ChargeAlertLevMax, OBDEREN2947_8_9.Mem2949.AtomValues.CH3_ChargeAlertLevMin,
					OBDEREN2947_8_9.Mem2949.AtomValues.CH1_EnergyAlertLevMax, OBDEREN2947_8_9.Mem2949.AtomValues.CH1_EnergyAlertLevMin,
					OBDEREN2947_8_9.Mem2949.AtomValues.CH2_EnergyAlertLevMax, OBDEREN2947_8_9.Mem2949.AtomValues.CH2_EnergyAlertLevMin,
					OBDEREN2947_8_9.Mem2949.AtomValues.CH4_EnergyAlertLevMax, OBDEREN2947_8_9.Mem2949.AtomValues.CH4_EnergyAlertLevMin
				};
			// Only telemetry atoms in listEcTrackThresh get through. Contains is a linear search
			// over twelve items for each message.
			IDisposable subscrPlotEcTrackThresh = _allObservable
				.Where(obsval => obsval.NameType == this._obderen294X.tAtomValues) // only telemetry values
				.Where(obsval => listEcTrackThresh.Contains((OBDEREN2947_8_9.Mem2949.AtomValues)obsval.OName))
				.ObserveOn(this._context)
				.Subscribe(x =>
				{
					// The atom is passed on by its name string, the same kind of key that
					// SetOrAddThreshold was given for its min and max levels.
					string name = x.OName.ToString();
					// This is an unboxing cast, so OVal must hold a double or the cast throws
					// inside the subscriber.
					double val = (double)x.OVal;
					_plotEc.PlotControl.UpdateTrackThreshold(name, val);
				});
			_compDisp.Add(subscrPlotEcTrackThresh);

			// Threshold changes made on the plot reach PlotControl_ThresholdUpdateEvent.
			_plotEc.PlotControl.ThresholdUpdateEvent += PlotControl_ThresholdUpdateEvent;
            _plotEc.PlotControl.EnableAutoRefresh = true;
            // Every "_m" in an export key becomes "_", so a key such as "A_mB" is written to the
            // CSV as "A_B".
            _plotEc.PlotControl.CSVExportKeyManipulation = new PlotCtrl.CSVExportKeyManipulationDelegate(key => key.Replace("_m", "_"));
            this._plotEc.PlotControl.AddExportAllContextMenuEntry();
        }



#region events and delegates

        ///<summary>
        /// Communication port changed event.
        ///</summary>
        private void ComBase_ConnectedChangedEvent(object sender, bool connected, string errorMessage)
        {
            // The event can arrive after the form is closed. Returning here avoids Invoke on a
            // disposed form.
            if (this.IsDisposed)
                return;
            bool con = connected;
            bool issuedByGUI = sender == this;
            ComBase.SerMode ser = this._testbench.ComB.DeviceSerial;
            byte slaveAddr = this._testbench.ComB.SlaveAddress;
            // When disconnected, both text and label fall back to _notConnected.
            string port = con ? this._testbench.ComB.ComPort : this._notConnected;
            // SPI has no slave address. For any other mode, address 100 is shown as ", slave
            // address 0x64", in uppercase hex.
            string addr = ser == ComBase.SerMode.SPI ? "" : $", slave address 0x{slaveAddr:X}";
            string text = con ? $"Connected via {port} to device over {ser}{addr} ({this._testbench.ComB.GetType().Name})" : port;
            string label = con ? text : this._notConnected;

            Action update = () =>
            {
                this.lableConnected.Text = label;
                this.EnableDisableControls(con);

                // progress dialog
                if (string.IsNullOrEmpty(errorMessage))
                {
                    if (this._progressDialogConnect.Visible)
                        this._progressDialogConnect.CloseOK();
                    return;
                }

                // A failure reported while still connected prompts only when the GUI started the
                // attempt.
                if (con && !issuedByGUI)
                    return;

                // A ComDC590 connection gets a derivate-specific message, and any other connection
                // gets a generic one. retry is true when the user answers No.
                bool retry = this._testbench.ComB is ComDC590
                    ? MessageBox.Show(this._progressDialogConnect.Visible ? (IWin32Window)this._progressDialogConnect : this,
                                         this._obderen294X.Derivate == OBDEREN2947_8_9.Derivates.OBDEREN2949
                                            ? "Unable to connect. If you are using the demo board as a shield plugged on top of Linduino click yes to retry..."
                                            : "Connection failed. This is expected to happen if the demo board / OBDEREN2949 is connected in isoSPI mode. Please click yes to retry for isoSPI connection... (But before make sure, the Linduino is programmed to the DC590B sketch which is the factory default.)",
                                         "Connection failed",
                                         MessageBoxButtons.YesNo,
                                         MessageBoxIcon.Warning) == DialogResult.No
                    : MessageBox.Show(this._progressDialogConnect.Visible ? (IWin32Window)this._progressDialogConnect : this,
                                         "Unable to connect. Try again?",
                                         "Connection failed",
                                         MessageBoxButtons.YesNo,
                                         MessageBoxIcon.Warning) == DialogResult.No;


                // The No answer (retry true) shows the error and stops. The Yes answer schedules
                // another connect attempt.
                if (retry)
                {
                    // Any detail text in _sb is added to the message shown.
                    if (this._sb != null) errorMessage += " Error Details:" + Environment.NewLine + this._sb;
                    // The dialog is owned by the progress dialog while that is visible, so it
                    // opens on top of it.
                    this._infoBox.ShowDialog("Connection Error", errorMessage, this._progressDialogConnect.Visible ? (IWin32Window)this._progressDialogConnect : this);
                    if (this._progressDialogConnect.Visible)
                        this._progressDialogConnect.CloseOK();

                    this.mainOpCtrl.ShowConnectInfo();
                }
                else
                {
                    // a special check for the OBDEREN2949 demo board / OBDEREN DC590 connection
                    if (this._testbench.ComB is ComDC590 dc590)
                        dc590.CheckBoardID = false;
                    // retry via thread autodetect or with setting from setup window (AutoDetect = false) 
                    if (this._setupForm == null)
                        this._testbench.BackgrWorker.EnqueueActionRun(() => this.ConnectComPort("", "Auto", 0));
                    else
                        this._testbench.BackgrWorker.EnqueueActionRun(() => this.ConnectComPort(this._setupForm.AutoDetectComPort ? "" : this._setupForm.Comport, this._setupForm.Eser, this._setupForm.SlaveAddress));

                    // The else branch turns off CheckBoardID on a ComDC590 and queues
                    // ConnectComPort. An empty port string asks for autodetect, and the setup
                    // form's values are used when that form exists. If the progress dialog is
                    // already showing, its modal loop is still running, so a second ShowDialog is
                    // skipped.
                    if (this._progressDialogConnect.Visible)
                        return;
                    this._progressDialogConnect.ShowDialog(this);
                    // ShowDialog returns only when the dialog closes. A cancel then clears the
                    // background worker's queue so the queued connect does not run.
                    if (this._progressDialogConnect.IsCancellationPending)
                        this._testbench.BackgrWorker.ClearQueueCancelAsync();
                }
            };
            // Invoke blocks the caller until the delegate has run on the UI thread.
            if (this.InvokeRequired)
                this.Invoke(update);
            else
                update();
        }

        #endregion

		[SuppressMessage("ReSharper", "StyleCop.SA1305")]
		private void EnableDisableControls(bool enable)
		{
			Control ctrlExpert = this._expertConsole?.ConsoleLayoutControl;
			// Tool-window controls follow the connection state, except mainOpCtrl and the expert
			// console, which stay usable. ctrlExpert is null when no console exists yet.
			foreach (KeyValuePair<Control, ToolWindow> keyValue in this._controlsInsideToolWindows)
				if (keyValue.Key != this.mainOpCtrl && keyValue.Key != ctrlExpert)
					keyValue.Key.Enabled = enable;

			if (enable)
            {
                // The ID string is parsed again only when it differs from the last one stored in
                // _boardIDString.
                if (this._boardIDString == null || this._boardIDString != this._testbench.ComB.LastBoardIDString)
                {
                    this._boardIDString = this._testbench.ComB.LastBoardIDString;

                    // any to do with the id string
                    if (this._boardIDString != null)
                    {
                        // The seventh entry is used, or "" if there are six or fewer. Its last
                        // dash-separated part is kept.
                        var holdCodeStr = this._boardIDString.Length > 6 ? this._boardIDString[6] : "";
                        var holdCode = string.IsNullOrWhiteSpace(holdCodeStr) ? "" : holdCodeStr.Split('-').Last();
                        // The last character of that part sets Rsns. For example, "X-12B" gives
                        // "B", which sets "50.0e-6". Any letter other than A, B or C leaves Rsns
                        // as it was.
                        if (!string.IsNullOrWhiteSpace(holdCode))
                        {
                            // auto set measurment shunt resistor according to ID string
                            switch (holdCode[holdCode.Length - 1])
                            {
                                case 'A':
                                    this.mainOpCtrl.Rsns = "100.0e-6";
                                    break;
                                case 'B':
                                    this.mainOpCtrl.Rsns = "50.0e-6";
                                    break;
                                case 'C':
                                    this.mainOpCtrl.Rsns = "200.0e-6";
                                    break;
                            }
                        }
                    }
                }
            }

			// also affected by connected only, but does not belong to toolstrip menu and is always visible
			this.mainOpCtrl.Enabled = true;
			// mainOpCtrl is always enabled, and only its device controls follow the connection.
			this.mainOpCtrl.DeviceControlsEnabled = enable;
            this.mainOpCtrl.IsConnected = enable;

            this.autoUpdateToolStripMenuItem.Enabled = enable;
            // Setup can only be opened while disconnected.
            this.setupToolStripMenuItem.Enabled = !enable;

            // ARA settings exist only on the OBDEREN2947.
            if (this._obderen294X.Derivate != OBDEREN2947_8_9.Derivates.OBDEREN2947)
                return;

            // ARA is available only over I2C.
            bool ara = this._testbench.ComB.DeviceSerial == ComBase.SerMode.I2C;
            // ARA needs I2C, so for any other serial mode it is turned off and a notice is shown.
            this.mainOpCtrl.AraEnable = ara;
            if (!ara)
                this.mainOpCtrl.AraResponse = "Ara not available in SPI mode";
        }

        ///<summary>
        /// Inits the expert.
        ///</summary>
        private void InitExpert()
        {
            // only init the console once
            if (this._expertConsole != null)
                return;

            // create the console control with output writer, setup the messages and TestbenchEx
            Action<IDisposable, bool> disp = (disposable, add) =>
            {
                // The console adds its subscriptions to the form's _compDisp, or removes them from
                // it, through this callback, so the form disposes them.
                if (add)
                    this._compDisp.Add(disposable);
                else
                    this._compDisp.Remove(disposable);
            };
            this._expertConsole = new ExpertConsole(this._testbench, disp)
            {
                DockExpertControls = this.AdvancedCommandsToMainWindow
            };

            // This Tag is the text that EnableExpert compares against existing View menu items.
            this._expertConsole.ConsoleLayoutControl.Tag = "Expert console";
        }

        ///<summary>
        /// Enables the expert console.
        ///</summary>
        private void EnableExpert(bool doLayout, bool resumeLayout = true)
        {
            // only adds the console control to the form layout if expert mode is enabled and only init the console once
            if (this._testbench.EnableExpert)
                return;

            // If EnableExpert is already true, the method returned above, so a second call does
            // nothing. From here on, InitExpert must already have run, because _expertConsole is
            // used without a null check.
            Control ctrl = this._expertConsole.ConsoleLayoutControl;

            // A control already held in a tool window is not added to the flow panel.
            if (!this._controlsInsideToolWindows.ContainsKey(ctrl))
            {
                this.flowLayoutPanel1.Controls.Add(ctrl);
            }

            // subscribe messages only once
            if (this._expertConsole.SubscrAll == null)
            {
                // The writer receives every message on _allObservable. The non-null SubscrAll
                // blocks a second subscription.
                this._expertConsole.SubscrAll = this._allObservable.Subscribe(this._expertConsole.ExpertConsoleWriter);
                this._compDisp.Add(this._expertConsole.SubscrAll);
            }

            // Message blocking is lifted before expert mode is set, so the console receives
            // output.
            this._testbench.BlockAllMsg = false;
            // for "iown" to work, the expert mode should be disabled if controls need to be updated
            this._testbench.EnableExpert = true;

            // Without doLayout the console is only subscribed and enabled. Docking, menus, default
            // commands and the final console call below are skipped.
            if (!doLayout)
                return;

            this.FillDockPanel();

            var ddMenuItems = ToolWindow.CreateDropDownMenu(this._controlsInsideToolWindows.Values, ctrl);
            // The drop-down items are added only if no View menu item already has the console's
            // Tag text, so repeated layouts do not duplicate the entries.
            if (!this.viewToolStripMenuItem.DropDownItems.Cast<ToolStripItem>().Any(dropDownItem => dropDownItem.Text == (string)ctrl.Tag))
                this.viewToolStripMenuItem.DropDownItems.AddRange(ddMenuItems);
            // This indexer throws if FillDockPanel did not put the console control into
            // _controlsInsideToolWindows.
            ToolWindow win = this._controlsInsideToolWindows[ctrl];
            win.Show(this._dockPanel);
            // Setting DockState from VisibleState puts the window back in the dock state it had
            // when visible.
            win.DockState = win.VisibleState;
            win.BringToFront();
            win.Activate();

            // Default commands are loaded only for the OBDEREN2947 and only once. A non-null
            // _defaultExpertCommands marks that they were added.
            if (this._obderen294X.Derivate == OBDEREN2947_8_9.Derivates.OBDEREN2947 && this._defaultExpertCommands == null)
            {
                // Read default "Async" commands lines from resource instead of CommandDefaults at Testbench
                this._defaultExpertCommands = new StringReader(Resources2947_8_9.CellMonitors);
                // The default command lines come from the CellMonitors resource. Keeping the
                // reader in _defaultExpertCommands makes it non-null, so the commands are added
                // only once.
                this._expertConsole.AddCommands(this._defaultExpertCommands);
            }

            this._expertConsole.DockAdvancedCommands();
            // Callers that suspended layout pass resumeLayout as false when they want to resume it
            // themselves.
            if (resumeLayout)
                this.ResumeLayout();

            // Whether the ENABLE_EXPERT_DEFAULT_NO_FILTER symbol is defined on the testbench is
            // passed to the console.
            this._expertConsole.EnableExpert(this._testbench.IsDefined("ENABLE_EXPERT_DEFAULT_NO_FILTER"));
        }
    }
}
