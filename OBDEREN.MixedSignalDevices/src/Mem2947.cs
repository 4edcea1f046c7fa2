/*
 * Static metadata for the register map of the chip models. AtomInfo describes one multi-byte
 * value: where it starts, how many bytes it has, whether it is signed, and how a raw count scales
 * to a physical value. RegInfo describes one byte register and the flags enum that names its bits.
 * Mem2947 lists its addresses as enums and fills one table of each kind. At type initialization,
 * TableOf spreads those tables into 512-entry string arrays indexed by address, which give a text
 * and a unit for each address.
 */
using System;

namespace OBDEREN.MixedSignalDevices
{
    public partial class OBDEREN2947_8_9
    {
        /// <summary>
        /// One atom of the register map: a value of Size bytes (MSB at the lowest address) whose
        /// raw count times Lsb is the physical value. Lsb already holds the 2^-FracBits of
        /// fractional formats. PerOhm atoms are sense values (V, V², V·s, V²·s) that the device
        /// divides by the shunt (OBDEREN2949).
        /// </summary>
        internal class AtomInfo
        {
            /// <summary>
            /// Start address in 0..MemSize-1. It is used directly as an array index by TableOf and
            /// LsbTable, so a larger value would throw while the static tables are being built.
            /// </summary>
            public readonly int Addr;
            /// <summary>
            /// Byte count. The tables use 2, 3, 4 and 6, and MaxRaw and MinRaw derive the raw range
            /// from it.
            /// </summary>
            public readonly byte Size;
            public readonly bool Signed;
            /// <summary>
            /// Kept only as a record: Lsb already divides by 2^FracBits, so scaling a raw count by
            /// Lsb must not apply FracBits a second time.
            /// </summary>
            public readonly byte FracBits;
            public readonly double Lsb;
            public readonly string Unit;
            public readonly string Description;
            /// <summary>
            /// When true, raw × Lsb is still a sense quantity in volt-based units, and dividing by
            /// the shunt resistance is a further step that Lsb does not contain.
            /// </summary>
            public readonly bool PerOhm;

            public AtomInfo(int addr, int size, bool signed, int fracBits, double unitLsb, string unit, string description, bool perOhm = false)
            {
                Addr = addr;
                // Sizes and fraction bits are narrowed to byte. Every value in the tables is at
                // most 32.
                Size = (byte)size;
                Signed = signed;
                FracBits = (byte)fracBits;
                // Fractional bits are folded into the LSB once here. For example, a Mem2947 charge
                // with unitLsb 1.0 and 24 fraction bits gets Lsb = 1/16777216 ≈ 5.96e-8 As, and a
                // time with 8 fraction bits gets 1/256 = 0.00390625 s.
                Lsb = unitLsb / Math.Pow(2, fracBits);
                Unit = unit;
                Description = description;
                PerOhm = perOhm;
            }

            /// <summary>
            /// Largest raw count for the size. Signed 2 bytes gives (1 &lt;&lt; 15) − 1 = 32767,
            /// unsigned 2 bytes gives 65535, and signed 6 bytes gives 2^47 − 1.
            /// </summary>
            public long MaxRaw => Signed ? (1L << (8 * Size - 1)) - 1 : (1L << (8 * Size)) - 1;
            /// <summary>
            /// Smallest raw count: −(1 &lt;&lt; 15) = −32768 for a signed 2-byte atom, and 0 for
            /// any unsigned atom.
            /// </summary>
            public long MinRaw => Signed ? -(1L << (8 * Size - 1)) : 0;
        }

        /// <summary>A byte register: address, name, the [Flags] enum naming its bits (or null) and its text.</summary>
        internal class RegInfo
        {
            public readonly int Addr;
            public readonly string Name;
            /// <summary>
            /// Null for registers without named bits, such as TBCDIV and PAGE. Otherwise it holds
            /// the enum type whose members are the bit values.
            /// </summary>
            public readonly Type Flags;
            public readonly string Description;

