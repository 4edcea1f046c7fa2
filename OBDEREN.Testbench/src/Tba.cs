using System;
using OBDEREN.ComInterfaces;
using OBDEREN.MixedSignalBoards;
using OBDEREN.MixedSignalDevices;
using OBDEREN.Observables.Messaging;

namespace OBDEREN.Testbench
{
    /// <summary>
    /// A testbench of one device behind one interface, with or without a board. Setting Device,
    /// Com or Board hands it the testbench's worker, wires Device.Com and (for the lab board)
    /// Board.Com, and registers it as an execution object.
    /// </summary>
    public class Tba<TDevice, TCom, TBoard> : TbBase
        where TDevice : DeviceBase
        where TCom : ComBase
        where TBoard : BoardBase
    {
        private TDevice _device;
        private TCom _com;
        private TBoard _board;

        public Tba(DeviceBase device, ComBase com, BoardBase board)
        {
            Com = (TCom)com;
            Device = (TDevice)device;
            Board = (TBoard)board;
        }

        public TDevice Device
        {
            get => _device;
            set
            {
                _device = value;
                if (value != null)
                {
                    value.BackgrWorker = BackgrWorker;
                    value.Com = Com;
                }
                SetExecObject("device", value);
            }
        }

        public TCom Com
        {
            get => _com;
            set
            {
                _com = value;
                ComB = value;
                if (Device != null) Device.Com = value;
                WireBoardCom();
            }
        }

        public TBoard Board
        {
            get => _board;
            set
            {
                _board = value;
                if (value != null) value.BackgrWorker = BackgrWorker;
                WireBoardCom();
                SetExecObject("board", value);
            }
        }

        private void WireBoardCom()
        {
            if (Board is BoardSw_OBDEREN2947_8_9 sw) sw.Com = Com as ComMunduino;
        }

        /// <summary>
        /// Demo-board start (no board): enables the serial mode DefaultSerMode asks for (I2C at
        /// DefaultSlaveAddress when one is set), then reads the device once.
        /// </summary>
        public override bool InitDefault()
        {
            if (Com == null || !Com.IsConnected)
            {
                PublishMessage(MsgType.Error, "InitDefault: not connected");
                return false;
            }
            if (Com.DefaultSlaveAddress != 0 && Com.DefaultSlaveAddress != 0xFF)
                Com.SlaveAddress = Com.DefaultSlaveAddress;
            // Auto keeps the interface's own serial mode; a mode the interface can't do fails the start.
            var mode = Com.DefaultSerMode == ComBase.SerMode.Auto ? Com.DeviceSerial : Com.DefaultSerMode;
            try
            {
                if (!Com.EnableDeviceSerial(mode))
                    return false;
            }
            catch (NotSupportedException)
            {
                PublishMessage(MsgType.Error, "InitDefault: " + Com.GetType().Name + " doesn't support " + mode);
                return false;
            }
            if (Com.ReadBytes(0, 1) == null)
            {
                PublishMessage(MsgType.Error, "InitDefault: the device doesn't answer over " + Com.DeviceSerial);
                return false;
            }
            (Device as OBDEREN2947_8_9)?.AsyncUpdateAll();
            return true;
        }

        /// <summary>
        /// Checks the register enum T against the device map: every register must be the one the
        /// map describes at its address, and every bit of the [Flags] enum declared beside T under
        /// the register's name must lie within the byte register. Reports each mismatch; true
        /// when there is none.
        /// </summary>
        public bool RegsBitOffsetCheck<T>() where T : struct, Enum
        {
            var map = (Device as OBDEREN2947_8_9)?.AtomDescription;
            if (map == null)
            {
                PublishMessage(MsgType.Error, "RegsBitOffsetCheck: no device map");
                return false;
            }
            var ok = true;
            foreach (var reg in Enum.GetValues(typeof(T)))
            {
                var name = reg.ToString();
                var addr = Convert.ToInt32(reg);
                var text = addr >= 0 && addr < map.Length ? map[addr] : null;
                if (text?.Split(' ')[0] != name)
                {
                    PublishMessage(MsgType.Error, "{0}.{1} at 0x{2:X}: the device map has '{3}' there", typeof(T).Name, name, addr, text);
                    ok = false;
                }
                var bits = typeof(T).DeclaringType?.GetNestedType(name);
                if (bits == null || !bits.IsEnum) continue;
                foreach (var b in Enum.GetValues(bits))
                {
                    var v = Convert.ToInt64(b);
                    if (v < 0 || v > 0xFF)
                    {
                        PublishMessage(MsgType.Error, "{0}.{1} = 0x{2:X} lies outside byte register {3}", bits.Name, b, v, name);
                        ok = false;
                    }
                }
            }
            PublishMessage(ok ? MsgType.OK : MsgType.Failure, "RegsBitOffsetCheck<{0}>: {1}", typeof(T).Name, ok ? "no mismatch" : "mismatches found");
            return ok;
        }
    }
}
