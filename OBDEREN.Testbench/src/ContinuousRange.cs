using System;
using System.Globalization;
using OBDEREN.Common.Utils;

namespace OBDEREN.Testbench
{
    /// <summary>
    /// One interval of a continuous random quantity. A random list (TbBase.RandInit) over an
    /// array of ranges draws one range after the other without repetition, and RandGet (so RandGetDouble)
    /// draws a value inside the range drawn, so every part of the span gets covered.
    /// </summary>
    public class ContinuousRange
    {
        public double Min { get; }
        public double Max { get; }

        /// <summary>Values drawn are rounded to a multiple of Resolution (0: not rounded).</summary>
        public double Resolution { get; }

        public ContinuousRange(double min, double max, double resolution)
        {
            Min = Math.Min(min, max);
            Max = Math.Max(min, max);
            Resolution = resolution;
        }

        /// <summary>
        /// Splits min..max into bins equal ranges (one when bins &lt; 2); resolution rounds the
        /// values drawn (0: continuous). E.g. InitRange(4.5, 15, 0, 10) gives ten ranges 1.05 wide
        /// with unrounded values.
        /// </summary>
        public static ContinuousRange[] InitRange(double min, double max, double resolution, int bins)
        {
            if (bins < 2) bins = 1;
            var ret = new ContinuousRange[bins];
            var w = (max - min) / bins;
            for (var i = 0; i < bins; i++)
                ret[i] = new ContinuousRange(min + i * w, i == bins - 1 ? max : min + (i + 1) * w, resolution);
            return ret;
        }

        /// <summary>A random value inside the range (rounded to Resolution, kept inside the range).</summary>
        public double Draw()
        {
            var v = NumericExtensions.RandDouble(Min, Max);
            if (Resolution <= 0) return v;
            v = Math.Round(v / Resolution) * Resolution;
            return Math.Max(Min, Math.Min(Max, v));
        }

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "[{0:G4}..{1:G4}]", Min, Max);
    }
}
