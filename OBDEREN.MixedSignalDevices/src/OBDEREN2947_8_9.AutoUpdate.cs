using System;
using System.Collections.Generic;
using System.Linq;

namespace OBDEREN.MixedSignalDevices
{
    public partial class OBDEREN2947_8_9
    {
        /// <summary>
        /// What AutoUpdate reads. AAAA: every group (OBDEREN2947/8), all fast channels
        /// (OBDEREN2949); FastXxx: one fast channel; N1: the cell monitors of the isoSPI chain.
        /// </summary>
        public enum AutoUpdateGroups
        {
            AAAA, FastI1, FastI2, FastPasV, FastAux, Ivpt, Ec, MinMax, Thresholds, Registers, N1,
        }

        private static readonly AutoUpdateGroups[] FastGroups =
            { AutoUpdateGroups.AAAA, AutoUpdateGroups.FastI1, AutoUpdateGroups.FastI2, AutoUpdateGroups.FastPasV, AutoUpdateGroups.FastAux };

        private readonly HashSet<AutoUpdateGroups> _autoUpdateEnabled = new HashSet<AutoUpdateGroups>();
        private int _autoUpdateCycle;

        /// <summary>The derivate's groups with their menu text.</summary>
        public IEnumerable<KeyValuePair<AutoUpdateGroups, string>> AutoUpdateGroupsEnum
        {
            get
            {
                var groups = Derivate == Derivates.OBDEREN2949
                    ? new[] { AutoUpdateGroups.AAAA, AutoUpdateGroups.FastI1, AutoUpdateGroups.FastI2, AutoUpdateGroups.FastPasV, AutoUpdateGroups.FastAux,
                              AutoUpdateGroups.Ivpt, AutoUpdateGroups.Ec, AutoUpdateGroups.MinMax, AutoUpdateGroups.Thresholds, AutoUpdateGroups.Registers, AutoUpdateGroups.N1 }
                    : new[] { AutoUpdateGroups.AAAA, AutoUpdateGroups.Ivpt, AutoUpdateGroups.Ec, AutoUpdateGroups.MinMax, AutoUpdateGroups.Thresholds, AutoUpdateGroups.Registers };
                return groups.Select(g => new KeyValuePair<AutoUpdateGroups, string>(g, GetAutoUpdateGroupName(g))).ToList();
            }
        }

        public string GetAutoUpdateGroupName(AutoUpdateGroups group)
        {
            bool is49 = Derivate == Derivates.OBDEREN2949;
            switch (group)
            {
                case AutoUpdateGroups.AAAA: return is49 ? "Fast FIFO all" : "All";
                case AutoUpdateGroups.FastI1: return "Fast I1";
                case AutoUpdateGroups.FastI2: return "Fast I2";
                case AutoUpdateGroups.FastPasV: return "Fast PasV";
                case AutoUpdateGroups.FastAux: return "Fast Aux";
                case AutoUpdateGroups.Ivpt: return is49 ? "Currents, voltage, powers, slots, temperature" : "Current, voltage, power, temperature";
                case AutoUpdateGroups.Ec: return "Charge, energy, time";
                case AutoUpdateGroups.MinMax: return "Min/Max";
                case AutoUpdateGroups.Thresholds: return is49 ? "Thresholds, NTC/Rsns parameters" : "Thresholds";
                case AutoUpdateGroups.Registers: return "Status/control registers";
                case AutoUpdateGroups.N1: return "Cell monitors";
            }

            return group.ToString();
        }

        public void AutoUpdateChange(AutoUpdateGroups group, bool enable)
        {
            // Adding a group that is already enabled, or removing one that is not, changes
            // nothing.
            lock (_autoUpdateEnabled)
            {
                if (enable) _autoUpdateEnabled.Add(group);
                else _autoUpdateEnabled.Remove(group);
            }
        }

        public AutoUpdateGroups AutoUpdateDefaultGroup => AutoUpdateGroups.Ivpt;

        /// <summary>FIFO samples one auto update reads at most (FormMain: poll period / sample period).</summary>
        public int AutoUpdateDefaultFifoReadSamples { private get; set; } = 1000;

        /// <summary>While fast groups run, the slow groups are read only every n-th auto update.</summary>
        public int FifoReadsPerSlowChannel { get; set; } = 1;

