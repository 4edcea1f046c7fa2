/*
 * The OBDEREN2949 register map, given in the same shape as Mem2947 so both feed TableOf. Enums
 * name the start addresses of multi-byte atoms, raw-register names, extra histogram channels, byte
 * registers and the bits inside them. Atoms describe each value's size, signedness and scaling,
 * and RegInfos describe the byte registers. From these two tables the static initializers build
 * per-address text, unit and LSB arrays. Values flagged PerOhm are volt-based sense quantities
 * that still need dividing by the shunt resistance.
 */
using System;
using System.ComponentModel;

namespace OBDEREN.MixedSignalDevices
{
    public partial class OBDEREN2947_8_9
    {
        /// <summary>
        /// The OBDEREN2949 memory map: the OBDEREN2947 layout (same addresses for the same
        /// quantities, so Phys fits both) plus channels 3/4 (32..51), slots and power 2
        /// (96..107, 168..174), the fast channel (176..189), the alert levels of channels 3/4
        /// (320..347) and the NTC/resistor parameters (416..451). Currents, powers, charges and
        /// energies are sense quantities (V based) that the device divides by the shunt.
        /// </summary>
        public static class Mem2949
        {
            /// <summary>
            /// Quantities present on both chips keep the Mem2947 start addresses, for example 144
            /// for current 1, 164 for die temperature and 256 for the charge 1 low threshold.
            /// </summary>
            public enum AtomValues
            {
                CH1_Charge = 0, CH1_Energy = 6, CH1_Timestamp = 12, CH2_Charge = 16, CH2_Energy = 22, CH2_Timestamp = 28,
                /// <summary>
                /// Channel 3 has only a charge and channel 4 only an energy. Each is 6 bytes
                /// followed by a 4-byte time stamp: 32..37 and 38..41, then 42..47 and 48..51.
                /// </summary>
                CH3_Charge = 32, CH3_Timestamp = 38, CH4_Energy = 42, CH4_Timestamp = 48,
                I1Min = 64, I1Max = 66, P1Min = 68, P1Max = 70, TempMin = 72, TempMax = 74, VccMin = 76, VccMax = 78,
                I2Min = 80, I2Max = 82, PasVMin = 84, PasVMax = 86, MinDieThresh = 88, MaxDieThresh = 90,
                Slot1Min = 96, Slot1Max = 98, Slot2Min = 100, Slot2Max = 102, P2Min = 104, P2Max = 106,
                CURRENT1 = 144, POWER1 = 147, CURRENT2 = 160, PASVOLT = 162, DIETEMP = 164, VCC = 166,
                SLOT1 = 168, SLOT2 = 170, POWER2 = 172,
                /// <summary>
                /// The fast values start at 178. The fast status at 176 and the FIFO words at 186
                /// and 188 appear only in AtomRegs.
                /// </summary>
                FastI1 = 178, FastI2 = 180, FastPasV = 182, FastAux = 184,
                CH1_ChargeAlertLevMin = 256, CH1_ChargeAlertLevMax = 262, CH1_EnergyAlertLevMin = 272, CH1_EnergyAlertLevMax = 278,
                CH2_ChargeAlertLevMin = 288, CH2_ChargeAlertLevMax = 294, CH2_EnergyAlertLevMin = 304, CH2_EnergyAlertLevMax = 310,
                CH3_ChargeAlertLevMin = 320, CH3_ChargeAlertLevMax = 326, CH4_EnergyAlertLevMin = 336, CH4_EnergyAlertLevMax = 342,
                I1Thl = 384, I1Ths = 386, P1Thl = 388, P1Ths = 390, I2Thl = 400, I2Ths = 402, PasVThl = 404, PasVThs = 406,
                /// <summary>
                /// Six 4-byte coefficients followed by three 4-byte resistor values, filling
                /// 416..451 without gaps.
                /// </summary>
                BetaNTCA1 = 416, BetaNTCB1 = 420, BetaNTCC1 = 424, BetaNTCA2 = 428, BetaNTCB2 = 432, BetaNTCC2 = 436,
                RIntNTCRsns1 = 440, RIntNTCRsns2 = 444, RIntRsChain = 448,
            }

