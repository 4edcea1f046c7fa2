/*
 * Builds and feeds the EC and IVPT plots of the main form from the shared _allObservable stream.
 * MakePlotsEc2947 and MakePlotsIvpt2947 each create axes, channels, tracks and thresholds on their
 * plot control, then subscribe filtered, _context-marshalled slices of the stream, adding every
 * subscription to _compDisp. EC values go to UpdatePlotEc, which buffers count, energy and SSHT
 * per device channel in _valuesEc until a full set has arrived. IVPT values go to UpdatePlotIvpt
 * one at a time, and threshold values update the plots' track thresholds. UpdatePlotFifos routes
 * indicator flags, sample arrays and fast SSHT sets to the FIFO plot, the fast multimeters and the
 * IVPT average channels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Windows.Forms;
using OBDEREN.Common.Utils;
using OBDEREN.Controls.Alerts;
using OBDEREN.Controls.Console;
using OBDEREN.Controls.Multimeter;
using OBDEREN.Controls.Plots;
using OBDEREN.MixedSignalDevices;
using OBDEREN.Observables.Messaging;
using OBDEREN.Testbench.TbOBDEREN2947_8_9;
using ObservableExtensions = System.ObservableExtensions;

namespace ALVAZA
{
 public partial class FormMain : Form
 {
  /// <summary>
  /// Make the Plots
  /// </summary>
  private void MakePlotsEc2947()
  {
   // == Init helpers ==
   _dictChannelIndex = new Dictionary<object, ChannelIndex>(6)
                       {
                        {OBDEREN2947_8_9.Mem2947.AtomValues.CNT1, new ChannelIndex() {Channel = 0, Index = 0}},
                        {OBDEREN2947_8_9.Mem2947.AtomValues.ENERGY1, new ChannelIndex() {Channel = 0, Index = 1}},
                        {OBDEREN2947_8_9.Mem2947.AtomValues.SSHT1, new ChannelIndex() {Channel = 0, Index = 2}},
                        {OBDEREN2947_8_9.Mem2947.AtomValues.CNT2, new ChannelIndex() {Channel = 1, Index = 0}},
                        {OBDEREN2947_8_9.Mem2947.AtomValues.ENERGY2, new ChannelIndex() {Channel = 1, Index = 1}},
                        {OBDEREN2947_8_9.Mem2947.AtomValues.SSHT2, new ChannelIndex() {Channel = 1, Index = 2}},
                       };

   // One buffer per device channel; Cetb holds the latest value of each slot and Tscetb the
   // matching observed value. FlagsFull 0b111 has one bit per slot, and CKey/EKey are the channel
   // keys UpdatePlotEc draws into.
   _valuesEc = new[]
               {
                new ValueEc()
                {
                 // Each slot starts from _timestampedDefault until a real value replaces it.
                 Tscetb = new[] {_timestampedDefault, _timestampedDefault, _timestampedDefault},
                 Cetb = new double[3],
                 Flags = 0,
                 FlagsFull = 0b111,
                 CKey = OBDEREN2947_8_9.Mem2947.AtomValues.CNT1.ToString(),
                 EKey = OBDEREN2947_8_9.Mem2947.AtomValues.ENERGY1.ToString(),
                }, // 0/-1st
                new ValueEc()
                {
                 Tscetb = new[] {_timestampedDefault, _timestampedDefault, _timestampedDefault},
                 Cetb = new double[3],
                 Flags = 0,
                 FlagsFull = 0b111,
                 CKey = OBDEREN2947_8_9.Mem2947.AtomValues.CNT2.ToString(),
                 EKey = OBDEREN2947_8_9.Mem2947.AtomValues.ENERGY2.ToString(),
                }, // 1st/-1
               };

   // The order CNT1, ENERGY1, CNT2, ENERGY2 is shared by atomValues, plotsEc, descBlt and yAxisEc,
   // so index i means the same channel in all of them.
   var descEc = new[]
                {OBDEREN2947_8_9.Mem2947.Description[(int)OBDEREN2947_8_9.Mem2947.AtomValues.CNT1], OBDEREN2947_8_9.Mem2947.Description[(int)OBDEREN2947_8_9.Mem2947.AtomValues.ENERGY1], OBDEREN2947_8_9.Mem2947.Description[(int)OBDEREN2947_8_9.Mem2947.AtomValues.CNT2], OBDEREN2947_8_9.Mem2947.Description[(int)OBDEREN2947_8_9.Mem2947.AtomValues.ENERGY2]};

   // All four EC channels allow panning on both axes.
   var yAxisEc = new[] {true, true, true, true};

   var atomValues = new[]
                    {
                     OBDEREN2947_8_9.Mem2947.AtomValues.CNT1, // 0
                     OBDEREN2947_8_9.Mem2947.AtomValues.ENERGY1, // 6
                     OBDEREN2947_8_9.Mem2947.AtomValues.CNT2, // 16
                     OBDEREN2947_8_9.Mem2947.AtomValues.ENERGY2, // 22
                    };

   // Two entries per channel, Ths at the even index and Thl at the odd one; the loop passes
   // [i*2+1] then [i*2], so for i = 1 (ENERGY1) it passes E1Thl, then E1Ths.
   var atomValuesShtTh = new[]
                         {
                          OBDEREN2947_8_9.Mem2947.AtomValues.C1Ths, // 262
                          OBDEREN2947_8_9.Mem2947.AtomValues.C1Thl, // 256
                          OBDEREN2947_8_9.Mem2947.AtomValues.E1Ths, // 278
                          OBDEREN2947_8_9.Mem2947.AtomValues.E1Thl, // 272
                          OBDEREN2947_8_9.Mem2947.AtomValues.C2Ths, // 294
                          OBDEREN2947_8_9.Mem2947.AtomValues.C2Thl, // 288
                          OBDEREN2947_8_9.Mem2947.AtomValues.E2Ths, // 310
                          OBDEREN2947_8_9.Mem2947.AtomValues.E2Thl // 304
                         };

   // Y axis id per channel: both counts share axis "C" and both energies share axis "E".
   var plotsEc = new[] {"C", "E", "C", "E"};

   // Fourth argument of SetOrAddChannel per channel: channel 1's pair is bound to the BL1MU axis
   // id and channel 2's pair to BL2MU, both created as bottom axes below.
   var descBlt = new[]
                 {
                  OBDEREN2947_8_9.Mem2947.AtomRegs.BL1MU.ToString(), // 12
                  OBDEREN2947_8_9.Mem2947.AtomRegs.BL1MU.ToString(), // 12
                  OBDEREN2947_8_9.Mem2947.AtomRegs.BL2MU.ToString(), // 28
                  OBDEREN2947_8_9.Mem2947.AtomRegs.BL2MU.ToString() // 28
                 };

   // The four axes to create, index-aligned with yAxesDescBlt, yUnitEc and axisPositionX.
   var axisIdsEc = new[]
                   {
                    "C",
                    "E",
                    OBDEREN2947_8_9.Mem2947.AtomRegs.BL1MU.ToString(), // 12
                    OBDEREN2947_8_9.Mem2947.AtomRegs.BL2MU.ToString() // 28
                   };

   var fullDescBlt = new[] {OBDEREN2947_8_9.Mem2947.Description[(int)OBDEREN2947_8_9.Mem2947.AtomRegs.BL1MU], OBDEREN2947_8_9.Mem2947.Description[(int)OBDEREN2947_8_9.Mem2947.AtomRegs.BL2MU]};

   // Axis titles. For C and E, the first word of the description has trailing '1' and '2'
   // stripped, so a word such as "Cnt1" becomes "Cnt". For the BL axes, the title is the text
   // before the first " (".
   var yAxesDescBlt = new string[]
                      {
                       descEc[0].Split(new[] {' '}, StringSplitOptions.RemoveEmptyEntries)[0].TrimEnd('1', '2'), // Cnt
                       descEc[1].Split(new[] {' '}, StringSplitOptions.RemoveEmptyEntries)[0].TrimEnd('1', '2'), // Energy
                       fullDescBlt[0].Split(new[] {" ("}, StringSplitOptions.RemoveEmptyEntries)[0], // BL1
                       fullDescBlt[1].Split(new[] {" ("}, StringSplitOptions.RemoveEmptyEntries)[0], // BL2
                      };

   // Units come from AtomUnit, indexed by the integer value of the AtomValues or AtomRegs entry,
   // just like Description.
   var yUnitEc = new[]
                 {
                  OBDEREN2947_8_9.Mem2947.AtomUnit[(int)OBDEREN2947_8_9.Mem2947.AtomValues.CNT1],
                  OBDEREN2947_8_9.Mem2947.AtomUnit[(int)OBDEREN2947_8_9.Mem2947.AtomValues.ENERGY1],
                  OBDEREN2947_8_9.Mem2947.AtomUnit[(int)OBDEREN2947_8_9.Mem2947.AtomRegs.BL1MU],
                  OBDEREN2947_8_9.Mem2947.AtomUnit[(int)OBDEREN2947_8_9.Mem2947.AtomRegs.BL2MU],
                 };

   // C sits on the left, E on the right, and both BL axes at the bottom.
   var axisPositionX = new[] {"Left", "Right", "Bottom", "Bottom"};


   // == Setup ==
   for (int i = 0; i < axisIdsEc.Length; ++i)
    _plotEc.PlotControl.SetOrAddAxis(yAxesDescBlt[i], yUnitEc[i], axisIdsEc[i], axisPositionX[i]);

   // Creates one plot channel per entry of atomValues and attaches its pan settings and threshold
   // pair.
   for (int i = 0; i < atomValues.Length; ++i)
   {
    // Drops the bracketed tail of the description; a description without " (" is used whole.
    var descPars = descEc[i].Split(new[] {" ("}, StringSplitOptions.RemoveEmptyEntries)[0]; // Without axis

    // The enum name is the channel key; it must match the CKey/EKey strings in _valuesEc, or
    // UpdatePlotEc would draw into a different key.
    var atomKey = atomValues[i].ToString();

    var axisId = plotsEc[i];
    _plotEc.PlotControl.SetOrAddChannel(descPars, atomKey, axisId, descBlt[i]);
    _plotEc.PlotControl.SetXAxisPan(atomKey, yAxisEc[i]);
    _plotEc.PlotControl.SetYAxisPan(atomKey, yAxisEc[i]);
    // Threshold names are the enum names; the track updates below use the same ToString form to
    // reach them.
    _plotEc.PlotControl.SetOrAddThreshold(atomKey, atomValuesShtTh[i * 2 + 1].ToString(), atomValuesShtTh[i * 2].ToString(), PlotCtrl.ThreshSel.Default);
   }

   // == Subscriptions ==
   // Set the plot data
   var evEc = _allObservable
              .Where(obsval => obsval.NameType == _obderen294X.tAtomValues)
              .Where(obsval => (OBDEREN2947_8_9.Mem2947.AtomValues)obsval.OName <= OBDEREN2947_8_9.Mem2947.AtomValues.SSHT2)
              .ObserveOn(_context);

   // The filter keeps atom values at or below SSHT2 in enum order, and ObserveOn(_context)
   // delivers them on that context before UpdatePlotEc touches the plot. Disposing _compDisp ends
   // this subscription.
   _compDisp.Add(evEc.Subscribe(UpdatePlotEc));



   // Subscribe to threshold updates
   var listEcTrackThresh = new List<OBDEREN2947_8_9.Mem2947.AtomValues>()
                           {
                            OBDEREN2947_8_9.Mem2947.AtomValues.C1Ths,
                            OBDEREN2947_8_9.Mem2947.AtomValues.C1Thl,
                            OBDEREN2947_8_9.Mem2947.AtomValues.C2Ths,
                            OBDEREN2947_8_9.Mem2947.AtomValues.C2Thl,
                            OBDEREN2947_8_9.Mem2947.AtomValues.E1Ths,
                            OBDEREN2947_8_9.Mem2947.AtomValues.E1Thl,
                            OBDEREN2947_8_9.Mem2947.AtomValues.E2Ths,
                            OBDEREN2947_8_9.Mem2947.AtomValues.E2Thl,
                           };

   // Feeds the eight count and energy SSHT thresholds back into the EC plot whenever their values
   // arrive on the stream.
   var evTrackSsht = _allObservable
                     .Where(obsval => obsval.NameType == _obderen294X.tAtomValues)
                     .Where(obsval => listEcTrackThresh.Contains((OBDEREN2947_8_9.Mem2947.AtomValues)obsval.OName))
                     .ObserveOn(_context);

   _compDisp.Add(evTrackSsht.Subscribe(x =>
                                       {
                                        // The enum name is the same string that SetOrAddThreshold
                                        // received, which is how the plot finds the threshold.
                                        var name = ((OBDEREN2947_8_9.Mem2947.AtomValues)x.OName).ToString();
                                        // The unboxing cast throws InvalidCastException inside the
                                        // observer if OVal is not a boxed double.
                                        var val = (double)x.OVal;
                                        _plotEc.PlotControl.UpdateTrackThreshold(name, val);
                                       }));

   // The same handler serves both the EC and IVPT plot controls.
   _plotEc.PlotControl.ThresholdUpdateEvent += PlotControl_ThresholdUpdateEvent;

   // Lets the plot control redraw on its own after channel updates.
   _plotEc.PlotControl.EnableAutoRefresh = true;
   // On CSV export every "_m" in a key becomes "_", so a key "X_m1" is written as "X_1".
   _plotEc.PlotControl.CSVExportKeyManipulation = key => key.Replace("_m", "_");
   _plotEc.PlotControl.AddExportAllContextMenuEntry();
  }

  /// <summary>
  /// Update values for the EC plot
  /// </summary>
  /// <param name="tsObsVal"></param>
  private void UpdatePlotEc(BaseObsVal tsObsVal)
  {
   // While this mode flag is false, incoming EC values are dropped, not buffered.
   if (!_obderen294X.GetDictCNTorSSHTMode)
    return;

   // Throws KeyNotFoundException for any name outside the six dictionary keys.
   var channelIndex = _dictChannelIndex[tsObsVal.OName];

   // Slot 0, 1 and 2 give bits 1, 2 and 4.
   var bit = 1 << channelIndex.Index;

   // A second value for a slot before the set completes only overwrites it; the bit is already
   // set.
   _valuesEc[channelIndex.Channel].Flags |= bit; // Set bit for value
   _valuesEc[channelIndex.Channel].Cetb[channelIndex.Index] = (double)tsObsVal.OVal;
   _valuesEc[channelIndex.Channel].Tscetb[channelIndex.Index] = tsObsVal;

   // Plotting waits on AllFlags. Flags holds one bit per slot: CNT1 then SSHT1 leaves 0b101, and
   // ENERGY1 then makes 0b111, equal to FlagsFull.
   if (!_valuesEc[channelIndex.Channel].AllFlags)
    return;

   // An empty or whitespace key skips that line without affecting the other.
   var eKey = _valuesEc[channelIndex.Channel].EKey;
   var cKey = _valuesEc[channelIndex.Channel].CKey;



   if (!string.IsNullOrWhiteSpace(cKey))
   {
    // The count is plotted with the channel's SSHT slot (Cetb[2]) as its second value.
    _plotEc.PlotControl.UpdateChannel(cKey, _valuesEc[channelIndex.Channel].Cetb[0], _valuesEc[channelIndex.Channel].Cetb[2]);
   }
   if (!string.IsNullOrWhiteSpace(eKey))
   {
    // The energy uses the same SSHT slot, so both lines of a channel share one second value per
    // set.
    _plotEc.PlotControl.UpdateChannel(eKey, _valuesEc[channelIndex.Channel].Cetb[1], _valuesEc[channelIndex.Channel].Cetb[2]);
   }

   // Clearing all bits means the next point needs all three slots to arrive again.
   _valuesEc[channelIndex.Channel].Flags = 0; // del all flags
  }

  #region IVPT

  /// <summary>
  ///  Make the Plots
  /// </summary>
  private void MakePlotsIvpt2947()
  {
   // Descriptions of the plots (64; 66; 68; 70; 144; 147; 160; 162; 164)
   // Except CNT because offset/nonlinearity unknown.
   var atomValues = new[]
                    {
                     OBDEREN2947_8_9.Mem2947.AtomValues.CURRENT1, // 144
                     OBDEREN2947_8_9.Mem2947.AtomValues.CURRENT2, // 160
                     OBDEREN2947_8_9.Mem2947.AtomValues.POWER, // 147
                     OBDEREN2947_8_9.Mem2947.AtomValues.PASVOLT, // 162
                     OBDEREN2947_8_9.Mem2947.AtomValues.DIETEMP // 164
                    };

   // Max/Min pairs for track lines, two per entry of atomValues. POWER at index 2 takes the Aux
   // pair, and the loop passes the Min entry before the Max one.
   var atomValuesTh = new[]
                      {
                       OBDEREN2947_8_9.Mem2947.AtomValues.I1Max,
                       OBDEREN2947_8_9.Mem2947.AtomValues.I1Min,
                       OBDEREN2947_8_9.Mem2947.AtomValues.I2Max,
                       OBDEREN2947_8_9.Mem2947.AtomValues.I2Min,
                       OBDEREN2947_8_9.Mem2947.AtomValues.AuxMax,
                       OBDEREN2947_8_9.Mem2947.AtomValues.AuxMin,
                       OBDEREN2947_8_9.Mem2947.AtomValues.PasVMax,
                       OBDEREN2947_8_9.Mem2947.AtomValues.PasVMin,
                       OBDEREN2947_8_9.Mem2947.AtomValues.MaxDieThresh,
                       OBDEREN2947_8_9.Mem2947.AtomValues.MinDieThresh
                      };

   // Plot threshold pairs, Ths before Thl, in the same index pairs; the DIETEMP pair at index 8-9
   // is skipped by the loop.
   var atomValuesPlotTh = new[]
                          {
                           OBDEREN2947_8_9.Mem2947.AtomValues.I1Ths, // 386
                           OBDEREN2947_8_9.Mem2947.AtomValues.I1Thl, // 384
                           OBDEREN2947_8_9.Mem2947.AtomValues.I2Ths, // 402
                           OBDEREN2947_8_9.Mem2947.AtomValues.I2Thl, // 400
                           OBDEREN2947_8_9.Mem2947.AtomValues.AuxThs, // 390
                           OBDEREN2947_8_9.Mem2947.AtomValues.AuxThl, // 388
                           OBDEREN2947_8_9.Mem2947.AtomValues.PasVThs, // 406
                           OBDEREN2947_8_9.Mem2947.AtomValues.PasVThl, // 404
                           OBDEREN2947_8_9.Mem2947.AtomValues.MaxDieThresh, // 90
                           OBDEREN2947_8_9.Mem2947.AtomValues.MinDieThresh // 88
                          };


   // Same order as atomValues, so descIvpt[i] describes channel i.
   var descIvpt = new[]
                  {
                   OBDEREN2947_8_9.Mem2947.Description[(int)OBDEREN2947_8_9.Mem2947.AtomValues.CURRENT1], OBDEREN2947_8_9.Mem2947.Description[(int)OBDEREN2947_8_9.Mem2947.AtomValues.CURRENT2], OBDEREN2947_8_9.Mem2947.Description[(int)OBDEREN2947_8_9.Mem2947.AtomValues.POWER],
                   OBDEREN2947_8_9.Mem2947.Description[(int)OBDEREN2947_8_9.Mem2947.AtomValues.PASVOLT], OBDEREN2947_8_9.Mem2947.Description[(int)OBDEREN2947_8_9.Mem2947.AtomValues.DIETEMP]
                  };

   // Panning is disabled only for DIETEMP.
   var yAxisIvpt = new[] {true, true, true, true, false};

   // The four y axes, index-aligned with yUnitIvpt, yAxesDesc and axisPositionX.
   var plotsIvpt = new[] {"I", "V", "P", "T"};

   var yUnitIvpt = new[]
                   {
                    OBDEREN2947_8_9.Mem2947.AtomUnit[(int)OBDEREN2947_8_9.Mem2947.AtomValues.CURRENT1], // I
                    OBDEREN2947_8_9.Mem2947.AtomUnit[(int)OBDEREN2947_8_9.Mem2947.AtomValues.PASVOLT], // V
                    OBDEREN2947_8_9.Mem2947.AtomUnit[(int)OBDEREN2947_8_9.Mem2947.AtomValues.POWER], // P
                    OBDEREN2947_8_9.Mem2947.AtomUnit[(int)OBDEREN2947_8_9.Mem2947.AtomValues.DIETEMP], // T
                   };

   // The indices 0, 3, 2, 4 pick current, PASVOLT, POWER and DIETEMP, which matches the I, V, P, T
   // order of plotsIvpt.
   var yAxesDesc = new[]
                   {
                    descIvpt[0].Split(new[] {" ("}, StringSplitOptions.RemoveEmptyEntries)[0],
                    descIvpt[3].Split(new[] {" ("}, StringSplitOptions.RemoveEmptyEntries)[0],
                    descIvpt[2].Split(new[] {" ("}, StringSplitOptions.RemoveEmptyEntries)[0],
                    descIvpt[4].Split(new[] {" ("}, StringSplitOptions.RemoveEmptyEntries)[0]
                   };

   var axisPositionX = new[] {"Left", "Right", "Left", "Right"};

   // Y axis per channel: both currents on "I", POWER on "P", PASVOLT on "V" and DIETEMP on "T".
   var axisIds = new[] {"I", "I", "P", "V", "T"};
   // Every channel shares the single time axis "t" created just below.
   var axisX = new[] {"t", "t", "t", "t", "t"};

   // == Setup ==
   // Set time axis x
   _plotIvpt.PlotControl.SetOrAddAxis("Time", "s", axisX[0], "Bottom");

   // Set Y-Axis
   for (int i = 0; i < plotsIvpt.Length; ++i)
    _plotIvpt.PlotControl.SetOrAddAxis(yAxesDesc[i], yUnitIvpt[i], plotsIvpt[i], axisPositionX[i]);


   // Set lines y-Axis
   for (int i = 0; i < atomValues.Length; ++i)
   {
    // The enum name is the channel key that UpdatePlotIvpt later builds from the incoming OName.
    var atomKey = atomValues[i].ToString();
    _plotIvpt.PlotControl.SetOrAddChannel(descIvpt[i], atomKey, axisIds[i], axisX[i]);
    _plotIvpt.PlotControl.SetXAxisPan(atomKey, yAxisIvpt[i]);
    _plotIvpt.PlotControl.SetYAxisPan(atomKey, yAxisIvpt[i]);
    // Track lines: for i = 0 this passes I1Min, then I1Max.
    _plotIvpt.PlotControl.SetOrAddTrack(atomKey, atomValuesTh[i * 2 + 1].ToString(), atomValuesTh[i * 2].ToString());

    // DIETEMP gets only its track from the line above; its threshold pair is not registered here.
    if (atomValues[i] != OBDEREN2947_8_9.Mem2947.AtomValues.DIETEMP)
     _plotIvpt.PlotControl.SetOrAddThreshold(atomKey, atomValuesPlotTh[i * 2 + 1].ToString(), atomValuesPlotTh[i * 2].ToString(), PlotCtrl.ThreshSel.Default);
   }

   // Same auto-refresh and CSV key rule (each "_m" becomes "_") as the EC plot.
   _plotIvpt.PlotControl.EnableAutoRefresh = true;
   _plotIvpt.PlotControl.CSVExportKeyManipulation = key => key.Replace("_m", "_");

   // Draws the configured, still empty plot once before any data arrives.
   _plotIvpt.RefreshPlot(true);

   // == Subscriptions ==
   var listIvpt = new List<OBDEREN2947_8_9.Mem2947.AtomValues>(5)
                  {
                   OBDEREN2947_8_9.Mem2947.AtomValues.CURRENT1, // 144
                   OBDEREN2947_8_9.Mem2947.AtomValues.CURRENT2, // 160
                   OBDEREN2947_8_9.Mem2947.AtomValues.POWER, // 147
                   OBDEREN2947_8_9.Mem2947.AtomValues.PASVOLT, // 162
                   OBDEREN2947_8_9.Mem2947.AtomValues.DIETEMP, // 164
                  };

   // Passes only the five IVPT quantities, marshalled onto _context before UpdatePlotIvpt runs.
   var evPlotIvpt = _allObservable
                    .Where(obsval => obsval.NameType == _obderen294X.tAtomValues)
                    .Where(obsval => listIvpt.Contains((OBDEREN2947_8_9.Mem2947.AtomValues)obsval.OName))
                    .ObserveOn(_context);

   // Ends with the other subscriptions when _compDisp is disposed.
   _compDisp.Add(evPlotIvpt.Subscribe(UpdatePlotIvpt));

   // Subscribe to threshold updates
   var listIvptTrackThresh = new List<OBDEREN2947_8_9.Mem2947.AtomValues>()
                             {
                              OBDEREN2947_8_9.Mem2947.AtomValues.I1Max, // 66
                              OBDEREN2947_8_9.Mem2947.AtomValues.I1Min, // 64
                              OBDEREN2947_8_9.Mem2947.AtomValues.I1Ths, // 386
                              OBDEREN2947_8_9.Mem2947.AtomValues.I1Thl, // 384
                              OBDEREN2947_8_9.Mem2947.AtomValues.I2Max, // 82
                              OBDEREN2947_8_9.Mem2947.AtomValues.I2Min, // 80
                              OBDEREN2947_8_9.Mem2947.AtomValues.I2Ths, // 402
                              OBDEREN2947_8_9.Mem2947.AtomValues.I2Thl, // 400
                              OBDEREN2947_8_9.Mem2947.AtomValues.AuxThs, // 390
                              OBDEREN2947_8_9.Mem2947.AtomValues.AuxThl, // 388
                              OBDEREN2947_8_9.Mem2947.AtomValues.AuxMax, // 70
                              OBDEREN2947_8_9.Mem2947.AtomValues.AuxMin, // 68
                              OBDEREN2947_8_9.Mem2947.AtomValues.PasVMax, // 86
                              OBDEREN2947_8_9.Mem2947.AtomValues.PasVMin, // 84
                              OBDEREN2947_8_9.Mem2947.AtomValues.PasVThs, // 406
                              OBDEREN2947_8_9.Mem2947.AtomValues.PasVThl, // 404
                              OBDEREN2947_8_9.Mem2947.AtomValues.MaxDieThresh, // 90
                              OBDEREN2947_8_9.Mem2947.AtomValues.MinDieThresh, // 88
                             };

   // Tracks both the Max/Min track lines and the Ths/Thl plot thresholds, eighteen names in all.
   var evTrack = _allObservable
                 .Where(obsval => obsval.NameType == _obderen294X.tAtomValues)
                 .Where(obsval => listIvptTrackThresh.Contains((OBDEREN2947_8_9.Mem2947.AtomValues)obsval.OName))
                 .ObserveOn(_context);

   _compDisp.Add(evTrack.Subscribe(x =>
                                   {
                                    // The enum name matches the names given to SetOrAddTrack and
                                    // SetOrAddThreshold, so each value reaches its line.
                                    var name = ((OBDEREN2947_8_9.Mem2947.AtomValues)x.OName).ToString();
                                    var val = (double)x.OVal;
                                    // The unboxing cast throws InvalidCastException in the
                                    // observer if OVal is not a boxed double.
                                    _plotIvpt.PlotControl.UpdateTrackThreshold(name, val);
                                   }));

   // Shares the handler with the EC plot.
   _plotIvpt.PlotControl.ThresholdUpdateEvent += PlotControl_ThresholdUpdateEvent;

   // Adds the export-all entry to the IVPT plot's context menu.
   _plotIvpt.PlotControl.AddExportAllContextMenuEntry();
  }

  /// <summary>
  /// Dispatches on the runtime type of OVal: bool, array of int/double containers, or FastSSHTSet.
  /// Any other type is ignored.
  /// </summary>
  private void UpdatePlotFifos(BaseObsVal tsObsVal)
  {
   // Does nothing unless GetDictCNTMode is set; this is a different flag from the one the EC and
   // IVPT updates check.
   if (!_obderen294X.GetDictCNTMode)
    return;

   if (tsObsVal.OVal is bool)
   {
    // A bool only switches the FIFO plot's indicator.
    _plotFifos.PlotControl.PlotIndicator((bool)tsObsVal.OVal);
   }
   else if (tsObsVal.OVal is ObjectContainer<int, double>[])
   {
    // The type check above guarantees the cast; the null test stays as a guard.
    var arr = tsObsVal.OVal as ObjectContainer<int, double>[];

    if (arr != null)
    {
     // An empty array returns early, because Average throws InvalidOperationException on an empty
     // sequence.
     if (arr.Length == 0)
      return;

     // The mean of the sample values feeds the multimeter and the IVPT average line.
     var avg = arr.Average(o => o.Obj);

     var oname = tsObsVal.OName.ToString();

     // Plots every sample of the block under the observed name, passing the constant 0.000782
     // unchanged as the third argument.
     _plotFifos.PlotControl.UpdateChannel(oname, arr.Select(s => s.Obj), 0.000782);

     // Show values in Multimeter
     if (oname == _fifoChaStrings[0])
     {
      // The position in _fifoChaStrings picks the meter: 0 I1, 1 I2, 2 PasV, 3 Aux. A name
      // matching none updates no meter, but it is still plotted.
      _fastMultimeterI1.Value = avg;
     }
     else if (oname == _fifoChaStrings[1])
     {
      _fastMultimeterI2.Value = avg;
     }
     else if (oname == _fifoChaStrings[2])
     {
      _fastMultimeterPasV.Value = avg;
     }
     else if (oname == _fifoChaStrings[3])
     {
      _fastMultimeterAux.Value = avg;
     }

     // The average is drawn on the IVPT plot under the name with "Avg" appended, at the sample's
     // timestamp.
     _plotIvpt.PlotControl.UpdateChannel(oname + "Avg", avg, tsObsVal.Timestamp);
    }
   }
   else if (tsObsVal.OVal is OBDEREN2947_8_9.FastSSHTSet)
   {
    // The cast mirrors the type check above; a null result returns.
    var fs = tsObsVal.OVal as OBDEREN2947_8_9.FastSSHTSet;

    if (fs == null)
     return;

    // Each quantity is plotted only when its converted flag is set, and all use StartOfConversion
    // as their second value. The _fifoChaStrings indices are the same as in the array branch.
    if (fs.AuxConverted)
    {
     _plotFifos.PlotControl.UpdateChannel(_fifoChaStrings[3], fs.AuxPhy, fs.StartOfConversion);
     _fastMultimeterAux.Value = fs.AuxPhy;
    }

    if (fs.I1Converted)
    {
     _plotFifos.PlotControl.UpdateChannel(_fifoChaStrings[0], fs.I1Phy, fs.StartOfConversion);
     _fastMultimeterI1.Value = fs.I1Phy;
    }

    if (fs.I2Converted)
    {
     _plotFifos.PlotControl.UpdateChannel(_fifoChaStrings[1], fs.I2Phy, fs.StartOfConversion);
     _fastMultimeterI2.Value = fs.I2Phy;
    }

    if (fs.PasVConverted)
    {
     _plotFifos.PlotControl.UpdateChannel(_fifoChaStrings[2], fs.PasVPhy, fs.StartOfConversion);
     _fastMultimeterPasV.Value = fs.PasVPhy;
    }
   }
  }

  /// <summary>
  /// Update values for the IVPT plot
  /// </summary>
  /// <param name="tsObsVal"></param>
  private void UpdatePlotIvpt(BaseObsVal tsObsVal)
  {
   // Plots each IVPT value as soon as it arrives, with no buffering, under the enum-name key and
   // the value's timestamp; values are dropped while GetDictCNTorSSHTMode is false.
   if (_obderen294X.GetDictCNTorSSHTMode)
    _plotIvpt.PlotControl.UpdateChannel(((OBDEREN2947_8_9.Mem2947.AtomValues)tsObsVal.OName).ToString(), (double)tsObsVal.OVal, tsObsVal.Timestamp);
  }

  #endregion

 }
}
