/*
 * Builds the multimeter displays for the connected derivate, sets their units and full-scale
 * ranges from each atom's LSB, and routes the shared atom value stream onto them. The same partial
 * class also handles the about, auto-update and setup menus and the form closing with an optional
 * restart. InitMultimeter first creates the meters for the derivate in use, then walks a table of
 * meter, atom address and LSB limit to set a base unit and any hour-based units. Last, it maps
 * each atom address to a setter and subscribes `_allObservable`, marshalled onto `_context`,
 * adding the subscription to `_compDisp`, which FormMain_FormClosing disposes. The setup handler
 * writes the bus layout into `_obderen294X` and queues the port connection on the testbench
 * background worker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using OBDEREN;
using OBDEREN.Observables;
using OBDEREN.Observables.Messaging;
using OBDEREN.Controls;
using OBDEREN.Controls.Multimeter;
using OBDEREN.MixedSignalDevices;
using OBDEREN.Common.Utils;
using OBDEREN.ComInterfaces;
using OBDEREN.Testbench;
using OBDEREN.Testbench.TbOBDEREN2947_8_9;
using Phys = OBDEREN.MixedSignalDevices.OBDEREN2947_8_9.Phys;
using Mem2949 = OBDEREN.MixedSignalDevices.OBDEREN2947_8_9.Mem2949;
using OBDEREN.Controls.Console;

namespace ALVAZA
{
    public partial class FormMain : Form
    {
        /// <summary>
        /// The meters must exist before the config table below is built, because each table row
        /// copies the meter reference it sees at that moment. The setter lambdas further down
        /// capture the local variables themselves.
        /// </summary>
        void InitMultimeter()
        {
            // AddMultimeter returns a handle that GetMultimeter resolves to the Multimeter object,
            // so each meter is added to its display group and fetched in one step.
            Multimeter _voltageMultimeter = multimeterIVP0.GetMultimeter(multimeterIVP0.AddMultimeter("Voltage", true));

            // Charge, energy and time-base meters are split over the CET1 and CET2 groups. "Mean
            // Power 1 (calc.)" has no atom of its own: the TB1 handler fills it.
            Multimeter _charge1Multimeter = multimeterCET1.GetMultimeter(multimeterCET1.AddMultimeter("Charge 1", false));
            Multimeter _charge2Multimeter = multimeterCET2.GetMultimeter(multimeterCET2.AddMultimeter("Charge 2", false));
            Multimeter _energy1Multimeter = multimeterCET1.GetMultimeter(multimeterCET1.AddMultimeter("Energy 1", false));
            Multimeter _energy2Multimeter = multimeterCET2.GetMultimeter(multimeterCET2.AddMultimeter("Energy 2", false));
            Multimeter _tb1Multimeter = multimeterCET1.GetMultimeter(multimeterCET1.AddMultimeter("Time Base 1", false));
            Multimeter _tb2Multimeter = multimeterCET2.GetMultimeter(multimeterCET2.AddMultimeter("Time Base 2", false));
            Multimeter _avgP1Multimeter = multimeterCET1.GetMultimeter(multimeterCET1.AddMultimeter("Mean Power 1 (calc.)", false));

            // Chip temperature and supply voltage share the T group for every derivate.
            Multimeter _tempMultimeter = multimeterT.GetMultimeter(multimeterT.AddMultimeter("Chip temperature", true));
            Multimeter _dvccMultimeter = multimeterT.GetMultimeter(multimeterT.AddMultimeter("Supply voltage", true));

            // These locals are only assigned in the switch below. They stay null on any path that
            // doesn't assign them.
            Multimeter _currentMultimeter = null;
            Multimeter _powerMultimeter = null;

            Multimeter _current2Multimeter = null;
            Multimeter _power2Multimeter = null;
            Multimeter _charge3Multimeter = null;
            Multimeter _energy3Multimeter = null;
            Multimeter _tb4Multimeter = null;
            Multimeter _tb3Multimeter = null;

            Multimeter _slot1Multimeter = null;
            Multimeter _slot2Multimeter = null;


            // Only OBDEREN2949 creates the second current and power meters, the slots and the fast
            // meters. For other derivates these stay null, and the OBDEREN2947 table below never
            // refers to them.
            switch (_obderen294X.Derivate)
            {
                // Both helpers run before any AddMultimeter call on `multimetersFast` or
                // `multimeterSlots` in this branch.
                case OBDEREN2947_8_9.Derivates.OBDEREN2949:
                    MakeFastMultimeter();
                    MakeSlotMultimeter();

                    // OBDEREN2949 gets numbered current and power meters, "1" and "2", in the IVP0
                    // group, next to the voltage meter.
                    _currentMultimeter = multimeterIVP0.GetMultimeter(multimeterIVP0.AddMultimeter("Current 1", true));
                    _powerMultimeter = multimeterIVP0.GetMultimeter(multimeterIVP0.AddMultimeter("Power 1", true));
                    _current2Multimeter = multimeterIVP0.GetMultimeter(multimeterIVP0.AddMultimeter("Current 2", true));
                    _power2Multimeter = multimeterIVP0.GetMultimeter(multimeterIVP0.AddMultimeter("Power 2", true));
                    _charge3Multimeter = multimeterCET2.GetMultimeter(multimeterCET2.AddMultimeter("Charge 3", false));
                    _energy3Multimeter = multimeterCET2.GetMultimeter(multimeterCET2.AddMultimeter("Energy 4", false));
                    _tb3Multimeter = multimeterCET2.GetMultimeter(multimeterCET2.AddMultimeter("Time Base 3", false));
                    _tb4Multimeter = multimeterCET2.GetMultimeter(multimeterCET2.AddMultimeter("Time Base 4", false));
                    // The fast meters are assigned to fields rather than locals, so they stay
                    // reachable outside this method. The subscription set up below never writes to
                    // them.
                    _fastMultimeterI1 = multimetersFast.GetMultimeter(multimetersFast.AddMultimeter("Fast I1", false));
                    _fastMultimeterI2 = multimetersFast.GetMultimeter(multimetersFast.AddMultimeter("Fast I2", false));
                    _fastMultimeterPasV = multimetersFast.GetMultimeter(multimetersFast.AddMultimeter("Fast PasV", false));
                    _fastMultimeterAux = multimetersFast.GetMultimeter(multimetersFast.AddMultimeter("Fast Aux", false));
                    _slot1Multimeter = multimeterSlots.GetMultimeter(multimeterSlots.AddMultimeter("Slot 1", true));
                    _slot2Multimeter = multimeterSlots.GetMultimeter(multimeterSlots.AddMultimeter("Slot 2", true));
                    break;
                default:
                    // Every derivate other than OBDEREN2949 lands here, OBDEREN2948 included, and
                    // gets one unnumbered current meter and one unnumbered power meter.
                    _currentMultimeter = multimeterIVP0.GetMultimeter(multimeterIVP0.AddMultimeter("Current", true));
                    _powerMultimeter = multimeterIVP0.GetMultimeter(multimeterIVP0.AddMultimeter("Power", true));
                    break;
            }

            // Configure fractional value display and ADC conversion rates
            // For efficiency the ADC LSB are only calculated here and given to the multimeter units.

            string pasVString = string.Format("{0}({1})", _obderen294X.AtomUnit[(int)Phys.PVCC], _obderen294X.AtomUnit[(int)Phys.Temp]);
            // Each of these strings joins two atom units as "first(second)". They override the
            // unit of the slot rows and the power rows in the OBDEREN2949 table; a blank unit
            // there falls back to the atom's own unit.
            string ePString = string.Format("{0}({1})", _obderen294X.AtomUnit[(int)Phys.EPad], _obderen294X.AtomUnit[(int)Phys.PVCC]);

            // Addr, multimeter, maxLSB
            var mmConfig =
                _obderen294X.Derivate == OBDEREN2947_8_9.Derivates.OBDEREN2949
                ? new[]
                {
                    new
                    {
                        // maxLsbs turns a full-scale physical value into a whole count of LSBs,
                        // truncated by the int cast. For example, with an LSB of 2^-13, 0.125 /
                        // 2^-13 gives 1024. A value of -1 tells the loop below to take the full
                        // scale from the atom's stored width instead.
                        unit= "", mm = _currentMultimeter, addr = (int) Phys.CSrc,
                        maxLsbs = (int) (0.125 / Mem2949.AtomLSB[(int) Phys.CSrc])
                    },
                    new
                    {
                        unit= "", mm = _current2Multimeter, addr = (int) Phys.C,
                        maxLsbs = (int) (0.125 / Mem2949.AtomLSB[(int) Phys.C])
                    },
                    new
                    {
                        unit= "", mm = _voltageMultimeter, addr = (int) Phys.PasV,
                        maxLsbs = (int) (6.14 / Mem2949.AtomLSB[(int) Phys.PasV])
                    },
                    new
                    {
                        unit= pasVString, mm = _slot1Multimeter, addr = (int) Phys.Slot1,
                        maxLsbs = (int) (6.14 / Mem2949.AtomLSB[(int) Phys.Slot1])
                    },
                    new
                    {
                        unit= pasVString, mm = _slot2Multimeter, addr = (int) Phys.Slot2,
                        maxLsbs = (int) (6.14 / Mem2949.AtomLSB[(int) Phys.Slot2])
                    },
                    new
                    {
                        unit= ePString,  mm = _powerMultimeter, addr = (int) Phys.EPad,
                        maxLsbs = (int) (0.7644 / Mem2949.AtomLSB[(int) Phys.EPad])
                    },
                    new
                    {
                        unit= ePString, mm = _power2Multimeter, addr = (int) Phys.ES,
                        maxLsbs = (int) (0.7644 / Mem2949.AtomLSB[(int)Phys.ES])
                    },
                    new
                    {
                        unit= "", mm = _avgP1Multimeter, addr = (int) Phys.EPad,
                        maxLsbs = (int) (0.7644 / Mem2949.AtomLSB[(int) Phys.EPad])
                    },

                    new
                    {
                        unit= "", mm = _tempMultimeter, addr = (int) Phys.Temp,
                        maxLsbs = (int) (125.0 / Mem2949.AtomLSB[(int) Phys.Temp])
                    },
                    new
                    {
                        unit= "", mm = _dvccMultimeter, addr = (int) Phys.PVCC,
                        maxLsbs = (int) (14.0 / Mem2949.AtomLSB[(int) Phys.PVCC])
                    },
                    // When calculating max LSB for fractional values, note that fractional values have a 1.0 representation
                    new
                    {
                        unit= "", mm = _charge1Multimeter, addr = (int) Phys.Q,
                        maxLsbs = -1
                    },
                    new
                    {
                        unit= "", mm = _charge2Multimeter, addr = (int) Phys.QH,
                        maxLsbs = -1
                    },
                    new
                    {
                        unit= "", mm = _charge3Multimeter, addr = (int) Phys.Q1K,
                        maxLsbs = -1
                    },
                    new
                    {
                        unit= "", mm = _energy1Multimeter, addr = (int) Phys.EAcc,
                        maxLsbs = -1
                    },
                    new
                    {
                        unit= "", mm = _energy2Multimeter, addr = (int) Phys.EH,
                        maxLsbs = -1
                    },
                    new
                    {
                        unit= "", mm = _energy3Multimeter, addr = (int) Phys.E1K,
                        maxLsbs = -1
                    },
                    new
                    {
                        unit= "", mm = _tb1Multimeter, addr = (int) Phys.TB1,
                        maxLsbs = -1
                    },
                    new
                    {
                        unit= "", mm = _tb2Multimeter, addr = (int) Phys.TB2,
                        maxLsbs = -1
                    },
                    new
                    {
                        unit= "", mm = _tb3Multimeter, addr = (int) Phys.TB3,
                        maxLsbs = -1
                    },
                    new
                    {
                        unit= "", mm = _tb4Multimeter, addr = (int) Phys.TB4,
                        maxLsbs = -1
                    },
                    // The fast ADC targets are only for the user until the MSB/middle-MSB
                    // value m_Mem2949.Value has arrived via FIFO. The values DOUT_(I1,I2,PasA,PasV)_*
                    // are unused by the API.
                    new
                    {
                        unit= "", mm = _fastMultimeterI1, addr = (int) Phys.DeltaI1,
                        maxLsbs = (int) (0.125 / Mem2949.AtomLSB[(int) Phys.DeltaI1])
                    },
                    new
                    {
                        unit= "", mm = _fastMultimeterI2, addr = (int) Phys.DeltaI2,
                        maxLsbs = (int) (0.125 / Mem2949.AtomLSB[(int) Phys.DeltaI2])
                    },
                    new
                    {
                        unit= "", mm = _fastMultimeterPasV, addr = (int) Phys.DeltaPasV,
                        maxLsbs = (int) (6.14 / Mem2949.AtomLSB[(int) Phys.DeltaPasV])
                    },
                    new
                    {
                        unit= "", mm = _fastMultimeterAux, addr = (int) Phys.DeltaPasA,
                        maxLsbs = (int) (6.14 / Mem2949.AtomLSB[(int) Phys.DeltaPasA])
                    },
                }
                : _obderen294X.Derivate == OBDEREN2947_8_9.Derivates.OBDEREN2948
                  ? null
            // OBDEREN2947
            : new[]
            {
                    new
                    {
                        // The OBDEREN2947 rows use fixed LSB counts instead of Mem2949.AtomLSB:
                        // 125/0.294 truncates to 425 and 12/0.086 to 139. These rows have the same
                        // property names, order and types as the OBDEREN2949 rows, so both arrays
                        // share one anonymous type and the conditional expression compiles. They
                        // never name the meters that stay null for this derivate.
                        unit= "", mm = _currentMultimeter, addr = (int) Phys.CSrc,
                        maxLsbs = 10000
                    },
                    new
                    {
                        unit= "", mm = _voltageMultimeter, addr = (int) Phys.PasV,
                        maxLsbs = 10000 // ~+/- 100V
                    },
                    // maxLSB based on max(E) = FFFFFFFFDh (should never happen, and is wrong: 1 would not be lost!?)
                    new
                    {
                        unit= "", mm = _powerMultimeter, addr = (int) Phys.EPad,
                        maxLsbs = 12000
                    },
                    new
                    {
                        unit= "", mm = _avgP1Multimeter, addr = (int) Phys.EPad,
                        maxLsbs = 12000
                    },

                    new
                    {
                        unit= "", mm = _tempMultimeter, addr = (int) Phys.Temp,
                        maxLsbs = (int) (125/0.294)
                    },
                    new
                    {
                        unit= "", mm = _dvccMultimeter, addr = (int) Phys.PVCC,
                        maxLsbs = (int) (12/0.086)
                    },
                    // When calculating max LSB for fractional values, note that fractional values have a 1.0 representation
                    new
                    {
                        unit= "", mm = _charge1Multimeter, addr = (int) Phys.Q,
                        maxLsbs = -1
                    },
                    new
                    {
                        unit= "", mm = _charge2Multimeter, addr = (int) Phys.QH,
                        maxLsbs = -1
                    },
                    new
                    {
                        unit= "", mm = _energy1Multimeter, addr = (int) Phys.EAcc,
                        maxLsbs = -1
                    },
                    new
                    {
                        unit= "", mm = _energy2Multimeter, addr = (int) Phys.EH,
                        maxLsbs = -1
                    },
                    new
                    {
                        unit= "", mm = _tb1Multimeter, addr = (int) Phys.TB1,
                        maxLsbs = -1
                    },
                    new
                    {
                        unit= "", mm = _tb2Multimeter, addr = (int) Phys.TB2,
                        maxLsbs = -1
                    }
            };

            // OBDEREN2948 has no meter table. Returning here also skips the value wiring below,
            // leaving those meters without updates.
            if (mmConfig == null)
            {
                return;
            }

            // Each row is handled on its own. The mean-power row reuses the EPad address, so it
            // gets the same LSB and range as the power meter.
            foreach (var mmC in mmConfig)
            {
                // The address selects the atom in GetPhyLsb, GetAtomFormatSize and AtomUnit, so
                // every value derived here belongs to that atom.
                int addr = mmC.addr;
                // LSB of next value
                double phyLSB = _obderen294X.GetPhyLsb(addr);
                // Maximum absolute val
                double maxValAbs;

                // A positive count is scaled directly. With phyLSB 0.01, 10000 LSBs give a full
                // scale of 100.
                if (mmC.maxLsbs > 0)
                {
                    maxValAbs = mmC.maxLsbs * phyLSB;
                }
                else
                {
                    // These out variables only receive the atom's storage format. Size and
                    // signedness decide the full scale in the else branch.
                    byte size;
                    bool iBit;
                    bool isSigned;
                    bool roundOut;
                    _obderen294X.GetAtomFormatSize(addr, out size, out isSigned, out roundOut, out iBit);
                    // size is multiplied by 8 here, so it counts bytes. A signed value gives
                    // up one bit for the sign: 4 signed bytes give 31 bits, so the full scale is
                    // (2^31 - 1) LSBs.
                    int totBits = 8 * size - (isSigned ? 1 : 0);
                    // The shift is done in long, so 31 or 32 bits don't overflow int. For example,
                    // 4 unsigned bytes give 2^32 - 1 = 4294967295 LSBs times phyLSB.
                    maxValAbs = ((1L << totBits) - 1L) * phyLSB;
                }

                // A non-blank row unit wins. Otherwise the atom's own unit, looked up by address,
                // is used.
                string unit = String.IsNullOrWhiteSpace(mmC.unit) ? _obderen294X.AtomUnit[addr] : mmC.unit;

                // Base unit
                mmC.mm.SetUnit(0, unit, 1, maxValAbs, phyLSB);

                // Units that end in "s" but not "C" get hour-based alternatives: "As" yields "Ah"
                // and "mAh", and "Ws" yields "Wh" and "mWh". Both tests are case-insensitive under
                // the current culture, so a unit ending in "c" is excluded too.
                if (!unit.EndsWith("C", StringComparison.CurrentCultureIgnoreCase) && unit.EndsWith("s", StringComparison.CurrentCultureIgnoreCase))
                {
                    // From here on, phyLSB and maxValAbs are per hour, so 3600 in the base unit
                    // becomes 1. The later SetUnit calls scale up from these hour values.
                    phyLSB *= 1.0 / 3600.0;
                    maxValAbs *= 1.0 / 3600.0;

                    // The last character is cut and replaced by "h". A unit of plain "s" therefore
                    // gives "h", and "mh" is built but not used in that case.
                    string unitHour = unit.Substring(0, unit.Length - 1) + "h";
                    string unitmHour = "m" + unitHour;

                    // Plain seconds get minutes, hours and days. The minute limits are the hour
                    // values times 60 because they were already divided by 3600. Example: a full
                    // scale of 7200 s becomes 2 h, 120 min and 1/12 d.
                    if (unit == "s")
                    {
                        mmC.mm.SetUnit(1, "min", 1.0 / 60.0, maxValAbs * 60.0, phyLSB * 60.0);
                        mmC.mm.SetUnit(2, unitHour, 1.0 / 3600.0, maxValAbs, phyLSB);
                        mmC.mm.SetUnit(3, "d", 1.0 / 3600.0 / 24.0, maxValAbs / 24.0, phyLSB / 24.0);
                        // Index 0, the base unit, stays selected. This is set only for plain
                        // seconds.
                        mmC.mm.UnitFormatSelect = 0;
                    }
                    else
                    {
                        // Index 1 is milli-hour, using a factor of 1000/3600, so 3.6 As shows as 1
                        // mAh. Index 2 is the plain hour unit.
                        mmC.mm.SetUnit(1, unitmHour, 1.0 / 3600.0 * 1000.0, maxValAbs * 1000.0, phyLSB * 1000.0);
                        mmC.mm.SetUnit(2, unitHour, 1.0 / 3600.0, maxValAbs, phyLSB);
                    }
                }
            }


            // Maps an atom address to the action that writes a value, minimum or maximum into its
            // meter. Only addresses listed here ever reach a meter through the subscription below.
            Dictionary<int, Action<double>> dict = null;
            switch (_obderen294X.Derivate)
            {
                // Entries exist only for meters this derivate creates. The lambdas read the
                // captured locals when they run, not when they are created.
                case OBDEREN2947_8_9.Derivates.OBDEREN2947:
                    dict = new Dictionary<int, Action<double>>
                    {
                        {(int) Phys.CSrc, x => { _currentMultimeter.Value = x; }},
                        {(int) Phys.CSrcMin, x => { _currentMultimeter.Min = x; }},
                        {(int) Phys.CSrcMax, x => { _currentMultimeter.Max = x; }},

                        {(int) Phys.PasV, x => { _voltageMultimeter.Value = x; }},
                        {(int) Phys.PasVMin, x => { _voltageMultimeter.Min = x; }},
                        {(int) Phys.PasVMax, x => { _voltageMultimeter.Max = x; }},

                        {(int) Phys.EPad, x => { _powerMultimeter.Value = x; }},
                        {(int) Phys.EPadMin, x => { _powerMultimeter.Min = x; }},
                        {(int) Phys.EPadMax, x => { _powerMultimeter.Max = x; }},

                        {(int) Phys.Temp, x => { _tempMultimeter.Value = x; }},
                        {(int) Phys.TempMin, x => { _tempMultimeter.Min = x; }},
                        {(int) Phys.TempMax, x => { _tempMultimeter.Max = x; }},

                        {(int) Phys.PVCC, x => { _dvccMultimeter.Value = x; }},
                        {(int) Phys.PVCCMin, x => { _dvccMultimeter.Min = x; }},
                        {(int) Phys.PVCCMax, x => { _dvccMultimeter.Max = x; }},

                        {(int) Phys.Q, x => { _charge1Multimeter.Value = x; }},
                        {(int) Phys.QH, x => { _charge2Multimeter.Value = x; }},

                        {(int) Phys.EAcc, x => { _energy1Multimeter.Value = x; }},
                        {(int) Phys.EH, x => { _energy2Multimeter.Value = x; }},

                        {(int) Phys.TB1, x =>
                                            {
                                                // Besides showing the time base, this sets mean
                                                // power to the energy meter's current Value divided
                                                // by the time base. The result depends on which EAcc
                                                // value arrived last. The guard skips time bases
                                                // with an absolute value up to 0.1, which also
                                                // avoids dividing by zero. Example: an energy of 360
                                                // and a TB1 of 3600 give 0.1.
                                                _tb1Multimeter.Value = x;
                                                if (Math.Abs(x) > 0.1)
                                                {
                                                    _avgP1Multimeter.Value = _energy1Multimeter.Value / x;
                                                }
                                            }
                        },
                        {(int) Phys.TB2, x => { _tb2Multimeter.Value = x; }},
                    };
                    // OBDEREN2948 has no case, so dict stays null there. That derivate has already
                    // returned above.
                    break;

                // Adds entries for the second current and power channel, both slots, charge and
                // energy 3, and TB3/TB4. The fast meters have no entries, so this subscription
                // never sets them.
                case OBDEREN2947_8_9.Derivates.OBDEREN2949:
                    dict = new Dictionary<int, Action<double>>
                    {
                        {(int) Phys.CSrc, x => { _currentMultimeter.Value = x; }},
                        {(int) Phys.CSrcMin, x => { _currentMultimeter.Min = x; }},
                        {(int) Phys.CSrcMax, x => { _currentMultimeter.Max = x; }},

                        {(int) Phys.C, x => { _current2Multimeter.Value = x; }},
                        {(int) Phys.CMin, x => { _current2Multimeter.Min = x; }},
                        {(int) Phys.CMax, x => { _current2Multimeter.Max = x; }},

                        {(int) Phys.PasV, x => { _voltageMultimeter.Value = x; }},
                        {(int) Phys.PasVMin, x => { _voltageMultimeter.Min = x; }},
                        {(int) Phys.PasVMax, x => { _voltageMultimeter.Max = x; }},

                        {(int) Phys.Slot1, x => { _slot1Multimeter.Value = x; }},
                        {(int) Phys.Slot1Min, x => { _slot1Multimeter.Min = x; }},
                        {(int) Phys.Slot1Max, x => { _slot1Multimeter.Max = x; }},

                        {(int) Phys.Slot2, x => { _slot2Multimeter.Value = x; }},
                        {(int) Phys.Slot2Min, x => { _slot2Multimeter.Min = x; }},
                        {(int) Phys.Slot2Max, x => { _slot2Multimeter.Max = x; }},

                        {(int) Phys.EPad, x => { _powerMultimeter.Value = x; }},
                        {(int) Phys.EPadMin, x => { _powerMultimeter.Min = x; }},
                        {(int) Phys.EPadMax, x => { _powerMultimeter.Max = x; }},

                        {(int) Phys.ES, x => { _power2Multimeter.Value = x; }},
                        {(int) Phys.ESMin, x => { _power2Multimeter.Min = x; }},
                        {(int) Phys.ESMax, x => { _power2Multimeter.Max = x; }},

                        {(int) Phys.Temp, x => { _tempMultimeter.Value = x; }},
                        {(int) Phys.TempMin, x => { _tempMultimeter.Min = x; }},
                        {(int) Phys.TempMax, x => { _tempMultimeter.Max = x; }},

                        {(int) Phys.PVCC, x => { _dvccMultimeter.Value = x; }},
                        {(int) Phys.PVCCMin, x => { _dvccMultimeter.Min = x; }},
                        {(int) Phys.PVCCMax, x => { _dvccMultimeter.Max = x; }},

                        {(int) Phys.Q, x => { _charge1Multimeter.Value = x; }},
                        {(int) Phys.QH, x => { _charge2Multimeter.Value = x; }},
                        {(int) Phys.Q1K, x => { _charge3Multimeter.Value = x; }},

                        {(int) Phys.EAcc, x => { _energy1Multimeter.Value = x; }},
                        {(int) Phys.EH, x => { _energy2Multimeter.Value = x; }},
                        {(int) Phys.E1K, x => { _energy3Multimeter.Value = x; }},

                        {(int) Phys.TB1, x =>
                                            {
                                                // Same mean-power rule as for OBDEREN2947: the
                                                // energy meter's current Value divided by TB1,
                                                // skipped when the absolute value of TB1 is 0.1 or
                                                // less.
                                                _tb1Multimeter.Value = x;
                                                if (Math.Abs(x) > 0.1)
                                                {
                                                    _avgP1Multimeter.Value = _energy1Multimeter.Value / x;
                                                }
                                            }
                        },
                        {(int) Phys.TB2, x => { _tb2Multimeter.Value = x; }},
                        {(int) Phys.TB3, x => { _tb3Multimeter.Value = x; }},
                        {(int) Phys.TB4, x => { _tb4Multimeter.Value = x; }},
                    };
                    break;
            }


            // Selection and filtering run on whatever thread `_allObservable` emits on. ObserveOn
            // moves only the meter writes onto `_context`. Subscribe then calls the stored setter
            // with the value cast to double.
            var subscription =
                _allObservable
                .Select(obsval =>
                    {
                        // Only atom values whose name is in the dictionary for this derivate reach
                        // the UI. Everything else becomes null and is filtered out below. For
                        // OBDEREN2948 this method has already returned, so dict is never used while
                        // null.
                        if (obsval.NameType == _obderen294X.tAtomValues && dict.TryGetValue((int)obsval.OName, out var a))
                        {
                            // Tag carries the setter and Obj carries the observed value. The
                            // Subscribe call below reads them in that order.
                            return new ObjectContainer<Action<double>, BaseObsVal>(a, obsval);
                        }
                        return null;
                    })
                   .Where(x => x != null)
                   .Select(x => x)
                   .ObserveOn(_context)
                   .Subscribe
                   (
                       x => x.Tag((double)x.Obj.OVal)
                   );
            // Adding the subscription to `_compDisp` ties its lifetime to the form. Disposing
            // `_compDisp` on closing stops all further meter updates.
            _compDisp.Add(subscription);
        }

        #region Methods

        #region config
        /// <summary>
        /// The clock assignment and the SetTbc call run as one queued item on the background
        /// worker, with the clock set first. This method returns true as soon as the work is
        /// queued. The result of _obderen294X.SetTbc goes to EnqueueRun, not to the caller.
        /// </summary>
        private bool SetTbc(byte div, byte pre, double clock)
        {
            _testbench.BackgrWorker.EnqueueRun(() =>
            {
                _obderen294X.ExternalClock = clock;
                return _obderen294X.SetTbc(div, pre);
            });
            return true;
        }

        #endregion

        #endregion

        #region Interface events

        #region event handlers

        #region menu

        /// <summary>
        /// The expert-disable button is shown only when an expert console exists and expert mode is
        /// on. OK enables expert mode, but only if the hidden selection passes
        /// CheckExtendedModeEnableString. Yes disables it, and any other dialog result changes
        /// nothing.
        /// </summary>
        private void MenuItemAbout_Click(object sender, EventArgs e)
        {
            _infoBox.ExpertDisableBtnVisible = _expertConsole != null && _expertConsole.ExpertEnabled;
            _infoBox.FixedWidthFont = false;

            switch (_infoBox.ShowDialog())
            {
                case DialogResult.OK:
                    if (CheckExtendedModeEnableString(_infoBox.HiddenSelection))
                    {
                        EnableExpert(true,true);
                    }
                    break;
                case DialogResult.Yes:
                    DisableExpert();
                    break;
            }
        }

        #endregion

        #endregion

        /// <summary>
        /// Together, these three handlers keep the auto-update dropdown open while it is being
        /// edited. Opening allows a close, a mouse-down on chosen items withdraws that permission,
        /// and the Closing handler enforces it.
        /// </summary>
        private void autoUpdateToolStripMenuItem_DropDownOpening(object sender, EventArgs e)
        {
            _autoUpdateMenuAllowClose = true;
        }

        /// <summary>
        /// Clearing the flag makes the next Closing event cancel, so clicking into the dropdown's
        /// controls doesn't close it.
        /// </summary>
        private void autoUpdateMenuPreventClosing_MouseDown(object sender, MouseEventArgs e)
        {
            _autoUpdateMenuAllowClose = false;
        }

        /// <summary>
        /// Every close attempt first re-parses the update time. An invalid time cancels the close,
        /// shows the allowed range and leaves the flag cleared. A valid time goes on to the
        /// fast-mode settings and, if closing is allowed, to AutoUpdate.
        /// </summary>
        private void autoUpdateMenuDropDowns_Closing(object sender, ToolStripDropDownClosingEventArgs e)
        {
            e.Cancel = !_autoUpdateMenuAllowClose;
            if (!UpdateTimeParse())
            {
                e.Cancel = true;
                MessageBox.Show(this,
                    "Update time isn't valid, allowed range is " + AutoUpdateTimeMin + " s to "
                    + AutoUpdateTimeMax + " s", "Update time error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                _autoUpdateMenuAllowClose = false;
                return;
            }
            else
            {
                if (_obderen294X.Derivate == OBDEREN2947_8_9.Derivates.OBDEREN2949)
                {
                    // Update fast mode settings
                    {
                        int n;
                        // Any text that int.TryParse accepts is stored. Other text is replaced by
                        // the last stored count, so the box always shows the value in use.
                        if (int.TryParse(toolStripTextBoxNum.Text, out n))
                        {
                            _fifoReadsPerSlowChannel = n;
                        }
                        else
                        {
                            toolStripTextBoxNum.Text = _fifoReadsPerSlowChannel.ToString();
                        }
                    }
                    // The count is written to the device object on every valid close attempt, even
                    // when it is unchanged.
                    _obderen294X.FifoReadsPerSlowChannel = _fifoReadsPerSlowChannel;
                }
            }

            // AutoUpdate runs only when the close actually goes ahead. It takes the current state
            // of the enable item.
            if (_autoUpdateMenuAllowClose)
            {
                AutoUpdate(enableToolStripMenuItem.Checked);
            }
            // The flag is reset on every path that reaches here, so the next close attempt is
            // allowed unless a mouse-down clears it again.
            _autoUpdateMenuAllowClose = true;
        }

        /// <summary>
        /// Enter, char 13, fires the text box's click handlers. Other keys pass through, and
        /// senders that are not a ToolStripTextBox are ignored.
        /// </summary>
        private void toolStripTextBox_KeyPress(object sender, KeyPressEventArgs e)
        {
            ToolStripTextBox textBox = sender as ToolStripTextBox;
            if (textBox == null) return;
            if (e.KeyChar == (char)13)
                textBox.PerformClick();
        }

        #region device-depending menu events

        /// <summary>
        /// The calculator form is built once, using the device's CalcPreDiv, and then reused. Show
        /// opens it modeless, with this form as owner.
        /// </summary>
        private void tBCCalculatorToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (_tbcForm == null)
                _tbcForm = new TBCForm(_obderen294X.CalcPreDiv);
            _tbcForm.Show(this);
        }



        #endregion

        /// <summary>
        /// The setup form is built once, and the controls it removes stay removed for the life of
        /// the process. Each time it opens, its fields are filled from the current bus settings. OK
        /// writes them back, picks the payload generator, and starts a new connection while a
        /// progress dialog is shown.
        /// </summary>
        private void setupToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (_setupForm == null)
            {
                _setupForm = new SetupForm();
                // The form is built once. OBDEREN2947 loses the daisy-chain controls, and the other
                // derivates lose the serial interface controls.
                if (_obderen294X.Derivate != OBDEREN2947_8_9.Derivates.OBDEREN2947)
                {
                    _setupForm.RemoveSerialIFCtrls();
                }
                else
                {
                    _setupForm.RemoveDaisyChain();
                }
            }
            _setupForm.StartPosition = FormStartPosition.CenterParent;
            _setupForm.CsLine = _testbench.ComB.CsLine;
            _setupForm.CellMonitorCount = _obderen294X.IsoDaisyChainLength68xx;
            _setupForm.CellsPerMonitor = _obderen294X.CellMonitorCellCount;
            _setupForm.BusTopologyParallel = !_obderen294X.Obderen2949OnTopOfIsoDaisyChain;
            if (_setupForm.ShowDialog(this) == DialogResult.OK)
            {
                byte monitorCount = _setupForm.CellMonitorCount;
                _testbench.ComB.CsLine = _setupForm.CsLine;
                int cellsPerMonitor = _setupForm.CellsPerMonitor;
                bool parallel = _setupForm.BusTopologyParallel;
                _obderen294X.Obderen2949OnTopOfIsoDaisyChain = !parallel;
                _obderen294X.IsoDaisyChainLength68xx = monitorCount;
                _obderen294X.CellMonitorCellCount = cellsPerMonitor;
                // Serial topology with at least one monitor uses the indirect payload generator.
                // Every other case uses the direct one and forces the on-top flag to false. For
                // example, non-parallel with 0 monitors ends up as parallel.
                if (!parallel && monitorCount != 0)
                {
                    _obderen294X.ConfigurePayloadGeneratorIndirect(0, true, true, 0);

                }
                else
                {
                    _obderen294X.Obderen2949OnTopOfIsoDaisyChain = false;
                    _obderen294X.ConfigurePayloadGeneratorDirect(15, 0);
                }

                // The cast yields null for other adapter types, so the wake-up setting applies
                // only to ComDC590.
                ComDC590 dc = _testbench.ComB as ComDC590;
                if (dc != null)
                {
                    // For this adapter type, the wake-up burst count follows the chain length
                    // including the OBDEREN2949, so every device in the chain gets woken.
                    dc.WakeupBurstCount = _obderen294X.IsoDaisyChainLengthInclOBDEREN2949;
                }
                // Pending work is dropped and the cancel flag is cleared before the connect is
                // queued. Otherwise a stale cancel could abort the new connection straight away.
                _testbench.BackgrWorker.ClearQueueCancelAsync();
                _progressDialogConnect.IsCancellationPending = false;

                _testbench.BackgrWorker.EnqueueActionRun(() =>
                    {
                        // With auto-detect on, an empty string is passed instead of the chosen
                        // port.
                        ConnectComPort(_setupForm.AutoDetectComPort?"":_setupForm.Comport,_setupForm.Eser, _setupForm.SlaveAddress
                        );
                    });

                // The cell-monitor meters and plots are added here, on the calling thread, while
                // the connect is still queued or running.
                if (monitorCount > 0)
                {
                    CellMonitorAddMultimeters();
                    CellMonitorAddPlots();
                }
                // ShowDialog blocks until the progress dialog closes. The cancel check after it
                // then sees the user's choice.
                _progressDialogConnect.ShowDialog(this);

                if (_progressDialogConnect.IsCancellationPending)
                {
                    _testbench.BackgrWorker.ClearQueueCancelAsync();
                }
            }
        }

        /// <summary> Hide instead of closing while an owner exists</summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // An owned form only hides, unless its owner is closing. Any earlier Cancel value is
            // overwritten. base.OnFormClosing then raises FormClosing, so FormMain_FormClosing
            // sees the cancel and returns early.
            e.Cancel = Owner != null && e.CloseReason != CloseReason.FormOwnerClosing;
            if (e.Cancel)
            {
                Hide();
            }
            base.OnFormClosing(e);
        }


        /// <summary>
        /// The worker queue is cleared on every close request, hidden or not. After a synchronous
        /// wait of up to 1000 ms, an async clear follows. Only a close that goes ahead cleans up
        /// the console files, disposes the subscriptions and the testbench, and may start a new
        /// instance.
        /// </summary>
        private void FormMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            _testbench.BackgrWorker.ClearQueueCancelSync(TimeSpan.FromMilliseconds(1000));
            _testbench.BackgrWorker.ClearQueueCancelAsync();
            if (e.Cancel)
            {
                return;
            }


            if (_expertConsole != null)
            {
                // Cleanup tmeporary console logging
                _expertConsole.FileCleanUp(true, true);
            }
            // Dispose observables
            if (_compDisp != null)
                _compDisp.Dispose();
            // The queue is cleared once more right before the testbench is disposed.
            _testbench.BackgrWorker.ClearQueueCancelAsync();
            _testbench.Dispose();

            // Restart application to restart background-worker threads and clear observables
            if (_restartArgs != null)
            {
                // The raw command line still holds the program itself. It is stripped in three
                // forms: quoted full path, bare full path and file name. Example: "C:\a\b.exe" -x
                // leaves " -x".
                string executablePath = Application.ExecutablePath;
                string executableFile = System.IO.Path.GetFileName(executablePath);

                string commandLine = Environment.CommandLine;
                commandLine = commandLine.Replace("\"" + executablePath + "\"", "");
                commandLine = commandLine.Replace(executablePath, "");
                commandLine = commandLine.Replace(executableFile, "");

                // GetCommandLineArgs returns arguments with their quotes removed. The raw command
                // line may still hold the quoted form, which is why both forms are built below.
                var args = Environment.GetCommandLineArgs();
                foreach (var restartArg in _restartArgs)
                {
                    // remove previous duplicates
                    string tbTag = restartArg.Tag;
                    string newVal = restartArg.Obj;
                    // The first argument starting with the tag, ignoring case, is the old value.
                    // For tag "port" and argument "port=X", withTag is port="X", and both port="X"
                    // and port=X are removed.
                    string commandLineTag = args.Where(a => a.StartsWith(tbTag, StringComparison.OrdinalIgnoreCase)).ToArray().FirstOrDefault();
                    if (!string.IsNullOrWhiteSpace(commandLineTag))
                    {
                        string withTag = commandLineTag.Replace(tbTag + "=", tbTag + "=\"") + "\"";
                        commandLine = commandLine.Replace(withTag, "");
                        commandLine = commandLine.Replace(commandLineTag, "");
                    }
                    // The new value is appended whether or not an old one was found. With several
                    // restart arguments, each is handled in turn on the same string.
                    commandLine = commandLine.Trim() + " " + newVal.Trim();

                }
                // The new instance starts while this one keeps closing, after its worker queue and
                // testbench have been disposed.
                System.Diagnostics.Process.Start(executablePath, commandLine);
            }
        }

        #endregion
    }
}
