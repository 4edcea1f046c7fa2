using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using OBDEREN.Common.MethodParse;
using OBDEREN.Common.Utils;
using OBDEREN.Observables.Messaging;

namespace OBDEREN.Observables.Background
{
    public class ExecutionObjectsChangedEventArgs : EventArgs
    {
        public IEnumerable<KeyValuePair<string, ObjectContainer<object, InvokeRequiredDelegate, InvokeDelegate>>> ExecutionObjects { get; }

        public ExecutionObjectsChangedEventArgs(IEnumerable<KeyValuePair<string, ObjectContainer<object, InvokeRequiredDelegate, InvokeDelegate>>> executionObjects)
        {
            ExecutionObjects = executionObjects;
        }
    }

    /// <summary>
    /// One worker thread that runs queued jobs in order. A job polls IsCancellationPending to
    /// stop early; an exception in a job is published as an Error and the next job runs.
    /// </summary>
    public class QueuedBackgroundWorker : MessagePublisher
    {
        private readonly Queue<Action> _queue = new Queue<Action>();
        private readonly object _lock = new object();
        private Thread _thread;
        private volatile bool _cancel;
        private volatile bool _busy;
        private volatile Action _repeatCycle;
        private bool _disposed;
        private double _currentIdleTime;

        private readonly Dictionary<string, ObjectContainer<object, InvokeRequiredDelegate, InvokeDelegate>> _execObjects =
            new Dictionary<string, ObjectContainer<object, InvokeRequiredDelegate, InvokeDelegate>>(StringComparer.OrdinalIgnoreCase);

        public event EventHandler<ExecutionObjectsChangedEventArgs> ExecutionObjectsChangedEvent;

        public bool IsCancellationPending => _cancel;

        /// <summary>True while a job runs or waits in the queue.</summary>
        public bool IsBusy
        {
            get { lock (_lock) return _busy || _queue.Count > 0; }
        }

        /// <summary>True while a repeating job (EnqueueRun with idle time) runs or waits in the queue.</summary>
        public bool IsRepeating => _repeatCycle != null;

        public bool WaitingForUserInput { get; private set; }

        public bool RequestUserInput
        {
            set => WaitingForUserInput = value;
        }

        public IEnumerable<KeyValuePair<string, ObjectContainer<object, InvokeRequiredDelegate, InvokeDelegate>>> ExecObjects
        {
            get { lock (_execObjects) return _execObjects.ToList(); }
        }

        public void AddExecutionObject(string name, object obj) => AddExecutionObject(name, obj, null, null);

        public void AddExecutionObject(string name, object obj, InvokeRequiredDelegate invokeRequired, InvokeDelegate invoke)
        {
            lock (_execObjects)
                _execObjects[name] = new ObjectContainer<object, InvokeRequiredDelegate, InvokeDelegate>(obj, invokeRequired, invoke);
            ExecutionObjectsChangedEvent?.Invoke(this, new ExecutionObjectsChangedEventArgs(ExecObjects));
        }

        public void RemoveExecutionObject(string name)
        {
            lock (_execObjects)
                _execObjects.Remove(name);
            ExecutionObjectsChangedEvent?.Invoke(this, new ExecutionObjectsChangedEventArgs(ExecObjects));
        }

        public void EnqueueActionRun(Action action) => Enqueue(action);

        public void EnqueueRun(Func<bool> func) => Enqueue(() => func());

        /// <summary>
        /// Runs func again and again, idle seconds apart, until cancelled. The job queues itself
        /// again after each cycle and gives way during its idle time, so jobs queued meanwhile run
        /// between two cycles.
        /// </summary>
        public void EnqueueRun(Func<bool> func, TimeSpan idleTime)
        {
            Volatile.Write(ref _currentIdleTime, idleTime.TotalSeconds);
            var last = DateTime.MinValue;
            Action cycle = null;
            cycle = () =>
            {
                while (!_cancel && (DateTime.Now - last).TotalSeconds < Volatile.Read(ref _currentIdleTime))
                {
                    lock (_lock)
                        if (!_cancel && _queue.Count > 0)
                        {
                            _queue.Enqueue(cycle);
                            return;
                        }
                    Thread.Sleep(5);
                }

                if (!_cancel)
                {
                    last = DateTime.Now;
                    func();
                }

                lock (_lock)
                {
                    if (!_cancel && !_disposed) _queue.Enqueue(cycle);
                    else if (_repeatCycle == cycle) _repeatCycle = null;
                }
            };
            _repeatCycle = cycle;
            Enqueue(cycle);
        }

        /// <summary>Changes the idle time of the repeating job.</summary>
        public void ChangeCurrentIdleTime(double seconds) => Volatile.Write(ref _currentIdleTime, seconds);

        /// <summary>
        /// Runs the command language over the lines of cmdOrFile (isCommand) or of the file it
        /// names; periodic repeats the file until cancelled or until a run fails (testResult's
        /// answer, when given, is taken as the run's result). testResult receives each run's
        /// result, analyseCleanUp runs when a periodic run ends.
        /// </summary>
        public void EnqueueRunFromFile(string cmdOrFile, bool isCommand, Action analyseCleanUp = null,
            Func<bool, bool> testResult = null, bool periodic = false)
        {
            Enqueue(() =>
            {
                var lines = isCommand ? cmdOrFile.Split('\n').Select(l => l.TrimEnd('\r')).ToArray() : File.ReadAllLines(cmdOrFile);
                bool result;
                do
                {
                    result = MethodProcessing.ExecuteLines(lines, ExecObjects,
                        s => PublishMessage(MsgType.Info, s), s => PublishMessage(MsgType.Error, s), () => _cancel);
                    if (testResult != null) result = testResult(result);
                } while (periodic && !_cancel && result);
                if (periodic) analyseCleanUp?.Invoke();
            });
        }

        /// <summary>Stops the current job.</summary>
        public void CancelAsync()
        {
            lock (_lock)
                if (_busy) _cancel = true;
        }

        /// <summary>Drops the queue and stops the current job.</summary>
        public void ClearQueueCancelAsync()
        {
            lock (_lock)
            {
                _queue.Clear();
                _repeatCycle = null;
                CancelAsync();
            }
        }

        /// <summary>Drops the queue, stops the current job and waits up to timeout for it to end.</summary>
        public bool ClearQueueCancelSync(TimeSpan timeout)
        {
            ClearQueueCancelAsync();
            var end = DateTime.Now + timeout;
            while (_busy && DateTime.Now < end)
                Thread.Sleep(5);
            return !_busy;
        }

        private void Enqueue(Action job)
        {
            lock (_lock)
            {
                if (_disposed) return;
                _queue.Enqueue(job);
                if (_thread == null)
                {
                    _thread = new Thread(Work) { IsBackground = true, Name = "QueuedBackgroundWorker" };
                    _thread.Start();
                }
                Monitor.PulseAll(_lock);
            }
        }

        private void Work()
        {
            while (true)
            {
                Action job;
                lock (_lock)
                {
                    while (_queue.Count == 0 && !_disposed)
                        Monitor.Wait(_lock);
                    if (_disposed) return;
                    job = _queue.Dequeue();
                    _cancel = false;
                    _busy = true;
                }
                try
                {
                    job();
                }
                catch (Exception ex)
                {
                    PublishMessage(MsgType.Error, "Background job failed: " + ex.Message);
                }
                finally
                {
                    _busy = false;
                    _cancel = false;
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            ClearQueueCancelSync(TimeSpan.FromSeconds(2));
            lock (_lock)
            {
                _disposed = true;
                Monitor.PulseAll(_lock);
            }
            base.Dispose(disposing);
        }
    }
}
