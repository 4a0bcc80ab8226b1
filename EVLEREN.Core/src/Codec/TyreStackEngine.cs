/*
 * Turns one telemetry frame per call into smoothed front and rear cue levels and writes them into
 * a CodecFrame. The cues cover traction control, tyre scrub and engine/tyres, plus a normalised
 * steer value, a steering-string level and a grip budget. Step is the only public entry; the
 * static helpers after it are pure shaping functions it calls. Each cue is built as a raw target
 * from pedals, speed, steering and guarded slip values, then passed through an envelope held in
 * instance fields, so results depend on the frame sequence and decay rates are per call. The grip
 * budget written at the end of one call gates the engine/tyres level on the next.
 */
using System;
using EVLEREN.Core.Math;
using EVLEREN.Core.Models;

namespace EVLEREN.Core.Codec
{
    /// <summary>
    /// Every field below is read and rewritten by Step, so one instance follows one telemetry
    /// stream; feeding two streams into one instance mixes their envelopes.
    /// </summary>
    public sealed class TyreStackEngine
    {
        /// <summary>
        /// Adaptive steering full-scale value, used only once the raw steer input looks larger than
        /// a −1..1 value; it grows to 1.05 times a larger reading and otherwise shrinks by 0.1% per
        /// call, not below 15.
        /// </summary>
        private double _steerMax = 45.0;
        /// <summary>
        /// Slow running mean of |steer| (weight 0.005 per call); while it stays under 2 the raw
        /// steer is treated as already normalised.
        /// </summary>
        private double _steerRangeTracker;
        /// <summary>
        /// Previous raw steer, used to form the per-call steer change that the code names yawRate.
        /// </summary>
        private double _steerLast;
        /// <summary>
        /// Last normalised steer magnitude and signed value, copied into the output frame at the
        /// end of Step.
        /// </summary>
        private double _steerNorm = 0.0;
        private double _steerNormSigned = 0.0;
        /// <summary>
        /// Smoothed steering-string level, updated with factor 0.2 each call.
        /// </summary>
        private double _steerString = 0.0;
        /// <summary>
        /// Grip budgets start at 1 and are pulled toward 1 minus speed-scaled slip intensity each
        /// call; a value below 0.45 lets the scrub-derived engine/tyres level through on the next
        /// call.
        /// </summary>
        private double _gripBudgetFront = 1.0;
        private double _gripBudgetRear = 1.0;
        /// <summary>
        /// TC output envelopes in 0..1, rising and falling with different smoothing factors plus an
        /// extra per-call decay.
        /// </summary>
        private double _tcFrontEnv;
        private double _tcRearEnv;
        /// <summary>
        /// Peak-held onset envelopes for the TC indicator; they decay by 0.90 or 0.76 per call and
        /// hold the TC target at no less than 82% of their value.
        /// </summary>
        private double _tcFrontOnsetEnv;
        private double _tcRearOnsetEnv;
        /// <summary>
        /// Spin values from the previous call, so only a rise in spin counts as a derivative cue.
        /// </summary>
        private double _lastFrontSpin;
        private double _lastRearSpin;
        /// <summary>
        /// Scrub envelopes in 0..1 with fast attack (60% toward a higher raw value) and a slip- and
        /// load-dependent decay.
        /// </summary>
        private double _scrubFrontEnv;
        private double _scrubRearEnv;
        /// <summary>
        /// Engine/tyres envelopes shaped into the main engine/tyres output; attack 78%, decay per
        /// call chosen between 0.91 and 0.955.
        /// </summary>
        private double _engTyresFrontEnv;
        private double _engTyresRearEnv;
        /// <summary>
        /// Short pluck envelopes for pedal-driven dynamic intent: 99% attack and 0.555 decay per
        /// call, so they fade within a few calls.
        /// </summary>
        private double _engTyresFrontPluckEnv;
        private double _engTyresRearPluckEnv;
        /// <summary>
        /// Throttle from the previous call; the difference drives the pedal-rate cues in scrub and
        /// engine/tyres.
        /// </summary>
        private double _lastThrottle;
        /// <summary>
        /// Owned normaliser producing semantic slip values, confidences and source-quality figures
        /// that guard the raw telemetry slip and spin channels.
        /// </summary>
        private readonly TyreSlipNormalizer _tyreSlipNormalizer = new TyreSlipNormalizer();

