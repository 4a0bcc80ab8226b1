using EVLEREN.Core.Models;

namespace EVLEREN.Core.Codec
{
    /// <summary>
    /// Reconciles the raw assist lane levels of a telemetry frame (Assist...Level with their Known
    /// flags) into the AntiLockBrakes and TractionControl flags that the brake and tyre engines read.
    /// A flag the frame already reports stays as it is unless a confirmed lane says more.
    /// </summary>
    public sealed class AssistStateNormalizer
    {
        /// <summary>
        /// Levels are scale-guessed like the plugin's assist readers (0..1, percent, per-mille); a
        /// level above 0.01 counts as on. An active assist is also an enabled one.
        /// </summary>
        public TelemetryFrame Apply(in TelemetryFrame frame)
        {
            TelemetryFrame t = frame;

            if (t.AssistAbsActiveLevelKnown)
            {
                double level = NormaliseLevel(t.AssistAbsActiveLevel);
                t.AntiLockBrakesActiveKnown = true;
                t.AntiLockBrakesActiveLevel = level;
                t.AntiLockBrakesActive = level > 0.01;
            }

            if (t.AssistAbsEnabledLevelKnown)
            {
                t.AntiLockBrakesKnown = true;
                t.AntiLockBrakesEnabled = NormaliseLevel(t.AssistAbsEnabledLevel) > 0.01;
            }

            if (t.AntiLockBrakesActiveKnown && t.AntiLockBrakesActive)
            {
                t.AntiLockBrakesKnown = true;
                t.AntiLockBrakesEnabled = true;
            }

            if (t.AssistTcEnabledLevelKnown)
            {
                t.TractionControlKnown = true;
                t.TractionControlEnabled = NormaliseLevel(t.AssistTcEnabledLevel) > 0.01;
            }

            if (t.AssistTcActiveLevelKnown && NormaliseLevel(t.AssistTcActiveLevel) > 0.01)
            {
                t.TractionControlKnown = true;
                t.TractionControlEnabled = true;
            }

            return t;
        }

        private static double NormaliseLevel(double v)
        {
            if (double.IsNaN(v) || double.IsInfinity(v))
                return 0.0;

            v = System.Math.Abs(v);
            if (v <= 1.5)
                return MathUtil.Clamp01(v);
            if (v <= 150.0)
                return MathUtil.Clamp01(v / 100.0);
            if (v <= 1500.0)
                return MathUtil.Clamp01(v / 1000.0);
            return 1.0;
        }
    }
}
