/*
 * Checks ObsVal formatting and its type helpers, line-wise text publishing, and the
 * QueuedBackgroundWorker's job order, repetition, script runs and error reporting. Messages come
 * from the static MessagePublisher.AllObservable, which every publisher in the process feeds. Each
 * test therefore filters what it collects and disposes its subscription before asserting. Worker
 * tests wait on a signal set by a last queued job, or poll against a five-second deadline.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using OBDEREN.Observables.Background;
using OBDEREN.Observables.Messaging;
using Xunit;

namespace Tests
{
    public class ObservablesTests
    {
        /// <summary>
        /// Gives the tests a publisher of their own, so filters on SenderType == typeof(Snd) skip
        /// messages from every other sender. Debug reaches the protected PublishMessage.
        /// </summary>
        private class Snd : MessagePublisher
        {
            public void Debug(string s) => PublishMessage(MsgType.Debug, s);
        }

        public class Acc
        {
            public int Total { get; private set; }
            public void Add(int v) => Total += v;
        }

        private enum Other { A, B, C, D, E, F }

        /// <summary>
        /// The callback can run on worker threads, hence the lock. Dispose sub before reading the
        /// list, so that no message arrives while it is being enumerated.
        /// </summary>
        private static List<BaseObsVal> Collect(Func<BaseObsVal, bool> filter, out IDisposable sub)
        {
            var list = new List<BaseObsVal>();
            sub = MessagePublisher.AllObservable.Subscribe(v => { if (filter(v)) lock (list) list.Add(v); });
            return list;
        }

        [Theory]
        [InlineData(0, "42")]
        [InlineData(1, "42 | Snd")]
        [InlineData(2, "Error | 42")]
        [InlineData(3, "Error | 42 | Snd")]
        [InlineData(4, "T | 42")]
        [InlineData(5, "T | 42 | Snd")]
        [InlineData(6, "T | Error | 42")]
        [InlineData(7, "T | Error | 42 | Snd")]
        public void ObsValToStringWithEachFlagCombination(int flags, string expected)
        {
            var v = new ObsVal<MsgType, int>(new Snd(), MsgType.Error, 42);
            // Each flag bit adds a part around the value, joined by " | ": 1 adds the sender, 2
            // the name and 4 the timestamp. For example, 5 = 4 | 1 gives "T | 42 | Snd". T is
            // replaced by the value's own timestamp in the same format, so the check does not
            // depend on the clock.
            Assert.Equal(expected.Replace("T", v.Timestamp.ToString("HH:mm:ss.fff")), v.ToString((BaseObsVal.StringFormat)flags));
        }

        [Fact]
        public void ClassificationHelpers()
        {
            var s = new Snd();
            BaseObsVal Msg(MsgType t) => new ObsVal<MsgType, string>(s, t, "x");
            Assert.True(Msg(MsgType.Error).IsError() && Msg(MsgType.Error).IsErrorOrFailure() && Msg(MsgType.Failure).IsErrorOrFailure2());
            Assert.True(Msg(MsgType.Warning).IsErrorOrFailureOrWarning() && Msg(MsgType.Warning).IsWarning());
            Assert.False(Msg(MsgType.Warning).IsErrorOrFailure() || Msg(MsgType.Info).IsErrorOrFailureOrWarning());
            Assert.True(Msg(MsgType.Failure).IsFailure() && Msg(MsgType.Verbose).IsVerbose() && MsgType.Failure.IsFailureOrError());
            // a name of another type with the same number is no message
            var other = new ObsVal<Other, double>(s, (Other)(int)MsgType.Error, 1.0);
            // Numerically this is MsgType.Error, yet every helper answers false. The helpers
            // therefore look at the name's type, not only its number.
            Assert.False(other.IsError() || other.IsErrorOrFailure() || other.IsErrorOrFailure2() || other.IsErrorOrFailureOrWarning());
            Assert.False(new ObsVal<string, double>(s, "Error", 1).IsError());
        }

        [Fact]
        public void TextIsPublishedLineByLineAndDebugOnlyWhenVerbose()
        {
            var s = new Snd();
            var got = Collect(v => v.SenderType == typeof(Snd) && v.OName is MsgType, out var sub);
            // Write publishes each finished line. "a" goes out at once, while "b" waits for its
            // line to end. WriteLine then completes it as "bc 1".
            s.Write("a\nb");
            s.WriteLine("c {0}", 1);
            // Verbose is still false here, so this message is dropped; only "loud" is expected.
            s.Debug("quiet");
            s.Verbose = true;
            s.Debug("loud");
            sub.Dispose();
            Assert.Equal(new[] { "Info | a", "Info | bc 1", "Debug | loud" },
                got.Select(v => v.ToString(BaseObsVal.StringFormat.Name)));
        }

        [Fact]
        public void WorkerRunsJobsInOrder()
        {
            var w = new QueuedBackgroundWorker();
            var order = new List<int>();
            var done = new ManualResetEventSlim();
            // The first job sleeps 50 ms, so a worker running jobs side by side would record 2 or
            // 3 first. The unlocked list relies on one job running at a time.
            w.EnqueueActionRun(() => { Thread.Sleep(50); order.Add(1); });
            w.EnqueueRun(() => { order.Add(2); return true; });
            w.EnqueueActionRun(() => { order.Add(3); done.Set(); });
            Assert.True(done.Wait(5000));
            Assert.Equal(new[] { 1, 2, 3 }, order);
        }

        [Fact]
        public void RepeatingJobGivesWayToQueuedJobsAndStopsOnClearQueue()
        {
            var w = new QueuedBackgroundWorker();
            var runs = 0;
            var runsAtJob = -1;
            w.EnqueueRun(() => { Interlocked.Increment(ref runs); return true; }, TimeSpan.FromMilliseconds(10));
            w.ChangeCurrentIdleTime(0.001);
            var end = DateTime.Now.AddSeconds(5);
            while (runs < 2 && DateTime.Now < end) Thread.Sleep(5);
            // This job records the run count. The loop then waits for two more repeats, which
            // shows the repeating job resumes after giving way.
            w.EnqueueActionRun(() => runsAtJob = runs);
            while ((runsAtJob < 0 || runs < runsAtJob + 2) && DateTime.Now < end) Thread.Sleep(5);
            Assert.True(runsAtJob >= 2 && runs >= runsAtJob + 2 && w.IsBusy && w.IsRepeating);
            Assert.True(w.ClearQueueCancelSync(TimeSpan.FromSeconds(2)));
            var n = runs;
            Thread.Sleep(100);
            Assert.True(runs == n && !w.IsBusy && !w.IsRepeating);
        }

        [Fact]
        public void RunFromFileReportsItsResult()
        {
            var w = new QueuedBackgroundWorker();
            var acc = new Acc();
            w.AddExecutionObject("acc", acc);
            var results = new List<bool>();
            var cleanUp = 0;
            var info = Collect(v => v.OVal is string t && t.StartsWith("acc.Total"), out var sub);
            var good = Path.GetTempFileName();
            File.WriteAllLines(good, new[] { "// adds", "acc.Add(5);", "acc.Total;" });
            var bad = Path.GetTempFileName();
            // Acc has no Sub, so this file's result is false, but the Add(1) before it still
            // counts toward the total.
            File.WriteAllLines(bad, new[] { "acc.Add(1);", "acc.Sub(1);" });
            w.EnqueueRunFromFile(good, false, null, r => { results.Add(r); return r; });
            w.EnqueueRunFromFile(bad, false, null, r => { results.Add(r); return r; });
            // periodic: repeats until the result check answers false, then cleans up
            w.EnqueueRunFromFile("acc.Add(10)", true, () => cleanUp++, r => { results.Add(r); return acc.Total < 36; }, true);
            var done = new ManualResetEventSlim();
            w.EnqueueActionRun(done.Set);
            Assert.True(done.Wait(5000));
            sub.Dispose();
            Assert.Equal(new[] { true, false, true, true, true }, results);
            Assert.Equal(36, acc.Total);
            Assert.Equal(1, cleanUp);
            Assert.Equal("acc.Total = 5", info.Single().OVal);
        }

        [Fact]
        public void ThrowingJobIsPublishedAndTheWorkerGoesOn()
        {
            var w = new QueuedBackgroundWorker();
            var errors = Collect(v => v.IsError() && ((string)v.OVal).Contains("kaputt-7"), out var sub);
            var done = new ManualResetEventSlim();
            // The exception is expected to surface as exactly one Error message, and the next
            // queued job still runs and sets done.
            w.EnqueueActionRun(() => throw new InvalidOperationException("kaputt-7"));
            w.EnqueueActionRun(done.Set);
            Assert.True(done.Wait(5000));
            sub.Dispose();
            Assert.Single(errors);
        }
    }
}