            /// <summary>The atoms as raw registers. I1, I2, PasV and Aux also name the fast channels' FIFO data.</summary>
            public enum AtomRegs
            {
                /// <summary>
                /// Matches AtomValues address for address, and adds FSTAT, FIFO and FIFOCNT in the
                /// fast block.
                /// </summary>
                CH1_C = 0, CH1_E = 6, CH1_TS = 12, CH2_C = 16, CH2_E = 22, CH2_TS = 28, CH3_C = 32, CH3_TS = 38, CH4_E = 42, CH4_TS = 48,
                I1MIN = 64, I1MAX = 66, P1MIN = 68, P1MAX = 70, TMIN = 72, TMAX = 74, VCCMIN = 76, VCCMAX = 78,
                I2MIN = 80, I2MAX = 82, VMIN = 84, VMAX = 86, TTHL = 88, TTHH = 90,
                S1MIN = 96, S1MAX = 98, S2MIN = 100, S2MAX = 102, P2MIN = 104, P2MAX = 106,
                I1 = 144, PWR1 = 147, I2 = 160, PasV = 162, TEMP = 164, VCC = 166, S1 = 168, S2 = 170, PWR2 = 172,
                FSTAT = 176, FI1 = 178, FI2 = 180, FPasV = 182, Aux = 184, FIFO = 186, FIFOCNT = 188,
                C1THL = 256, C1THH = 262, E1THL = 272, E1THH = 278, C2THL = 288, C2THH = 294, E2THL = 304, E2THH = 310,
                C3THL = 320, C3THH = 326, E4THL = 336, E4THH = 342,
                I1THL = 384, I1THH = 386, P1THL = 388, P1THH = 390, I2THL = 400, I2THH = 402, VTHL = 404, VTHH = 406,
                NTC1_A = 416, NTC1_B = 420, NTC1_C = 424, NTC2_A = 428, NTC2_B = 432, NTC2_C = 436, R1 = 440, R2 = 444, R2ROUT = 448,
            }

            /// <summary>Raw-value histogram channels beside AtomRegs (numbers outside the address space).</summary>
            public enum SpecialRegs
            {
                /// <summary>
                /// Numbered from 1000, so they cannot coincide with an address, but they are also
                /// beyond the 512-entry per-address tables.
                /// </summary>
                P1 = 1000, P2 = 1001, T1 = 1002, T2 = 1003,
            }

            /// <summary>Byte registers and the atoms the operation control addresses.</summary>
            public enum RegisterMap
            {
                /// <summary>
                /// STATUS shares 0xE0 with Mem2947's OPCTL, and TBCTRL and TBCDIV keep the same
                /// addresses on both chips.
                /// </summary>
                STATUS = 0xE0, TBCTRL = 0xE1, TBCDIV = 0xE2,
                ALERT1 = 0xE4, ALERT2 = 0xE5, ALERT3 = 0xE6, MASK1 = 0xE8, MASK2 = 0xE9, MASK3 = 0xEA,
                STATUSFAST = 0xEB, ADCCONF = 0xEC,
                MUXCONF0 = 0xF0, MUXCONF1 = 0xF1, MUXCONF2 = 0xF2, MUXCONF3 = 0xF3, MUXFASTCONF0 = 0xF4, MUXFASTCONF1 = 0xF5,
                PAGE = 0xFF,
                /// <summary>
                /// These page-1 entries repeat the start addresses of the 4-byte NTC and resistor
                /// atoms in AtomRegs.
                /// </summary>
                NTC1_A = 416, NTC1_B = 420, NTC1_C = 424, NTC2_A = 428, NTC2_B = 432, NTC2_C = 436,
                R1 = 440, R2 = 444, R2ROUT = 448,
            }

            /// <summary>STATUS (OBDEREN2947: OPCTL) bits. CLEAR, POR and ADJRST clear themselves.</summary>
            [Flags]
            public enum Commands
            {
                /// <summary>
                /// The first five bits match Mem2947.OPCTL bit for bit: CLEAR/CLR 0x01, POR/RST
                /// 0x02, SINGLE/SSHT 0x04, RUN/CNTMODE 0x08 and SLEEP/SHDN 0x10. ADJRST (0x20) has
                /// no OPCTL counterpart.
                /// </summary>
                CLEAR = 0x01, POR = 0x02, SINGLE = 0x04, RUN = 0x08, SLEEP = 0x10, ADJRST = 0x20,
            }

