using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using OBDEREN.Common.Utils;
using OBDEREN.ComInterfaces;
using OBDEREN.Controls.Alerts.AlertCtrl;
using OBDEREN.Observables.Messaging;

namespace OBDEREN.MixedSignalDevices
{
    /// <summary>
    /// Model of the OBDEREN2947, OBDEREN2948 (same map) and OBDEREN2949 power monitors. It
    /// reaches the chip only through Com (ReadBytes/WriteBytes, WriteAndRead for the isoSPI
    /// chain) and publishes what it reads: atoms as ObsVal&lt;AtomValues, double&gt; (physical)
    /// and ObsVal&lt;AtomRegs, long&gt; (raw), byte registers as ObsVal&lt;register enum, byte&gt;,
    /// always with (int)name == address.
    /// </summary>
    public partial class OBDEREN2947_8_9 : DeviceBase
    {
        public enum Derivates
        {
            OBDEREN2947,
            OBDEREN2948,
            OBDEREN2949,
        }

        /// <summary>Quantities of the meter tables; the value is the atom's address in both maps.</summary>
        public enum Phys
        {
            Q = 0, EAcc = 6, TB1 = 12, QH = 16, EH = 22, TB2 = 28, Q1K = 32, TB3 = 38, E1K = 42, TB4 = 48,
            CSrcMin = 64, CSrcMax = 66, EPadMin = 68, EPadMax = 70, TempMin = 72, TempMax = 74,
            PVCCMin = 76, PVCCMax = 78, CMin = 80, CMax = 82, PasVMin = 84, PasVMax = 86,
            Slot1Min = 96, Slot1Max = 98, Slot2Min = 100, Slot2Max = 102, ESMin = 104, ESMax = 106,
            CSrc = 144, EPad = 147, C = 160, PasV = 162, Temp = 164, PVCC = 166, Slot1 = 168, Slot2 = 170, ES = 172,
            DeltaI1 = 178, DeltaI2 = 180, DeltaPasV = 182, DeltaPasA = 184,
        }

        /// <summary>Time base setting: prescaler exponent (2^Pre) and divider.</summary>
        public class TbcPreDiv
        {
            public byte Pre;
            public byte Div;

            public override string ToString() => $"Pre={Pre} Div={Div}";
        }

        /// <summary>Mask of named flags of a register's flag enum (TryParseBitMaskInfo).</summary>
        public class BitMaskInfo
        {
            public int Value;
        }

        /// <summary>An alert status or mask register for the Alerts view.</summary>
        public class AlertRegInfo
        {
            public string Name;
            public int Addr;
            public Type Flags;
            public bool IsMask;
        }

        private const byte RegPage = 0xFF;
        private const int RegStatus = (int)Mem2949.RegisterMap.STATUS;
        private const int RegTbctrl = (int)Mem2949.RegisterMap.TBCTRL;
        private const int RegTbcdiv = (int)Mem2949.RegisterMap.TBCDIV;
        private const int RegStatusFast = (int)Mem2949.RegisterMap.STATUSFAST;
        private const int RegAdcconf = (int)Mem2949.RegisterMap.ADCCONF;
        private const int SelfClearing = (int)(Mem2949.Commands.CLEAR | Mem2949.Commands.POR | Mem2949.Commands.ADJRST);

        /// <summary>Nominal time-base tick the prescaler and divider make of the clock (Hz).</summary>
        public const double TimeBaseTick = 256.0;

        /// <summary>Seven-bit I2C address of the SMBus alert response.</summary>
        private const byte AraAddress = 0x0C;

        private readonly AtomInfo[] _atoms;
        private readonly RegInfo[] _regs;
        private readonly Dictionary<int, AtomInfo> _atomByAddr;
        private readonly HashSet<int> _atomValueAddrs;
        private readonly string[] _atomUnit;
        private readonly double[] _lsb;
        private readonly byte[] _regCache = new byte[MemSize];
        private int _page = -1;
        private double _rsns = 100e-6;
        private int _maxBurst;
        private int _retries;

