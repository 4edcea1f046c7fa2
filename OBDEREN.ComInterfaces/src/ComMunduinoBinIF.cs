/*
 * Drives a device bridge over the byte stream from VCPBase, using a binary protocol. Each request
 * starts with a byte whose upper nibble is a command and whose lower nibble holds bits 8–11 of a
 * 12-bit length, followed by the low length byte and, where needed, an address and payload. Each
 * reply starts with a command echo byte that is compared with the command sent, then any data is
 * fetched with ReadBlocking. Raw transfers can be split into Cmd_WriteAndRead and
 * Ret_WriteAndRead, which share a FIFO queue so that each return call consumes the oldest request.
 * Reset checks the link by echoing a fixed pattern.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OBDEREN.Common.Utils;
using OBDEREN.Observables.Messaging;

namespace OBDEREN.ComInterfaces
{
    public class ComMunduinoBinIF : VCPBase
    {
        /// <summary>
        /// Caps the payload of Echo and raw transfers at 1024 bytes, while the register read and
        /// write commands accept up to 0x0FFF through the 12-bit length field.
        /// </summary>
        public const int MunBinIf2949BufferSize = 1024;


        /// <summary>
        /// Command values sit in the upper nibble and flag arguments in the lower nibble. Echo
        /// checks compare with equality, so an echo with a flag bit such as CmdArgFlagErr set
        /// counts as a mismatch.
        /// </summary>
        [Flags]
        public enum Command : byte
        {
            // cmd=000 reserved for raw spi access
            CmdRawReadWrite = 0x00,
        
            // cmd=001 write len*bytes to OBDEREN2949
            // [addr][byte0]...[byteN]
            CmdWrite = 0x10,

            // cmd=010 read len Bytes from OBDEREN2949
            // [addr], return [byte0] ... [byteN]
            CmdRead = 0x20,

            // cmd=011 wake device up and set to idle mode
            CmdWkup = 0x30,

            // cmd=100 en/disable packet error checking for OBDERENTecs2949 read/write
            // argument is boolean, 0 == false, !0 == true
            CmdEnPec = 0x40,

            // cmd=101 set spi configuration
            // arguments: frequency[256*32Hz], MSB first, SPI mode 0...3
            CmdSpiCfg = 0x50,

            // cmd=111 is used for response errors!
            // a response error will also set the bit CmdArgFlagErr
            CmdError = 0xF0,

            // commands CmdRawReadWrite, CmdWrite, CmdRead will return
            // cmd_byte & 0xf0 (for backward compatibility), but the first
            // byte of the response must be: echo(cmd_byte)

            CmdEcho = 0xE0,
        
            // masks command byte
            MaskCmd = 0xF0,

            // masks 4 bit command arguments
            MaskCmdArg = 0x0F,

            // argument for response flags
            CmdArgFlagErr = 0x01,

            CmdArgFlagSpiMsbFirst = 0x04,

            CmdRdFifo = 0xA0,

            CmdAdcv = 0x90,

            CmdRdFast = 0x80,
        }


        /// <summary>
        /// Records one raw transfer queued by Cmd_WriteAndRead. Ret_WriteAndRead later uses Command
        /// as the expected echo and the Payload length as the number of reply bytes to read.
        /// </summary>
        public class CmdRetReadWrite : TaggedObject
        {
            public Command Command;
            public byte[] Payload;
            public int Length;

            public object IntTag;
        }

        /// <summary>
        /// Holds raw transfers whose reply has not been read yet, oldest first. The capacity of 10
        /// is only an initial size, not a limit.
        /// </summary>
        private readonly Queue<CmdRetReadWrite> _cmdQueue = new Queue<CmdRetReadWrite>(10);

        /// <summary>
        /// These expose the most recent queue entries through LastEnqueuedTag and LastDequeuedTag.
        /// </summary>
        private CmdRetReadWrite _lastEnqueued;
        private CmdRetReadWrite _lastDequeued;


        /// <summary>
        /// Returns an empty array when the port is closed, but null on an oversized payload or a
        /// wrong echo. For 300 bytes (0x12C) the header is 0xE1, 0x2C.
        /// </summary>
        public byte[] Echo(byte[] data)
        {
            if (!IsOpen) return new byte[] { };

            if (data.Length > MunBinIf2949BufferSize)
            {
                PublishMessage(MsgType.Error, "Echo: Length ({0}) can not be > {1}", data.Length, MunBinIf2949BufferSize);
                return null;
            }

            var bytes= new byte[2 + data.Length];

            bytes[0] = (byte)(((data.Length >> 8) & 0x0F) | (int)Command.CmdEcho);
            bytes[1] = (byte)(data.Length >> 0);

            data.CopyTo(bytes, 2);

            Write(bytes, 0, bytes.Length);

            var rxCmd = (Command)(byte)ReadByte();

            if (rxCmd != Command.CmdEcho)
            {
                PublishMessage(MsgType.Error, "ReadBytes: Wrong command echo. Expected:{0}, received:{1}", Command.CmdEcho, rxCmd);
                return null;
            }

            return ReadBlocking(data.Length);
        }

        /// <summary>
        /// A wrong echo is only logged, and the requested bytes are still read. If the echo has
        /// CmdArgFlagErr set, a PEC error is also reported. A short or null buffer is logged and
        /// still returned.
        /// </summary>
        public override byte[] ReadBytes(byte addr, ushort length)
        {
            if (!IsOpen) return new byte[] { };


            if (length > 0x0FFF)
            {
                PublishMessage(MsgType.Error, "ReadBytes: Length can't be > 0x0FFF");
                return null;
            }

            // The frame is three bytes: command with length bits 8–11, low length byte, then the
            // address.
            var bytes = new byte[]
            {
                (byte)(((length >> 8) & 0x0F) | (int)Command.CmdRead),
                (byte)( length       & 0xFF),
                addr,
            };

            Write(bytes, 0, bytes.Length);

            var rxCmd = (Command)(byte)ReadByte();

            if (rxCmd != Command.CmdRead)
            {
                PublishMessage(MsgType.Error, "ReadBytes: Wrong command echo. Expected:{0}, received:{1}", Command.CmdRead, rxCmd);

                if ((rxCmd & Command.CmdArgFlagErr) != 0)
                {
                    PublishMessage(MsgType.Error, "ReadBytes: PEC error!");
                }
            }

            var buf = ReadBlocking(length);

            // A null buffer also counts as a mismatch here and is logged as 0 bytes.
            if(buf?.Length != length)
            {
                PublishMessage(MsgType.Error, "ReadBytes: got only {0} bytes", buf?.Length ?? 0);
            }

            return buf;
        }

        /// <summary>
        /// The reply arrives in blocks. Each block has an echo byte, a 16-bit big-endian sample
        /// count, and then two bytes per sample. The loop collects blocks until length samples are
        /// copied, the background worker is cancelled, or a block is faulty. For example, 100
        /// samples could come as blocks of 64 and 36.
        /// </summary>
        public short[] ReadFifo(byte addr, ushort length)
        {
            if (!IsOpen) return new short[] { };


            if (length > 0x0FFF)
            {
                PublishMessage(MsgType.Error, "ReadFifo: Length can no be > 0x0FFF");
                return null;
            }


            var bytes = new byte[]
            {
                (byte)(((length >> 8) & 0x0F) | (int)Command.CmdRdFifo),
                (byte)( length       & 0xFF),
                addr,
            };

            Write(bytes, 0, bytes.Length);

            var res = new short[length];
            int cnt = 0;
            while (cnt < length && !BackgrWorker.IsCancellationPending)
            {
                var rxCmd = (Command)(byte)ReadByte();

                // The count arrives high byte first, so 0x00, 0x40 gives 64 samples.
                var nSamples = (ushort)ReadByte();
                nSamples = (ushort)((nSamples << 8) | (ushort)ReadByte());

                // Each sample takes two bytes, so a block of nSamples samples takes nSamples*2 bytes.
                var buf = ReadBlocking(nSamples*2) ?? new byte[0];

                var lsb = buf.Where((element, i) => i%2 == 0);
                var msb = buf.Where((element, i) => i%2 != 0);
                // Even positions hold the low byte and odd positions the high byte; bytes
                // 0x34,0x12 give sample 0x1234. An odd trailing byte is dropped by Zip. Samples
                // beyond the requested length are dropped, so such a block counts as short.
                var msblsb = msb.Zip(lsb, (byte msbByte, byte lsbByte) => (short)(lsbByte | (msbByte << 8))).Take(length - cnt).ToArray();

                msblsb.CopyTo(res, cnt);

                // A faulty block still has its decoded samples copied. The loop then stops after
                // counting only what was actually decoded.
                bool nok = false;

                if (msblsb.Length != nSamples)
                {
                    PublishMessage(MsgType.Error, "ReadFifo: Wrong number of samples received. Expected:{0}, received:{1}", nSamples, msblsb.Length);
                    // Correcting nSamples keeps cnt equal to the number of samples actually
                    // written into res.
                    nSamples = (ushort) msblsb.Length;
                    nok = true;
                }

                cnt += nSamples;

                if (rxCmd != Command.CmdRdFifo)
                {
                    PublishMessage(MsgType.Error, "ReadFifo: Wrong command echo. Expected:{0}, received:{1}", Command.CmdRdFifo, rxCmd);
                    nok = true;
                }

                if(nok)
                    break;
            }

            // On a partial read, only the filled prefix of res is returned.
            if (cnt == length)
                return res;

            PublishMessage(MsgType.Error, "ReadFifo: Could not read all requested samples. Expected:{0}, received:{1}", length, cnt);
            return res.Take(cnt).ToArray();
        }

        //
        //  send ADCV pulse
        //
        public bool SendADCV()
        {
            if (!IsOpen) return false;

            var tx = new byte[] { (int)Command.CmdAdcv };

            Write(tx, 0, tx.Length);

            var rxCmd = (Command)(byte)ReadByte();

            if (rxCmd != Command.CmdAdcv)
            {
                PublishMessage(MsgType.Error, "SendADCV: Wrong command echo. Expected:{0}, received:{1}", Command.CmdAdcv, rxCmd);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads five little-endian 16-bit values. A wrong echo is only logged, but fewer than 10
        /// bytes makes the method return null.
        /// </summary>
        public short[] ReadFastSSHT()
        {
            if (!IsOpen) return new short[] { };

            var tx = new byte[] { (int)Command.CmdRdFast };

            Write(tx, 0, tx.Length);

            var rxCmd = (Command)(byte)ReadByte();

            if (rxCmd != Command.CmdRdFast)
            {
                PublishMessage(MsgType.Error, "ReadFastSSHT: Wrong command echo. Expected:{0}, received:{1}", Command.CmdRdFast, rxCmd);
            }

            var buf = ReadBlocking(2 * 5);

            if (buf?.Length != 2 * 5)
            {
                PublishMessage(MsgType.Error, "ReadFastSSHT: got only {0} bytes", buf?.Length ?? 0);
                return null;
            }

            // Bytes 0x34, 0x12 become 0x1234.
            return new short[]
            {
                (short)(buf[0] | (buf[1] << 8)),
                (short)(buf[2] | (buf[3] << 8)),
                (short)(buf[4] | (buf[5] << 8)),
                (short)(buf[6] | (buf[7] << 8)),
                (short)(buf[8] | (buf[9] << 8)),
            };
        }




        /// <summary>
        /// Sends the header, the address and the payload. Success means only that the echo matched,
        /// and no data is read back.
        /// </summary>
        public override bool WriteBytes(byte addr, byte[] data)
        {
            if (!IsOpen) return false;

            if (data.Length > 0x0FFF)
            {
                PublishMessage(MsgType.Error, "WriteBytes: Length can no be > 0x0FFF");
                return false;
            }

            var tx = new byte[3 + data.Length];

            tx[0] = (byte)(((data.Length >> 8) & 0x0F) | (int)Command.CmdWrite);
            // The cast keeps only the low 8 bits. Bits 8–11 already went into tx[0].
            tx[1] = (byte)(data.Length >> 0);
            tx[2] = addr;

            data.CopyTo(tx, 3);

            Write(tx, 0, tx.Length);

            var rxCmd = (Command)(byte)ReadByte();

            if (rxCmd != Command.CmdWrite)
            {
                PublishMessage(MsgType.Error, "WriteBytes: Wrong command echo. Expected:{0}, received:{1}", Command.CmdWrite, rxCmd);
                return false;
            }

            return true;
        }

        /// <summary>
        /// This method always throws NotSupportedException.
        /// </summary>
        public bool ConfigSpi(uint frequ, bool msbFirst, byte mode)
        {
            throw new NotSupportedException("See \\MunduinoBinIF\\MunBinIF2949\\MunBinIF2949.ino, reverted to old spi transfer style, OBDEREN2949_SPISettings removed!!!");
        }


        /// <summary>
        /// Reports an Info message on a matching echo and an Error message otherwise.
        /// </summary>
        public bool WakeUp()
        {
            if (!IsOpen) return false;

            var tx = new byte[] { (int)Command.CmdWkup };

            Write(tx, 0, tx.Length);

            var rxCmd = (Command)(byte)ReadByte();

            if (rxCmd == Command.CmdWkup)
            {
                PublishMessage(MsgType.Info, "WakeUp: OK!");
                return true;
            }

            PublishMessage(MsgType.Error, "WakeUp: Wrong command echo. Expected:{0}, received:{1}", Command.CmdWkup, rxCmd);
            return false;
        }

        public override TaggedObject LastDequeuedTag
        {
            get { return _lastDequeued; }
        }

        public override TaggedObject LastEnqueuedTag
        {
            get { return _lastEnqueued; }
        }


        //
        // use this (Cmd_WriteAndRead() & Ret_WriteAndRead()) to send and receive data at the same time.
        //
        public override TaggedObject Cmd_WriteAndRead(byte[] data)
        {
            if (!IsOpen)
                return new CmdRetReadWrite {CmdOk = false};

            if (data.Length > MunBinIf2949BufferSize)
            {
                PublishMessage(MsgType.Error, "Echo: Length ({0}) can not be > {1}", data.Length, MunBinIf2949BufferSize);
                // Queued as failed, so that the matching Ret_WriteAndRead has its entry.
                _cmdQueue.Enqueue(_lastEnqueued = new CmdRetReadWrite {Command = Command.CmdRawReadWrite, Payload = data, Length = data.Length, CmdOk = false});
                return _lastEnqueued;
            }

            var cret   = new CmdRetReadWrite {Command = Command.CmdRawReadWrite, Payload = data, Length=data.Length, CmdOk=true};
            _cmdQueue.Enqueue(cret);
            _lastEnqueued = cret;

            var bytes = new byte[2 + data.Length];

            bytes[0] = (byte)(((data.Length >> 8) & 0x0F) | (int)Command.CmdRawReadWrite);
            bytes[1] = (byte)(data.Length >> 0);

            data.CopyTo(bytes, 2);

            Write(bytes, 0, bytes.Length);

            return cret;
        }

        //
        // complements Cmd_WriteAndRead
        //
        public override byte[] Ret_WriteAndRead()
        {
            if (!IsOpen) return new byte[]{};

            var cret = _cmdQueue.Dequeue();
            _lastDequeued = cret;

            // A failed entry has had nothing written, so no reply bytes are read for it.
            if (!cret.CmdOk)
            {
                PublishMessage(MsgType.Error, "Ret_WriteAndRead: prev. write command failed!");
                return null;
            }

            var buf       = cret.Payload;
            var cmdQueued = cret.Command;

            var rxCmd = (Command)(byte)ReadByte();

            // For raw transfers the expected echo is CmdRawReadWrite, which is 0x00.
            if (rxCmd != cmdQueued)
            {
                PublishMessage(MsgType.Error, "Ret_WriteAndRead: Wrong command echo. Expected:{0}, received:{1}", cmdQueued, rxCmd);
                return null;
            }

            // A raw transfer returns as many bytes as were sent.
            return ReadBlocking(buf.Length);
        }

        /// <summary>
        /// Runs one full raw transfer by pairing the two halves back to back.
        /// </summary>
        public override byte[] WriteAndRead(byte[] data)
        {
            Cmd_WriteAndRead(data);

            return Ret_WriteAndRead();
        }

        /// <summary>
        /// Sets the base class's configuration fields: SPI mode, 115200 baud, no command return
        /// support and unbuffered writes.
        /// </summary>
        public ComMunduinoBinIF()
        {
            DeviceSerial = SerMode.SPI;
            SerBaudrate = 115200;
            _hasCmdRetSupport = false;
            BufferedWrite = false;
        }


        /// <summary>
        /// Only SPI is accepted, and any other mode throws.
        /// </summary>
        public override bool EnableDeviceSerial(SerMode mode)
        {
            if (mode != SerMode.SPI)
                throw new NotSupportedException();

            return true;
        }

        /// <summary>
        /// Device identification succeeds only if the echo test in Reset passes.
        /// </summary>
        protected override bool IdentifyDevice()
        {
            return Reset(noErrorReporting: true);
        }

        //
        //  test communication...
        //
        private bool Reset(bool noErrorReporting)
        {
            if (!IsOpen) return false;

            int nBytes = 0;

            // Reads and discards one pending byte. Any exception, such as one with nothing to
            // read, is swallowed so that the echo test still runs.
            try
            {
                ReadByte();
                nBytes++;
            }
            catch { }

            // Sends bytes 0 to 9 through Echo and passes when the hex strings of the sent and
            // received bytes are equal.
            var tx = new byte[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9 };

            var rx = Echo(tx);
            var tx_string = tx.ByteArrayToHex();
            var rx_string = rx.ByteArrayToHex();
            return tx_string == rx_string;
        }
    }
}
