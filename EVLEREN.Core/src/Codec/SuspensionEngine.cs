/*
 * Turns one frame of raw per-wheel suspension position and damper readings, plus speed, pedal,
 * tyre, surface and traction inputs, into smoothed vibration and impact scores per axle and per
 * wheel. Step is called once per frame and does all its work on the SuspensionState passed by ref.
 * That state holds every envelope, previous sample, learned travel extreme and the two hybrid
 * learners, while the motion normalizer lives in the engine instance. Reset clears the state and
 * that normalizer together. Each frame runs through deltas, adaptive gains, normalized energies,
 * envelopes, the vibration chain, the impact chain, the split into per-wheel shares and a
 * low-speed ramp.
 */
using System;
using EVLEREN.Core.Models;

namespace EVLEREN.Core.Codec
{
    using Math = System.Math;

    public sealed class SuspensionEngine
    {
        /// <summary>
        /// Carries its own history between Step calls. It is held by the engine rather than the
        /// state struct, so Reset is the only call here that clears it in step with the state.
        /// </summary>
        private readonly SuspensionMotionNormalizer _suspensionMotionNormalizer = new SuspensionMotionNormalizer();

        /// <summary>
        /// Assigning default zeroes every field and clears SuspInitialized and
        /// SuspExtremaInitialized, so the next Step seeds previous positions and travel extremes
        /// from its first sample. The learners are reset after that assignment, so their own Reset
        /// runs on the freshly defaulted values.
        /// </summary>
        public void Reset(ref SuspensionState state)
        {
            state = default;
            state.SuspHybridFrontLearner.Reset();
            state.SuspHybridRearLearner.Reset();
            _suspensionMotionNormalizer.Reset();
        }

