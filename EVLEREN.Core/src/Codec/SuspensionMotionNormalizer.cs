/*
 * Turns one sample of four raw suspension travel positions and four damper velocities into
 * unit-range signals, per wheel and per axle. Each wheel's travel is differenced against the
 * previous call. That difference and the damper velocity are scaled by gains that adapt to recent
 * peak magnitudes and blended into a motion value. Consecutive differences are compared to measure
 * oscillation, and impact is gated by normalized speed. Every call updates shared state (previous
 * travel, previous deltas and envelopes), so samples must arrive in order, and Reset starts a
 * fresh sequence.
 */
using System;
using EVLEREN.Core.Models;

namespace EVLEREN.Core.Codec
{
    using Math = System.Math;

    /// <summary>
    /// Converte suspensão bruta em quatro sinais reutilizáveis: movimento útil, oscilação,
    /// energia de impacto e confiança da fonte.
    /// </summary>
    public sealed class SuspensionMotionNormalizer
    {
        /// <summary>
        /// Stays false until the first Normalize after construction or Reset; that call seeds the
        /// previous travel values.
        /// </summary>
        private bool _initialized;

        /// <summary>
        /// Last travel reading per wheel, subtracted from the next reading to get a per-call delta
        /// with no time base.
        /// </summary>
        private double _prevTravelFL;
        private double _prevTravelFR;
        private double _prevTravelRL;
        private double _prevTravelRR;

        /// <summary>
        /// Delta from the previous call per wheel, used by OscillationEnergy to detect direction
        /// reversals.
        /// </summary>
        private double _prevDeltaFL;
        private double _prevDeltaFR;
        private double _prevDeltaRL;
        private double _prevDeltaRR;

        /// <summary>
        /// Peak-magnitude envelopes across all four wheels that drive the adaptive travel and
        /// velocity gains.
        /// </summary>
        private double _travelMagEnv;
        private double _velocityMagEnv;

        /// <summary>
        /// Smoothed axle outputs returned in MotionFront/Rear, OscillationFront/Rear and
        /// ImpactProofFront/Rear.
        /// </summary>
        private double _frontMotionEnv;
        private double _rearMotionEnv;
        private double _frontOscEnv;
        private double _rearOscEnv;
        private double _frontImpactEnv;
        private double _rearImpactEnv;

        /// <summary>
        /// Reinicia o estado interno. Depois do reset, a derivada da primeira amostra vale zero.
        /// </summary>
        public void Reset()
        {
            _initialized = false;
            _prevTravelFL = 0.0;
            _prevTravelFR = 0.0;
            _prevTravelRL = 0.0;
            _prevTravelRR = 0.0;
            _prevDeltaFL = 0.0;
            _prevDeltaFR = 0.0;
            _prevDeltaRL = 0.0;
            _prevDeltaRR = 0.0;
            _travelMagEnv = 0.0;
            _velocityMagEnv = 0.0;
            _frontMotionEnv = 0.0;
            _rearMotionEnv = 0.0;
            _frontOscEnv = 0.0;
            _rearOscEnv = 0.0;
            _frontImpactEnv = 0.0;
            _rearImpactEnv = 0.0;
        }