        /// <summary>
        /// Stage order matters: TC runs first, axle severity feeds scrub, the scrub envelopes then
        /// feed engine/tyres, and the grip budget is updated last so the engine/tyres gate reads
        /// the previous call's budget. Every output field listed at the end is overwritten on every
        /// call.
        /// </summary>
        public void Step(in TelemetryFrame t, ref CodecFrame o)
        {
            // ── Three-stage scrub shaping: onset → second stage → late top
            static double ThreeStage(double iv, double stage2Factor, double stage3Factor)
            {
                // Three-stage shaping of an axle fill value in 0..1; non-positive input gives 0.
                if (iv <= 0d)
                    return 0d;
                // First stage is linear from 0 up to 0.18 at iv = 0.28 and ignores both factors.
                if (iv <= 0.28d)
                {
                    double a0 = iv / 0.28d;
                    return 0.18d * a0;
                }
                // Second stage runs from 0.24 to 0.84, scaled by stage2Factor; e.g. iv 0.4 with
                // factor 1 gives a1 ≈ 0.444 and 0.24 + 0.267 ≈ 0.507. At iv 0.28 the value moves
                // from 0.18 to 0.24 × stage2Factor.
                if (iv <= 0.55d)
                {
                    double a1 = (iv - 0.28d) / (0.55d - 0.28d);
                    return (0.24d + 0.6d * a1) * stage2Factor;
                }

                // Third stage runs 0.8..1.0 times stage3Factor and a fixed 1.62 gain, capped at 1;
                // e.g. iv 0.775 with factor 0.5 gives a2 = 0.5 and 0.9 × 0.5 × 1.62 ≈ 0.729. With
                // stage3Factor at about 0.772 or more, the whole stage sits at 1.
                double a2 = (iv - 0.55d) / (1d - 0.55d);
                if (a2 < 0d) a2 = 0d;
                if (a2 > 1d) a2 = 1d;
                double ramp = (0.8d + 0.2d * a2) * stage3Factor;
                ramp *= 1.62d;
                if (ramp > 1d) ramp = 1d;
                return ramp;
            }

            // ── TC-like front/rear envelope ──
            double speed = t.SpeedKmh;
            // 350 km/h maps to full speedNorm, which scales TC gain, the steering string and
            // grip-budget usage.
            double speedNorm = CodecMath.Clamp01(speed / 350.0);
            // Each wheel speed is cleaned first so NaN, infinite or over-500 readings become 0 and
            // are skipped by the axle average.
            double flSpeedKmh = SanitiseWheelSpeedKmh(t.WheelSpeedFLKmh);
            double frSpeedKmh = SanitiseWheelSpeedKmh(t.WheelSpeedFRKmh);
            double rlSpeedKmh = SanitiseWheelSpeedKmh(t.WheelSpeedRLKmh);
            double rrSpeedKmh = SanitiseWheelSpeedKmh(t.WheelSpeedRRKmh);
            // Axle speed averages the usable wheels of that axle and falls back to vehicle speed
            // when both read 0.1 km/h or less.
            double frontAxleSpeedKmh = AverageAvailableSpeed(flSpeedKmh, frSpeedKmh, speed);
            double rearAxleSpeedKmh = AverageAvailableSpeed(rlSpeedKmh, rrSpeedKmh, speed);
            double throttle = CodecMath.Clamp01(t.Throttle);
            double brake = CodecMath.Clamp01(t.Brake);
            double handbrake = CodecMath.Clamp01(t.Handbrake);
            double throttleDelta = throttle - _lastThrottle;
            double rpm = t.Rpm;
            // When MaxRpm is zero or negative, rpm + 1 is used, so rpmFrac lands just under 1
            // (3000 rpm gives 3000/3001) and the rpm gates pass; an rpm of −1 or lower leaves
            // maxRpm ≤ 0 and rpmFrac 0.
            double maxRpm = t.MaxRpm <= 0 ? rpm + 1.0 : t.MaxRpm;
            double rpmFrac = maxRpm > 0 ? CodecMath.Clamp01(rpm / maxRpm) : 0.0;
            double frontIntensity = CodecMath.Clamp01(t.SlipFrontIntensity);
            double rearIntensity = CodecMath.Clamp01(t.SlipRearIntensity);
            double frontRaw = CodecMath.Clamp01(System.Math.Max(t.SlipFL, t.SlipFR));
            double rearRaw = CodecMath.Clamp01(System.Math.Max(t.SlipRL, t.SlipRR));
            // The normaliser supplies semantic slip per axle with a source quality; each raw slip
            // and spin channel below is checked against it with GuardTyreCandidate before use.
            TyreSlipFrame slipFrame = _tyreSlipNormalizer.Normalize(t);
            double frontSourceQuality = CodecMath.Clamp01(slipFrame.FrontSourceQuality);
            double rearSourceQuality = CodecMath.Clamp01(slipFrame.RearSourceQuality);
            double frontIntensityGuarded = GuardTyreCandidate(frontIntensity, slipFrame.SlipFront, frontSourceQuality);
            double rearIntensityGuarded = GuardTyreCandidate(rearIntensity, slipFrame.SlipRear, rearSourceQuality);
            double frontRawGuarded = GuardTyreCandidate(frontRaw, slipFrame.SlipFront, frontSourceQuality);
            double rearRawGuarded = GuardTyreCandidate(rearRaw, slipFrame.SlipRear, rearSourceQuality);

            double frontIntensityLocal = frontIntensityGuarded;
            double rearIntensityLocal = rearIntensityGuarded;
            // Axle peak is the larger of the guarded intensity and 1.2× the guarded raw wheel-slip
            // maximum, capped at 1; e.g. intensity 0.3 and raw 0.5 give 0.6.
            double frontPeakLocal = CodecMath.Clamp01(System.Math.Max(frontIntensityLocal, frontRawGuarded * 1.2));
            double rearPeakLocal = CodecMath.Clamp01(System.Math.Max(rearIntensityLocal, rearRawGuarded * 1.2));

            double tyreFront = CodecMath.Clamp01(t.TyreFront);
            double tyreRear = CodecMath.Clamp01(t.TyreRear);

            double frontSpinRaw = CodecMath.Clamp01(t.FrontSpin);
            double rearSpinRaw = CodecMath.Clamp01(t.RearSpin);
            double frontSpin = GuardTyreCandidate(frontSpinRaw, slipFrame.SlipFront, frontSourceQuality);
            double rearSpin = GuardTyreCandidate(rearSpinRaw, slipFrame.SlipRear, rearSourceQuality);
            // Tuning values carried on the telemetry frame; most are clamped where used (scrub
            // sensitivity 0.25..2, minimum speed 0..30 km/h, blend and throttle influence 0..2).
            double etBlend = t.ETBlend;
            double etThrottleInfluence = t.ETThrottleInfluence;
            double tyreScrubSensitivity = t.TyreScrubSensitivity;
            double tyreScrubThrottleBleed = t.TyreScrubThrottleBleed;
            double tyreScrubMinSpeedKmh = t.TyreScrubMinSpeedKmh;

            double steer = t.Steer;
            // The value named yawRate is the absolute change of raw steer between consecutive
            // calls; yawFactor reaches 1 at a change of 22 units per call.
            double steerDelta = steer - _steerLast;
            _steerLast = steer;
            double yawRate = System.Math.Abs(steerDelta);
            // Adaptive steering normalization
            double steerNorm = ComputeSteerNormDynamic(steer, ref _steerMax, ref _steerRangeTracker);
            steerNorm = CodecMath.ClampRange(steerNorm, -1.0, 1.0);
            _steerNormSigned = steerNorm;
            // Most gates below use this 0..1 steer magnitude; the signed value only goes to the
            // output.
            double steerMagnitude = CodecMath.Clamp01(System.Math.Abs(steerNorm));
            _steerNorm = steerMagnitude;
            double yawFactor = CodecMath.Clamp01(yawRate / 22.0);

            double tcFrontTarget = 0.0;
            double tcRearTarget = 0.0;
            // Straight-line check for TC: magnitude under 0.08 and steer change under 2 units per
            // call; outside it the rising TC target stays 0.
            bool tcSteerStraight = steerMagnitude < 0.08 && yawRate < 2.0;

            // Rising TC needs more than 35% throttle, almost no brake, rpm above 15% of max and
            // more than 10 km/h.
            bool tcCandidate = throttle > 0.35 && brake < 0.05 && rpmFrac > 0.15 && speed > 10.0;
            // Only increases in guarded spin count, so a falling spin gives a zero derivative; the
            // current values are stored straight away for the next call.
            double frontSpinDelta = System.Math.Max(0.0, frontSpin - _lastFrontSpin);
            double rearSpinDelta = System.Math.Max(0.0, rearSpin - _lastRearSpin);
            _lastFrontSpin = frontSpin;
            _lastRearSpin = rearSpin;

            // When the frame reports TC known and disabled, the rising stage is skipped and all TC
            // envelopes are cleared further down.
            if (t.TractionControlKnown && !t.TractionControlEnabled)
            {
                // Skip rising stage when stack reports TC off
            }
            else if (tcCandidate)
            {
                // Target is spin × 1.5 (capped) × a throttle factor of 0.5..1 × a speed gain of
                // 0.4..1 × the straight gate; e.g. rear spin 0.4 at full throttle and 175 km/h
                // gives 0.6 × 1 × 0.7 = 0.42.
                double baseGain = 0.4 + 0.6 * speedNorm;
                double throttleFactor = 0.5 + 0.5 * throttle;
                double straightGate = tcSteerStraight ? 1.0 : 0.0;
                double frontSpinSig = CodecMath.Clamp01(frontSpin * 1.5);
                double rearSpinSig = CodecMath.Clamp01(rearSpin * 1.5);
                tcFrontTarget = frontSpinSig * throttleFactor * baseGain * straightGate;
                tcRearTarget = rearSpinSig * throttleFactor * baseGain * straightGate;
            }

            // The indicator path uses looser gates than tcCandidate (28% throttle, 4 km/h) and
            // does not need straight steering.
            bool tcIndicatorCandidate = !(t.TractionControlKnown && !t.TractionControlEnabled)
                && throttle > 0.28d
                && brake < 0.08d
                && rpmFrac > 0.12d
                && speed > 4.0d;

            if (tcIndicatorCandidate)
            {
                // Each axle cue multiplies throttle, speed and a steering reduction (down to 0.42
                // at large steer) by a capped mix of spin level and spin rise.
                double intensityCue = SmoothStep(0.25d, 0.72d, throttle);
                double speedCue = SmoothStep(4.0d, 34.0d, speed);
                double oversteerCue = 1.0d - 0.58d * SmoothStep(0.12d, 0.62d, steerMagnitude);
                oversteerCue = CodecMath.Clamp01(oversteerCue);
                double frontRiseCue = SmoothStep(0.045d, 0.22d, frontSpin);
                double rearRiseCue = SmoothStep(0.045d, 0.22d, rearSpin);
                double frontDerivativeCue = SmoothStep(0.004d, 0.045d, frontSpinDelta);
                double rearDerivativeCue = SmoothStep(0.004d, 0.045d, rearSpinDelta);
                double frontIndicatorCue = intensityCue * speedCue * oversteerCue * CodecMath.Clamp01(0.72d * frontRiseCue + 0.42d * frontDerivativeCue);
                double rearIndicatorCue = intensityCue * speedCue * oversteerCue * CodecMath.Clamp01(0.72d * rearRiseCue + 0.42d * rearDerivativeCue);

                // A cue above 0.015 raises the onset envelope to at least 0.20 + 0.88 × cue (cue
                // 0.5 gives 0.64); this step never lowers it.
                if (frontIndicatorCue > 0.015d)
                    _tcFrontOnsetEnv = System.Math.Max(_tcFrontOnsetEnv, CodecMath.Clamp01(0.20d + frontIndicatorCue * 0.88d));
                if (rearIndicatorCue > 0.015d)
                    _tcRearOnsetEnv = System.Math.Max(_tcRearOnsetEnv, CodecMath.Clamp01(0.20d + rearIndicatorCue * 0.88d));
            }

            // TC reported off clears all four TC envelopes, so TcFront and TcRear output 0 for
            // that call.
            if (t.TractionControlKnown && !t.TractionControlEnabled)
            {
                _tcFrontOnsetEnv = 0.0;
                _tcRearOnsetEnv = 0.0;
                _tcFrontEnv = 0.0;
                _tcRearEnv = 0.0;
            }

            // Onset decay per call is 0.90 while the indicator gates pass and 0.76 otherwise;
            // values under 0.001 snap to 0 so tails end.
            _tcFrontOnsetEnv *= tcIndicatorCandidate ? 0.90d : 0.76d;
            _tcRearOnsetEnv *= tcIndicatorCandidate ? 0.90d : 0.76d;
            if (_tcFrontOnsetEnv < 0.001d)
                _tcFrontOnsetEnv = 0.0;
            if (_tcRearOnsetEnv < 0.001d)
                _tcRearOnsetEnv = 0.0;

            // The onset envelope keeps the TC target at 82% of its value even when the rising
            // stage produced nothing.
            tcFrontTarget = System.Math.Max(tcFrontTarget, _tcFrontOnsetEnv * 0.82d);
            tcRearTarget = System.Math.Max(tcRearTarget, _tcRearOnsetEnv * 0.82d);
            // Rising targets use factor 0.66 and falling ones 0.32, then a further 0.95 (target
            // present) or 0.86 multiplier applies every call.
            _tcFrontEnv = CodecMath.Smooth(_tcFrontEnv, tcFrontTarget, tcFrontTarget > _tcFrontEnv ? 0.66 : 0.32);
            _tcRearEnv = CodecMath.Smooth(_tcRearEnv, tcRearTarget, tcRearTarget > _tcRearEnv ? 0.66 : 0.32);
            _tcFrontEnv *= tcFrontTarget > 0.001 ? 0.95 : 0.86;
            _tcRearEnv *= tcRearTarget > 0.001 ? 0.95 : 0.86;

            if (_tcFrontEnv < 0.001)
                _tcFrontEnv = 0.0;
            if (_tcRearEnv < 0.001)
                _tcRearEnv = 0.0;
            if (_tcFrontEnv > 1.0)
                _tcFrontEnv = 1.0;
            if (_tcRearEnv > 1.0)
                _tcRearEnv = 1.0;

            // ── Axle slip severity ──
            double latNormTC = CodecMath.Clamp01(System.Math.Abs(steerMagnitude));
            // latNormTC equals steerMagnitude; brakeTC and hbTC are plain copies.
            double brakeTC = brake;
            double hbTC = handbrake;

            double frontSev = frontPeakLocal;
            double rearSev = rearPeakLocal;

            // Brake pulse factor from brake + handbrake
            double brakeAbs = CodecMath.Clamp01((brakeTC + hbTC));
            double steerLatAbs = CodecMath.Clamp01(System.Math.Abs(latNormTC));
            double brakePulse = 0.0;
            if (brakeAbs > 0.05)
                brakePulse = CodecMath.Clamp01((brakeAbs - 0.05) / 0.45);
            // yawSteerAssist only appears under braking with steer magnitude below 0.15 and can
            // remove up to half of axle severity, down to 70% of that when the axle already shows
            // high severity. E.g. brake 0.5, no steer and frontSev 0.04 give brakePulse 1, assist
            // 0.5 and multiplier 1, so frontSev halves to 0.02.
            double yawSteerAssist = 0.0;
            double frontGap = 0.0;
            double rearGap = 0.0;
            if (frontSev > 0.04) frontGap = CodecMath.Clamp01((frontSev - 0.04) / 0.96);
            if (rearSev > 0.04) rearGap = CodecMath.Clamp01((rearSev - 0.04) / 0.96);
            double gapNeed = 1.0 - frontGap;
            double gapNeedR = 1.0 - rearGap;
            if (brakePulse > 0.0)
                yawSteerAssist = 0.5 * brakePulse * CodecMath.Clamp01((0.15 - steerLatAbs) / 0.15);
            double yawFrontMul = 0.7 + 0.3 * gapNeed;
            double yawRearMul = 0.7 + 0.3 * gapNeedR;
            double yawFrontEff = yawSteerAssist * yawFrontMul;
            double yawRearEff = yawSteerAssist * yawRearMul;
            if (yawFrontEff < 0.0) yawFrontEff = 0.0;
            if (yawFrontEff > 1.0) yawFrontEff = 1.0;
            if (yawRearEff < 0.0) yawRearEff = 0.0;
            if (yawRearEff > 1.0) yawRearEff = 1.0;
            frontSev *= (1.0 - yawFrontEff);
            rearSev *= (1.0 - yawRearEff);

            // needFill maps severity 0.04..1 onto 0..1 per axle; slipNeed is the larger axle and
            // drives the scrub gates and corner intent.
            double needFillFront = 0.0;
            double needFillRear = 0.0;
            if (frontSev > 0.04) needFillFront = CodecMath.Clamp01((frontSev - 0.04) / 0.96);
            if (rearSev > 0.04) needFillRear = CodecMath.Clamp01((rearSev - 0.04) / 0.96);
            double slipNeed = System.Math.Max(needFillFront, needFillRear);

            // ── Steering string ──
            double steerStringTarget = CodecMath.Clamp01((speedNorm - 0.05) / 0.2)
                * CodecMath.Clamp01(0.6 * latNormTC + 0.3 * slipNeed + 0.1 * (1.0 - brakeAbs));
            // The target is 0 below speedNorm 0.05 (17.5 km/h) and fully gated from 0.25 (87.5
            // km/h), times a blend of steer, slip need and how little brake is applied.
            _steerString = CodecMath.Smooth(_steerString, steerStringTarget, 0.2);

            // ── Tyre scrub ──
            double cornerIntent = CodecMath.Clamp01(0.7 * latNormTC + 0.3 * slipNeed);
            // Corner intent (70% steer, 30% slip need) raises the second-stage factor from 0.3 to
            // 1; it or severe slip (0.48..0.82) raises the third-stage factor from 0.18 to 1.
            double stage2Factor = 0.3 + 0.7 * cornerIntent;
            double severeSlip = SmoothStep(0.48, 0.82, slipNeed);
            double stage3Drive = System.Math.Max(cornerIntent, severeSlip);
            double stage3Factor = 0.18 + 0.82 * stage3Drive;
            double scrubFrontShape = ThreeStage(needFillFront, stage2Factor, stage3Factor);
            double scrubRearShape = ThreeStage(needFillRear, stage2Factor, stage3Factor);

            // Axle speed phase is 0 at or below 30 km/h and 1 from 100 km/h; the grab phase is its
            // complement, so grab adds to scrub at low speed and compression acts at high speed.
            double frontSpeedPhase = ScrubSpeedPhase(frontAxleSpeedKmh, 30.0, 100.0);
            double rearSpeedPhase = ScrubSpeedPhase(rearAxleSpeedKmh, 30.0, 100.0);
            double frontGrabPhase = 1.0 - frontSpeedPhase;
            double rearGrabPhase = 1.0 - rearSpeedPhase;
            // Grab severity needs axle fill above 0.30 (full at 0.72) and is scaled 0.55..1 by
            // corner intent.
            double frontGrabSeverity = ScrubSeverityForGrab(needFillFront, cornerIntent);
            double rearGrabSeverity = ScrubSeverityForGrab(needFillRear, cornerIntent);
            double frontGrab = frontGrabPhase * frontGrabSeverity;
            double rearGrab = rearGrabPhase * rearGrabSeverity;

            // Below 2.5 km/h grab and scrub are kept only when steering is over 0.18 (full at
            // 0.40) and still moving (yawFactor over 0.04, full at 0.26); a held, unchanging steer
            // gives 0.
            bool lowSpeed = speed < 2.5;
            double lowSpeedSteerGate = CodecMath.Clamp01((latNormTC - 0.18) / 0.22);
            double lowSpeedYawGate = CodecMath.Clamp01((yawFactor - 0.04) / 0.22);
            double lowSpeedGate = lowSpeed ? lowSpeedSteerGate * lowSpeedYawGate : 1.0;
            if (lowSpeed)
            {
                frontGrab *= lowSpeedGate;
                rearGrab *= lowSpeedGate;
            }

            // Grab lifts the shape toward 1 by up to 52% of the remaining headroom; e.g. shape 0.5
            // with grab 1 becomes 0.76.
            if (frontGrab > 0.0)
            {
                double grabLift = 0.52 * frontGrab;
                scrubFrontShape = CodecMath.Clamp01(scrubFrontShape + (1.0 - scrubFrontShape) * grabLift);
            }
            if (rearGrab > 0.0)
            {
                double grabLift = 0.52 * rearGrab;
                scrubRearShape = CodecMath.Clamp01(scrubRearShape + (1.0 - scrubRearShape) * grabLift);
            }

            // The tyre value maps to a 0.35..1 multiplier, so a zero tyre reading still passes 35%
            // of scrub.
            double tyreFrontMul = 0.35 + 0.65 * tyreFront;
            double tyreRearMul = 0.35 + 0.65 * tyreRear;
            if (tyreFrontMul > 1.0) tyreFrontMul = 1.0;
            if (tyreRearMul > 1.0) tyreRearMul = 1.0;

            double scrubSensitivity = CodecMath.ClampRange(tyreScrubSensitivity, 0.25, 2.0);
            double scrubMinSpeed = CodecMath.ClampRange(tyreScrubMinSpeedKmh, 0.0, 30.0);
            double scrubFullSpeed = scrubMinSpeed + 8.0;
            // The speed gate ramps over the 8 km/h above the configured minimum. scrubGate =
            // speedGate × max(speedGate, slipGate) never exceeds speedGate, and strong slip only
            // stops it being squared: speedGate 0.5 gives 0.25 with no slip and 0.5 once slip need
            // passes 0.27.
            double scrubSpeedGate = CodecMath.Clamp01((speed - scrubMinSpeed) / (scrubFullSpeed - scrubMinSpeed));
            double slipGate = CodecMath.Clamp01((slipNeed - 0.07) / 0.2);
            double scrubGateMax = System.Math.Max(scrubSpeedGate, slipGate);
            double scrubGate = scrubSpeedGate * scrubGateMax;
            // With the fixed 2.55 gain, a shape of about 0.39 already reaches 1 at full
            // sensitivity, tyre and gate; results are clamped to 0..1 after the low-speed gate.
            double scrubFrontRaw = scrubFrontShape * tyreFrontMul * scrubSensitivity * scrubGate * 2.55;
            double scrubRearRaw = scrubRearShape * tyreRearMul * scrubSensitivity * scrubGate * 2.55;
            if (lowSpeed)
            {
                scrubFrontRaw *= lowSpeedGate;
                scrubRearRaw *= lowSpeedGate;
            }
            if (scrubFrontRaw > 1.0) scrubFrontRaw = 1.0;
            if (scrubRearRaw > 1.0) scrubRearRaw = 1.0;
            if (scrubFrontRaw < 0.0) scrubFrontRaw = 0.0;
            if (scrubRearRaw < 0.0) scrubRearRaw = 0.0;

            // After clamping, grab sets a floor of 0.82..1.0 times grab, so a strong low-speed
            // grab survives a small gate or tyre multiplier.
            if (frontGrab > 0.0)
            {
                double grabFloor = (0.82 + 0.18 * frontGrabSeverity) * frontGrab;
                if (scrubFrontRaw < grabFloor) scrubFrontRaw = grabFloor;
            }
            if (rearGrab > 0.0)
            {
                double grabFloor = (0.82 + 0.18 * rearGrabSeverity) * rearGrab;
                if (scrubRearRaw < grabFloor) scrubRearRaw = grabFloor;
            }

            // Runs after the grab floor, so between 30 and 100 km/h even a floored value can be
            // pulled down.
            ApplyHighSpeedScrubCompression(ref scrubFrontRaw, frontSpeedPhase, needFillFront, cornerIntent);
            ApplyHighSpeedScrubCompression(ref scrubRearRaw, rearSpeedPhase, needFillRear, cornerIntent);

            // Saturation pushes scrub toward 0.88..1 when axle fill is in 0.54..0.82 and the car
            // is cornering (steer 0.18..0.44 or slip need 0.64..0.9); heavy braking without
            // cornering trims it by up to 30%.
            double saturationCorner = System.Math.Max(SmoothStep(0.18, 0.44, steerMagnitude), SmoothStep(0.64, 0.9, slipNeed));
            double saturationBrakeDamp = 1.0 - 0.3 * SmoothStep(0.55, 1.0, brakeAbs) * (1.0 - saturationCorner);
            double saturationFront = scrubSpeedGate * SmoothStep(0.54, 0.82, needFillFront) * saturationCorner * saturationBrakeDamp;
            double saturationRear = scrubSpeedGate * SmoothStep(0.54, 0.82, needFillRear) * saturationCorner * saturationBrakeDamp;
            if (saturationFront > 0.0)
            {
                double saturationTop = 0.88 + 0.12 * saturationFront;
                // Two steps: blend up to 58% toward max(raw, top), then add 18% of the remaining
                // headroom, both scaled by saturation.
                scrubFrontRaw = CodecMath.Lerp(scrubFrontRaw, System.Math.Max(scrubFrontRaw, saturationTop), 0.58 * saturationFront);
                scrubFrontRaw = CodecMath.Clamp01(scrubFrontRaw + (1.0 - scrubFrontRaw) * 0.18 * saturationFront);
            }
            if (saturationRear > 0.0)
            {
                double saturationTop = 0.88 + 0.12 * saturationRear;
                scrubRearRaw = CodecMath.Lerp(scrubRearRaw, System.Math.Max(scrubRearRaw, saturationTop), 0.58 * saturationRear);
                scrubRearRaw = CodecMath.Clamp01(scrubRearRaw + (1.0 - scrubRearRaw) * 0.18 * saturationRear);
            }

            double throttleDeltaAbs = System.Math.Abs(throttleDelta);
            // The flick responds to pedal changes of 0.0035..0.045 per call and eases by up to 22%
            // for changes of 0.12..0.24. Lifting counts 0.82 of pressing, and the lift is at most
            // 0.105 of headroom before the tyre weighting.
            double throttleFlick = SmoothStep(0.0035, 0.045, throttleDeltaAbs) * (1.0 - 0.22 * SmoothStep(0.12, 0.24, throttleDeltaAbs));
            double throttleFlickGate = scrubSpeedGate * System.Math.Max(SmoothStep(0.08, 0.3, slipNeed), SmoothStep(0.12, 0.43, cornerIntent));
            double throttleFlickDir = throttleDelta >= 0.0 ? 1.0 : 0.82;
            double throttleFlickLift = throttleFlick * throttleFlickGate * throttleFlickDir * 0.105;
            if (throttleFlickLift > 0.0)
            {
                scrubFrontRaw = CodecMath.Clamp01(scrubFrontRaw + (1.0 - scrubFrontRaw) * throttleFlickLift * (0.72 + 0.28 * tyreFrontMul));
                scrubRearRaw = CodecMath.Clamp01(scrubRearRaw + (1.0 - scrubRearRaw) * throttleFlickLift * (0.72 + 0.28 * tyreRearMul));
            }

            // Scrub load mixes steer, throttle scaled by the configured bleed, and brake; higher
            // slip and load slow the decay below.
            double scrubThrottle = throttle;
            double scrubThrottleBleed = 0.3 * tyreScrubThrottleBleed;
            double scrubLoad = 0.55 * latNormTC + scrubThrottleBleed * scrubThrottle + 0.15 * brakeAbs;
            if (scrubLoad > 1.0) scrubLoad = 1.0;
            double scrubDecayBase = 0.95;
            double scrubDecaySlip = 0.03 * slipNeed;
            double scrubDecayLoad = 0.02 * scrubLoad;
            // Decay per call is 0.95 plus up to 0.03 from slip and 0.02 from load, kept within
            // 0.92..0.99.
            double scrubDecay = scrubDecayBase + scrubDecaySlip + scrubDecayLoad;
            if (scrubDecay > 0.99) scrubDecay = 0.99;
            if (scrubDecay < 0.92) scrubDecay = 0.92;

            // Below max(3 km/h, min speed + 0.5) a falling scrub decays much faster, capped at
            // 0.72..0.90 per call depending on steer movement.
            bool scrubLowSpeed = speed < System.Math.Max(3.0, scrubMinSpeed + 0.5);
            bool scrubFalling = scrubFrontRaw < _scrubFrontEnv || scrubRearRaw < _scrubRearEnv;
            if (scrubLowSpeed && scrubFalling)
            {
                double yawHold = CodecMath.Clamp01(yawFactor * 2.0);
                double lowSpeedDecay = 0.72 + 0.18 * yawHold;
                if (scrubDecay > lowSpeedDecay) scrubDecay = lowSpeedDecay;
            }

            // Attack moves 60% of the way to a higher raw value in one call; otherwise the
            // envelope only decays and never follows a lower raw value directly.
            if (scrubFrontRaw > _scrubFrontEnv)
                _scrubFrontEnv = _scrubFrontEnv * 0.4 + scrubFrontRaw * 0.6;
            else
                _scrubFrontEnv *= scrubDecay;

            if (scrubRearRaw > _scrubRearEnv)
                _scrubRearEnv = _scrubRearEnv * 0.4 + scrubRearRaw * 0.6;
            else
                _scrubRearEnv *= scrubDecay;

            if (_scrubFrontEnv < 0.001)
                _scrubFrontEnv = 0.0;
            if (_scrubRearEnv < 0.001)
                _scrubRearEnv = 0.0;
            if (_scrubFrontEnv > 1.0)
                _scrubFrontEnv = 1.0;
            if (_scrubRearEnv > 1.0)
                _scrubRearEnv = 1.0;

            // ── Engine/tyres ──
            double etBlendClamped = CodecMath.ClampRange(etBlend, 0.0, 2.0);
            // Engine/tyres starts from the scrub envelopes times the clamped blend.
            double etFront = CodecMath.Clamp01(_scrubFrontEnv * etBlendClamped);
            double etRear = CodecMath.Clamp01(_scrubRearEnv * etBlendClamped);
            // Effective slip per axle is the larger of the guarded intensity and 72% of semantic
            // slip weighted by the normaliser's confidence.
            double confidentSlipF = CodecMath.Clamp01(slipFrame.SlipFront * slipFrame.FrontConfidence);
            double confidentSlipR = CodecMath.Clamp01(slipFrame.SlipRear * slipFrame.RearConfidence);
            double effectiveSlipF = CodecMath.Clamp01(System.Math.Max(frontIntensityLocal, confidentSlipF * 0.72));
            double effectiveSlipR = CodecMath.Clamp01(System.Math.Max(rearIntensityLocal, confidentSlipR * 0.72));
            double slipSum = effectiveSlipF + effectiveSlipR;
            // Share stays 0.5 when both slips are near zero, which avoids a zero divisor. Biases
            // range 0.65..1.35; e.g. effective 0.6 front and 0.2 rear give share 0.75, balance
            // 0.5, front bias 1.175 and rear bias 0.825.
            double frontShare = 0.5;
            if (slipSum > 0.0001)
                frontShare = effectiveSlipF / slipSum;
            double slipBalance = (frontShare - 0.5) * 2.0;
            double frontBias = 1.0 + 0.35 * slipBalance;
            double rearBias = 1.0 - 0.35 * slipBalance;
            double throttleLift = 0.0;
            // Throttle above 6% raises throttleMul from 1 toward 1 + influence, so up to 3.
            if (throttle > 0.06)
                throttleLift = (throttle - 0.06) / 0.94;
            double etThrottleInfluenceClamped = CodecMath.ClampRange(etThrottleInfluence, 0.0, 2.0);
            double throttleMul = 1.0 + etThrottleInfluenceClamped * throttleLift;
            double pedalDelta = throttleDelta;
            double pedalDeltaAbs = System.Math.Abs(pedalDelta);
            double slipMax = System.Math.Max(effectiveSlipF, effectiveSlipR);
            // motionGate is 0 below 7 km/h and full from 15 km/h.
            double motionGate = CodecMath.Clamp01((speed - 7.0) / 8.0);
            double spinMax = System.Math.Max(frontSpin, rearSpin);
            double cornerLoad = CodecMath.Clamp01(0.7 * steerMagnitude + 0.3 * slipMax);
            double cornerActivity = motionGate * CodecMath.Clamp01((cornerLoad - 0.08) / 0.35);
            double slipActivity = motionGate * CodecMath.Clamp01((slipMax - 0.1) / 0.25) * CodecMath.Clamp01((steerMagnitude + throttle * 0.75 - 0.25) / 0.75);
            // Spin activity needs spin above 0.12 (full at 0.42) and throttle above 0.35 (full at
            // 0.85), with no speed gate.
            double spinActivity = CodecMath.Clamp01((spinMax - 0.12) / 0.3) * CodecMath.Clamp01((throttle - 0.35) / 0.5);
            // High-speed cruise is near 1 only from 85..135 km/h upward with steer, steer change,
            // pedal change, slip and spin all small; it later trims engine/tyres by up to 65% and
            // speeds its release.
            double highSpeedCruise = CodecMath.Clamp01(SmoothStep(85.0, 135.0, speed)
                * (1.0 - SmoothStep(0.03, 0.12, steerMagnitude))
                * (1.0 - SmoothStep(0.01, 0.08, yawRate))
                * (1.0 - SmoothStep(0.018, 0.09, System.Math.Abs(pedalDelta)))
                * (1.0 - SmoothStep(0.22, 0.46, slipMax))
                * (1.0 - SmoothStep(0.08, 0.22, spinMax))
                * (1.0 - spinActivity));
            // steadyState is the same quiet test without the speed term; steadyDamp cuts
            // engine/tyres by up to 62%.
            double steadyState = (1.0 - SmoothStep(0.035, 0.14, steerMagnitude))
                * (1.0 - SmoothStep(0.006, 0.045, yawRate))
                * (1.0 - SmoothStep(0.08, 0.22, slipMax))
                * (1.0 - SmoothStep(0.055, 0.2, spinMax))
                * (1.0 - spinActivity);
            double steadyDamp = 1.0 - 0.62 * CodecMath.Clamp01(steadyState);
            // Throttle hold marks steady driving with a firm throttle at a low rpm fraction; it
            // fades pedal-driven intent by up to 72%.
            double throttleHold = steadyState
                * SmoothStep(0.45, 0.85, throttle)
                * (1.0 - SmoothStep(0.24, 0.52, rpmFrac))
                * (1.0 - SmoothStep(0.1, 0.24, slipMax))
                * (1.0 - SmoothStep(0.08, 0.22, spinMax));
            double activity = System.Math.Max(cornerActivity, System.Math.Max(slipActivity, spinActivity));

            // Stored only after throttleDelta and pedalDelta were taken, so the next call measures
            // its change against this throttle.
            _lastThrottle = throttle;

            // Throttle-lift oversteer intent.
            double throttleOversteerIntent = 0.0;
            // Lift-off needs throttle under 0.2, a drop of more than 0.02 per call and little
            // brake. Value is 0.6 × (slipMax × release)^0.7; e.g. slipMax 0.5 and a drop of 0.1
            // give release 0.4, product 0.2, 0.2^0.7 ≈ 0.324 and result ≈ 0.194.
            if (throttle < 0.2 && pedalDelta < -0.02 && brake < 0.2)
            {
                double releaseAmount = CodecMath.Clamp01(-pedalDelta * 4.0);
                throttleOversteerIntent = slipMax * releaseAmount;
                throttleOversteerIntent = System.Math.Pow(throttleOversteerIntent, 0.7d);
                throttleOversteerIntent *= 0.6d;
            }

            double budgetMulF = 0.0;
            double budgetMulR = 0.0;
            // Uses budgets from the previous call; the scrub-derived part passes only when a
            // budget falls below 0.45, fully at 0.22 or less, and is zeroed while grip stays high.
            if (_gripBudgetFront < 0.45)
                budgetMulF = CodecMath.Clamp01((0.45 - _gripBudgetFront) / 0.23);
            if (_gripBudgetRear < 0.45)
                budgetMulR = CodecMath.Clamp01((0.45 - _gripBudgetRear) / 0.23);

            etFront *= budgetMulF;
            etRear *= budgetMulR;

            // Throttle influence and front/rear slip balance
            double etFrontMul = throttleMul * frontBias;
            double etRearMul = throttleMul * rearBias;
            etFront = CodecMath.Clamp01(etFront * etFrontMul);
            etRear = CodecMath.Clamp01(etRear * etRearMul);

            double releaseOnsetQuads = 0.0;
            // A throttle rise scores releaseOnsetQuads: 6.5 × the rise or a smooth 0..0.8 ramp
            // over 0.004..0.048, whichever is larger.
            if (pedalDelta > 0)
            {
                double release = CodecMath.Clamp01(pedalDelta * 6.5);
                double rampIn = SmoothStep(0.004, 0.048, pedalDelta) * 0.8;
                releaseOnsetQuads = System.Math.Max(release, rampIn);
            }

            double entryPluck = 0.0;
            // A throttle drop scores entryPluck: 4.8 × the drop or a 0..0.62 ramp over
            // 0.005..0.06.
            if (pedalDelta < 0)
            {
                double entryMag = -pedalDelta;
                double entry = CodecMath.Clamp01(entryMag * 4.8);
                double rampIn = SmoothStep(0.005, 0.06, entryMag) * 0.62;
                entryPluck = System.Math.Max(entry, rampIn);
            }

            // dynRelease takes the strongest of the activity, slip, spin and steer cues.
            double dynRelease = System.Math.Max(activity, SmoothStep(0.1, 0.32, slipMax));
            dynRelease = System.Math.Max(dynRelease, SmoothStep(0.08, 0.22, spinMax));
            dynRelease = System.Math.Max(dynRelease, SmoothStep(0.14, 0.45, steerMagnitude));
            double holdThrottleFade = 1.0 - 0.72 * CodecMath.Clamp01(throttleHold);
            double releasePedal = System.Math.Pow(releaseOnsetQuads, 0.68d);
            double entryPedal = System.Math.Pow(entryPluck, 0.76d);
            // The composite takes the release curve or 78% of the entry curve; the power curves
            // lift small values (0.1^0.68 ≈ 0.209).
            double pedalComposite = System.Math.Max(releasePedal, entryPedal * 0.78d);
            // dynamicIntentAlpha only grows on throttle rises and is added straight to the
            // engine/tyres targets with the per-axle bias.
            double dynamicIntentAlpha =
                0.265 * releaseOnsetQuads * (0.1 + 0.9 * slipMax) * (0.35 + 0.65 * dynRelease) * holdThrottleFade;

            double engineTyresSourceEnv = CodecMath.Clamp01(System.Math.Max(_scrubFrontEnv, _scrubRearEnv));
            // Without corner or slip activity or a scrub envelope above 0.62 this factor is 0, and
            // so is dynamicIntent.
            double highSpeedDynamicIntent = System.Math.Max(System.Math.Max(cornerActivity, slipActivity), SmoothStep(0.62d, 0.94d, engineTyresSourceEnv));
            double directionalDynamicMagnitude = SmoothStep(0.004d, 0.048d, pedalDeltaAbs)
                * (1d - 0.3d * SmoothStep(0.12d, 0.22d, pedalDeltaAbs));

            // The leading factor is 1.76..1.96 and every other factor is at most 1, so the product
            // can exceed 1 and is clamped per axle later.
            double dynamicIntent = (1.76 + 0.2 * directionalDynamicMagnitude)
                * pedalComposite
                * (0.22 + 0.78 * slipMax)
                * (0.45 + 0.55 * dynRelease)
                * (0.72 + 0.28 * engineTyresSourceEnv)
                * holdThrottleFade
                * highSpeedDynamicIntent;

            // Low-speed clamp
            if (speed < 1.5 && slipMax < 0.1)
            {
                // Near standstill with little slip both intents are cut, to 45% and 25%.
                dynamicIntentAlpha *= 0.45;
                dynamicIntent *= 0.25;
            }

            if (dynamicIntentAlpha > 0.0)
            {
                etFront = CodecMath.Clamp01(etFront + dynamicIntentAlpha * frontBias);
                etRear = CodecMath.Clamp01(etRear + dynamicIntentAlpha * rearBias);
            }

            if (throttleOversteerIntent > 0.0)
            {
                etFront = CodecMath.Clamp01(etFront + throttleOversteerIntent * frontBias);
                etRear = CodecMath.Clamp01(etRear + throttleOversteerIntent * rearBias);
            }

            double frontSpinKick = spinActivity * CodecMath.Clamp01(frontSpin * 1.35) * (0.4 + 0.6 * throttle);
            double rearSpinKick = spinActivity * CodecMath.Clamp01(rearSpin * 1.35) * (0.4 + 0.6 * throttle);
            double highSpeedShape = 1.0 - 0.65 * highSpeedCruise;
            // Targets are multiplied by activity, so with no corner, slip or spin activity only
            // the spin kick at 70% weight remains.
            etFront = CodecMath.Clamp01(etFront * activity * steadyDamp * highSpeedShape + frontSpinKick * 0.7);
            etRear = CodecMath.Clamp01(etRear * activity * steadyDamp * highSpeedShape + rearSpinKick * 0.7);

            // Dynamic intent skips the activity multiply and feeds the pluck envelopes; after five
            // falling calls a pluck keeps about 5% of its value (0.555^5 ≈ 0.053).
            double dynamicIntentFront = CodecMath.Clamp01(dynamicIntent * frontBias);
            double dynamicIntentRear = CodecMath.Clamp01(dynamicIntent * rearBias);

            // ── Dynamic-intent activity plucks ──
            if (dynamicIntentFront > _engTyresFrontPluckEnv)
                _engTyresFrontPluckEnv = _engTyresFrontPluckEnv * (1.0 - 0.99) + dynamicIntentFront * 0.99;
            else
                _engTyresFrontPluckEnv *= 0.555;

            if (dynamicIntentRear > _engTyresRearPluckEnv)
                _engTyresRearPluckEnv = _engTyresRearPluckEnv * (1.0 - 0.99) + dynamicIntentRear * 0.99;
            else
                _engTyresRearPluckEnv *= 0.555;

            if (_engTyresFrontPluckEnv < 0.001)
                _engTyresFrontPluckEnv = 0.0;
            if (_engTyresRearPluckEnv < 0.001)
                _engTyresRearPluckEnv = 0.0;
            if (_engTyresFrontPluckEnv > 1.0)
                _engTyresFrontPluckEnv = 1.0;
            if (_engTyresRearPluckEnv > 1.0)
                _engTyresRearPluckEnv = 1.0;

            // Decay per call is 0.955, or 0.93 below 1.5 km/h; steady driving caps it at
            // 0.91..0.94 and high-speed cruise at 0.915..0.945, and the lowest cap wins.
            double engTyresSmooth = speed < 1.5 ? 0.93 : 0.955;

            // Steady driving releases the engine/tyres envelope faster.
            double steadyField = steadyState * (1.0 - SmoothStep(0.12d, 0.28d, slipMax)) * (1.0 - SmoothStep(0.1d, 0.24d, spinMax)) * (1.0 - SmoothStep(0.18d, 0.48d, steerMagnitude));
            if (steadyField > 0.0)
            {
                double steadySt = 0.91 + 0.03 * (1.0 - CodecMath.Clamp01(steadyField));
                if (engTyresSmooth > steadySt) engTyresSmooth = steadySt;
            }

            if (highSpeedCruise > 0.0)
            {
                double cruiseRelease = 0.915 + 0.03 * (1.0 - highSpeedCruise);
                if (engTyresSmooth > cruiseRelease) engTyresSmooth = cruiseRelease;
            }

            // Attack covers 78% of the gap to a higher target in one call.
            if (etFront > _engTyresFrontEnv)
                _engTyresFrontEnv = _engTyresFrontEnv * (1.0 - 0.78) + etFront * 0.78;
            else
                _engTyresFrontEnv *= engTyresSmooth;

            if (etRear > _engTyresRearEnv)
                _engTyresRearEnv = _engTyresRearEnv * (1.0 - 0.78) + etRear * 0.78;
            else
                _engTyresRearEnv *= engTyresSmooth;

            if (_engTyresFrontEnv < 0.001)
                _engTyresFrontEnv = 0.0;
            if (_engTyresRearEnv < 0.001)
                _engTyresRearEnv = 0.0;
            if (_engTyresFrontEnv > 1.0)
                _engTyresFrontEnv = 1.0;
            if (_engTyresRearEnv > 1.0)
                _engTyresRearEnv = 1.0;

            // Output is shaped × (1 − 0.22 × pluck) + 1.14 × pluck, clamped; e.g. shaped 0.5 and
            // pluck 0.3 give 0.467 + 0.342 ≈ 0.81.
            double engineTyresFrontRaw = ShapeEngineTyresThreeStage(_engTyresFrontEnv);
            double engineTyresRearRaw = ShapeEngineTyresThreeStage(_engTyresRearEnv);
            double engTyresFrontSlow = ShapeEngineTyresPluck(_engTyresFrontPluckEnv);
            double engTyresRearSlow = ShapeEngineTyresPluck(_engTyresRearPluckEnv);
            double engineTyresFront = CodecMath.Clamp01(engineTyresFrontRaw * (1.0 - 0.22 * engTyresFrontSlow) + engTyresFrontSlow * 1.14);
            double engineTyresRear = CodecMath.Clamp01(engineTyresRearRaw * (1.0 - 0.22 * engTyresRearSlow) + engTyresRearSlow * 1.14);

            // ── Update grip budget ──
            double usageMul = 0.4 + 0.6 * speedNorm;
            // The budget target is 1 minus intensity scaled 0.4..1 by speed; e.g. intensity 0.5 at
            // 175 km/h gives usage 0.7 and target 0.65, then smoothing at 0.25 and a 0..1 clamp.
            double consumeFront = CodecMath.Clamp01(1.0 - frontIntensityLocal * usageMul);
            double consumeRear = CodecMath.Clamp01(1.0 - rearIntensityLocal * usageMul);

            _gripBudgetFront = CodecMath.Smooth(_gripBudgetFront, consumeFront, 0.25);
            _gripBudgetRear = CodecMath.Smooth(_gripBudgetRear, consumeRear, 0.25);
            if (_gripBudgetFront < 0.0) _gripBudgetFront = 0.0;
            if (_gripBudgetRear < 0.0) _gripBudgetRear = 0.0;
            if (_gripBudgetFront > 1.0) _gripBudgetFront = 1.0;
            if (_gripBudgetRear > 1.0) _gripBudgetRear = 1.0;

            // Envelopes go out directly, except engine/tyres, which outputs both the shaped value
            // and the raw envelope.
            o.TcFront = _tcFrontEnv;
            o.TcRear = _tcRearEnv;
            o.TyreScrubFront = _scrubFrontEnv;
            o.TyreScrubRear = _scrubRearEnv;
            o.EngineTyresFront = engineTyresFront;
            o.EngineTyresRear = engineTyresRear;
            o.EngineTyresFrontEnv = _engTyresFrontEnv;
            o.EngineTyresRearEnv = _engTyresRearEnv;
            o.SteerNorm = _steerNorm;
            o.SteerNormSigned = _steerNormSigned;
            o.SteerString = _steerString;
            o.GripBudgetFront = _gripBudgetFront;
            o.GripBudgetRear = _gripBudgetRear;
        }

