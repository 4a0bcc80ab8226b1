/*
 * Turns one sample of raw chassis inputs into a ChassisLoadFrame, which ChassisLoadEngine.Step
 * then smooths and WriteDebug can copy into the codec output. The instance keeps the previous
 * suspension travel and a slowly averaged resting load split between calls, so samples must arrive
 * in time order and one instance should serve one input stream. Reset clears that memory. For the
 * signed axes, direct acceleration is used first, then derived body motion, then the wheel-load
 * split. Each available source then raises the shared confidence.
 */
using EVLEREN.Core.Models;

namespace EVLEREN.Core.Codec
{
    /// <summary>
    /// Turns raw chassis inputs into a load estimate: signed lateral, longitudinal and vertical load,
    /// the per-side split, and how well accelerations, wheel loads and suspension travel prove it.
    /// Positive lateral load leans to the right, positive longitudinal load to the rear.
    /// </summary>
    public sealed class ChassisLoadNormalizer
    {
        /// <summary>
        /// Set once the first sample has seeded the previous suspension travel, so that sample
        /// yields no compression.
        /// </summary>
        private bool _initialized;
        private double _prevSuspFL;
        private double _prevSuspFR;
        private double _prevSuspRL;
        private double _prevSuspRR;
        /// <summary>
        /// While false, the next wheel-load split is copied straight into the resting shares
        /// instead of being blended in. Reset relies on this to discard the old shares without
        /// zeroing them.
        /// </summary>
        private bool _restSplitKnown;
        private double _restRightShare;
        private double _restRearShare;

        /// <summary>
        /// Clears the previous suspension travel and the resting load split, so the first sample after
        /// it compresses nothing and sets the split anew.
        /// </summary>
        public void Reset()
        {
            _initialized = false;
            _restSplitKnown = false;
            _prevSuspFL = 0.0;
            _prevSuspFR = 0.0;
            _prevSuspRL = 0.0;
            _prevSuspRR = 0.0;
        }

