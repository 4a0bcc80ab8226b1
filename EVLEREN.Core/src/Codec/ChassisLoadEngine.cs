using EVLEREN.Core.Models;

namespace EVLEREN.Core.Codec
{
    /// <summary>
    /// Smooths a normalised chassis load frame into per-axis intensities (hand-clutch feel), a
    /// tension phase that builds with the strongest proof and relaxes more slowly, and a frequency
    /// that drops from its 75 Hz baseline as tension builds.
    /// </summary>
    public sealed class ChassisLoadEngine
    {
        private const double BaselineFrequencyHz = 75.0;

        public ChassisLoadOutputs Step(in ChassisLoadFrame frame, double deltaTimeSeconds, ref ChassisLoadState state)
        {
            double dt = SanitiseDeltaTime(deltaTimeSeconds);

            double alpha = 1.0 - System.Math.Exp(-dt / 0.08);
            double tensionAlpha = 1.0 - System.Math.Exp(-dt / 0.25);
            double confidence = frame.LoadKnown ? MathUtil.Clamp01(frame.SourceConfidence) : 0.0;

            state.Intensity = MathUtil.Smooth(state.Intensity, MathUtil.Clamp01(frame.Magnitude) * confidence, alpha);
            state.FrontIntensity = MathUtil.Smooth(state.FrontIntensity, MathUtil.Clamp01(frame.FrontLoad) * confidence, alpha);
            state.RearIntensity = MathUtil.Smooth(state.RearIntensity, MathUtil.Clamp01(frame.RearLoad) * confidence, alpha);
            state.LeftIntensity = MathUtil.Smooth(state.LeftIntensity, MathUtil.Clamp01(frame.LeftLoad) * confidence, alpha);
            state.RightIntensity = MathUtil.Smooth(state.RightIntensity, MathUtil.Clamp01(frame.RightLoad) * confidence, alpha);

            double tension = MathUtil.Clamp01(MathUtil.Max4(
                frame.CorneringProof, frame.BrakingProof, frame.AccelerationProof, frame.CompressionProof)) * confidence;
            state.TensionPhase = MathUtil.Smooth(state.TensionPhase, tension, tension > state.TensionPhase ? alpha : tensionAlpha);

            return new ChassisLoadOutputs
            {
                Intensity = state.Intensity,
                FrontIntensity = state.FrontIntensity,
                RearIntensity = state.RearIntensity,
                LeftIntensity = state.LeftIntensity,
                RightIntensity = state.RightIntensity,
                TensionPhase = state.TensionPhase,
                FrequencyHz = BaselineFrequencyHz - 35.0 * state.TensionPhase,
            };
        }

        /// <summary>
        /// Outside 1..250 ms the step is taken as 1/60 s, as the plugin does.
        /// </summary>
        internal static double SanitiseDeltaTime(double deltaTimeSeconds)
        {
            if (double.IsNaN(deltaTimeSeconds) || deltaTimeSeconds < 0.001 || deltaTimeSeconds > 0.25)
                return 1.0 / 60.0;
            return deltaTimeSeconds;
        }

        public void Reset(ref ChassisLoadState state)
        {
            state = default(ChassisLoadState);
        }
    }
}
