using System;
using System.Linq;
using OBDEREN.Common.Utils;
using static OBDEREN.Common.Utils.NumericExtensions;
using OBDEREN.ComInterfaces;
using static OBDEREN.ComInterfaces.ComBase;
using static OBDEREN.ComInterfaces.ComMunduino;
using OBDEREN.MixedSignalDevices;
using static OBDEREN.MixedSignalDevices.OBDEREN2947_8_9;
using static OBDEREN.MixedSignalDevices.OBDEREN2947_8_9.Mem2947;
using OBDEREN.MixedSignalBoards;
using OBDEREN.Testbench;
using System.Collections.Generic;
using OBDEREN.Observables.Messaging;
//! [BSPDC file="2947_unman.inc"]
using Tb = OBDEREN.Testbench.Tba<OBDEREN.MixedSignalDevices.OBDEREN2947_8_9,
    OBDEREN.ComInterfaces.ComMunduino,
    OBDEREN.MixedSignalBoards.BoardSw_OBDEREN2947_8_9>;

namespace OBDEREN.Testbench.TbOBDEREN2947_8_9
{
    public class TbMunduinoOBDEREN2947_8_9 :
        Tba<OBDEREN2947_8_9,
            ComMunduino, BoardSw_OBDEREN2947_8_9
        >
    {
        public Func<ContinuousRange[]>
            AllowedDVCC,
            AllowedI,
            AllowedOVDD,
            AllowedTBC
            ;

        public Func<SerMode[]> AllowedEserMode;
        public Func<I2CRate[]> AllowedI2CRate;
        public Func<SPIRate[]> AllowedSPIRate;
        public Func<OPCTL[]> AllowedMode;

        public double TolI // current tolerance in measurements
        {
            get; set;
        }

        public double TolV // voltage tolerance in measurements
        {
            get; set;
        }

        public double TolT // temperature tolerance in measurements
        {
            get; set;
        }

        public double TolDVCC // DVCC tolerance in measurements
        {
            get; set;
        }

        public double TolTmr // measurement time tolerance
        {
            get; set;
        }

        public double TolP // power tolerance
        {
            get; set;
        }

        public double TolC // charge tolerance
        {
            get; set;
        }

        public double TolE // energy tolerance
        {
            get; set;
        }

        public double TolTBC // measurement cycle time uncertainty
        {
            get; set;
        }

        /// <summary>
        /// Device, Com and Board are passed as null here, so they must be assigned before
        /// InitDefault or any Rand* call is used.
        /// </summary>
        public TbMunduinoOBDEREN2947_8_9()
            : base(null, null, null)
        {
        }

        public bool RegsBitOffsetCheck() => RegsBitOffsetCheck<Regs>();

        public override bool InitDefault()
        {
            var ok = true;

            if (IsDefined("FPGA"))
            {
                Board.FPGAModeEnable = true;
                Board.FPGAForceReload = false;
                ok = Board.FPGAConnect() && Board.FPGALoadRomFromFile();
                if (!ok)
                {
                    CleanUp();
                    return false;
                }
            }
            else
            {
                Board.FPGAModeEnable = false;
                Board.FPGALoaded = false;
            }

            // Steps are combined with &= so every one still runs after an earlier failure. Only
            // the FPGA branch aborts early and cleans up.
            ok &= InitSwitcherBoard();

            switch (Com.DefaultSerMode)
            {
                case SerMode.I2C:
                    // 0xFF and 0 both mean no address was configured. The board then falls back to
                    // its own I2C A0/A1 default.
                    if (Com.DefaultSlaveAddress != 0xFF && Com.DefaultSlaveAddress != 0)
                        ok &= Board.SetA0A1I2C(Com.DefaultSlaveAddress);
                    else
                        ok &= Board.SetA0A1(SerMode.I2C);
                    break;
                case SerMode.SPI:
                    ok &= Board.SetA0A1(SerMode.SPI);
                    break;
                case SerMode.NA:
                    ok &= Board.SetA0A1();
                    break;
                default:
                    PublishMessage(MsgType.Error,
                        "DefaultSerMode " + Com.DefaultSerMode + " isn't supported in this context!");
                    break;
            }

            ok &= Board.SetOvdd(3.3, 1);
            ok &= Board.SetAdvcc(5, 1);
            ok &= Board.InitOBDEREN2943();
            // Serial is enabled only after A0/A1 have fixed Board.EserMode. The slave address is
            // then copied from the board so Com talks to the strapped address.
            ok &= Com.EnableDeviceSerial(Board.EserMode);
            Com.SlaveAddress = Board.SlaveAddress;
            ok &= Board.SetCurrSign(true);
            ok &= Board.SetVp(0, 1);
            ok &= Board.SetCurrent(0, 1, 0, false);

            return ok;
        }

        public bool InitSwitcherBoard()
        {
            // The non-short-circuit & makes sure both calls always run.
            var ok = Com.DisableAllSerials() & Com.SetAuxSerialDelay(30);
            Sleep(50);

            Board.GpioCtrl(true, false, true);
            Board.AlertBCtrl(true, false, true);

            // Serials are disabled and the supply is cut before power-up, with 200 ms settling
            // after each change, so the DUT starts from a clean power-on.
            ok &= Board.SetLevelShifter(false) & Board.SetVcc(false);
            Sleep(200);

            ok &= Board.SetVcc(true);
            Sleep(200);

            return ok & Board.SetAdc();
        }

        /// <summary>
        /// The board is cleaned up first, then serials are disabled before the port is closed, and
        /// the FPGA is closed last. Any exception is reported and yields false.
        /// </summary>
        public override bool CleanUp(bool tbResult)
        {
            PublishMessage(MsgType.OK, "Will clean-up everything now...");

            try
            {
                if (Board != null)
                    Board.CleanUp();

                if (Com != null)
                {
                    if (Com.IsConnected)
                        Com.DisableAllSerials();
                    Com.Close();
                }

                if (Board != null)
                    Board.FPGAClose();
            }
            catch (Exception ex)
            {
                PublishMessage(MsgType.Error, "CleanUp: " + ex.Message);
                return false;
            }

            PublishMessage(MsgType.OK, "Finished cleaning-up everything");
            return true;
        }

        //! [BSPDC file="2947.inc"]

        #region random init/set initializations

        public readonly string
            RandListEserMode = "ESER Mode",
            RandListA0A1 = "A0/A1 ESER Cfg",
            RandListI2CSlaveAddr = "I2C slave address",
            RandListVPtoVM = "VPtoVM(V)",
            RandListDVCC = "DVCC(V)",
            RandListOVDD = "OVDD(V)",
            RandListI = "I(A)",
            RandListTBC = "TBC(s)",
            RandListIntTimer = "TimerInternal",
            RandListI2CRate = "I2C freq.",
            RandListSPIRate = "SPI freq.",
            RandListMode = "Mode"
            ;

        /// <summary>
        /// VP-to-VM range passed to ContinuousRange.InitRange, with a range from 4.5 to 15.
        /// </summary>
        public Func<ContinuousRange[]>
            AllowedVPtoVM = () => ContinuousRange.InitRange(4.5, 15, 0, 10);

        /// <summary>
        /// The first entry is the default A0/A1 strapping. The others cover the remaining level
        /// combinations, each drawn by RandSetA0A1.
        /// </summary>
        readonly Func<StructA0A1[]>
            _allowedA0A1 = () => new[] {
                new StructA0A1() {
                    A0 = BoardSw_OBDEREN2947_8_9.A0A1.LVCMOS33,
                    A1 = BoardSw_OBDEREN2947_8_9.A0A1.HI_Z
                }, // default, will be set initially
                new StructA0A1() {
                    A0 = BoardSw_OBDEREN2947_8_9.A0A1.LVCMOS25,
                    A1 = BoardSw_OBDEREN2947_8_9.A0A1.LVCMOS25
                }, // fastest SPI case
                new StructA0A1() {
                    A0 = BoardSw_OBDEREN2947_8_9.A0A1.LVCMOS25,
                    A1 = BoardSw_OBDEREN2947_8_9.A0A1.LVCMOS33
                }, // I2C slow case
                new StructA0A1() {
                    A0 = BoardSw_OBDEREN2947_8_9.A0A1.LVCMOS25,
                    A1 = BoardSw_OBDEREN2947_8_9.A0A1.HI_Z
                }, // I2C typ case
                new StructA0A1() {
                    A0 = BoardSw_OBDEREN2947_8_9.A0A1.HI_Z,
                    A1 = BoardSw_OBDEREN2947_8_9.A0A1.LVCMOS25
                },
                new StructA0A1() {
                    A0 = BoardSw_OBDEREN2947_8_9.A0A1.HI_Z,
                    A1 = BoardSw_OBDEREN2947_8_9.A0A1.LVCMOS33
                },
                new StructA0A1() {
                    A0 = BoardSw_OBDEREN2947_8_9.A0A1.HI_Z,
                    A1 = BoardSw_OBDEREN2947_8_9.A0A1.HI_Z
                }
            };

        struct StructA0A1
        {
            public BoardSw_OBDEREN2947_8_9.A0A1 A0, A1;
            /// <summary>
            /// This text is what appears in random list logs and reports.
            /// </summary>
            public override string ToString() => $"A0:{A0} A1:{A1}";
        }

        /// <summary>
        /// Candidate I2C slave addresses, each applied through Board.SetA0A1I2C.
        /// </summary>
        readonly Func<int[]> _allowedSlaveAddr = () => new[] {
            0x5C, 0x5D, 0x5E,
            0x64, 0x65, 0x66
            };

        readonly Func<bool[]> _allowedIntTimer = () =>
            new[] { true, false };

        /// <summary>
        /// Randomly initializes ESER IO mode setting on Munduino/DUT pair. 
        /// Randomization value list includes following options:
        /// SPI, I2C, NA
        /// Initialization method `RandInitEserMode(bool resetIndex)` extends testbench randomization class `Tba` 
        /// with generic equality comparition and randomization member variable which is also initialized in the method.
        /// Resulting randomization value provider can iterate over full list of options with option for Equal distribution of result,
        /// Early termination or NLOnce option.
        /// </summary>
        /// <param name="rf">boolean value if true will reset index of random value provider to start from beginning of random list</param>
        public void RandInitA0A1(bool rf) =>
            RandInit(RandListA0A1, _allowedA0A1,
            rf: rf); // listA0A1 in range of AllowedA0A1RV ser mode settings

        public void RandInitI2CSlaveAddr(bool rf) =>
            RandInit(RandListI2CSlaveAddr, _allowedSlaveAddr,
            rf: rf);

        public void RandInitEserMode(bool rf) =>
            RandInit(RandListEserMode, AllowedEserMode,
            rf: rf); // ESER mode cfg in range of AllowedRangeRV ser mode settings

        public void RandInitMode(bool rf) =>
            RandInit(RandListMode, AllowedMode,
            rf: rf); // ser mode cfg in range of AllowedRangeRV ser mode settings

        // Input currents
        public void RandInitVPtoVM(bool rf) =>
            RandInit(RandListVPtoVM, AllowedVPtoVM,
            rf: rf); // range of AllowedVpRV ADC volt.

        public void RandInitI(bool rf) =>
            RandInit(RandListI, AllowedI,
            rf: rf); // range of AllowedIRV current signal

        public void RandInitDVCC(bool rf) =>
            RandInit(RandListDVCC, AllowedDVCC,
            rf: rf); // range of AllowedVccRV ADC current sense voltage

        public void RandInitOVDD(bool rf) =>
            RandInit(RandListOVDD, AllowedOVDD,
            rf: rf); // range of AllowedOvddRV OVDD

        public void RandInitTBC(bool rf) =>
            RandInit(RandListTBC, AllowedTBC,
            rf: rf);

        public void RandInitIntTimer(bool rf) =>
            RandInit(RandListIntTimer, _allowedIntTimer,
            rf: rf);

        /// <summary>
        /// Randomly initializes ESER Frequency settings according to I2C or SPI mode setting previously done by RandInitEserMode
        /// </summary>
        /// <param name="rf">boolean value if true will reset index of random value provider to start from beginning of random list</param>
        public void RandInitEserFreq(bool rf)
        {
            // Both rate lists are initialized because the ESER mode chosen later decides which one
            // RandSetEserFreq reads.
            RandInit(RandListSPIRate, AllowedSPIRate, rf: rf);
            RandInit(RandListI2CRate, AllowedI2CRate, rf: rf);
        }
        public void RandInitI2CRate(bool rf) =>
            RandInit(RandListI2CRate, AllowedI2CRate,
            rf: rf); // ADC I2C rates

        public void RandInitCustStr(string name, bool rf, params string[] p) =>
            RandInit(name, () => p, rf);

        /// <summary>
        /// The type pattern returns false when the list yields no value or a value of another type,
        /// so the board is never called with a default.
        /// </summary>
        public bool RandSetA0A1() =>
            RandGet(RandListA0A1) is StructA0A1 v &&
            Board.SetA0A1(v.A0, v.A1);

        // if you are using protocol hook, write it below.

        public bool RandSetI2CSlaveAddr() =>
            RandGet(RandListI2CSlaveAddr) is int v &&
            Board.SetA0A1I2C(v);

        public bool RandSetEserMode() =>
            RandGet(RandListEserMode) is SerMode v &&
            Board.SetA0A1(v);

        /// <summary>
        /// Randomly set ESER frequency from random list of either I2C or SPI rateds
        /// according to setting of ESER IO mode
        /// </summary>
        /// <returns>returns true if successful write</returns>
        public bool RandSetEserFreq()
        {
            // Only SPI and I2C have a rate list. NA or any other mode is reported and returns
            // false without touching Com.
            switch (Board.EserMode)
            {
                case SerMode.SPI:
                    if (!(RandGet(RandListSPIRate) is SPIRate spiRate))
                        return false;
                    Com.SPIFreq = spiRate;
                    return true;
                case SerMode.I2C:
                    if (!(RandGet(RandListI2CRate) is I2CRate i2cRate))
                        return false;
                    Com.I2CFreq = i2cRate;
                    return true;
            }
            PublishMessage(MsgType.Error,
                "ESER mode must be configured before setting ESER frequency!");
            return false;
        }

        public bool RandSetI() => RandSetI(true);

        /// <summary>
        /// safeChange is passed through to the board. The parameterless overload always uses true.
        /// </summary>
        public bool RandSetI(bool safeChange) =>
            Board.SetCurrent(RandGetDouble(RandListI), safeChange);

        public bool RandSetVPtoVM() =>
            Board.SetVp(RandGetDouble(RandListVPtoVM));

        public bool RandSetDVCC() =>
            Board.SetAdvcc(RandGetDouble(RandListDVCC));

        public bool RandSetOVDD() =>
            Board.SetOvdd(RandGetDouble(RandListOVDD));

        public bool RandSetIntTimer()
        {
            if (!(RandGet(RandListIntTimer) is bool v))
                return false;

            // true selects the internal time base. false programs TBC from the prescaler that
            // Device.CalcPreDiv computes.
            if (v) Device.SetTbcInternal();
            else Device.SetTbc(Device.CalcPreDiv());

            return true;
        }

        public bool Measure(double seconds, bool start, bool stop) =>
            Device.Measure(seconds, start, stop);

        public bool RandSetTBC(bool start, bool stop)
        {
            // The TBC value is used as the measurement duration passed to Device.Measure.
            var tbc = RandGetDouble(RandListTBC);

            PublishMessage(MsgType.OK,
                $"TBC randomly chosen to be {tbc} seconds...");

            return Measure(tbc, start, stop);
        }
        //! [BSPDC]

        public bool RandSetMode() =>
            RandGet(RandListMode) is OPCTL x &&
            Device.WriteReg((byte)Regs.OPCTL, (byte)x);


        #endregion

        public void SleepIdleCnt()
        {
            // Both variables must be defined and convertible to int. The counting mode sleep is
            // chosen when the CNTMODE flag is set.
            dynamic
                slt = GetVar("idleSleep"),              // sleep time for idle mode
                cst = GetVar("cntSleep");               // sleep time for counting mode

            // by default do idle sleep

            if(Device.GetDictCNTMode) Sleep((int)cst); // check on-time config flag CNTMODE
            else Sleep((int)slt);
        }

        public bool TestGPIOTransitions(string strTestFlags,
            bool inclZero, byte anaGpioRbCha = 0xFF)
        {
            // An empty or whitespace flag string is parsed as empty. Its parse result is ignored,
            // and no transition is skipped by flags.
            var flagsPassed = !string.IsNullOrWhiteSpace(strTestFlags);
            if (!flagsPassed) strTestFlags = "";

            var parsed = Device.TryParseBitMaskInfo("GPIOSTATCL", strTestFlags, out var maskInfo);
            if (flagsPassed && !parsed)
            {
                PublishMessage(MsgType.Error,
                    $"Wrong format for parameter {nameof(strTestFlags)} {strTestFlags}, " +
                    $"must be set to comma separated string of GPIOSTATCL bit flags.");
                return false;
            }

            // The parsed mask is reduced to its low byte, matching the 8-bit register.
            var tstFlags = (GPIOSTATCL)(byte)maskInfo.Value;

            var tstMap = InitGPIOTransitions(); // randomly traverse transitions from new to new state, until all states have been met

            int lstCfg = -1; // last configuration
            var skipped = 0; // number of skipped transition

            do
            {
                GPIOSTATCL? cfg = GetNextGPIOCfg(tstMap, lstCfg);
                if (cfg == null) break;

                GPIOSTATCL vcfg = cfg.Value;

                var zeroCase = vcfg == GPIOSTATCL.NONE;
                var skip = ((byte)vcfg & maskInfo.Value) == 0;

                if (skip && zeroCase) skip = !inclZero;

                if (flagsPassed && skip) // this case should not be tested when flag parameter is set
                {
                    skipped++;
                    continue;
                }

                // With GPIO_SIM_TRANSITIONS defined, only the walk and the coverage bookkeeping
                // run, with no hardware access.
                if (!IsDefined("GPIO_SIM_TRANSITIONS"))
                    GPIOTest(cfg.Value, anaGpioRbCha);

                var lstCfgOld = lstCfg;
                lstCfg = (byte)cfg.Value;

                // For the first transition lstCfgOld is -1, so From is recorded as that cast
                // value.
                var point = new { From = (GPIOSTATCL)lstCfgOld, To = cfg };

                if (!IsVarDefined("GPIOTransitions"))
                {
                    var newTrans = new[] { point }.ToList(); // store actual transition condition
                    SetVar("GPIOTransitions", newTrans);  // track transition coverage
                }
                else GetVar("GPIOTransitions").Add(point);
            } while (!BackgrWorker.IsCancellationPending);

            PublishMessage(MsgType.OK, "Coverage report:");
            PublishMessage(MsgType.OK, ReportList("GPIOTransitions"));

            if (flagsPassed)
                PublishMessage(MsgType.Warning,
                    $"Tested only configurations containing at least one of the following bits: {strTestFlags}, skipped {skipped} transitions/configurations");

            // The result is true only when every transition was consumed. Cancelling through
            // BackgrWorker leaves entries behind and yields false.
            return tstMap.IsNullOrEmpty();
        }

        /// Initializes variable for recording coverage of GPIO transitions
        public Dictionary<int, List<int>> InitGPIOTransitions()
        {
            // Coverage records from an earlier run are cleared so the report below only covers
            // this walk.
            ClrVar("GPIOTransitions");

            // This is 7 bits of configuration. Every state gets a target list of the other 127
            // states.
            const int gpioStateCount = 128; // number of combinations of possible gpio input/output settings

            var all = GenArray(0, 1, gpioStateCount - 1);
            var dict = new Dictionary<int, List<int>>(gpioStateCount);

            for (int i = 0; i < gpioStateCount; i++)
            {
                var lst = new List<int>(all);
                // Self transitions are excluded because writing the same configuration again would
                // not exercise a change.
                lst.Remove(i); // remove self transition
                dict[i] = lst;
            }

            return dict;
        }

        public GPIOSTATCL? GetNextGPIOCfg(Dictionary<int, List<int>> dct, int lstCfg)
        {
            var dictTrans = dct;

            if (dictTrans.IsEmpty())
            {
                PublishMessage(MsgType.OK, "Full coverage met on all possible transitions and combinations of GPIO");
                return null;
            }

            var state = lstCfg;
            // On the first call lstCfg is -1, which is never a key. A state that has already been
            // removed is not a key either. In both cases the walk restarts from a random state
            // among those still left.
            if (!dictTrans.ContainsKey(lstCfg)) // executed for first time or if last cfg not yet met
            {
                var keys = dictTrans.Keys;
                state = keys.ElementAt(RandIntIE(0, keys.Count));
            }

            var list = dictTrans[state];
            var cfg = list.RandRemove();

            // Without the GPIO_ALL_TRANSITIONS define, a source state is dropped after its first
            // outgoing transition, so each of the 128 states is left exactly once. With the
            // define, a state stays until all 127 of its targets have been drawn, for 128 × 127 =
            // 16256 transitions in total.
            if (list.IsListEmpty() || !IsDefined("GPIO_ALL_TRANSITIONS"))
                dictTrans.Remove(state); // remove transition condition from dictionary as long as all state transitions haven't been test once or randomly test only
                                         // have been already tested and corresponding lists are empty

            GPIOSTATCL[] gpioStateValues = (GPIOSTATCL[])Enum.GetValues(typeof(GPIOSTATCL)); // enumeration in terms of byte values

            GPIOSTATCL mask = 0;
            int bit = 1; // will be left-shifted to walk all bits

            foreach (var v in gpioStateValues)
            {
                if (v == GPIOSTATCL.NONE) continue; // the zero member holds no bit
                if ((cfg & bit) == bit) mask |= v;
                bit = bit << 1;
            }

            return mask;
        }

        /// randomly add/remove GPIO bits from DUT for testing
        /// and read them on DUT site to meet transition and combination coverage
        public bool GpioCtrl(bool isIn, bool isHigh, byte anaGpioRbCha = 0xFF)
        {
            bool gio = Board.GpioCtrl(isIn, isHigh, true); // Munduino GPIO arbitrary chosen to be number 1

            // analog input on munduino with same boolean configuration as GPIO for redundancy checking
            double gri = anaGpioRbCha < 6 ? Board.GetMunduinoAdc(anaGpioRbCha) :
                gio ? +99.0 : -99.0; // value > 1.0 will be interpreted as high during analyzing

            // A 1.0 V threshold separates low from high on the analog readback.
            var high = gri >= 1.0;

            PublishMessage(high == gio ? MsgType.OK : MsgType.Error,
                @"{2} munduino's GPIO, reported value: {0} ({1:F2}V){3}",
                /*0*/
                gio,
                /*1*/ gri,
                /*2*/ isIn ? "Get" : "Set",
                /*3*/ isIn ? "" : ", set value was: " + isHigh
            );



            return gio;
        }

        public GPIOSTATCL GPIOTest(GPIOSTATCL bMask0, byte anaGpioRbCha = 0xFF)
        {
            var bMask = bMask0;
            // This bit is masked out of every readback and log line below, so randomly setting it
            // never causes a mismatch.
            const GPIOSTATCL reserved = GPIOSTATCL.RESERVED;
            var notReserved = (GPIOSTATCL)~(byte)reserved;

            var info = $"Start GPIOSTATCL test:{bMask}";

            if (RandBool()) // set or clear RESERVED flag randomly
            {
                // ~notReserved equals reserved, so only the reserved bit is ever added here.
                bMask |= ~notReserved;

                info += " rand add 0x" + (~notReserved).ToString("X") +
                        " GPIOSTATCL=0x" + bMask.ToString("X");
            }

            PublishMessage(MsgType.OK, info);
            PublishMessage(MsgType.OK, "GetDictReg:");
            // The cached register value is used, not a bus read, to decide whether GPIEN has to be
            // cleared first.
            GPIOSTATCL oldStatus = (GPIOSTATCL)Device.GetDictReg((byte)Regs.GPIOSTATCL);

            var tst_gpio_di = bMask.HasFlag(GPIOSTATCL.GPIMON);
            var tst_fan_en = bMask.HasFlag(GPIOSTATCL.GPIEN);
            var tst_gpio_do = bMask.HasFlag(GPIOSTATCL.GPO);
            var tst_fan_pol = bMask.HasFlag(GPIOSTATCL.FANPOL);
            var tst_fan_inv = bMask.HasFlag(GPIOSTATCL.FANRB);

            var did_gpi_do = false;

            GPIOSTATCL sCfg;

            if (tst_fan_en) // DUT's gpio in fan mode
                GpioCtrl(true, false, anaGpioRbCha); // keep munduino's GPO low, since it wil be DUT's FAN output
            else
            {
                // The Munduino first drives the level opposite to the expected GPIMON value, then
                // drives did_gpi_do after the test configuration is written. This way the monitor
                // bit sees a real change between the 1st and 2nd read.
                var lvlHi = false;

                if (tst_gpio_di)
                    did_gpi_do = true;
                else
                    lvlHi = true;

                // While GPIEN is set the DUT drives the pin. It is cleared first so the Munduino
                // does not drive against the DUT output.
                if (oldStatus.HasFlag(GPIOSTATCL.GPIEN)) // if fly-back mode enabled
                {
                    var zCfg = oldStatus & ~GPIOSTATCL.GPIEN;
                    PublishMessage(MsgType.OK, "write GPIOSTATCL with " + (zCfg & ~reserved)
                        + " to disable DUT's gpio driver / EDGESNS-Mode before driving GPIO from munduino");

                    Device.WriteReg((byte)Regs.GPIOSTATCL, (byte)zCfg); // disable outputting of gpio from DUT's I2C side
                }

                GpioCtrl(false, lvlHi, anaGpioRbCha);
            }

            // Every change is followed by the mode dependent sleep so the DUT has sampled the new
            // level before the next read.
            SleepIdleCnt();

            PublishMessage(MsgType.OK, "Write test case configuration to GPIOSTATCL: " + (bMask & ~reserved));

            Device.WriteReg((byte)Regs.GPIOSTATCL, (byte)bMask);

            SleepIdleCnt();

            // This first readback is taken while the Munduino still drives the opposite level.
            sCfg = (GPIOSTATCL)(Device.ReadReg((byte)Regs.GPIOSTATCL) & ~(byte)reserved); // have to ignore reserved bit

            PublishMessage(MsgType.OK, "1st read GPIOSTATCL: " + sCfg);

            var gpiAfter = sCfg.HasFlag(GPIOSTATCL.GPIMON);

            if (!tst_fan_en) // DUT's gpio only gpio mode
            {
                GpioCtrl(false, did_gpi_do, anaGpioRbCha);

                SleepIdleCnt();

                GPIOSTATCL sCfgAfter = (GPIOSTATCL)(Device.ReadReg((byte)Regs.GPIOSTATCL)
                    & ~(byte)reserved);

                PublishMessage(MsgType.OK, "2nd read GPIOSTATCL: " + sCfgAfter);

                var gpiAfter1 = sCfgAfter.HasFlag(GPIOSTATCL.GPIMON);

                if (gpiAfter == tst_gpio_di)
                    PublishMessage(MsgType.Error, "Initial GPI value wrong");

                if (gpiAfter1 != tst_gpio_di)
                    PublishMessage(MsgType.Error, "2nd GPI value wrong");

                return bMask;
            }

            // The first pass checks the pin against the written FANPOL/GPO. It then toggles that
            // bit and re-reads, so the second pass checks the opposite level.
            for (int i = 0; i < 2; i++)
            {
                if (tst_fan_inv && gpiAfter == tst_fan_pol)
                {
                    PublishMessage(MsgType.Error, "FAN mode: fanpol=" + tst_fan_pol
                        + " gpiAfter=" + gpiAfter);
                }

                if (!tst_fan_inv && gpiAfter != tst_gpio_do)
                {
                    PublishMessage(MsgType.Error, "GPO mode: gpo=" + tst_gpio_do
                        + " gpiAfter=" + gpiAfter);
                }

                var gpi_rb = GpioCtrl(true, false, anaGpioRbCha);

                PublishMessage(MsgType.OK,
                    "GPIO reported by Munduino: " + gpi_rb.ToString());

                if (!tst_fan_inv && gpi_rb != tst_gpio_do)
                {
                    PublishMessage(MsgType.Error, "GPO mode: gpo=" + tst_gpio_do
                        + " gpi_rb=" + gpi_rb);
                }

                if (tst_fan_inv && gpi_rb == tst_fan_pol)
                {
                    PublishMessage(MsgType.Error, "FAN mode: fanpol=" + tst_fan_pol
                        + " gpi_rb=" + gpi_rb);
                }

                if (i == 0)
                {
                    GPIOSTATCL upd_cfg = (GPIOSTATCL)Device.GetDictReg((byte)Regs.GPIOSTATCL);

                    // FANRB selects fan mode checking, where the pin must differ from FANPOL.
                    // Otherwise the pin must follow GPO.
                    if (tst_fan_inv && tst_fan_pol)
                        upd_cfg &= ~GPIOSTATCL.FANPOL;
                    else if (tst_fan_inv)
                        upd_cfg |= GPIOSTATCL.FANPOL;
                    else if (tst_gpio_do)
                        upd_cfg &= ~GPIOSTATCL.GPO;
                    else
                        upd_cfg |= GPIOSTATCL.GPO;

                    // The expectations are updated to the toggled values so the second pass
                    // compares against what was just written.
                    tst_fan_pol = upd_cfg.HasFlag(GPIOSTATCL.FANPOL);
                    tst_gpio_do = upd_cfg.HasFlag(GPIOSTATCL.GPO);

                    Device.WriteReg((byte)Regs.GPIOSTATCL, (byte)upd_cfg);

                    SleepIdleCnt();

                    sCfg = (GPIOSTATCL)(Device.ReadReg((byte)Regs.GPIOSTATCL)
                        & ~(byte)reserved); // have to ignore reserved bit

                    PublishMessage(MsgType.OK, "read GPIOSTATCL: " + sCfg
                        + " after changing driving level of DUT's GPIO");

                    gpiAfter = sCfg.HasFlag(GPIOSTATCL.GPIMON);
                }
            }

            return bMask;
        }
        //! [BSPDC]
    }
}