        public SuspensionMotionFrame Normalize(in SuspensionInputs input)
        {
            // NaN or infinite channels become 0, so a single bad reading cannot spread into the
            // envelopes and every later output.
            double fl = Safe(input.SuspFLRaw);
            double fr = Safe(input.SuspFRRaw);
            double rl = Safe(input.SuspRLRaw);
            double rr = Safe(input.SuspRRRaw);
            double dampFl = Safe(input.DampFLRaw);
            double dampFr = Safe(input.DampFRRaw);
            double dampRl = Safe(input.DampRLRaw);
            double dampRr = Safe(input.DampRRRaw);

            // Seeding previous travel with the current reading makes the first delta zero, not the
            // full raw position.
            if (!_initialized)
            {
                _prevTravelFL = fl;
                _prevTravelFR = fr;
                _prevTravelRL = rl;
                _prevTravelRR = rr;
                _initialized = true;
            }

            double deltaFl = fl - _prevTravelFL;
            double deltaFr = fr - _prevTravelFR;
            double deltaRl = rl - _prevTravelRL;
            double deltaRr = rr - _prevTravelRR;

            _prevTravelFL = fl;
            _prevTravelFR = fr;
            _prevTravelRL = rl;
            _prevTravelRR = rr;

            // Each envelope is fed only by the largest wheel magnitude, so the gain is shared by
            // all four wheels.
            double travelMag = Max4(Math.Abs(deltaFl), Math.Abs(deltaFr), Math.Abs(deltaRl), Math.Abs(deltaRr));
            double velocityMag = Max4(Math.Abs(dampFl), Math.Abs(dampFr), Math.Abs(dampRl), Math.Abs(dampRr));

            // Alpha 0.95 moves the envelope 95% of the way toward the new peak on each call, so it
            // follows recent samples closely.
            _travelMagEnv = Smooth(_travelMagEnv, travelMag, 0.95);
            _velocityMagEnv = Smooth(_velocityMagEnv, velocityMag, 0.95);

            // Gain that maps the current peak delta to about 0.04. For example, envelope 0.002
            // gives 0.04/0.002 = 20. Envelope 0.0005 gives 80, clamped to 48. An envelope at or
            // below 1e-5 falls back to 24, avoiding a huge or infinite gain.
            double travelScale = _travelMagEnv > 1.0e-5
                ? ClampRange(0.04 / _travelMagEnv, 2.0, 48.0)
                : 24.0;
            // Same scheme for damper velocity. Envelope 0.01 gives gain 12, so a damper at the
            // envelope maps to 0.12. The range is 1.5 to 32, with 12 as the fallback.
            double velocityScale = _velocityMagEnv > 1.0e-5
                ? ClampRange(0.12 / _velocityMagEnv, 1.5, 32.0)
                : 12.0;

            double normalizedTravelFl = Clamp01(Math.Abs(deltaFl) * travelScale);
            double normalizedTravelFr = Clamp01(Math.Abs(deltaFr) * travelScale);
            double normalizedTravelRl = Clamp01(Math.Abs(deltaRl) * travelScale);
            double normalizedTravelRr = Clamp01(Math.Abs(deltaRr) * travelScale);

            double normalizedVelocityFl = Clamp01(Math.Abs(dampFl) * velocityScale);
            double normalizedVelocityFr = Clamp01(Math.Abs(dampFr) * velocityScale);
            double normalizedVelocityRl = Clamp01(Math.Abs(dampRl) * velocityScale);
            double normalizedVelocityRr = Clamp01(Math.Abs(dampRr) * velocityScale);

            // Must run before the previous deltas are overwritten below; otherwise each delta
            // would be compared with itself and reversals could never be detected.
            double oscillationFl = OscillationEnergy(deltaFl, _prevDeltaFL, travelScale);
            double oscillationFr = OscillationEnergy(deltaFr, _prevDeltaFR, travelScale);
            double oscillationRl = OscillationEnergy(deltaRl, _prevDeltaRL, travelScale);
            double oscillationRr = OscillationEnergy(deltaRr, _prevDeltaRR, travelScale);

            _prevDeltaFL = deltaFl;
            _prevDeltaFR = deltaFr;
            _prevDeltaRL = deltaRl;
            _prevDeltaRR = deltaRr;

            // The weights sum to 1, so with both inputs in 0..1 the blend already stays in range,
            // velocity weighted slightly more than travel.
            double motionFl = Clamp01((0.42 * normalizedTravelFl) + (0.58 * normalizedVelocityFl));
            double motionFr = Clamp01((0.42 * normalizedTravelFr) + (0.58 * normalizedVelocityFr));
            double motionRl = Clamp01((0.42 * normalizedTravelRl) + (0.58 * normalizedVelocityRl));
            double motionRr = Clamp01((0.42 * normalizedTravelRr) + (0.58 * normalizedVelocityRr));

            double rawMotionFront = Clamp01(0.5 * (motionFl + motionFr));
            double rawMotionRear = Clamp01(0.5 * (motionRl + motionRr));
            double rawOscillationFront = Clamp01(0.5 * (oscillationFl + oscillationFr));
            double rawOscillationRear = Clamp01(0.5 * (oscillationRl + oscillationRr));

            // Speed gate: 0 at SpeedNorm 0.2 or below, 1 at 0.8 or above. At 0.5, t = 0.5 gives
            // 0.5.
            double speedPresence = SmoothStep(0.2, 0.8, input.SpeedNorm);

            // Impact is the larger of motion and oscillation, suppressed at low speed, so
            // suspension movement while nearly stopped does not count as impact.
            double impactFl = Clamp01(Math.Max(motionFl, oscillationFl) * speedPresence);
            double impactFr = Clamp01(Math.Max(motionFr, oscillationFr) * speedPresence);
            double impactRl = Clamp01(Math.Max(motionRl, oscillationRl) * speedPresence);
            double impactRr = Clamp01(Math.Max(motionRr, oscillationRr) * speedPresence);
            double rawImpactFront = Clamp01(0.5 * (impactFl + impactFr));
            double rawImpactRear = Clamp01(0.5 * (impactRl + impactRr));

            // Larger alpha follows faster: impact (0.68) reacts quickest, then oscillation (0.58),
            // then motion (0.55).
            _frontMotionEnv = Smooth(_frontMotionEnv, rawMotionFront, 0.55);
            _rearMotionEnv = Smooth(_rearMotionEnv, rawMotionRear, 0.55);
            _frontOscEnv = Smooth(_frontOscEnv, rawOscillationFront, 0.58);
            _rearOscEnv = Smooth(_rearOscEnv, rawOscillationRear, 0.58);
            _frontImpactEnv = Smooth(_frontImpactEnv, rawImpactFront, 0.68);
            _rearImpactEnv = Smooth(_rearImpactEnv, rawImpactRear, 0.68);

            // Presence works on raw, unscaled sums, so it reflects whether the channel carries
            // data at all, independent of the adaptive gains.
            double travelPresenceFront = Presence(Math.Abs(deltaFl) + Math.Abs(deltaFr));
            double travelPresenceRear = Presence(Math.Abs(deltaRl) + Math.Abs(deltaRr));
            double velocityPresenceFront = Presence(Math.Abs(dampFl) + Math.Abs(dampFr));
            double velocityPresenceRear = Presence(Math.Abs(dampRl) + Math.Abs(dampRr));

            // Both axles get the same heave, sway and surge values; only the travel and velocity
            // presences differ between them.
            double sourceFront = SourceKind(
                travelPresenceFront,
                velocityPresenceFront,
                input.MotionHeave,
                input.MotionSway,
                input.MotionSurge);

            double sourceRear = SourceKind(
                travelPresenceRear,
                velocityPresenceRear,
                input.MotionHeave,
                input.MotionSway,
                input.MotionSurge);

            double confidenceFront = Confidence(
                travelPresenceFront,
                velocityPresenceFront,
                sourceFront,
                input.SpeedKmh);

            double confidenceRear = Confidence(
                travelPresenceRear,
                velocityPresenceRear,
                sourceRear,
                input.SpeedKmh);

            // Per-wheel fields are this call's unsmoothed values, while the axle fields are the
            // smoothed envelopes.
            return new SuspensionMotionFrame
            {
                TravelFL = normalizedTravelFl,
                TravelFR = normalizedTravelFr,
                TravelRL = normalizedTravelRl,
                TravelRR = normalizedTravelRr,

                VelocityFL = normalizedVelocityFl,
                VelocityFR = normalizedVelocityFr,
                VelocityRL = normalizedVelocityRl,
                VelocityRR = normalizedVelocityRr,

                MotionFL = motionFl,
                MotionFR = motionFr,
                MotionRL = motionRl,
                MotionRR = motionRr,
                MotionFront = _frontMotionEnv,
                MotionRear = _rearMotionEnv,

                OscillationFL = oscillationFl,
                OscillationFR = oscillationFr,
                OscillationRL = oscillationRl,
                OscillationRR = oscillationRr,
                OscillationFront = _frontOscEnv,
                OscillationRear = _rearOscEnv,

                ImpactProofFL = impactFl,
                ImpactProofFR = impactFr,
                ImpactProofRL = impactRl,
                ImpactProofRR = impactRr,
                ImpactProofFront = _frontImpactEnv,
                ImpactProofRear = _rearImpactEnv,

                SourceFront = sourceFront,
                SourceRear = sourceRear,
                ConfidenceFront = confidenceFront,
                ConfidenceRear = confidenceRear,
            };
        }