        /// <summary>
        /// Advances every suspension envelope by one frame and returns a snapshot of them. Most
        /// outputs are also written back into state and feed the next call, so calls must come in
        /// frame order against the same state. Feeding a second input stream into the same state
        /// would mix both histories.
        /// </summary>
        public SuspensionOutputs Step(in SuspensionInputs input, ref SuspensionState state)
        {
            double rawFL = input.SuspFLRaw;
            double rawFR = input.SuspFRRaw;
            double rawRL = input.SuspRLRaw;
            double rawRR = input.SuspRRRaw;
            double dampFL = input.DampFLRaw;
            double dampFR = input.DampFRRaw;
            double dampRL = input.DampRLRaw;
            double dampRR = input.DampRRRaw;

            double suspMotionFront;
            double suspMotionRear;
            double suspMotionConfidenceFront;
            double suspMotionConfidenceRear;
            double suspOscillationFront;
            double suspOscillationRear;
            double suspImpactProofFront;
            double suspImpactProofRear;

            double suspMotionFL;
            double suspMotionFR;
            double suspMotionRL;
            double suspMotionRR;
            double suspOscillationFL;
            double suspOscillationFR;
            double suspOscillationRL;
            double suspOscillationRR;
            double suspImpactProofFL;
            double suspImpactProofFR;
            double suspImpactProofRL;
            double suspImpactProofRR;

            // The normalizer is called once per frame before anything else. Its axle confidences
            // pass through SmoothStep(0.32, 0.78): 0.55 maps to 0.5, and anything at or below 0.32
            // maps to 0. A zero confidence silences every normalizer-derived motion, oscillation
            // and impact-proof value on that axle.
            SuspensionMotionFrame frame = _suspensionMotionNormalizer.Normalize(input);
            suspMotionConfidenceFront = SmoothStep(0.32, 0.78, frame.ConfidenceFront);
            suspMotionConfidenceRear = SmoothStep(0.32, 0.78, frame.ConfidenceRear);
            suspMotionFront = frame.MotionFront * suspMotionConfidenceFront;
            suspMotionRear = frame.MotionRear * suspMotionConfidenceRear;
            suspOscillationFront = frame.OscillationFront * suspMotionConfidenceFront;
            suspOscillationRear = frame.OscillationRear * suspMotionConfidenceRear;
            suspImpactProofFront = frame.ImpactProofFront * suspMotionConfidenceFront;
            suspImpactProofRear = frame.ImpactProofRear * suspMotionConfidenceRear;

            // Per-wheel normalizer values use their axle's confidence, so both front wheels always
            // share one scale factor, and both rear wheels share another.
            suspMotionFL = frame.MotionFL * suspMotionConfidenceFront;
            suspMotionFR = frame.MotionFR * suspMotionConfidenceFront;
            suspMotionRL = frame.MotionRL * suspMotionConfidenceRear;
            suspMotionRR = frame.MotionRR * suspMotionConfidenceRear;
            suspOscillationFL = frame.OscillationFL * suspMotionConfidenceFront;
            suspOscillationFR = frame.OscillationFR * suspMotionConfidenceFront;
            suspOscillationRL = frame.OscillationRL * suspMotionConfidenceRear;
            suspOscillationRR = frame.OscillationRR * suspMotionConfidenceRear;
            suspImpactProofFL = frame.ImpactProofFL * suspMotionConfidenceFront;
            suspImpactProofFR = frame.ImpactProofFR * suspMotionConfidenceFront;
            suspImpactProofRL = frame.ImpactProofRL * suspMotionConfidenceRear;
            suspImpactProofRR = frame.ImpactProofRR * suspMotionConfidenceRear;

            // Init previous states if needed
            if (!state.SuspInitialized)
            {
                // Seeding the previous positions with the current ones makes the first frame's
                // deltas zero rather than the full raw position.
                state.SuspFLPrev = rawFL;
                state.SuspFRPrev = rawFR;
                state.SuspRLPrev = rawRL;
                state.SuspRRPrev = rawRR;
                state.SuspInitialized = true;
            }

            // Compute deltas
            double suspDeltaFL = rawFL - state.SuspFLPrev;
            double suspDeltaFR = rawFR - state.SuspFRPrev;
            double suspDeltaRL = rawRL - state.SuspRLPrev;
            double suspDeltaRR = rawRR - state.SuspRRPrev;

            // Update previous states
            state.SuspFLPrev = rawFL;
            // These must be stored only after the deltas above have been taken. Storing them first
            // would make every delta zero.
            state.SuspFRPrev = rawFR;
            state.SuspRLPrev = rawRL;
            state.SuspRRPrev = rawRR;

            // The deltas, not the raw positions, drive the core energy. The absolute deltas are
            // also returned as the per-wheel delta outputs.
            double absDFL = Math.Abs(suspDeltaFL);
            double absDFR = Math.Abs(suspDeltaFR);
            double absDRL = Math.Abs(suspDeltaRL);
            double absDRR = Math.Abs(suspDeltaRR);

            // Damper readings are used as absolute magnitudes as they arrive, with no
            // frame-to-frame difference.
            double absTFL = Math.Abs(dampFL);
            double absTFR = Math.Abs(dampFR);
            double absTRL = Math.Abs(dampRL);
            double absTRR = Math.Abs(dampRR);

            // --- Envelopes ---
            double maxAbsDelta = Max4(absDFL, absDFR, absDRL, absDRR);
            // Smooth with alpha 0.95 moves 95% of the way to the new peak each frame. For example,
            // an envelope of 0.01 and a peak of 0.002 give 0.0024, so the envelope closely follows
            // recent peak deltas.
            state.SuspTravelMagEnv = Smooth(state.SuspTravelMagEnv, maxAbsDelta, 0.95);

            // maxAbsTravel holds the largest damper magnitude, not a position. It feeds the damper
            // envelope and the learning-sample check.
            double maxAbsTravel = Max4(absTFL, absTFR, absTRL, absTRR);
            state.SuspDampMagEnv = Smooth(state.SuspDampMagEnv, maxAbsTravel, 0.95);

            // This single flag gates both the travel-extreme learning and the hybrid learner
            // updates further down. Frames that fail it still produce outputs, but they teach
            // nothing.
            bool suspHasRealLearningSample = IsValidSuspensionLearningSample(
                input.SpeedKmh,
                input.SpeedNorm,
                maxAbsDelta,
                maxAbsTravel,
                Math.Max(suspMotionFront, suspMotionRear),
                Math.Max(suspMotionConfidenceFront, suspMotionConfidenceRear));

            // --- Gain scaling (delta) ---
            double gainCoreDelta;
            // The gain is inversely proportional to the delta envelope, so a delta equal to the
            // envelope always normalizes to about 0.04. For example, an envelope of 0.002 gives a
            // gain of 20. An envelope of 0.0005 gives 80, which is clamped to 48. The 1e-5 floor
            // avoids dividing by a near-zero envelope, and a silent envelope falls back to 24.
            if (state.SuspTravelMagEnv > 1e-5)
            {
                gainCoreDelta = 0.04 / state.SuspTravelMagEnv;
                gainCoreDelta = ClampRange(gainCoreDelta, 2.0, 48.0);
            }
            else
            {
                gainCoreDelta = 24.0;
            }

            // --- Gain scaling (travel) ---
            double gainCoreTravel;
            // The damper gain works the same way: 0.12 divided by the envelope, clamped to
            // 1.5..32. A damper magnitude equal to its envelope normalizes to about 0.12.
            if (state.SuspDampMagEnv > 1e-5)
            {
                gainCoreTravel = 0.12 / state.SuspDampMagEnv;
                gainCoreTravel = ClampRange(gainCoreTravel, 1.5, 32.0);
            }
            else
            {
                gainCoreTravel = 12.0;
            }

            // --- Core normalization 0..1 ---
            double normFL = Clamp01(absDFL * gainCoreDelta);
            // Deltas scaled by the shared gain. Large outliers saturate at 1, and NaN or infinite
            // products become 0 through Clamp01.
            double normFR = Clamp01(absDFR * gainCoreDelta);
            double normRL = Clamp01(absDRL * gainCoreDelta);
            double normRR = Clamp01(absDRR * gainCoreDelta);

            // --- Extra energy from travel ---
            double normTFL = Clamp01(absTFL * gainCoreTravel);
            double normTFR = Clamp01(absTFR * gainCoreTravel);
            double normTRL = Clamp01(absTRL * gainCoreTravel);
            double normTRR = Clamp01(absTRR * gainCoreTravel);

            // The axle's average damper level sets how strongly damper energy is added. Lerp(0,
            // 0.7) turns an average of 0.5 into a weight of 0.35.
            double avgTravelFront = Clamp01(0.5 * (normTFL + normTFR));
            double avgTravelRear = Clamp01(0.5 * (normTRL + normTRR));

            double kTravelFront = Lerp(0.0, 0.7, avgTravelFront);
            double kTravelRear = Lerp(0.0, 0.7, avgTravelRear);

            // The damper contribution is its own normalized value times the axle weight, so it
            // grows roughly with the square of damper activity. For example, normTFL = normTFR =
            // 0.5 gives k = 0.35, which adds 0.175 on top of the delta energy.
            double enFL = Clamp01(normFL + normTFL * kTravelFront);
            double enFR = Clamp01(normFR + normTFR * kTravelFront);
            double enRL = Clamp01(normRL + normTRL * kTravelRear);
            double enRR = Clamp01(normRR + normTRR * kTravelRear);

            // Each call needs the previous frame's signed delta, so it must run before the signed
            // deltas are overwritten just below.
            double vertFL = GetOscillationEnergy(suspDeltaFL, state.SuspFLSignedDeltaPrev, gainCoreDelta);
            double vertFR = GetOscillationEnergy(suspDeltaFR, state.SuspFRSignedDeltaPrev, gainCoreDelta);
            double vertRL = GetOscillationEnergy(suspDeltaRL, state.SuspRLSignedDeltaPrev, gainCoreDelta);
            double vertRR = GetOscillationEnergy(suspDeltaRR, state.SuspRRSignedDeltaPrev, gainCoreDelta);

            state.SuspFLSignedDeltaPrev = suspDeltaFL;
            state.SuspFRSignedDeltaPrev = suspDeltaFR;
            state.SuspRLSignedDeltaPrev = suspDeltaRL;
            state.SuspRRSignedDeltaPrev = suspDeltaRR;

            if (!state.SuspExtremaInitialized)
            {
                // On first use, both extremes collapse onto the current position and the sample
                // count restarts at zero. This gives a zero range, for which
                // GetTravelExtremeProximity returns 0 until learning widens it.
                state.SuspFLMin = state.SuspFLMax = rawFL;
                state.SuspFRMin = state.SuspFRMax = rawFR;
                state.SuspRLMin = state.SuspRLMax = rawRL;
                state.SuspRRMin = state.SuspRRMax = rawRR;
                state.SuspExtremaInitialized = true;
                state.SuspExtremaSamples = 0;
            }

            if (suspHasRealLearningSample)
            {
                UpdateTravelRange(rawFL, ref state.SuspFLMin, ref state.SuspFLMax);
                UpdateTravelRange(rawFR, ref state.SuspFRMin, ref state.SuspFRMax);
                UpdateTravelRange(rawRL, ref state.SuspRLMin, ref state.SuspRLMax);
                UpdateTravelRange(rawRR, ref state.SuspRRMin, ref state.SuspRRMax);

                // The count rises by 2 per valid sample until it reaches 36, then by 1. The cap
                // keeps the int from growing without bound. The trust SmoothStep(4, 28) below is
                // therefore 0 after two valid samples (count 4) and reaches 1 after fourteen
                // (count 28).
                if (state.SuspExtremaSamples < 1000000)
                {
                    state.SuspExtremaSamples += (state.SuspExtremaSamples < 36) ? 2 : 1;
                }
            }

            double sampleTrust = SmoothStep(4.0, 28.0, state.SuspExtremaSamples);
            // Proximity is computed with the current delta gain and then scaled by the learning
            // trust, so freshly seeded extremes contribute nothing.
            double travelFL = GetTravelExtremeProximity(rawFL, state.SuspFLMin, state.SuspFLMax, gainCoreDelta) * sampleTrust;
            double travelFR = GetTravelExtremeProximity(rawFR, state.SuspFRMin, state.SuspFRMax, gainCoreDelta) * sampleTrust;
            double travelRL = GetTravelExtremeProximity(rawRL, state.SuspRLMin, state.SuspRLMax, gainCoreDelta) * sampleTrust;
            double travelRR = GetTravelExtremeProximity(rawRR, state.SuspRRMin, state.SuspRRMax, gainCoreDelta) * sampleTrust;

            double travelFrontMax = Math.Max(travelFL, travelFR);
            double travelRearMax = Math.Max(travelRL, travelRR);

            // The weights 0.58 + 0.30 + 0.22 sum to 1.10, so Clamp01 caps a wheel that is fully
            // active on all three measures. These per-wheel motion scores gate the travel
            // proximities and feed the impact heave gates.
            double rangeFrontMotion = Clamp01(
                0.58 * SmoothStep(0.10, 0.62, normFL)
                + 0.30 * SmoothStep(0.16, 0.82, normTFL)
                + 0.22 * SmoothStep(0.08, 0.55, vertFL));
            double rangeFRMotion = Clamp01(
                0.58 * SmoothStep(0.10, 0.62, normFR)
                + 0.30 * SmoothStep(0.16, 0.82, normTFR)
                + 0.22 * SmoothStep(0.08, 0.55, vertFR));
            double rangeRLMotion = Clamp01(
                0.58 * SmoothStep(0.10, 0.62, normRL)
                + 0.30 * SmoothStep(0.16, 0.82, normTRL)
                + 0.22 * SmoothStep(0.08, 0.55, vertRL));
            double rangeRRMotion = Clamp01(
                0.58 * SmoothStep(0.10, 0.62, normRR)
                + 0.30 * SmoothStep(0.16, 0.82, normTRR)
                + 0.22 * SmoothStep(0.08, 0.55, vertRR));

            double rangeFrontMotionMax = Math.Max(rangeFrontMotion, rangeFRMotion);
            double rangeRearMotionMax = Math.Max(rangeRLMotion, rangeRRMotion);
            // Multiplying proximity by the wheel's motion score means a wheel resting near a
            // learned extreme without moving yields no travel evidence.
            double travelFLGated = travelFL * rangeFrontMotion;
            double travelFRGated = travelFR * rangeFRMotion;
            double travelRLGated = travelRL * rangeRLMotion;
            double travelRRGated = travelRR * rangeRRMotion;

            // The stronger wheel of each axle is kept, then remapped: values below 0.17 vanish and
            // values above 0.72 saturate. These ther scores are the base impact candidates.
            double therFrontMax = Math.Max(travelFLGated, travelFRGated);
            double therRearMax = Math.Max(travelRLGated, travelRRGated);
            therFrontMax = SmoothStep(0.17, 0.72, therFrontMax);
            therRearMax = SmoothStep(0.17, 0.72, therRearMax);

            // The axle oscillation average is clamped even though both inputs are already in 0..1.
            double oscFront = Clamp01(0.5 * (vertFL + vertFR));
            double oscRear = Clamp01(0.5 * (vertRL + vertRR));

            // State envelopes for front/rear oscillation must be updated BEFORE the rough-surface gating below
            state.SuspFrontOscillationEnv = SmoothAttackRelease(state.SuspFrontOscillationEnv, oscFront, 0.46, 0.74);
            state.SuspRearOscillationEnv = SmoothAttackRelease(state.SuspRearOscillationEnv, oscRear, 0.46, 0.74);
            // Snapping tiny values to zero lets the envelopes settle fully. With release 0.74, a
            // falling envelope keeps 74% of its value per frame and would otherwise only approach
            // zero.
            if (state.SuspFrontOscillationEnv < 0.001) state.SuspFrontOscillationEnv = 0.0;
            if (state.SuspRearOscillationEnv < 0.001) state.SuspRearOscillationEnv = 0.0;

            // --- Per-wheel intensity ---
            state.SuspFLIntensity = Smooth(state.SuspFLIntensity, enFL, 0.5);
            // Per-wheel intensities move halfway toward the current energy each frame. Below, they
            // set the left/right shares within each axle.
            state.SuspFRIntensity = Smooth(state.SuspFRIntensity, enFR, 0.5);
            state.SuspRLIntensity = Smooth(state.SuspRLIntensity, enRL, 0.5);
            state.SuspRRIntensity = Smooth(state.SuspRRIntensity, enRR, 0.5);

            // --- Vibration global drives ---
            double avgFrontEn = 0.5 * (enFL + enFR);
            double avgRearEn = 0.5 * (enRL + enRR);

            // Smoothing at 0.35 followed by a 0.995 leak settles slightly below a steady input.
            // Solving x = (x + (e − x)·0.35)·0.995 gives about 0.986·e.
            state.SuspLoadFrontEnv = Smooth(state.SuspLoadFrontEnv, avgFrontEn, 0.35);
            state.SuspLoadRearEnv = Smooth(state.SuspLoadRearEnv, avgRearEn, 0.35);
            state.SuspLoadFrontEnv *= 0.995;
            state.SuspLoadRearEnv *= 0.995;

            if (state.SuspLoadFrontEnv < 0.001) state.SuspLoadFrontEnv = 0.0;
            if (state.SuspLoadRearEnv < 0.001) state.SuspLoadRearEnv = 0.0;

            // The frame-to-frame change of each load envelope is the raw event signal. Its
            // previous value is stored right after, so every frame compares only against the one
            // before it.
            double loadFrontDelta = Math.Abs(state.SuspLoadFrontEnv - state.SuspLoadFrontPrev);
            double loadRearDelta = Math.Abs(state.SuspLoadRearEnv - state.SuspLoadRearPrev);
            state.SuspLoadFrontPrev = state.SuspLoadFrontEnv;
            state.SuspLoadRearPrev = state.SuspLoadRearEnv;

            // A rise jumps 65% of the way to the new change, while a fall multiplies by 0.55. For
            // example, a change of 0.02 from zero gives 0.013, then 0.00715, 0.0039 and 0.00216
            // over quiet frames. The next step, 0.00119, is below 0.002 and is snapped to zero.
            if (loadFrontDelta > state.SuspLoadFrontEventEnv)
                state.SuspLoadFrontEventEnv = state.SuspLoadFrontEventEnv * 0.35 + loadFrontDelta * 0.65;
            else
                state.SuspLoadFrontEventEnv *= 0.55;

            if (loadRearDelta > state.SuspLoadRearEventEnv)
                state.SuspLoadRearEventEnv = state.SuspLoadRearEventEnv * 0.35 + loadRearDelta * 0.65;
            else
                state.SuspLoadRearEventEnv *= 0.55;

            if (state.SuspLoadFrontEventEnv < 0.002) state.SuspLoadFrontEventEnv = 0.0;
            if (state.SuspLoadRearEventEnv < 0.002) state.SuspLoadRearEventEnv = 0.0;

            // With alpha 0.985 the base almost equals the current energy, so the positive residual
            // is only 1.5% of each rise. For example, base 0.2 and energy 0.4 give base 0.397 and
            // residual 0.003. Falls give a residual of zero.
            state.SuspHybridFrontBase = Smooth(state.SuspHybridFrontBase, avgFrontEn, 0.985);
            state.SuspHybridRearBase = Smooth(state.SuspHybridRearBase, avgRearEn, 0.985);

            double hybridFrontResidual = Math.Max(0.0, avgFrontEn - state.SuspHybridFrontBase);
            double hybridRearResidual = Math.Max(0.0, avgRearEn - state.SuspHybridRearBase);

            // The learners are fed only on valid samples, but their norms below are read every
            // frame, including frames they did not learn from.
            if (suspHasRealLearningSample)
            {
                state.SuspHybridFrontLearner.Update(hybridFrontResidual);
                state.SuspHybridRearLearner.Update(hybridRearResidual);
            }

            double hybridFrontNorm = state.SuspHybridFrontLearner.GetNorm(hybridFrontResidual);
            double hybridRearNorm = state.SuspHybridRearLearner.GetNorm(hybridRearResidual);

            // Tyre influence: motion-based base drive per axle, weighted by tyre signals and speed.
            double baseMotion = Math.Abs(input.MotionHeave) * 1.6 + Math.Abs(input.MotionSway) * 0.8;
            baseMotion = Clamp01(baseMotion);
            double baseFront = baseMotion * (0.4 + 0.6 * input.TyreFront);
            double baseRear = baseMotion * (0.4 + 0.6 * input.TyreRear);
            // Keep the factor subtle
            double speedGripFactor = 0.2 + 0.8 * input.SpeedNorm;
            // The factor runs from 0.2 at SpeedNorm 0 to 1.0 at SpeedNorm 1. The clamps cover
            // SpeedNorm values outside that range.
            if (speedGripFactor < 0) speedGripFactor = 0;
            if (speedGripFactor > 1) speedGripFactor = 1;
            baseFront *= speedGripFactor;
            baseRear *= speedGripFactor;
            // Grain and harshness are each clamped before weighting. The weights 0.70 and 0.30 sum
            // to 1, so surfaceProof already lies in 0..1.
            double surfaceProof = Clamp01(
                Clamp01(input.SurfaceGrain) * 0.70 +
                Clamp01(input.SurfaceHarshness) * 0.30);
            // Rough-surface proof ramps in between 6 and 24 km/h and multiplies both paths below.
            double roughProofSpeedGate = SmoothStep(6.0, 24.0, input.SpeedKmh);
            double roughProofSurfaceGate = SmoothStep(0.16, 0.58, surfaceProof);
            // The weights sum to 1.0. The largest weight goes to the oscillation envelope, which
            // is why that envelope has to be updated earlier in the frame.
            double roughOscEvidenceFront = Clamp01(
                state.SuspFrontOscillationEnv * 0.42 +
                suspOscillationFront * 0.34 +
                oscFront * 0.16 +
                baseFront * 0.08);
            double roughOscEvidenceRear = Clamp01(
                state.SuspRearOscillationEnv * 0.42 +
                suspOscillationRear * 0.34 +
                oscRear * 0.16 +
                baseRear * 0.08);
            // The oscillation path needs surface evidence. The residual path needs no surface
            // input but is capped at 0.68 before the speed gate. Either path alone can produce
            // rough-surface proof.
            double roughOscProofFront = roughProofSurfaceGate * SmoothStep(0.045, 0.24, roughOscEvidenceFront);
            double roughOscProofRear = roughProofSurfaceGate * SmoothStep(0.045, 0.24, roughOscEvidenceRear);
            double roughResidualGateFront = SmoothStep(0.105, 0.405, roughOscEvidenceFront) * SmoothStep(0.030, 0.190, avgFrontEn);
            double roughResidualGateRear = SmoothStep(0.105, 0.405, roughOscEvidenceRear) * SmoothStep(0.030, 0.190, avgRearEn);
            double roughSurfaceProofFront = Clamp01(roughProofSpeedGate * Math.Max(roughOscProofFront, roughResidualGateFront * 0.68));
            double roughSurfaceProofRear = Clamp01(roughProofSpeedGate * Math.Max(roughOscProofRear, roughResidualGateRear * 0.68));

            // Motion base and the oscillation envelope are added on top of the learner's
            // normalized residual. The result is clamped, so a fully driven axle stays at 1.
            hybridFrontNorm = Clamp01(hybridFrontNorm + 0.22 * baseFront + 0.24 * state.SuspFrontOscillationEnv);
            hybridRearNorm = Clamp01(hybridRearNorm + 0.22 * baseRear + 0.24 * state.SuspRearOscillationEnv);

            // The floor is built from the normalizer-derived values, and the boost is capped at
            // 0.18. The boost shrinks as the norm grows: with norm 0.5 and a full boost, 0.5 +
            // 0.18·0.79 gives about 0.642. At norm 1, only 58% of the boost is added.
            double frontKernelFloor = Clamp01(suspMotionFront * 0.11 + suspOscillationFront * 0.24 + suspImpactProofFront * 0.015);
            double rearKernelFloor = Clamp01(suspMotionRear * 0.11 + suspOscillationRear * 0.24 + suspImpactProofRear * 0.015);
            double frontKernelBoost = Math.Min(0.18, frontKernelFloor);
            double rearKernelBoost = Math.Min(0.18, rearKernelFloor);
            hybridFrontNorm = Clamp01(hybridFrontNorm + frontKernelBoost * (1.0 - 0.42 * hybridFrontNorm));
            hybridRearNorm = Clamp01(hybridRearNorm + rearKernelBoost * (1.0 - 0.42 * hybridRearNorm));

            // Support needs both speed-gated surface proof and oscillation, motion or base
            // evidence. If either factor is zero, there is no support.
            double roughFrontProofSupport = Clamp01(
                roughSurfaceProofFront * (roughOscEvidenceFront * 0.66 + suspMotionFront * 0.20 + baseFront * 0.14));
            double roughRearProofSupport = Clamp01(
                roughSurfaceProofRear * (roughOscEvidenceRear * 0.66 + suspMotionRear * 0.20 + baseRear * 0.14));
            // The addition reaches its 0.126 cap once support is about 0.543 (0.126 / 0.232). It
            // is reduced by up to 52% as the existing norm approaches 1. The value is also
            // returned as the rough-surface support output.
            double roughFrontProofVibrationSupport = Math.Min(0.126, roughFrontProofSupport * 0.232) * (1.0 - 0.52 * hybridFrontNorm);
            double roughRearProofVibrationSupport = Math.Min(0.126, roughRearProofSupport * 0.232) * (1.0 - 0.52 * hybridRearNorm);
            hybridFrontNorm = Clamp01(hybridFrontNorm + roughFrontProofVibrationSupport);
            hybridRearNorm = Clamp01(hybridRearNorm + roughRearProofVibrationSupport);

            // 3. Fallback to TC-Proxy Vibration if Suspension is silent AND TC mode enabled
            if (input.UseTCProxySignals && input.TcProxy > 0.02 && input.SpeedKmh > 5.0 && (hybridFrontNorm + hybridRearNorm) < 0.03)
            {
                // Math.Max only ever raises the norms. For example, TcProxy 0.4 gives 0.26 at the
                // front and 0.221 at the rear, and it applies only when the two suspension norms
                // together are below 0.03.
                double proxyNorm = Clamp01(input.TcProxy * 0.65);
                hybridFrontNorm = Math.Max(hybridFrontNorm, proxyNorm);
                hybridRearNorm = Math.Max(hybridRearNorm, proxyNorm * 0.85);
            }

            // 4. Save raw vibration norms
            double suspVibFrontNormRaw = hybridFrontNorm;
            double suspVibRearNormRaw = hybridRearNorm;

            // Low-level shaping
            suspVibFrontNormRaw = (suspVibFrontNormRaw > 0) ? Math.Pow(suspVibFrontNormRaw, 1.15) : 0;
            // An exponent of 1.15 lowers mid-range values slightly, for example 0.5 becomes about
            // 0.451, while leaving 0 and 1 unchanged.
            suspVibRearNormRaw = (suspVibRearNormRaw > 0) ? Math.Pow(suspVibRearNormRaw, 1.15) : 0;

            // Load shift event boost (SuspLoadFrontEventEnv)
            double brakeVal = Clamp01(input.Brake + input.Handbrake);
            // Braking counts from 0.25 and saturates at 0.60: a combined brake of 0.5 gives about
            // 0.714. The speed gate ramps from 10 to 70 km/h, and each boost adds at most 0.09 to
            // its axle.
            double brakeTrans = Clamp01((brakeVal - 0.25) / 0.35);
            double speedGate = Clamp01((input.SpeedKmh - 10.0) / 60.0);
            double loadFrontEvt01 = Clamp01(state.SuspLoadFrontEventEnv);
            double loadFrontBoost = loadFrontEvt01 * brakeTrans * speedGate;
            
            double throttleVal = Clamp01(input.Throttle);
            double throttleTrans = Clamp01((throttleVal - 0.25) / 0.35);
            double loadRearEvt01 = Clamp01(state.SuspLoadRearEventEnv);
            double loadRearBoost = loadRearEvt01 * throttleTrans * speedGate;
            
            suspVibFrontNormRaw = Clamp01(suspVibFrontNormRaw + loadFrontBoost * 0.09);
            suspVibRearNormRaw = Clamp01(suspVibRearNormRaw + loadRearBoost * 0.09);

            // At strength 1 this gives attack 0.35, decay 0.96 and a zero floor of 0.0005. At
            // strength 2 it gives 0.18, 0.92 and 0.00125. At strength 0 the raw 0.52, 1.00 and
            // −0.00025 are clamped to 0.45, 0.99 and 0.0002.
            double stStrength = ClampRange(input.STLearnerStrength, 0.0, 2.0);
            double attackBase = ClampRange(0.35 - 0.17 * (stStrength - 1.0), 0.18, 0.45);
            double decayBase = ClampRange(0.96 - 0.04 * (stStrength - 1.0), 0.90, 0.99);
            double nullBase = ClampRange(0.0005 * (1.0 + 1.5 * (stStrength - 1.0)), 0.0002, 0.0015);

            // Smoothing followed by decay settles below a steady input. With attack 0.35 and decay
            // 0.96, x = (x + (v − x)·0.35)·0.96 gives about 0.894·v.
            state.SuspVibrationFront = Smooth(state.SuspVibrationFront, suspVibFrontNormRaw, attackBase);
            state.SuspVibrationRear = Smooth(state.SuspVibrationRear, suspVibRearNormRaw, attackBase);
            state.SuspVibrationFront *= decayBase;
            state.SuspVibrationRear *= decayBase;

            if (state.SuspVibrationFront < nullBase) state.SuspVibrationFront = 0.0;
            if (state.SuspVibrationRear < nullBase) state.SuspVibrationRear = 0.0;

            // ===========================================================
            // IMPACT ENGINE
            // ===========================================================
            // Global load-event sensitivity used by impact reinforcement.
            double loadFrontSensitivity01 = SmoothStep(0.0016, 0.016, state.SuspLoadFrontEventEnv);
            // Load-event envelopes between 0.0016 and 0.016 map onto 0..1 here. These
            // sensitivities only reinforce impacts; they never create vibration.
            double loadRearSensitivity01 = SmoothStep(0.0016, 0.016, state.SuspLoadRearEventEnv);
            // The learner's delta norm is scaled by 2.62 and clamped, so any value of about 0.38
            // or more already saturates.
            double deltaFrontNonlinearImpact01 = Clamp01(state.SuspHybridFrontLearner.GetDeltaNorm(hybridFrontResidual) * 2.62);
            double deltaRearNonlinearImpact01 = Clamp01(state.SuspHybridRearLearner.GetDeltaNorm(hybridRearResidual) * 2.62);
            // The impulse gate opens over a very small impact-proof range (0.00055..0.0036). The
            // threshold gate needs much larger proof (0.042..0.315).
            double frontImpactImpulseGate = SmoothStep(0.00055, 0.0036, suspImpactProofFront);
            double rearImpactImpulseGate = SmoothStep(0.00055, 0.0036, suspImpactProofRear);
            double frontImpactThreshold = SmoothStep(0.042, 0.315, suspImpactProofFront);
            double rearImpactThreshold = SmoothStep(0.042, 0.315, suspImpactProofRear);
            // Range gates use the ungated travel proximity. Heave gates use the per-wheel motion
            // scores.
            double frontImpactRangeGate = SmoothStep(0.30, 0.80, travelFrontMax);
            double rearImpactRangeGate = SmoothStep(0.30, 0.80, travelRearMax);
            double frontImpactHeaveGate = SmoothStep(0.18, 0.72, rangeFrontMotionMax);
            double rearImpactHeaveGate = SmoothStep(0.18, 0.72, rangeRearMotionMax);
            // The calm gate fires only when an impulse arrives while axle motion and oscillation
            // are both low, and it contributes at most 0.72.
            double frontImpactCalmGate = frontImpactImpulseGate * (1.0 - SmoothStep(0.018, 0.070, suspMotionFront)) * (1.0 - SmoothStep(0.025, 0.095, suspOscillationFront)) * 0.72;
            double rearImpactCalmGate = rearImpactImpulseGate * (1.0 - SmoothStep(0.018, 0.070, suspMotionRear)) * (1.0 - SmoothStep(0.025, 0.095, suspOscillationRear)) * 0.72;
            
            // Kernel impact adds the calm gate to an impulse-or-threshold strength times the
            // better of travel evidence and the range×heave product.
            double frontKernelImpact01 = Clamp01(frontImpactCalmGate + Math.Max(frontImpactImpulseGate, frontImpactThreshold * 0.72) * Math.Max(therFrontMax, frontImpactRangeGate * frontImpactHeaveGate));
            double rearKernelImpact01 = Clamp01(rearImpactCalmGate + Math.Max(rearImpactImpulseGate, rearImpactThreshold * 0.72) * Math.Max(therRearMax, rearImpactRangeGate * rearImpactHeaveGate));
            // Delta reinforcement: allow sharp non-travel impacts to override weak general learner score.
            double frontImpactConfidenceFloor = Math.Max(
                0.42 * frontImpactHeaveGate,
                Math.Max(therFrontMax, frontImpactRangeGate * 0.78));
            // The confidence floor can be reached through heave alone (up to 0.42), ther, or range
            // (up to 0.78). This lets a sharp learner delta or load event score without travel
            // proximity.
            double rearImpactConfidenceFloor = Math.Max(
                0.42 * rearImpactHeaveGate,
                Math.Max(therRearMax, rearImpactRangeGate * 0.78));
            double frontImpactDeltaReinforce01 = Clamp01(Math.Max(deltaFrontNonlinearImpact01, loadFrontSensitivity01 * 0.82) * frontImpactConfidenceFloor);
            double rearImpactDeltaReinforce01 = Clamp01(Math.Max(deltaRearNonlinearImpact01, loadRearSensitivity01 * 0.82) * rearImpactConfidenceFloor);
            // Sustained oscillation can bridge into an impact score, but only while both the range
            // and heave gates are open.
            double frontImpactOscillationBridge01 = Clamp01(SmoothStep(0.015, 0.078, state.SuspFrontOscillationEnv) * frontImpactRangeGate * frontImpactHeaveGate * 0.68);
            double rearImpactOscillationBridge01 = Clamp01(SmoothStep(0.015, 0.078, state.SuspRearOscillationEnv) * rearImpactRangeGate * rearImpactHeaveGate * 0.68);
            // The density term reacts to the small hybrid residual, from 0.008 to 0.048, scaled by
            // the same travel-or-range evidence.
            double frontResidualDensityImpact01 = Clamp01(SmoothStep(0.008, 0.048, hybridFrontResidual) * Math.Max(therFrontMax, frontImpactRangeGate * frontImpactHeaveGate) * 0.82);
            double rearResidualDensityImpact01 = Clamp01(SmoothStep(0.008, 0.048, hybridRearResidual) * Math.Max(therRearMax, rearImpactRangeGate * rearImpactHeaveGate) * 0.82);
            // The core is the maximum of all candidates, so the order of these Max steps does not
            // change the result. Each candidate is already limited to 0..1.
            double frontImpactCore01 = therFrontMax;
            double rearImpactCore01 = therRearMax;
            frontImpactCore01 = Math.Max(frontImpactCore01, frontKernelImpact01);
            rearImpactCore01 = Math.Max(rearImpactCore01, rearKernelImpact01);
            frontImpactCore01 = Math.Max(frontImpactCore01, frontImpactDeltaReinforce01);
            rearImpactCore01 = Math.Max(rearImpactCore01, rearImpactDeltaReinforce01);
            frontImpactCore01 = Math.Max(frontImpactCore01, frontImpactOscillationBridge01);
            rearImpactCore01 = Math.Max(rearImpactCore01, rearImpactOscillationBridge01);
            frontImpactCore01 = Math.Max(frontImpactCore01, frontResidualDensityImpact01);
            rearImpactCore01 = Math.Max(rearImpactCore01, rearResidualDensityImpact01);
            // The load impulse needs an impulse gate, heave or range, and a load or learner event
            // all at once. It is capped at 0.42.
            double frontImpactLoadImpulse01 = Clamp01(frontImpactImpulseGate * Math.Max(frontImpactHeaveGate, frontImpactRangeGate * 0.76) * Math.Max(loadFrontSensitivity01, deltaFrontNonlinearImpact01 * 0.72) * 0.42);
            double rearImpactLoadImpulse01 = Clamp01(rearImpactImpulseGate * Math.Max(rearImpactHeaveGate, rearImpactRangeGate * 0.76) * Math.Max(loadRearSensitivity01, deltaRearNonlinearImpact01 * 0.72) * 0.42);
            frontImpactCore01 = Math.Max(frontImpactCore01, frontImpactLoadImpulse01);
            rearImpactCore01 = Math.Max(rearImpactCore01, rearImpactLoadImpulse01);

            // Noise floor on the impact score
            if (frontImpactCore01 < 0.014) frontImpactCore01 = 0.0;
            else frontImpactCore01 = Clamp01((frontImpactCore01 - 0.014) / 0.986);
            // Scores below 0.014 are removed and the rest are rescaled so 1 stays 1. For example,
            // 0.5 becomes about 0.493.
            if (rearImpactCore01 < 0.014) rearImpactCore01 = 0.0;
            else rearImpactCore01 = Clamp01((rearImpactCore01 - 0.014) / 0.986);

            // Impact density: sustained high scores without a fresh rise are treated as dense texture
            double frontImpactRise = frontImpactCore01 - state.SuspImpactFrontNormPrev;
            // Rise is measured against the previous frame's final core score, which is stored only
            // after the density envelope is updated.
            double rearImpactRise = rearImpactCore01 - state.SuspImpactRearNormPrev;
            double frontImpactRise01 = SmoothStep(0.05, 0.22, frontImpactRise);
            double rearImpactRise01 = SmoothStep(0.05, 0.22, rearImpactRise);
            double frontImpactDensityTarget = SmoothStep(0.25, 0.62, frontImpactCore01) * (1.0 - frontImpactRise01);
            double rearImpactDensityTarget = SmoothStep(0.25, 0.62, rearImpactCore01) * (1.0 - rearImpactRise01);
            // The density envelope rises slowly (3.5% per frame) and falls fast (it keeps 45%).
            // Only long runs of high scores without fresh rises build it up.
            state.SuspImpactFrontDensityEnv = SmoothAttackRelease(state.SuspImpactFrontDensityEnv, frontImpactDensityTarget, 0.035, 0.45);
            state.SuspImpactRearDensityEnv = SmoothAttackRelease(state.SuspImpactRearDensityEnv, rearImpactDensityTarget, 0.035, 0.45);
            if (state.SuspImpactFrontDensityEnv < 0.001) state.SuspImpactFrontDensityEnv = 0.0;
            if (state.SuspImpactRearDensityEnv < 0.001) state.SuspImpactRearDensityEnv = 0.0;
            state.SuspImpactFrontNormPrev = frontImpactCore01;
            state.SuspImpactRearNormPrev = rearImpactCore01;
            // A fresh rise can cut the mask by up to 82%, so a new hit is not treated as texture.
            double frontImpactDensityMask01 = Clamp01(state.SuspImpactFrontDensityEnv * (1.0 - 0.82 * frontImpactRise01));
            double rearImpactDensityMask01 = Clamp01(state.SuspImpactRearDensityEnv * (1.0 - 0.82 * rearImpactRise01));

            // --- Score curve for impact ONLY (fast and localized) ---
            double impactNormFront = frontImpactCore01;
            // impactNorm starts from the floored core score. The shaping below can push it above
            // 1.
            double impactNormRear = rearImpactCore01;

            // Extra transient punch to ensure visual readable hits despite low master gain
            double impactPunch = ClampRange(input.SuspImpactPunch * 1.78, 0.5, 3.2);
            // Punch scales the input by 1.78 within 0.5..3.2, and the exponent is 0.36 divided by
            // that, kept within 0.22..0.7. For example, input 1 gives punch 1.78 and exponent
            // 0.22. Input 0.5 gives 0.89 and 0.404, so 0.1 becomes 0.394 and then 0.351 after the
            // multiply.
            double impactExponent = ClampRange(0.36 / Math.Max(0.6, impactPunch), 0.22, 0.7);

            // An exponent below 1 lifts small scores. Values at or below 1e-6 skip this step,
            // because with exponent 0.22, 1e-6 would otherwise jump to about 0.048.
            if (impactNormFront > 1e-6) impactNormFront = Math.Pow(impactNormFront, impactExponent);
            if (impactNormRear > 1e-6) impactNormRear = Math.Pow(impactNormRear, impactExponent);

            impactNormFront *= impactPunch;
            impactNormRear *= impactPunch;

            // Dense texture trims impacts by up to 30%.
            double impactFrontDensityMask = Lerp(1.0, 0.70, frontImpactDensityMask01);
            double impactRearDensityMask = Lerp(1.0, 0.70, rearImpactDensityMask01);
            impactNormFront *= impactFrontDensityMask;
            impactNormRear *= impactRearDensityMask;

            // Impact Envelopes: asymmetric attack/release, independent of the vibration envelope
            double frontImpactRelease = Lerp(0.60, 0.24, frontImpactDensityMask01);
            // Attack 0.97 follows rises almost at once. On a fall, the share of the old value kept
            // per frame drops from 60% to 24% as density grows.
            double rearImpactRelease = Lerp(0.60, 0.24, rearImpactDensityMask01);
            state.SuspImpactFront = SmoothAttackRelease(state.SuspImpactFront, impactNormFront, 0.97, frontImpactRelease);
            state.SuspImpactRear = SmoothAttackRelease(state.SuspImpactRear, impactNormRear, 0.97, rearImpactRelease);
            // This scale is applied every frame, including during rises. With attack 0.97 and
            // scale 0.875, a steady target v settles near 0.872·v.
            double frontImpactPostReleaseScale = Lerp(0.875, 0.62, frontImpactDensityMask01);
            double rearImpactPostReleaseScale = Lerp(0.875, 0.62, rearImpactDensityMask01);
            state.SuspImpactFront *= frontImpactPostReleaseScale;
            state.SuspImpactRear *= rearImpactPostReleaseScale;
            // The cap falls from 3.2 to 0.20 with density. The pull toward it is 0.62 times the
            // mask, so when the mask is 0 the cap has no effect.
            double frontImpactStackMaxScore = Lerp(3.2, 0.20, frontImpactDensityMask01);
            double rearImpactStackMaxScore = Lerp(3.2, 0.20, rearImpactDensityMask01);
            if (state.SuspImpactFront > frontImpactStackMaxScore)
                state.SuspImpactFront = Lerp(state.SuspImpactFront, frontImpactStackMaxScore, 0.62 * frontImpactDensityMask01);
            if (state.SuspImpactRear > rearImpactStackMaxScore)
                state.SuspImpactRear = Lerp(state.SuspImpactRear, rearImpactStackMaxScore, 0.62 * rearImpactDensityMask01);

            // Optional burnout/braking boost for impacts
            double impactBurnoutBoost = ClampRange(input.SuspImpactBurnoutBoost * 1.25, 0.5, 2.5);
            // Input 1 becomes 1.25. The boost is applied only above 1.001, so the 0.5 lower clamp
            // never weakens impacts.
            if (impactBurnoutBoost > 1.001)
            {
                // Front: braking load transfer event
                double frontLoadEvt = 0.0;
                // Front events count from an event envelope of 0.006 and saturate at 0.030.
                if (state.SuspLoadFrontEventEnv > 0.006)
                    frontLoadEvt = Clamp01((state.SuspLoadFrontEventEnv - 0.006) / 0.024);
                double brakeLoadEvt = Clamp01(input.Brake) * frontLoadEvt;

                // Rear: throttle load transfer event
                double rearLoadEvt = 0.0;
                if (state.SuspLoadRearEventEnv > 0.006)
                    rearLoadEvt = Clamp01((state.SuspLoadRearEventEnv - 0.006) / 0.024);
                // The rear event is the throttle-scaled rear load event, built the same way as the
                // front one.
                double throttleLoadEvt = Clamp01(input.Throttle) * rearLoadEvt;

                // Simple burnout/launch proxy: high throttle at low speed with rear slip
                double burnoutProxy = 0.0;
                // For example, SpeedNorm 0.1, throttle 0.5 and rear slip 0.675 give slip 0.5, th
                // 0.5 and speedInv 0.6, so burnoutProxy = 0.15.
                if (input.SpeedNorm < 0.25 && input.Throttle > 0.2)
                {
                    double slip = Clamp01((input.SlipRearIntensity - 0.35) / 0.65);
                    double th = Clamp01((input.Throttle - 0.2) / 0.6);
                    double speedInv = Clamp01((0.25 - input.SpeedNorm) / 0.25);
                    burnoutProxy = slip * th * speedInv;
                }
                double burnoutEvt = Math.Max(throttleLoadEvt, burnoutProxy); // Rear axle assumed driven

                // An event of 0 leaves the axle unchanged, and a full event multiplies it by the
                // whole boost.
                double effBoostFL = 1.0 + (impactBurnoutBoost - 1.0) * brakeLoadEvt;
                double effBoostRL = 1.0 + (impactBurnoutBoost - 1.0) * burnoutEvt;

                state.SuspImpactFront *= effBoostFL;
                state.SuspImpactRear *= effBoostRL;
            }

            // Impact values below 0.0005 are zeroed after the boost.
            if (state.SuspImpactFront < 0.0005) state.SuspImpactFront = 0.0;
            if (state.SuspImpactRear < 0.0005) state.SuspImpactRear = 0.0;

            // ===========================================================

            // Per-wheel modulation using intensity shares
            double sumIntensityFront = state.SuspFLIntensity + state.SuspFRIntensity;
            // If both intensities on an axle are near zero, the sum is replaced by 1. The left
            // share then clamps to 0.25 and the right share becomes 0.75.
            double sumIntensityRear = state.SuspRLIntensity + state.SuspRRIntensity;
            if (sumIntensityFront < 1e-6) sumIntensityFront = 1.0;
            if (sumIntensityRear < 1e-6) sumIntensityRear = 1.0;

            // Left shares are held within 25–75%, and each right share is the complement, so every
            // pair sums to 1 and the axle total is kept.
            double shareFL = ClampShare(state.SuspFLIntensity / sumIntensityFront);
            double shareRL = ClampShare(state.SuspRLIntensity / sumIntensityRear);
            double shareFR = 1.0 - shareFL;
            double shareRR = 1.0 - shareRL;

            // Per-wheel discrimination using motion balance
            // Share(wheel) = intensity share blended toward the left-right balance, scaled by confidence
            // Confidence must be strong enough to call actual shares.
            double leftRightBalance = suspMotionFL + suspMotionFR + 0.65 * (suspOscillationFL + suspOscillationFR) + 0.45 * (suspImpactProofFL + suspImpactProofFR);
            // The pull toward the balance share is at most 22%, and only with strong confidence
            // and enough activity. For example, confidence 0.82 and balance 0.35 give the full
            // 0.22, so shares 0.5 and 0.7 blend to 0.544.
            if (leftRightBalance > 1e-5)
            {
                double balanceShareFL = ClampShare((suspMotionFL + 0.65 * suspOscillationFL + 0.45 * suspImpactProofFL) / leftRightBalance);
                double frontMotionConfidence = 0.22 * SmoothStep(0.35, 0.82, suspMotionConfidenceFront)
                                             * SmoothStep(0.04, 0.35, leftRightBalance);
                shareFL = Lerp(shareFL, balanceShareFL, frontMotionConfidence);
                shareFR = 1.0 - shareFL;
            }

            double rearLeftRightBalance = suspMotionRL + suspMotionRR + 0.65 * (suspOscillationRL + suspOscillationRR) + 0.45 * (suspImpactProofRL + suspImpactProofRR);
            if (rearLeftRightBalance > 1e-5)
            {
                // The rear axle uses the same balance blend as the front, built from the rear
                // wheels' normalizer-derived values.
                double balanceShareRL = ClampShare((suspMotionRL + 0.65 * suspOscillationRL + 0.45 * suspImpactProofRL) / rearLeftRightBalance);
                double rearMotionConfidence = 0.22 * SmoothStep(0.35, 0.82, suspMotionConfidenceRear)
                                              * SmoothStep(0.04, 0.35, rearLeftRightBalance);
                shareRL = Lerp(shareRL, balanceShareRL, rearMotionConfidence);
                shareRR = 1.0 - shareRL;
            }

            // Per-wheel vibration splits the axle envelope, so FL + FR always equals the front
            // value.
            state.SuspVibrationFL = state.SuspVibrationFront * shareFL;
            state.SuspVibrationFR = state.SuspVibrationFront * shareFR;
            state.SuspVibrationRL = state.SuspVibrationRear * shareRL;
            state.SuspVibrationRR = state.SuspVibrationRear * shareRR;

            // Per-wheel impact modulation using the same shares
            state.SuspImpactFL = state.SuspImpactFront * shareFL;
            // Impacts are split with the same shares as vibration, including any balance
            // adjustment.
            state.SuspImpactFR = state.SuspImpactFront * shareFR;
            state.SuspImpactRL = state.SuspImpactRear * shareRL;
            state.SuspImpactRR = state.SuspImpactRear * shareRR;

            // --- Low-speed global ramp ---
            double coldStartRamp01 = 1.0;
            // The ramp is 0 at 3 km/h or below and rises linearly to 1 at 6 km/h; 4.5 km/h gives
            // 0.5. A NaN or infinite speed leaves the ramp at 1.
            if (!double.IsNaN(input.SpeedKmh) && !double.IsInfinity(input.SpeedKmh))
            {
                if (input.SpeedKmh <= 3.0) coldStartRamp01 = 0.0;
                else if (input.SpeedKmh < 6.0)
                {
                    coldStartRamp01 = (input.SpeedKmh - 3.0) / (6.0 - 3.0);
                    if (coldStartRamp01 < 0.0) coldStartRamp01 = 0.0;
                    if (coldStartRamp01 > 1.0) coldStartRamp01 = 1.0;
                }
            }
            // The ramp scales the stored envelopes themselves, not only the outputs. At 3 km/h or
            // below, vibration and impact state is zeroed, and the next frame starts from zero.
            state.SuspVibrationFront *= coldStartRamp01;
            state.SuspVibrationRear *= coldStartRamp01;
            state.SuspImpactFront *= coldStartRamp01;
            state.SuspImpactRear *= coldStartRamp01;

            // Per-wheel values were split before the ramp, so they need their own scaling to stay
            // consistent with the axle totals.
            state.SuspVibrationFL *= coldStartRamp01;
            state.SuspVibrationFR *= coldStartRamp01;
            state.SuspVibrationRL *= coldStartRamp01;
            state.SuspVibrationRR *= coldStartRamp01;
            state.SuspImpactFL *= coldStartRamp01;
            state.SuspImpactFR *= coldStartRamp01;
            state.SuspImpactRL *= coldStartRamp01;
            state.SuspImpactRR *= coldStartRamp01;

            // Per-wheel deltas are returned as absolute values. The rough-surface proof and
            // support values exist only in this output and are not kept in state.
            return new SuspensionOutputs
            {
                SuspFLDelta = absDFL,
                SuspFRDelta = absDFR,
                SuspRLDelta = absDRL,
                SuspRRDelta = absDRR,
                SuspFLIntensity = state.SuspFLIntensity,
                SuspFRIntensity = state.SuspFRIntensity,
                SuspRLIntensity = state.SuspRLIntensity,
                SuspRRIntensity = state.SuspRRIntensity,
                SuspVibrationFront = state.SuspVibrationFront,
                SuspVibrationRear = state.SuspVibrationRear,
                SuspImpactFront = state.SuspImpactFront,
                SuspImpactRear = state.SuspImpactRear,
                SuspVibrationFL = state.SuspVibrationFL,
                SuspVibrationFR = state.SuspVibrationFR,
                SuspVibrationRL = state.SuspVibrationRL,
                SuspVibrationRR = state.SuspVibrationRR,
                SuspImpactFL = state.SuspImpactFL,
                SuspImpactFR = state.SuspImpactFR,
                SuspImpactRL = state.SuspImpactRL,
                SuspImpactRR = state.SuspImpactRR,
                SuspTravelMagEnv = state.SuspTravelMagEnv,
                SuspDampMagEnv = state.SuspDampMagEnv,
                SuspLoadFrontEnv = state.SuspLoadFrontEnv,
                SuspLoadRearEnv = state.SuspLoadRearEnv,
                SuspLoadFrontEventEnv = state.SuspLoadFrontEventEnv,
                SuspLoadRearEventEnv = state.SuspLoadRearEventEnv,
                SuspRoughSurfaceProofFront = roughSurfaceProofFront,
                SuspRoughSurfaceProofRear = roughSurfaceProofRear,
                SuspRoughSurfaceSupportFront = roughFrontProofVibrationSupport,
                SuspRoughSurfaceSupportRear = roughRearProofVibrationSupport
            };
        }

