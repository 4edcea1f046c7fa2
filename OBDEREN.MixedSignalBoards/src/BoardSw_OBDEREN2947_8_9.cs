using System;
using System.IO;
using System.Linq;
using System.Threading;
using OBDEREN.ComInterfaces;
using OBDEREN.Observables.Messaging;
using static OBDEREN.ComInterfaces.ComBase;

namespace OBDEREN.MixedSignalBoards
{
    /// <summary>
    /// The lab switcher board of the OBDEREN2947_8_9: supplies, current source (an OBDEREN2943),
    /// level shifter, the A0/A1 straps that select the DUT's serial mode, the Munduino's GPIO,
    /// ALERTB and ADC pins, and optionally an FPGA on a port of its own. Everything but the FPGA
    /// goes through the Munduino (ComMunduino).
    /// </summary>
    public class BoardSw_OBDEREN2947_8_9 : BoardBase
    {
        public enum A0A1 { LVCMOS33, LVCMOS25, HI_Z }

        /// <summary>
        /// The DUT's strap table: both pins driven to one level select SPI, both open select no
        /// serial, every other pair selects I2C at the address given. The first entry is the
        /// board default.
        /// </summary>
        private static readonly (A0A1 A0, A0A1 A1, SerMode Mode, byte Addr)[] StrapTable =
        {
            (A0A1.LVCMOS33, A0A1.HI_Z, SerMode.I2C, 0x64),
            (A0A1.LVCMOS25, A0A1.HI_Z, SerMode.I2C, 0x5C),
            (A0A1.LVCMOS25, A0A1.LVCMOS33, SerMode.I2C, 0x5D),
            (A0A1.HI_Z, A0A1.LVCMOS25, SerMode.I2C, 0x5E),
            (A0A1.HI_Z, A0A1.LVCMOS33, SerMode.I2C, 0x65),
            (A0A1.LVCMOS33, A0A1.LVCMOS25, SerMode.I2C, 0x66),
            (A0A1.LVCMOS25, A0A1.LVCMOS25, SerMode.SPI, 0),
            (A0A1.LVCMOS33, A0A1.LVCMOS33, SerMode.SPI, 0),
            (A0A1.HI_Z, A0A1.HI_Z, SerMode.NA, 0),
        };

        private ComFPGAVCP _fpga;

        public ComMunduino Com { get; set; }

        public A0A1 A0 { get; private set; } = StrapTable[0].A0;
        public A0A1 A1 { get; private set; } = StrapTable[0].A1;

        /// <summary>Serial mode the straps select.</summary>
        public SerMode EserMode => StrapTable.First(s => s.A0 == A0 && s.A1 == A1).Mode;

        /// <summary>I2C address the straps select (0 when they don't select I2C).</summary>
        public byte SlaveAddress => StrapTable.First(s => s.A0 == A0 && s.A1 == A1).Addr;

        #region straps

        public bool SetA0A1(A0A1 a0, A0A1 a1)
        {
            if (!Com.SetStraps(Level(a0), Level(a1))) return false;
            A0 = a0;
            A1 = a1;
            return true;
        }

        private static string Level(A0A1 a) => a == A0A1.LVCMOS33 ? "33" : a == A0A1.LVCMOS25 ? "25" : "Z";

        /// <summary>The board default strapping.</summary>
        public bool SetA0A1() => SetA0A1(StrapTable[0].A0, StrapTable[0].A1);

        /// <summary>The first strapping of the table that selects mode (I2C: the default address).</summary>
        public bool SetA0A1(SerMode mode)
        {
            var i = Array.FindIndex(StrapTable, s => s.Mode == mode);
            if (i < 0)
            {
                PublishMessage(MsgType.Error, "SetA0A1: no strapping selects " + mode);
                return false;
            }
            return SetA0A1(StrapTable[i].A0, StrapTable[i].A1);
        }

        /// <summary>Straps the DUT for I2C at slaveAddress (7 bit).</summary>
        public bool SetA0A1I2C(int slaveAddress)
        {
            var i = Array.FindIndex(StrapTable, s => s.Mode == SerMode.I2C && s.Addr == slaveAddress);
            if (i < 0)
            {
                PublishMessage(MsgType.Error, "SetA0A1I2C: no strapping gives I2C address 0x{0:X2}", slaveAddress);
                return false;
            }
            return SetA0A1(StrapTable[i].A0, StrapTable[i].A1);
        }

        #endregion

        #region supplies and current source

        public bool SetVcc(bool on) => Com.SetVcc(on);

        /// <summary>gain: calibration factor of the supply channel (the value sent is v * gain).</summary>
        public bool SetOvdd(double v, double gain = 1) => Com.SetOvdd(v * gain);

        public bool SetAdvcc(double v, double gain = 1) => Com.SetAdvcc(v * gain);