        /// <summary>
        /// Preenche os campos de diagnóstico do frame com a física normalizada.
        /// </summary>
        public void WriteDebug(in SuspensionInputs input, ref CodecFrame output)
        {
            // Runs a full Normalize, which advances the shared state. Calling Normalize again on
            // the same sample would see zero travel deltas.
            SuspensionMotionFrame frame = Normalize(in input);

            // Only per-wheel travel and velocity plus the axle aggregates are copied; the
            // per-wheel motion, oscillation and impact values are not written.
            output.SuspDebugTravelFL = frame.TravelFL;
            output.SuspDebugTravelFR = frame.TravelFR;
            output.SuspDebugTravelRL = frame.TravelRL;
            output.SuspDebugTravelRR = frame.TravelRR;

            output.SuspDebugVelocityFL = frame.VelocityFL;
            output.SuspDebugVelocityFR = frame.VelocityFR;
            output.SuspDebugVelocityRL = frame.VelocityRL;
            output.SuspDebugVelocityRR = frame.VelocityRR;

            output.SuspDebugMotionFront = frame.MotionFront;
            output.SuspDebugMotionRear = frame.MotionRear;
            output.SuspDebugOscillationFront = frame.OscillationFront;
            output.SuspDebugOscillationRear = frame.OscillationRear;
            output.SuspDebugImpactProofFront = frame.ImpactProofFront;
            output.SuspDebugImpactProofRear = frame.ImpactProofRear;
            output.SuspDebugSourceFront = frame.SourceFront;
            output.SuspDebugSourceRear = frame.SourceRear;
            output.SuspDebugConfidenceFront = frame.ConfidenceFront;
            output.SuspDebugConfidenceRear = frame.ConfidenceRear;
        }

