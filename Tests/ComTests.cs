/*
 * Runs each interface class against a StandIn on its own port. Writes and read-backs check that
 * request and answer frames stay in step, next to byte order, reads that arrive in pieces, Intel
 * HEX loading, board checks, the com error limit and a sleep that can be cancelled. Each test
 * opens its own StandIn and interface in using blocks, so both are disposed at its end. Where read
 * timeouts are wanted, the test opens a SerialPort itself with a 100 ms ReadTimeout and hands it
 * to Open.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using OBDEREN.ComInterfaces;
using Xunit;

namespace Tests
{
    /// <summary>The interface classes against the board stand-in on a pty (ports /dev/ttyUSB10..19).</summary>
    public class ComTests
    {
        // Writable registers of the chip: MASK1..3 at 0xE8 and the threshold pair at 0x58.
        private const byte Mask1 = 0xE8, Thresholds = 0x58;

        /// <summary>Writes registers and reads them back: the frame stream is still in step.</summary>
        private static void AssertRoundTrip(ComBase com, byte addr, params byte[] data)
        {
            // The read must return exactly the bytes written. Placed after a different kind of
            // frame, this shows that the frame's answer was consumed in full.
            Assert.True(com.WriteBytes(addr, data));
            Assert.Equal(data, com.ReadBytes(addr, (ushort)data.Length));
        }

        [Fact]
        public void FpgaVcp_ReadsWritesWordsInBothByteOrders()
        {
            using (var standIn = new StandIn("fpga", 10))
            using (var com = new ComFPGAVCP())
            {
                Assert.True(com.Open(standIn.Port));
                Assert.True(com.WriteWord(0x0012, 0x1234));
                Assert.Equal(0x1234, com.ReadWord(0x0012));

                // Big endian sends the address and data high byte first: the stand-in (low byte
                // first) sees the swapped address.
                com.BigEndian = true;
                // The word 0x1234 was written at 0x0012. In big endian the address 0x1200 goes out
                // as 0x12, 0x00, so the StandIn reads 0x0012 and the data comes back high byte
                // first.
                Assert.Equal(new byte[] { 0x12, 0x34 }, com.ReadBytes(0x1200, 2));
                Assert.True(com.WriteBytes(0x0034, new byte[] { 0xCD, 0xAB }));
                Assert.Equal(new byte[] { 0xCD, 0xAB }, com.ReadBytes(0x0034, 2));
                com.BigEndian = false;
                // The big endian write at 0x0034 landed where little endian access addresses
                // 0x3400.
                Assert.Equal(0xCDAB, com.ReadWord(0x3400));

                Assert.True(com.SetClrBit(0x0012, 0x0200, false));
                Assert.True(com.SetClrBit(0x0012, 0x8000, true));
                // Worked: 0x1234 with 0x0200 cleared gives 0x1034, and with 0x8000 set gives
                // 0x9034.
                Assert.Equal(0x9034, com.ReadWord(0x0012));

                Assert.True(com.WriteWord((int)ComFPGAAbstract.Regs.REG0, 0));
                Assert.True(com.DebugReset());
                // REG0 is first cleared, so after DebugReset it holds only BKRSTN_BP.
                Assert.Equal((int)ComFPGAAbstract.Reg0.BKRSTN_BP, com.ReadWord((int)ComFPGAAbstract.Regs.REG0));

                // A run past REG0 is refused before anything is sent.
                Assert.False(com.WriteBytes(0xfffe, new byte[6]));
                // A refused read gives an empty array rather than null, and ReadWord gives 0.
                Assert.Empty(com.ReadBytes(0xffff, 4));
                Assert.Equal(0, com.ReadWord(0xfffe));
            }
        }

        /// <summary>Hands the answers on in pieces of at most two bytes, or fails every read while FailReads.</summary>
        private class PiecewiseFpga : ComFPGAVCP
        {
            /// <summary>
            /// While set, every read returns int.MinValue, a negative count. Otherwise at most two
            /// bytes come per call, so each answer must be joined from several reads.
            /// </summary>
            public bool FailReads;
            public override int Read(byte[] buffer, int offset, int count) =>
                FailReads ? int.MinValue : base.Read(buffer, offset, Math.Min(count, 2));
        }

        [Fact]
        public void FpgaVcp_JoinsAnswersReadInPiecesAndWritesNothingAfterAFailedRead()
        {
            using (var standIn = new StandIn("fpga", 17))
            using (var com = new PiecewiseFpga())
            {
                Assert.True(com.Open(standIn.Port));
                Assert.True(com.WriteWord(0x0012, 0x1234));
                Assert.Equal(0x1234, com.ReadWord(0x0012));

                com.FailReads = true;
                // SetClrBit fails on its read, and the later read proves that nothing was written:
                // the word is still 0x1234.
                Assert.False(com.SetClrBit(0x0012, 0x8000, true));
                com.FailReads = false;
                // Bytes left over from the failed exchange are dropped before the next read.
                com.DiscardInBuffer();
                Assert.Equal(0x1234, com.ReadWord(0x0012));
            }
        }

        /// <summary>
        /// An Intel HEX record holds count, address high and low, type, the data and a checksum.
        /// For example, HexRecord(0, 1) sums to 1, so the checksum is 0xFF and the result is
        /// ":00000001FF".
        /// </summary>
        private static string HexRecord(int addr, int type, params byte[] data)
        {
            var bytes = new[] { (byte)data.Length, (byte)(addr >> 8), (byte)addr, (byte)type }.Concat(data).ToList();
            // Negating the sum and keeping the low byte gives the two's complement, so all bytes
            // of the record add to zero modulo 256.
            bytes.Add((byte)-bytes.Sum(b => b));
            return ":" + string.Concat(bytes.Select(b => b.ToString("X2")));
        }

        [Fact]
        public void FpgaVcp_LoadRomFromFile_WritesWordsAtHalvedAddresses()
        {
            var file = Path.GetTempFileName();
            File.WriteAllLines(file, new[]
            {
                HexRecord(0x0200, 0, 0x11, 0x22, 0x33, 0x44),
                HexRecord(0x0400, 0, 0x55, 0x66),   // past memSize: skipped
                HexRecord(0, 1)
            });
            try
            {
                using (var standIn = new StandIn("fpga", 11))
                using (var com = new ComFPGAVCP())
                {
                    Assert.True(com.Open(standIn.Port));
                    // With memSize 0x0400, byte address 0x0200 becomes word address 0x100. Bytes
                    // 11 22 make word 0x2211, low byte first, and 33 44 make 0x4433 at 0x101. The
                    // record at 0x0400 is not below memSize, so word 0x200 stays 0, and after
                    // loading REG0 holds BKRSTN_BP.
                    Assert.True(com.LoadRomFromFile(file, 0x0400));
                    Assert.Equal(0x2211, com.ReadWord(0x100));
                    Assert.Equal(0x4433, com.ReadWord(0x101));
                    Assert.Equal(0, com.ReadWord(0x200));
                    Assert.Equal((int)ComFPGAAbstract.Reg0.BKRSTN_BP, com.ReadWord((int)ComFPGAAbstract.Regs.REG0));
                }
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void MunBinIF_ConnectsByEchoAndServesEveryFrame()
        {
            using (var standIn = new StandIn("munbinif", 12, "--device", "OBDEREN2949"))
            using (var com = new ComMunduinoBinIF())
            {
                Assert.True(com.Open(standIn.Port));
                AssertRoundTrip(com, Mask1, 1, 2, 3);

                // A raw four-byte frame is answered with four bytes.
                Assert.Equal(4, com.WriteAndRead(new byte[] { 0x02, 0x01, 0x00, 0x00 }).Length);
                AssertRoundTrip(com, Thresholds, 4, 5, 6);
                // 600 samples come in two blocks (at most 512 samples each).
                Assert.Equal(600, com.ReadFifo(0xBA, 600).Length);
                AssertRoundTrip(com, Mask1, 7, 8, 9);
                Assert.True(com.SendADCV());
                com.ReadFastSSHT();
                AssertRoundTrip(com, Thresholds, 10, 11, 12);
                Assert.True(com.WakeUp());
                AssertRoundTrip(com, Mask1, 13, 14, 15);
            }
        }

        [Fact]
        public void MunBinIF_ReportsAnAnswerThatNeverComes()
        {
            // The FPGA stand-in drops the MunBinIF frames, so every read times out.
            using (var standIn = new StandIn("fpga", 18))
            using (var com = new ComMunduinoBinIF())
            {
                var port = new SerialPort(standIn.Port) { ReadTimeout = 100 };
                port.Open();
                com.Open(port);
                // Timed-out reads give null here and an empty array from ReadBytes.
                Assert.Null(com.ReadFastSSHT());
                Assert.Empty(com.ReadBytes(Mask1, 2));
                // the fifth com error reaches the limit inside the read
                com.MaxComErrors = 4;
                Assert.Null(com.ReadBytes(Mask1, 2));
                // Reaching the limit closes the port.
                Assert.False(com.IsOpen);
            }
        }

        [Fact]
        public void DC590_ConnectsAndAccessesRegistersOverSpiI2CAndIso()
        {
            using (var standIn = new StandIn("dc590", 13))
            using (var com = new ComDC590())
            {
                Assert.True(com.Open(standIn.Port));
                // Element 6 of the board ID is the board name, as in the comma-separated ID passed
                // in the next test.
                Assert.Equal("DC2947A-A", com.LastBoardIDString[6]);
                Assert.True(com.EnableDeviceSerial(ComBase.SerMode.Auto));
                // On this board Auto resolves to SPI.
                Assert.Equal(ComBase.SerMode.SPI, com.DeviceSerial);
                AssertRoundTrip(com, Thresholds, 0xA5, 0x5A);

                com.SlaveAddress = 0x5C;
                Assert.True(com.EnableDeviceSerial(ComBase.SerMode.I2C));
                AssertRoundTrip(com, Mask1, 1, 2, 3);

                com.DeviceSerial = ComBase.SerMode.Iso;
                com.WakeupBurstCount = 3;
                // Iso is set directly, with three wake-up bursts. The command reports its status,
                // and the answer is fetched separately by Ret_WriteAndRead.
                var cmd = com.Cmd_WriteAndRead(new byte[] { 0x00, 0x01, 0x3D, 0x6E });
                Assert.True(cmd.CmdOk);
                Assert.Equal(4, com.Ret_WriteAndRead().Length);

                Assert.False(com.EnableDeviceSerial(ComBase.SerMode.NA));
                // After the refused NA mode, register reads give null.
                Assert.Null(com.ReadBytes(Mask1, 2));
            }
        }

        [Fact]
        public void DC590_RefusesOtherBoardWhileCheckBoardID()
        {
            using (var standIn = new StandIn("dc590", 14, "--board-id", "LX1234,DEMO,1234,01,01,DC590,DC1234A-B"))
            using (var com = new ComDC590 { ConnectRetries = 0 })
            {
                var events = new List<string>();
                com.ConnectedChangedEvent += (s, connected, msg) => events.Add(connected + ":" + msg);
                Assert.False(com.Open(standIn.Port));
                // The last connection event carries False with the reason text.
                Assert.StartsWith("False:Unable to connect device: ", events.Last());

                com.CheckBoardID = false;
                // With the board check off, the same board is accepted.
                Assert.True(com.Open(standIn.Port));
                Assert.Equal("DC1234A-B", com.LastBoardIDString[6]);
            }
        }

        [Fact]
        public void Open_NamedPortThatDoesNotExist_FailsWithErrorEvent()
        {
            using (var com = new ComDC590())
            {
                string error = null;
                com.ConnectedChangedEvent += (s, connected, msg) => error = connected ? null : msg;
                // No StandIn serves port 15.
                Assert.False(com.Open("/dev/ttyUSB15"));
                Assert.False(com.IsConnected);
                Assert.StartsWith("Unable to connect device: ", error);
                Assert.Contains("/dev/ttyUSB15", error);
            }
        }

        [Fact]
        public void ComErrorLimit_ClosesPortAndStopsAccess()
        {
            // The FPGA stand-in never answers a DC590 line, so every read times out.
            using (var standIn = new StandIn("fpga", 16))
            using (var com = new ComDC590 { MaxComErrors = 3 })
            {
                var port = new SerialPort(standIn.Port) { ReadTimeout = 100 };
                port.Open();
                com.Open(port);
                bool? lastConnected = null;
                com.ConnectedChangedEvent += (s, connected, msg) => lastConnected = connected;
                // MaxComErrors + 1 = 4 timed-out reads still leave the port open; the fifth read
                // below closes it and raises the event with false.
                for (int i = 0; i <= com.MaxComErrors; i++)
                    Assert.Null(com.ReadBytes(0, 1));
                Assert.True(com.IsOpen);

                Assert.Null(com.ReadBytes(0, 1));
                Assert.False(com.IsOpen);
                Assert.False(com.IsConnected);
                Assert.False(lastConnected);
            }
        }

        [Fact]
        public void Sleep_ReturnsEarlyOnCancellation()
        {
            using (var com = new ComDC590())
            {
                var watch = new Stopwatch();
                // A five second Sleep runs on the background worker. After 200 ms,
                // ClearQueueCancelSync cancels it and waits up to 3 s. The elapsed 100 to 1000 ms,
                // far below 5000, shows Sleep returned on cancellation.
                com.BackgrWorker.EnqueueActionRun(() =>
                {
                    watch.Start();
                    com.Sleep(5000, false);
                    watch.Stop();
                });
                System.Threading.Thread.Sleep(200);
                Assert.True(com.BackgrWorker.IsBusy);
                Assert.True(com.BackgrWorker.ClearQueueCancelSync(TimeSpan.FromSeconds(3)));
                Assert.InRange(watch.ElapsedMilliseconds, 100, 1000);
            }
        }
    }
}