        /// <summary>
        /// Negative readings are taken as their magnitude; NaN, infinity and anything over 500 km/h
        /// return 0, which AverageAvailableSpeed treats as unusable.
        /// </summary>
        internal static double SanitiseWheelSpeedKmh(double wheelSpeedKmh)
        {
            // Invalid/sentinel speeds become 0.
            if (double.IsNaN(wheelSpeedKmh) || double.IsInfinity(wheelSpeedKmh))
                return 0.0;
            if (wheelSpeedKmh < 0.0)
                wheelSpeedKmh = -wheelSpeedKmh;
            // Silently skip physically impossible values.
            if (wheelSpeedKmh > 500.0)
                return 0.0;
            return wheelSpeedKmh;
        }

        /// <summary>
        /// A wheel counts only above 0.1 km/h; two usable wheels are averaged and one is used
        /// alone. With none, vehicle speed is returned, or 0 if it is NaN, infinite or negative.
        /// </summary>
        private static double AverageAvailableSpeed(double aKmh, double bKmh, double fallbackKmh)
        {
            bool aOk = aKmh > 0.1;
            bool bOk = bKmh > 0.1;
            if (aOk && bOk)
                return 0.5 * (aKmh + bKmh);
            if (aOk)
                return aKmh;
            if (bOk)
                return bKmh;
            if (double.IsNaN(fallbackKmh) || double.IsInfinity(fallbackKmh) || fallbackKmh < 0.0)
                return 0.0;
            return fallbackKmh;
        }