        /// <summary>
        /// Codes: 1 = travel and velocity both present, 2 = travel only, 3 = velocity only, 4 =
        /// only body motion exceeds 0.02 in summed absolute value, 0 = nothing. The codes are
        /// returned as doubles so they can go straight into the frame.
        /// </summary>
        private static double SourceKind(
            double travelPresence,
            double velocityPresence,
            double heave,
            double sway,
            double surge)
        {
            bool hasTravel = travelPresence > 0.05;
            bool hasVelocity = velocityPresence > 0.05;

            if (hasTravel && hasVelocity)
                return 1.0;
            if (hasTravel)
                return 2.0;
            if (hasVelocity)
                return 3.0;
            if (Math.Abs(heave) + Math.Abs(sway) + Math.Abs(surge) > 0.02)
                return 4.0;

            return 0.0;
        }

        private static double Confidence(
            double travelPresence,
            double velocityPresence,
            double sourceKind,
            double speedKmh)
        {
            double sourceBase;
            // Exact comparison is reliable because SourceKind returns only these literal values.
            if (sourceKind == 1.0)
                sourceBase = 0.95;
            else if (sourceKind == 2.0)
                sourceBase = 0.72;
            else if (sourceKind == 3.0)
                sourceBase = 0.66;
            else if (sourceKind == 4.0)
                sourceBase = 0.35;
            else
                sourceBase = 0.0;

            // Weights sum to 1, so diversity lies in 0..1, with travel presence counting a little
            // more than velocity presence.
            double diversity = Clamp01((0.55 * travelPresence) + (0.45 * velocityPresence));
            double speedSupport = SmoothStep(1.0, 8.0, speedKmh);
            // Each factor ranges from 0.35 to 1. Code 1 with full presence at 8 km/h or more gives
            // 0.95. The same input at standstill gives 0.95 × 0.35 = 0.3325. With zero presences
            // at standstill the result is 0.95 × 0.35 × 0.35 ≈ 0.116. Code 0 always yields 0.
            return Clamp01(sourceBase * (0.35 + 0.65 * diversity) * (0.35 + 0.65 * speedSupport));
        }

