/*
 * Turns one telemetry frame per call into brake-feel and ABS/lock intensities for the front and
 * rear axles, plus raw debug values, all written into the caller's CodecFrame. Step first shapes
 * pedal input into a rate-limited brake feel. It then reads wheel lag from WheelMotionNormalizer
 * and slip from the frame, differentiates both over a wall-clock delta, and gates them by brake
 * and speed into lock evidence and ABS pulse evidence. Each kind of evidence is latched through
 * asymmetric envelopes, the pulse and shudder paths get their own phase oscillators, and the
 * largest of the latched and oscillating terms becomes the output. All envelopes, previous samples
 * and phases live in instance fields, so one engine serves one telemetry stream and its behaviour
 * depends on being stepped every frame.
 */
using System;
using EVLEREN.Core.Math;
using EVLEREN.Core.Models;

namespace EVLEREN.Core.Codec
{
    public sealed class AbsLockEngine
    {
        /// <summary>
        /// Created once per engine and asked for wheel lag on every Step.
        /// </summary>
        private readonly WheelMotionNormalizer _wheelMotionNormalizer = new WheelMotionNormalizer();

        /// <summary>
        /// Brake-feel outputs carried between calls; each call can raise them only by a limited
        /// amount, and values below 0.001 are snapped to zero.
        /// </summary>
        private double _brakeFeelFront;
        private double _brakeFeelRear;
        /// <summary>
        /// Latched lock-evidence envelopes with fast attack and slower release, plus an extra 0.72
        /// decay per call while raw evidence is zero.
        /// </summary>
        private double _lockProofFrontEnv;
        private double _lockProofRearEnv;

        // Controls both mechanical lock and optional ABS pulse texture.
        // Kept intentionally weak/sparse: low frequency, no constant sine.
        private double _absPulseProofFrontEnv;
        private double _absPulseProofRearEnv;
        /// <summary>
        /// Timestamp of the previous Step; MinValue marks the first call, for which
        /// GetPulseDeltaTime substitutes 0.016 s.
        /// </summary>
        private System.DateTime _absPulseLastUtc = System.DateTime.MinValue;

        /// <summary>
        /// Previous lag and slip samples and their smoothed rates of change; the next call compares
        /// against them to produce per-second movement and rise.
        /// </summary>
        private double _prevFrontLag;
        private double _prevRearLag;
        private double _frontLagMotionEnv;
        private double _rearLagMotionEnv;
        private double _frontLagRiseEnv;
        private double _rearLagRiseEnv;
        private double _prevFrontSlip;
        private double _prevRearSlip;
        private double _frontSlipRiseEnv;
        private double _rearSlipRiseEnv;
        /// <summary>
        /// Ramps toward 1 while brake exceeds 0.45 and decays by 0.62 per call otherwise, so it
        /// measures how long heavy braking has been held.
        /// </summary>
        private double _brakeHoldEnv;
        /// <summary>
        /// Phase in [0,1) of the low-speed shudder oscillator, followed by its per-axle envelopes.
        /// </summary>
        private double _lockShudderPhase;
        private double _lockShudderFrontEnv;
        private double _lockShudderRearEnv;
        /// <summary>
        /// Phase in [0,1) of the ABS pulse oscillator and the held per-axle pulse levels that decay
        /// between on-windows.
        /// </summary>
        private double _absPulsePhase;
        private double _absPulseFront;
        private double _absPulseRear;

