/*
 * Computes ducking and per-lane boost gains from four event lanes (engine-tyres, shift, impact and
 * brake), keeping smoothed envelopes and gains in a caller-owned StTensionerState between calls.
 * Each call merges the raw inputs into lanes, smooths them with a fast attack and a release step
 * set by DuckReleaseMs, and shapes them with a soft knee. The strongest shaped lane then ducks
 * TextureGain and OscGain, while each lane gets a boost in proportion to its level.
 * MasterIntensity scales the confidence factors, the oscillator floor and the boost cap. When
 * disabled or without premium, the state is reset and neutral outputs are returned.
 */
using EVLEREN.Core.Models;
using System;

namespace EVLEREN.Core.Codec
{
    public sealed class StTensionerEngine
    {
        public StTensionerOutputs Step(in StTensionerInputs input, ref StTensionerState state)
        {
            if (!input.Enabled || !input.PremiumActive)
            {
                state.ResetNeutral();
                return BuildNeutralOutput();
            }

            // Each lane takes the largest of its sources, and the shift lane merges five inputs.
            // Clamp01 also turns NaN or infinite inputs into 0.
            double rawET = Clamp01(System.Math.Max(input.EngTyresFrontEnv, input.EngTyresRearEnv));
            double rawShift = Clamp01(System.Math.Max(
                System.Math.Max(input.GearShiftEnv, input.RevLimiterEnv),
                System.Math.Max(
                    System.Math.Max(input.GearShiftFwdKick, input.GearShiftBackKick),
                    input.ClutchFreeEnv)));
            double rawImpact = Clamp01(System.Math.Max(input.SuspImpactFront, input.SuspImpactRear));
            double rawBrake = Clamp01(System.Math.Max(input.BrakeLockFront, input.BrakeLockRear));

            // DuckReleaseMs is mapped to 0..1 over 80..500, and the release step falls linearly
            // from 0.30 to 0.05: 80 gives 0.30, 290 gives 0.175 and 500 gives 0.05. Steps are per
            // call, so the actual release time depends on call rate. A NaN or infinite value maps
            // to 80 through ClampRange.
            double releaseT = (ClampRange(input.DuckReleaseMs, 80.0, 500.0) - 80.0) / (500.0 - 80.0);
            double heroAlphaStep = ClampRange(0.30 - (0.25 * releaseT), 0.05, 0.30);

            // Rising input is followed with step 0.65, falling input with the release step.
            state.HeroETEnv = SmoothAttackRelease(state.HeroETEnv, rawET, 0.65, heroAlphaStep);
            state.HeroShiftEnv = SmoothAttackRelease(state.HeroShiftEnv, rawShift, 0.65, heroAlphaStep);
            state.HeroBrakeEnv = SmoothAttackRelease(state.HeroBrakeEnv, rawBrake, 0.65, heroAlphaStep);
            state.HeroImpactEnv = SmoothAttackRelease(state.HeroImpactEnv, rawImpact, 0.65, heroAlphaStep);

            // Tiny residues are snapped to 0 so the envelopes settle exactly at zero instead of
            // decaying forever.
            if (state.HeroETEnv < 0.001) state.HeroETEnv = 0.0;
            if (state.HeroShiftEnv < 0.001) state.HeroShiftEnv = 0.0;
            if (state.HeroBrakeEnv < 0.001) state.HeroBrakeEnv = 0.0;
            if (state.HeroImpactEnv < 0.001) state.HeroImpactEnv = 0.0;

            state.HeroCompositeEnv = System.Math.Max(
                System.Math.Max(state.HeroETEnv, state.HeroShiftEnv),
                System.Math.Max(state.HeroBrakeEnv, state.HeroImpactEnv));

            double weightET = ClampRange(input.WeightET, 0.2, 1.5);
            double weightShift = ClampRange(input.WeightShift, 0.2, 1.5);
            double weightImpact = ClampRange(input.WeightImpact, 0.2, 1.5);
            double weightBrake = ClampRange(input.WeightBrake, 0.2, 1.5);

            double masterIntensity = ClampRange(input.MasterIntensity, 0.5, 2.0);
            // At MasterIntensity 1 all three factors are 1. At 2 they are about 1.46, 1.8 and
            // 1.68. At 0.5 the output factor is held at its 0.6 floor.
            double duckConfidence = ClampRange(System.Math.Pow(masterIntensity, 0.55), 0.68, 1.5);
            double heroPromoteConfidence = ClampRange(System.Math.Pow(masterIntensity, 0.85), 0.55, 1.8);
            double outputGainConfidence = ClampRange(System.Math.Pow(masterIntensity, 0.75), 0.6, 1.7);

            double laneEnvET = Clamp01(state.HeroETEnv * weightET);
            double laneEnvShift = Clamp01(state.HeroShiftEnv * weightShift);
            double laneEnvImpact = Clamp01(state.HeroImpactEnv * weightImpact);
            double laneEnvBrake = Clamp01(state.HeroBrakeEnv * weightBrake);

            double duckLaneET = ShapeHeroLane(laneEnvET);
            double duckLaneShift = ShapeHeroLane(laneEnvShift);
            double duckLaneImpact = ShapeHeroLane(laneEnvImpact);
            double duckLaneBrake = ShapeHeroLane(laneEnvBrake);
            double duckLaneComposite = System.Math.Max(System.Math.Max(duckLaneET, duckLaneShift), System.Math.Max(duckLaneBrake, duckLaneImpact));

            // The duck depth is the strongest shaped lane times DuckAmount and duckConfidence. The
            // duck factor then follows it with the same attack and release steps as the envelopes.
            double targetDuck = Clamp01((ClampRange(input.DuckAmount, 0.0, 1.0) * duckLaneComposite) * duckConfidence);
            state.DuckFactor = SmoothAttackRelease(state.DuckFactor, targetDuck, 0.65, heroAlphaStep);
            if (state.DuckFactor < 0.001) state.DuckFactor = 0.0;

            double textureFloor = ClampRange(input.TextureFloor, 0.0, 1.0);
            // TextureFloor limits how far texture is ducked: with a floor of 0.3, a duck factor of
            // 0.9 still leaves 0.3.
            state.TextureGain = ClampRange(1.0 - state.DuckFactor, textureFloor, 1.0);

            // The oscillator floor is the larger of 0.18 and three quarters of the texture floor,
            // minus 0.08 per unit of intensity above 1, kept within 0.15..0.40. A texture floor of
            // 0.4 at intensity 1 gives 0.3.
            double oscGainMin = ClampRange(System.Math.Max(0.18, textureFloor * 0.75) - (0.08 * (masterIntensity - 1.0)), 0.15, 0.40);
            state.OscGain = ClampRange(1.0 - state.DuckFactor, oscGainMin, 1.0);

            // HeroPromote is capped at 0.85 before scaling. The boost cap runs from 1.4 at
            // intensity 0.5 (1.375 clamped) to 1.75 at intensity 2.
            double heroGainPromote = ClampRange(ClampRange(input.HeroPromote, 0.0, 0.85) * heroPromoteConfidence, 0.0, 1.1);
            double heroGainTarget = 0.28;
            double boostCap = ClampRange(1.5 + (0.25 * (masterIntensity - 1.0)), 1.4, 1.75);

            double etBoost = heroGainPromote * duckLaneET * outputGainConfidence;
            double shiftBoost = heroGainPromote * duckLaneShift * outputGainConfidence;
            double brakeBoost = heroGainPromote * duckLaneBrake * outputGainConfidence;
            double impactBoost = heroGainPromote * duckLaneImpact * outputGainConfidence;

            // A dominant lane at or above 0.28 gets a boost of at least 0.11 times
            // outputGainConfidence, even when HeroPromote is 0. Tied lanes each qualify.
            if (duckLaneET >= heroGainTarget
                && duckLaneET >= duckLaneShift
                && duckLaneET >= duckLaneImpact
                && duckLaneET >= duckLaneBrake)
            {
                etBoost = System.Math.Max(etBoost, 0.11 * outputGainConfidence);
            }
            if (duckLaneShift >= heroGainTarget
                && duckLaneShift >= duckLaneET
                && duckLaneShift >= duckLaneBrake
                && duckLaneShift >= duckLaneImpact)
            {
                shiftBoost = System.Math.Max(shiftBoost, 0.11 * outputGainConfidence);
            }
            if (duckLaneImpact >= heroGainTarget
                && duckLaneImpact >= duckLaneET
                && duckLaneImpact >= duckLaneShift
                && duckLaneImpact >= duckLaneBrake)
            {
                impactBoost = System.Math.Max(impactBoost, 0.11 * outputGainConfidence);
            }
            if (duckLaneBrake >= heroGainTarget
                && duckLaneBrake >= duckLaneET
                && duckLaneBrake >= duckLaneShift
                && duckLaneBrake >= duckLaneImpact)
            {
                brakeBoost = System.Math.Max(brakeBoost, 0.11 * outputGainConfidence);
            }

            // Boost targets never go below 1, so these gains only raise lanes.
            double targetEt = ClampRange(1.0 + etBoost, 1.0, boostCap);
            double targetShift = ClampRange(1.0 + shiftBoost, 1.0, boostCap);
            double targetBrake = ClampRange(1.0 + brakeBoost, 1.0, boostCap);
            double targetImpact = ClampRange(1.0 + impactBoost, 1.0, boostCap);

            // Gains use a fixed attack step of 0.92. Their release step is 1.1 times the envelope
            // step, held within 0.06..0.24: an envelope step of 0.30 gives 0.24 and 0.05 gives
            // 0.06.
            double alphaGainStep = ClampRange(heroAlphaStep * 1.10, 0.06, 0.24);
            state.ETGain = SmoothAttackRelease(state.ETGain, targetEt, 0.92, alphaGainStep);
            state.ShiftGain = SmoothAttackRelease(state.ShiftGain, targetShift, 0.92, alphaGainStep);
            state.BrakeGain = SmoothAttackRelease(state.BrakeGain, targetBrake, 0.92, alphaGainStep);
            state.ImpactGain = SmoothAttackRelease(state.ImpactGain, targetImpact, 0.92, alphaGainStep);

            // Gains within 0.0005 of 1 snap to exactly 1.
            if (System.Math.Abs(state.ETGain - 1.0) < 0.0005) state.ETGain = 1.0;
            if (System.Math.Abs(state.ShiftGain - 1.0) < 0.0005) state.ShiftGain = 1.0;
            if (System.Math.Abs(state.BrakeGain - 1.0) < 0.0005) state.BrakeGain = 1.0;
            if (System.Math.Abs(state.ImpactGain - 1.0) < 0.0005) state.ImpactGain = 1.0;

            // Raw values are the unsmoothed lanes and Env values the smoothed ones. Weighted
            // values include the lane weights before shaping, and Calc values are the gain targets
            // before smoothing.
            return new StTensionerOutputs
            {
                DuckFactor = state.DuckFactor,

                TextureGain = state.TextureGain,
                OscGain = state.OscGain,

                ETGain = state.ETGain,
                ShiftGain = state.ShiftGain,
                BrakeGain = state.BrakeGain,
                ImpactGain = state.ImpactGain,

                HeroETRaw = rawET,
                HeroShiftRaw = rawShift,
                HeroBrakeRaw = rawBrake,
                HeroImpactRaw = rawImpact,
                HeroCompositeRaw = System.Math.Max(System.Math.Max(rawET, rawShift), System.Math.Max(rawBrake, rawImpact)),

                HeroETEnv = state.HeroETEnv,
                HeroShiftEnv = state.HeroShiftEnv,
                HeroBrakeEnv = state.HeroBrakeEnv,
                HeroImpactEnv = state.HeroImpactEnv,
                HeroCompositeEnv = state.HeroCompositeEnv,
                HeroPromote = heroGainPromote,
                WeightET = weightET,
                WeightShift = weightShift,
                WeightBrake = weightBrake,
                WeightImpact = weightImpact,

                HeroETWeighted = laneEnvET,
                HeroShiftWeighted = laneEnvShift,
                HeroBrakeWeighted = laneEnvBrake,
                HeroImpactWeighted = laneEnvImpact,

                ETGainCalc = targetEt,
                ShiftGainCalc = targetShift,
                BrakeGainCalc = targetBrake,
                ImpactGainCalc = targetImpact
            };
        }

