/*
 * Stateless double helpers that clamp, normalise, smooth and shape cue values. Many of them pass
 * their result through Clamp01, so a NaN or infinite intermediate comes back as 0 instead of
 * spreading into later maths.
 */
using System;

namespace EVLEREN.Core
{
    public static class MathUtil
    {
        public static double Clamp01(double v)
        {
            // NaN and either infinity map to 0, not to the nearest bound, so +Infinity yields 0
            // rather than 1.
            if (Double.IsNaN(v) || Double.IsInfinity(v)) return 0.0;
            if (v < 0.0) return 0.0;
            if (v > 1.0) return 1.0;
            return v;
        }

        public static double ClampRange(double v, double min, double max)
        {
            // There is no NaN check here: NaN fails both comparisons and is returned unchanged.
            if (v < min) return min;
            if (v > max) return max;
            return v;
        }

        public static double NormalizeRange(double value, double min, double max)
        {
            if (Double.IsNaN(value) || Double.IsInfinity(value)) return 0.0;
            // A zero or inverted range returns 0, which also avoids dividing by zero; for example
            // value 5 with min 0 and max 10 gives 0.5.
            if (max <= min) return 0.0;

            return Clamp01((value - min) / (max - min));
        }

        public static double Smooth(double previous, double target, double alpha)
        {
            if (alpha <= 0.0) return previous;
            if (alpha >= 1.0) return target;

            // Moves a fraction alpha of the way toward target; previous 0, target 8 and alpha 0.25
            // give 2.
            return previous + (target - previous) * alpha;
        }

        public static double Lerp(double a, double b, double t)
        {
            return a + (b - a) * t;
        }

        public static double Max4(double a, double b, double c, double d)
        {
            return System.Math.Max(System.Math.Max(a, b), System.Math.Max(c, d));
        }

        public static double ComputeSlipFromWheel(double wheelSpeedMs, double carSpeedMs)
        {
            // Normalised wheel-slip cue:
            //   slip = clamp01(|wheelSpeed - carSpeed| / max(0.5, |carSpeed|))
            double denom = System.Math.Max(0.5, System.Math.Abs(carSpeedMs));
            // The denominator floor of 0.5 keeps near-standstill slip finite: wheel 12 and car 10
            // give 2/10 = 0.2, while wheel 1 and car 0 give 1/0.5 = 2, which is clamped to 1.
            return Clamp01(System.Math.Abs((wheelSpeedMs - carSpeedMs) / denom));
        }

        public static double ShapeEngineTyresThreeStage(double x)
        {
            // Maps raw 0..1 energy to a shaped 0..1 cue:
            //   Stage 1: (0 - 0.35) — square, up to 0.25
            //   Stage 2: (0.35 - 0.8) — cosine ease to 0.8
            //   Stage 3: (0.8 - 1.0) — pow(n, 0.7) up to full
            x = Clamp01(x);
            // The stages meet without jumps: x = 0.35 gives 0.25 from both sides and x = 0.8 gives
            // 0.8 from both sides. In the middle, x = 0.575 gives n = 0.5, cos(pi/2) = 0, so the
            // result is 0.25 + 0.275 = 0.525.
            if (x <= 0.35)
            {
                double n = x / 0.35;
                return 0.25 * (n * n);
            }
            if (x <= 0.8)
            {
                double n = (x - 0.35) / 0.45;
                return 0.25 + 0.55 * (0.5 - 0.5 * System.Math.Cos(System.Math.PI * n));
            }
            else
            {
                double n = (x - 0.8) / 0.2;
                return 0.8 + 0.2 * System.Math.Pow(n, 0.7);
            }
        }
    }
}