        public OBDEREN2947_8_9(Derivates derivate = Derivates.OBDEREN2947)
        {
            Derivate = derivate;
            bool is49 = derivate == Derivates.OBDEREN2949;
            _atoms = is49 ? Mem2949.Atoms : Mem2947.Atoms;
            _regs = is49 ? Mem2949.RegInfos : Mem2947.RegInfos;
            _atomByAddr = _atoms.ToDictionary(a => a.Addr);
            _atomValueAddrs = new HashSet<int>(Enum.GetValues(tAtomValues).Cast<int>());
            _atomUnit = (string[])(is49 ? Mem2949.AtomUnit : Mem2947.AtomUnit).Clone();
            _lsb = LsbTable(_atoms);
            // reset values of the chip: internal clock, divider for a 4 MHz external clock
            _regCache[RegTbctrl] = (byte)(Mem2949.TBCTRL.INTCLK | (Mem2949.TBCTRL)6);
            _regCache[RegTbcdiv] = 244;
            if (is49) SetRsnsSingleShunt(_rsns);
        }

        public Derivates Derivate { get; }

        public Type tAtomValues => Derivate == Derivates.OBDEREN2949 ? typeof(Mem2949.AtomValues) : typeof(Mem2947.AtomValues);

        public Type tAtomRegs => Derivate == Derivates.OBDEREN2949 ? typeof(Mem2949.AtomRegs) : typeof(Mem2947.AtomRegs);

        public Type tRegDevice => Derivate == Derivates.OBDEREN2949 ? typeof(Mem2949.RegisterMap) : typeof(Mem2947.Regs);

        public IEnumerable<int> AtomRegMembers => Enum.GetValues(tAtomRegs).Cast<int>();

        /// <summary>Unit by address; for the OBDEREN2949 it follows ADCCONF (SetSlotLSBunit, SetPowerLSBunit).</summary>
        public string[] AtomUnit => _atomUnit;

        public string[] AtomDescription => Derivate == Derivates.OBDEREN2949 ? Mem2949.Description : Mem2947.Description;

        public AlertRegInfo[] AlertRegs => _regs
            .Where(r => r.Name.StartsWith("ALERT") || r.Name.StartsWith("MASK"))
            .Select(r => new AlertRegInfo { Name = r.Name, Addr = r.Addr, Flags = r.Flags, IsMask = r.Name.StartsWith("MASK") })
            .ToArray();

        #region formats and conversion

        /// <summary>Physical value of one raw count of the atom at addr (0 if none).</summary>
        public double GetPhyLsb(int addr) => addr >= 0 && addr < MemSize ? _lsb[addr] : 0;

        /// <summary>
        /// Format of the atom at addr: size in bytes, signedness, roundOut (the raw value has
        /// fractional bits, so a physical value written is rounded to them) and iBit (the format
        /// has integer bits). A byte register counts as one unsigned byte.
        /// </summary>
        public void GetAtomFormatSize(int addr, out byte size, out bool isSigned, out bool roundOut, out bool iBit)
        {
            if (_atomByAddr.TryGetValue(addr, out var a))
            {
                size = a.Size;
                isSigned = a.Signed;
                roundOut = a.FracBits > 0;
                iBit = a.Size * 8 - (a.Signed ? 1 : 0) > a.FracBits;
                return;
            }

            size = 1;
            isSigned = false;
            roundOut = false;
            iBit = true;
        }

        internal static long DecodeRaw(byte[] buf, int offset, int size, bool signed)
        {
            long raw = 0;
            for (int i = 0; i < size; i++) raw = (raw << 8) | buf[offset + i];
            if (signed && (raw & (1L << (8 * size - 1))) != 0) raw -= 1L << (8 * size);
            return raw;
        }

        internal static byte[] EncodeRaw(long raw, int size)
        {
            var b = new byte[size];
            for (int i = size - 1; i >= 0; i--, raw >>= 8) b[i] = (byte)raw;
            return b;
        }

        /// <summary>Physical value to the atom's raw count, rounded and limited to its format.</summary>
        public long PhysToRaw(int addr, double value)
        {
            var a = _atomByAddr[addr];
            double r = Math.Round(value / _lsb[addr]);
            return (long)Math.Max(a.MinRaw, Math.Min(a.MaxRaw, r));
        }

        public double RawToPhys(int addr, long raw) => raw * _lsb[addr];

        #endregion

        #region register access