        /// <summary>
        /// Linear 0..1 position between grab and slide speeds, with a span of at least 1 km/h to
        /// keep the division finite; e.g. 65 km/h between 30 and 100 gives 0.5.
        /// </summary>
        private static double ScrubSpeedPhase(double wheelOrAxleSpeedKmh, double grabSpeedKmh, double slideSpeedKmh)
        {
            double span = slideSpeedKmh - grabSpeedKmh;
            if (span < 1.0)
                span = 1.0;
            return CodecMath.Clamp01((wheelOrAxleSpeedKmh - grabSpeedKmh) / span);
        }

        /// <summary>
        /// Zero at axle fill 0.30 or below; e.g. fill 0.51 and corner intent 0.5 give 0.5 × (0.55 +
        /// 0.45 × 0.5) = 0.3875.
        /// </summary>
        private static double ScrubSeverityForGrab(double axleSlipNorm, double cornerIntent)
        {
            double axleActive = CodecMath.Clamp01((axleSlipNorm - 0.30) / 0.42);
            double steerAssist = CodecMath.Clamp01((cornerIntent - 0.25) / 0.50);
            return axleActive * (0.55 + 0.45 * steerAssist);
        }

        /// <summary>
        /// No effect at or below the grab speed. Above it, values over the ceiling are pulled
        /// toward it by up to 46% at full speed phase, and the ceiling rises from 0.68 to 0.98 with
        /// severe slip (fill 0.5..0.8) and corner intent. E.g. scrub 1.0, phase 1 and no severe
        /// slip give ceiling 0.68 and 1 − 0.46 × 0.32 ≈ 0.853.
        /// </summary>
        private static void ApplyHighSpeedScrubCompression(ref double scrubRaw, double speedPhase, double axleSlipNorm, double cornerIntent)
        {
            if (speedPhase <= 0.0)
                return;

            double maxAttenuation = 0.46 * speedPhase;
            double severe = CodecMath.Clamp01((axleSlipNorm - 0.50) / 0.30)
                * CodecMath.Clamp01(0.55 + 0.45 * cornerIntent);
            double ceiling = 0.68 + 0.30 * severe;

            if (scrubRaw > ceiling)
            {
                double compressed = CodecMath.Lerp(scrubRaw, ceiling, maxAttenuation);
                scrubRaw = CodecMath.Clamp01(compressed);
            }
        }

