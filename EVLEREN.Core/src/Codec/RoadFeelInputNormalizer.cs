/*
 * Computes the same speed gates, per-axle mix and speed floor as RoadFeelEngine.Step, without the
 * 1.55 gain, shaping power, minimum bed or smoothing, so it keeps no state. Every intermediate
 * value is exposed in a RoadFeelInputFrame. Per-axle confidence values are then derived from how
 * much motion, suspension, slip and surface signal is present. WriteDebug reruns Normalize and
 * copies that frame into the debug fields of a CodecFrame.
 */
using System;
using EVLEREN.Core.Math;
using EVLEREN.Core.Models;

namespace EVLEREN.Core.Codec
{
    public sealed class RoadFeelInputNormalizer
    {
        public RoadFeelInputFrame Normalize(in RoadFeelInputs input)
        {
            var speed = Safe(input.SpeedKmh);
            var baseTone = Safe(input.BaseToneSpeedKmh);
            var fullTone = Safe(input.FullToneSpeedKmh);
            if (baseTone < 0.0) baseTone = 0.0;
            // As in the engine, the base tone is kept non-negative and the full tone at least 1
            // km/h above it, e.g. base 50 and full 40 make full 51.
            if (fullTone < baseTone + 1.0) fullTone = baseTone + 1.0;

            var movementGate = CodecMath.NormalizeRange(speed, 1.0, System.Math.Max(2.0, baseTone));
            var speedPhase = CodecMath.NormalizeRange(speed, baseTone, fullTone);
            var shapedSpeedPhase = System.Math.Pow(speedPhase, 0.82);

            var heave = System.Math.Abs(Safe(input.MotionHeave));
            var sway = System.Math.Abs(Safe(input.MotionSway));
            var surge = System.Math.Abs(Safe(input.MotionSurge));
            var bodyMotion = CodecMath.Clamp01(heave * 1.50 + sway * 1.10 + surge * 0.90);
            var frontTexture = CodecMath.Clamp01(Safe(input.SuspensionVibrationFront));
            var rearTexture = CodecMath.Clamp01(Safe(input.SuspensionVibrationRear));
            var frontGrain = System.Math.Pow(CodecMath.Clamp01(Safe(input.SlipFrontIntensity)), 0.38) * 0.22;
            var rearGrain = System.Math.Pow(CodecMath.Clamp01(Safe(input.SlipRearIntensity)), 0.38) * 0.22;
            // Tyre values map into 0.35 to 1.0, so a clamped tyre reading of 0 only damps the
            // axle; 0.5 gives 0.675.
            var frontShape = 0.35 + 0.65 * CodecMath.Clamp01(Safe(input.TyreFront));
            var rearShape = 0.35 + 0.65 * CodecMath.Clamp01(Safe(input.TyreRear));
            var surface = CodecMath.Clamp01(
                CodecMath.Clamp01(Safe(input.SurfaceGrain)) * 0.70 +
                CodecMath.Clamp01(Safe(input.SurfaceHarshness)) * 0.30);

            var speedShape = 0.30 + 0.70 * (0.35 * movementGate + 0.65 * shapedSpeedPhase);
            // Surface scales the raw mix by 0.85 at level 0 up to 1.35 at level 1.
            var surfaceMultiplier = 0.85 + surface * 0.50;
            var rawFront = (bodyMotion * 0.90 + frontTexture * 0.90 + frontGrain) * speedShape * frontShape * surfaceMultiplier;
            var rawRear = (bodyMotion * 0.90 + rearTexture * 0.90 + rearGrain) * speedShape * rearShape * surfaceMultiplier;

            // At full speed phase the bed is 0.80 times the movement gate, plus up to 0.08 from
            // surface, so a moving car has a nonzero prepared value even with no motion.
            var speedBed = movementGate * (0.06 + 0.74 * shapedSpeedPhase);
            speedBed += surface * 0.08 * movementGate;
            speedBed = CodecMath.Clamp01(speedBed);

            // Prepared values are the larger of the raw mix and the speed bed, with no gain
            // applied, so they sit below what the engine feeds into its shaping step.
            var preparedFront = CodecMath.Clamp01(System.Math.Max(rawFront, speedBed));
            var preparedRear = CodecMath.Clamp01(System.Math.Max(rawRear, speedBed));
            // Surface under 0.01 gives 0 confidence and 0.35 or more gives full confidence; a
            // surface of 0.18 gives (0.18 − 0.01) / 0.34 = 0.5.
            var surfaceConfidence = ConfidenceFromMagnitude(surface, 0.01, 0.35);
            var frontConfidence = SourceConfidence(movementGate, bodyMotion, frontTexture, frontGrain, surfaceConfidence);
            var rearConfidence = SourceConfidence(movementGate, bodyMotion, rearTexture, rearGrain, surfaceConfidence);

            return new RoadFeelInputFrame
            {
                MovementGate = movementGate,
                SpeedPhase = speedPhase,
                ShapedSpeedPhase = shapedSpeedPhase,
                BodyMotion = bodyMotion,
                SuspensionTextureFront = frontTexture,
                SuspensionTextureRear = rearTexture,
                SlipGrainFront = CodecMath.Clamp01(frontGrain),
                SlipGrainRear = CodecMath.Clamp01(rearGrain),
                TyreShapeFront = frontShape,
                TyreShapeRear = rearShape,
                SurfaceLevel = surface,
                SurfaceConfidence = surfaceConfidence,
                SpeedBed = speedBed,
                PreparedFront = preparedFront,
                PreparedRear = preparedRear,
                SourceConfidenceFront = frontConfidence,
                SourceConfidenceRear = rearConfidence,
            };
        }