        /// <summary>Longest ReadBytes/WriteBytes transfer (0: no limit) and repetitions of a failed one.</summary>
        public void ConfigurePayloadGeneratorDirect(int maxBurst, int retries)
        {
            _maxBurst = maxBurst;
            _retries = retries;
            _indirect = false;
        }

        private bool SelectPage(int page)
        {
            if (_page == page) return true;
            if (!Com.WriteBytes(RegPage, new[] { (byte)page })) return false;
            _page = page;
            return true;
        }

        /// <summary>Reads len bytes from the 9-bit address addr (paging, bursts, isoSPI access).</summary>
        protected byte[] ReadRaw(int addr, int len)
        {
            if (Com == null)
            {
                PublishMessage(MsgType.Error, "{0}: no interface set", Derivate);
                return null;
            }

            var res = new byte[len];
            for (int done = 0; done < len;)
            {
                int a = addr + done;
                int n = Math.Min(len - done, 256 - (a & 0xFF));
                if (_maxBurst > 0) n = Math.Min(n, _maxBurst);
                byte[] part = null;
                for (int t = 0; t <= _retries && (part == null || part.Length != n); t++)
                    part = _indirect ? IsoReadRegs(a, n) : SelectPage(a >> 8) ? Com.ReadBytes((byte)a, (ushort)n) : null;
                if (part == null || part.Length != n)
                {
                    _page = -1;
                    PublishMessage(MsgType.Error, "{0}: read of {1} bytes at 0x{2:X3} failed", Derivate, n, a);
                    return null;
                }

                Array.Copy(part, 0, res, done, n);
                done += n;
            }

            return res;
        }

        protected bool WriteRaw(int addr, byte[] data)
        {
            if (Com == null)
            {
                PublishMessage(MsgType.Error, "{0}: no interface set", Derivate);
                return false;
            }

            for (int done = 0; done < data.Length;)
            {
                int a = addr + done;
                int n = Math.Min(data.Length - done, 256 - (a & 0xFF));
                if (_maxBurst > 0) n = Math.Min(n, _maxBurst);
                var part = data.SubArray(done, n);
                bool ok = false;
                for (int t = 0; t <= _retries && !ok; t++)
                    ok = _indirect ? IsoWriteRegs(a, part) : SelectPage(a >> 8) && Com.WriteBytes((byte)a, part);
                if (!ok)
                {
                    _page = -1;
                    PublishMessage(MsgType.Error, "{0}: write of {1} bytes at 0x{2:X3} failed", Derivate, n, a);
                    return false;
                }

                Array.Copy(part, 0, _regCache, a, n);
                done += n;
            }

            // a reset puts the page register back to 0
            if (addr <= RegStatus && RegStatus < addr + data.Length && (data[RegStatus - addr] & (int)Mem2949.Commands.POR) != 0)
                _page = -1;
            return true;
        }

        /// <summary>
        /// Reads a block, caches it and publishes every atom and byte register that lies wholly in
        /// it. The FIFO data register is never part of a block (reading it takes samples out).
        /// </summary>
        protected bool ReadBlock(int start, int len)
        {
            var buf = ReadRaw(start, len);
            if (buf == null) return false;
            Array.Copy(buf, 0, _regCache, start, len);
            if (Derivate == Derivates.OBDEREN2949 && RegAdcconf >= start && RegAdcconf < start + len)
                ApplyAdcConf();
            PublishBlock(start, len);
            return true;
        }

        private void PublishBlock(int start, int len)
        {
            foreach (var a in _atoms.Where(x => x.Addr >= start && x.Addr + x.Size <= start + len))
            {
                long raw = DecodeRaw(_regCache, a.Addr, a.Size, a.Signed);
                PublishAtomReg(a.Addr, raw);
                if (_atomValueAddrs.Contains(a.Addr)) PublishAtom(a.Addr, RawToPhys(a.Addr, raw));
            }

            foreach (var r in _regs.Where(x => x.Addr >= start && x.Addr < start + len && x.Addr != RegPage))
                PublishReg(r.Addr, _regCache[r.Addr]);
        }

        private void PublishAtom(int addr, double val)
        {
            if (Derivate == Derivates.OBDEREN2949) PublishValue((Mem2949.AtomValues)addr, val);
            else PublishValue((Mem2947.AtomValues)addr, val);
        }