        /// <summary>
        /// Direct acceleration (about 3 units for full scale, as the plugin's envelopes use) wins over
        /// the derived body motion; wheel loads fill in the lateral and longitudinal split when neither
        /// is there.
        /// </summary>
        public ChassisLoadFrame Normalize(in ChassisLoadInputs input)
        {
            var frame = new ChassisLoadFrame();

            // Unsigned per-axis proof, scaled so 3 is full: a surge of 1.5 gives 0.5, and anything
            // from 3 upward gives 1.
            frame.DirectSurgeLoad = MathUtil.Clamp01(System.Math.Abs(input.DirectSurge) / 3.0);
            frame.DirectSwayLoad = MathUtil.Clamp01(System.Math.Abs(input.DirectSway) / 3.0);
            frame.DirectHeaveLoad = MathUtil.Clamp01(System.Math.Abs(input.DirectHeave) / 3.0);
            frame.DirectAccelConfidence = input.DirectAccelerationKnown ? 1.0 : 0.0;
            // Any motion channel further than 1e-5 from zero counts as derived motion being
            // present.
            bool motionKnown = System.Math.Abs(Safe(input.MotionSurge)) > 1e-5
                || System.Math.Abs(Safe(input.MotionSway)) > 1e-5
                || System.Math.Abs(Safe(input.MotionHeave)) > 1e-5;
            frame.DerivedAccelConfidence = motionKnown ? 0.6 : 0.0;

            // Negative and non-finite wheel loads count as 0, so they neither add to the total nor
            // count as present.
            double loadFL = System.Math.Max(0.0, Safe(input.LoadFL));
            double loadFR = System.Math.Max(0.0, Safe(input.LoadFR));
            double loadRL = System.Math.Max(0.0, Safe(input.LoadRL));
            double loadRR = System.Math.Max(0.0, Safe(input.LoadRR));
            double loadTotal = loadFL + loadFR + loadRL + loadRR;
            // Fraction of wheels carrying load: three loaded wheels give 0.75.
            frame.WheelLoadProof = CountPresent(loadFL, loadFR, loadRL, loadRR) / 4.0;

            double suspFL = Safe(input.SuspFLRaw);
            double suspFR = Safe(input.SuspFRRaw);
            double suspRL = Safe(input.SuspRLRaw);
            double suspRR = Safe(input.SuspRRRaw);
            // Travel counts by magnitude, so a negative reading proves the channel as well as a
            // positive one.
            frame.SuspensionProof = CountPresent(
                System.Math.Abs(suspFL), System.Math.Abs(suspFR), System.Math.Abs(suspRL), System.Math.Abs(suspRR)) / 4.0;
            if (!_initialized)
            {
                _prevSuspFL = suspFL;
                _prevSuspFR = suspFR;
                _prevSuspRL = suspRL;
                _prevSuspRR = suspRR;
                _initialized = true;
            }

            // The largest single-wheel rise in travel since the last sample. It is negative when
            // every wheel extends, and CompressionProof then clamps it to 0. Example: FL going
            // from 0.10 to 0.12 gives 0.02.
            double compression = MathUtil.Max4(suspFL - _prevSuspFL, suspFR - _prevSuspFR, suspRL - _prevSuspRL, suspRR - _prevSuspRR);
            _prevSuspFL = suspFL;
            _prevSuspFR = suspFR;
            _prevSuspRL = suspRL;
            _prevSuspRR = suspRR;

            // Only one source sets the signed axes. When none applies, they keep the values the
            // new frame starts with, and the later steps read them as they are.
            if (input.DirectAccelerationKnown)
            {
                frame.LateralSigned = MathUtil.ClampRange(Safe(input.DirectSway) / 3.0, -1.0, 1.0);
                frame.LongitudinalSigned = MathUtil.ClampRange(Safe(input.DirectSurge) / 3.0, -1.0, 1.0);
                frame.VerticalSigned = MathUtil.ClampRange(Safe(input.DirectHeave) / 3.0, -1.0, 1.0);
            }
            else if (motionKnown)
            {
                // Motion values are taken as already scaled and are only clamped, with no division
                // by 3.
                frame.LateralSigned = MathUtil.ClampRange(Safe(input.MotionSway), -1.0, 1.0);
                frame.LongitudinalSigned = MathUtil.ClampRange(Safe(input.MotionSurge), -1.0, 1.0);
                frame.VerticalSigned = MathUtil.ClampRange(Safe(input.MotionHeave), -1.0, 1.0);
            }
            else if (loadTotal > 1e-6)
            {
                // Share above the car's resting split, a slow average that follows within about a
                // second at a standstill and about ten seconds on the move.
                double rightShare = (loadFR + loadRR) / loadTotal;
                // On the first sample, restAlpha is 1, so the resting shares equal the current
                // ones and both axes read 0. Example later on: with a resting right share of 0.50
                // and a current one of 0.55, LateralSigned is 2 × 0.05 = 0.1. This path leaves
                // VerticalSigned untouched.
                double rearShare = (loadRL + loadRR) / loadTotal;
                double dt = ChassisLoadEngine.SanitiseDeltaTime(input.DeltaTimeSeconds);
                double restAlpha = _restSplitKnown ? 1.0 - System.Math.Exp(-dt / (Safe(input.SpeedKmh) <= 1.0 ? 1.0 : 10.0)) : 1.0;
                _restRightShare = MathUtil.Smooth(_restRightShare, rightShare, restAlpha);
                _restRearShare = MathUtil.Smooth(_restRearShare, rearShare, restAlpha);
                _restSplitKnown = true;
                frame.LateralSigned = MathUtil.ClampRange(2.0 * (rightShare - _restRightShare), -1.0, 1.0);
                frame.LongitudinalSigned = MathUtil.ClampRange(2.0 * (rearShare - _restRearShare), -1.0, 1.0);
            }

            // Splits each signed axis into two non-negative halves: a lateral of -0.4 gives
            // LeftLoad 0.4 and RightLoad 0.
            frame.LeftLoad = MathUtil.Clamp01(-frame.LateralSigned);
            frame.RightLoad = MathUtil.Clamp01(frame.LateralSigned);
            frame.FrontLoad = MathUtil.Clamp01(-frame.LongitudinalSigned);
            frame.RearLoad = MathUtil.Clamp01(frame.LongitudinalSigned);
            // Vector length of the three axes, clamped: 0.6 and 0.8 with no vertical give 1.0.
            frame.Magnitude = MathUtil.Clamp01(System.Math.Sqrt(
                frame.LateralSigned * frame.LateralSigned
                + frame.LongitudinalSigned * frame.LongitudinalSigned
                + frame.VerticalSigned * frame.VerticalSigned));

            // The best single source sets confidence: direct acceleration 1, derived motion 0.6,
            // wheel loads up to 0.8, suspension up to 0.5. Two reporting suspension channels alone
            // give 0.5 × 0.5 = 0.25.
            frame.SourceConfidence = System.Math.Max(
                System.Math.Max(frame.DirectAccelConfidence, frame.DerivedAccelConfidence),
                System.Math.Max(0.8 * frame.WheelLoadProof, 0.5 * frame.SuspensionProof));
            // True as soon as any one source is present, even if the signed axes are all zero.
            frame.LoadKnown = frame.SourceConfidence > 0.0;

            // Steering reaches full weight at |steer| 0.1. Without steering, lateral load still
            // proves half. Example: lateral 0.6 with steer 0.05 gives 0.6 × (0.5 + 0.25) = 0.45.
            double steer = MathUtil.Clamp01(System.Math.Abs(Safe(input.SteerSigned)) / 0.1);
            frame.CorneringProof = MathUtil.Clamp01(System.Math.Abs(frame.LateralSigned) * (0.5 + 0.5 * steer));
            // The stronger of brake and handbrake. Braking and acceleration proofs keep 40%
            // without any load shift, and the front or rear load adds the other 60%.
            double brake = System.Math.Max(MathUtil.Clamp01(input.Brake), MathUtil.Clamp01(input.Handbrake));
            frame.BrakingProof = MathUtil.Clamp01(brake * (0.4 + 0.6 * frame.FrontLoad));
            frame.AccelerationProof = MathUtil.Clamp01(MathUtil.Clamp01(input.Throttle) * (0.4 + 0.6 * frame.RearLoad));
            // 4 cm of travel in one frame is a full compression.
            frame.CompressionProof = MathUtil.Clamp01(System.Math.Max(frame.VerticalSigned, compression * 25.0));
            return frame;
        }

