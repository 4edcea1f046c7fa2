/*
 * Turns a ConsoleLayout into an interactive command console for a test bench. Typed, recalled,
 * pasted or file-based commands are queued on the test bench's QueuedBackgroundWorker. Observable
 * messages are colour-coded, filtered per sender base type and can also be appended to a log file.
 * EnableExpert must run before the console is usable: it loads the tail of the history file,
 * builds the context menus, opens the history file for append and hosts a ConsoleControl in the
 * upper panel. DisableExpert closes both files and detaches that control, keeping it for the next
 * enable. Each writer that is opened or closed is reported through the add/remove-disposable
 * callback.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using OBDEREN.Common.MethodParse;
using OBDEREN.Common.Utils;
using OBDEREN.Controls.AdvancedCommands;
using OBDEREN.Observables.Background;
using OBDEREN.Observables.Messaging;
using OBDEREN.Testbench;

// ReSharper disable LocalizableElement

namespace OBDEREN.Controls.Console
{
    public class ExpertConsole
    {
        private readonly SplitContainer _splitContainerExpert;
        private readonly TextBox _textBoxCommand;
        private readonly TextBox _textBoxCommandHistory;
        /// <summary>
        /// Set only while To file is checked; null means messages go to the screen only.
        /// </summary>
        private StreamWriter _logStreamWriter;
        /// <summary>
        /// Opened for append by EnableExpert and closed by FileCleanUp; each recorded command
        /// becomes one line in it.
        /// </summary>
        private StreamWriter _historyStreamWriter;

        /// <summary>
        /// Owner callback: true registers a newly opened writer, false unregisters one just before
        /// it is closed.
        /// </summary>
        private readonly Action<IDisposable, bool> _addRemoveDisposable;

        private readonly QueuedBackgroundWorker _queBackgrWrk;

        private FilterBox _filterBox;

        private readonly OpenFileDialog _openFileDialog = new OpenFileDialog
            {CheckFileExists = false, CheckPathExists = false, Multiselect = false, Title = "Open Log File"};

        private readonly CheckedListBox _clbFilter = new CheckedListBox();

        /// <summary>
        /// Per sender base type, true means its ordinary messages are shown; a type is added with
        /// DefaultFilterSet the first time one of its messages arrives.
        /// </summary>
        private readonly Dictionary<Type, bool> _senderBaseFilterDict = new Dictionary<Type, bool>();

        private MenuItem[] _textBoxCommandAdditionalMenuItems;
        /// <summary>
        /// Index into the history lines for Up/Down recall; one past the last line after a command
        /// is recorded or the history is reloaded.
        /// </summary>
        private int _cmdIndex;
        /// <summary>
        /// Set after the first logged command, so the session marker line goes into the history
        /// file only once per instance.
        /// </summary>
        private bool _historyInvokeMessage;
        private readonly ExpertControls _expCtrl;
        private bool _logAllToFile;
        private MenuItem _logAllToFileMenuItem;

        public IDisposable SubscrAll { get; set; }

        public TbBase TestBench { get; private set; }

        public ExpertConsole(TbBase testbench, Action<IDisposable, bool> addRemoveDisposable)
        {
            // SetOut takes a TextWriter, so TbBase is one, and all Console output of the process
            // goes to the test bench from here on.
            System.Console.SetOut(testbench);
            TestBench = testbench;
            IsTimestamped = true;
            HistoryFileName = testbench.HistoryFile;

            ExpertEnabled = false;
            _addRemoveDisposable = addRemoveDisposable;

            _queBackgrWrk = testbench.BackgrWorker;

            var layoutControl = new ConsoleLayout();
            ConsoleLayoutControl = layoutControl;

            _textBoxCommandHistory = layoutControl.TextBoxCommandHistory;
            // Kept hidden until EnableExpert fills it; the handler scrolls to the newest line each
            // time the box becomes visible.
            _textBoxCommandHistory.Visible = false;
            _textBoxCommandHistory.VisibleChanged += (sender, e) =>
            {
                if (!_textBoxCommandHistory.Visible) return;

                _textBoxCommandHistory.SelectionStart = _textBoxCommandHistory.TextLength;
                _textBoxCommandHistory.ScrollToCaret();
            };

            _textBoxCommand = layoutControl.TextBoxCommand;
            _textBoxCommand.ScrollBars = ScrollBars.None;

            // Both menus start empty and are built once by TextBoxesInit on the first
            // EnableExpert.
            _textBoxCommandHistory.ContextMenu = null;
            _textBoxCommand.ContextMenu = null;

            _textBoxCommand.KeyDown += TextBoxCommand_KeyDown;

            _splitContainerExpert = layoutControl.SplitContainerExpert;
            layoutControl.Dock = DockStyle.Fill;

            _textBoxCommandHistory.DoubleClick += TextBoxCommandHistory_DoubleClick;

            // Replaces the designer's fixed suggestions with strings built from the worker's
            // execution objects, and rebuilds them whenever that set changes.
            UpdateAutoComplete(_queBackgrWrk.ExecObjects);

            _queBackgrWrk.ExecutionObjectsChangedEvent += Bw_ExecutionObjectsChangedEvent;

            // Advanced commands run through ExecuteString, so they are recorded and queued exactly
            // like typed ones.
            _expCtrl = new ExpertControls(_openFileDialog)
            {
                ExecCmd = ExecuteString
            };
        }


        public Action<Control> DockExpertControls
        {
            get => _expCtrl.DockExpertControls;
            set => _expCtrl.DockExpertControls = value;
        }


        public Control ConsoleLayoutControl { get; private set; }

        /// <summary>
        /// Builds the suggestion list on the calling thread, then swaps it into the command box on
        /// the UI thread, since the change event may be raised on another thread.
        /// </summary>
        private void UpdateAutoComplete(IEnumerable<KeyValuePair<string, ObjectContainer<object, InvokeRequiredDelegate, InvokeDelegate>>> objects)
        {
            var strEnum = MethodProcessing.GetAutoCompleteStrings(objects, new[] { typeof(MessagePublisher) });
            Action upd = () =>
            {
                _textBoxCommand.AutoCompleteCustomSource.Clear();
                _textBoxCommand.AutoCompleteCustomSource.AddRange(strEnum.ToArray());
            };
            if (_textBoxCommand.InvokeRequired)
                _textBoxCommand.Invoke(upd);
            else
                upd();
        }


        private void Bw_ExecutionObjectsChangedEvent(object sender, ExecutionObjectsChangedEventArgs e)
        {
            UpdateAutoComplete(e.ExecutionObjects);
        }


        /// <summary>
        /// Recalls the whole history line under the caret into the command box, selected and
        /// focused. Example with text \r\nabc\r\ndef and the caret at 3: selEnd is 4, the backward
        /// walk stops on the \r at 0, so stp is 2, sel is 3 and abc is copied.
        /// </summary>
        private void TextBoxCommandHistory_DoubleClick(object sender, EventArgs e)
        {
            var selStart = _textBoxCommandHistory.SelectionStart;

            // Nothing to recall in an empty history or past its last character.
            if (selStart < 0 || selStart >= _textBoxCommandHistory.TextLength)
                return;

            // selEnd becomes the last character of the caret's line: the one before the next line
            // break, or the last character of the text.
            var selEnd = _textBoxCommandHistory.Text.IndexOf(Environment.NewLine, selStart, StringComparison.Ordinal);

            if (selEnd < 0)
                selEnd = _textBoxCommandHistory.TextLength - 1;
            else
                selEnd--;

            // Walks back to the line break that opens this line; for the first line there is none,
            // and the -NewLine.Length value turns into a start of 0 after the addition below.
            while (_textBoxCommandHistory.Text[selStart] != Environment.NewLine[0] || selStart == selEnd)
            {
                selStart--;
                if (selStart < 0)
                {
                    selStart = -Environment.NewLine.Length;
                    break;
                }
            }

            var stp = selStart + Environment.NewLine.Length;
            var sel = selEnd - stp + 1;
            // With the caret on a line break (an empty line, or right of a line's text) the walk
            // stops at once and nothing is recalled.
            if (sel < 0)
                return;

            _textBoxCommandHistory.Select(stp, sel);

            _textBoxCommand.Text = _textBoxCommandHistory.SelectedText;
            _textBoxCommand.SelectAll();
            _textBoxCommand.Focus();
        }


        public bool ExpertEnabled { get; private set; }



        /// <summary>
        /// Takes and clears the command text, records it and queues it on the worker; the Multiline
        /// reset returns the box to single-line mode after callers that load multi-line text.
        /// </summary>
        private void TextBoxCommand_Execute()
        {
            var cmd = _textBoxCommand.Text;
            _textBoxCommand.Clear();

            _textBoxCommand.Multiline = false;

            if (!string.IsNullOrWhiteSpace(cmd))
            {
                // A lone X or x is a cancel request: it ends a pending user-input wait, cancels
                // the worker and is neither recorded nor queued.
                if (cmd.Length == 1)
                    if (cmd[0] == 'X' || cmd[0] == 'x')
                    {
                        if (_queBackgrWrk.WaitingForUserInput)
                            _queBackgrWrk.RequestUserInput = false;
                        _queBackgrWrk.CancelAsync();
                        return;
                    }

                // While the worker waits for user input, the text is not recorded in history but
                // is still queued below.
                if (!_queBackgrWrk.WaitingForUserInput)
                {
                    _textBoxCommandHistory.AppendText(Environment.NewLine + cmd);
                    // Points one past the last line, so the next Up recalls this command.
                    _cmdIndex = _textBoxCommandHistory.Lines.Length;


                    if (_historyStreamWriter != null)
                    {
                        if (!_historyInvokeMessage)
                            _historyStreamWriter.WriteLine(Environment.NewLine + @"//New history file invoke at: " + DateTime.Now);
                        _historyInvokeMessage = true;
                        _historyStreamWriter.WriteLine(cmd);
                    }

                }
            }

            // Blank or whitespace-only text is queued too, just never recorded.
            _queBackgrWrk.EnqueueRunFromFile(cmd, true);
        }


        /// <summary>
        /// Enter executes; Up and Down step through the history lines. Example: with 3 lines and
        /// _cmdIndex 3, Up gives 2 (the newest line); Down stays clamped at 2 and Up stops at 0.
        /// </summary>
        private void TextBoxCommand_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                TextBoxCommand_Execute();
                return;
            }

            if (e.KeyCode != Keys.Up && e.KeyCode != Keys.Down)
                return;

            if (_textBoxCommandHistory.Lines.Length != 0)
            {
                if (e.KeyCode == Keys.Up)
                    _cmdIndex--;
                else
                    _cmdIndex++;

                if (_cmdIndex < 0)
                    _cmdIndex = 0;
                else
                {
                    var maxIndex = _textBoxCommandHistory.Lines.Length - 1;
                    if (_cmdIndex > maxIndex)
                        _cmdIndex = maxIndex;
                }

                _textBoxCommand.Text = _textBoxCommandHistory.Lines[_cmdIndex];
            }

            // The arrow keys are swallowed even with an empty history, so the caret does not move.
            e.Handled = true;
        }


        /// <summary>
        /// The null checks build each menu only once. The command box menu puts the run and stop
        /// entries before the standard edit items, separated by a dash item.
        /// </summary>
        private void TextBoxesInit()
        {
            if (_textBoxCommand.ContextMenu == null)
            {
                var miAdvanced = new MenuItem("&Advanced...");
                miAdvanced.Click += (sender, args) => _expCtrl.Show();

                var miRunClipboard = new MenuItem("&Run clipboard content");
                miRunClipboard.Click += miRunClipBoard_Click;

                var miRunFile = new MenuItem("&Run file...");
                miRunFile.Click += (sender, args) => TextBoxCommandRunFile(false);

                var miRunFilePeriodic = new MenuItem("&Run file periodic...");
                miRunFilePeriodic.Click += (sender, args) => TextBoxCommandRunFile(true);

                var miStopPeriodic = new MenuItem("&Stop all");
                miStopPeriodic.Click += miStopPeriodic_Click;

                _textBoxCommandAdditionalMenuItems = new[] { miAdvanced, miRunClipboard, miRunFile, miRunFilePeriodic, miStopPeriodic, new MenuItem("-") };
                _textBoxCommand.ContextMenu = new StandardTextBoxContextMenu(_textBoxCommandAdditionalMenuItems);
            }

            if (_textBoxCommandHistory.ContextMenu != null)
                return;

            _textBoxCommandHistory.ContextMenu = new StandardTextBoxContextMenu();
        }

        /// <summary>
        /// Multiline is switched on before pasting, so clipboard text keeps its line breaks and is
        /// executed as one block.
        /// </summary>
        private void miRunClipBoard_Click(object sender, EventArgs e)
        {
            _textBoxCommand.Multiline = true;
            _textBoxCommand.Clear();
            _textBoxCommand.Paste();
            TextBoxCommand_Execute();
            _textBoxCommand.Multiline = false;
        }


        /// <summary>
        /// Same path as the clipboard entry, but fed with a given string; the advanced controls
        /// call it.
        /// </summary>
        private void ExecuteString(string cmd)
        {
            _textBoxCommand.Multiline = true;
            _textBoxCommand.Clear();
            _textBoxCommand.Text = cmd;
            TextBoxCommand_Execute();
            _textBoxCommand.Multiline = false;
        }


        private void miStopPeriodic_Click(object sender, EventArgs e)
        {
            _queBackgrWrk.ClearQueueCancelAsync();
        }


        /// <summary>
        /// Queues the chosen file; TestResult is passed whenever a test bench exists, and
        /// AnalyseCleanUp only for periodic runs.
        /// </summary>
        private void TextBoxCommandRunFile(bool periodic)
        {
            _openFileDialog.Title = @"Run file" + (periodic ? @" periodic" : "");
            if (_openFileDialog.ShowDialog() != DialogResult.OK) return;

            Func<bool, bool> testFunc = TestBench != null ? new Func<bool, bool>(TestBench.TestResult) : null;
            Action af = null;
            if (TestBench != null && periodic)
                af = TestBench.AnalyseCleanUp;

            _queBackgrWrk.EnqueueRunFromFile(_openFileDialog.FileName, false, af, testFunc, periodic);
        }


        public ConsoleControl InternalConsoleControl { get; private set; }

        public bool LogAllToFile
        {
            get => _logAllToFile;
            set
            {
                // Keeps the File ignore filter check mark in step once the console menu exists.
                _logAllToFile = value;
                if (_logAllToFileMenuItem == null) return;

                _logAllToFileMenuItem.Checked = value;
            }
        }

        /// <summary>
        /// Shows and logs one observable message. Errors (red), failures (dark orange) and warnings
        /// (gold) bypass the type filter. Other messages are white, and verbose ones are hidden
        /// unless ShowVerboseMsg is set. Nothing is written before EnableExpert creates the console
        /// control.
        /// </summary>
        public void ExpertConsoleWriter(BaseObsVal obsv)
        {
            if (InternalConsoleControl == null) return;

            bool isFiltered;
            // A type seen for the first time is stored, so later filter dialogs list it.
            if (!_senderBaseFilterDict.TryGetValue(obsv.SenderBaseType, out var filterByType))
            {
                _senderBaseFilterDict.Add(obsv.SenderBaseType, DefaultFilterSet);
                isFiltered = !DefaultFilterSet;
            }
            else
                isFiltered = !filterByType;

            Color col;

            var isVerb = obsv.IsVerbose();
            if (obsv.IsError())
            {
                col = Color.Red;
                isFiltered = false;
            }
            else if (obsv.IsFailure())
            {
                col = Color.DarkOrange;
                isFiltered = false;
            }
            else if (obsv.IsWarning())
            {
                col = Color.Gold;
                isFiltered = false;
            }
            else
            {
                col = Color.White;
                if (!ShowVerboseMsg && isVerb) isFiltered = true;
            }

            string st;
            // Verbose messages never reach the log; hidden ones reach it only with LogAllToFile.
            // Example: a non-verbose message of an unchecked type, with a log open, is logged but
            // not shown when LogAllToFile is true, and dropped when it is false.
            var logWrit = _logStreamWriter != null && !isVerb && (!isFiltered || LogAllToFile);
            // The text is formatted only when it will be shown or logged.
            if (!isFiltered || logWrit)
            {
                if (IsTimestamped)
                    st = obsv.ToString(BaseObsVal.StringFormat.Name | BaseObsVal.StringFormat.TimeStamp);
                else
                    st = obsv.ToString(BaseObsVal.StringFormat.Name);
            }
            else
                return;

            if (!isFiltered)
                InternalConsoleControl.WriteLine(st, col);

            if (!logWrit)
                return;

            _logStreamWriter.WriteLine(st);
        }



        public bool DefaultFilterSet { get; set; }
        public bool IsTimestamped { get; private set; }


        /// <summary>
        /// Items are found by position: DisableExpert assumes Time stamp is first, and File ignore
        /// filter, kept in _logAllToFileMenuItem, is fourth.
        /// </summary>
        private ContextMenu CreateExpertContextmenu()
        {
            var mis = new[]
            {
                new MenuItem("Time stamp"),
                new MenuItem("Filter..."),
                new MenuItem("To file"),
                new MenuItem("File ignore filter"),
                new MenuItem("Clear")
            };
            mis[0].Click += ExpertContextTimeStamp_Click;
            mis[1].Click += ExpertContextFilter_Click;
            mis[2].Click += ExpertContextToFile_Click;
            mis[4].Click += ExpertConsoleClear_Click;
            mis[0].Checked = IsTimestamped;
            _logAllToFileMenuItem = mis[3];
            _logAllToFileMenuItem.Click += ExpertContextFileIgnoreFilter_Click;
            _logAllToFileMenuItem.Checked = LogAllToFile;

            return new StandardTextBoxContextMenu(mis);
        }

        private void ExpertConsoleClear_Click(object sender, EventArgs e)
        {
            InternalConsoleControl.ClearOutput();
        }

        private void ExpertContextFileIgnoreFilter_Click(object sender, EventArgs e)
        {
            if (!(sender is MenuItem mi)) return;

            mi.Checked = !mi.Checked;
            LogAllToFile = mi.Checked;
        }

        private void ExpertContextTimeStamp_Click(object sender, EventArgs e)
        {
            if (!(sender is MenuItem mi)) return;

            mi.Checked = !mi.Checked;
            IsTimestamped = mi.Checked;
        }

        /// <summary>
        /// Each writer is unregistered from the owner before it is closed and nulled, so a repeated
        /// call finds null and does nothing.
        /// </summary>
        public void FileCleanUp(bool log = true, bool hist = true)
        {
            if (log && _logStreamWriter != null)
            {
                _addRemoveDisposable?.Invoke(_logStreamWriter, false);
                _logStreamWriter.Close();
                _logStreamWriter.Dispose();
                _logStreamWriter = null;
            }

            if (!hist || _historyStreamWriter == null) return;

            _addRemoveDisposable?.Invoke(_historyStreamWriter, false);
            _historyStreamWriter.Close();
            _historyStreamWriter.Dispose();
            _historyStreamWriter = null;
        }

        /// <summary>
        /// Toggles logging. A checked item closes the log. An unchecked one asks for a file, closes
        /// any open log and opens the chosen file for append (created if missing), writing a header
        /// line to the screen and to the file.
        /// </summary>
        private void ExpertContextToFile_Click(object sender, EventArgs e)
        {
            if (!(sender is MenuItem mi)) return;

            if (mi.Checked)
            {
                FileCleanUp(true, false);
                mi.Checked = false;
                return;
            }

            _openFileDialog.Title = @"Open Log File";

            if (_openFileDialog.ShowDialog() != DialogResult.OK) return;


            FileCleanUp(true, false);
            _logStreamWriter = File.AppendText(_openFileDialog.FileName);

            var headS = "New logfile invoke at:" + DateTime.Now;
            InternalConsoleControl?.WriteLine(headS, Color.Red);
            _logStreamWriter.WriteLine(headS);
            _addRemoveDisposable?.Invoke(_logStreamWriter, true);

            mi.Checked = true;
        }

        /// <summary>
        /// Rebuilds the checked list from the dictionary on each opening, so it lists only types
        /// already seen. On OK, the check states, the default and the verbose switch are written
        /// back under a lock on the dictionary.
        /// </summary>
        private void ExpertContextFilter_Click(object sender, EventArgs e)
        {
            _clbFilter.Items.Clear();
            foreach (var typeFilt in _senderBaseFilterDict)
                _clbFilter.Items.Add(typeFilt.Key, typeFilt.Value);

            if (_filterBox == null)
                _filterBox = new FilterBox(_clbFilter);
            else
                _filterBox.FilterClb = _clbFilter;

            _filterBox.TopMost = true;

            _filterBox.SetDefault = DefaultFilterSet;
            _filterBox.Verbose = ShowVerboseMsg;
            if (_filterBox.ShowDialog() != DialogResult.OK) return;

            lock (_senderBaseFilterDict)
            {
                DefaultFilterSet = _filterBox.SetDefault;
                ShowVerboseMsg = _filterBox.Verbose;
                for (var i = 0; i < _clbFilter.Items.Count; i++)
                {
                    var senderbase = (Type)_clbFilter.Items[i];
                    if (!_senderBaseFilterDict.ContainsKey(senderbase))
                        _senderBaseFilterDict.Add(senderbase, _clbFilter.GetItemChecked(i));
                    else
                        _senderBaseFilterDict[senderbase] = _clbFilter.GetItemChecked(i);
                }
            }
        }

        public bool ShowVerboseMsg { get; set; }
        public string HistoryFileName { get; set; }

        /// <summary>
        /// Reads only the last MaxLength*2 bytes of a larger file. Example: with the default
        /// MaxLength of 32767, a 100000-byte file is read from byte 34466, which may fall mid-line.
        /// </summary>
        private void ReloadHistory()
        {
            _textBoxCommandHistory.Visible = false;
            if (!File.Exists(HistoryFileName)) return;

            var fileInfo = new FileInfo(HistoryFileName);
            var len = fileInfo.Length;
            var seekLen = _textBoxCommandHistory.MaxLength * 2;

            if (len < seekLen)
            {
                var sr = fileInfo.OpenText();
                _textBoxCommandHistory.Text = sr.ReadToEnd();
                sr.Close();
                sr.Dispose();
            }
            else
            {
                var sr = fileInfo.OpenText();
                // Seeking the base stream works here because nothing has been read through the
                // reader yet.
                sr.BaseStream.Seek(len - seekLen, SeekOrigin.Begin);
                _textBoxCommandHistory.Text = sr.ReadToEnd();
                sr.Close();
                sr.Dispose();
            }

            // Steps back to the newest line that is neither blank nor a // line. Example: lines a,
            // b, //marker and an empty line end at index 1; the increment below makes it 2, so the
            // first Up recalls b.
            _cmdIndex = _textBoxCommandHistory.Lines.Length;
            while (_cmdIndex > 0)
            {
                _cmdIndex--;
                var st = _textBoxCommandHistory.Lines[_cmdIndex].Trim();
                if (!string.IsNullOrWhiteSpace(st) && !st.StartsWith(@"//", StringComparison.InvariantCultureIgnoreCase)) break;
            }

            _cmdIndex++; //Neccesary because arrow-up will always decrement cmdIndex

            _textBoxCommandHistory.Visible = true;
        }
        /// <summary>
        /// History is reloaded only while the box is empty, and the history file is opened for
        /// append on each enable. The console control and its menu are created once and reused. The
        /// history box stays hidden during setup and is shown at the end, which scrolls it to the
        /// newest line. A call while already enabled only shows a message box.
        /// </summary>
        public void EnableExpert(bool defaultFilterSet)
        {
            _textBoxCommandHistory.Visible = false;
            if (!ExpertEnabled)
            {
                if (string.IsNullOrEmpty(_textBoxCommandHistory.Text))
                    ReloadHistory();

                TextBoxesInit();
                ExpertEnabled = true;

                _historyStreamWriter = File.AppendText(HistoryFileName);
                _addRemoveDisposable?.Invoke(_historyStreamWriter, true);

                if (InternalConsoleControl == null)
                    InternalConsoleControl = new ConsoleControl();

                if (InternalConsoleControl.InternalRichTextBox.ContextMenu == null)
                    InternalConsoleControl.InternalRichTextBox.ContextMenu =
                        CreateExpertContextmenu();


                _textBoxCommand.Visible = true;
                ConsoleLayoutControl.Show();
                if (!_splitContainerExpert.Panel1.Controls.Contains(InternalConsoleControl))
                    _splitContainerExpert.Panel1.Controls.Add(InternalConsoleControl);
                InternalConsoleControl.Dock = DockStyle.Fill;

                InternalConsoleControl.WriteLine(@"Expert console enabled", Color.Red);

                _textBoxCommandHistory.Visible = true;


                DefaultFilterSet = defaultFilterSet;
            }
            else
                MessageBox.Show(@"Expert already enabled, nothing to do.");
        }

        /// <summary>
        /// Hides the console even when already disabled. When enabled, it closes both files, resets
        /// the menu check marks and detaches the console control, keeping it for the next enable.
        /// </summary>
        public void DisableExpert()
        {
            ConsoleLayoutControl.Hide();
            _textBoxCommand.Visible = false;
            _textBoxCommandHistory.Visible = false;
            if (ExpertEnabled)
            {
                FileCleanUp();

                // The log is closed above; Time stamp (the first item) and File ignore filter keep
                // their settings, so their check marks stay.
                if (InternalConsoleControl.InternalRichTextBox.ContextMenu != null)
                {
                    foreach (var mio in InternalConsoleControl.InternalRichTextBox.ContextMenu.MenuItems)
                        ((MenuItem)mio).Checked = false;
                    InternalConsoleControl.InternalRichTextBox.ContextMenu.MenuItems[0].Checked = IsTimestamped;
                    _logAllToFileMenuItem.Checked = LogAllToFile;
                }


                ExpertEnabled = false;
                if (InternalConsoleControl == null)
                    return;
                _splitContainerExpert.Panel1.Controls.Remove(InternalConsoleControl);
            }
            else
                MessageBox.Show(@"Expert already disabled, nothing to do.");
        }



        /// <summary>
        /// These forward to the advanced-command controls created in the constructor.
        /// </summary>
        public void DockAdvancedCommands()
        {
            _expCtrl.DockAdvancedCommands();
        }

        public void AddCommands(IEnumerable<string> lines)
        {
            _expCtrl.AddCommand(lines);
        }


        public void AddCommands(StringReader sr)
        {
            _expCtrl.AddCommand(sr);
        }
    }
}
