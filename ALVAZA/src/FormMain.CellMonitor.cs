/*
 * Builds and feeds the cell monitor part of the main form: for each daisy-chained IC it makes a
 * multimeter view and a plot view, holding one multimeter and one plot channel per cell, both
 * keyed by a name formatted from the IC index and the cell index. Multimeters are kept in
 * _spareMultimeters and plot channels in _sparePlots. The first AddMultimeter or AddPlotChannel
 * call that creates an entry also subscribes once to _allObservable. From then on, each value
 * whose string name matches a stored key becomes an action run on _context. CellMonitorGuiUpdate
 * instead writes an ADAX result straight into the stored multimeters.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using OBDEREN.MixedSignalDevices;
using OBDEREN.Observables.Messaging;
using System.Reactive.Linq;
using OBDEREN.Common.Utils;
using MixedSignal = OBDEREN.MixedSignalDevices.OBDEREN2947_8_9;
using OBDEREN.Controls.Plots;
using OBDEREN.Controls.Multimeter;
using Ctrls = OBDEREN.Controls;
using System.Reactive.Concurrency;
using System.Reactive.Subjects;
using static OBDEREN.Controls.Plots.PlotCtrl;
    

namespace ALVAZA
{
  public partial class FormMain : Form
  {
    /// <summary>
    /// Distributes the cell voltages of an ADAX result to the matching cell monitor multimeters.
    /// </summary>
    public void CellMonitorGuiUpdate(ObsVal<MixedSignal.CmdCode68xx, double[]> val)
    {
      // Any other command, or a result without values, leaves the multimeters untouched.
      if (val.Name != MixedSignal.CmdCode68xx.ADAX || val.Val == null)
        return;
      int daisyChainIndex, cellIndex;
      daisyChainIndex = 0;
      cellIndex = 0;  // assume first cell
      // The flat value array is spread over ICs in order. Example: with multimeters for (0,0..2)
      // and (1,0..2), values 0 to 2 go to IC 0. Value 3 misses (0,3) and moves on to (1,0), so
      // values 3 to 5 go to IC 1. Value 6 misses both (1,3) and (2,0), which ends the loop.
      foreach (double voltage in val.Val)
      {
        var dmmName = String.Format(_obderen294X.AutoUpdateCellMonitorsDmmFormat, daisyChainIndex, cellIndex);
        Multimeter dmm;
        if (!_spareMultimeters.TryGetValue(dmmName, out dmm))
        {
          // Only one IC is skipped forward per miss, so an IC with no multimeters ends the
          // distribution.
          daisyChainIndex += 1;
          cellIndex = 0; // next ic cell index start from 0 again
          dmmName = String.Format(_obderen294X.AutoUpdateCellMonitorsDmmFormat, daisyChainIndex, cellIndex);
          if (!_spareMultimeters.TryGetValue(dmmName, out dmm))
            break;
        }
        dmm.Value = voltage;

        cellIndex += 1;
      }
    }

    public void AddPlotView(String plotViewName, String plotViewTitle)
    {
      // The dictionary is made on first use, and a view name that already exists returns without
      // changes.
      if (_sparePlotViews == null) _sparePlotViews = new Dictionary<string, Scope>();
      if (_sparePlotViews.ContainsKey(plotViewName)) return; // no op

      var newScope = new Scope
      {
        BackColor = System.Drawing.SystemColors.Control,
        Dock = System.Windows.Forms.DockStyle.Fill,
        Location = new System.Drawing.Point(3, 16),
        Name = plotViewName,
        Size = new System.Drawing.Size(494, 381),
        TabIndex = 0,
        Tag = plotViewTitle,
        ZoomFitAllPlotsDlgt = ZoomFitAllPlots,
      };
      // The scope is registered before it is added to the panel and before the tool window is
      // built from it.
      _sparePlotViews[plotViewName] = newScope;
      flowLayoutPanel1.Controls.Add(newScope);

      newScope.PlotControl.SetOrAddAxis("Time", "s", "t", "Bottom", AxisType.Linear, "F3");
      newScope.PlotControl.SetOrAddAxis(plotViewTitle, "V", "V", "Left", AxisType.Linear, "g3");
      newScope.PlotControl.EnableAutoRefresh = true;
      // On CSV export, "_m" in a channel key is written as "_".
      newScope.PlotControl.CSVExportKeyManipulation = (key) => key.Replace("_m", "_");
      newScope.PlotControl.RemoveThreshhMenuItem();
      newScope.PlotControl.RemoveTrackersMenuItem();
      newScope.PlotControl.AddExportAllContextMenuEntry();

      FillDockPanel();
      // The menu entry is always built, but it is only added when no item with the same title text
      // exists. This way, views that share a title get one entry.
      var viewToolStripEntry = ToolWindow.CreateDropDownMenu(_controlsInsideToolWindows.Values, newScope);
      // Only add if not already exists
      if (viewToolStripMenuItem.DropDownItems.Cast<ToolStripItem>().Any((dropDownItem) => dropDownItem.Text == plotViewTitle) == false)
        viewToolStripMenuItem.DropDownItems.AddRange(viewToolStripEntry);
      // This lookup relies on FillDockPanel having put newScope into _controlsInsideToolWindows.
      // Showing and activating the window takes the focus, so batch callers store and restore the
      // active content around this call.
      var twdw = _controlsInsideToolWindows[newScope];
      twdw.Show(_dockPanel);
      twdw.DockState = twdw.VisibleState;
      twdw.BringToFront();
      twdw.Activate();
      ResumeLayout(true);
    }
    public bool HasPlotChannel(String plotName)
    {
      // Returns false rather than throwing before any channel exists.
      return _sparePlots != null && _sparePlots.ContainsKey(plotName);
    }
    public void AddPlotChannel(String plotViewName, String plotName, String plotTitle)
    {
      Scope plotView;
      // A channel can only be added to a view created earlier by AddPlotView. Otherwise the call
      // does nothing.
      if (!_sparePlotViews.TryGetValue(plotViewName, out plotView)) return; // no op
      if (_sparePlots == null) _sparePlots = new ConcurrentDictionary<string, Scope>();
      if (_sparePlots.ContainsKey(plotName)) return; // no op

      // Only make the first channel of a plot view visible by default
      var makeVisible = plotView.PlotControl.ChannelCount == 0;

      // Channels take volts on the value axis and time on the other axis, matching the axes set up
      // in AddPlotView.
      plotView.PlotControl.SetOrAddChannel(plotTitle, plotName, "V", "t", PlotCtrl.LineSeriesType.Value);
      plotView.PlotControl.SetXAxisPan(plotName, true);
      plotView.PlotControl.SetYAxisPan(plotName, true);
      plotView.PlotControl.SetChannelVisibility(plotName, makeVisible);

      // save channel in existing plot
      _sparePlots[plotName] = plotView;
      // One subscription serves all channels. The plot is looked up per value, so channels added
      // later are picked up without subscribing again.
      if (_sparePlotsFilter != null) return; // we are already subscribed

      // A plain double is plotted at the observable's timestamp. An ObjectContainer is plotted
      // with Tag as the value and Obj as the time. The lookup runs on the producing thread, and
      // only the plot update moves to _context.
      var strObs = _allObservable
        .Select((obsval) =>
        {
          if (obsval.NameType != typeof(string)) return null;
          if (obsval.ValType == typeof(double))
          {
            Scope plot;
            if (!_sparePlots.TryGetValue((String)obsval.OName, out plot)) return null;
            return new Action(() => plot.PlotControl.UpdateChannel((String)obsval.OName, (double)obsval.OVal, obsval.Timestamp));
          }
          else if (obsval.ValType == typeof(ObjectContainer<double, DateTime>))
          {
            Scope plot;
            if (!_sparePlots.TryGetValue((String)obsval.OName, out plot)) return null;
            ObjectContainer<double, DateTime> val = (ObjectContainer<double, DateTime>)obsval.OVal;
            return new Action(() => plot.PlotControl.UpdateChannel((String)obsval.OName, val.Tag, val.Obj));
          }
          return null;
        })
        .Where((x) => x != null)
        .Select((x) => x);

      // Disposing _compDisp ends this subscription.
      _sparePlotsFilter = strObs.ObserveOn(_context).Subscribe(x => x());
      _compDisp.Add(_sparePlotsFilter);
    }
    public void CellMonitorAddPlots()
    {
      // Plot channel names come from the same format as the multimeter names, so one named value
      // feeds both a multimeter and a plot. View names are 0-based ("IC0"), and titles are
      // 1-based.
      var count = _obderen294X.CellMonitorCellCount;
      for (int tabIdx = 0; tabIdx < _obderen294X.IsoDaisyChainLength68xx; tabIdx++)
      {
        DockPanelStoreActiveContent();
        var plotViewName = "IC" + tabIdx;
        AddPlotView(plotViewName, "IC" + (tabIdx + 1) + " Cells Plot");
        for (int cellIndex = 0; cellIndex < count; cellIndex++)
        {
          var dmmName = String.Format(_obderen294X.AutoUpdateCellMonitorsDmmFormat, tabIdx, cellIndex);
          // Existing channels are kept, so calling this again only adds cells that are missing.
          if (HasPlotChannel(dmmName)) continue;
          AddPlotChannel(plotViewName, dmmName, "Cell " + (cellIndex + 1));
        }
        DockPanelRestoreActiveContent();
      }
    }
    public void DockPanelStoreActiveContent()
    {
      _dockPanelActiveTwdw = _dockPanel.ActiveContent as ToolWindow;
    }
    public void DockPanelRestoreActiveContent()
    {
      // Nothing is restored if no tool window was stored or if it is still the active one.
      if (_dockPanelActiveTwdw == null || _dockPanelActiveTwdw == _dockPanel.ActiveContent) return;

      // bring the previously active tool window back to front
      _dockPanelActiveTwdw.Show(_dockPanel);
      _dockPanelActiveTwdw.DockState = _dockPanelActiveTwdw.VisibleState;
      _dockPanelActiveTwdw.BringToFront();
      _dockPanelActiveTwdw.Activate();
    }
    public void CellMonitorAddMultimeters()
    {
      var cellCount = _obderen294X.CellMonitorCellCount;
      for (int tabIdx = 0; tabIdx < _obderen294X.IsoDaisyChainLength68xx; tabIdx++)
      {
        DockPanelStoreActiveContent();
        var dmmViewName = "IC" + tabIdx;
        AddMultimeterView(dmmViewName, "IC" + (tabIdx + 1) + " Cell Voltages");
        for (int cellIndex = 0; cellIndex < cellCount; cellIndex++)
        {
          var dmmName = String.Format(_obderen294X.AutoUpdateCellMonitorsDmmFormat, tabIdx, cellIndex);
          // The check keeps a second pass from making duplicates when the cell count grows.
          if (GetMultimeter(dmmName) != null) continue; // already exist
          AddMultimeter(dmmViewName, dmmName, "Cell " + (cellIndex + 1)).SetUnit(0, "V", 1, 6, 100e-6);
        }
        DockPanelRestoreActiveContent();
      }

      // Once at least one IC exists, the menu item mapped to auto-update group N1 is switched on
      // by calling its click handler directly. This only happens if the item is still unchecked.
      if (_obderen294X.IsoDaisyChainLength68xx > 0)
      {
        // Takes the first menu item mapped to N1, or null if there is none.
        var cellMonitorsItem = _toolStripAutoUpdateDict.Where(kv => kv.Value == MixedSignal.AutoUpdateGroups.N1).Select(kv => kv.Key).FirstOrDefault();
        // enable update only if we have least one cell monitor
        if (cellMonitorsItem != null && !cellMonitorsItem.Checked)
        {
          var autoGroupMenuItemsGuiChecked = enableToolStripMenuItem.Checked;   // protect this value because autoUpdateGroupsToolStripMenuItem_Click may change it
          autoUpdateGroupsToolStripMenuItem_Click(cellMonitorsItem, null);
          enableToolStripMenuItem.Checked = autoGroupMenuItemsGuiChecked;       // Set bench original Checked value
        }
      }
    }
    /// <summary>
    /// Retrieve a multimeter - returns null if it has not been created yet.
    /// </summary>
    public Multimeter GetMultimeter(String dmmName)
    {
      Multimeter dmm;
      if (_spareMultimeters != null)
        if (_spareMultimeters.TryGetValue(dmmName, out dmm)) return dmm;
      return null;
    }
    public Multimeter AddMultimeter(String dmmViewName, String dmmName, String dmmTitle)
    {
      // Add in the multimeter view
      Multimeter spareMultimeter;
      MultimeterView dmmView;
      // Returns null when no view is registered under dmmViewName.
      if (!_spareMultimeterViews.TryGetValue(dmmViewName, out dmmView)) return null; // no op
      if (_spareMultimeters == null) _spareMultimeters = new ConcurrentDictionary<string, Multimeter>();
      // A name that already exists returns the same instance, without a second registration or
      // subscription.
      if (_spareMultimeters.TryGetValue(dmmName, out spareMultimeter)) return spareMultimeter;

      spareMultimeter = dmmView.GetMultimeter(dmmView.AddMultimeter(dmmTitle, false));
      spareMultimeter.DisplayForeColor = System.Drawing.Color.White;
      spareMultimeter.DisplayBackColor = System.Drawing.Color.Blue;

      // save it for the current tab index
      _spareMultimeters[dmmName] = spareMultimeter;
      // Registers the multimeter with the background worker under "GUI_" plus its name, together
      // with its InvokeRequired check and Invoke, so that work for it can be passed to the
      // control's thread.
      _testbench.BackgrWorker.AddExecutionObject($"GUI_{dmmName}", spareMultimeter, () => spareMultimeter.InvokeRequired, spareMultimeter.Invoke);
      spareMultimeter.Name = dmmName;
      // if already subscribed then exit
      if (_spareMultimetersFilter != null) return spareMultimeter;

      // Matches the plot subscription, except that an ObjectContainer only gives its Tag as the
      // displayed value and its time is dropped.
      var strObs = _allObservable
        .Select((obsval) =>
        {
          if (obsval.NameType != typeof(string)) return null;
          if (obsval.ValType == typeof(double))
          {
            Multimeter dmm;
            if (!_spareMultimeters.TryGetValue((String)obsval.OName, out dmm)) return null;
            return new Action(() => dmm.Value = (double)obsval.OVal);
          }
          else if (obsval.ValType == typeof(ObjectContainer<double, DateTime>))
          {
            Multimeter dmm;
            if (!_spareMultimeters.TryGetValue((String)obsval.OName, out dmm)) return null;
            ObjectContainer<double, DateTime> val = (ObjectContainer<double, DateTime>)obsval.OVal;
            return new Action(() => dmm.Value = val.Tag);
          }
          return null;
        })
        .Where((x) => x != null)
        .Select((x) => x);

      _spareMultimetersFilter = strObs.ObserveOn(_context).Subscribe(x => x());
      _compDisp.Add(_spareMultimetersFilter);
      return spareMultimeter;
    }
  }
}