        /// <summary>
        /// Neutral outputs leave every gain at 1 and every lane, weight and promote value at 0.
        /// </summary>
        private static StTensionerOutputs BuildNeutralOutput()
        {
            return new StTensionerOutputs
            {
                DuckFactor = 0.0,
                TextureGain = 1.0,
                OscGain = 1.0,
                ETGain = 1.0,
                ShiftGain = 1.0,
                BrakeGain = 1.0,
                ImpactGain = 1.0,
                HeroETRaw = 0.0,
                HeroShiftRaw = 0.0,
                HeroBrakeRaw = 0.0,
                HeroImpactRaw = 0.0,
                HeroCompositeRaw = 0.0,
                HeroETEnv = 0.0,
                HeroShiftEnv = 0.0,
                HeroBrakeEnv = 0.0,
                HeroImpactEnv = 0.0,
                HeroCompositeEnv = 0.0,
                HeroPromote = 0.0,
                WeightET = 0.0,
                WeightShift = 0.0,
                WeightBrake = 0.0,
                WeightImpact = 0.0,
                HeroETWeighted = 0.0,
                HeroShiftWeighted = 0.0,
                HeroBrakeWeighted = 0.0,
                HeroImpactWeighted = 0.0,
                ETGainCalc = 1.0,
                ShiftGainCalc = 1.0,
                BrakeGainCalc = 1.0,
                ImpactGainCalc = 1.0,
            };
        }