        /// <summary>
        /// A sample counts when there is some signal and the car is moving, or the signal itself is
        /// large. Non-finite speed is treated as 0 and SpeedNorm is clamped. For example, a
        /// stationary car with zero deltas, zero damper values and confidence 0.1 is rejected. A
        /// delta of 0.003 is accepted at any speed, because it exceeds 0.0025.
        /// </summary>
        private static bool IsValidSuspensionLearningSample(double speedKmh, double speedNorm, double travelMag, double dampMag, double normalizedMotion, double normalizedConfidence)
        {
            double safeSpeed = !double.IsNaN(speedKmh) && !double.IsInfinity(speedKmh) ? Math.Max(0.0, speedKmh) : 0.0;
            double safeSpeedNorm = Clamp01(speedNorm);
            double safeMotion = Math.Max(Math.Max(Math.Abs(travelMag), Math.Abs(dampMag)), normalizedMotion * 0.20);
            bool hasSignal = safeMotion > 1e-7 || normalizedConfidence > 0.12;
            bool movingEnough = safeSpeed > 3.0 || safeSpeedNorm > 0.025 || safeMotion > 0.0025;
            return hasSignal && movingEnough;
        }

        /// <summary>
        /// Extremes widen at once, then creep back toward the current position by 0.055% per call.
        /// For example, range 0..1 at position 0.5 becomes 0.000275..0.999725. A wheel held still
        /// halves the gap in about 1260 calls. Non-finite positions are ignored.
        /// </summary>
        private static void UpdateTravelRange(double current, ref double min, ref double max)
        {
            if (double.IsNaN(current) || double.IsInfinity(current)) return;

            if (current < min)
            {
                min = current;
            }
            else
            {
                min += (current - min) * 0.00055;
            }

            if (current > max)
            {
                max = current;
            }
            else
            {
                max += (current - max) * 0.00055;
            }
        }