        private static double Presence(double value)
        {
            // Rises smoothly from 0 near zero to 1 once the summed magnitude reaches 0.004.
            return SmoothStep(1.0e-6, 0.004, Math.Abs(value));
        }

        /// <summary>
        /// Energia de oscilação sem depender de timer fixo. Detecta variação de direção
        /// da derivada e magnitude da variação; não usa sine/cosine.
        /// </summary>
        private static double OscillationEnergy(double currentDelta, double previousDelta, double scale)
        {
            // The change term alone responds to any variation in the delta, including acceleration
            // in one direction.
            double change = Math.Abs(currentDelta - previousDelta) * scale;
            double reversal = 0.0;

            // Only a strict sign flip counts; a zero delta on either side never registers as a
            // reversal.
            if ((currentDelta > 0.0 && previousDelta < 0.0) ||
                (currentDelta < 0.0 && previousDelta > 0.0))
            {
                // Worked example: +0.001 then −0.001 with scale 24. Change = 0.002 × 24 = 0.048.
                // Reversal = 0.001 × 24 × 1.35 = 0.0324. Energy = 0.048 × 0.7 + 0.0324 × 0.65 ≈
                // 0.0547.
                reversal = Math.Min(Math.Abs(currentDelta), Math.Abs(previousDelta)) * scale * 1.35;
            }

            return Clamp01((change * 0.7) + (reversal * 0.65));
        }

        private static double SmoothStep(double edge0, double edge1, double x)
        {
            // With degenerate edges this becomes a hard step at edge1 and avoids dividing by zero
            // or a negative width.
            if (edge1 <= edge0)
                return x >= edge1 ? 1.0 : 0.0;

            double t = Clamp01((x - edge0) / (edge1 - edge0));
            // Cubic Hermite curve 3t² − 2t³: 0 and 1 at the ends, flat slope at both ends, 0.5 at
            // the midpoint.
            return t * t * (3.0 - 2.0 * t);
        }

        private static double Smooth(double previous, double target, double alpha)
        {
            // Alpha values outside (0, 1) mean either hold the previous value or jump straight to
            // the target, never overshoot.
            if (alpha <= 0.0)
                return previous;
            if (alpha >= 1.0)
                return target;
            return previous + (target - previous) * alpha;
        }

        private static double ClampRange(double value, double min, double max)
        {
            if (value < min)
                return min;
            if (value > max)
                return max;
            return value;
        }

        private static double Clamp01(double value)
        {
            // Positive infinity maps to 0, not 1, so a non-finite value counts as no signal rather
            // than as full scale.
            if (double.IsNaN(value) || double.IsInfinity(value))
                return 0.0;
            if (value < 0.0)
                return 0.0;
            if (value > 1.0)
                return 1.0;
            return value;
        }

        private static double Safe(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
                return 0.0;
            return value;
        }

        private static double Max4(double a, double b, double c, double d)
        {
            return Math.Max(Math.Max(a, b), Math.Max(c, d));
        }
    }
}
