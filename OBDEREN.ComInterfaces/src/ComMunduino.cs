using System;
using System.Globalization;
using System.Linq;
using OBDEREN.Common.Utils;
using OBDEREN.Observables.Messaging;

namespace OBDEREN.ComInterfaces
{
    /// <summary>
    /// The lab board's interface: a Munduino on the switcher board, spoken to over its USB serial
    /// port with an ASCII line protocol.
    ///
    /// Every command is one line ending in '\n'; the board answers every command with exactly one
    /// line: "OK" with an optional payload after one space, or "ERR text". Numbers are decimal
    /// (invariant culture) except addresses and data bytes, which are two hex digits.
    ///
    ///   ID                    -> OK MUNDUINO,board text...   identify (fields kept in LastBoardIDString)
    ///   SER OFF               -> OK                          disable all serials to the DUT
    ///   SER SPI               -> OK                          enable SPI to the DUT
    ///   SER I2C               -> OK                          enable I2C to the DUT
    ///   AUXDLY ms             -> OK                          delay of the aux serial after each transfer
    ///   SPIRATE n / I2CRATE n -> OK                          serial clock, n = (int) of SPIRate / I2CRate
    ///   RD ss aa n            -> OK dd dd ...                read n bytes from register address aa on
    ///   WR ss aa dd dd ...    -> OK                          write bytes from address aa on (auto-increment)
    ///                                                        ss: 7-bit I2C slave address (SlaveAddress;
    ///                                                        ignored under SPI). RD/WR answer ERR when the
    ///                                                        serial doesn't reach the DUT: unpowered, not
    ///                                                        the strapped mode, or NACK at an address other
    ///                                                        than the strapped one and the alert response
    ///                                                        address 0x0C
    ///   Lab-board commands:
    ///   VCC 0|1               -> OK                          DUT supply off/on (on = power-on reset)
    ///   OVDD v / ADVCC v      -> OK                          IO supply / analog supply in volts
    ///   VP v                  -> OK                          voltage source VP-to-VM in volts
    ///   CSINIT                -> OK                          initialise the current-source chip (0 A)
    ///   ISRC a                -> OK                          current source in amps (after CSINIT)
    ///   ISIGN +|-             -> OK                          current source polarity (output = sign * ISRC)
    ///   LS 0|1                -> OK                          level shifter off/on
    ///   A0A1 s0 s1            -> OK                          straps A0, A1: 33 (3.3 V), 25 (2.5 V) or Z (open)
    ///   GPIO IN|OUT l p       -> OK l                        Munduino GPIO pin: input, or output driving l
    ///                                                        (0|1), pull-up p (0|1); answers the wire level
    ///   ALERTB IN|OUT l p     -> OK l                        the same for the ALERTB pin
    ///   ADCEN                 -> OK ref                      enable the Munduino ADC, answers its reference (V)
    ///   ADC ch                -> OK counts                   read ADC channel ch (10 bit, 0..1023 of ref)
    ///   STATE                 -> OK key=value ...            the board's settings and wire levels
    /// </summary>
    public class ComMunduino : VCPBase
    {
        private readonly object _cmdLock = new object();
        private SPIRate _spiFreq;
        private I2CRate _i2cFreq;

        /// <summary>Reference voltage of the Munduino ADC, as the board reported it on ADCEN.</summary>
        public double AdcReference { get; private set; }

        /// <summary>
        /// Sends one command line and returns the payload of its "OK" answer ("" when none), or
        /// null (reported) on "ERR" or no answer.
        /// </summary>
        public string Command(string cmd)
        {
            string ans;
            lock (_cmdLock)
            {
                if (!Write(cmd + "\n")) return null;
                ans = ReadLine();
            }
            ans = ans?.TrimEnd('\r');
            if (ans == "OK") return "";
            if (ans != null && ans.StartsWith("OK ")) return ans.Substring(3);
            PublishMessage(MsgType.Error, "Munduino: '{0}' answered '{1}'", cmd, ans ?? "nothing");
            return null;
        }

        private static string Num(double v) => v.ToString(CultureInfo.InvariantCulture);