        private void PublishAtomReg(int addr, long raw)
        {
            if (Derivate == Derivates.OBDEREN2949) PublishValue((Mem2949.AtomRegs)addr, raw);
            else PublishValue((Mem2947.AtomRegs)addr, raw);
        }

        private void PublishReg(int addr, byte val)
        {
            if (Derivate == Derivates.OBDEREN2949) PublishValue((Mem2949.RegisterMap)addr, val);
            else PublishValue((Mem2947.Regs)addr, val);
        }

        /// <summary>Last value read or written at addr (no bus access).</summary>
        public byte GetDictReg(byte addr) => _regCache[addr];

        /// <summary>Reads the byte register at addr (page 0) from the chip, caches and publishes it.</summary>
        public byte ReadReg(byte addr)
        {
            ReadBlock(addr, 1);
            return _regCache[addr];
        }

        /// <summary>
        /// Writes a byte register (page 0) and reads it back, so the cache and the published
        /// value are what the chip holds (self-clearing command bits read back as 0).
        /// </summary>
        public bool WriteReg(byte addr, byte value) => WriteRegAt(addr, value);

        private bool WriteRegAt(int addr, byte value)
        {
            if (!WriteRaw(addr, new[] { value })) return false;
            return ReadBlock(addr, 1);
        }

        #endregion

        #region mode flags from the cache

        private Mem2949.Commands DictStatus => (Mem2949.Commands)_regCache[RegStatus];

        public bool GetDictCNTMode => DictStatus.HasFlag(Mem2949.Commands.RUN);

        public bool GetDictCNTorSSHTMode => (DictStatus & (Mem2949.Commands.RUN | Mem2949.Commands.SINGLE)) != 0;

        public bool GetDictSleep => DictStatus.HasFlag(Mem2949.Commands.SLEEP);

        public bool GetDictInternalClock => ((Mem2949.TBCTRL)_regCache[RegTbctrl]).HasFlag(Mem2949.TBCTRL.INTCLK);

        /// <summary>OBDEREN2949: fast channels enabled for single shots (not continuous into the FIFO).</summary>
        public bool GetDictFastSSHTEnabled
        {
            get
            {
                if (Derivate != Derivates.OBDEREN2949) return false;
                var f = (Mem2949.STATUSFAST)_regCache[RegStatusFast];
                return (f & (Mem2949.STATUSFAST.DUVI1 | Mem2949.STATUSFAST.DUVI2 | Mem2949.STATUSFAST.DUVSA)) != 0
                       && !f.HasFlag(Mem2949.STATUSFAST.USER1);
            }
        }

        #endregion

        #region time base

        /// <summary>Frequency of the external clock (Hz) that CalcPreDiv divides.</summary>
        public double ExternalClock { get; set; } = 4e6;

        /// <summary>Prescaler and divider as last read or written.</summary>
        public TbcPreDiv Tbc => new TbcPreDiv { Pre = (byte)(_regCache[RegTbctrl] & 0x0F), Div = _regCache[RegTbcdiv] };

        /// <summary>
        /// Prescaler exponent (0..15) and divider (1..255) that bring ExternalClock closest to
        /// the nominal tick: ExternalClock / (2^Pre * Div) ≈ TimeBaseTick.
        /// </summary>
        public TbcPreDiv CalcPreDiv()
        {
            TbcPreDiv best = null;
            double bestErr = double.MaxValue;
            for (int pre = 0; pre <= 15; pre++)
            {
                double div = Math.Round(ExternalClock / TimeBaseTick / (1 << pre));
                if (div < 1 || div > 255) continue;
                double err = Math.Abs(ExternalClock / ((1 << pre) * div) - TimeBaseTick);
                if (err < bestErr)
                {
                    bestErr = err;
                    best = new TbcPreDiv { Pre = (byte)pre, Div = (byte)div };
                }
            }

            if (best == null)
                PublishMessage(MsgType.Error, "No prescaler/divider gives {0} Hz from {1} Hz", TimeBaseTick, ExternalClock);
            return best;
        }

        /// <summary>Selects the external clock with prescaler exponent pre and divider div.</summary>
        public bool SetTbc(byte div, byte pre)
        {
            if (pre > 15 || div == 0)
            {
                PublishMessage(MsgType.Error, "SetTbc: pre {0} must be 0..15, div {1} 1..255", pre, div);
                return false;
            }

            // the divider first: the TBCTRL publication tells the views to read Tbc
            return WriteRegAt(RegTbcdiv, div) && WriteRegAt(RegTbctrl, pre);
        }