            /// <summary>TBCTRL: prescaler exponent in bits 0..3, INTCLK selects the internal clock.</summary>
            [Flags]
            public enum TBCTRL
            {
                /// <summary>
                /// The four PRE bits form one 0..15 field rather than independent flags. For
                /// example, PRE0 | PRE2 = 0x05 is exponent 5. Bits 4..6 have no names.
                /// </summary>
                PRE0 = 0x01, PRE1 = 0x02, PRE2 = 0x04, PRE3 = 0x08, INTCLK = 0x80,
            }

            /// <summary>ADCCONF: NTCSELn makes slot n a temperature, ASVSELn makes power n an aux voltage
            /// (from MUXCONF2/3), NTCSLOT1 makes slot 1 use the NTC2 parameters.</summary>
            [Flags]
            public enum ADCCONF
            {
                /// <summary>
                /// Slot and power configuration bits 0..4; bits 5..7 are not named.
                /// </summary>
                BIT_NTCSEL1 = 0x01, BIT_NTCSEL2 = 0x02, BIT_ASVSEL1 = 0x04, BIT_ASVSEL2 = 0x08, BIT_NTCSLOT1 = 0x10,
            }

            /// <summary>STATUSFAST: fast channels I1, I2, aux (PasV is always converted), USER1 runs
            /// them continuously into the FIFO; FOVF (read only) flags lost FIFO samples.</summary>
            [Flags]
            public enum STATUSFAST
            {
                /// <summary>
                /// Bits 4..6 are not named.
                /// </summary>
                DUVI1 = 0x01, DUVI2 = 0x02, DUVSA = 0x04, USER1 = 0x08, FOVF = 0x80,
            }

            /// <summary>Inputs of the aux multiplexer (MUXCONFn, MUXFASTCONFn).</summary>
            public enum AuxMux
            {
                /// <summary>
                /// Codes 0..6 are the values written into the MUXCONFn and MUXFASTCONFn bytes,
                /// which is why RegInfos gives those registers no flags type. The Description
                /// attributes carry the display text through System.ComponentModel.
                /// </summary>
                [Description("Ground")] GND = 0,
                [Description("Reference 1.25 V")] VREF = 1,
                [Description("Supply / 4")] VCC_DIV4 = 2,
                [Description("Pack voltage / 4")] PASV_DIV4 = 3,
                [Description("NTC1 pin")] NTC1 = 4,
                [Description("NTC2 pin")] NTC2 = 5,
                [Description("Die temperature sensor")] TSENS = 6,
            }

            /// <summary>
            /// Sense LSBs are volt-based and become physical units after division by the shunt. For
            /// example, raw current 1000 is 4 mV, which over 1 mΩ is 4 A. Fast channels count
            /// FastLsbFactor times coarser: 16 µV for currents and 800 µV for voltages. A 2-byte
            /// signed voltage reaches 32767 × 200 µV ≈ 6.55 V.
            /// </summary>
            internal const double SenseLsb = 4e-6, PowerLsb = 1e-7, AuxPowerVLsb = 1e-6, VoltLsb = 200e-6, SlotTempLsb = 0.01,
                FastLsbFactor = 4;

