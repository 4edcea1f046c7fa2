/*
 * Carries the word protocol of ComFPGAAbstract over a serial port. Open takes one named port or,
 * with none named, every port the system lists, tries the list ConnectRetries + 1 times in turn,
 * and keeps the first port where FindDevice succeeds. Write and Read hand bytes straight to the
 * SerialPort, time-stamp each exception, and first ask CheckComErrors, which refuses all traffic
 * once too many errors fall within MaxComErrorsTimeSpan. PollBytesToRead waits on the port's
 * receive count with 1 ms sleeps until the expected answer length is buffered.
 */
using System;
using System.Linq;
using System.IO.Ports;
using System.Text;
using System.Collections.Generic;
using OBDEREN.Observables.Messaging;
using OBDEREN.Observables;
using OBDEREN.Common.Utils;

namespace OBDEREN.ComInterfaces {
    public class ComFPGAVCP : ComFPGAAbstract {
        /// <summary>
        /// Hides the base Encoding and maps to the serial port's text encoding; EncodingTextWriter
        /// still reaches the base one.
        /// </summary>
        public Encoding Encoding {
            get { return SerPort.Encoding; }
            set { SerPort.Encoding = value; }
        }

        public Encoding EncodingTextWriter {
            get { return base.Encoding; }
        }

        /// <summary>
        /// Hides the base SerBaudrate: through a ComFPGAAbstract reference the base auto-property
        /// is used and the port's baud rate does not change.
        /// </summary>
        public int SerBaudrate {
            get { return SerPort.BaudRate; }
            set { SerPort.BaudRate = value; }
        }

        /// <summary>
        /// Port defaults: 2000 ms read and write timeouts, UTF-8 text encoding, 57600 baud. The
        /// same instance is reused for every port name Open tries.
        /// </summary>
        protected readonly SerialPort SerPort = new SerialPort() { ReadTimeout = 2000, WriteTimeout = 2000, Encoding = System.Text.Encoding.UTF8, BaudRate = 57600 };


        /// <summary>
        /// Timeout in ms that ReadBytes and WriteBytes pass to PollBytesToRead through PollTimeOut.
        /// </summary>
        public int _pollTimeOut = 5000;

        public ComFPGAVCP() {
            BigEndian = false;
        }

        #region overriding abstract

        public override int SerReadTimeout {
            get { return SerPort.ReadTimeout; }
        }
        #endregion


        public override bool Open(string port) {
            string rep = "";
            // Only when not connected are the error latch and the error time stamps reset here, so
            // CheckComErrors reports again on this attempt.
            if (IsConnected) // if port opened and connected
                Close();
            else {// enable logging if we didn't connect in previsoiurs calls
                checkComErrorLatch = true;
                _errorTimeStamps.Clear();
            }


            string[] ports = SerialPort.GetPortNames();
            // Case-insensitive match against the listed ports; on a hit the listed spelling is
            // used and the list shrinks to that one port.
            var matchedPort = ports.FirstOrDefault(s => string.Compare(port, s, StringComparison.OrdinalIgnoreCase) == 0);

            if (!string.IsNullOrEmpty(matchedPort)) { // the user port is avaiable in the port list
                port = matchedPort;
                PublishMessage(MsgType.Verbose, "User defined COM port " + port + " found. Will try to connect to device on this port...");
                ports = new [] { port };
            } else {
                // A named port that is not listed fails at once without a scan; an empty or blank
                // name means every listed port is tried.
                if (!string.IsNullOrWhiteSpace(port)) {
                    var msg = "Could not find specified port " + port;
                    rep += Environment.NewLine + msg;
                    PublishMessage(MsgType.Error, msg);
                    RaiseConnectedChangedEvent(false, errDevCon + rep);
                    return false;
                } else {
                    PublishMessage(MsgType.Verbose, "Found " + ports.Length + " COM ports (" + ports.ListToString() + "), will try to find device on these ports...");
                }
            }
            if (ports.Length == 0) {
                var msg = "No COM-ports found! Did you connect the device to the USB port?";
                rep += Environment.NewLine + msg;
                PublishMessage(MsgType.Error, msg);
                RaiseConnectedChangedEvent(false, errDevCon + rep);
                return false;
            }
            // move port to top
            for (int i = 0; i < ports.Length; i++) {
                if (ports[i] == port && i > 0) {
                    string tmp = ports[0];
                    ports[0] = ports[i];
                    ports[i] = tmp;
                }
            }

            //try again
            int n = ConnectRetries + 1;
            string[] ports2 = new string[ports.Length * n];
            int c = 0;
            for (int i = 0; i < n; i++) {
                ports.CopyTo(ports2, c);
                c += ports.Length;
            }
            ports = ports2;


            foreach (string p in ports) {
                SerPort.PortName = p;
                PublishMessage(MsgType.Verbose, "Try to open COM port " + SerPort.PortName);
                // IsOpen refers to SerPort, so a port still open from a prior pass is skipped with
                // a warning instead of being reopened.
                if (!IsOpen) {
                    try {
                        SerPort.Open();
                        PublishMessage(MsgType.Verbose, "COM port {0} opened successfully, will look for connected device...", SerPort.PortName);
                        // IsConnected is set only after FindDevice succeeds, so code run inside
                        // FindDevice sees an open but unconnected port.
                        if (FindDevice()) {
                            PublishMessage(MsgType.Verbose, "Successfully connected to device on " + SerPort.PortName);
                            IsConnected = true;
                            _errorTimeStamps.Clear(); // clear all previous error
                            return true;
                        } else {
                            var msg = "Device not found on " + SerPort.PortName;
                            rep += Environment.NewLine + msg;
                            PublishMessage(MsgType.Warning, msg);
                        }
                    } catch (Exception ex) {
                        var msg = "Could not open port " + p + " (" + ex.Message + ")";
                        rep += Environment.NewLine + msg;
                        PublishMessage(MsgType.Error, msg);
                    }
                    // Each failed attempt, by exception or by a missing device, closes the port
                    // before the next name is tried.
                    Close();
                } else {
                    var msg = "Port " + SerPort.PortName + " is already open, will try next port...";
                    rep += Environment.NewLine + msg;
                    PublishMessage(MsgType.Warning, msg);
                }
            }
            {
                var msg = "Device wasn't found";
                rep += Environment.NewLine + msg;
                PublishMessage(MsgType.Error, msg);
            }
            // rep holds one line per failed step and goes out with the disconnected event.
            RaiseConnectedChangedEvent(false, errDevCon + rep);
            return false;
        }