        /// <summary>
        /// Usage is 0 at the centre of the learned range and 1 at either end. For example, range
        /// 0..1 and position 0.95 give usage 0.9 and SmoothStep about 0.936. That is then scaled by
        /// range quality: a range of 0.01 with gain 20 gives 0.2, which maps to about 0.570.
        /// </summary>
        private static double GetTravelExtremeProximity(double current, double min, double max, double deltaScale)
        {
            if (double.IsNaN(current) || double.IsInfinity(current)) return 0;

            double range = max - min;
            if (Math.Abs(range) < 1e-9) return 0.0;

            double usage = Math.Abs(Clamp01((current - min) / range) - 0.5) * 2.0;
            double rangeQuality = SmoothStep(0.055, 0.32, Math.Abs(range) * deltaScale);

            return SmoothStep(0.68, 0.94, usage) * rangeQuality;
        }

        /// <summary>
        /// Both the change in velocity and a sign reversal score energy. For example, current 0.01,
        /// previous −0.008 and scale 20 give 0.36·0.70 + 0.216·0.65, about 0.392. A delta of
        /// exactly zero never counts as a sign flip.
        /// </summary>
        private static double GetOscillationEnergy(double currentDelta, double previousDelta, double scale)
        {
            double velocityChange = Math.Abs(currentDelta - previousDelta) * scale;
            double signFlip = ((currentDelta > 0.0 && previousDelta < 0.0) || (currentDelta < 0.0 && previousDelta > 0.0))
                ? Math.Min(Math.Abs(currentDelta), Math.Abs(previousDelta)) * scale * 1.35
                : 0.0;

            return Clamp01(velocityChange * 0.70 + signFlip * 0.65);
        }