        protected override bool IdentifyDevice()
        {
            DiscardInBuffer();
            var id = Command("ID");
            if (id == null) return false;
            LastBoardIDString = id.Split(',');
            return LastBoardIDString[0] == "MUNDUINO";
        }

        public override bool EnableDeviceSerial(SerMode mode)
        {
            string cmd;
            switch (mode)
            {
                case SerMode.SPI: cmd = "SER SPI"; break;
                case SerMode.I2C: cmd = "SER I2C"; break;
                default:
                    PublishMessage(MsgType.Error, "EnableDeviceSerial: the Munduino has no serial mode " + mode);
                    return false;
            }
            if (Command(cmd) == null) return false;
            DeviceSerial = mode;
            return true;
        }

        public bool DisableAllSerials()
        {
            if (Command("SER OFF") == null) return false;
            DeviceSerial = SerMode.NA;
            return true;
        }

        public bool SetAuxSerialDelay(int delay) => Command("AUXDLY " + delay) != null;

        public SPIRate SPIFreq
        {
            get => _spiFreq;
            set { if (Command("SPIRATE " + (int)value) != null) _spiFreq = value; }
        }

        public I2CRate I2CFreq
        {
            get => _i2cFreq;
            set { if (Command("I2CRATE " + (int)value) != null) _i2cFreq = value; }
        }

        public override byte[] ReadBytes(byte addr, ushort length)
        {
            var ans = Command($"RD {SlaveAddress:X2} {addr:X2} {length}");
            if (ans == null) return null;
            var data = ans.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => Convert.ToByte(s, 16)).ToArray();
            if (data.Length == length) return data;
            PublishMessage(MsgType.Error, "ReadBytes: got {0} bytes, expected {1}", data.Length, length);
            return null;
        }

        public override bool WriteBytes(byte addr, byte[] data) =>
            Command($"WR {SlaveAddress:X2} {addr:X2} {data.ByteArrayToHex()}") != null;

        #region lab-board commands

        public bool SetVcc(bool on) => Command("VCC " + (on ? 1 : 0)) != null;

        public bool SetOvdd(double v) => Command("OVDD " + Num(v)) != null;

        public bool SetAdvcc(double v) => Command("ADVCC " + Num(v)) != null;

        public bool SetVp(double v) => Command("VP " + Num(v)) != null;

        public bool InitCurrentSource() => Command("CSINIT") != null;

        public bool SetCurrentSource(double amps) => Command("ISRC " + Num(amps)) != null;

        public bool SetCurrentSign(bool positive) => Command("ISIGN " + (positive ? "+" : "-")) != null;

        public bool SetLevelShifter(bool on) => Command("LS " + (on ? 1 : 0)) != null;

        /// <summary>Strap levels as the protocol names them: "33", "25" or "Z".</summary>
        public bool SetStraps(string a0, string a1) => Command($"A0A1 {a0} {a1}") != null;

        /// <summary>Returns the wire level of the Munduino GPIO pin, null on failure.</summary>
        public bool? GpioCtrl(bool isIn, bool isHigh, bool pullUp) => PinCtrl("GPIO", isIn, isHigh, pullUp);

        /// <summary>Returns the wire level of the ALERTB pin, null on failure.</summary>
        public bool? AlertBCtrl(bool isIn, bool isHigh, bool pullUp) => PinCtrl("ALERTB", isIn, isHigh, pullUp);

        private bool? PinCtrl(string pin, bool isIn, bool isHigh, bool pullUp)
        {
            var ans = Command($"{pin} {(isIn ? "IN" : "OUT")} {(isHigh ? 1 : 0)} {(pullUp ? 1 : 0)}");
            if (ans == null) return null;
            return ans == "1";
        }

        public bool EnableAdc()
        {
            var ans = Command("ADCEN");
            if (ans == null) return false;
            AdcReference = double.Parse(ans, CultureInfo.InvariantCulture);
            return true;
        }

        /// <summary>Returns the raw 10-bit counts of an ADC channel, -1 on failure.</summary>
        public int ReadAdc(byte channel)
        {
            var ans = Command("ADC " + channel);
            return ans == null ? -1 : int.Parse(ans, CultureInfo.InvariantCulture);
        }

        #endregion
    }
}