        /// <summary>
        /// Limits a raw slip channel to what the semantic slip supports. Non-positive input gives
        /// 0, and quality 0.985 or more passes raw. Otherwise the ceiling is semantic + 0.08 + 0.20
        /// × quality and any excess is pulled to it by quality²; e.g. raw 0.9, semantic 0.3 and
        /// quality 0.5 give ceiling 0.48, pull 0.25 and result 0.585.
        /// </summary>
        private static double GuardTyreCandidate(double rawValue, double semanticSlip, double sourceQuality)
        {
            double raw = CodecMath.Clamp01(rawValue);
            if (raw <= 0.0)
                return 0.0;

            double quality = CodecMath.Clamp01(sourceQuality);
            // High-quality signals are trusted as they are.
            if (quality >= 0.985)
                return raw;

            double semantic = CodecMath.Clamp01(semanticSlip);
            double maxAllowed = CodecMath.Clamp01(semantic + 0.08 + 0.20 * quality);
            if (raw <= maxAllowed)
                return raw;

            // Soft clamp: blend between the allowed ceiling and the raw value by source quality.
            double pull = quality * quality;
            double guarded = CodecMath.Lerp(maxAllowed, raw, pull);
            return CodecMath.Clamp01(guarded);
        }

        /// <summary>
        /// Cubic smoothstep 3t² − 2t³ of x between the edges; when edge1 ≤ edge0 it becomes a hard
        /// step at edge1. E.g. (0.25, 0.72, 0.5) gives t ≈ 0.532 and ≈ 0.548.
        /// </summary>
        private static double SmoothStep(double edge0, double edge1, double x)
        {
            if (edge1 <= edge0) return x >= edge1 ? 1.0 : 0.0;
            double t = CodecMath.Clamp01((x - edge0) / (edge1 - edge0));
            return t * t * (3.0 - 2.0 * t);
        }