        /// <summary>
        /// Reads from t and writes only into o; it must run once per frame because it also advances
        /// the wall-clock timer and every envelope.
        /// </summary>
        public void Step(in TelemetryFrame t, ref CodecFrame o)
        {
            var speed = Safe(t.SpeedKmh);
            // Handbrake is added to the pedal so either one counts as braking; the sum is clamped
            // to 1.
            var brake = CodecMath.Clamp01(Safe(t.Brake) + Safe(t.Handbrake));

            // Tactile brake feel only. This must be independent of ABS/lock proof.
            double brakeFeelFrontTarget = 0.0;
            double brakeFeelRearTarget = 0.0;
            if (brake > 0.02 && speed >= 2.0)
            {
                // Dead zone of 0.02, then a 1.25 power curve scaled to at most 0.98; for example
                // brake 0.5 gives (0.48/0.98)^1.25 × 0.98 ≈ 0.40, and full brake gives 0.98.
                double raw = CodecMath.Clamp01(System.Math.Pow(CodecMath.Clamp01((brake - 0.02) / 0.98), 1.25) * 0.98);
                brakeFeelFrontTarget = raw;
                brakeFeelRearTarget = raw;
            }

            // Rise limiter: the target may sit at most 0.03 above the current feel, so a sudden
            // full press builds up over many calls, while release is not limited.
            if (brakeFeelFrontTarget > _brakeFeelFront + 0.03)
                brakeFeelFrontTarget = _brakeFeelFront + 0.03;
            if (brakeFeelRearTarget > _brakeFeelRear + 0.03)
                brakeFeelRearTarget = _brakeFeelRear + 0.03;

            _brakeFeelFront = CodecMath.Smooth(_brakeFeelFront, brakeFeelFrontTarget, 0.55);
            _brakeFeelRear = CodecMath.Smooth(_brakeFeelRear, brakeFeelRearTarget, 0.55);
            // Snap tiny tails to exactly zero so the output truly goes quiet.
            if (_brakeFeelFront < 0.001) _brakeFeelFront = 0.0;
            if (_brakeFeelRear < 0.001) _brakeFeelRear = 0.0;

            // The normalizer supplies availability, lag, confidence and source per axle; the
            // lag-based evidence terms below are zeroed for an axle that is unavailable.
            WheelMotionFrame wheelMotion = _wheelMotionNormalizer.Normalize(in t);
            bool frontAvailable = wheelMotion.FrontAvailable;
            bool rearAvailable = wheelMotion.RearAvailable;
            double frontLag = wheelMotion.FrontWheelLag;
            double rearLag = wheelMotion.RearWheelLag;

            // Called exactly once per Step because it also stores the new timestamp; a second call
            // would return a near-zero delta.
            double pulseDt = GetPulseDeltaTime();

            // History is updated before any gating, so rates stay continuous even on calls where
            // the brake is off.
            double frontLagDelta = frontLag - _prevFrontLag;
            double rearLagDelta = rearLag - _prevRearLag;
            _prevFrontLag = frontLag;
            _prevRearLag = rearLag;

            // Rates per second; for example lag going from 0.10 to 0.20 over 0.016 s gives rise
            // 6.25 and move 6.25, while a drop registers as movement only. The 0.001 floor repeats
            // the clamp already applied to pulseDt.
            double frontLagMove = System.Math.Abs(frontLagDelta) / System.Math.Max(pulseDt, 0.001);
            double rearLagMove = System.Math.Abs(rearLagDelta) / System.Math.Max(pulseDt, 0.001);
            double frontLagRise = System.Math.Max(0.0, frontLagDelta) / System.Math.Max(pulseDt, 0.001);
            double rearLagRise = System.Math.Max(0.0, rearLagDelta) / System.Math.Max(pulseDt, 0.001);

            _frontLagMotionEnv = CodecMath.Smooth(_frontLagMotionEnv, frontLagMove, 0.55);
            _rearLagMotionEnv = CodecMath.Smooth(_rearLagMotionEnv, rearLagMove, 0.55);
            _frontLagRiseEnv = CodecMath.Smooth(_frontLagRiseEnv, frontLagRise, 0.58);
            _rearLagRiseEnv = CodecMath.Smooth(_rearLagRiseEnv, rearLagRise, 0.58);

            // Mix axle-level and per-wheel peak so partial lock on one side still counts.
            double slipFront = Max3(
                CodecMath.Clamp01(Safe(t.SlipFrontIntensity)),
                0.5 * (CodecMath.Clamp01(Safe(t.SlipFL)) + CodecMath.Clamp01(Safe(t.SlipFR))),
                0.85 * System.Math.Max(CodecMath.Clamp01(Safe(t.SlipFL)), CodecMath.Clamp01(Safe(t.SlipFR))));
            // Same mix for the rear axle. Example for either axle: wheels at 0.9 and 0.1 with axle
            // intensity 0.3 give max(0.3, 0.5, 0.765) = 0.765, so a single locked wheel dominates.
            double slipRear = Max3(
                CodecMath.Clamp01(Safe(t.SlipRearIntensity)),
                0.5 * (CodecMath.Clamp01(Safe(t.SlipRL)) + CodecMath.Clamp01(Safe(t.SlipRR))),
                0.85 * System.Math.Max(CodecMath.Clamp01(Safe(t.SlipRL)), CodecMath.Clamp01(Safe(t.SlipRR))));

            // Slip history, like lag history, is tracked on every call regardless of brake.
            double frontSlipDelta = slipFront - _prevFrontSlip;
            double rearSlipDelta = slipRear - _prevRearSlip;
            _prevFrontSlip = slipFront;
            _prevRearSlip = slipRear;

            double frontSlipRise = System.Math.Max(0.0, frontSlipDelta) / System.Math.Max(pulseDt, 0.001);
            double rearSlipRise = System.Math.Max(0.0, rearSlipDelta) / System.Math.Max(pulseDt, 0.001);

            // Slip rise environments for fallback only.
            _frontSlipRiseEnv = CodecMath.Smooth(_frontSlipRiseEnv, frontSlipRise, 0.60);
            _rearSlipRiseEnv = CodecMath.Smooth(_rearSlipRiseEnv, rearSlipRise, 0.60);

            // At dt 0.016 s the hold envelope gains 0.128 per call and reaches 1 after 8 calls;
            // the 0.62 decay is applied per call, so its speed in seconds depends on the call
            // rate.
            if (brake > 0.45)
                _brakeHoldEnv = System.Math.Min(1.0, _brakeHoldEnv + (pulseDt * 8.0));
            else
                _brakeHoldEnv *= 0.62;

            // Raw pre-latch lock proof.
            double lockEvidenceFrontRaw = 0.0;
            double lockEvidenceRearRaw = 0.0;

            // Raw pulse proof, evaluated from real independent lock instability/ABS event data only.
            double absPulseProofFrontRaw = 0.0;
            double absPulseProofRearRaw = 0.0;

            // Slip fallback and low-speed stop terms.
            double slipBrakeForceFront = 0.0;
            double slipBrakeForceRear = 0.0;
            double slipMidFront = 0.0;
            double slipMidRear = 0.0;

            // Below 3% brake all raw evidence and fallback terms stay zero, which lets the latches
            // below decay.
            if (brake > 0.03)
            {
                double brakeHighGate = SmoothStep(0.44, 0.74, brake);
                double speedLockGate = SmoothStep(7.0, 22.0, speed);

                // Full-lock evidence: lag from 0.22 to 0.48 scaled by brake (0.44–0.74) and speed
                // (7–22 km/h) gates. Example: lag 0.35, brake 0.6 and 15 km/h give 0.5 × 0.55 ×
                // 0.55 ≈ 0.15.
                double frontStopPrimary = frontAvailable
                    ? SmoothStep(0.22, 0.48, frontLag) * brakeHighGate * speedLockGate
                    : 0.0;
                double rearStopPrimary = rearAvailable
                    ? SmoothStep(0.22, 0.48, rearLag) * brakeHighGate * speedLockGate
                    : 0.0;

                // Pre-latch "proof you really locked up": sudden lag rise before total lockout.
                double frontLockLead = frontAvailable
                    ? (SmoothStep(0.12, 0.27, frontLag) * SmoothStep(1.4, 5.5, _frontLagRiseEnv) * SmoothStep(0.50, 0.76, brake) * speedLockGate)
                    : 0.0;
                double rearLockLead = rearAvailable
                    ? (SmoothStep(0.12, 0.27, rearLag) * SmoothStep(1.4, 5.5, _rearLagRiseEnv) * SmoothStep(0.50, 0.76, brake) * speedLockGate)
                    : 0.0;

                double brakeAbsGate = SmoothStep(0.66, 0.86, brake);
                double speedAbsGate = SmoothStep(10.0, 28.0, speed);
                double sustainedHold = SmoothStep(0.30, 0.62, _brakeHoldEnv);
                // Slip fallback is weighted fully when lag is missing or below 0.16, and scaled to
                // 0.35 once lag reaches 0.16.
                double frontAbsConfidenceGate = (!frontAvailable || frontLag < 0.16) ? 1.0 : 0.35;
                double rearAbsConfidenceGate = (!rearAvailable || rearLag < 0.16) ? 1.0 : 0.35;

                // Slip-based fallback stop proof.
                double frontFallbackStopPrimary = SmoothStep(0.78, 0.96, slipFront);
                double rearFallbackStopPrimary = SmoothStep(0.78, 0.96, slipRear);

                double frontFallbackLockLead = SmoothStep(0.56, 0.76, slipFront) * SmoothStep(2.0, 7.5, _frontSlipRiseEnv);
                double rearFallbackLockLead = SmoothStep(0.56, 0.76, slipRear) * SmoothStep(2.0, 7.5, _rearSlipRiseEnv);

                // Brake-proof chain.
                slipBrakeForceFront = CodecMath.Clamp01(System.Math.Max(frontFallbackStopPrimary, frontFallbackLockLead) * brakeAbsGate * speedAbsGate * sustainedHold * frontAbsConfidenceGate);
                slipBrakeForceRear = CodecMath.Clamp01(System.Math.Max(rearFallbackStopPrimary, rearFallbackLockLead) * brakeAbsGate * speedAbsGate * sustainedHold * rearAbsConfidenceGate);

                // Low-speed close-to-stop / stopping-state risk. Keep gentle.
                if (speed > 0.8 && speed < 18.0 && brake > 0.7)
                {
                    // Ramps in as the car slows: 1 at 10 km/h or below, 0.5 at 14 km/h, 0 at 18
                    // km/h.
                    double stopDepthAssist = 1.0 - CodecMath.Clamp01((speed - 10.0) / 8.0);
                    double stopBrakeAssist = SmoothStep(0.70, 0.92, brake);
                    // These mid-lag terms are the only input to the shudder envelopes further
                    // down.
                    slipMidFront = CodecMath.Clamp01((frontAvailable ? SmoothStep(0.30, 0.62, frontLag) : 0.0) * stopBrakeAssist * stopDepthAssist);
                    slipMidRear = CodecMath.Clamp01((rearAvailable ? SmoothStep(0.30, 0.62, rearLag) : 0.0) * stopBrakeAssist * stopDepthAssist);
                }

                // Lock evidence is the stronger of the full-lock and lead terms, taken before
                // latching.
                lockEvidenceFrontRaw = CodecMath.Clamp01(System.Math.Max(frontStopPrimary, frontLockLead));
                lockEvidenceRearRaw = CodecMath.Clamp01(System.Math.Max(rearStopPrimary, rearLockLead));

                // ABS pulse textural proof:
                // 1) purest path: ABSTotalWheelLagWarn (real independent lock instability event)
                double absWarnLevel = t.AntiLockBrakesActiveKnown && t.AntiLockBrakesActive
                    ? System.Math.Max(0.55, CodecMath.Clamp01(Safe(t.AntiLockBrakesActiveLevel)))
                    : 0.0;

                // A reported ABS event contributes at least 0.55 once the brake (0.10–0.35) and
                // speed (4–14 km/h) gates are fully open, and the same value goes to both axles.
                if (absWarnLevel > 0.0 && speed > 4.0 && brake > 0.10)
                {
                    double warnGate = SmoothStep(0.10, 0.35, brake);
                    double speedGate = SmoothStep(4.0, 14.0, speed);
                    double warned = CodecMath.Clamp01(absWarnLevel * warnGate * speedGate);
                    absPulseProofFrontRaw = System.Math.Max(absPulseProofFrontRaw, warned);
                    absPulseProofRearRaw = System.Math.Max(absPulseProofRearRaw, warned);
                }

                // 2) generic ABS SimHub path: real independent ABS check + abnormally low brake wheel lag (instability).
                // This is dynamic, not absolute-value-based. It does not fire just because the car is braking.
                if (t.AntiLockBrakesKnown && t.AntiLockBrakesEnabled && speed > 10.0 && brake > 0.35)
                {
                    // Requires ABS known and enabled, more than 10 km/h and more than 35% brake
                    // before any instability is considered.
                    double instabilityGate = SmoothStep(0.38, 0.68, brake);
                    double instabilitySpeedGate = SmoothStep(10.0, 32.0, speed);

                    // Low-lag instability windows only:
                    // - low-ish lag indicates the wheel is no longer tracking normally
                    // - cap at high lag so this path biases toward the abnormal/slowed state, not ordinary braking
                    double frontInstability = SmoothStep(0.05, 0.15, frontLag) * (1.0 - SmoothStep(0.58, 0.76, frontLag));
                    double rearInstability = SmoothStep(0.05, 0.15, rearLag) * (1.0 - SmoothStep(0.58, 0.76, rearLag));

                    // Add movement/change requirement so this behaves like an abnormal/dynamic path.
                    double frontAbnormalMotion = frontAvailable ? SmoothStep(0.9, 4.2, _frontLagMotionEnv) * frontInstability : 0.0;
                    double rearAbnormalMotion = rearAvailable ? SmoothStep(0.9, 4.2, _rearLagMotionEnv) * rearInstability : 0.0;

                    absPulseProofFrontRaw = System.Math.Max(
                        absPulseProofFrontRaw,
                        CodecMath.Clamp01(frontAbnormalMotion * instabilityGate * instabilitySpeedGate));

                    absPulseProofRearRaw = System.Math.Max(
                        absPulseProofRearRaw,
                        CodecMath.Clamp01(rearAbnormalMotion * instabilityGate * instabilitySpeedGate));
                }
            }

            // Pre-latch latches to avoid flutter/instability.
            _lockProofFrontEnv = CodecMath.Smooth(_lockProofFrontEnv, lockEvidenceFrontRaw, lockEvidenceFrontRaw > _lockProofFrontEnv ? 0.82 : 0.38);
            // Asymmetric latch: factor 0.82 when raw evidence is above the envelope and 0.38 when
            // below, so evidence rises and falls at different rates.
            _lockProofRearEnv = CodecMath.Smooth(_lockProofRearEnv, lockEvidenceRearRaw, lockEvidenceRearRaw > _lockProofRearEnv ? 0.82 : 0.38);

            // Extra 0.72-per-call decay while raw evidence is zero, on top of the release
            // smoothing.
            if (lockEvidenceFrontRaw < 0.001) _lockProofFrontEnv *= 0.72;
            if (lockEvidenceRearRaw < 0.001) _lockProofRearEnv *= 0.72;

            // ABS pulse proof latch (separate from LAG proof).
            _absPulseProofFrontEnv = CodecMath.Smooth(_absPulseProofFrontEnv, absPulseProofFrontRaw, absPulseProofFrontRaw > _absPulseProofFrontEnv ? 0.78 : 0.28);
            // The pulse latch uses its own factors (0.78 up, 0.28 down) and stays separate from
            // lag lock evidence.
            _absPulseProofRearEnv = CodecMath.Smooth(_absPulseProofRearEnv, absPulseProofRearRaw, absPulseProofRearRaw > _absPulseProofRearEnv ? 0.78 : 0.28);

            // Do not allow stale pulse state to persist when both the independent ABS
            // warning and the generic low-lag instability fallback are gone.
            if ((!t.AntiLockBrakesActiveKnown || !t.AntiLockBrakesActive) &&
                (!t.AntiLockBrakesKnown || !t.AntiLockBrakesEnabled))
            {
                // Clears only the pulse path; lock evidence and shudder envelopes are left
                // untouched.
                _absPulseProofFrontEnv = 0.0;
                _absPulseProofRearEnv = 0.0;
                _absPulseFront = 0.0;
                _absPulseRear = 0.0;
            }

            // Low-frequency, sparse ABS pulse texture (not a constant vibration).
            // Uses real-time dt and remains non-linear (hard on / off proof envelope).
            double pulseModulation = CodecMath.Clamp01(System.Math.Max(_absPulseProofFrontEnv, _absPulseProofRearEnv));
            // Frequency runs from 7.5 Hz at zero evidence to 12 Hz at full evidence; the phase
            // then wraps into [0,1).
            double pulseFreqHz = 7.5 + (4.5 * pulseModulation); // low-frequency sparse
            _absPulsePhase += pulseDt * pulseFreqHz;
            _absPulsePhase -= System.Math.Floor(_absPulsePhase);

            // Duty cycle of 28%: at 7.5 Hz one cycle lasts about 133 ms and the pulse is on for
            // about 37 ms. During the on-window the held level follows the envelope; afterwards it
            // shrinks by 0.35 each call.
            bool pulseOn = _absPulsePhase < 0.28;
            if (pulseOn)
            {
                _absPulseFront = _absPulseProofFrontEnv;
                _absPulseRear = _absPulseProofRearEnv;
            }
            else
            {
                _absPulseFront *= 0.35;
                _absPulseRear *= 0.35;
            }

            double frontTarget = slipMidFront;
            double rearTarget = slipMidRear;

            // Shudder envelopes use attack 0.64 and release 0.30; the locals are used below as
            // well as stored.
            double shudderFrontEnv = CodecMath.Smooth(_lockShudderFrontEnv, frontTarget, frontTarget > _lockShudderFrontEnv ? 0.64 : 0.30);
            double shudderRearEnv = CodecMath.Smooth(_lockShudderRearEnv, rearTarget, rearTarget > _lockShudderRearEnv ? 0.64 : 0.30);
            _lockShudderFrontEnv = shudderFrontEnv;
            _lockShudderRearEnv = shudderRearEnv;

            double sharedShudderEnv = CodecMath.Clamp01(System.Math.Max(shudderFrontEnv, shudderRearEnv));
            // Shudder frequency rises from 4 Hz to 10 Hz with the stronger axle's envelope, and
            // both axles share one phase.
            double freqHz = 4.0 + (6.0 * sharedShudderEnv);
            _lockShudderPhase += pulseDt * freqHz;
            _lockShudderPhase -= System.Math.Floor(_lockShudderPhase);

            // The absolute sine keeps the multiplier between 0.55 and 1.0 and gives two peaks per
            // phase cycle, so the felt beat is twice freqHz.
            double pulse = 0.55 + 0.45 * System.Math.Abs(System.Math.Sin(2.0 * System.Math.PI * _lockShudderPhase));

            // Mechanical lock / ABS pulse proof: present through the shared brake coil.
            double frontLockProof = CodecMath.Clamp01(shudderFrontEnv * pulse);
            double rearLockProof = CodecMath.Clamp01(shudderRearEnv * pulse);

            // ABS wiggly pulse proof on shared brake coil (dynamic + low frequency).
            double frontAbsPulseProof = CodecMath.Clamp01(_absPulseFront * 0.78);
            double rearAbsPulseProof = CodecMath.Clamp01(_absPulseRear * 0.78);

            // The output is the largest of latched lock evidence, shudder and ABS pulse; they are
            // not summed, so one strong path masks weaker ones.
            double frontLock = CodecMath.Clamp01(System.Math.Max(_lockProofFrontEnv, System.Math.Max(frontLockProof, frontAbsPulseProof)));
            double rearLock = CodecMath.Clamp01(System.Math.Max(_lockProofRearEnv, System.Math.Max(rearLockProof, rearAbsPulseProof)));

            if (frontLock < 0.001) frontLock = 0.0;
            if (rearLock < 0.001) rearLock = 0.0;

            // Debug outputs carry raw, pre-latch evidence, so they can differ from the latched
            // AbsLock values.
            o.BrakeFeelFront = _brakeFeelFront;
            o.BrakeFeelRear = _brakeFeelRear;
            o.AbsLockFront = frontLock;
            o.AbsLockRear = rearLock;
            o.AbsDebugFrontWheelLag = frontLag;
            o.AbsDebugRearWheelLag = rearLag;
            o.AbsDebugFrontWheelAvailable = frontAvailable ? 1.0 : 0.0;
            o.AbsDebugRearWheelAvailable = rearAvailable ? 1.0 : 0.0;
            o.AbsDebugWheelMotionConfidenceFront = wheelMotion.FrontConfidence;
            o.AbsDebugWheelMotionConfidenceRear = wheelMotion.RearConfidence;
            o.AbsDebugWheelMotionSourceFront = wheelMotion.FrontSourceKind;
            o.AbsDebugWheelMotionSourceRear = wheelMotion.RearSourceKind;
            o.AbsDebugLockProofFront = lockEvidenceFrontRaw;
            o.AbsDebugLockProofRear = lockEvidenceRearRaw;
            o.AbsDebugAbsPulseProofFront = absPulseProofFrontRaw;
            o.AbsDebugAbsPulseProofRear = absPulseProofRearRaw;
            o.AbsDebugSlipFallbackFront = slipBrakeForceFront;
            o.AbsDebugSlipFallbackRear = slipBrakeForceRear;
            o.AbsDebugAbsKnown = t.AntiLockBrakesKnown ? 1.0 : 0.0;
            o.AbsDebugAbsEnabled = t.AntiLockBrakesEnabled ? 1.0 : 0.0;
            o.AbsDebugAbsActiveKnown = t.AntiLockBrakesActiveKnown ? 1.0 : 0.0;
            // Reports at least 0.1 whenever the active flag is set, regardless of the known flag,
            // so an active event with zero level still shows.
            o.AbsDebugAbsActive = t.AntiLockBrakesActive ? System.Math.Max(0.1, CodecMath.Clamp01(Safe(t.AntiLockBrakesActiveLevel))) : 0.0;
        }