        /// <summary>
        /// Normalize runs again here rather than reusing an earlier frame, so debug values always
        /// match the given input; only the RoadFeelDebug fields of output are written.
        /// </summary>
        public void WriteDebug(in RoadFeelInputs input, ref CodecFrame output)
        {
            var normalized = Normalize(in input);
            output.RoadFeelDebugMovementGate = normalized.MovementGate;
            output.RoadFeelDebugSpeedPhase = normalized.SpeedPhase;
            output.RoadFeelDebugShapedSpeedPhase = normalized.ShapedSpeedPhase;
            output.RoadFeelDebugBodyMotion = normalized.BodyMotion;
            output.RoadFeelDebugSuspTextureFront = normalized.SuspensionTextureFront;
            output.RoadFeelDebugSuspTextureRear = normalized.SuspensionTextureRear;
            output.RoadFeelDebugSlipGrainFront = normalized.SlipGrainFront;
            output.RoadFeelDebugSlipGrainRear = normalized.SlipGrainRear;
            output.RoadFeelDebugTyreShapeFront = normalized.TyreShapeFront;
            output.RoadFeelDebugTyreShapeRear = normalized.TyreShapeRear;
            output.RoadFeelDebugSurfaceLevel = normalized.SurfaceLevel;
            output.RoadFeelDebugSurfaceConfidence = normalized.SurfaceConfidence;
            output.RoadFeelDebugSpeedBed = normalized.SpeedBed;
            output.RoadFeelDebugPreparedFront = normalized.PreparedFront;
            output.RoadFeelDebugPreparedRear = normalized.PreparedRear;
            output.RoadFeelDebugSourceConfidenceFront = normalized.SourceConfidenceFront;
            output.RoadFeelDebugSourceConfidenceRear = normalized.SourceConfidenceRear;
        }

        private static double SourceConfidence(double movementGate, double bodyMotion, double suspensionTexture, double slipGrain, double surfaceConfidence)
        {
            var motionConfidence = CodecMath.Clamp01(
                bodyMotion * 0.38 +
                suspensionTexture * 0.38 +
                CodecMath.Clamp01(slipGrain / 0.22) * 0.14 +
                surfaceConfidence * 0.10);
            // Movement carries 35% and signal strength 65%; a gate at or below 0.001 adds nothing,
            // while any gate above it adds at least 0.35 × 0.35. For example, gate 1 with no
            // signal gives 0.35, and gate 0 with full signal gives 0.65.
            return CodecMath.Clamp01((movementGate > 0.001 ? 0.35 + 0.65 * movementGate : 0.0) * 0.35 + motionConfidence * 0.65);
        }

        private static double ConfidenceFromMagnitude(double value, double low, double high)
        {
            // The 0.001 lower bound on the span keeps the division finite when high is not above
            // low.
            return CodecMath.Clamp01((CodecMath.Clamp01(value) - low) / System.Math.Max(high - low, 0.001));
        }

        private static double Safe(double value)
        {
            // NaN and infinite inputs become 0 so every derived value stays finite.
            return double.IsNaN(value) || double.IsInfinity(value) ? 0.0 : value;
        }
    }
}