        /// <summary>
        /// Copies an already normalised frame, field for field, into the chassis load debug block.
        /// </summary>
        public static void WriteDebug(in ChassisLoadFrame frame, ref CodecFrame output)
        {
            // LoadKnown is written as 1 or 0, since the debug block holds only doubles.
            output.ChassisLoadDebugKnown = frame.LoadKnown ? 1.0 : 0.0;
            output.ChassisLoadDebugMagnitude = frame.Magnitude;
            output.ChassisLoadDebugLateralSigned = frame.LateralSigned;
            output.ChassisLoadDebugLongitudinalSigned = frame.LongitudinalSigned;
            output.ChassisLoadDebugVerticalSigned = frame.VerticalSigned;
            output.ChassisLoadDebugLeft = frame.LeftLoad;
            output.ChassisLoadDebugRight = frame.RightLoad;
            output.ChassisLoadDebugFront = frame.FrontLoad;
            output.ChassisLoadDebugRear = frame.RearLoad;
            output.ChassisLoadDebugDirectAccelConfidence = frame.DirectAccelConfidence;
            output.ChassisLoadDebugDerivedAccelConfidence = frame.DerivedAccelConfidence;
            output.ChassisLoadDebugDirectSurgeLoad = frame.DirectSurgeLoad;
            output.ChassisLoadDebugDirectSwayLoad = frame.DirectSwayLoad;
            output.ChassisLoadDebugDirectHeaveLoad = frame.DirectHeaveLoad;
            output.ChassisLoadDebugSuspensionProof = frame.SuspensionProof;
            output.ChassisLoadDebugWheelLoadProof = frame.WheelLoadProof;
            output.ChassisLoadDebugSourceConfidence = frame.SourceConfidence;
            output.ChassisLoadDebugCorneringProof = frame.CorneringProof;
            output.ChassisLoadDebugBrakingProof = frame.BrakingProof;
            output.ChassisLoadDebugAccelerationProof = frame.AccelerationProof;
            output.ChassisLoadDebugCompressionProof = frame.CompressionProof;
        }

        /// <summary>
        /// Values at or below 1e-6 count as absent. The result is a count from 0 to 4 as a double,
        /// ready for dividing by 4.
        /// </summary>
        private static double CountPresent(double a, double b, double c, double d)
        {
            return (a > 1e-6 ? 1 : 0) + (b > 1e-6 ? 1 : 0) + (c > 1e-6 ? 1 : 0) + (d > 1e-6 ? 1 : 0);
        }

        /// <summary>
        /// NaN and infinities become 0, so one bad channel reads as missing rather than spreading
        /// into sums.
        /// </summary>
        private static double Safe(double value) => double.IsNaN(value) || double.IsInfinity(value) ? 0.0 : value;
    }
}