            public RegInfo(int addr, string name, Type flags, string description)
            {
                Addr = addr;
                Name = name;
                Flags = flags;
                Description = description;
            }
        }

        /// <summary>Address space: 0..255 page 0, 256..511 page 1 (selected through PAGE).</summary>
        public const int MemSize = 512;

        /// <summary>
        /// Builds a MemSize-long table from scratch and writes each atom's text only at its start
        /// address. The inner bytes of multi-byte atoms, and addresses nothing names, stay null.
        /// Registers are written after atoms, so a register sharing an address with an atom would
        /// replace the atom's text.
        /// </summary>
        internal static string[] TableOf(AtomInfo[] atoms, RegInfo[] regs, Func<AtomInfo, string> atomText, Func<RegInfo, string> regText)
        {
            var t = new string[MemSize];
            foreach (var a in atoms) t[a.Addr] = atomText(a);
            foreach (var r in regs) t[r.Addr] = regText(r);
            return t;
        }

        /// <summary>
        /// The OBDEREN2947 (and OBDEREN2948) memory map. Page 0: charge/energy/time of the two
        /// channels (0..31), tracked min/max (64..91), instantaneous values (144..167), control
        /// registers (0xE0..0xEA), PAGE (0xFF); page 1: the thresholds (256..407).
        /// </summary>
        public static class Mem2947
        {
            /// <summary>
            /// Each value equals the start address of the matching entry in Atoms.
            /// </summary>
            public enum AtomValues
            {
                /// <summary>
                /// Per channel there is a 6-byte charge, a 6-byte energy and a 4-byte time base.
                /// Channel 2 repeats this layout 16 bytes higher: 0, 6, 12 becomes 16, 22, 28.
                /// </summary>
                CNT1 = 0, ENERGY1 = 6, SSHT1 = 12, CNT2 = 16, ENERGY2 = 22, SSHT2 = 28,
                I1Min = 64, I1Max = 66, AuxMin = 68, AuxMax = 70, TempMin = 72, TempMax = 74,
                VccMin = 76, VccMax = 78, I2Min = 80, I2Max = 82, PasVMin = 84, PasVMax = 86,
                MinDieThresh = 88, MaxDieThresh = 90,
                /// <summary>
                /// CURRENT1 covers bytes 144..145 and POWER, a 3-byte atom, starts at 147, so no
                /// atom starts at 146.
                /// </summary>
                CURRENT1 = 144, POWER = 147, CURRENT2 = 160, PASVOLT = 162, DIETEMP = 164, VCC = 166,
                /// <summary>
                /// Page 1 values lie at 256 and above: the PAGE byte selects them, and the table
                /// index is the address plus 256.
                /// </summary>
                C1Thl = 256, C1Ths = 262, E1Thl = 272, E1Ths = 278, C2Thl = 288, C2Ths = 294, E2Thl = 304, E2Ths = 310,
                I1Thl = 384, I1Ths = 386, AuxThl = 388, AuxThs = 390, I2Thl = 400, I2Ths = 402, PasVThl = 404, PasVThs = 406,
            }

            /// <summary>The atoms as raw registers (register-map grid, histogram).</summary>
            public enum AtomRegs
            {
                /// <summary>
                /// The same start addresses as AtomValues under register names, plus ADC1_Value and
                /// ADC2_Value at 150 and 152, which AtomValues does not list.
                /// </summary>
                C1 = 0, E1 = 6, BL1MU = 12, C2 = 16, E2 = 22, BL2MU = 28,
                I1MIN = 64, I1MAX = 66, PMIN = 68, PMAX = 70, TMIN = 72, TMAX = 74, VCCMIN = 76, VCCMAX = 78,
                I2MIN = 80, I2MAX = 82, VMIN = 84, VMAX = 86, TTHL = 88, TTHH = 90,
                I1 = 144, P = 147, ADC1_Value = 150, ADC2_Value = 152, I2 = 160, V = 162, TEMP = 164, VCC = 166,
                C1THL = 256, C1THH = 262, E1THL = 272, E1THH = 278, C2THL = 288, C2THH = 294, E2THL = 304, E2THH = 310,
                I1THL = 384, I1THH = 386, PTHL = 388, PTHH = 390, I2THL = 400, I2THH = 402, VTHL = 404, VTHH = 406,
            }