            /// <summary>
            /// Charges and energies use 32 fraction bits, so raw 2^32 is 1 V·s, which over 1 mΩ is
            /// 1000 As. Power minimum, maximum and thresholds keep only the top 16 bits of the
            /// 3-byte power, so one count is 2.56e-5. Die temperature and Vcc reuse the Mem2947
            /// LSBs. Raw FIFO data, counts and status use an LSB of 1. NTC coefficients have an
            /// empty unit.
            /// </summary>
            internal static readonly AtomInfo[] Atoms =
            {
                new AtomInfo(0, 6, true, 32, 1, "As", "Charge1 (charge, channel 1)", true),
                new AtomInfo(6, 6, true, 32, 1, "Ws", "Energy1 (energy, channel 1)", true),
                new AtomInfo(12, 4, false, 8, 1, "s", "Time1 (time stamp, channel 1)"),
                new AtomInfo(16, 6, true, 32, 1, "As", "Charge2 (charge, channel 2)", true),
                new AtomInfo(22, 6, true, 32, 1, "Ws", "Energy2 (energy, channel 2)", true),
                new AtomInfo(28, 4, false, 8, 1, "s", "Time2 (time stamp, channel 2)"),
                new AtomInfo(32, 6, true, 32, 1, "As", "Charge3 (charge in, channel 3: current 1 while positive)", true),
                new AtomInfo(38, 4, false, 8, 1, "s", "Time3 (time stamp, channel 3)"),
                new AtomInfo(42, 6, true, 32, 1, "Ws", "Energy4 (energy in, channel 4: power 2 while positive)", true),
                new AtomInfo(48, 4, false, 8, 1, "s", "Time4 (time stamp, channel 4)"),
                new AtomInfo(64, 2, true, 0, SenseLsb, "A", "I1Min (tracked minimum of current 1)", true),
                new AtomInfo(66, 2, true, 0, SenseLsb, "A", "I1Max (tracked maximum of current 1)", true),
                new AtomInfo(68, 2, true, 0, PowerLsb * 256, "W", "P1Min (tracked minimum of power 1, 16 MSBs)", true),
                new AtomInfo(70, 2, true, 0, PowerLsb * 256, "W", "P1Max (tracked maximum of power 1, 16 MSBs)", true),
                new AtomInfo(72, 2, true, 0, Mem2947.TempLsb, "°C", "TMin (tracked minimum of die temperature)"),
                new AtomInfo(74, 2, true, 0, Mem2947.TempLsb, "°C", "TMax (tracked maximum of die temperature)"),
                new AtomInfo(76, 2, false, 0, Mem2947.VccLsb, "V", "VccMin (tracked minimum of supply)"),
                new AtomInfo(78, 2, false, 0, Mem2947.VccLsb, "V", "VccMax (tracked maximum of supply)"),
                new AtomInfo(80, 2, true, 0, SenseLsb, "A", "I2Min (tracked minimum of current 2)", true),
                new AtomInfo(82, 2, true, 0, SenseLsb, "A", "I2Max (tracked maximum of current 2)", true),
                new AtomInfo(84, 2, true, 0, VoltLsb, "V", "VMin (tracked minimum of pack voltage)"),
                new AtomInfo(86, 2, true, 0, VoltLsb, "V", "VMax (tracked maximum of pack voltage)"),
                new AtomInfo(88, 2, true, 0, Mem2947.TempLsb, "°C", "TThl (die temperature low threshold)"),
                new AtomInfo(90, 2, true, 0, Mem2947.TempLsb, "°C", "TThh (die temperature high threshold)"),
                new AtomInfo(96, 2, true, 0, VoltLsb, "V", "S1Min (tracked minimum of slot 1)"),
                new AtomInfo(98, 2, true, 0, VoltLsb, "V", "S1Max (tracked maximum of slot 1)"),
                new AtomInfo(100, 2, true, 0, VoltLsb, "V", "S2Min (tracked minimum of slot 2)"),
                new AtomInfo(102, 2, true, 0, VoltLsb, "V", "S2Max (tracked maximum of slot 2)"),
                new AtomInfo(104, 2, true, 0, PowerLsb * 256, "W", "P2Min (tracked minimum of power 2, 16 MSBs)", true),
                new AtomInfo(106, 2, true, 0, PowerLsb * 256, "W", "P2Max (tracked maximum of power 2, 16 MSBs)", true),
                new AtomInfo(144, 2, true, 0, SenseLsb, "A", "Current1 (current 1, sense voltage over Rsns)", true),
                new AtomInfo(147, 3, true, 0, PowerLsb, "W", "Power1 (power 1: current 1 times pack voltage)", true),
                new AtomInfo(160, 2, true, 0, SenseLsb, "A", "Current2 (current 2, sense voltage over Rsns)", true),
                new AtomInfo(162, 2, true, 0, VoltLsb, "V", "PackVoltage (pack voltage)"),
                new AtomInfo(164, 2, true, 0, Mem2947.TempLsb, "°C", "Temperature (die temperature)"),
                new AtomInfo(166, 2, false, 0, Mem2947.VccLsb, "V", "Vcc (supply voltage)"),
                new AtomInfo(168, 2, true, 0, VoltLsb, "V", "Slot1 (aux slot 1: MUXCONF0)"),
                new AtomInfo(170, 2, true, 0, VoltLsb, "V", "Slot2 (aux slot 2: MUXCONF1)"),
                new AtomInfo(172, 3, true, 0, PowerLsb, "W", "Power2 (power 2: current 2 times pack voltage)", true),
                new AtomInfo(176, 2, false, 0, 1, "", "FastStatus (fast single shot: converted flags I1, I2, PasV, Aux)"),
                new AtomInfo(178, 2, true, 0, SenseLsb * FastLsbFactor, "A", "FastI1 (fast current 1)", true),
                new AtomInfo(180, 2, true, 0, SenseLsb * FastLsbFactor, "A", "FastI2 (fast current 2)", true),
                new AtomInfo(182, 2, true, 0, VoltLsb * FastLsbFactor, "V", "FastPasV (fast pack voltage)"),
                new AtomInfo(184, 2, true, 0, VoltLsb * FastLsbFactor, "V", "FastAux (fast aux: MUXFASTCONF0)"),
                new AtomInfo(186, 2, false, 0, 1, "", "Fifo (FIFO data: channel in bits 15..14, 14-bit code)"),
                new AtomInfo(188, 2, false, 0, 1, "", "FifoCount (samples in the FIFO)"),
                new AtomInfo(256, 6, true, 32, 1, "As", "C1Thl (charge 1 alert level min)", true),
                new AtomInfo(262, 6, true, 32, 1, "As", "C1Ths (charge 1 alert level max)", true),
                new AtomInfo(272, 6, true, 32, 1, "Ws", "E1Thl (energy 1 alert level min)", true),
                new AtomInfo(278, 6, true, 32, 1, "Ws", "E1Ths (energy 1 alert level max)", true),
                new AtomInfo(288, 6, true, 32, 1, "As", "C2Thl (charge 2 alert level min)", true),
                new AtomInfo(294, 6, true, 32, 1, "As", "C2Ths (charge 2 alert level max)", true),
                new AtomInfo(304, 6, true, 32, 1, "Ws", "E2Thl (energy 2 alert level min)", true),
                new AtomInfo(310, 6, true, 32, 1, "Ws", "E2Ths (energy 2 alert level max)", true),
                new AtomInfo(320, 6, true, 32, 1, "As", "C3Thl (charge 3 alert level min)", true),
                new AtomInfo(326, 6, true, 32, 1, "As", "C3Ths (charge 3 alert level max)", true),
                new AtomInfo(336, 6, true, 32, 1, "Ws", "E4Thl (energy 4 alert level min)", true),
                new AtomInfo(342, 6, true, 32, 1, "Ws", "E4Ths (energy 4 alert level max)", true),
                new AtomInfo(384, 2, true, 0, SenseLsb, "A", "I1Thl (current 1 low threshold)", true),
                new AtomInfo(386, 2, true, 0, SenseLsb, "A", "I1Ths (current 1 high threshold)", true),
                new AtomInfo(388, 2, true, 0, PowerLsb * 256, "W", "P1Thl (power 1 low threshold, 16 MSBs)", true),
                new AtomInfo(390, 2, true, 0, PowerLsb * 256, "W", "P1Ths (power 1 high threshold, 16 MSBs)", true),
                new AtomInfo(400, 2, true, 0, SenseLsb, "A", "I2Thl (current 2 low threshold)", true),
                new AtomInfo(402, 2, true, 0, SenseLsb, "A", "I2Ths (current 2 high threshold)", true),
                new AtomInfo(404, 2, true, 0, VoltLsb, "V", "VThl (pack voltage low threshold)"),
                new AtomInfo(406, 2, true, 0, VoltLsb, "V", "VThs (pack voltage high threshold)"),
                new AtomInfo(416, 4, false, 0, 1e-12, "", "NTC1_A (Steinhart-Hart A of NTC 1)"),
                new AtomInfo(420, 4, false, 0, 1e-12, "", "NTC1_B (Steinhart-Hart B of NTC 1)"),
                new AtomInfo(424, 4, false, 0, 1e-16, "", "NTC1_C (Steinhart-Hart C of NTC 1)"),
                new AtomInfo(428, 4, false, 0, 1e-12, "", "NTC2_A (Steinhart-Hart A of NTC 2)"),
                new AtomInfo(432, 4, false, 0, 1e-12, "", "NTC2_B (Steinhart-Hart B of NTC 2)"),
                new AtomInfo(436, 4, false, 0, 1e-16, "", "NTC2_C (Steinhart-Hart C of NTC 2)"),
                new AtomInfo(440, 4, false, 0, 0.01, "Ohm", "R1 (NTC 1 bias resistor)"),
                new AtomInfo(444, 4, false, 0, 0.01, "Ohm", "R2 (NTC 2 bias resistor)"),
                new AtomInfo(448, 4, false, 0, 0.01, "Ohm", "R2ROUT (internal resistor chain)"),
            };