        /// <summary>
        /// One auto update: reads and publishes the enabled groups. The worker repeats it.
        /// </summary>
        public bool AutoUpdate()
        {
            AutoUpdateGroups[] groups;
            // The set is copied under the lock, so AutoUpdateChange on another thread cannot alter
            // it while this call iterates.
            lock (_autoUpdateEnabled) groups = _autoUpdateEnabled.ToArray();
            bool is49 = Derivate == Derivates.OBDEREN2949;
            // Only OBDEREN2949 has fast groups. On OBDEREN2947/8, AAAA stays in the slow loop and
            // runs ReadAll.
            var fast = is49 ? groups.Where(g => FastGroups.Contains(g)).ToArray() : new AutoUpdateGroups[0];
            // With no fast group, the slow groups run on every call and the counter is not
            // advanced, because || short-circuits. Otherwise they run on every n-th call, so n = 4
            // reads them on calls 0, 4, 8 and so on. Math.Max keeps a zero or negative setting
            // from dividing by zero.
            bool slowDue = fast.Length == 0 || _autoUpdateCycle++ % Math.Max(1, FifoReadsPerSlowChannel) == 0;

            bool ok = true;
            // &= on bool evaluates both sides, so a failing group does not stop the others, and
            // the result is false if any group failed.
            if (fast.Length > 0) ok &= ReadFast(fast);
            if (!slowDue) return ok;
            foreach (var g in groups.Where(g => !fast.Contains(g)))
            {
                if (g == AutoUpdateGroups.AAAA) ok &= ReadAll();
                else ok &= ReadGroup(g);
            }

            return ok;
        }

        /// <summary>Reads every slow group once (not the fast channels or the cell monitors).</summary>
        protected bool ReadAll()
        {
            bool ok = true;
            foreach (var g in new[] { AutoUpdateGroups.Registers, AutoUpdateGroups.Ivpt, AutoUpdateGroups.Ec, AutoUpdateGroups.MinMax, AutoUpdateGroups.Thresholds })
                ok &= ReadGroup(g);
            return ok;
        }

        protected bool ReadGroup(AutoUpdateGroups group)
        {
            bool is49 = Derivate == Derivates.OBDEREN2949;
            switch (group)
            {
                case AutoUpdateGroups.Registers:
                    // 22 bytes cover 0xE0..0xF5, through MUXFASTCONF1. 11 bytes cover 0xE0..0xEA,
                    // through MASK3.
                    return is49 ? ReadBlock(0xE0, 22) : ReadBlock(0xE0, 11);
                case AutoUpdateGroups.Ivpt:
                    // 24 bytes end at 167 with VCC. The 32 bytes read on OBDEREN2949 reach 175,
                    // past POWER2 at 172..174.
                    if (!is49) return ReadBlock(144, 24);
                    if (!ReadBlock(144, 32)) return false;
                    PublishValue(Mem2949.SpecialRegs.P1, DecodeRaw(_regCache, 147, 3, true));
                    PublishValue(Mem2949.SpecialRegs.P2, DecodeRaw(_regCache, 172, 3, true));
                    PublishValue(Mem2949.SpecialRegs.T1, DecodeRaw(_regCache, 168, 2, true));
                    PublishValue(Mem2949.SpecialRegs.T2, DecodeRaw(_regCache, 170, 2, true));
                    return true;
                case AutoUpdateGroups.Ec:
                    // 52 bytes end at 51 with Time4; 32 bytes end at 31 with BL2.
                    return ReadBlock(0, is49 ? 52 : 32);
                case AutoUpdateGroups.MinMax:
                    // 44 bytes end at 107 with P2Max; 28 bytes end at 91 with MaxDieThresh.
                    return ReadBlock(64, is49 ? 44 : 28);
                case AutoUpdateGroups.Thresholds:
                    // The single & reads every block even after a failure. 92 bytes end at 347
                    // (E4Ths), 36 at 451 (R2ROUT), and 60 at 315 (E2Ths).
                    return is49
                        ? ReadBlock(256, 92) & ReadBlock(384, 24) & ReadBlock(416, 36)
                        : ReadBlock(256, 60) & ReadBlock(384, 24);
                case AutoUpdateGroups.N1:
                    // On OBDEREN2947/8, nothing is read and the group counts as success.
                    return !is49 || ReadCellMonitors();
            }

            return true;
        }
    }
}