        /// <summary>
        /// Wall-clock delta between Step calls, clamped to 1–50 ms; the first call returns 0.016 s.
        /// A long pause counts as only 50 ms, so phases and the hold envelope advance by at most
        /// one such step.
        /// </summary>
        private double GetPulseDeltaTime()
        {
            DateTime now = DateTime.UtcNow;
            double dt = 0.016;
            if (_absPulseLastUtc != DateTime.MinValue)
            {
                dt = (now - _absPulseLastUtc).TotalSeconds;
                if (dt < 0.001) dt = 0.001;
                if (dt > 0.050) dt = 0.050;
            }
            _absPulseLastUtc = now;
            return dt;
        }

        /// <summary>
        /// Hermite smoothstep: 0 at or below edge0, 1 at or above edge1, and 3t²−2t³ in between;
        /// halfway gives 0.5 and 70% of the way gives 0.784. Degenerate edges become a hard step at
        /// edge1.
        /// </summary>
        private static double SmoothStep(double edge0, double edge1, double x)
        {
            if (edge1 <= edge0) return x >= edge1 ? 1.0 : 0.0;
            double t = CodecMath.Clamp01((x - edge0) / (edge1 - edge0));
            return t * t * (3.0 - 2.0 * t);
        }

        private static double Max3(double a, double b, double c)
        {
            return System.Math.Max(a, System.Math.Max(b, c));
        }

        /// <summary>
        /// NaN and infinities from telemetry become 0 so they cannot poison the persistent
        /// envelopes.
        /// </summary>
        private static double Safe(double value) => double.IsNaN(value) || double.IsInfinity(value) ? 0.0 : value;
    }
}