            /// <summary>Byte registers. OPCTL and TBCTRL sit where Mem2949.RegisterMap has STATUS and TBCTRL.</summary>
            public enum Regs
            {
                /// <summary>
                /// Page-0 byte addresses of the control block. No register is listed at 0xE7.
                /// </summary>
                OPCTL = 0xE0, TBCTRL = 0xE1, TBCDIV = 0xE2, GPIOSTATCL = 0xE3,
                ALERT1 = 0xE4, ALERT2 = 0xE5, ALERT3 = 0xE6, MASK1 = 0xE8, MASK2 = 0xE9, MASK3 = 0xEA,
                PAGE = 0xFF,
            }

            /// <summary>Operation control: the bit values of Mem2949.Commands.</summary>
            [Flags]
            public enum OPCTL
            {
                /// <summary>
                /// Bits 5..7 are not named.
                /// </summary>
                CLR = 0x01, RST = 0x02, SSHT = 0x04, CNTMODE = 0x08, SHDN = 0x10,
            }

            /// <summary>GPIO status/control; 2 is reserved. Enum order is the bit order (GetNextGPIOCfg).</summary>
            [Flags]
            public enum GPIOSTATCL
            {
                /// <summary>
                /// GPIMON through FANRB are the single bits 0..5 in ascending order. NONE = 0 names
                /// the empty state.
                /// </summary>
                NONE = 0, GPIMON = 0x01, RESERVED = 0x02, GPIEN = 0x04, GPO = 0x08, FANPOL = 0x10, FANRB = 0x20,
            }

            /// <summary>Alert status/mask 1: above high (H) / below low (L) threshold.</summary>
            [Flags]
            public enum ALERT1
            {
                /// <summary>
                /// Each quantity has a bit pair, with its H bit on the even position and its L bit
                /// just above it. RegInfos uses this enum for both ALERT1 and MASK1.
                /// </summary>
                I1H = 0x01, I1L = 0x02, I2H = 0x04, I2L = 0x08, PH = 0x10, PL = 0x20, VH = 0x40, VL = 0x80,
            }

            /// <summary>
            /// Alert status and mask 2 for charges and energies of channels 1 and 2, with the same
            /// H/L pairing as ALERT1. It is also the bit type of MASK2.
            /// </summary>
            [Flags]
            public enum ALERT2
            {
                C1H = 0x01, C1L = 0x02, E1H = 0x04, E1L = 0x08, C2H = 0x10, C2L = 0x20, E2H = 0x40, E2L = 0x80,
            }

            /// <summary>Die temperature; C3/E4: charge 3 and energy 4 of the OBDEREN2949.</summary>
            [Flags]
            public enum ALERT3
            {
                /// <summary>
                /// Only bits 0..5 are defined, and bits 6 and 7 have no names.
                /// </summary>
                TH = 0x01, TL = 0x02, C3H = 0x04, C3L = 0x08, E4H = 0x10, E4L = 0x20,
            }

            /// <summary>
            /// Physical value per raw count. For example, raw 1500 of a current is 1.5 A, raw 2400
            /// of a voltage is 12 V, and raw 200 of a temperature is 25 °C.
            /// </summary>
            internal const double ChargeLsb = 1.0, TimeLsb = 1.0, CurrentLsb = 1e-3, PowerLsb = 1e-3,
                VoltLsb = 5e-3, TempLsb = 0.125, VccLsb = 1e-3;