        public bool SetTbc(TbcPreDiv preDiv) => preDiv != null && SetTbc(preDiv.Div, preDiv.Pre);

        /// <summary>Selects the internal clock.</summary>
        public void SetTbcInternal() => WriteRegAt(RegTbctrl, (byte)(_regCache[RegTbctrl] | (int)Mem2949.TBCTRL.INTCLK));

        /// <summary>
        /// Runs a measurement of the given length: start clears and starts the continuous run,
        /// stop ends it; then every value is read and published.
        /// </summary>
        public bool Measure(double seconds, bool start, bool stop)
        {
            bool ok = true;
            if (start)
            {
                ok &= WriteRegAt(RegStatus, (byte)Mem2949.Commands.CLEAR);
                ok &= WriteRegAt(RegStatus, (byte)Mem2949.Commands.RUN);
            }

            var end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end && !BackgrWorker.IsCancellationPending)
                Thread.Sleep(Math.Max(1, Math.Min(20, (int)(end - DateTime.Now).TotalMilliseconds)));

            if (stop)
                ok &= WriteRegAt(RegStatus, (byte)(_regCache[RegStatus] & ~(int)Mem2949.Commands.RUN & ~SelfClearing));
            return ok & ReadAll();
        }

        #endregion

        #region OBDEREN2949 units and shunt

        public bool SetRsnsSingleShunt(double rsns)
        {
            if (!(rsns > 0))
            {
                PublishMessage(MsgType.Error, "Rsns must be > 0, not {0}", rsns);
                return false;
            }

            _rsns = rsns;
            foreach (var a in _atoms.Where(x => x.PerOhm)) _lsb[a.Addr] = a.Lsb / rsns;
            ApplyAdcConf();
            return true;
        }

        private void ApplyAdcConf()
        {
            if (Derivate != Derivates.OBDEREN2949) return;
            var cfg = (Mem2949.ADCCONF)_regCache[RegAdcconf];
            SetSlotLSBunit(cfg);
            SetPowerLSBunit(cfg);
        }

        private void SetUnit(int[] addrs, string unit, double lsb, double lsbMinMax)
        {
            for (int i = 0; i < addrs.Length; i++)
            {
                _atomUnit[addrs[i]] = unit;
                _lsb[addrs[i]] = i == 0 ? lsb : lsbMinMax;
            }
        }

        /// <summary>Slot n shows a temperature (°C) when ADCCONF's NTCSELn is set, else a voltage.</summary>
        public void SetSlotLSBunit(Mem2949.ADCCONF cfg)
        {
            bool t1 = cfg.HasFlag(Mem2949.ADCCONF.BIT_NTCSEL1), t2 = cfg.HasFlag(Mem2949.ADCCONF.BIT_NTCSEL2);
            double l1 = t1 ? Mem2949.SlotTempLsb : Mem2949.VoltLsb, l2 = t2 ? Mem2949.SlotTempLsb : Mem2949.VoltLsb;
            SetUnit(new[] { 168, 96, 98 }, t1 ? "°C" : "V", l1, l1);
            SetUnit(new[] { 170, 100, 102 }, t2 ? "°C" : "V", l2, l2);
        }

        /// <summary>Power n is an aux voltage (V) when ADCCONF's ASVSELn is set, else a power over the shunt.</summary>
        public void SetPowerLSBunit(Mem2949.ADCCONF cfg)
        {
            bool v1 = cfg.HasFlag(Mem2949.ADCCONF.BIT_ASVSEL1), v2 = cfg.HasFlag(Mem2949.ADCCONF.BIT_ASVSEL2);
            double l1 = v1 ? Mem2949.AuxPowerVLsb : Mem2949.PowerLsb / _rsns;
            double l2 = v2 ? Mem2949.AuxPowerVLsb : Mem2949.PowerLsb / _rsns;
            SetUnit(new[] { 147, 68, 70, 388, 390 }, v1 ? "V" : "W", l1, l1 * 256);
            SetUnit(new[] { 172, 104, 106 }, v2 ? "V" : "W", l2, l2 * 256);
        }

