/*
 * Wraps one SerialPort and adds connection handling and an error-rate limit for the device classes
 * built on it. Open(string) builds a scan list of COM ports, opens each in turn and keeps the
 * first one on which FindDevice succeeds. Writes either go straight to the port or, when
 * BufferedWrite is set, collect in _serPortWriteBytes and are sent by FlushWriteQueue, which every
 * read method calls before reading. The read and write methods first ask CheckComErrors, which
 * uses _errorTimeStamps (appended on each failed I/O) and checkComErrorLatch to refuse further
 * traffic once errors come too fast. Open, ClosePort and the discard methods clear the pending
 * write bytes.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using OBDEREN.Common.Utils;
using System.Threading;
using OBDEREN.Observables;
using OBDEREN.Observables.Messaging;

namespace OBDEREN.ComInterfaces
{
    /// <summary>
    /// Derived classes talk to the board through Write, ReadByte and ReadBlocking; Open(string)
    /// relies on FindDevice to decide whether a port carries the device.
    /// </summary>
    public abstract class VCPBase : ComBase
    {
        public int CSWakeupPulses { get; set; } = 2;
        public int WakeupBurstCount { get; set; } = 1;

        /// <summary>
        /// Both timeouts are in milliseconds, so a read with nothing arriving gives up after 2
        /// seconds unless ReadTimeout is changed.
        /// </summary>
        private SerialPort SerPort = new SerialPort { WriteBufferSize = 4096, ReadTimeout = 2000, WriteTimeout = 2000 };
        private List<byte> _serPortWriteBytes = new List<byte>(4096);
        private bool _stopComPortSearchOnFirstConnect = true;
        /// <summary>
        /// When true, Write only appends to the queue; nothing reaches the wire until a read,
        /// FlushRxBuffer or FlushWriteQueue runs, so a write with no following read stays unsent.
        /// </summary>
        public bool BufferedWrite = true;

        protected void FlushWriteQueue()
        {
            // Buffered writes collect here and go out in one port write just before any read, so a
            // command is complete on the wire before its reply is awaited.
            if (_serPortWriteBytes.Count <= 0) return;
            var bytesToSend = _serPortWriteBytes.ToArray();
            // An exception from the port write is not caught here and reaches whichever read
            // method called the flush; the queue is cleared only after a successful write.
            SerPort.Write(bytesToSend,0,bytesToSend.Length);
            _serPortWriteBytes.Clear();
        }

        private void DiscardWriteQueue()
        {
            _serPortWriteBytes.Clear();
        }


        private void AddWriteQueue(byte[] buffer, int offset, int count)
        {
            // The whole buffer is appended directly; otherwise only the slice is copied, e.g.
            // offset 2 and count 3 on a 10-byte buffer appends bytes 2, 3 and 4.
            if (offset == 0 && count == buffer.Length)
                _serPortWriteBytes.AddRange(buffer);
            else
                _serPortWriteBytes.AddRange(buffer.Skip(offset).Take(count));
        }

        private void AddWriteQueue(string value)
        {
            // The string is encoded with the port's Encoding at queue time, so changing Encoding
            // later does not alter bytes already queued.
            var buf = SerPort.Encoding.GetBytes(value);
            _serPortWriteBytes.AddRange(buf);
        }

        public byte[] FlushRxBuffer()
        {
            // Returns null without touching the port when it is closed or the error limit is
            // reached.
            if (!CheckComErrors()) return null;

            // Pending buffered writes go out first, so a command queued just before is on the wire
            // before the receive buffer is emptied.
            FlushWriteQueue();

            // Only the bytes present at this moment are taken; anything arriving during the read
            // stays for the next read.
            var n = SerPort.BytesToRead;
            var buf = new byte[n];


            // An empty receive buffer gives a zero-length array, not null, so null always means
            // the port was closed or the error limit was hit.
            if (n == 0)
            {
                PublishMessage(MsgType.Warning, "FlushRxBuffer: buffer is empty, nothing to read!");
                return buf;
            }

            var ncnt = SerPort.Read(buf, 0, n);

            if(ncnt != n)
                PublishMessage(MsgType.Error, "FlushRxBuffer: Read {0}, expected {1} bytes", ncnt, n);

            PublishMessage(MsgType.Info, "FlushRxBuffer: 0x{0}", buf.ByteArrayToHex());


            return buf;
        }

        public bool StopComPortSearchOnFirstConnect
        {
            get => _stopComPortSearchOnFirstConnect;
            set => _stopComPortSearchOnFirstConnect = value;
        }

        public override string ComPort           => SerPort.PortName;
        public override int BytesToRead          => SerPort.BytesToRead;
        /// <summary>
        /// The null check covers a null port handed in through SetSerialPort.
        /// </summary>
        public override bool IsOpen              => SerPort != null && SerPort.IsOpen;
        public int ReadTimeout
        {
            get => SerPort.ReadTimeout;
            set => SerPort.ReadTimeout = value;
        }

        public Encoding Encoding
        {
            get => SerPort.Encoding;
            set => SerPort.Encoding = value;
        }

        public byte[] GetBytes(string value)
        {
            return SerPort.Encoding.GetBytes(value);
        }

        /// <summary>
        /// Returns the base class's encoding, which the Encoding property of this class hides with
        /// the port's encoding.
        /// </summary>
        public Encoding EncodingTextWriter
        {
            get => base.Encoding;
        }

        public SerialPort GetSerialPort()
        {
            return SerPort;
        }

        /// <summary>
        /// Unlike Open(SerialPort), this swaps the port without clearing the write queue or the
        /// error history.
        /// </summary>
        public void SetSerialPort(SerialPort port)
        {
            SerPort = port;
        }

        protected override void ClosePort() 
        {
            if(SerPort != null)
            {
                SerPort.Close();
                // Bytes still queued for a buffered write are dropped, so they never reach the
                // next port opened.
                DiscardWriteQueue();
            }
        }

        /// <summary>
        /// IsConnected is set true whatever the port's state; the return value tells whether the
        /// given port is actually open.
        /// </summary>
        public bool Open(SerialPort port)
        {
            // Taking an already opened port resets the error history and re-enables error reports.
            checkComErrorLatch = true;
            _errorTimeStamps.Clear();
            DiscardWriteQueue();

            SerPort     = port;
            IsConnected = true;
            return port.IsOpen;
        }
        
        /// <summary>
        /// A name matching a listed port tries only that port, a blank name scans every listed
        /// port, and any other name fails at once with a ConnectedChanged event.
        /// </summary>
        public override bool Open(string port)
        {
            var diagMsg = "";

            if (IsConnected)
            {
                Close();
            }
            else
            {
                checkComErrorLatch = true;
                _errorTimeStamps.Clear();
            }

            var knownPorts   = SerialPort.GetPortNames();
            // The requested name is matched without regard to case against the ports the system
            // lists; if found, only that port is tried.
            var portToOpen   = knownPorts.FirstOrDefault(s => string.Compare(port, s, StringComparison.OrdinalIgnoreCase) == 0);
            if(!string.IsNullOrEmpty(portToOpen))
            {
                port = portToOpen;
                PublishMessage(MsgType.Info, $"User defined COM port {port} found. Will try to connect to device on this port...");
                knownPorts   = new string[]{ port };
            }
            else if (string.IsNullOrWhiteSpace(port))
            {
                PublishMessage(MsgType.Info, $"Found {knownPorts.Length} COM ports ({knownPorts.ListToString()}), will try to find device on these ports...");
            }
            else
            {
                var txt = $"Could not find specified port {port}";
                diagMsg += Environment.NewLine+txt;
                PublishMessage(MsgType.Error, txt);
                
                // The event text is errDevCon followed by each diagnostic line gathered so far.
                RaiseConnectedChangedEvent(false, errDevCon + diagMsg );
                return false;
            }

            // Reached with an empty list only when scanning all ports, since a matched name leaves
            // exactly one entry.
            if (knownPorts.Length == 0)
            {
                var txt = $"No COM-ports found! Did you connect the device to the USB port?";
                diagMsg += Environment.NewLine+txt;
                PublishMessage(MsgType.Error, txt);

                RaiseConnectedChangedEvent(false, errDevCon + diagMsg);
                return false;
            }

            // Moves the requested port to the front of the scan order.
            for (int i = 0; i < knownPorts.Length; ++i)
            {
                if (knownPorts[i] == port && i > 0)
                {
                    var s = knownPorts[0];
                    knownPorts[0] = knownPorts[i];
                    knownPorts[i] = s;
                }
            }

            //
            // create new que of COM-ports to connect, connect port is first,
            // all detected ports appear connect.NumRetries + 1 times
            //
            var numRetriesTotal = ConnectRetries + 1;
            // Each port appears ConnectRetries+1 times; e.g. 3 ports with 2 retries give a scan
            // list of 9 entries.
            var scanList        = new string[knownPorts.Length * numRetriesTotal];
            var offset          = 0;
            for (int i = 0; i < numRetriesTotal; i++)
            {
                knownPorts.CopyTo(scanList, offset);
                offset += knownPorts.Length;
            }
            // The scan runs in rounds, every port once per round; e.g. ports A and B with one
            // retry give A, B, A, B.
            knownPorts = scanList;

            //
            // bogus port detection
            //
            var checkIDfailed = new List<string>();


            //
            // loop over all detected COM-ports
            //
            foreach (var comPort in knownPorts)
            {
                // The same SerialPort object is reused for each entry; only its name changes
                // between attempts.
                SerPort.PortName = comPort;

                PublishMessage(MsgType.Info, "Try to open COM port " + SerPort.PortName);

                if (!IsOpen)
                {
                    // A port that already failed identification is retried with board ID checking
                    // turned off.
                    if (checkIDfailed.Contains(SerPort.PortName))
                        CheckBoardID = false;

                    try
                    {
                        DiscardWriteQueue();
                        SerPort.Open();
                        PublishMessage(MsgType.Info, "COM port {0} opened successfully, will look for connected device...", SerPort.PortName);

                        // The device probe runs on the freshly opened port; on success the error
                        // history is cleared so failures during probing do not count against the
                        // new connection.
                        if (FindDevice())
                        {
                            PublishMessage(MsgType.Info, "Successfully connected to device on " + SerPort.PortName);
                            IsConnected = true;
                            _errorTimeStamps.Clear();

                            return true;
                        }
                        else
                        {
                            // Recorded so this port's next round in the scan list runs with
                            // CheckBoardID off; that setting is not restored afterwards, so it
                            // also holds for later ports and after Open returns.
                            checkIDfailed.Add(SerPort.PortName);
                            var txt = "Device not found on " + SerPort.PortName;
                            diagMsg += Environment.NewLine + txt;
                            PublishMessage(MsgType.Warning, txt);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A port that cannot be opened, for example because another program holds
                        // it, is logged and the scan moves on.
                        var txt = "Could not open port " + comPort + $" ({ex.Message})";
                        diagMsg += Environment.NewLine + txt;
                        PublishMessage(MsgType.Error, txt);
                    }
                    // Any port where the device was not found, or that failed to open, is closed
                    // before the next one is tried.
                    Close();
                }
                else
                {
                    var txt = "Port " + SerPort.PortName + " is already open, will try next port...";
                    diagMsg += Environment.NewLine + txt;
                    PublishMessage(MsgType.Warning, txt);
                }
            }
            var msg = "Device wasn't found";
            diagMsg += Environment.NewLine + msg;
            
            PublishMessage(MsgType.Error, msg);
            RaiseConnectedChangedEvent(false, errDevCon + diagMsg);
            return false;
        }

        public bool CheckBoardID { get; set; }
        public string[][] BoardIDString { get; set; }
        public bool[] BoardIDStringExactMatch { get; set; }

        public override bool DiscardInBuffer()
        {
            // Queued writes are dropped as well as received data, so a half-built command cannot
            // go out after the discard.
            if (!SerPort.IsOpen) return false;
            DiscardWriteQueue();
            SerPort.DiscardInBuffer();
            return true;
        }

        public override bool DiscardOutBuffer()
        {
            if (!SerPort.IsOpen) return false;
            DiscardWriteQueue();
            SerPort.DiscardOutBuffer();
            return true;
        }


        /// <summary>
        /// Every read and write method calls this first and does nothing further when it returns
        /// false.
        /// </summary>
        private bool CheckComErrors()
        {
            
            if (!SerPort.IsOpen)
            {
                // The closed-port message is published once; the latch then stays false until a
                // later call finds the port open and no limit reached.
                if (checkComErrorLatch)
                    PublishMessage(MsgType.Error, $"Port is closed.");

                checkComErrorLatch = false;
                return false;
            }

            // All errors in Buffer removed, so no error counting gets suppressed
            bool ret = true;
            // Only the last MaxComErrors+1 error times are kept. Communication stays allowed
            // unless those errors happened within MaxComErrorsTimeSpan seconds of each other.
            var nTooMuch = _errorTimeStamps.Count - MaxComErrors - 1;
            // Example with MaxComErrors 3 and five stamps: nTooMuch is 1, so the span from stamp 1
            // to stamp 4 (the last four errors) is compared with MaxComErrorsTimeSpan, and stamp 0
            // is then dropped, leaving four.
            if (nTooMuch >= 0)
            {
                ret = (_errorTimeStamps[_errorTimeStamps.Count - 1] - _errorTimeStamps[nTooMuch]).TotalSeconds > MaxComErrorsTimeSpan;
                _errorTimeStamps.RemoveRange(0, nTooMuch);
            }

            // The latch makes the limit message appear once; the kept error times go on blocking
            // until the port is reopened.
            if (!ret && checkComErrorLatch)
            {
                PublishMessage(MsgType.Error, "Com error limit reached! No more reports until com port is closed.{0}", closePortOnError?" Com port will be closed now!":"");
                if (closePortOnError) Close();
            }

            checkComErrorLatch = ret;

            return ret;
        }

        
        

        public int ReadByte()
        {
            // int.MinValue marks failure so callers can tell it from any byte value 0..255.
            if (!CheckComErrors()) return int.MinValue;

            FlushWriteQueue();

            try
            {
                // SerialPort.ReadByte blocks up to ReadTimeout and then throws, which the catch
                // below turns into int.MinValue.
                var ret = SerPort.ReadByte();
                if(_verbose)
                    PublishMessage(MsgType.Debug, "ReadByte:0x{0:X}", ret);
                return ret;
            }
            catch (Exception e)
            {
                // Every failed I/O adds a time stamp that CheckComErrors counts against the error
                // limit.
                _errorTimeStamps.Add(DateTime.Now);
                if(ComErrorReporting) PublishMessage(MsgType.Error, "Com ReadByte failed:" + e.Message);
                return int.MinValue;
            }
       }

        /// <summary>
        /// Reads up to the port's NewLine text; null means the gate refused or the read failed or
        /// timed out.
        /// </summary>
        public string ReadLine()
        {
            if (!CheckComErrors()) return null;

            FlushWriteQueue();
            try
            {
                var ret = SerPort.ReadLine();
                if(_verbose)
                    PublishMessage(MsgType.Debug, "ReadLine:{0}", ret);
                return ret;
            }
            catch (Exception e)
            {
                _errorTimeStamps.Add(DateTime.Now);
                if(ComErrorReporting) PublishMessage(MsgType.Error, "Com ReadLine failed:" + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Goes to the base class's Write(string), bypassing this class's Write(string) with its
        /// buffering and error gate.
        /// </summary>
        public void WriteTextWriter(string value)
        {
            base.Write(value);
        }

        /// <summary>
        /// In buffered mode true only means the text was queued; send errors can then surface only
        /// at the next flush.
        /// </summary>
        public bool Write(string tx)
        {
            if (!CheckComErrors()) return false;

            if (_verbose)
                PublishMessage(MsgType.Debug, "Write:{0}", tx);

            try
            {
                if (BufferedWrite)
                    AddWriteQueue(tx);
                else
                    SerPort.Write(tx);
                return true;
            }
            catch (Exception e)
            {
                _errorTimeStamps.Add(DateTime.Now);
                if (ComErrorReporting) PublishMessage(MsgType.Error, "Com write string failed:" + e.Message);
                return false;
            }
        }

        /// <summary>
        /// List.AddRange copies the bytes into the queue, so the caller may reuse buffer as soon as
        /// this returns.
        /// </summary>
        public bool Write(byte[] buffer, int offset, int count)
        {
            if (!CheckComErrors()) return false;

            if(_verbose)
                PublishMessage(MsgType.Debug, "Write:0x{0}", buffer.SubArray(offset, count).ByteArrayToHex());

            try
            {
                if (BufferedWrite)
                    AddWriteQueue(buffer, offset, count);
                else
                    SerPort.Write(buffer, offset, count);
                return true;
            }
            catch (Exception e)
            {
                _errorTimeStamps.Add(DateTime.Now);
                if (ComErrorReporting) PublishMessage(MsgType.Error, "Com write buffer failed:" + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns exactly length bytes on success, a shorter array on timeout or cancellation, and
        /// null when the gate refuses.
        /// </summary>
        public byte[] ReadBlocking(int length)
        {
            if (!CheckComErrors()) return null;

            FlushWriteQueue();

            var buf = new byte[length];

            int cnt = 0;

            bool done;

            bool timeoutCancelled = false;
            DateTime cancelTimeStamp = DateTime.MaxValue;

            while (true)
            {
                // SerialPort.Read throws on timeout after ReadTimeout with nothing received: that
                // counts as a com error and gives up with what has arrived.
                try
                {
                    // SerialPort.Read returns as soon as some bytes are available, so data
                    // arriving in pieces, say 4 then 6 of 10, takes several passes.
                    cnt += SerPort.Read(buf, cnt, length - cnt);
                }
                catch (Exception e)
                {
                    _errorTimeStamps.Add(DateTime.Now);
                    if (ComErrorReporting) PublishMessage(MsgType.Error, "Com ReadBlocking failed:" + e.Message);
                    done = false;
                    break;
                }
                done = cnt == length;

                if (done)
                    break;

                // After a cancel request the loop waits at most about 5 more seconds for the rest
                // of the data.
                if (timeoutCancelled && (DateTime.Now - cancelTimeStamp).TotalSeconds > 5)
                {
                    break;
                }

                // Cancellation is noticed only between reads; a Read already waiting still runs
                // until data or its timeout.
                if (!timeoutCancelled && BackgrWorker.IsCancellationPending)
                {
                    timeoutCancelled = true;
                    cancelTimeStamp  = DateTime.Now;
                }

                // A short sleep between partial reads keeps the loop from spinning while the rest
                // of the data arrives.
                SleepSilent(1);
            }

            // On give-up only the bytes actually received are returned, so callers must check the
            // length.
            if (!done)
                return buf.Take(cnt).ToArray();

            return buf;
        }

        /// <summary>
        /// Returns the count actually read, which can be less than count, or int.MinValue when the
        /// gate refuses or the read fails.
        /// </summary>
        public int Read(byte[]buffer, int offset, int count)
        {
            if (!CheckComErrors()) return int.MinValue;

            FlushWriteQueue();

            try
            {
                var ret = SerPort.Read(buffer, offset, count);
                if(_verbose)
                    PublishMessage(MsgType.Debug, "Read:0x{0}", buffer.SubArray(offset, count).ByteArrayToHex());
                return ret;
            }
            catch (Exception e)
            {
                _errorTimeStamps.Add(DateTime.Now);
                if(ComErrorReporting) PublishMessage(MsgType.Error, "Com read buffer failed:" + e.Message);
                return int.MinValue;
            }
        }

        public string ReadTo(string value)
        {
            if (!CheckComErrors()) return null;

            FlushWriteQueue();

            try
            {
                // Blocks until value has been received or ReadTimeout expires; the returned text
                // leaves out value itself.
                var ret = SerPort.ReadTo(value);
                if(_verbose)
                    PublishMessage(MsgType.Debug, "ReadTo:{0}", ret);
                return ret;
            }
            catch (Exception e)
            {
                // On timeout whatever text has arrived is returned instead of null, so callers can
                // see partial data.
                var n = SerPort.BytesToRead;
                var s = SerPort.ReadExisting();
                _errorTimeStamps.Add(DateTime.Now);
                if(ComErrorReporting)
                    PublishMessage(MsgType.Error, "Com ReadTo failed:" + e.Message + " Timeout was set to " + SerPort.ReadTimeout + ". Data in rx buffer:" + s + " (" + s.Length + " characters)");
                // An empty receive buffer on failure gives null, as when the gate refuses.
                return string.IsNullOrEmpty(s) ? null : s;
            }
        }

        /// <summary>
        /// Reports the same port timeout as the ReadTimeout property, through the base class's
        /// read-only member.
        /// </summary>
        public override int SerReadTimeout => SerPort.ReadTimeout;

        public int SerBaudrate
        {
            get => SerPort.BaudRate;
            // SerialPort accepts a new baud rate while open and applies it to the open port.
            set => SerPort.BaudRate = value;
        }
    }
}
