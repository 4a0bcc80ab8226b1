/*
 * Computes a single-pulse envelope over normalised time 0..1: a linear attack, a flat hold at full
 * level, then a quadratic release to zero. Time and fractions are clamped first, and any exception
 * yields 0.
 */
using System;

namespace EVLEREN.Core.Setup
{
    using Math = System.Math;

    public static class RigSetupPulseShape
    {
        public const double DefaultDurationSeconds = 0.75;
        public const double DefaultAttackFraction = 0.08;
        public const double DefaultHoldFraction = 0.32;
        public const double DefaultFrequencyHz = 45.0;

        public static double Evaluate(double normalizedTime)
        {
            return Evaluate(normalizedTime, DefaultAttackFraction, DefaultHoldFraction);
        }

        public static double Evaluate(double normalizedTime, double attackFraction, double holdFraction)
        {
            try
            {
                double t = Clamp01(normalizedTime);
                double attack = Clamp01(attackFraction);
                double hold = Clamp01(holdFraction);
                // The cap keeps at least 8% of the span for the release; attack 0.5 and hold 0.6
                // become hold 0.42.
                if (attack + hold > 0.92)
                {
                    hold = Math.Max(0.0, 0.92 - attack);
                }

                // With no meaningful attack, the envelope starts at full level and holds.
                if (attack > 0.0001)
                {
                    if (t <= attack)
                    {
                        return Clamp01(t / Math.Max(0.001, attack));
                    }
                }
                else if (t <= hold)
                {
                    return 1.0;
                }

                if (t <= attack + hold)
                {
                    return 1.0;
                }

                // With the defaults, attack 0.08 and hold 0.32 leave a 0.6 release span. At t =
                // 0.04 the attack gives 0.5. At t = 0.7, releaseTime is 0.5, giving (1 - 0.5)^2 =
                // 0.25.
                double releaseSpan = Math.Max(0.001, 1.0 - attack - hold);
                double releaseTime = Clamp01((t - attack - hold) / releaseSpan);
                return Clamp01((1.0 - releaseTime) * (1.0 - releaseTime));
            }
            catch { }

            return 0.0;
        }

        private static double Clamp01(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                return 0.0;
            }

            if (value < 0.0)
            {
                return 0.0;
            }

            if (value > 1.0)
            {
                return 1.0;
            }

            return value;
        }
    }
}