            /// <summary>
            /// Each entry has its own start address, so TableOf never overwrites one atom with
            /// another. Power minimum, maximum and thresholds hold only the top 16 of the 24 power
            /// bits, so one count is PowerLsb × 256 = 0.256 W. A 6-byte charge with 24 fraction
            /// bits reaches about 2^23 = 8388608 As.
            /// </summary>
            internal static readonly AtomInfo[] Atoms =
            {
                new AtomInfo(0, 6, true, 24, ChargeLsb, "As", "Cnt1 (charge, channel 1)"),
                new AtomInfo(6, 6, true, 24, ChargeLsb, "Ws", "Energy1 (energy, channel 1)"),
                new AtomInfo(12, 4, false, 8, TimeLsb, "s", "BL1 (time base, channel 1)"),
                new AtomInfo(16, 6, true, 24, ChargeLsb, "As", "Cnt2 (charge, channel 2)"),
                new AtomInfo(22, 6, true, 24, ChargeLsb, "Ws", "Energy2 (energy, channel 2)"),
                new AtomInfo(28, 4, false, 8, TimeLsb, "s", "BL2 (time base, channel 2)"),
                new AtomInfo(64, 2, true, 0, CurrentLsb, "A", "I1Min (tracked minimum of current 1)"),
                new AtomInfo(66, 2, true, 0, CurrentLsb, "A", "I1Max (tracked maximum of current 1)"),
                new AtomInfo(68, 2, true, 0, PowerLsb * 256, "W", "PMin (tracked minimum of power, 16 MSBs)"),
                new AtomInfo(70, 2, true, 0, PowerLsb * 256, "W", "PMax (tracked maximum of power, 16 MSBs)"),
                new AtomInfo(72, 2, true, 0, TempLsb, "°C", "TMin (tracked minimum of die temperature)"),
                new AtomInfo(74, 2, true, 0, TempLsb, "°C", "TMax (tracked maximum of die temperature)"),
                new AtomInfo(76, 2, false, 0, VccLsb, "V", "VccMin (tracked minimum of supply)"),
                new AtomInfo(78, 2, false, 0, VccLsb, "V", "VccMax (tracked maximum of supply)"),
                new AtomInfo(80, 2, true, 0, CurrentLsb, "A", "I2Min (tracked minimum of current 2)"),
                new AtomInfo(82, 2, true, 0, CurrentLsb, "A", "I2Max (tracked maximum of current 2)"),
                new AtomInfo(84, 2, true, 0, VoltLsb, "V", "VMin (tracked minimum of voltage)"),
                new AtomInfo(86, 2, true, 0, VoltLsb, "V", "VMax (tracked maximum of voltage)"),
                new AtomInfo(88, 2, true, 0, TempLsb, "°C", "TThl (die temperature low threshold)"),
                new AtomInfo(90, 2, true, 0, TempLsb, "°C", "TThh (die temperature high threshold)"),
                new AtomInfo(144, 2, true, 0, CurrentLsb, "A", "Current1 (current, channel 1)"),
                new AtomInfo(147, 3, true, 0, PowerLsb, "W", "Power (power, current 1 times voltage)"),
                new AtomInfo(150, 2, true, 0, CurrentLsb, "A", "ADC1 (raw code of the current 1 ADC)"),
                new AtomInfo(152, 2, true, 0, CurrentLsb, "A", "ADC2 (raw code of the current 2 ADC)"),
                new AtomInfo(160, 2, true, 0, CurrentLsb, "A", "Current2 (current, channel 2)"),
                new AtomInfo(162, 2, true, 0, VoltLsb, "V", "Voltage (voltage VP to VM)"),
                new AtomInfo(164, 2, true, 0, TempLsb, "°C", "Temperature (die temperature)"),
                new AtomInfo(166, 2, false, 0, VccLsb, "V", "Vcc (supply voltage)"),
                new AtomInfo(256, 6, true, 24, ChargeLsb, "As", "C1Thl (charge 1 low threshold)"),
                new AtomInfo(262, 6, true, 24, ChargeLsb, "As", "C1Ths (charge 1 high threshold)"),
                new AtomInfo(272, 6, true, 24, ChargeLsb, "Ws", "E1Thl (energy 1 low threshold)"),
                new AtomInfo(278, 6, true, 24, ChargeLsb, "Ws", "E1Ths (energy 1 high threshold)"),
                new AtomInfo(288, 6, true, 24, ChargeLsb, "As", "C2Thl (charge 2 low threshold)"),
                new AtomInfo(294, 6, true, 24, ChargeLsb, "As", "C2Ths (charge 2 high threshold)"),
                new AtomInfo(304, 6, true, 24, ChargeLsb, "Ws", "E2Thl (energy 2 low threshold)"),
                new AtomInfo(310, 6, true, 24, ChargeLsb, "Ws", "E2Ths (energy 2 high threshold)"),
                new AtomInfo(384, 2, true, 0, CurrentLsb, "A", "I1Thl (current 1 low threshold)"),
                new AtomInfo(386, 2, true, 0, CurrentLsb, "A", "I1Ths (current 1 high threshold)"),
                new AtomInfo(388, 2, true, 0, PowerLsb * 256, "W", "PThl (power low threshold, 16 MSBs)"),
                new AtomInfo(390, 2, true, 0, PowerLsb * 256, "W", "PThs (power high threshold, 16 MSBs)"),
                new AtomInfo(400, 2, true, 0, CurrentLsb, "A", "I2Thl (current 2 low threshold)"),
                new AtomInfo(402, 2, true, 0, CurrentLsb, "A", "I2Ths (current 2 high threshold)"),
                new AtomInfo(404, 2, true, 0, VoltLsb, "V", "VThl (voltage low threshold)"),
                new AtomInfo(406, 2, true, 0, VoltLsb, "V", "VThs (voltage high threshold)"),
            };