            /// <summary>
            /// The MUXCONF registers have no flags type because they hold AuxMux codes. The ALERT
            /// and MASK registers reuse the Mem2947 bit enums. No register is listed at 0xE3.
            /// </summary>
            internal static readonly RegInfo[] RegInfos =
            {
                new RegInfo(0xE0, "STATUS", typeof(Commands), "STATUS (operation control)"),
                new RegInfo(0xE1, "TBCTRL", typeof(TBCTRL), "TBCTRL (time base: prescaler, clock source)"),
                new RegInfo(0xE2, "TBCDIV", null, "TBCDIV (time base divider)"),
                new RegInfo(0xE4, "ALERT1", typeof(Mem2947.ALERT1), "ALERT1 (alert status: currents, power 1, voltage)"),
                new RegInfo(0xE5, "ALERT2", typeof(Mem2947.ALERT2), "ALERT2 (alert status: charges 1/2, energies 1/2)"),
                new RegInfo(0xE6, "ALERT3", typeof(Mem2947.ALERT3), "ALERT3 (alert status: temperature, charge 3, energy 4)"),
                new RegInfo(0xE8, "MASK1", typeof(Mem2947.ALERT1), "MASK1 (alert mask 1)"),
                new RegInfo(0xE9, "MASK2", typeof(Mem2947.ALERT2), "MASK2 (alert mask 2)"),
                new RegInfo(0xEA, "MASK3", typeof(Mem2947.ALERT3), "MASK3 (alert mask 3)"),
                new RegInfo(0xEB, "STATUSFAST", typeof(STATUSFAST), "STATUSFAST (fast channel control)"),
                new RegInfo(0xEC, "ADCCONF", typeof(ADCCONF), "ADCCONF (slot and power configuration)"),
                new RegInfo(0xF0, "MUXCONF0", null, "MUXCONF0 (aux mux of slot 1)"),
                new RegInfo(0xF1, "MUXCONF1", null, "MUXCONF1 (aux mux of slot 2)"),
                new RegInfo(0xF2, "MUXCONF2", null, "MUXCONF2 (aux mux of power 1 in voltage mode)"),
                new RegInfo(0xF3, "MUXCONF3", null, "MUXCONF3 (aux mux of power 2 in voltage mode)"),
                new RegInfo(0xF4, "MUXFASTCONF0", null, "MUXFASTCONF0 (aux mux of the fast aux channel)"),
                new RegInfo(0xF5, "MUXFASTCONF1", null, "MUXFASTCONF1 (aux mux of the fast aux channel, 2nd)"),
                new RegInfo(0xFF, "PAGE", null, "PAGE (page select: 0 or 1)"),
            };

            /// <summary>
            /// Built from this chip's tables by the shared TableOf, so the same address holds this
            /// chip's text.
            /// </summary>
            public static string[] Description { get; } = TableOf(Atoms, RegInfos, a => a.Description, r => r.Description);

            /// <summary>
            /// Register units are empty strings. The NTC coefficients and the FIFO and status words
            /// also carry an empty unit, so an empty string alone does not mark a register.
            /// </summary>
            public static string[] AtomUnit { get; } = TableOf(Atoms, RegInfos, a => a.Unit, r => "");

            /// <summary>Generic LSB per address (sense quantities in V, V², V·s, V²·s: divide by Rsns).</summary>
            public static double[] AtomLSB { get; } = LsbTable(Atoms);
        }

        /// <summary>
        /// Fills a MemSize-long array with each atom's Lsb at its start address. Register addresses
        /// and the inner bytes of multi-byte atoms remain 0.0. For example, R1 at 440 gets 0.01, so
        /// raw 10000 is 100 Ω.
        /// </summary>
        internal static double[] LsbTable(AtomInfo[] atoms)
        {
            var t = new double[MemSize];
            foreach (var a in atoms) t[a.Addr] = a.Lsb;
            return t;
        }
    }
}