        public override string ComPort {
            get { return SerPort.PortName; }
        }

        public override int BytesToRead {
            get { return SerPort.BytesToRead; }
        }

        protected override int PollTimeOut {
            get { return _pollTimeOut; }
            set { _pollTimeOut = value; }
        }

        /// <summary>
        /// Polls every 1 ms against wall-clock time; returns false on timeout or cancellation, and
        /// true once at least bytesToRead bytes are buffered.
        /// </summary>
        protected override bool PollBytesToRead(int bytesToRead, int timeout) {
            DateTime start = DateTime.Now;
            TimeSpan timespan = TimeSpan.FromMilliseconds(timeout);
            while (BytesToRead < bytesToRead) {

                if (BackgrWorker.IsCancellationPending)
                    return false;

                Sleep(1, true);
                if ((DateTime.Now - start) >= timespan) {
                    PublishMessage(MsgType.Error, "PollBytesToRead: timeout after " + timeout + "ms, BytesToRead:" + BytesToRead + " expected:" + bytesToRead);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns false for a closed port without touching the buffers; DiscardOutBuffer below
        /// does the same.
        /// </summary>
        public override bool DiscardInBuffer() {
            if (!SerPort.IsOpen) return false;
            SerPort.DiscardInBuffer();
            return true;
        }

        public override bool DiscardOutBuffer() {
            if (!SerPort.IsOpen) return false;
            SerPort.DiscardOutBuffer();
            return true;
        }

        public override bool IsOpen {
            get { return SerPort != null && SerPort.IsOpen; }
        }

        protected override void ClosePort() {
            if (SerPort != null) SerPort.Close();
        }

        /// <summary>
        /// checks if the rate of com errors is within bounds (see MaxComErrors and MaxComErrorsTimeSpan)
        /// and stops further com access to allow driver to recover.
        /// </summary>
        private bool CheckComErrors() {
            if (!SerPort.IsOpen) {
                if (checkComErrorLatch) PublishMessage(MsgType.Error, "Port is closed.");
                checkComErrorLatch = false;
                return false;
            }
            bool ret = true;
            // Keeps only the most recent MaxComErrors + 1 timestamps; the limit is exceeded when
            // that many errors fall within MaxComErrorsTimeSpan seconds. Example: MaxComErrors 3,
            // five stamps gives r = 1, compares stamp 4 with stamp 1, then removes the oldest.
            int r = _errorTimeStamps.Count - MaxComErrors - 1;
            if (r >= 0) {
                ret = (_errorTimeStamps[_errorTimeStamps.Count - 1] - _errorTimeStamps[r]).TotalSeconds > MaxComErrorsTimeSpan;
                _errorTimeStamps.RemoveRange(0, r);
            }
            if (!ret && checkComErrorLatch) {
                PublishMessage(MsgType.Error, "Com error limit reached! No more reports until com port is closed.{0}", closePortOnError ? " Com port will be closed now!" : "");
                if (closePortOnError) Close();
            }
            // The latch follows the last result, so the limit message is published once; the kept
            // error times go on blocking until the port is reopened.
            checkComErrorLatch = ret;
            return ret;
        }

        public override bool Write(byte[] buffer, int offset, int count) {
            // While CheckComErrors refuses, nothing is sent and false is returned.
            if (!CheckComErrors()) return false;
            try {
                SerPort.Write(buffer, offset, count);
                return true;
            } catch (Exception ex) {
                // Each exception is time-stamped for CheckComErrors; whether it is also reported
                // depends on ComErrorReporting.
                _errorTimeStamps.Add(DateTime.Now);
                if (ComErrorReporting) PublishMessage(MsgType.Error, "Com write buffer failed:" + ex.Message);
                return false;
            }
        }

        public override int Read(byte[] buffer, int offset, int count) {
            // int.MinValue, returned on refusal or exception, keeps a caller's running byte sum
            // negative even after later successful reads are added to it.
            if (!CheckComErrors()) return int.MinValue;
            try {
                return SerPort.Read(buffer, offset, count);
            } catch (Exception ex) {
                _errorTimeStamps.Add(DateTime.Now);
                if (ComErrorReporting) PublishMessage(MsgType.Error, "Com read buffer failed:" + ex.Message);
                return int.MinValue;
            }
        }
    }
}