            /// <summary>
            /// TBCTRL is described by Mem2949.TBCTRL, and each MASKn register reuses the bit enum
            /// of its ALERTn register.
            /// </summary>
            internal static readonly RegInfo[] RegInfos =
            {
                new RegInfo(0xE0, "OPCTL", typeof(OPCTL), "OPCTL (operation control)"),
                new RegInfo(0xE1, "TBCTRL", typeof(Mem2949.TBCTRL), "TBCTRL (time base: prescaler, clock source)"),
                new RegInfo(0xE2, "TBCDIV", null, "TBCDIV (time base divider)"),
                new RegInfo(0xE3, "GPIOSTATCL", typeof(GPIOSTATCL), "GPIOSTATCL (GPIO status and control)"),
                new RegInfo(0xE4, "ALERT1", typeof(ALERT1), "ALERT1 (alert status: currents, power, voltage)"),
                new RegInfo(0xE5, "ALERT2", typeof(ALERT2), "ALERT2 (alert status: charges, energies)"),
                new RegInfo(0xE6, "ALERT3", typeof(ALERT3), "ALERT3 (alert status: temperature)"),
                new RegInfo(0xE8, "MASK1", typeof(ALERT1), "MASK1 (alert mask 1)"),
                new RegInfo(0xE9, "MASK2", typeof(ALERT2), "MASK2 (alert mask 2)"),
                new RegInfo(0xEA, "MASK3", typeof(ALERT3), "MASK3 (alert mask 3)"),
                new RegInfo(0xFF, "PAGE", null, "PAGE (page select: 0 or 1)"),
            };

            /// <summary>
            /// Built once when Mem2947 is first used. Atom texts sit at their start addresses, and
            /// register texts at their byte addresses.
            /// </summary>
            public static string[] Description { get; } = TableOf(Atoms, RegInfos, a => a.Description, r => r.Description);

            /// <summary>
            /// Registers get an empty unit rather than null. A null entry therefore marks an
            /// address where no atom starts and no register lies.
            /// </summary>
            public static string[] AtomUnit { get; } = TableOf(Atoms, RegInfos, a => a.Unit, r => "");
        }
    }
}