        private static double Clamp01(double v)
        {
            if (double.IsNaN(v) || double.IsInfinity(v)) return 0.0;
            if (v < 0.0) return 0.0;
            if (v > 1.0) return 1.0;
            return v;
        }

        /// <summary>
        /// NaN or infinite values return min rather than 0.
        /// </summary>
        private static double ClampRange(double v, double min, double max)
        {
            if (double.IsNaN(v) || double.IsInfinity(v)) return min;
            if (v < min) return min;
            if (v > max) return max;
            return v;
        }

        /// <summary>
        /// alpha is the fraction of the gap closed per call: 0 or less holds the previous value,
        /// and 1 or more jumps to the target.
        /// </summary>
        private static double Smooth(double previous, double target, double alpha)
        {
            if (alpha <= 0.0) return previous;
            if (alpha >= 1.0) return target;
            return previous + ((target - previous) * alpha);
        }

        private static double SmoothAttackRelease(double previous, double target, double alphaAttack, double alphaRelease)
        {
            return target > previous
                ? Smooth(previous, target, alphaAttack)
                : Smooth(previous, target, alphaRelease);
        }

        /// <summary>
        /// Values at or below 0.08 give 0. Above that, the rest is rescaled to 0..1 and raised to
        /// the power 0.72, which lifts mid levels: 0.54 becomes 0.5 and then about 0.607.
        /// </summary>
        private static double ShapeHeroLane(double value)
        {
            value = Clamp01(value);
            const double softKnee = 0.08;
            const double softGamma = 0.72;

            if (value <= softKnee) return 0.0;
            return Clamp01(System.Math.Pow((value - softKnee) / (1.0 - softKnee), softGamma));
        }
    }
}
