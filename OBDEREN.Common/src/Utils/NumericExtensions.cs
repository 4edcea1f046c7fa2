/*
 * Inclusive range checks, stepped integer sequences and random numbers drawn from a single shared
 * generator.
 */
using System;
using System.Collections.Generic;

namespace OBDEREN.Common.Utils
{
    public static class NumericExtensions
    {
        /// <summary>
        /// One Random for the whole process; every draw locks it because Random is not safe for
        /// concurrent use.
        /// </summary>
        private static readonly Random Rnd = new Random();

        /// <summary>Inclusive at both ends.</summary>
        public static bool IsBetweenII(this int v, int min, int max) => v >= min && v <= max;

        /// <summary>Inclusive at both ends.</summary>
        public static bool IsBetweenII(this double v, double min, double max) => v >= min && v <= max;

        /// <summary>start, start + step, ... up to and including end.</summary>
        public static int[] GenArray(int start, int step, int end)
        {
            var ret = new List<int>();
            // The sign of the step picks the stop test: GenArray(0, 5, 12) gives 0, 5, 10, and
            // GenArray(10, -3, 1) gives 10, 7, 4, 1.
            for (var i = start; step > 0 ? i <= end : i >= end; i += step)
                ret.Add(i);
            return ret.ToArray();
        }

        /// <summary>Random integer, min inclusive, max exclusive.</summary>
        public static int RandIntIE(int min, int maxExclusive)
        {
            lock (Rnd) return Rnd.Next(min, maxExclusive);
        }

        public static double RandDouble(double min, double max)
        {
            // The result lies in [min, max), because NextDouble stays below 1.
            lock (Rnd) return min + Rnd.NextDouble() * (max - min);
        }

        /// <summary>
        /// Draws 0 or 1, each with an even chance.
        /// </summary>
        public static bool RandBool() => RandIntIE(0, 2) == 1;
    }
}
