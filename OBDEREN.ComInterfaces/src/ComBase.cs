using System;
using System.Collections.Generic;
using System.Threading;
using OBDEREN.Observables.Background;
using OBDEREN.Observables.Messaging;

namespace OBDEREN.ComInterfaces
{
    /// <summary>
    /// Base of every interface to a board: connection, the com-error rules the subclasses apply,
    /// the serial mode of the device behind the board and register access.
    /// </summary>
    public abstract class ComBase : MessagePublisher
    {
        public enum SerMode { NA, Auto, I2C, SPI, Iso }

        /// <summary>I2C clock rates the lab board offers.</summary>
        public enum I2CRate { KHz100, KHz400 }

        /// <summary>SPI clock rates the lab board offers.</summary>
        public enum SPIRate { KHz500, MHz1, MHz2, MHz4 }

        public delegate void ConnectedChangedEventHandler(object sender, bool connected, string errorMessage);
        public event ConnectedChangedEventHandler ConnectedChangedEvent;

        /// <summary>Leading text of every failed-connect message.</summary>
        protected string errDevCon = "Unable to connect device: ";

        // Com-error rules: every failed transfer adds a time stamp; more than MaxComErrors of them
        // within MaxComErrorsTimeSpan seconds stop further access (and close the port when
        // closePortOnError). The latch makes each limit or closed-port message appear once.
        protected List<DateTime> _errorTimeStamps = new List<DateTime>();
        protected bool checkComErrorLatch = true;
        protected bool closePortOnError = true;
        public int MaxComErrors { get; set; } = 10;
        public double MaxComErrorsTimeSpan { get; set; } = 10;
        public bool ComErrorReporting { get; set; } = true;
        public int ConnectRetries { get; set; } = 3;

        /// <summary>Set false by interfaces without queued commands; nothing here reads it: the base's
        /// Cmd_WriteAndRead always runs the transfer at once and Ret_WriteAndRead hands back its result.</summary>
        protected bool _hasCmdRetSupport;

        private QueuedBackgroundWorker _backgrWorker;

        /// <summary>The testbench's worker; an interface used on its own gets a worker of its own.</summary>
        public QueuedBackgroundWorker BackgrWorker
        {
            get => _backgrWorker ?? (_backgrWorker = new QueuedBackgroundWorker());
            set => _backgrWorker = value;
        }

        public bool IsConnected { get; protected set; }

        public abstract string ComPort { get; }
        public abstract int BytesToRead { get; }
        public abstract bool IsOpen { get; }
        public abstract int SerReadTimeout { get; }

        /// <summary>Opens the named port (all listed ports when empty) and identifies the device.</summary>
        public abstract bool Open(string port);
        protected abstract void ClosePort();
        public abstract bool DiscardInBuffer();
        public abstract bool DiscardOutBuffer();

        /// <summary>True when the device on the open port answers as expected.</summary>
        protected abstract bool IdentifyDevice();

        public bool FindDevice()
        {
            return IsOpen && IdentifyDevice();
        }

        /// <summary>Closes the port and reports the disconnect.</summary>
        public override void Close()
        {
            ClosePort();
            IsConnected = false;
            RaiseConnectedChangedEvent(false, null);
        }

        public void RaiseConnectedChangedEvent(bool connected, string errorMessage)
        {
            ConnectedChangedEvent?.Invoke(this, connected, errorMessage);
        }

        // Device serial state
        public SerMode DeviceSerial { get; set; }
        public SerMode DefaultSerMode { get; set; } = SerMode.Auto;
        public byte SlaveAddress { get; set; }
        public byte DefaultSlaveAddress { get; set; }
        public int CsLine { get; set; }

        /// <summary>Fields of the last board ID read (comma-separated in the board's answer).</summary>
        public string[] LastBoardIDString { get; protected set; }

        public virtual bool EnableDeviceSerial(SerMode mode)
        {
            DeviceSerial = mode;
            return true;
        }

        // Register access
        public abstract byte[] ReadBytes(byte addr, ushort length);
        public abstract bool WriteBytes(byte addr, byte[] data);

        /// <summary>Raw transfer: sends data and returns as many bytes clocked back.</summary>
        public virtual byte[] WriteAndRead(byte[] data)
        {
            PublishMessage(MsgType.Error, "WriteAndRead isn't supported by " + GetType().Name);
            return null;
        }

        private byte[] _lastRet;
        private TaggedObject _lastTag;

        public virtual TaggedObject LastEnqueuedTag => _lastTag;
        public virtual TaggedObject LastDequeuedTag => _lastTag;

        public virtual TaggedObject Cmd_WriteAndRead(byte[] data)
        {
            _lastRet = WriteAndRead(data);
            return _lastTag = new TaggedObject { CmdOk = _lastRet != null };
        }

        public virtual byte[] Ret_WriteAndRead()
        {
            var ret = _lastRet;
            _lastRet = null;
            return ret;
        }

        /// <summary>Waits ms milliseconds in small steps, returning early on cancellation.</summary>
        public void Sleep(int ms, bool silent)
        {
            if (!silent) PublishMessage(MsgType.Debug, "Sleep {0} ms", ms);
            var end = DateTime.Now.AddMilliseconds(ms);
            while (!BackgrWorker.IsCancellationPending)
            {
                var left = (end - DateTime.Now).TotalMilliseconds;
                if (left <= 0) break;
                Thread.Sleep((int)Math.Ceiling(Math.Min(left, 10)));
            }
        }

        public void SleepSilent(int ms)
        {
            Sleep(ms, true);
        }
    }
}