        /// <summary>
        /// The two coefficients work in opposite directions. A higher attack rises faster, but a
        /// higher release falls slower, since release is the share of the old value kept on a fall.
        /// </summary>
        private static double SmoothAttackRelease(double previous, double target, double attack, double release)
        {
            if (target >= previous) return Smooth(previous, target, attack);
            return previous * release + target * (1.0 - release);
        }

        /// <summary>
        /// If the edges are equal or reversed, the result is a hard step at edge1. Otherwise the
        /// input is clamped to 0..1 and shaped with 3t² − 2t³. NaN input yields 0 through Clamp01.
        /// </summary>
        private static double SmoothStep(double edge0, double edge1, double x)
        {
            if (edge1 <= edge0) return x >= edge1 ? 1.0 : 0.0;
            double t = Clamp01((x - edge0) / (edge1 - edge0));
            return t * t * (3.0 - 2.0 * t);
        }

        /// <summary>
        /// Both infinities map to 0, not to the nearest bound, so +∞ returns 0.
        /// </summary>
        private static double Clamp01(double v)
        {
            if (double.IsNaN(v) || double.IsInfinity(v)) return 0.0;
            if (v < 0.0) return 0.0;
            if (v > 1.0) return 1.0;
            return v;
        }

        /// <summary>
        /// A NaN input fails both comparisons and is returned unchanged.
        /// </summary>
        private static double ClampRange(double v, double min, double max)
        {
            if (v < min) return min;
            if (v > max) return max;
            return v;
        }

        /// <summary>
        /// A higher alpha tracks the target faster. Alpha 0 or below keeps the previous value, and
        /// 1 or above jumps straight to the target.
        /// </summary>
        private static double Smooth(double previous, double target, double alpha)
        {
            if (alpha <= 0.0) return previous;
            if (alpha >= 1.0) return target;
            return previous + (target - previous) * alpha;
        }

        /// <summary>
        /// The weight t is not clamped, so t outside 0..1 extrapolates.
        /// </summary>
        private static double Lerp(double a, double b, double t)
        {
            return a + (b - a) * t;
        }

        private static double Max4(double a, double b, double c, double d)
        {
            return Math.Max(Math.Max(a, b), Math.Max(c, d));
        }

        /// <summary>
        /// Keeps each wheel's share of its axle within 25–75%.
        /// </summary>
        private static double ClampShare(double s)
        {
            if (s < 0.25) return 0.25;
            if (s > 0.75) return 0.75;
            return s;
        }
    }
}
