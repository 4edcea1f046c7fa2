/*
 * Configures the main form's two-slot histogram, the plot-wide clear and zoom actions, the
 * operation control panel, and multimeter views added on demand. Both histogram setups send each
 * incoming observable value to the slot whose entry in _histoChannelObj matches the value's name;
 * HistoSetChannel fills those entries, and UpdateHistogram feeds the values into HistoPlot.
 * InitOperationControl gives mainOpCtrl its register addresses, bit masks and callbacks, then
 * routes register values through handlers keyed by address, adding handlers and subscriptions
 * according to the derivate. Every subscription goes into _compDisp. ClearAllPlotsInvoke lets a
 * background worker run ClearAllPlots through Invoke and then poll for the completion flag.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading;
using System.Windows.Forms;
using OBDEREN.Common.Forms;
using OBDEREN.Common.Utils;
using OBDEREN.ComInterfaces;
using static OBDEREN.ComInterfaces.ComBase;
using OBDEREN.Controls.Alerts.AlertCtrl;
using OBDEREN.Controls.Grids;
using OBDEREN.Controls.Multimeter;
using OBDEREN.Controls.Plots;
using OBDEREN.MixedSignalDevices;
using static OBDEREN.MixedSignalDevices.OBDEREN2947_8_9;
using OBDEREN.Observables.Messaging;
using OBDEREN.Testbench;
using UnitsNet.Units;
using WeifenLuo.WinFormsUI.Docking;
using Label = System.Windows.Forms.Label;
using Timer = System.Windows.Forms.Timer;

namespace ALVAZA
{
    public partial class FormMain : Form
    {
        //extreme hack to convert ObsVal to "histogram data class"
        public class histoObsVal
        {
            /// <summary>
            /// The received value whose OName matched a histogram slot.
            /// </summary>
            public BaseObsVal obsVal;
            /// <summary>
            /// Slot position from _histoChannelObj.IndexOf, so 0 or 1 here; it selects the entry of
            /// _histoChannelStr that UpdateHistogram writes to.
            /// </summary>
            public int index;
        }

        /// <summary>
        /// Sets up the two-slot histogram view for OBDEREN2947 and subscribes it to incoming values.
        /// </summary>
        private void MakeHistogram2947()
        {
            //From TestBench Hybrid can distinguish if value contains only value or also key
            HistoPlot.PlotControl.CSVExportKeyManipulation = key => key.Replace("_m", "_");

            // One horizontal axis per slot, named "adc0", "adc1", …, each keyed by that slot's X
            // key.
            for (int j = 0; j < _histoXKey.Length; j++)
            {
                HistoPlot.PlotControl.SetOrAddAxis("adc"+j, "", _histoXKey[j], "Bottom", PlotCtrl.AxisType.Horizontal);
            }
            // When both slots use the same Y key they share a single axis "n"; otherwise slot 0
            // gets a left axis and slot 1 a right axis.
            if (_histoYKey[0] == _histoYKey[1])
            {
                HistoPlot.PlotControl.SetOrAddAxis("n", "", _histoYKey[0]);
            }
            else
            {
                HistoPlot.PlotControl.SetOrAddAxis("n0", "", _histoYKey[0], "Left");
                HistoPlot.PlotControl.SetOrAddAxis("n1", "", _histoYKey[1], "Right");
            }

            //show first in histogram per default
            HistoSetChannel(nameof(Mem2947.AtomRegs.ADC1_Value), 0);
            // These defaults are set before the subscription below, so both slots already hold a
            // register when the first value arrives.
            HistoSetChannel(nameof(Mem2947.AtomRegs.ADC2_Value), 1);

            HistoPlot.PlotControl.RemoveChannelsMenuItem();
            HistoPlot.PlotControl.RemoveTrackersMenuItem();
            HistoPlot.PlotControl.RemoveThreshhMenuItem();
            // Recomputes statistics over both slot channels on demand, in addition to the
            // automatic refresh enabled below.
            HistoPlot.PlotControl.AddCommand("Update Statistics", () => HistoPlot.PlotControl.HistoStatistics(_histoChannelStr));

            var atomRegisterNames = Enum.GetNames(typeof(Mem2947.AtomRegs)).ToArray();
            // Each text box passes the typed name to HistoSetChannel for its slot; a name that
            // parses as neither enum returns false and leaves the slot unchanged.
            HistoPlot.PlotControl.AddChannelSelectTextBox(_histoChannelStr[0], s => HistoSetChannel(s, 0), atomRegisterNames);
            HistoPlot.PlotControl.AddChannelSelectTextBox(_histoChannelStr[1], s => HistoSetChannel(s, 1), atomRegisterNames);

            // _histoChannelObj is read again for every value, so a slot change made later through
            // the text boxes applies from the next value on. Values whose name is in no slot are
            // dropped. If both slots hold the same register, IndexOf returns 0 and only slot 0
            // receives it.
            var subHisto = _allObservable
                .Select(obsval => new {obsval, index = _histoChannelObj.IndexOf(obsval.OName)})
                .Where(a => a.index != -1)
                .Select(a => new histoObsVal {obsVal = a.obsval, index = a.index})
                .ObserveOn(_context)
                .Subscribe(UpdateHistogram);

            // Kept in _compDisp so the subscription is disposed together with the form's other
            // subscriptions.
            _compDisp.Add(subHisto);
            HistoPlot.PlotControl.UpdatePlotModelOnAutoRefresh = true;
            HistoPlot.PlotControl.UpdateStatisticsOnAutoRefresh = true;
            // Both refresh options are set before auto refresh is switched on.
            HistoPlot.PlotControl.EnableAutoRefresh = true;
            HistoPlot.PlotControl.AddExportAllContextMenuEntry();
        }

        /// <summary>
        /// Same setup as for OBDEREN2947, but the channel lists also offer P1, P2, T1 and T2, and slots
        /// 0 and 1 default to I1 and I2.
        /// </summary>
        private void MakeHistogram2949()
        {
            //From TestBench Hybrid can distinguish if value contains only value or also key
            HistoPlot.PlotControl.CSVExportKeyManipulation = key => key.Replace("_m", "_");

            // These special registers are appended to the atom register names below, so the
            // channel text boxes offer them too.
            var specialRegsList = new List<Mem2949.SpecialRegs>()
            {
                Mem2949.SpecialRegs.P1,
                Mem2949.SpecialRegs.P2,
                Mem2949.SpecialRegs.T1,
                Mem2949.SpecialRegs.T2
            };

            for (int j = 0; j < _histoXKey.Length; j++)
            {
                HistoPlot.PlotControl.SetOrAddAxis("adc" + j, "", _histoXKey[j], "Bottom", PlotCtrl.AxisType.Horizontal);
            }
            if (_histoYKey[0] == _histoYKey[1])
            {
                HistoPlot.PlotControl.SetOrAddAxis("n", "", _histoYKey[0]);
            }
            else
            {
                HistoPlot.PlotControl.SetOrAddAxis("n0", "", _histoYKey[0], "Left");
                HistoPlot.PlotControl.SetOrAddAxis("n1", "", _histoYKey[1], "Right");
            }

            //show first in histogram per default
            HistoSetChannel(nameof(Mem2947.AtomRegs.I1), 0);
            HistoSetChannel(nameof(Mem2947.AtomRegs.I2), 1);

            HistoPlot.PlotControl.RemoveChannelsMenuItem();
            HistoPlot.PlotControl.RemoveTrackersMenuItem();
            HistoPlot.PlotControl.RemoveThreshhMenuItem();
            HistoPlot.PlotControl.AddCommand("Update Statistics", () => HistoPlot.PlotControl.HistoStatistics(_histoChannelStr));
            // The offered names are all Mem2949.AtomRegs names followed by P1, P2, T1 and T2.
            var atomRegisterNames = Enum.GetNames(typeof(Mem2949.AtomRegs)).Concat(specialRegsList.Select(s => s.ToString())).ToArray();
            HistoPlot.PlotControl.AddChannelSelectTextBox(_histoChannelStr[0], s => HistoSetChannel(s, 0), atomRegisterNames);
            HistoPlot.PlotControl.AddChannelSelectTextBox(_histoChannelStr[1], s => HistoSetChannel(s, 1), atomRegisterNames);

            // Same slot routing as for OBDEREN2947: a value is matched by IndexOf on
            // _histoChannelObj, and unmatched names are dropped.
            var subHisto = _allObservable
                .Select(obsval => new { obsval, index = _histoChannelObj.IndexOf(obsval.OName) })
                .Where(a => a.index != -1)
                .Select(a => new histoObsVal { obsVal = a.obsval, index = a.index })
                .ObserveOn(_context)
                .Subscribe(UpdateHistogram);

            _compDisp.Add(subHisto);
            HistoPlot.PlotControl.UpdatePlotModelOnAutoRefresh = true;
            HistoPlot.PlotControl.UpdateStatisticsOnAutoRefresh = true;
            HistoPlot.PlotControl.EnableAutoRefresh = true;
            HistoPlot.PlotControl.AddExportAllContextMenuEntry();
        }

        /// <summary>
        /// convert Channel from string to atomvalue/specialvalue
        /// </summary>
        public bool HistoSetChannel(string channel, int index)
        {
            // The device's atom register type is tried first; only when the text isn't one of its
            // names is it parsed as Mem2949.SpecialRegs, ignoring case. Enum.TryParse also accepts
            // numeric text, so "1" yields a SpecialRegs value even if none is defined for it.
            if (channel.TryParseEnum(new[] { _obderen294X.tAtomRegs }, out object tatomreg))
            {
                _histoChannelObj[index] = tatomreg;
            }
            else if (Enum.TryParse(channel, true, out Mem2949.SpecialRegs tspecialreg))
            {
                _histoChannelObj[index] = tspecialreg;
            }
            else
            {
                // Returning before SetOrAddChannel leaves both the plot and the slot as they were.
                return false;
            }

            // The channel is created or updated under the slot's fixed name from _histoChannelStr,
            // not under the typed text.
            HistoPlot.PlotControl.SetOrAddChannel(channel, _histoChannelStr[index], _histoYKey[index], _histoXKey[index], PlotCtrl.LineSeriesType.Histo);

            // if all objects are the same → hide all except first
            var firstObj = _histoChannelObj.FirstOrDefault();
            // Boxed enums are compared through their int values, so two slots holding the same
            // register count as equal. Example: both slots set to ADC1_Value gives allObjSame
            // true.
            bool allObjSame = firstObj != null && _histoChannelObj.All(o => o != null && (int)o == (int)firstObj);

            int i = 0;
            foreach (var hc in _histoChannelStr)
            {
                // i only advances inside the condition, which is reached only when allObjSame is
                // true, so then only the first channel is visible; otherwise every channel is
                // visible.
                HistoPlot.PlotControl.SetChannelVisibility(hc, !allObjSame || i++ == 0);
            }
            return true;
        }

        /// <summary>
        /// Runs on _context for each routed value and does nothing unless
        /// _obderen294X.GetDictCNTorSSHTMode is true. The value's runtime type picks the plot call:
        /// an ObjectContainer&lt;int, double&gt; array, a bool, or anything convertible to int.
        /// </summary>
        private void UpdateHistogram(histoObsVal inVal)
        {
            if (!_obderen294X.GetDictCNTorSSHTMode) { return; }

            if (inVal.obsVal.OVal is ObjectContainer<int, double>[] hist)
            {
                // The whole array goes to the slot as one sequence made of the Tag of each
                // element.
                HistoPlot.PlotControl.UpdateHisto(_histoChannelStr[inVal.index], hist.Select(s => s.Tag));
            }
            else if (inVal.obsVal.OVal is bool b)
            {
                // A bool goes to the plot indicator instead of a slot, so inVal.index is not used
                // here.
                HistoPlot.PlotControl.PlotIndicator(b);
            }
            else
            {
                // Convert.ChangeType throws for a value that cannot be converted to int. A double
                // is rounded to the nearest integer with ties to even, so 2.5 becomes 2 and 3.5
                // becomes 4.
                int val = (int) Convert.ChangeType(inVal.obsVal.OVal, typeof(int));
                HistoPlot.PlotControl.UpdateHisto(_histoChannelStr[inVal.index], val);
            }
        }

        //this is used for MCTreeView
        public void UpdateHistogram(int val, int index)
        {
            // index must be a valid position in _histoChannelStr, that is 0 or 1, or the indexer
            // throws.
            HistoPlot.PlotControl.UpdateHisto(_histoChannelStr[index], val);
        }

        /// <summary>
        /// Writes an edited plot threshold to the device when the threshold key is a name of the
        /// device's atom value type; other keys are ignored.
        /// </summary>
        private void PlotControl_ThresholdUpdateEvent(object sender, ThresholdUpdateEventArgs e)
        {
            if (!e.Key.TryParseEnum(new[] {_obderen294X.tAtomValues}, out object atomValue)) { return; }

            // The parsed enum is passed as its int value, together with the new threshold value.
            _obderen294X.AsyncDeviceWriter((int) atomValue, e.Val);
        }

        /// <summary>
        /// Clears the four fixed plots and any spare plot views, skipping null entries, then sets
        /// the completion flag that ClearAllPlotsInvoke polls.
        /// </summary>
        private void ClearAllPlots()
        {
            // _sparePlotViews may be null, in which case only the four fixed plots are used.
            var plots = new[] {_plotEc, _plotIvpt, _plotFifos, HistoPlot}.Concat(_sparePlotViews?.Values ?? Enumerable.Empty<Scope>());

            DateTimeOffset? offset = null;
            foreach (var plot in plots)
            {
                if (plot != null)
                {
                    plot.PlotControl.ClearAll();
                    // The TimeOffset of the first non-null plot, read after its clear, is copied
                    // to every later plot so they share one time base. Example: with _plotEc null,
                    // _plotIvpt supplies the offset for the others.
                    if (offset == null) { offset = plot.PlotControl.TimeOffset; } else { plot.PlotControl.TimeOffset = offset.Value; }
                }
            }

            _clearAllPlotsSucceeded = true;
        }

        /// <summary>
        /// Applies the same zoom fit to the set of plots that ClearAllPlots uses; by default both
        /// the time axis and the Y axis are fitted.
        /// </summary>
        private void ZoomFitAllPlots(PlotCtrl.ZoomType zoomType = PlotCtrl.ZoomType.TimeAndYAxis)
        {
            var plots = new[] { _plotEc, _plotIvpt, _plotFifos, HistoPlot }.Concat(_sparePlotViews?.Values ?? Enumerable.Empty<Scope>());
            foreach (var plot in plots)
            {
                if (plot != null)
                {
                    plot.PlotControl.ZoomFit(zoomType);
                }
            }
        }


        /// <summary>
        /// Called from the background worker through ClearPlotsAction. It resets the flag, runs
        /// ClearAllPlots on the form's thread through Invoke when needed, then waits for the flag.
        /// </summary>
        private void ClearAllPlotsInvoke()
        {
            _clearAllPlotsSucceeded = false;

            if (InvokeRequired)
            {
                Invoke(new Action(ClearAllPlots));
            }
            else
            {
                ClearAllPlots();
            }
            // wait for operation to complete or timeout
            var t = DateTime.Now;

            // Polls every 50 ms through _testbench.Sleep and gives up after about 2 seconds
            // without reporting whether the clear finished.
            while (!_clearAllPlotsSucceeded && (DateTime.Now - t).TotalSeconds < 2)
            {
                _testbench.Sleep(50);
            }
        }

        /// <summary>
        /// Wires mainOpCtrl to the device: callbacks, register addresses, bit masks and
        /// subscriptions whose handlers update the control from register values. Layout is
        /// suspended throughout and resumed on both exit paths.
        /// </summary>
        private void InitOperationControl()
        {
            mainOpCtrl.SuspendLayout();
            

            // Only OBDEREN2949 loses the ARA controls here; only OBDEREN2947 gets the ARA response
            // subscription at the end of this method.
            if (_obderen294X.Derivate == Derivates.OBDEREN2949)
            {
                this.mainOpCtrl.AraRemoveAllControls();
            }

            // Connecting reuses the Setup menu handler, passing null sender and arguments.
            mainOpCtrl.Connect = () => setupToolStripMenuItem_Click(null, null);
            mainOpCtrl.Disconnect = () =>
            {
                AutoUpdate(false, false);
                // Auto update is stopped first, then cleanup is queued on the testbench background
                // worker instead of running on the calling thread.
                _testbench.BackgrWorker.EnqueueRun(() => _testbench.CleanUp());
            };
            mainOpCtrl.AutoUpdate = AutoUpdate;

            mainOpCtrl.DeviceAccess = _obderen294X;
            // id of the bytes used in operation control
            mainOpCtrl.OpCtlAddr = (int)Mem2949.RegisterMap.STATUS;
            mainOpCtrl.FaCtlAddr = (int)Mem2949.RegisterMap.STATUSFAST;
            mainOpCtrl.AdcCtlAddr = (int)Mem2949.RegisterMap.ADCCONF;
            mainOpCtrl.SlotAddr = (int)Mem2949.RegisterMap.MUXCONF0;
            mainOpCtrl.SlotFAddr = (int)Mem2949.RegisterMap.MUXFASTCONF0;
            mainOpCtrl.TbCtlAddr = (int)Mem2949.RegisterMap.TBCTRL;
            //mask for the commands used in operation control
            mainOpCtrl.ClearBitMask = (int)Mem2949.Commands.CLEAR;
            mainOpCtrl.ResetBitMask = (int)Mem2949.Commands.POR;
            mainOpCtrl.SingleMeasBitMask = (int)Mem2949.Commands.SINGLE;
            mainOpCtrl.ContMeasBitMask = (int)Mem2949.Commands.RUN;


            mainOpCtrl.SleepBitMask = (int)Mem2949.Commands.SLEEP;
            mainOpCtrl.AdjustUpdateBitMask = (int)Mem2949.Commands.ADJRST;


            mainOpCtrl.R2RAddr = (int)Mem2949.RegisterMap.R2ROUT;
            mainOpCtrl.RRef1Addr = (int)Mem2949.RegisterMap.R1;
            mainOpCtrl.RRef2Addr = (int)Mem2949.RegisterMap.R2;

            mainOpCtrl.NTC1AAddr = (int)Mem2949.RegisterMap.NTC1_A;
            mainOpCtrl.NTC1BAddr = (int)Mem2949.RegisterMap.NTC1_B;
            mainOpCtrl.NTC1CAddr = (int)Mem2949.RegisterMap.NTC1_C;

            mainOpCtrl.NTC2AAddr = (int)Mem2949.RegisterMap.NTC2_A;
            mainOpCtrl.NTC2BAddr = (int)Mem2949.RegisterMap.NTC2_B;
            mainOpCtrl.NTC2CAddr = (int)Mem2949.RegisterMap.NTC2_C;

            mainOpCtrl.ADCCfgNTC1Bitmask = (int)Mem2949.ADCCONF.BIT_NTCSEL1;
            mainOpCtrl.ADCCfgNTC2Bitmask = (int)Mem2949.ADCCONF.BIT_NTCSEL2;
            mainOpCtrl.ADCCfgP1ASVBitmask = (int)Mem2949.ADCCONF.BIT_ASVSEL1;
            mainOpCtrl.ADCCfgP2ASVBitmask = (int)Mem2949.ADCCONF.BIT_ASVSEL2;
            mainOpCtrl.ADCCfgNTCSLOT1Bitmask = (int)Mem2949.ADCCONF.BIT_NTCSLOT1;

            mainOpCtrl.FastI1Bitmask = (int)Mem2949.STATUSFAST.DUVI1;
            mainOpCtrl.FastI2Bitmask = (int)Mem2949.STATUSFAST.DUVI2;
            mainOpCtrl.FastAuxBitmask = (int)Mem2949.STATUSFAST.DUVSA;
            mainOpCtrl.FastContBitmask = (int)Mem2949.STATUSFAST.USER1;


            // Maps a register address to the handler that gets its byte value. The OBDEREN2949 branch
            // adds entries before the subscription below is made.
            var actionDict = new Dictionary<int, Action<byte>>()
            {
                {(int) Mem2949.RegisterMap.STATUS, x => mainOpCtrl.UpdateState(x)},
                {(int) Mem2949.RegisterMap.TBCTRL, 
                    x => mainOpCtrl.UpdateTbc(_obderen294X.Tbc.Pre, _obderen294X.Tbc.Div,_obderen294X.ExternalClock, _obderen294X.GetDictInternalClock)},
            };
            // These handlers must be added to actionDict before the subReg subscription below
            // starts reading it.
            if (_obderen294X.Derivate == Derivates.OBDEREN2949)
            {
                mainOpCtrl.AddAdjustUpdateButton();
                actionDict.Add((int) Mem2949.RegisterMap.STATUSFAST, x => mainOpCtrl.UpdateStateFastControl(x));
                actionDict.Add((int) Mem2949.RegisterMap.ADCCONF, x =>
                {
                    // Each received ADCCONF byte is treated as flags. The device's units are
                    // updated first, and only afterwards are AtomUnit read back, so the plot axes
                    // and multimeters follow the new configuration.
                    var cfg = (Mem2949.ADCCONF)x;
                    _obderen294X.SetSlotLSBunit(cfg);
                    _obderen294X.SetPowerLSBunit(cfg);
                    var slot1Unit = _obderen294X.AtomUnit[(int)Mem2949.AtomValues.SLOT1];
                    var slot1IsVolt = slot1Unit == "V";
                    var slot2Unit = _obderen294X.AtomUnit[(int)Mem2949.AtomValues.SLOT2];
                    var slot2IsVolt = slot2Unit == "V";
                    var pow1Unit = _obderen294X.AtomUnit[(int)Mem2949.AtomValues.POWER1];
                    var pow1IsVolt = pow1Unit == "V";
                    var pow2Unit = _obderen294X.AtomUnit[(int)Mem2949.AtomValues.POWER2];
                    var pow2IsVolt = pow2Unit == "V";
                    // A unit of exactly "V" puts a slot on the "V" axis; any other unit puts it on
                    // "T" (slots) or "P" (power channels).
                    _plotIvpt.PlotControl.SetChannelYAxis(nameof(Mem2949.AtomValues.SLOT1), slot1IsVolt ? "V" : "T");
                    _plotIvpt.PlotControl.SetChannelYAxis(nameof(Mem2949.AtomValues.SLOT2), slot2IsVolt ? "V" : "T");
                    _plotIvpt.PlotControl.SetChannelYAxis(nameof(Mem2949.AtomValues.POWER1), pow1IsVolt ? "V" : "P");
                    _plotIvpt.PlotControl.SetChannelYAxis(nameof(Mem2949.AtomValues.POWER2), pow2IsVolt ? "V" : "P");
                    // The multimeters are looked up by their display titles, and each gets the
                    // unit for its first position (0).
                    var multiSlot1 = multimeterSlots.GetMultimeter("Slot 1");
                    var multiSlot2 = multimeterSlots.GetMultimeter("Slot 2");
                    multiSlot1.SetUnit(0, slot1Unit);
                    multiSlot2.SetUnit(0, slot2Unit);
                    var multiPow1 = multimeterIVP0.GetMultimeter("Power 1");
                    var multiPow2 = multimeterIVP0.GetMultimeter("Power 2");
                    multiPow1.SetUnit(0, pow1Unit);
                    multiPow2.SetUnit(0, pow2Unit);
                    mainOpCtrl.UpdateStateAdcConfig(x);
                });
                actionDict.Add((int)Mem2949.RegisterMap.MUXCONF0, x => mainOpCtrl.UpdateMuxSlotConfig(0, x));
                actionDict.Add((int)Mem2949.RegisterMap.MUXCONF1, x => mainOpCtrl.UpdateMuxSlotConfig(1, x));
                actionDict.Add((int)Mem2949.RegisterMap.MUXCONF2, x => mainOpCtrl.UpdateMuxSlotConfig(2, x));
                actionDict.Add((int)Mem2949.RegisterMap.MUXCONF3, x => mainOpCtrl.UpdateMuxSlotConfig(3, x));
                // The two fast mux registers use configuration positions 4 and 5, after the four
                // normal ones at 0 to 3.
                actionDict.Add((int)Mem2949.RegisterMap.MUXFASTCONF0, x => mainOpCtrl.UpdateMuxSlotConfig(4, x));
                actionDict.Add((int)Mem2949.RegisterMap.MUXFASTCONF1, x => mainOpCtrl.UpdateMuxSlotConfig(5, x));

                mainOpCtrl.MuxClear();
                // Each entry shows the numeric value, a dash and the enum's description, and
                // carries the value as a byte.
                var auxMuxVals = Enum.GetValues(typeof(Mem2949.AuxMux)).Cast<Mem2949.AuxMux>()
                    .Select(x => new ObjectContainer<string,byte>($"{(int) x} - {x.Description()}", (byte) x));
                mainOpCtrl.MuxPopulate(auxMuxVals);

                var ntcNamesParams = new ObjectContainer<string,double,double,double,double>[]
                {
                    new ObjectContainer<string, double, double, double, double>("NTCALUG01A104F/TDK", 
                        985.013754e-6, 195.56987e-6, 76.9918797e-9, 100e3),
                    new ObjectContainer<string, double, double, double, double>("NTHCG143/Murata", 
                        839.126e-6, 208.985e-6, 71.3241e-9, 100e3),
                };

                // Clearing before populating keeps the two entries below from being added again to
                // a list that already has entries.
                mainOpCtrl.NTCClear();
                mainOpCtrl.NTCPopulate(ntcNamesParams);

                var atomNtcRsnsVals = new[]
                {
                    (int)Mem2949.AtomValues.BetaNTCA1, (int)Mem2949.AtomValues.BetaNTCB1, (int)Mem2949.AtomValues.BetaNTCC1,
                    (int)Mem2949.AtomValues.BetaNTCA2, (int)Mem2949.AtomValues.BetaNTCB2, (int)Mem2949.AtomValues.BetaNTCC2,
                    (int)Mem2949.AtomValues.RIntNTCRsns1, (int)Mem2949.AtomValues.RIntNTCRsns2, (int)Mem2949.AtomValues.RIntRsChain,
                };
                // Only atom values in the list above whose value is a double reach the control;
                // any other type is dropped.
                var subNtc = _allObservable
                    .Where(obsval => obsval.NameType == _obderen294X.tAtomValues)
                    .Where(obsval => atomNtcRsnsVals.Contains((int)obsval.OName) && obsval.OVal is double)
                    .ObserveOn(_context)
                    .Subscribe(x => mainOpCtrl.UpdateNTCRsnsPars((int)x.OName, (double)x.OVal));
                _compDisp.Add(subNtc);  
                // Hands the device's single-shunt setter to the control and sets the control's
                // initial text.
                mainOpCtrl.SetRsns = _obderen294X.SetRsnsSingleShunt;
                mainOpCtrl.Rsns = "100e-6";
            }

            // Register values with no handler in actionDict are filtered out before the lookup.
            // OVal must be a boxed byte, because unboxing any other type throws
            // InvalidCastException.
            var subReg = _allObservable
                .Where(obsval => obsval.NameType == _obderen294X.tRegDevice)
                .Where(obsval => actionDict.ContainsKey((int)obsval.OName))
                .ObserveOn(_context)
                .Subscribe(x => actionDict[(int)x.OName](((byte)x.OVal)));
            _compDisp.Add(subReg);

            mainOpCtrl.SetTbc = SetTbc;
            mainOpCtrl.CalcPreDiv = _obderen294X.CalcPreDiv;
            // Clearing is queued on the background worker, which then marshals back through
            // ClearAllPlotsInvoke.
            mainOpCtrl.ClearPlotsAction = () => _testbench.BackgrWorker.EnqueueActionRun(ClearAllPlotsInvoke);

            // action that is called if an write+read operation is requested but auto is active
            _obderen294X.AutoUpdateSuspendedAction = () =>
            {
                // The device may call this from another thread, so AutoUpdateStop is run through
                // Invoke when needed.
                if (InvokeRequired) { Invoke(new Action(AutoUpdateStop)); } else { AutoUpdateStop(); }
            };

            // ending ara part at top for 2947
            if (_obderen294X.Derivate != Derivates.OBDEREN2947)
            {
                // Every derivate other than OBDEREN2947 ends here.
                mainOpCtrl.ResumeLayout();
                return;
            }

            mainOpCtrl.RemoveAllControls2949();

            var subResp = _allObservable
                .Where(obsval => obsval.NameType == typeof(AlertSlaveResponse))
                .ObserveOn(_context)
                .Subscribe(x =>
                {
                    // The response kind arrives in OName and the replying address in OVal, which
                    // must be a boxed byte.
                    AlertSlaveResponse response = (AlertSlaveResponse)x.OName;
                    byte address = (byte)x.OVal;
                    switch (response)
                    {
                        case AlertSlaveResponse.No_Response:
                            mainOpCtrl.AraForeColor = Color.Red;
                            mainOpCtrl.AraResponse = "No slave response!";
                            break;
                        case AlertSlaveResponse.SPI:
                            mainOpCtrl.AraForeColor = Color.Black;
                            mainOpCtrl.AraResponse = "Ara not available in SPI mode";
                            break;
                        case AlertSlaveResponse.AnotherSlave:
                            mainOpCtrl.AraForeColor = Color.DarkOrange;
                            // The address is shown in hex, for example 0x48 for 72.
                            mainOpCtrl.AraResponse = $"Response from other slave at address 0x{address:X}";
                            break;
                        case AlertSlaveResponse.OBDEREN2947:
                            mainOpCtrl.AraForeColor = Color.Green;
                            mainOpCtrl.AraResponse = $"Response from OBDEREN2947 at address 0x{address:X}";
                            break;
                        default:
                            mainOpCtrl.AraForeColor = Color.Red;
                            // Any response kind without its own case shows this message in red.
                            mainOpCtrl.AraResponse = @"Error: Unknown answer!";
                            break;
                    }
                });
            _compDisp.Add(subResp);

            mainOpCtrl.ResumeLayout();
        }
        /// <summary>
        /// Returns the existing view when dmmViewName is already registered, so repeated calls do
        /// not add duplicates; otherwise it creates the view and adds it to the flow panel, the
        /// dock panel and the View menu.
        /// </summary>
        public MultimeterView AddMultimeterView(string dmmViewName, string dmmViewTitle)
        {
            // The dictionary is created on first use.
            if (_spareMultimeterViews == null) { _spareMultimeterViews = new Dictionary<string, MultimeterView>(); }
            if (_spareMultimeterViews.TryGetValue(dmmViewName, out var mm)) { return mm; }
            mm = new MultimeterView {Name = dmmViewName, Tag = dmmViewTitle};
            _spareMultimeterViews[dmmViewName] = mm;
            this.flowLayoutPanel1.Controls.Add(mm);
            // FillDockPanel runs before the tool-window lookup below, which throws
            // KeyNotFoundException when _controlsInsideToolWindows has no entry for mm.
            FillDockPanel();

            var newTools = ToolWindow.CreateDropDownMenu(_controlsInsideToolWindows.Values, mm);
            // Menu items are added only when no existing View item has the same text as
            // dmmViewTitle.
            if (!viewToolStripMenuItem.DropDownItems.Cast<ToolStripItem>().Any(dropDownItem => dropDownItem.Text == dmmViewTitle))
            {
                viewToolStripMenuItem.DropDownItems.AddRange(newTools);
            }
            var tw = _controlsInsideToolWindows[mm];
            tw.Show(_dockPanel);
            // Sets the dock state to the window's visible state, then brings the window to the
            // front and activates it.
            tw.DockState = tw.VisibleState;
            tw.BringToFront();
            tw.Activate();
            this.ResumeLayout(true);
            return mm;
        }
    }
}
