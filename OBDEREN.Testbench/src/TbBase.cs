using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using OBDEREN.ComInterfaces;
using OBDEREN.Common.Utils;
using OBDEREN.Observables.Background;
using OBDEREN.Observables.Messaging;

namespace OBDEREN.Testbench
{
    /// <summary>
    /// Base of the testbenches: owns the worker that its interface, device and board share and
    /// registers them as execution objects ("tb", "com", "device", "board") of the console's
    /// command language; holds the defines, variables and random lists that scripts use.
    /// </summary>
    public abstract class TbBase : MessagePublisher
    {
        private ComBase _comB;
        private readonly HashSet<string> _defines = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, object> _vars = new Dictionary<string, object>();
        private readonly Dictionary<string, RandList> _randLists = new Dictionary<string, RandList>();
        private string _logFile;
        private IDisposable _logSubscription;
        private readonly object _logLock = new object();

        /// <summary>A random list: draws its entries in random order, each once per round.</summary>
        private class RandList
        {
            public object[] Values;
            public List<int> Left = new List<int>();
            public int[] Draws;
        }

        protected TbBase()
        {
            BackgrWorker.AddExecutionObject("tb", this);
        }

        public QueuedBackgroundWorker BackgrWorker { get; } = new QueuedBackgroundWorker();

        /// <summary>The interface as ComBase; setting it hands it the worker.</summary>
        public ComBase ComB
        {
            get => _comB;
            protected set
            {
                _comB = value;
                if (value != null) value.BackgrWorker = BackgrWorker;
                SetExecObject("com", value);
            }
        }

        protected void SetExecObject(string name, object obj)
        {
            if (obj != null) BackgrWorker.AddExecutionObject(name, obj);
            else BackgrWorker.RemoveExecutionObject(name);
        }

        public bool Connect(string comPort)
        {
            if (ComB == null)
            {
                PublishMessage(MsgType.Error, "Connect: the testbench has no interface");
                return false;
            }
            return ComB.Open(comPort);
        }

        /// <summary>Sets up the hardware after Connect.</summary>
        public virtual bool InitDefault() => ComB != null && ComB.IsConnected;

        public bool CleanUp() => CleanUp(true);

        /// <summary>Leaves the hardware safe and closes the interface; tbResult is the result of the run cleaned up after.</summary>
        public virtual bool CleanUp(bool tbResult)
        {
            ComB?.Close();
            return true;
        }

        /// <summary>Waits ms milliseconds, returning early when the worker's job is cancelled.</summary>
        public void Sleep(int ms)
        {
            var end = DateTime.Now.AddMilliseconds(ms);
            while (!BackgrWorker.IsCancellationPending)
            {
                var left = (end - DateTime.Now).TotalMilliseconds;
                if (left <= 0) break;
                Thread.Sleep((int)Math.Min(10, Math.Ceiling(left)));
            }
        }

        #region defines

        public bool IsDefined(string define) => _defines.Contains(define);

        /// <summary>The defines as a comma separated list (the start option define=A,B).</summary>
        public string Defines
        {
            get => string.Join(",", _defines);
            set
            {
                _defines.Clear();
                AddDefine(value);
            }
        }

