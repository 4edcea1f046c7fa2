using System;
using System.Linq;
using OBDEREN.Observables.Messaging;

namespace OBDEREN.ComInterfaces
{
    /// <summary>
    /// The demo board's factory interface (DC590 line protocol). Every command is one ASCII line
    /// ending in '\n', every answer one line ending in '\n'. Numbers are hex digit pairs, upper
    /// case; a length is four digits. AA register address, SA 7-bit I2C slave address, NNNN byte
    /// count, DD.. data bytes.
    ///   i               -> the board ID: comma-separated fields; field 6 is the demo board name,
    ///                      e.g. "DC2947A-A", whose last '-' part ends in the hold code letter
    ///   rAANNNN         -> SPI read of NNNN bytes from register AA on: DD..
    ///   wAADD..         -> SPI write of DD.. from register AA on: OK
    ///   RSAAANNNN       -> the same read over I2C to slave SA: DD..
    ///   WSAAADD..       -> the same write over I2C to slave SA: OK
    ///   tDD..           -> raw transfer (an isoSPI frame): the bytes clocked back, as many as sent
    ///   pNNNN           -> NNNN wake-up pulses on chip select: OK
    ///   anything else   -> ERR
    /// Register addresses auto-increment; the board moves the bytes and adds nothing of its own.
    /// </summary>
    public class ComDC590 : VCPBase
    {
        public ComDC590()
        {
            DeviceSerial = SerMode.SPI;
            SerBaudrate = 115200;
            // Any OBDEREN294x demo board: prefix of field 0 (the chip name).
            CheckBoardID = true;
            BoardIDString = new[] { new[] { "OBDEREN294" } };
            BoardIDStringExactMatch = new[] { false };
        }

        protected override bool IdentifyDevice()
        {
            DiscardInBuffer();
            var id = Transfer("i");
            if (id == null) return false;
            LastBoardIDString = id.Split(',');
            if (CheckBoardID && !BoardIDMatches(LastBoardIDString))
            {
                PublishMessage(MsgType.Warning, "Board ID \"{0}\" isn't a supported demo board", id);
                return false;
            }
            PublishMessage(MsgType.Info, "Board ID: " + id);
            return true;
        }

        /// <summary>
        /// True when one of the BoardIDString alternatives matches: each of its non-empty fields
        /// equals the ID's field (BoardIDStringExactMatch) or starts it.
        /// </summary>
        private bool BoardIDMatches(string[] fields)
        {
            if (BoardIDString == null || BoardIDString.Length == 0) return true;
            for (int k = 0; k < BoardIDString.Length; k++)
            {
                var exact = BoardIDStringExactMatch != null && k < BoardIDStringExactMatch.Length && BoardIDStringExactMatch[k];
                var alt = BoardIDString[k];
                if (alt.Select((s, i) => string.IsNullOrEmpty(s) || (i < fields.Length && (exact ? fields[i] == s : fields[i].StartsWith(s)))).All(ok => ok))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Auto selects SPI. The board needs no command for it: each transfer names its bus (I2C
        /// with SlaveAddress).
        /// </summary>
        public override bool EnableDeviceSerial(SerMode mode)
        {
            if (mode == SerMode.Auto) mode = SerMode.SPI;
            DeviceSerial = mode;
            return mode != SerMode.NA;
        }

        public override byte[] ReadBytes(byte addr, ushort length)
        {
            var bus = BusPrefix("r");
            var data = bus == null ? null : FromHex(Transfer($"{bus}{addr:X2}{length:X4}"));
            if (data != null && data.Length == length) return data;
            PublishMessage(MsgType.Error, "ReadBytes: reading {0} bytes from 0x{1:X2} over {2} failed", length, addr, DeviceSerial);
            return null;
        }

        public override bool WriteBytes(byte addr, byte[] data)
        {
            var bus = BusPrefix("w");
            if (bus != null && Transfer($"{bus}{addr:X2}{ToHex(data)}") == "OK") return true;
            PublishMessage(MsgType.Error, "WriteBytes: writing {0} bytes to 0x{1:X2} over {2} failed", data.Length, addr, DeviceSerial);
            return false;
        }

        public override byte[] WriteAndRead(byte[] data)
        {
            if (DeviceSerial == SerMode.Iso && Transfer($"p{CSWakeupPulses * WakeupBurstCount:X4}") != "OK")
            {
                PublishMessage(MsgType.Error, "WriteAndRead: wake-up failed");
                return null;
            }
            var ret = FromHex(Transfer("t" + ToHex(data)));
            if (ret != null && ret.Length == data.Length) return ret;
            PublishMessage(MsgType.Error, "WriteAndRead: transfer of {0} bytes failed", data.Length);
            return null;
        }

        /// <summary>"r"/"w" for SPI, "R"/"W" and the slave address for I2C, null for other modes.</summary>
        private string BusPrefix(string spiCmd)
        {
            switch (DeviceSerial)
            {
                case SerMode.SPI:
                    return spiCmd;
                case SerMode.I2C:
                    return spiCmd.ToUpper() + SlaveAddress.ToString("X2");
            }
            PublishMessage(MsgType.Error, "No register access in serial mode {0}", DeviceSerial);
            return null;
        }

        /// <summary>Sends one command line and returns the answer line (null on failure).</summary>
        private string Transfer(string cmd)
        {
            if (!Write(cmd + "\n")) return null;
            return ReadLine()?.TrimEnd('\r');
        }

        private static string ToHex(byte[] data)
        {
            return string.Concat(data.Select(b => b.ToString("X2")));
        }

        private static byte[] FromHex(string hex)
        {
            if (hex == null || hex.Length % 2 != 0 || !hex.All(Uri.IsHexDigit)) return null;
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray();
        }
    }
}
