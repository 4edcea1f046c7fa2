using System;
using System.IO;
using System.Reactive.Subjects;
using System.Text;

namespace OBDEREN.Observables.Messaging
{
    /// <summary>
    /// Base of every class that publishes messages and values. All publishers write into one
    /// shared stream (AllObservable). As a TextWriter, text written to it is published line by
    /// line as MsgType.Info.
    /// </summary>
    public abstract class MessagePublisher : TextWriter
    {
        private static readonly ISubject<BaseObsVal> AllSubject = Subject.Synchronize(new Subject<BaseObsVal>());

        /// <summary>The one stream of messages and values of all publishers.</summary>
        public static IObservable<BaseObsVal> AllObservable => AllSubject;

        /// <summary>While set, text messages are dropped; values still pass.</summary>
        public static bool BlockMessages { get; set; }

        private readonly StringBuilder _line = new StringBuilder();

        protected bool _verbose;

        /// <summary>Switches the Debug messages of subclasses.</summary>
        public bool Verbose
        {
            get => _verbose;
            set => _verbose = value;
        }

        public override Encoding Encoding => Encoding.UTF8;

        public static void Publish(BaseObsVal value) => AllSubject.OnNext(value);

        protected void PublishValue<TName, TValue>(TName name, TValue value)
        {
            Publish(new ObsVal<TName, TValue>(this, name, value));
        }

        public void PublishMessage(MsgType type, string message, params object[] args)
        {
            if (BlockMessages) return;
            if (type == MsgType.Debug && !_verbose) return;
            var text = args == null || args.Length == 0 ? message : string.Format(message, args);
            Publish(new ObsVal<MsgType, string>(this, type, text));
        }

        public override void Write(char value)
        {
            string line = null;
            lock (_line)
            {
                if (value == '\n')
                {
                    line = _line.ToString().TrimEnd('\r');
                    _line.Clear();
                }
                else
                    _line.Append(value);
            }
            if (line != null) PublishMessage(MsgType.Info, line);
        }

        public override void Write(string value)
        {
            if (value == null) return;
            foreach (var c in value) Write(c);
        }

        public override void WriteLine(string value)
        {
            Write(value);
            Write('\n');
        }
    }
}
