using System;
using System.Linq;
using System.Text;

namespace OBDEREN.MixedSignalDevices
{
    public partial class OBDEREN2947_8_9
    {
        private string AtomName(int addr)
        {
            var n = Enum.IsDefined(tAtomValues, addr) ? Enum.GetName(tAtomValues, addr) : null;
            var r = Enum.IsDefined(tAtomRegs, addr) ? Enum.GetName(tAtomRegs, addr) : null;
            // An address can name both an atom value and a register. The value name stands alone
            // when there is no register name or both match, "value/register" is used when they
            // differ, and null only when neither enum defines the address.
            return n == null ? r : r == null || r == n ? n : n + "/" + r;
        }

        private string LsbTableText(string title, Func<AtomInfo, bool> which, Func<AtomInfo, double> lsb, Func<AtomInfo, string> unit)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"{title} ({Derivate})");
            sb.AppendLine("Addr  Name                          Bytes Signed Frac  LSB           Unit");
            // Rows follow the order of _atoms; which only filters them.
            foreach (var a in _atoms.Where(which))
                sb.AppendLine($"{a.Addr,4}  {AtomName(a.Addr),-30}{a.Size,5} {(a.Signed ? "yes" : "no"),-6}{a.FracBits,5}  {lsb(a),-14:G6}{unit(a)}");
            return sb.ToString();
        }

        /// <summary>LSB of every atom as the device converts it now.</summary>
        public string ReportLSBs() => LsbTableText("LSBs", a => true, a => _lsb[a.Addr], a => _atomUnit[a.Addr]);

        /// <summary>LSBs of the map itself (OBDEREN2949 sense quantities in V, V², V·s, V²·s, before the shunt).</summary>
        public string ReportLSBsGeneric() => LsbTableText("LSBs generic", a => true, a => a.Lsb,
            a => !a.PerOhm ? a.Unit : a.Unit == "A" ? "V" : a.Unit == "W" ? "V²" : a.Unit == "As" ? "Vs" : "V²s");

        /// <summary>The LSBs that depend on the shunt or ADCCONF, with their present values.</summary>
        public string ReportLSBsVariable()
        {
            // Only OBDEREN2949 has LSBs that move, so every other derivate gets a single line.
            if (Derivate != Derivates.OBDEREN2949) return $"LSBs variable ({Derivate}): none, every LSB is fixed." + Environment.NewLine;
            return LsbTableText($"LSBs variable, Rsns = {_rsns:G6} Ohm, ADCCONF = {(Mem2949.ADCCONF)_regCache[RegAdcconf]}",
                a => a.PerOhm || _lsb[a.Addr] != a.Lsb || _atomUnit[a.Addr] != a.Unit, a => _lsb[a.Addr], a => _atomUnit[a.Addr]);
        }

        /// <summary>Byte registers with their last known value.</summary>
        public string ReportRegisters()
        {
            var sb = new StringBuilder();
            sb.AppendLine($"Registers ({Derivate})");
            foreach (var r in _regs)
            {
                byte v = _regCache[r.Addr];
                // The "G" format names the set flags, and the cached byte is widened to int for
                // it.
                var flags = r.Flags == null ? "" : " " + Enum.Format(r.Flags, (int)v, "G");
                sb.AppendLine($"0x{r.Addr:X2}  {r.Name,-13} 0x{v:X2}{flags}  {r.Description}");
            }

            return sb.ToString();
        }

        /// <summary>Bits of every register that has a flag enum.</summary>
        public string ReportBitMasks()
        {
            var sb = new StringBuilder();
            sb.AppendLine($"Bit masks ({Derivate})");
            foreach (var r in _regs.Where(x => x.Flags != null))
            {
                sb.AppendLine($"0x{r.Addr:X2}  {r.Name}");
                // The zero member names no bit and is left out.
                foreach (var v in Enum.GetValues(r.Flags).Cast<object>().Where(v => (int)v != 0))
                    sb.AppendLine($"      0x{(int)v:X2}  {v}");
            }

            return sb.ToString();
        }
    }
}