        #endregion

        #region flags

        /// <summary>
        /// Mask of the comma-separated flag names of a register's flag enum (e.g. "GPIOSTATCL",
        /// "GPIEN,GPO"); an empty list gives 0. False for an unknown register or flag.
        /// </summary>
        public bool TryParseBitMaskInfo(string regName, string flags, out BitMaskInfo maskInfo)
        {
            maskInfo = new BitMaskInfo();
            var reg = _regs.FirstOrDefault(r => string.Equals(r.Name, regName?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (reg?.Flags == null)
            {
                PublishMessage(MsgType.Error, "TryParseBitMaskInfo: {0} is no register with flags", regName);
                return false;
            }

            var names = (flags ?? "").Split(new[] { ',', '|', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var n in names)
            {
                if (!n.TryParseEnum(new[] { reg.Flags }, out var flag))
                {
                    PublishMessage(MsgType.Error, "TryParseBitMaskInfo: {0} has no flag {1}", reg.Name, n);
                    return false;
                }

                maskInfo.Value |= (int)flag;
            }

            return true;
        }

        #endregion

        #region queued operations

        /// <summary>Called when a write asks for sleep while auto update polls (polling would wake the chip).</summary>
        public Action AutoUpdateSuspendedAction { private get; set; }

        /// <summary>Queues op on the worker; while auto update polls, it runs between two cycles.</summary>
        private void Enqueue(Action op) => BackgrWorker.EnqueueActionRun(op);

        /// <summary>Queued write of one byte at addr (page 1 for addr &gt; 255); publishes what the chip then holds.</summary>
        public void AsyncWriteReg(int addr, byte value)
        {
            if (addr == RegStatus && (value & (int)Mem2949.Commands.SLEEP) != 0 && BackgrWorker.IsRepeating)
                AutoUpdateSuspendedAction?.Invoke();
            Enqueue(() => WriteRegAt(addr, value));
        }

        /// <summary>Queued write of a physical value to the atom at addr (e.g. a dragged threshold), read back.</summary>
        public void AsyncDeviceWriter(int addr, double value)
        {
            Enqueue(() =>
            {
                if (_atomByAddr.TryGetValue(addr, out var a))
                {
                    if (WriteRaw(addr, EncodeRaw(PhysToRaw(addr, value), a.Size)))
                        ReadBlock(addr, a.Size);
                }
                else
                {
                    WriteRegAt(addr, (byte)value);
                }
            });
        }

        /// <summary>Queued: reads and publishes every group of the derivate once.</summary>
        public void AsyncUpdateAll() => Enqueue(() => ReadAll());

        /// <summary>Queued: when the chip sleeps, wakes it by clearing SLEEP.</summary>
        public void AsyncChkSleepWakeUp() => Enqueue(() =>
        {
            var st = ReadReg((byte)RegStatus);
            if ((st & (int)Mem2949.Commands.SLEEP) != 0)
                WriteRegAt(RegStatus, (byte)(st & ~(int)Mem2949.Commands.SLEEP & ~SelfClearing));
        });

        /// <summary>
        /// Queued alert response request (I2C only): reads one byte from the alert response
        /// address; the answer is the alerting slave's address, 0xFF when nobody answers.
        /// Publishes ObsVal&lt;AlertSlaveResponse, byte&gt;.
        /// </summary>
        public void AsyncAra() => Enqueue(() => Ara());

        public AlertSlaveResponse Ara()
        {
            if (Com.DeviceSerial == ComBase.SerMode.SPI)
            {
                PublishValue(AlertSlaveResponse.SPI, (byte)0);
                return AlertSlaveResponse.SPI;
            }

            byte own = Com.SlaveAddress;
            byte[] rx;
            try
            {
                Com.SlaveAddress = AraAddress;
                rx = Com.ReadBytes(0, 1);
            }
            finally
            {
                Com.SlaveAddress = own;
            }

            byte addr = rx != null && rx.Length == 1 ? rx[0] : (byte)0xFF;
            var resp = addr == 0xFF ? AlertSlaveResponse.No_Response
                : addr == own ? AlertSlaveResponse.OBDEREN2947 : AlertSlaveResponse.AnotherSlave;
            PublishValue(resp, addr);
            return resp;
        }

        #endregion
    }
}