        /// <summary>Adds one define or a list separated by ',' ';' or blanks.</summary>
        public void AddDefine(string defines)
        {
            if (defines == null) return;
            foreach (var d in defines.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                _defines.Add(d);
        }

        #endregion

        #region variables

        public void SetVar(string name, object value)
        {
            lock (_vars) _vars[name] = value;
        }

        public dynamic GetVar(string name)
        {
            lock (_vars)
                if (_vars.TryGetValue(name, out var v)) return v;
            PublishMessage(MsgType.Error, "GetVar: variable '{0}' is not defined", name);
            return null;
        }

        public bool IsVarDefined(string name)
        {
            lock (_vars) return _vars.ContainsKey(name);
        }

        public void ClrVar(string name)
        {
            lock (_vars) _vars.Remove(name);
        }

        /// <summary>The entries of a list variable, one a line, after a line with its name and count.</summary>
        public string ReportList(string name)
        {
            object v;
            lock (_vars) _vars.TryGetValue(name, out v);
            if (!(v is IEnumerable list) || v is string)
            {
                PublishMessage(MsgType.Error, "ReportList: '{0}' is not a list variable", name);
                return "";
            }
            var items = list.Cast<object>().Select(o => o?.ToString()).ToList();
            return name + ": " + items.Count + " entries" + Environment.NewLine + string.Join(Environment.NewLine, items);
        }

        #endregion

        #region random lists

        /// <summary>
        /// Makes the random list name over the values allowed returns (values, or ContinuousRange
        /// entries, for which RandGet draws a value inside the range). RandGet draws the entries
        /// in random order, each once, and starts a new round when all are drawn, so a run covers
        /// every entry. rf (reset first): true starts the list afresh (new round, coverage
        /// cleared); false keeps a list of that name that exists already and its progress.
        /// </summary>
        public void RandInit<T>(string name, Func<T[]> allowed, bool rf)
        {
            var values = allowed?.Invoke();
            if (values == null || values.Length == 0)
            {
                PublishMessage(MsgType.Error, "RandInit: no values allowed for '{0}'", name);
                return;
            }
            lock (_randLists)
            {
                if (!rf && _randLists.ContainsKey(name)) return;
                _randLists[name] = new RandList { Values = values.Cast<object>().ToArray(), Draws = new int[values.Length] };
            }
        }

        /// <summary>The next entry of a random list (a value drawn inside it for a ContinuousRange); null when there is no such list.</summary>
        public object RandGet(string name)
        {
            object ret;
            lock (_randLists)
            {
                if (!_randLists.TryGetValue(name, out var rl))
                {
                    PublishMessage(MsgType.Error, "RandGet: random list '{0}' is not initialised", name);
                    return null;
                }
                if (rl.Left.Count == 0) rl.Left.AddRange(Enumerable.Range(0, rl.Values.Length));
                var i = rl.Left.RandRemove();
                rl.Draws[i]++;
                ret = rl.Values[i] is ContinuousRange cr ? cr.Draw() : rl.Values[i];
            }
            PublishMessage(MsgType.Verbose, "Random {0}: {1}", name, ret);
            return ret;
        }

        /// <summary>RandGet as a number; NaN when the list is missing or its entry isn't numeric.</summary>
        public double RandGetDouble(string name)
        {
            var v = RandGet(name);
            if (v is double d) return d;
            if (v is IConvertible && !(v is string) && !(v is Enum))
                return Convert.ToDouble(v);
            if (v != null) PublishMessage(MsgType.Error, "RandGetDouble: '{0}' gave {1}, not a number", name, v);
            return double.NaN;
        }

        #endregion

        public bool EnableExpert { get; set; }

        /// <summary>Stops text messages (not values) of all publishers.</summary>
        public bool BlockAllMsg
        {
            get => BlockMessages;
            set => BlockMessages = value;
        }

        /// <summary>While set, every message line is appended to this file.</summary>
        public string LogFile
        {
            get => _logFile;
            set
            {
                _logSubscription?.Dispose();
                _logSubscription = null;
                _logFile = value;
                if (string.IsNullOrWhiteSpace(value)) return;
                _logSubscription = AllObservable.Subscribe(o =>
                {
                    if (!(o.OName is MsgType)) return;
                    var line = o.ToString(BaseObsVal.StringFormat.TimeStamp | BaseObsVal.StringFormat.Name | BaseObsVal.StringFormat.SenderType);
                    lock (_logLock) File.AppendAllText(value, line + Environment.NewLine);
                });
            }
        }

        /// <summary>The expert console's command history, in the user's application data folder.</summary>
        public string HistoryFile
        {
            get
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ALVAZA");
                Directory.CreateDirectory(dir);
                return Path.Combine(dir, "ConsoleHistory.txt");
            }
        }

        /// <summary>Reads the instruments registered with the testbench: none are in this program yet.</summary>
        public bool ReadAllInstruments() => true;

        /// <summary>Publishes pass or fail of a script run and returns it.</summary>
        public bool TestResult(bool result)
        {
            PublishMessage(result ? MsgType.OK : MsgType.Failure, result ? "Test passed" : "Test failed");
            return result;
        }

        /// <summary>Reports how much of every random list was drawn, then cleans up.</summary>
        public void AnalyseCleanUp()
        {
            lock (_randLists)
                foreach (var kv in _randLists)
                {
                    var rl = kv.Value;
                    var missed = rl.Values.Where((v, i) => rl.Draws[i] == 0).ToList();
                    PublishMessage(missed.Count == 0 ? MsgType.OK : MsgType.Warning,
                        "Random list '{0}': {1} of {2} entries covered, {3} draws{4}", kv.Key,
                        rl.Values.Length - missed.Count, rl.Values.Length, rl.Draws.Sum(),
                        missed.Count == 0 ? "" : ", not drawn: " + missed.ListToString());
                }
            CleanUp();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                BackgrWorker.Dispose();
                ComB?.Close();
                LogFile = null;
            }
            base.Dispose(disposing);
        }
    }
}
