/*
 * Builds the main window's views (advanced-command tool windows, multimeters, register grid),
 * connects the testbench over a COM port, and drives periodic register auto-read from the Auto
 * Update menu. MakeAutoUpdateMenu fills the menu with one item per device group and maps each item
 * to its group in _toolStripAutoUpdateDict. Clicking an item calls AutoUpdateChange and keeps the
 * Enable item in step with the groups. AutoUpdate(bool, bool) queues a poll function on the
 * testbench background worker every _autoUpdateTime seconds, and _autoUpdateRunning records
 * whether that queue is live. _allObservable feeds both the connect log and the register grid, and
 * long-lived subscriptions are kept in _compDisp.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using OBDEREN.Common.Utils;
using OBDEREN.Controls;
using OBDEREN.Controls.Alerts;
using OBDEREN.Controls.Console;
using OBDEREN.Controls.Grids;
using OBDEREN.Controls.Multimeter;
using OBDEREN.MixedSignalDevices;
using static OBDEREN.MixedSignalDevices.OBDEREN2947_8_9;
using OBDEREN.Observables;
using OBDEREN.Observables.Messaging;
using OBDEREN.Controls.Plots;
using OBDEREN.Testbench;
using OBDEREN.Testbench.TbOBDEREN2947_8_9;
using UnitsNet;
using UnitsNet.Units;
using WeifenLuo.WinFormsUI.Docking;
using Cursor = System.Windows.Forms.Cursor;
using Cursors = System.Windows.Forms.Cursors;
using Timer = System.Windows.Forms.Timer;

namespace ALVAZA
{
	// ReSharper disable once UnusedMember.Global
	public partial class FormMain : Form
	{
		#region Private Methods

		/// <summary>
		/// The control goes into the flow panel only while no tool window hosts it. The indexer
		/// below needs FillDockPanel to have entered it in _controlsInsideToolWindows. View-menu
		/// entries are added only when none already has the control's Tag text, so repeated calls
		/// add no duplicates.
		/// </summary>
		private void AdvancedCommandsToMainWindow(Control advancedCommandsControl)
		{
			Control ctrl = advancedCommandsControl;
			if (!_controlsInsideToolWindows.ContainsKey(ctrl))
			{
				flowLayoutPanel1.Controls.Add(ctrl);
			}

			FillDockPanel();
			ToolStripItem[] dropDownMenu = ToolWindow.CreateDropDownMenu(_controlsInsideToolWindows.Values, ctrl);
			if (!viewToolStripMenuItem.DropDownItems.Cast<ToolStripItem>().Any(dropDownItem
			                                                                => dropDownItem.Text
			                                                                   == (string) ctrl.Tag))
			{
				viewToolStripMenuItem.DropDownItems.AddRange(dropDownMenu);
			}

			ToolWindow toolWindow = _controlsInsideToolWindows[ctrl];
			toolWindow.Show(_dockPanel);
			// Setting DockState to VisibleState puts a hidden tool window back into its last
			// visible dock state.
			toolWindow.DockState = toolWindow.VisibleState;
			toolWindow.BringToFront();
			toolWindow.Activate();
			ResumeLayout(true);
		}

		/// <summary>
		/// Does nothing unless expert mode is on. Once it is off, messages stay unblocked only
		/// while a log file name is set.
		/// </summary>
		private void DisableExpert()
		{
			if (!_testbench.EnableExpert) return;
			_testbench.EnableExpert = false;
			_testbench.BlockAllMsg = string.IsNullOrWhiteSpace(_testbench.LogFile);
			if (_expertConsole == null) return;
			var ctrl = _expertConsole.ConsoleLayoutControl;
			KeyValuePair<Control, ToolWindow> pair = _controlsInsideToolWindows.FirstOrDefault(x => x.Key == ctrl);
			if (pair.Value != null)
			{
				var item = viewToolStripMenuItem.DropDownItems.Cast<ToolStripItem>()
					.FirstOrDefault(dropDownItem => dropDownItem.Text == (string) ctrl.Tag);
				if (item != null)
				{
					viewToolStripMenuItem.DropDownItems.Remove(item);
				}

				pair.Value.DockState = DockState.Hidden;
				ctrl.Hide();
			}

			// The subscription is taken out of _compDisp before it is disposed, so the composite
			// no longer holds it. It is then nulled so a second call skips this step.
			if (_expertConsole.SubscrAll != null)
			{
				_compDisp.Remove(_expertConsole.SubscrAll);
				_expertConsole.SubscrAll.Dispose();
				_expertConsole.SubscrAll = null;
			}

			_expertConsole.DisableExpert();
		}

		private void AsyncUpdateAll()
		{
			_obderen294X.AsyncUpdateAll();
		}

		/// <summary>
		/// For the length of the connect, messages are unblocked and every observed value is
		/// appended to _sb. Any eser value other than "I2C", "SPI" or "Auto" leaves the serial mode
		/// unchanged.
		/// </summary>
		private void ConnectComPort(string comport, string eser, byte slAddr)
		{
			_testbench.BlockAllMsg = false;
			_sb = new StringBuilder();
			IDisposable sbSubscrDispose = _allObservable.Subscribe(obsv => { _sb.AppendLine(obsv.ToString()); });
			switch (eser)
			{
				case "I2C":
					_testbench.ComB.DefaultSerMode = OBDEREN.ComInterfaces.ComBase.SerMode.I2C;
					break;
				case "SPI":
					_testbench.ComB.DefaultSerMode = OBDEREN.ComInterfaces.ComBase.SerMode.SPI;
					break;
				case "Auto":
					_testbench.ComB.DefaultSerMode = OBDEREN.ComInterfaces.ComBase.SerMode.Auto;
					break;
			}

			_testbench.ComB.DefaultSlaveAddress = slAddr;
			// Cancellation is checked both before and after Connect. A cancel during Connect
			// cleans up without raising the connected event, and a failed InitDefault reports
			// "Unable to connect!".
			if (!_progressDialogConnect.IsCancellationPending && _testbench.Connect(comport))
			{
				if (_progressDialogConnect.IsCancellationPending)
				{
					_testbench.CleanUp();
				}
				else if (!_testbench.InitDefault())
				{
					_testbench.CleanUp();
					ComBase_ConnectedChangedEvent(this, false, "Unable to connect!");
				}
				else
				{
					ComBase_ConnectedChangedEvent(this, true, null);
					AsyncUpdateAll();
				}
			}

			sbSubscrDispose.Dispose();
			// Restores blocking: messages stay blocked unless expert mode is on or a log file is
			// set.
			_testbench.BlockAllMsg = !_testbench.EnableExpert && string.IsNullOrWhiteSpace(_testbench.LogFile);
			_sb = null;
		}

		private void MakeFastMultimeter()
		{
			multimetersFast = new MultimeterView();
			flowLayoutPanel1.Controls.Add(multimetersFast);
			multimetersFast.Name = "multimetersFast";
			multimetersFast.Tag = "Fast Channel";
		}

		private void MakeSlotMultimeter()
		{
			multimeterSlots = new MultimeterView();
			flowLayoutPanel1.Controls.Add(multimeterSlots);
			multimeterSlots.Name = "multimeterSlots";
			multimeterSlots.Tag = "Slot 1/2";
		}

		private void MakeGridRegView()
		{
			_gridControl = new GridCtrl(_obderen294X, _obderen294X);
			_atomRegGrid = _gridControl.MakeGrid(out Action<int, object> updateCell);
			flowLayoutPanel1.Controls.Add(_atomRegGrid);
			_atomRegGrid.Tag = "Register Map";
			// Because && binds tighter than ||, the AtomRegMembers exclusion applies only to
			// tRegDevice values; tAtomRegs and tAtomValues pass unfiltered. ObserveOn(_context)
			// runs the cell updates on that context.
			IDisposable updateRegGridSubscr = _allObservable
				.Where(obsval => obsval.SenderBaseType
				                 == typeof(DeviceBase))
				.Where(obsval => obsval.NameType == _obderen294X.tAtomRegs
				                 || obsval.NameType == _obderen294X.tAtomValues
				                 || obsval.NameType == _obderen294X.tRegDevice
				                 && !_obderen294X.AtomRegMembers.Contains((int) obsval.OName))
				.ObserveOn(_context)
				.Subscribe(x => updateCell((int) x.OName, x.OVal));
			_compDisp.Add(updateRegGridSubscr);
		}

		private void MakeAutoUpdateMenu()
		{
			// The designer-made items are copied and the menu's handlers attached only on the first
			// call, so later calls neither capture generated items nor attach the handlers again.
			if (_defaultAutoUpdateMenuItems == null)
			{
				// The designer's items are saved here because Clear below removes them too.
				_defaultAutoUpdateMenuItems = new ToolStripItem[autoUpdateToolStripMenuItem.DropDownItems.Count];
				autoUpdateToolStripMenuItem.DropDownItems.CopyTo(_defaultAutoUpdateMenuItems, 0);
				autoUpdateToolStripMenuItem.DropDown.Closing += autoUpdateMenuDropDowns_Closing;
				autoUpdateToolStripMenuItem.DropDown.Opening += autoUpdateMenuDropDowns_Opening;
				enableToolStripMenuItem.MouseDown += autoUpdateMenuPreventClosing_MouseDown;
				enableToolStripMenuItem.Click += autoUpdateGroupsToolStripMenuItem_Click;
			}

			// The dictionary is rebuilt with the menu, so it maps only the current group items.
			autoUpdateToolStripMenuItem.DropDownItems.Clear();
			_toolStripAutoUpdateDict.Clear();
			foreach (KeyValuePair<AutoUpdateGroups, string> pair in _obderen294X.AutoUpdateGroupsEnum)
			{
				AutoUpdateGroups tag = pair.Key;
				var menuItem = new ToolStripMenuItem(pair.Value);
				menuItem.Click += autoUpdateGroupsToolStripMenuItem_Click;
				menuItem.MouseDown += autoUpdateMenuPreventClosing_MouseDown;
				autoUpdateToolStripMenuItem.DropDownItems.Add(menuItem);
				_toolStripAutoUpdateDict.Add(menuItem, tag);
			}

			// Order in the menu is group items, separators, the FIFO count box (OBDEREN2949 only),
			// then the remaining designer items.
			autoUpdateToolStripMenuItem.DropDownItems.AddRange(
				_defaultAutoUpdateMenuItems.Where(o => o is ToolStripSeparator).ToArray());

			// Only the OBDEREN2949 gets the FIFO-reads box. _fifoReadsPerSlowChannel starts equal
			// to the device value shown in the box.
			if (_obderen294X.Derivate == Derivates.OBDEREN2949)
			{
				toolStripTextBoxNum = new ToolStripTextBox();
				toolStripTextBoxNum.Text = _obderen294X.FifoReadsPerSlowChannel.ToString();
				_fifoReadsPerSlowChannel = _obderen294X.FifoReadsPerSlowChannel;
				toolStripTextBoxNum.KeyPress += toolStripTextBox_KeyPress;
				toolStripTextBoxNum.ToolTipText = "Number of FIFO reads per slow channel reads";
				autoUpdateToolStripMenuItem.DropDownItems.Add(toolStripTextBoxNum);
			}

			autoUpdateToolStripMenuItem.DropDownItems.AddRange(
				_defaultAutoUpdateMenuItems.Where(o => !(o is ToolStripSeparator)).ToArray());
		}

		/// <summary>
		/// Applies only to the OBDEREN2949 when an AAAA item exists. With fast SSHT on, AAAA is
		/// forced checked through the click handler, and the Enable check is saved and restored
		/// around that call. The item is relabelled "Fast all" and the groups in _otherFasts are
		/// disabled; with SSHT off, the name and the other groups are restored.
		/// </summary>
		private void autoUpdateMenuDropDowns_Opening(object sender, System.ComponentModel.CancelEventArgs e)
		{
			var fastMenu = _toolStripAutoUpdateDict.FirstOrDefault(x => x.Value == AutoUpdateGroups.AAAA);
			if (fastMenu.Key != null && _obderen294X.Derivate == Derivates.OBDEREN2949)
			{
				IEnumerable<KeyValuePair<ToolStripMenuItem, AutoUpdateGroups>> others =
					_toolStripAutoUpdateDict.Where(x => _otherFasts.Contains(x.Value));
				if (_obderen294X.GetDictFastSSHTEnabled)
				{
					if (!fastMenu.Key.Checked)
					{
						bool tempEnChecked = enableToolStripMenuItem.Checked;
						autoUpdateGroupsToolStripMenuItem_Click(fastMenu.Key, null);
						enableToolStripMenuItem.Checked = tempEnChecked;
					}

					fastMenu.Key.Text = "Fast all";
				}
				else
				{
					fastMenu.Key.Text = _obderen294X.GetAutoUpdateGroupName(AutoUpdateGroups.AAAA);
				}

				foreach (KeyValuePair<ToolStripMenuItem, AutoUpdateGroups> other in others)
				{
					other.Key.Enabled = !_obderen294X.GetDictFastSSHTEnabled;
				}
			}
		}

		/// <summary>
		/// Toggles the clicked item's check. Items without a group entry, such as the Enable item,
		/// only toggle. Checking a group turns Enable on. Unchecking one scans the other items and
		/// clears Enable only if no group is still checked. Code calls this with a null e.
		/// </summary>
		private void autoUpdateGroupsToolStripMenuItem_Click(object sender, EventArgs e)
		{
			if (!(sender is ToolStripMenuItem menu)) return;
			menu.Checked ^= true;
			if (!_toolStripAutoUpdateDict.ContainsKey(menu)) return;
			_obderen294X.AutoUpdateChange(_toolStripAutoUpdateDict[menu], menu.Checked);
			if (menu.Checked)
			{
				enableToolStripMenuItem.Checked = true;
			}
			else
			{
				bool anyChecked = false;
				foreach (object item in autoUpdateToolStripMenuItem.DropDownItems)
				{
					var menuItem = item as ToolStripMenuItem;
					if (menuItem == null) continue;
					if (menuItem != enableToolStripMenuItem)
					{
						anyChecked |= menuItem.Checked;
						if (anyChecked)
						{
							break;
						}
					}
				}

				if (!anyChecked)
				{
					enableToolStripMenuItem.Checked = false;
				}
			}
		}

		/// <summary>
		/// Has no effect unless polling runs. It stops polling without the DMMs and then tells the
		/// user why.
		/// </summary>
		private void AutoUpdateStop()
		{
			if (!_autoUpdateRunning) return;
			AutoUpdate(false, false);
			MessageBox.Show(this,
				"Device was put in shutdown mode. Any serial transaction will wake it up again. To prevent immediate wake-up Register Auto Read was disabled.",
				"Shutdown", MessageBoxButtons.OK, MessageBoxIcon.Information);
		}

		private void AutoUpdate(bool en)
		{
			// DMMs are polled only when enabling and at least one spare multimeter exists.
			bool includeDMMs = en && _spareMultimeters != null && _spareMultimeters.Count != 0;
			AutoUpdate(en, includeDMMs);
		}

		private void AutoUpdate(bool en, bool includeDMMs)
		{
			if (en)
			{
				// The result is truncated; for example, a period of 0.5 s gives (0.5 + 0.2) /
				// 0.000782 ≈ 895.1, stored as 895.
				_obderen294X.AutoUpdateDefaultFifoReadSamples = ( int ) ((_autoUpdateTime + 0.2) / 0.000782);
				// When polling is already running, only the worker's idle time changes. The early
				// return also skips the menu and state updates at the end.
				if (_autoUpdateRunning)
				{
					_testbench.BackgrWorker.ChangeCurrentIdleTime(_autoUpdateTime);
					return;
				}
				else
				{
					// With fast SSHT enabled on the OBDEREN2949, the AAAA group is forced on before
					// polling starts.
					if (_obderen294X.Derivate == Derivates.OBDEREN2949 && _obderen294X.GetDictFastSSHTEnabled)
					{
						var fastMenu = _toolStripAutoUpdateDict.FirstOrDefault(x => x.Value
						                                                            ==
						                                                            AutoUpdateGroups.AAAA);
						if (fastMenu.Key != null
						    && !fastMenu.Key.Checked)
						{
							autoUpdateGroupsToolStripMenuItem_Click(fastMenu.Key, null);
						}
					}

					// With no group checked, the device's default group is checked, or else the
					// last group entry.
					if (!_toolStripAutoUpdateDict.Any(x => x.Key.Checked))
					{
						var defaultMenu = _toolStripAutoUpdateDict.FirstOrDefault(x => x.Value
						                                                               ==
						                                                               _obderen294X.AutoUpdateDefaultGroup);
						if (defaultMenu.Key == null)
						{
							defaultMenu = _toolStripAutoUpdateDict.Last();
						}

						if (defaultMenu.Key == null) return;
						autoUpdateGroupsToolStripMenuItem_Click(defaultMenu.Key, null);
					}

					if (_obderen294X.GetDictSleep)
					{
						_obderen294X.AsyncChkSleepWakeUp();
					}

					// The worker gets the device's AutoUpdate result; with DMMs, all instruments
					// are read first on each pass.
					Func<bool> pollFunc = includeDMMs
						? ()
							=>
						{
							_testbench.ReadAllInstruments();
							return _obderen294X.AutoUpdate();
						}
						: () => _obderen294X.AutoUpdate();
					_autoUpdateRunning = true;
					_testbench.BackgrWorker.EnqueueRun(pollFunc, TimeSpan.FromSeconds(_autoUpdateTime));
				}
			}
			else
			{
				// Only a running queue is cancelled, but the flag is cleared in every case.
				if (_autoUpdateRunning)
				{
					_testbench.BackgrWorker.ClearQueueCancelAsync();
				}

				_autoUpdateRunning = false;
			}

			enableToolStripMenuItem.Checked = en;
			mainOpCtrl.AutoUpdateState = _autoUpdateRunning;
		}

		/// <summary>
		/// Reads the text with UnitsNet, so "500 ms" becomes 0.5 s. It is accepted only if
		/// IsBetweenII holds for AutoUpdateTimeMin and AutoUpdateTimeMax. A parse error goes to
		/// debug output, the text is selected for retyping, false is returned and _autoUpdateTime
		/// is left unchanged.
		/// </summary>
		private bool UpdateTimeParse()
		{
			try
			{
				var t = Duration.Parse(updateTimeToolStripTextBox.Text);
				double seconds = t.As(DurationUnit.Second);
				if (seconds.IsBetweenII(AutoUpdateTimeMin, AutoUpdateTimeMax))
				{
					_autoUpdateTime = seconds;
					return true;
				}
			}
			catch (Exception e)
			{
				Debug.WriteLine("ALVAZA.FormMain::UpdateTimeParse:\n" + e.Message);
			}

			updateTimeToolStripTextBox.SelectAll();
			return false;
		}

		#endregion
	}
}