        public bool SetVp(double v, double gain = 1) => Com.SetVp(v * gain);

        public bool SetLevelShifter(bool on) => Com.SetLevelShifter(on);

        /// <summary>Initialises the current-source chip (OBDEREN2943) to 0 A.</summary>
        public bool InitOBDEREN2943() => Com.InitCurrentSource();

        public bool SetCurrSign(bool pos) => Com.SetCurrentSign(pos);

        public bool SetCurrent(double i, bool safeChange) => SetCurrent(i, 1, 0, safeChange);

        /// <summary>
        /// Sets the current source to i * gain + offset amps (multiplied by the sign SetCurrSign
        /// chose). safeChange goes through 0 A first, so the DUT never sees a jump between two
        /// currents.
        /// </summary>
        public bool SetCurrent(double i, double gain, double offset, bool safeChange)
        {
            if (safeChange)
            {
                if (!Com.SetCurrentSource(0)) return false;
                Thread.Sleep(10);
            }
            return Com.SetCurrentSource(i * gain + offset);
        }

        #endregion

        #region Munduino pins and ADC

        /// <summary>
        /// Munduino GPIO pin wired to the DUT's GPIO: input (isIn) or output driving isHigh,
        /// with or without pull-up. Returns the level of the wire.
        /// </summary>
        public bool GpioCtrl(bool isIn, bool isHigh, bool pullUp) => Com.GpioCtrl(isIn, isHigh, pullUp) ?? false;

        /// <summary>The same for the Munduino pin wired to the DUT's ALERTB.</summary>
        public void AlertBCtrl(bool isIn, bool isHigh, bool pullUp) => Com.AlertBCtrl(isIn, isHigh, pullUp);

        public bool SetAdc() => Com.EnableAdc();

        /// <summary>
        /// Volts on a Munduino ADC channel (NaN on failure). Channels: 0 GPIO wire, 1 ALERTB wire,
        /// 2 OVDD, 3 ADVCC, 4 VP through 1:4, 5 current-source monitor (1 V/A).
        /// </summary>
        public double GetMunduinoAdc(byte channel)
        {
            var counts = Com.ReadAdc(channel);
            return counts < 0 ? double.NaN : counts * Com.AdcReference / 1023.0;
        }

        #endregion

        /// <summary>Leaves the board safe: no current, no VP, pins released, DUT unpowered.</summary>
        public void CleanUp()
        {
            if (Com == null || !Com.IsConnected) return;
            SetCurrent(0, false);
            SetVp(0);
            GpioCtrl(true, false, true);
            AlertBCtrl(true, false, true);
            SetVcc(false);
        }

        #region FPGA

        /// <summary>Serial port of the FPGA (board setting).</summary>
        public string FPGAPort { get; set; }

        /// <summary>Intel HEX file loaded into the FPGA's ROM (board setting); the image shipped beside the program by default.</summary>
        public string FPGARomFile { get; set; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OBDEREN2947_8_9_FPGA.hex");

        /// <summary>ROM size in bytes; records beyond it are skipped (board setting).</summary>
        public int FPGAMemSize { get; set; } = 0x10000;

        public bool FPGAModeEnable { get; set; }

        /// <summary>Reload the ROM even when it is loaded already.</summary>
        public bool FPGAForceReload { get; set; }

        public bool FPGALoaded { get; set; }

        public bool FPGAConnect()
        {
            if (!FPGAModeEnable)
            {
                PublishMessage(MsgType.Error, "FPGAConnect: FPGA mode is disabled");
                return false;
            }
            if (_fpga == null) _fpga = new ComFPGAVCP();
            _fpga.BackgrWorker = BackgrWorker;
            return _fpga.IsConnected || _fpga.Open(FPGAPort);
        }

        public bool FPGALoadRomFromFile()
        {
            if (_fpga == null || !_fpga.IsConnected)
            {
                PublishMessage(MsgType.Error, "FPGALoadRomFromFile: FPGA not connected");
                return false;
            }
            if (FPGALoaded && !FPGAForceReload)
            {
                PublishMessage(MsgType.OK, "FPGA ROM already loaded");
                return true;
            }
            if (string.IsNullOrWhiteSpace(FPGARomFile) || !File.Exists(FPGARomFile))
            {
                PublishMessage(MsgType.Error, "FPGALoadRomFromFile: ROM file '{0}' not found", FPGARomFile);
                return false;
            }
            FPGALoaded = false;
            FPGALoaded = _fpga.LoadRomFromFile(FPGARomFile, FPGAMemSize);
            return FPGALoaded;
        }

        public void FPGAClose()
        {
            if (_fpga != null && _fpga.IsOpen) _fpga.Close();
        }

        #endregion
    }
}