        /// <summary>
        /// While the running mean of |steer| stays under 2, the input is only clamped and steerMax
        /// is left alone; steady |steer| 90 crosses 2 after five calls. After that a new peak sets
        /// steerMax to 1.05× the peak (90 against 45 gives 94.5 and a norm ≈ 0.952), and otherwise
        /// it shrinks 0.1% per call to a floor of 15.
        /// </summary>
        private static double ComputeSteerNormDynamic(double steer, ref double steerMax, ref double steerRangeTracker)
        {
            double absSteer = System.Math.Abs(steer);
            steerRangeTracker = steerRangeTracker * 0.995 + absSteer * 0.005;
            if (steerRangeTracker < 2.0)
            {
                return CodecMath.ClampRange(steer, -1.0, 1.0);
            }
            if (absSteer > steerMax)
            {
                steerMax = absSteer * 1.05;
            }
            else
            {
                steerMax = steerMax * 0.999;
                if (steerMax < 15.0) steerMax = 15.0;
            }
            if (steerMax < 1.0) return 0.0;
            return CodecMath.ClampRange(steer / steerMax, -1.0, 1.0);
        }

        // effective = pow(x, 0.48) * 0.78 for engine/tyres plucks
        private static double ShapeEngineTyresPluck(double x)
        {
            // Output tops out at 0.78 for x = 1, and inputs under 0.001 give 0; the 0.48 power
            // lifts small plucks, e.g. x 0.5 gives 0.5^0.48 ≈ 0.717 and 0.559.
            x = CodecMath.Clamp01(x);
            if (x < 0.001) return 0.0;
            double pluckSq = System.Math.Pow(x, 0.48d);
            double eff = 0.78d * pluckSq;
            if (eff > 1.0) eff = 1.0;
            if (eff < 0.0) eff = 0.0;
            return eff;
        }

        // 3-stage shaping (0.20 / 0.52 / 1.0), no pluck bypass
        private static double ShapeEngineTyresThreeStage(double x)
        {
            // Stage 1 rises to 0.35 at x 0.20 and stage 2 to 0.82 at 0.52; e.g. x 0.36 gives a1
            // 0.5, 0.5^0.92 ≈ 0.529 and 0.598. Stage 3 starts at 0.82 × 1.16 ≈ 0.951 and reaches
            // the cap of 1 by about x 0.57.
            x = CodecMath.Clamp01(x);
            double eff;
            if (x <= 0.20)
            {
                double a0 = x / 0.20;
                eff = 0.35 * System.Math.Pow(a0, 0.85d);
            }
            else if (x <= 0.52)
            {
                double a1 = (x - 0.20) / 0.32;
                eff = 0.35 + 0.47 * System.Math.Pow(a1, 0.92d);
            }
            else
            {
                double a2 = (x - 0.52) / 0.48;
                eff = 0.82 + (1.0 - 0.82) * a2;
                double boost = 1.16 + 0.38 * a2;
                eff *= boost;
            }
            if (eff > 1.0) eff = 1.0;
            if (eff < 0.0) eff = 0.0;
            return eff;
        }
    }
}
