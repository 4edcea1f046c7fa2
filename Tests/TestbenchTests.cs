/*
 * Drives the testbench, lab board and ComMunduino against StandIn processes, each test on its own
 * /dev/ttyUSB number. It also checks the parts that need no port: defines, variables, random
 * lists, result messages, logging and register map checks. Lab-board tests build the bench with
 * LabBench, connect to the StandIn's port, run InitDefault and end with CleanUp. They read the
 * board's settings back through the STATE command. Tests without hardware build a Tba with null
 * parts. Messages are gathered from the shared MessagePublisher.AllObservable, filtered by sender
 * type and message type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OBDEREN.ComInterfaces;
using OBDEREN.Controls.Alerts.AlertCtrl;
using OBDEREN.MixedSignalBoards;
using OBDEREN.MixedSignalDevices;
using OBDEREN.Observables.Messaging;
using OBDEREN.Testbench;
using OBDEREN.Testbench.TbOBDEREN2947_8_9;
using Xunit;
using static OBDEREN.ComInterfaces.ComBase;
using static OBDEREN.MixedSignalDevices.OBDEREN2947_8_9.Mem2947;

namespace Tests
{
    /// <summary>Testbench, lab board and ComMunduino over the stand-in (ttys 30-39).</summary>
    public class TestbenchTests
    {
        /// <summary>
        /// The mode and slave address become the com's defaults. The InitDefault rows show that
        /// slave 0 with I2C ends strapped at 64.
        /// </summary>
        private static TbMunduinoOBDEREN2947_8_9 LabBench(SerMode mode, byte slave = 0) =>
            new TbMunduinoOBDEREN2947_8_9
            {
                Device = new OBDEREN2947_8_9(),
                Com = new ComMunduino { DefaultSerMode = mode, DefaultSlaveAddress = slave },
                Board = new BoardSw_OBDEREN2947_8_9()
            };

        /// <summary>The lab board's settings as the stand-in sees them.</summary>
        private static Dictionary<string, string> State(ComMunduino com) =>
            com.Command("STATE").Split(' ').Select(kv => kv.Split('=')).ToDictionary(kv => kv[0], kv => kv[1]);

        /// <summary>
        /// Invariant culture makes values such as "3.3" parse the same under any locale setting.
        /// </summary>
        private static double Num(string s) => double.Parse(s, System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Keeps the string values of messages from exactly this sender type and message type.
        /// Callers dispose the subscription before reading the list.
        /// </summary>
        private static List<string> Collect(Type sender, MsgType type, out IDisposable subscription)
        {
            var list = new List<string>();
            subscription = MessagePublisher.AllObservable.Subscribe(o =>
            {
                if (o.SenderType == sender && o.OName is MsgType t && t == type)
                    lock (list) list.Add((string)o.OVal);
            });
            return list;
        }

        [Fact]
        public void ComMunduino_ConnectsAndRoundTripsRegisters()
        {
            using (var si = new StandIn("munduino", 30))
            using (var com = new ComMunduino())
            {
                Assert.True(com.Open(si.Port));
                Assert.Equal("MUNDUINO", com.LastBoardIDString[0]);
                Assert.True(com.SetVcc(true));
                com.SlaveAddress = 0x64;                  // the board's default strapping
                Assert.True(com.EnableDeviceSerial(SerMode.I2C));
                // Two bytes written at MASK1 read back unchanged at the strapped address.
                Assert.True(com.WriteBytes((byte)Regs.MASK1, new byte[] { 0x5A, 0xA5 }));
                Assert.Equal(new byte[] { 0x5A, 0xA5 }, com.ReadBytes((byte)Regs.MASK1, 2));
                com.SlaveAddress = 0x65;                  // not strapped: the chip doesn't answer
                // Enabling I2C still succeeds for the unstrapped address; only the read fails, and
                // it returns null rather than throwing.
                Assert.True(com.EnableDeviceSerial(SerMode.I2C));
                Assert.Null(com.ReadBytes((byte)Regs.MASK1, 1));
                // Iso is refused on this connection, so enabling it returns false.
                Assert.False(com.EnableDeviceSerial(SerMode.Iso));
            }
        }

        [Theory]
        [InlineData(SerMode.SPI, 0, "25", "25", "SPI")]
        [InlineData(SerMode.I2C, 0x5D, "25", "33", "I2C:5D")]
        [InlineData(SerMode.I2C, 0, "33", "Z", "I2C:64")]
        public void InitDefault_StrapsPowersAndCleansUp(SerMode mode, byte slave, string a0, string a1, string strapped)
        {
            using (var si = new StandIn("munduino", 31))
            using (var tb = LabBench(mode, slave))
            {
                Assert.True(tb.Connect(si.Port));
                Assert.True(tb.InitDefault());
                var st = State(tb.Com);
                // Compares each row's values with the StandIn's report. For example, I2C with
                // slave 0 gives A1 "Z" and STRAPPED "I2C:64", while SPI gives 25 for both A0 and
                // A1.
                Assert.Equal(new[] { a0, a1, mode.ToString(), strapped, "1" }, new[] { st["A0"], st["A1"], st["SER"], st["STRAPPED"], st["VCC"] });
                Assert.Equal(3.3, Num(st["OVDD"]));
                Assert.Equal(5, Num(st["ADVCC"]));
                Assert.Equal(mode, tb.Board.EserMode);
                // The bench's worker holds exactly these four execution objects for scripts.
                Assert.Equal(new[] { "board", "com", "device", "tb" }, tb.BackgrWorker.ExecObjects.Select(kv => kv.Key).OrderBy(k => k));
                Assert.NotNull(tb.Com.ReadBytes((byte)Regs.GPIOSTATCL, 1));
                Assert.True(tb.CleanUp());
                Assert.False(tb.Com.IsConnected);
            }
        }

        [Fact]
        public void InitDefault_WithFpgaDefine_FindsTheFpgaAndLoadsTheShippedRom()
        {
            var broken = Path.GetTempFileName();
            // Writes a file that the test expects the FPGA load to reject.
            File.WriteAllText(broken, ":04000000AABBCCDD00\n");
            try
            {
                using (new StandIn("fpga", 33))
                using (var si = new StandIn("munduino", 32))     // started last, so GetPortNames lists it first here
                using (var tb = LabBench(SerMode.SPI))
                {
                    tb.AddDefine("FPGA");
                    Assert.True(tb.Connect(si.Port));
                    Assert.True(tb.InitDefault());          // searches the ports, passing over the lab board's
                    Assert.True(tb.Board.FPGALoaded);
                    Assert.NotNull(tb.Com.ReadBytes((byte)Regs.GPIOSTATCL, 1));   // the lab board still answers

                    tb.Board.FPGARomFile = broken;          // a failed load is not taken as loaded
                    tb.Board.FPGAForceReload = true;
                    // The load is expected to throw rather than return false. FPGALoaded, true
                    // since InitDefault, must read false afterwards.
                    Assert.ThrowsAny<Exception>(() => tb.Board.FPGALoadRomFromFile());
                    Assert.False(tb.Board.FPGALoaded);
                    Assert.True(tb.CleanUp());
                }
            }
            finally { File.Delete(broken); }
        }

        [Fact]
        public void RandSetters_ChangeWhatTheBoardSees()
        {
            using (var si = new StandIn("munduino", 34))
            using (var tb = LabBench(SerMode.SPI))
            {
                Assert.True(tb.Connect(si.Port));
                Assert.True(tb.InitDefault());

                // Allowing only I2C makes the draw certain, so the strapping can be checked
                // exactly.
                tb.AllowedEserMode = () => new[] { SerMode.I2C };
                tb.RandInitEserMode(true);
                Assert.True(tb.RandSetEserMode());
                Assert.Equal("I2C:64", State(tb.Com)["STRAPPED"]);
                Assert.Null(tb.Com.ReadBytes((byte)Regs.GPIOSTATCL, 1));   // SPI no longer reaches it
                // After the board is strapped anew, the com must take over its slave address and
                // serial mode before register access works again.
                tb.Com.SlaveAddress = tb.Board.SlaveAddress;
                Assert.True(tb.Com.EnableDeviceSerial(tb.Board.EserMode));

                tb.RandInitVPtoVM(true);
                Assert.True(tb.RandSetVPtoVM());
                Assert.InRange(Num(State(tb.Com)["VP"]), 4.5, 15);

                // InitRange's arguments act as low, high, step and bin count. The random-list test
                // below shows this with (1, 2, 0.5, 1), which yields only 1, 1.5 or 2.
                tb.AllowedI = () => ContinuousRange.InitRange(0.5, 1, 0.01, 2);
                tb.RandInitI(true);
                Assert.True(tb.RandSetI());
                Assert.InRange(Num(State(tb.Com)["I"]), 0.5, 1);

                tb.AllowedTBC = () => ContinuousRange.InitRange(0.2, 0.3, 0, 1);
                tb.RandInitTBC(true);
                Assert.True(tb.RandSetTBC(true, true));      // a measurement run of 0.2..0.3 s
                // Folds the four registers from BL1MU on into one number, with the first register
                // most significant. For example, bytes 00, 00, 01, 02 give 0x0102. RawToPhys then
                // converts this raw count to the physical value that is range-checked.
                var bl1 = Enumerable.Range((int)AtomRegs.BL1MU, 4).Aggregate(0L, (acc, a) => acc << 8 | tb.Device.GetDictReg((byte)a));
                Assert.InRange(tb.Device.RawToPhys((int)AtomRegs.BL1MU, bl1), 0.15, 2);
                tb.CleanUp();
            }
        }

        [Fact]
        public void Ara_OverTheLabBoard_AnswersWithTheStrappedAddress()
        {
            using (var si = new StandIn("munduino", 37))
            using (var tb = LabBench(SerMode.I2C, 0x5D))
            {
                Assert.True(tb.Connect(si.Port));
                Assert.True(tb.InitDefault());
                var d = tb.Device;
                while (tb.BackgrWorker.IsBusy) System.Threading.Thread.Sleep(10);
                Assert.Equal(AlertSlaveResponse.No_Response, d.Ara());
                Assert.True(tb.Board.SetCurrSign(false) && tb.Board.SetCurrent(0.75, false));
                d.WriteReg((byte)Regs.MASK1, (byte)ALERT1.I1L);
                d.AsyncDeviceWriter((int)AtomValues.I1Thl, -0.5);
                // These writes are queued on the background worker, so the idle wait and the 100
                // ms sleep below come before Ara is asked again.
                d.AsyncWriteReg((int)Regs.OPCTL, (byte)OPCTL.CNTMODE);
                while (tb.BackgrWorker.IsBusy) System.Threading.Thread.Sleep(10);
                System.Threading.Thread.Sleep(100);
                // With I1L enabled in MASK1 and the threshold written, Ara now answers with this
                // device.
                Assert.Equal(AlertSlaveResponse.OBDEREN2947, d.Ara());
                tb.CleanUp();
            }
        }

        [Fact]
        public void TestGPIOTransitions_Simulated_ReachesFullCoverage()
        {
            using (var tb = LabBench(SerMode.SPI))
            {
                // With this define, TestGPIOTransitions runs without a connection to a board.
                tb.Defines = "GPIO_SIM_TRANSITIONS";
                Assert.True(tb.TestGPIOTransitions("", true));
                // Expects all 128 transitions to be stored in the script variable GPIOTransitions.
                Assert.Equal(128, ((System.Collections.ICollection)tb.GetVar("GPIOTransitions")).Count);
                Assert.StartsWith("GPIOTransitions: 128 entries", tb.ReportList("GPIOTransitions"));
                // the drawn state's bits are the configuration's flags, bit 0 first
                Assert.Equal(GPIOSTATCL.GPIMON | GPIOSTATCL.FANRB, tb.GetNextGPIOCfg(new Dictionary<int, List<int>> { [0] = new List<int> { 0x21 } }, 0));

                // with flags, every tested configuration holds one of their bits (NONE not, as inclZero is false)
                tb.TestGPIOTransitions("GPO,GPIEN", false);
                // Reads each entry's To property by reflection and converts it to a byte, so the
                // check doesn't name the entry type.
                var tested = ((System.Collections.IEnumerable)tb.GetVar("GPIOTransitions")).Cast<object>()
                    .Select(t => Convert.ToByte(t.GetType().GetProperty("To").GetValue(t))).ToList();
                Assert.NotEmpty(tested);
                const byte flags = (byte)(GPIOSTATCL.GPO | GPIOSTATCL.GPIEN);
                Assert.All(tested, c => Assert.NotEqual(0, c & flags));
                Assert.Contains(tested, c => (c & ~flags) != 0);   // together with other bits too
            }
        }

        [Fact]
        public void GPIOTest_OnTheModelledWire_ReportsNoError()
        {
            using (var si = new StandIn("munduino", 35))
            using (var tb = LabBench(SerMode.I2C))
            {
                Assert.True(tb.Connect(si.Port));
                Assert.True(tb.InitDefault());
                tb.SetVar("idleSleep", 1);
                tb.SetVar("cntSleep", 1);
                // Errors are collected only while the GPIO test runs; the using disposes the
                // subscription before the list is checked.
                var errors = Collect(typeof(TbMunduinoOBDEREN2947_8_9), MsgType.Error, out var sub);
                using (sub)
                    Assert.True(tb.TestGPIOTransitions("", true));
                Assert.Empty(errors);
                tb.CleanUp();
            }
        }

        [Fact]
        public void DemoBoardTba_ConnectsAndInitialisesOverDC590()
        {
            using (var si = new StandIn("dc590", 36))
            using (var tb = new Tba<OBDEREN2947_8_9, ComBase, BoardBase>(new OBDEREN2947_8_9(), new ComDC590(), null))
            {
                // With a null board, the one com object serves as Com and ComB and is handed to
                // the device. No "board" entry is registered for scripts.
                Assert.Same(tb.Com, tb.ComB);
                Assert.Same(tb.Com, tb.Device.Com);
                Assert.Equal(new[] { "com", "device", "tb" }, tb.BackgrWorker.ExecObjects.Select(kv => kv.Key).OrderBy(k => k));
                // Expects InitDefault to fail before Connect has been called.
                Assert.False(tb.InitDefault());           // not connected yet
                tb.ComB.DefaultSerMode = SerMode.SPI;
                Assert.True(tb.Connect(si.Port));
                Assert.True(tb.InitDefault());
                Assert.True(tb.CleanUp());
                Assert.False(tb.ComB.IsConnected);
            }
        }

        [Fact]
        public void VariablesDefinesAndRandomLists_BehaveAsScriptsExpect()
        {
            using (var tb = new Tba<OBDEREN2947_8_9, ComBase, BoardBase>(null, null, null))
            {
                // Defines are split on commas and semicolons and compared without case, as the
                // IsDefined checks show. An empty string clears them all.
                tb.Defines = "FPGA, gpio_sim_transitions";
                tb.AddDefine("X;Y");
                Assert.True(tb.IsDefined("GPIO_SIM_TRANSITIONS") && tb.IsDefined("fpga") && tb.IsDefined("Y"));
                tb.Defines = "";
                Assert.False(tb.IsDefined("FPGA"));

                Assert.False(tb.IsVarDefined("v"));
                Assert.Null(tb.GetVar("v"));
                tb.SetVar("v", new List<int> { 7 });
                // GetVar returns the stored list itself, so this Add shows up in ReportList.
                tb.GetVar("v").Add(8);
                // ReportList gives the name and entry count, then one entry per line.
                Assert.Equal("v: 2 entries" + Environment.NewLine + "7" + Environment.NewLine + "8", tb.ReportList("v"));
                tb.ClrVar("v");
                Assert.False(tb.IsVarDefined("v"));

                // every entry once per round; rf false keeps the progress, rf true restarts it
                tb.RandInit("abc", () => new[] { "a", "b", "c" }, rf: true);
                var first = tb.RandGet("abc");
                // Trace: the one draw before this re-init and the two after it hold a, b and c
                // once each.
                tb.RandInit("abc", () => new[] { "a", "b", "c" }, rf: false);
                var round = new[] { first, tb.RandGet("abc"), tb.RandGet("abc") };
                Assert.Equal(new object[] { "a", "b", "c" }, round.OrderBy(x => x));
                tb.RandInit("abc", () => new[] { "a", "b", "c" }, rf: true);
                Assert.Equal(new object[] { "a", "b", "c" }, Enumerable.Range(0, 3).Select(_ => tb.RandGet("abc")).OrderBy(x => x));

                // ranges: ten bins of 4.5..15, each drawn once in ten draws
                tb.RandInit("vp", () => ContinuousRange.InitRange(4.5, 15, 0, 10), rf: true);
                // Each bin spans (15 - 4.5) / 10 = 1.05. A draw of exactly 15 would give bin 10,
                // which the Math.Min below folds into bin 9.
                var bins = Enumerable.Range(0, 10).Select(_ => tb.RandGetDouble("vp")).Select(v => (int)((v - 4.5) / 1.05)).OrderBy(b => b);
                Assert.Equal(Enumerable.Range(0, 10), bins.Select(b => Math.Min(b, 9)));
                tb.RandInit("r", () => ContinuousRange.InitRange(1, 2, 0.5, 1), rf: true);
                Assert.Contains(tb.RandGetDouble("r"), new[] { 1, 1.5, 2 });

                // Unknown names give null from RandGet or NaN from RandGetDouble. RandGetDouble on
                // a list of strings gives NaN too.
                Assert.Null(tb.RandGet("nope"));
                Assert.True(double.IsNaN(tb.RandGetDouble("nope")));
                Assert.True(double.IsNaN(tb.RandGetDouble("abc")));
            }
        }

        [Fact]
        public void TestResultAndCoverage_ArePublished()
        {
            using (var tb = new Tba<OBDEREN2947_8_9, ComBase, BoardBase>(null, null, null))
            {
                var ok = Collect(tb.GetType(), MsgType.OK, out var s1);
                var fail = Collect(tb.GetType(), MsgType.Failure, out var s2);
                var warn = Collect(tb.GetType(), MsgType.Warning, out var s3);
                using (s1) using (s2) using (s3)
                {
                    // TestResult returns its argument. It publishes "Test passed" as OK or "Test
                    // failed" as Failure.
                    Assert.False(tb.TestResult(false));
                    Assert.True(tb.TestResult(true));
                    tb.RandInit("ab", () => new[] { 1, 2 }, rf: true);
                    tb.RandGet("ab");
                    // AnalyseCleanUp warns about random lists not fully drawn; here ab had one of
                    // its two entries drawn.
                    tb.AnalyseCleanUp();
                }
                Assert.Contains("Test passed", ok);
                Assert.Contains("Test failed", fail);
                Assert.Contains(warn, w => w.StartsWith("Random list 'ab': 1 of 2 entries covered"));
            }
        }

        [Fact]
        public void LogFileAndSleep_FollowTheirSettings()
        {
            var log = Path.GetTempFileName();
            try
            {
                using (var tb = new Tba<OBDEREN2947_8_9, ComBase, BoardBase>(null, null, null))
                {
                    // While LogFile is set, published messages go into the file. Setting it to
                    // null stops that, so the later failure is missing from the file.
                    tb.LogFile = log;
                    tb.TestResult(true);
                    tb.LogFile = null;
                    tb.TestResult(false);
                    var lines = File.ReadAllLines(log);
                    Assert.Contains(lines, l => l.Contains("| OK | Test passed"));
                    Assert.DoesNotContain(lines, l => l.Contains("Test failed"));

                    // Sleep returns early when the worker's job is cancelled
                    var took = TimeSpan.MaxValue;
                    // took stays at MaxValue if the job never finishes, which makes the assertion
                    // fail.
                    tb.BackgrWorker.EnqueueActionRun(() =>
                    {
                        var t0 = DateTime.Now;
                        tb.Sleep(5000);
                        took = DateTime.Now - t0;
                    });
                    System.Threading.Thread.Sleep(200);
                    // Cancelling after 200 ms must end the 5000 ms Sleep early. The loop allows up
                    // to two seconds for the worker to go idle.
                    tb.BackgrWorker.CancelAsync();
                    for (var i = 0; i < 200 && tb.BackgrWorker.IsBusy; i++) System.Threading.Thread.Sleep(10);
                    Assert.True(took < TimeSpan.FromSeconds(2));
                }
            }
            finally { File.Delete(log); }
        }

        [Fact]
        public void RegsBitOffsetCheck_MatchesTheDeviceMap()
        {
            using (var tb = new Tba<OBDEREN2947_8_9, ComBase, BoardBase>(new OBDEREN2947_8_9(), null, null))
            {
                // The device's own Regs map passes the check, while BadMap is expected to fail it.
                Assert.True(tb.RegsBitOffsetCheck<Regs>());
                Assert.False(tb.RegsBitOffsetCheck<BadMap.Regs>());
            }
        }

        public static class BadMap
        {
            public enum Regs { OPCTL = 0xE1, GPIOSTATCL = 0xE3 }
            public enum GPIOSTATCL { GPIMON = 1, TOO_HIGH = 0x100 }
        }
    }
}
