/*
 * Stateless helpers for doubles that clamp, normalise to 0..1, blend and raise to a power.
 */
using System;

namespace EVLEREN.Core.Math
{
    public static class CodecMath
    {
        /// <summary>
        /// A NaN input fails both comparisons and is returned unchanged as NaN.
        /// </summary>
        public static double Clamp01(double v)
        {
            if (v <= 0.0) return 0.0;
            if (v >= 1.0) return 1.0;
            return v;
        }

        public static double ClampRange(double v, double lo, double hi)
        {
            if (v <= lo) return lo;
            if (v >= hi) return hi;
            return v;
        }

        /// <summary>
        /// An empty or inverted range yields 0. Worked example: v = 15, lo = 10, hi = 20 gives
        /// (15-10)/(20-10) = 0.5.
        /// </summary>
        public static double NormalizeRange(double v, double lo, double hi)
        {
            if (hi <= lo) return 0.0;
            return Clamp01((v - lo) / (hi - lo));
        }

        /// <summary>
        /// Alpha is clamped to 0..1 first. Worked example: prev = 0, next = 1, alpha = 0.25 gives
        /// 0.25, and alpha = 2 is treated as 1, which gives next.
        /// </summary>
        public static double Smooth(double prev, double next, double alpha)
        {
            if (alpha < 0.0) alpha = 0.0;
            if (alpha > 1.0) alpha = 1.0;
            return prev + (next - prev) * alpha;
        }

        public static double Lerp(double a, double b, double t)
        {
            return a + (b - a) * Clamp01(t);
        }

        public static double Pow(double x, double p)
        {
            return System.Math.Pow(x, p);
        }
    }
}
