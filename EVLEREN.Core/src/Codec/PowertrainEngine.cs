/*
 * Turns one telemetry sample per call into bounded vibration envelopes for engine hum, rev
 * limiter, gear shifts, clutch release and driveline bite. Step clamps the inputs and advances a
 * PowertrainState passed by ref, so envelopes, phases and the random generator persist between
 * calls, and identical input sequences from an identical starting state give identical output.
 * Within a step it updates engine hum first, then rpm-driven envelopes, gear-shift kicks,
 * clutch-release pulses and the driveline bite, and last the rev-ceiling contact. It then mixes
 * front and rear drivetrain channels through one shared helper. Most envelopes are peak-held on
 * rise and decay per step or by half-life.
 */
using System;
using EVLEREN.Core.Math;
using EVLEREN.Core.Models;

namespace EVLEREN.Core.Codec
{
    using Math = System.Math;

    /// <summary>
    /// Derives deterministic powertrain and driveline excitation channels from telemetry.
    /// </summary>
    public sealed class PowertrainEngine
    {
        /// <summary>
        /// Half-lives in seconds for DecayFromHalfLife. Each Active value applies while the clutch
        /// value fell during the current step and the Idle value applies otherwise, so envelopes
        /// linger longer during a release. ClutchReleaseRecentActiveHalfLife also sets the throttle
        /// ramp width in the shift sweet-spot check.
        /// </summary>
        private const double ClutchReleaseRecentActiveHalfLife = 0.150;
        private const double ClutchReleaseRecentIdleHalfLife = 0.066;
        private const double ClutchReleaseEventActiveHalfLife = 0.058;
        private const double ClutchReleaseEventIdleHalfLife = 0.028;
        private const double ClutchOutShudderActiveHalfLife = 0.070;
        private const double ClutchOutShudderIdleHalfLife = 0.033;
        private const double ClutchReleaseOverlayActiveHalfLife = 0.058;
        private const double ClutchReleaseOverlayIdleHalfLife = 0.028;
        /// <summary>
        /// Driveline bite picks Active while its raw target is above 0.001, not on clutch movement.
        /// </summary>
        private const double DrivelineBiteActiveHalfLife = 0.115;
        private const double DrivelineBiteIdleHalfLife = 0.030;

        /// <summary>
        /// Advances powertrain state one step and produces control-rate output envelopes.
        /// </summary>
        public PowertrainOutputs Step(in PowertrainInputs input, ref PowertrainState state)
        {
            // The same state must be passed on every call for one vehicle. While ClutchInitialized
            // and GearInitialized are false, the first call seeds them, and the cold-start window
            // lasts while RuntimeSeconds is below 0.85. The order of the blocks below matters:
            // several read envelopes written earlier in the step, and LastClutch and LastGear are
            // updated only near the end.
            var output = new PowertrainOutputs();

            double speedKmh = input.SpeedKmh;
            // Normalised inputs are clamped to 0..1; speedKmh and the wheel loads are not, so
            // their ranges are handled where they are used.
            double speedNorm = CodecMath.Clamp01(input.SpeedNorm);
            double rpmNorm = CodecMath.Clamp01(input.RpmNorm);
            double throttle = CodecMath.Clamp01(input.Throttle);
            double brake = CodecMath.Clamp01(input.Brake);
            double clutch = CodecMath.Clamp01(input.Clutch);
            double tyreScrubActivity = CodecMath.Clamp01(input.TyreScrubActivity);
            // An out-of-range or non-finite time step is replaced by 1/60 s, so half-life decays
            // and runtime still advance at a plausible rate.
            double dt = SanitiseDeltaTime(input.DeltaTimeSeconds);

            // RuntimeSeconds accumulates sanitised dt; for the first 0.85 s the bite and
            // clutch-release channels stay off, which is about 51 steps at 60 Hz.
            state.RuntimeSeconds += dt;
            bool isColdStart = state.RuntimeSeconds < 0.85;

            // Seeding LastClutch on the first call makes clutchRel and clutchPress zero instead of
            // reporting a jump from the initial stored value.
            if (!state.ClutchInitialized)
            {
                state.LastClutch = clutch;
                state.ClutchInitialized = true;
            }

            // At most one of these is non-zero per step: clutchRel is how far the clutch value
            // fell since the last step and clutchPress how far it rose, both per step rather than
            // per second.
            double clutchRel = Math.Max(0.0, state.LastClutch - clutch);
            double clutchPress = Math.Max(0.0, clutch - state.LastClutch);
            // Engine hum runs before the sweet-spot update below, so it sees the previous step's
            // ShiftSweetSpotEnv.
            UpdateEngineHum(
                input.LoadFL,
                input.LoadFR,
                input.LoadRL,
                input.LoadRR,
                rpmNorm,
                throttle,
                speedNorm,
                state.ShiftSweetSpotEnv,
                ref state,
                ref output);

            // rpmDelta is a per-step difference, so every rpmDelta threshold below depends on the
            // update rate.
            double rpmDelta = rpmNorm - state.LastRpmNorm;
            state.LastRpmNorm = rpmNorm;
            output.RpmDelta = rpmDelta;

            const double ShiftSweetSpotThresholdThrottle = 0.85;
            const double ShiftSweetSpotThresholdRpm = 0.93;
            const double ShiftSweetSpotMaxDeltaRatio = 0.9;

            // The sweet spot multiplies three ramps: throttle from 0.85 to 1.0, rpm from 0.93 to
            // 0.98, and rpm still rising but more slowly than last step. Example: a previous delta
            // of 0.004 and a current one of 0.003 give ratio 0.75, so deltaCondition is (0.9 -
            // 0.75) / 0.25 = 0.6; a ratio of 0.9 or more gives zero.
            double throttleCondition = CodecMath.Clamp01((throttle - ShiftSweetSpotThresholdThrottle) / ClutchReleaseRecentActiveHalfLife);
            double rpmCondition = CodecMath.Clamp01((rpmNorm - ShiftSweetSpotThresholdRpm) / 0.05);
            double deltaCondition = 0.0;
            // A flat or falling rpm, or a near-zero previous delta, leaves deltaCondition at zero,
            // which also avoids dividing by a tiny value.
            if (state.RpmDeltaPrev > 1e-6 && rpmDelta > 0.0)
            {
                double deltaRatio = rpmDelta / state.RpmDeltaPrev;
                deltaCondition = CodecMath.Clamp01((ShiftSweetSpotMaxDeltaRatio - deltaRatio) / 0.25);
            }

            double sweetSpotTarget = throttleCondition * rpmCondition * deltaCondition;
            // Rises with coefficient 0.55 and falls with 0.18 through CodecMath.Smooth, then leaks
            // 1.5% per step and snaps to zero below 0.001.
            if (sweetSpotTarget > state.ShiftSweetSpotEnv)
            {
                state.ShiftSweetSpotEnv = CodecMath.Smooth(state.ShiftSweetSpotEnv, sweetSpotTarget, 0.55);
            }
            else
            {
                state.ShiftSweetSpotEnv = CodecMath.Smooth(state.ShiftSweetSpotEnv, sweetSpotTarget, 0.18);
            }
            state.ShiftSweetSpotEnv *= 0.985;
            if (state.ShiftSweetSpotEnv < 0.001)
            {
                state.ShiftSweetSpotEnv = 0.0;
            }
            // Stored only after use, so the next step compares against this step's delta.
            state.RpmDeltaPrev = rpmDelta;

            double throttleRevLimiter = throttle;
            // Ramps from 0 at rpm 0.90 to 1 at 0.95.
            double rpmHighRevLimiter =
                CodecMath.Clamp01((rpmNorm - 0.9) / 0.05);
            double brakeAssistContact = 0.0;
            // Needs rpm above about 0.91, throttle above 0.25 and rpm falling more than 0.002 per
            // step. Example: a drop of 0.006 gives (0.006 - 0.002) * 120 = 0.48.
            if (rpmHighRevLimiter > 0.2
                && throttleRevLimiter > 0.25
                && rpmDelta < -0.002)
            {
                brakeAssistContact = CodecMath.Clamp01((-rpmDelta - 0.002) * 120.0);
            }
            // Any rpm movement above 0.0015 per step in the high band also counts, at a lower
            // weight in the mix below.
            double neutralRevContact =
                CodecMath.Clamp01((Math.Abs(rpmDelta) - 0.0015) * 80.0) * rpmHighRevLimiter;
            // Throttle scales the target between 0.38 and 1.0 rather than gating it.
            double throttleFactor = 0.38 + 0.62 * throttleRevLimiter;
            double revLimiterTarget = CodecMath.Clamp01(
                (brakeAssistContact * 0.85 + neutralRevContact * 0.35) * throttleFactor);
            // A higher target is approached 75% of the way in one step. Otherwise the envelope
            // loses 20% per step whatever the target is. Neither path uses dt.
            if (revLimiterTarget > state.RevLimiterEnv)
            {
                state.RevLimiterEnv = state.RevLimiterEnv * 0.25 + revLimiterTarget * 0.75;
            }
            else
            {
                state.RevLimiterEnv *= 0.8;
            }
            if (state.RevLimiterEnv < 0.0005)
            {
                state.RevLimiterEnv = 0.0;
            }

            // clutchFreeRiseNorm ramps from an rpm rise of 0.0035 per step to full at about 0.011.
            double clutchFreeRise = Math.Max(0.0, rpmDelta);
            double clutchFreeRiseNorm = CodecMath.Clamp01((clutchFreeRise - 0.0035) * 135.0);
            double clutchFreeTarget = 0.0;
            bool highClutch = clutch > 0.75;
            bool rpmAboveIdle = rpmNorm > 0.1;
            bool speedLow = speedKmh < 5.0;
            // stallCondition means nearly stopped, gear 0 and a clutch that did not move this
            // step; it only blocks the launch case.
            bool stallCondition = speedKmh < 2.5 && input.Gear == 0 && (clutchPress + clutchRel) < 5e-5;
            // Each case needs clutch above 0.75 and rpm above 0.1. Launch adds throttle and a
            // rising rpm, revLift adds low road speed, and release adds a rising clutch value.
            bool launchCondition = highClutch && throttle > 0.15 && clutchFreeRise > 0.004 && rpmAboveIdle && !stallCondition;
            bool revLiftCondition = highClutch && speedLow && rpmAboveIdle;
            bool releaseCondition = highClutch && rpmAboveIdle && clutchPress > 5e-5;

            // Example: rpm 0.5 with clutch at 1.0, no launch and no limiter gives revLift 0.5^0.7
            // = 0.616 and contextFactor 0.808 * 0.75 = 0.606. Then 0.616 * 0.606 * 2.9 = 1.08,
            // clamped to 1, so the 2.9 gain saturates the target at moderate revs.
            if (launchCondition || revLiftCondition || releaseCondition)
            {
                double revLift = Math.Pow(CodecMath.Clamp01(rpmNorm), 0.7);
                double revLimiterFactor = state.RevLimiterEnv;
                // highClutchFactor ramps from clutch 0.6 to 1.0, but the block is entered only
                // above 0.75, so in practice it starts at 0.375.
                double highClutchFactor = CodecMath.Clamp01((clutch - 0.6) / 0.4);
                double launchFactor = CodecMath.Clamp01(0.6 * clutchFreeRiseNorm + 0.4 * revLimiterFactor);
                double revOnlyFactor = CodecMath.Clamp01((rpmNorm - 0.08) / 0.52);
                double releaseFactor = CodecMath.Clamp01(
                    SmoothStep(5e-5, 3.5e-3, clutchPress)
                    * (0.38 + 0.62 * SmoothStep(0.08, 0.60, rpmNorm)));
                // A launch uses its own factor alone; the other two cases take the strongest of
                // the scaled factors.
                double contextFactor = launchCondition
                    ? launchFactor
                    : Math.Max(Math.Max(launchFactor * 0.35, revOnlyFactor * 0.75), releaseFactor * 0.82);
                clutchFreeTarget = CodecMath.Clamp01(revLift * contextFactor * 2.9 * highClutchFactor);
            }
            // Fast rise (0.92) and slow fall (0.12). When no case holds, the envelope also loses
            // 2% per step on top of the smoothing.
            double clutchFreeRise01 = clutchFreeTarget > state.ClutchFreeEnv ? 0.92 : 0.12;
            state.ClutchFreeEnv = CodecMath.Smooth(state.ClutchFreeEnv, clutchFreeTarget, clutchFreeRise01);
            if (!(launchCondition || revLiftCondition || releaseCondition))
            {
                state.ClutchFreeEnv *= 0.98;
            }

            // ClutchOverRevEnv is raised only by downshifts further down. Here it halves each step
            // unless rpm is above 0.40 with clutch at or below 0.75, where it keeps 94%. This
            // decay runs before the step's raise, so a fresh value is first reduced on the next
            // step.
            if (state.ClutchOverRevEnv > 0.0)
            {
                bool revHigh = rpmNorm > 0.40;
                bool clutchHigh = clutch > 0.75;
                bool revLow = rpmNorm < 0.25;
                if (!revHigh || clutchHigh || revLow)
                {
                    state.ClutchOverRevEnv *= 0.50;
                }
                else
                {
                    state.ClutchOverRevEnv *= 0.94;
                }
                if (state.ClutchOverRevEnv < 0.001)
                {
                    state.ClutchOverRevEnv = 0.0;
                }
            }

            int gear = input.Gear;
            // Gear is seeded like the clutch, so the first call never counts as a shift.
            if (!state.GearInitialized)
            {
                state.LastGear = gear;
                state.GearInitialized = true;
            }
            bool gearChanged = gear != state.LastGear;

            // Gear-shift envelopes are worked on as locals and written back clamped after decay.
            double gsEnv = state.GearShiftEnv;
            double gsFwd = state.GearShiftFwdKick;
            double gsBack = state.GearShiftBackKick;
            double gsGrind = state.GearShiftGrindEnv;

            bool engineAwake = rpmNorm > 0.05;
            double clutchAmount = clutch;
            // clutchEngagement is 0 at either end of travel and peaks at 0.5 when clutch is 0.5.
            bool clutchOut = clutchAmount <= 0.10;
            double clutchEngagement = Math.Min(clutchAmount, 1.0 - clutchAmount);

            if (gearChanged && engineAwake)
            {
                // up means the gear number increased. Example for the base level: rpm 0.2 and
                // throttle 0.5 give 0.2 * 3.6 * 0.775 = 0.558.
                bool up = gear > state.LastGear;
                double baseWhine = CodecMath.Clamp01(rpmNorm * 3.6 * (0.55 + 0.45 * throttle));

                // Downshifts get a first boost of 1.35 times, then up to 3.0 times more from rpm
                // above 0.6 and from an rpm rise above 0.006 per step. Only a positive rpmDelta
                // counts toward decelNorm.
                if (!up)
                {
                    baseWhine *= 1.35;
                    double decelNorm = rpmDelta > 0.0 ? rpmDelta : 0.0;
                    double backWhineDecelNorm = CodecMath.Clamp01((decelNorm - 0.006) * 90.0);
                    double backWhineRpmNorm = CodecMath.Clamp01((rpmNorm - 0.6) / 0.3);
                    double backWhineMul = 1.0 + 0.8 * backWhineRpmNorm + 1.2 * backWhineDecelNorm;
                    baseWhine = CodecMath.Clamp01(baseWhine * backWhineMul);
                }

                // The thunk is taken after the first downshift boost but before the second, and it
                // is peak-held in state.
                double thunk = CodecMath.Clamp01(baseWhine * (0.6 + 0.4 * throttle) * (0.7 + 0.3 * rpmNorm));
                if (thunk > state.GearShiftLowThunk)
                {
                    state.GearShiftLowThunk = thunk;
                }

                // A second downshift boost of 1.1 times, scaled further by rpm above 0.75 and by
                // the current rev limiter envelope. The same inputs set a peak-held over-rev
                // target.
                if (!up)
                {
                    baseWhine *= 1.1;
                    double revicThreshold = CodecMath.Clamp01((rpmNorm - 0.75) / 0.2);
                    double revcLimiterFactor = state.RevLimiterEnv;
                    double revicMul = 1.0 + 0.8 * revicThreshold + 0.6 * revcLimiterFactor;
                    baseWhine = CodecMath.Clamp01(baseWhine * revicMul);

                    double cOverRevTarget = CodecMath.Clamp01(0.85 * revicThreshold + 0.75 * revcLimiterFactor);
                    if (cOverRevTarget > state.ClutchOverRevEnv)
                    {
                        state.ClutchOverRevEnv = cOverRevTarget;
                    }
                }

                // An upshift feeds the back kick and a downshift the forward kick; each is a peak
                // hold.
                if (up)
                {
                    if (baseWhine > gsBack)
                    {
                        gsBack = baseWhine;
                    }
                }
                else
                {
                    if (baseWhine > gsFwd)
                    {
                        gsFwd = baseWhine;
                    }
                }

                // The general shift envelope is held at no less than 70% of the whine.
                if (baseWhine * 0.7 > gsEnv)
                {
                    gsEnv = baseWhine * 0.7;
                }

                // With throttle above 0.08, the two clutch branches together accept any clutch
                // value below 0.90. Engagement above 0.10 covers 0.10 to 0.90, and clutchOut
                // covers 0.10 and below.
                bool garbleRpmOk = rpmNorm > 0.12;
                bool garbleThrottleOk = throttle > 0.08;
                bool garbleEngagementOk = clutchEngagement > 0.10;
                bool garbleClutchOutOk = clutchOut;
                bool garbleTrigger = (gear != 0
                    && garbleRpmOk
                    && ((garbleThrottleOk && garbleEngagementOk)
                        || (garbleThrottleOk && garbleClutchOutOk)));
                if (garbleTrigger)
                {
                    // Opening the grind window lets the sustain block below keep grinding on later
                    // steps; grindStress is capped at 1.8.
                    state.GearGrindWindow = 1.0;
                    double grindStress = 0.4 + 1.2 * clutchEngagement + 1.0 * throttle;
                    if (grindStress > 1.8)
                    {
                        grindStress = 1.8;
                    }
                    double gTarget = CodecMath.Clamp01(rpmNorm * 2.6 * (0.4 + 0.6 * throttle) * grindStress);
                    if (gTarget > gsGrind)
                    {
                        gsGrind = gTarget;
                    }
                }
            }

            // The window shrinks 1.5% per step, so from 1.0 it stays open for about 305 steps,
            // roughly 5 s at 60 Hz. It is checked right after the trigger, so sustain starts in
            // the same step.
            if (state.GearGrindWindow > 0.01)
            {
                state.GearGrindWindow *= 0.985;
                if (state.GearGrindWindow < 0.01)
                {
                    state.GearGrindWindow = 0.0;
                }

                // Grind is sustained on throttle, or with throttle and brake below 0.02 and the
                // clutch at or below 0.10. Otherwise gsGrind fades by 10% per step.
                bool throttleOff = throttle < 0.02 && brake < 0.02 && clutchOut;
                bool throttleOn = throttle > 0.10;
                if (gear != 0
                    && rpmNorm > 0.12
                    && (throttleOn || throttleOff)
                    && state.GearGrindWindow > 0.0)
                {
                    double grindTarget = CodecMath.Clamp01(rpmNorm * 2.6 * (0.35 + 0.65 * throttle));
                    double grindScale = 1.0 + 1.1 * clutchEngagement;
                    if (grindScale > 1.55)
                    {
                        grindScale = 1.55;
                    }
                    grindTarget *= grindScale;
                    // Blends 65% toward the sustain target each step, so a trigger peak above that
                    // target is pulled down toward it.
                    gsGrind = gsGrind * 0.35 + grindTarget * 0.65;
                }
                else
                {
                    gsGrind *= 0.9;
                    if (gsGrind < 0.001)
                    {
                        gsGrind = 0.0;
                    }
                }
            }

            // Kicks lose 15% per step, the general envelope 20% and the thunk 22%, each snapping
            // to zero below 0.001. Grind decays only in the branch above.
            gsFwd *= 0.85;
            gsBack *= 0.85;
            gsEnv *= 0.8;
            if (gsFwd < 0.001)
            {
                gsFwd = 0.0;
            }
            if (gsBack < 0.001)
            {
                gsBack = 0.0;
            }
            if (gsEnv < 0.001)
            {
                gsEnv = 0.0;
            }
            state.GearShiftLowThunk *= 0.78;
            if (state.GearShiftLowThunk < 0.001)
            {
                state.GearShiftLowThunk = 0.0;
            }

            state.GearShiftFwdKick = CodecMath.Clamp01(gsFwd);
            state.GearShiftBackKick = CodecMath.Clamp01(gsBack);
            state.GearShiftEnv = CodecMath.Clamp01(gsEnv);
            state.GearShiftGrindEnv = CodecMath.Clamp01(gsGrind);

            // LastClutch still holds the previous step's clutch here, because it is overwritten
            // only at the end of Step.
            double drivelineBiteRaw = ComputeDrivelineBiteRaw(
                clutch,
                state.LastClutch,
                clutchRel,
                clutchPress,
                throttle,
                brake,
                rpmNorm,
                rpmDelta,
                speedKmh,
                gear,
                gearChanged,
                engineAwake);
            // Cold start silences the computed bite; the release channels below are gated by the
            // same flag.
            if (isColdStart)
            {
                drivelineBiteRaw = 0.0;
            }
            double clutchOutShudder = 0.0;
            double clutchReleaseOverlay = 0.0;
            double clutchReleaseEvent = 0.0;
            // Ramps from a clutch fall of 0.000035 per step to full at 0.0035.
            double releaseRecentSignal = SmoothStep(0.000035, 3.5e-3, clutchRel);
            // Any registered release lifts the recent envelope, as a peak hold, to at least 0.42.
            // A full signal gives 1.12, clamped to 1.
            if (!isColdStart && engineAwake && releaseRecentSignal > 0.001)
            {
                double recentTarget = CodecMath.Clamp01(0.42 + 0.7 * releaseRecentSignal);
                if (recentTarget > state.ClutchReleaseRecentEnv)
                {
                    state.ClutchReleaseRecentEnv = recentTarget;
                }
            }
            // Decays with the slower active half-life while the clutch is still falling. Example:
            // at 60 Hz the idle half-life of 0.066 s keeps about 84% per step.
            if (state.ClutchReleaseRecentEnv > 0.001)
            {
                state.ClutchReleaseRecentEnv *= clutchRel > 1e-6
                    ? DecayFromHalfLife(dt, ClutchReleaseRecentActiveHalfLife)
                    : DecayFromHalfLife(dt, ClutchReleaseRecentIdleHalfLife);
                if (state.ClutchReleaseRecentEnv < 0.001)
                {
                    state.ClutchReleaseRecentEnv = 0.0;
                }
            }
            // Runs only on steps where the clutch value fell. releaseProgress is 1 - clutch.
            // progressWindow is zero below 0.04, full from 0.90, and drops back to zero between
            // 0.992 and 1.0, so nothing fires once the clutch value reaches zero.
            if (!isColdStart && engineAwake && clutchRel > 1e-6)
            {
                double releaseProgress = 1.0 - CodecMath.Clamp01(clutch);
                double progressWindow = CodecMath.Clamp01(SmoothStep(0.04, 0.90, releaseProgress) * (1.0 - SmoothStep(0.992, 1.0, releaseProgress)));
                double releaseRevFactor = SmoothStep(0.045, 0.13, rpmNorm);
                double releaseIntensity = SmoothStep(0.18, 0.6, rpmNorm);
                double releaseMagnitude = SmoothStep(0.00005, 0.0045, clutchRel);
                // transitionFactor reacts to rpm falling more than 0.00005 per step, or to any rpm
                // change above 0.00016 at 72% weight.
                double bittenTransitionFactor = CodecMath.Clamp01((-rpmDelta - 0.00005) * 760.0);
                double settleRecoveryFactor = CodecMath.Clamp01((Math.Abs(rpmDelta) - 0.00016) * 360.0);
                double transitionFactor = Math.Max(bittenTransitionFactor, settleRecoveryFactor * 0.72);
                double bittenBoost = CodecMath.Clamp01(SmoothStep(0.55, 0.94, releaseProgress) * (1.0 - SmoothStep(0.985, 1.0, releaseProgress)));
                double outcomeFactor = Math.Max(
                    releaseMagnitude * (0.72 + 0.28 * releaseIntensity),
                    transitionFactor);
                // releaseOverlayTarget drives ClutchOutShudderEnv, with a floor of 0.34 once it
                // passes 0.006. bittenBoost adds up to 55% while releaseProgress is between 0.94
                // and 0.985.
                double releaseOverlayTarget = CodecMath.Clamp01(progressWindow * releaseRevFactor * outcomeFactor * (1.0 + 0.55 * bittenBoost));
                if (releaseOverlayTarget > 0.006)
                {
                    double releaseShudderTarget = CodecMath.Clamp01(0.34 + releaseOverlayTarget * 0.86 + transitionFactor * 0.34 + bittenBoost * releaseOverlayTarget * 0.24);
                    if (releaseShudderTarget > state.ClutchOutShudderEnv)
                    {
                        state.ClutchOutShudderEnv = releaseShudderTarget;
                    }
                }

                // releaseEventTarget drives ClutchReleaseOverlayEnv, with a floor of 0.28 once it
                // passes 0.0035; both targets act as peak holds.
                double releaseEventTarget = CodecMath.Clamp01(progressWindow * releaseRevFactor * Math.Max(releaseMagnitude * 0.92, transitionFactor * 1.18));
                if (releaseEventTarget > 0.0035)
                {
                    double releaseOverlayPulseTarget = CodecMath.Clamp01(0.28 + releaseEventTarget * 0.82 + transitionFactor * 0.36 + bittenBoost * releaseEventTarget * 0.2);
                    if (releaseOverlayPulseTarget > state.ClutchReleaseOverlayEnv)
                    {
                        state.ClutchReleaseOverlayEnv = releaseOverlayPulseTarget;
                    }
                }
            }

            // Runs on every awake step, not only during a release. Every target term depends on
            // releaseRecentSignal or ClutchReleaseRecentEnv, so it goes quiet once the recent
            // envelope has decayed.
            if (!isColdStart && engineAwake)
            {
                double releaseProgress = 1.0 - CodecMath.Clamp01(clutch);
                // releaseTailWindow closes as the clutch value goes from 0.965 to 1.0.
                double releaseTailWindow = 1.0 - SmoothStep(0.965, 1.0, clutch);
                double releaseRatchetSignal = CodecMath.Clamp01(Math.Max(
                    releaseRecentSignal,
                    state.ClutchReleaseRecentEnv * 0.88));
                double releaseBites = SmoothStep(0.35, 0.96, releaseProgress);
                double releaseSpitFactor = CodecMath.Clamp01((-rpmDelta - 0.000035) * 980.0);
                double releaseRecoilFactor = CodecMath.Clamp01((Math.Abs(rpmDelta) - 0.00011) * 440.0);
                double releaseKickFactor = Math.Max(releaseSpitFactor, releaseRecoilFactor * 0.7);
                // Tyre scrub activity adds roughness, but only scaled by the recent-release
                // envelope.
                double releaseRoughness = SmoothStep(0.045, 0.30, tyreScrubActivity);
                double releaseRatchetTarget = Math.Max(
                    releaseRatchetSignal * 0.86,
                    Math.Max(
                        releaseKickFactor * state.ClutchReleaseRecentEnv * 1.06,
                        releaseRoughness * state.ClutchReleaseRecentEnv * 0.72));
                double releaseRatchet = CodecMath.Clamp01(
                    releaseTailWindow
                    * (0.72 + 0.28 * releaseBites)
                    * releaseRatchetTarget);
                if (releaseRatchet > 0.003)
                {
                    // Feeds ClutchReleaseEventEnv, with a floor of 0.30 once the ratchet passes
                    // 0.003.
                    double releaseEventTarget = CodecMath.Clamp01(0.30 + releaseRatchet * 0.86 + releaseKickFactor * 0.38 + releaseRoughness * state.ClutchReleaseRecentEnv * 0.10 + releaseBites * releaseRatchet * 0.12);
                    if (releaseEventTarget > state.ClutchReleaseEventEnv)
                    {
                        state.ClutchReleaseEventEnv = releaseEventTarget;
                    }
                }
            }

            // The three pulsed envelopes share a pattern. The phase advances a fixed number of
            // radians per step; here that is at most 1.93, below 2 pi, so one subtraction wraps
            // it. The output is the envelope times an absolute-sine shape, sampled before the
            // envelope decays, with a second harmonic added above a set level.
            if (state.ClutchReleaseEventEnv > 0.001)
            {
                state.ClutchReleaseEventPhase += 1.18 + 0.62 * state.ClutchReleaseEventEnv + 0.13 * CodecMath.Clamp01(rpmNorm);
                if (state.ClutchReleaseEventPhase > (Math.PI * 2.0))
                {
                    state.ClutchReleaseEventPhase -= Math.PI * 2.0;
                }
                // The shape stays between 0.66 and 1.0, or up to 1.18 with the harmonic, so the
                // output can exceed the envelope before clamping.
                double releasePulseShape = 0.66 + 0.34 * Math.Abs(Math.Sin(state.ClutchReleaseEventPhase));
                if (state.ClutchReleaseEventEnv > 0.5)
                {
                    releasePulseShape += 0.18 * Math.Abs(Math.Sin(state.ClutchReleaseEventPhase * 2.45));
                }
                clutchReleaseEvent = CodecMath.Clamp01(state.ClutchReleaseEventEnv * releasePulseShape);
                state.ClutchReleaseEventEnv *= clutchRel > 1e-6
                    ? DecayFromHalfLife(dt, ClutchReleaseEventActiveHalfLife)
                    : DecayFromHalfLife(dt, ClutchReleaseEventIdleHalfLife);
                if (state.ClutchReleaseEventEnv < 0.001)
                {
                    state.ClutchReleaseEventEnv = 0.0;
                }
            }

            if (state.ClutchOutShudderEnv > 0.001)
            {
                // Advances at most 1.65 radians per step; the shape ranges from 0.74 to 1.1.
                state.ClutchOutShudderPhase += 0.95 + 0.5 * state.ClutchOutShudderEnv + 0.2 * CodecMath.Clamp01(rpmNorm);
                if (state.ClutchOutShudderPhase > (Math.PI * 2.0))
                {
                    state.ClutchOutShudderPhase -= Math.PI * 2.0;
                }
                double shudderShape = 0.74 + 0.26 * Math.Abs(Math.Sin(state.ClutchOutShudderPhase));
                if (state.ClutchOutShudderEnv > 0.58)
                {
                    shudderShape += 0.1 * Math.Abs(Math.Sin(state.ClutchOutShudderPhase * 2.15));
                }
                clutchOutShudder = CodecMath.Clamp01(state.ClutchOutShudderEnv * shudderShape);
                state.ClutchOutShudderEnv *= clutchRel > 1e-6
                    ? DecayFromHalfLife(dt, ClutchOutShudderActiveHalfLife)
                    : DecayFromHalfLife(dt, ClutchOutShudderIdleHalfLife);
                if (state.ClutchOutShudderEnv < 0.001)
                {
                    state.ClutchOutShudderEnv = 0.0;
                }
            }

            if (state.ClutchReleaseOverlayEnv > 0.001)
            {
                // Advances at most 1.79 radians per step; the shape ranges from 0.7 to 1.14.
                state.ClutchReleaseOverlayPhase += 1.08 + 0.55 * state.ClutchReleaseOverlayEnv + 0.16 * CodecMath.Clamp01(rpmNorm);
                if (state.ClutchReleaseOverlayPhase > (Math.PI * 2.0))
                {
                    state.ClutchReleaseOverlayPhase -= Math.PI * 2.0;
                }
                double releaseOverlayShape = 0.7 + 0.3 * Math.Abs(Math.Sin(state.ClutchReleaseOverlayPhase));
                if (state.ClutchReleaseOverlayEnv > 0.52)
                {
                    releaseOverlayShape += 0.14 * Math.Abs(Math.Sin(state.ClutchReleaseOverlayPhase * 2.35));
                }
                clutchReleaseOverlay = CodecMath.Clamp01(state.ClutchReleaseOverlayEnv * releaseOverlayShape);
                state.ClutchReleaseOverlayEnv *= clutchRel > 1e-6
                    ? DecayFromHalfLife(dt, ClutchReleaseOverlayActiveHalfLife)
                    : DecayFromHalfLife(dt, ClutchReleaseOverlayIdleHalfLife);
                if (state.ClutchReleaseOverlayEnv < 0.001)
                {
                    state.ClutchReleaseOverlayEnv = 0.0;
                }
            }

            // The bite target takes the strongest of its computed value and the two pulsed release
            // outputs, so release pulses also reach the driveline channel.
            if (clutchOutShudder > drivelineBiteRaw)
            {
                drivelineBiteRaw = clutchOutShudder;
            }
            if (clutchReleaseEvent > drivelineBiteRaw)
            {
                drivelineBiteRaw = clutchReleaseEvent;
            }

            // The phase advance here scales with the bite level, at most 1.34 radians. The shape
            // of 0.88 to 1.2 can lift the target above its raw value before clamping.
            if (drivelineBiteRaw > 0.001)
            {
                double biteDrive = CodecMath.Clamp01(drivelineBiteRaw);
                state.DrivelineBitePhase += 0.46 + 0.72 * biteDrive + 0.16 * CodecMath.Clamp01(rpmNorm);
                if (state.DrivelineBitePhase > (Math.PI * 2.0))
                {
                    state.DrivelineBitePhase -= Math.PI * 2.0;
                }
                double biteShape = 0.88 + 0.22 * Math.Abs(Math.Sin(state.DrivelineBitePhase));
                if (biteDrive > 0.55)
                {
                    biteShape += 0.10 * Math.Abs(Math.Sin(state.DrivelineBitePhase * 2.7));
                }
                drivelineBiteRaw = CodecMath.Clamp01(drivelineBiteRaw * biteShape);
            }

            // Smoothed with 0.80 toward a higher target and 0.38 toward a lower one. It is then
            // also multiplied by a half-life factor every step, which decays faster once the
            // target is at or below 0.001.
            double biteRise = drivelineBiteRaw > state.DrivelineBiteEnv ? 0.80 : 0.38;
            state.DrivelineBiteEnv = CodecMath.Smooth(state.DrivelineBiteEnv, drivelineBiteRaw, biteRise);
            state.DrivelineBiteEnv *= drivelineBiteRaw > 0.001
                ? DecayFromHalfLife(dt, DrivelineBiteActiveHalfLife)
                : DecayFromHalfLife(dt, DrivelineBiteIdleHalfLife);
            if (state.DrivelineBiteEnv < 0.001)
            {
                state.DrivelineBiteEnv = 0.0;
            }

            // The last values are stored only here, after every use of the previous clutch and
            // gear in this step.
            state.LastGear = gear;
            state.LastClutch = clutch;

            // Updates the limiter hit and bounce envelopes in state; the bounce is read back right
            // after, so this call must come first.
            double drivetrainCeilingContact = ComputeDrivetrainCeilingContact(
                rpmNorm,
                throttle,
                rpmDelta,
                dt,
                ref state);
            double drivetrainLimiterBounce = state.DrivetrainLimiterBounceEnv;

            // Front and rear use the same formula with different gains. Each returns its mixed
            // level and reports its parts through out parameters.
            output.DrivetrainFront = ComputeDrivetrainFront(
                rpmNorm,
                throttle,
                state.RevLimiterEnv,
                drivetrainCeilingContact,
                drivetrainLimiterBounce,
                state.GearShiftLowThunk,
                state.ShiftSweetSpotEnv,
                state.GearShiftEnv,
                state.DrivelineBiteEnv,
                out double dPhaseF,
                out double dLimF,
                out double dShiftF);
            output.DrivetrainRear = ComputeDrivetrainRear(
                rpmNorm,
                throttle,
                state.RevLimiterEnv,
                drivetrainCeilingContact,
                drivetrainLimiterBounce,
                state.GearShiftLowThunk,
                state.ShiftSweetSpotEnv,
                state.GearShiftEnv,
                state.DrivelineBiteEnv,
                out double dPhaseR,
                out double dLimR,
                out double dShiftR);
            // The shared outputs take the stronger side of each part.
            output.DrivetrainRpmPhase = Math.Max(dPhaseF, dPhaseR);
            output.DrivetrainLimiterContact = Math.Max(dLimF, dLimR);
            output.DrivetrainShiftOverlay = Math.Max(dShiftF, dShiftR);
            output.DrivelineBiteEnv = state.DrivelineBiteEnv;
            output.EngineFrontIntensity = state.EngineFrontIntensity;
            output.EngineRearIntensity = state.EngineRearIntensity;

            // Starts from the stronger of the clutch-free envelope and 72% of the bite, then adds
            // the overlay and event outputs as x + (1 - x) * y * k, which stays within 1. Example:
            // 0.5 with overlay 0.6 gives 0.5 + 0.5 * 0.252 = 0.626, and an event of 0.5 then gives
            // 0.626 + 0.374 * 0.26 = 0.723.
            double realClutchFreeEnvelope = Math.Max(state.ClutchFreeEnv, state.DrivelineBiteEnv * 0.72);
            realClutchFreeEnvelope = CodecMath.Clamp01(
                realClutchFreeEnvelope + ((1.0 - realClutchFreeEnvelope) * clutchReleaseOverlay * 0.42));
            realClutchFreeEnvelope = CodecMath.Clamp01(
                realClutchFreeEnvelope + ((1.0 - realClutchFreeEnvelope) * clutchReleaseEvent * 0.52));
            output.ClutchFreeEnv = realClutchFreeEnvelope;
            output.ClutchOverRevEnv = state.ClutchOverRevEnv;
            output.RevLimiterEnv = state.RevLimiterEnv;
            output.GearShiftLowThunk = state.GearShiftLowThunk;
            output.ShiftSweetSpotEnv = state.ShiftSweetSpotEnv;
            output.GearShiftEnv = state.GearShiftEnv;
            output.GearShiftFwdKick = state.GearShiftFwdKick;
            output.GearShiftBackKick = state.GearShiftBackKick;
            output.GearShiftGrindEnv = state.GearShiftGrindEnv;

            return output;
        }

        /// <summary>
        /// Computes front and rear engine intensity from rpm, throttle, speed, the front-rear split
        /// of wheel load and the previous step's sweet-spot envelope. It writes the result to both
        /// state and output. Idle jitter is drawn from the state's generator, so it stays
        /// reproducible.
        /// </summary>
        private static void UpdateEngineHum(
            double loadFL,
            double loadFR,
            double loadRL,
            double loadRR,
            double rpmNorm,
            double throttle,
            double speedNorm,
            double priorShiftSweetSpotEnv,
            ref PowertrainState state,
            ref PowertrainOutputs output)
        {
            // engineRot is rpm raised to 1.1; for example, 0.5 gives about 0.467.
            double engineRot = Math.Pow(CodecMath.Clamp01(rpmNorm), 1.1);

            double micFrontNoise = 0.0;
            double micRearNoise = 0.0;

            // Jitter runs only while engineRot is between 0.05 and 0.22. Each draw lies in
            // -0.2..0.2, is smoothed 60/40 with the last jitter and is scaled by 0.35. Front draws
            // before rear, so swapping them changes the sequence. Outside the band the jitter
            // halves each step and adds no noise.
            if (engineRot > 0.05 && engineRot < 0.22)
            {
                double randVal = (NextRandom01(ref state) - 0.5) * 0.4;
                state.IdleJitterFront = (state.IdleJitterFront * 0.6) + (randVal * 0.4);
                micFrontNoise = state.IdleJitterFront * 0.35;

                double randValR = (NextRandom01(ref state) - 0.5) * 0.4;
                state.IdleJitterRear = (state.IdleJitterRear * 0.6) + (randValR * 0.4);
                micRearNoise = state.IdleJitterRear * 0.35;
            }
            else
            {
                state.IdleJitterFront *= 0.5;
                state.IdleJitterRear *= 0.5;
            }

            // Negative loads count as zero.
            double fl = Math.Max(0.0, loadFL);
            double fr = Math.Max(0.0, loadFR);
            double rl = Math.Max(0.0, loadRL);
            double rr = Math.Max(0.0, loadRR);
            double fTotal = fl + fr;
            double rTotal = rl + rr;
            double totalLoad = fTotal + rTotal;

            double loadProjFront = 1.0;
            double loadProjRear = 1.0;

            // With no load the projection stays neutral. Otherwise an axle carrying more than 1.1
            // times the other's share gets 1.2 and the other gets 0.8. Example: 0.55 front against
            // 0.45 rear is above 0.495, so the front is boosted.
            if (totalLoad > 1e-6)
            {
                double fRatio = fTotal / totalLoad;
                double rRatio = rTotal / totalLoad;

                if (fRatio > rRatio * 1.1)
                {
                    loadProjFront = 1.2;
                    loadProjRear = 0.8;
                }
                else if (rRatio > fRatio * 1.1)
                {
                    loadProjFront = 0.8;
                    loadProjRear = 1.2;
                }
            }

            // Throttle scales the hum between 0.6 and 1.0.
            double throttleFactor = 0.6 + 0.4 * CodecMath.Clamp01(throttle);

            double idleGain = 1.0;
            // Standing still at low revs cuts the hum to a quarter.
            if (CodecMath.Clamp01(speedNorm) < 0.01 && engineRot < 0.25)
            {
                idleGain = 0.25;
            }

            double engFront = (engineRot + micFrontNoise) * throttleFactor * idleGain;
            double engRear = (engineRot + micRearNoise) * throttleFactor * idleGain;

            engFront = CodecMath.Clamp01(engFront);
            engRear = CodecMath.Clamp01(engRear);

            engFront = CodecMath.Clamp01(engFront * loadProjFront);
            engRear = CodecMath.Clamp01(engRear * loadProjRear);

            // The rear takes a larger share of the sweet-spot envelope than the front.
            double engFrontShiftSweetSpot = priorShiftSweetSpotEnv * 0.30;
            double engRearShiftSweetSpot = priorShiftSweetSpotEnv * 0.38;

            engFront = CodecMath.Clamp01(engFront + engFrontShiftSweetSpot);
            engRear = CodecMath.Clamp01(engRear + engRearShiftSweetSpot);

            state.EngineFrontIntensity = engFront;
            state.EngineRearIntensity = engRear;
            output.EngineFrontIntensity = engFront;
            output.EngineRearIntensity = engRear;
        }

        /// <summary>
        /// Accepts 0.001 to 0.1 s; anything else becomes 1/60 s. That includes NaN, which fails
        /// both range comparisons and needs its own check.
        /// </summary>
        private static double SanitiseDeltaTime(double deltaTimeSeconds)
        {
            if (deltaTimeSeconds < 0.001 || deltaTimeSeconds > 0.1 || double.IsNaN(deltaTimeSeconds) || double.IsInfinity(deltaTimeSeconds))
            {
                return 1.0 / 60.0;
            }

            return deltaTimeSeconds;
        }

        /// <summary>
        /// Returns the per-step multiplier 0.5^(dt / halfLife), so an envelope halves after
        /// halfLife seconds regardless of step size. Example: dt 1/60 with half-life 0.058 gives
        /// about 0.82. A tiny or non-positive half-life returns 0, clearing the envelope at once.
        /// </summary>
        private static double DecayFromHalfLife(double dt, double halfLifeSeconds)
        {
            if (halfLifeSeconds <= 0.0001)
            {
                return 0.0;
            }
            return Math.Pow(0.5, dt / halfLifeSeconds);
        }

        /// <summary>
        /// Builds the raw driveline bite target from how far the clutch value fell or rose this
        /// step, where it sits in its travel, rpm motion, throttle, speed, brake and gear. Slip
        /// windows over disengageProgress (1 - clutch) decide which release components apply. Their
        /// weighted sum is reduced by speed and brake, while the release bite event and a
        /// gear-change press transfer bypass those reductions through max. Returns 0 when the
        /// engine is not awake.
        /// </summary>
        private static double ComputeDrivelineBiteRaw(
            double clutch,
            double lastClutch,
            double clutchReleaseDelta,
            double clutchPressDelta,
            double throttle,
            double brake,
            double rpmNorm,
            double rpmDelta,
            double speedKmh,
            int gear,
            bool gearChanged,
            bool engineAwake)
        {
            if (!engineAwake)
            {
                return 0.0;
            }

            bool forwardGear = gear != 0;
            double disengageProgress = 1.0 - CodecMath.Clamp01(clutch);
            // A fall of about 0.024 per step saturates releaseSignal, and a rise of about 0.033
            // saturates pressSignal.
            double releaseSignal = CodecMath.Clamp01(clutchReleaseDelta * 42.0);
            double pressSignal = CodecMath.Clamp01(clutchPressDelta * 30.0);
            // Example: releaseSlip is 0.5 at disengageProgress 0.34, midway between 0.16 and 0.52.
            // releaseLockTail closes the window between 0.90 and 0.99.
            double releaseSlip = SmoothStep(0.16, 0.52, disengageProgress);
            double releaseLockTail = 1.0 - SmoothStep(0.90, 0.99, disengageProgress);
            double releaseWindow = CodecMath.Clamp01(releaseSlip * releaseLockTail);
            double releaseTailContact = CodecMath.Clamp01(SmoothStep(0.42, 0.86, disengageProgress) * releaseLockTail);
            double actuationSlip = CodecMath.Clamp01(SmoothStep(0.06, 0.42, disengageProgress) * (1.0 - SmoothStep(0.99, 1.0, disengageProgress)));
            double returnSlip = CodecMath.Clamp01(SmoothStep(0.7, 0.94, disengageProgress) * (1.0 - SmoothStep(0.985, 1.0, disengageProgress)));
            // snatchBrace and earlyReleaseBurst react only to falling rpm; relaunchRev and
            // neutralRevBurst react to movement either way.
            double snatchBrace = CodecMath.Clamp01((-rpmDelta - 0.0015) * 95.0);
            double relaunchRev = CodecMath.Clamp01((Math.Abs(rpmDelta) - 0.002) * 75.0);
            double earlyReleaseBurst = CodecMath.Clamp01((-rpmDelta - 0.00025) * 220.0);
            double neutralRevBurst = CodecMath.Clamp01((Math.Abs(rpmDelta) - 0.0006) * 120.0);
            double settleBurst = Math.Max(earlyReleaseBurst, neutralRevBurst * 0.55);
            double throttleFactor = CodecMath.Clamp01((throttle - 0.04) / 0.46);
            // speedLockPenalty trims the sum from 1.0 at rest to 0.65 at 140 km/h and above; brake
            // trims it down to 0.75.
            double speedNorm = CodecMath.Clamp01(speedKmh / 140.0);
            double speedLockPenalty = 1.0 - (0.35 * speedNorm);
            double brakePenalty = 1.0 - (0.25 * CodecMath.Clamp01(brake));

            double releaseImpact = Math.Pow(releaseSignal, 0.75);
            double releaseBand = SmoothStep(0.025, 0.18, releaseSignal);
            double settleSignal = Math.Max(snatchBrace, relaunchRev);
            // Neutral weakens the gear-dependent terms to 58% and removes the road-speed load.
            double gearLoadFactor = forwardGear ? 1.0 : 0.58;
            double liveLoad = forwardGear ? CodecMath.Clamp01(speedKmh / 45.0) : 0.0;
            double throttleLoadCondition = CodecMath.Clamp01(0.25 + 0.45 * throttleFactor + 0.30 * rpmNorm + (0.2 * liveLoad));
            double releaseSnap = releaseWindow * releaseImpact * (0.45 + 0.55 * throttleFactor) * (0.45 + 0.55 * rpmNorm);
            double releaseReturn = releaseTailContact * releaseImpact * (0.55 + 0.45 * throttleFactor) * (0.35 + (0.65 * Math.Max(settleSignal, 0.35 * rpmNorm)));
            double releaseTransfer = releaseTailContact * releaseImpact * throttleLoadCondition * gearLoadFactor;
            double releaseActuationCondition = CodecMath.Clamp01(0.52 + 0.36 * rpmNorm + 0.12 * throttleFactor + 0.10 * liveLoad);
            double releaseActuationBand = actuationSlip * releaseBand * releaseActuationCondition;
            double releaseImpactActuation = SmoothStep(0.018, 0.16, releaseSignal);
            double releaseActHitCondition = CodecMath.Clamp01(0.56 + 0.28 * rpmNorm + 0.28 * settleSignal + 0.12 * throttleFactor + 0.10 * liveLoad);
            double releaseActuation = returnSlip
                * Math.Max(releaseImpact, releaseImpactActuation * 0.88)
                * releaseActHitCondition * gearLoadFactor;
            // releasePulse limits the bite event to steps where the clutch value actually fell.
            double releasePulse = clutchReleaseDelta > 1e-6 ? 1.0 : 0.0;
            double releaseBiteOpen = SmoothStep(0.010, 0.145, settleBurst);
            double releaseBiteCatch = SmoothStep(0.00015, 0.009, clutchReleaseDelta);
            double releaseBiteEvent = CodecMath.Clamp01(actuationSlip * releasePulse * Math.Max(releaseBiteCatch * (0.44 + 0.56 * SmoothStep(0.045, 0.6, rpmNorm)), 0.68 * releaseBiteOpen + 0.42 * settleBurst));
            double rawTarget = CodecMath.Clamp01(Math.Max(
                CodecMath.Clamp01(
                    (releaseSnap * 0.55 * gearLoadFactor)
                    + (releaseReturn * 1.35 * gearLoadFactor)
                    + (releaseTransfer * 0.45)
                    + (releaseActuationBand * 1.05)
                    + (releaseActuation * 1.25))
                * speedLockPenalty
                * brakePenalty,
                releaseBiteEvent));
            // A change into a non-zero gear, with no clutch re-engagement and only a light press,
            // adds a fixed-level transfer. Example: rpm 0.4 and throttleFactor 0.5 give (0.20 +
            // 0.22 + 0.175) * 0.48 = 0.286.
            bool clutchReengage = releaseSignal > 0.08 && releaseWindow > 0.05;
            double pressTransfer = 0.0;
            if (forwardGear && gearChanged && !clutchReengage && pressSignal < 0.35)
            {
                pressTransfer = CodecMath.Clamp01(CodecMath.Clamp01(0.20 + 0.55 * rpmNorm + 0.35 * throttleFactor) * 0.48);
            }
            return CodecMath.Clamp01(Math.Max(rawTarget, pressTransfer));
        }

        /// <summary>
        /// Hermite smoothstep: 0 at or below edge0, 1 at or above edge1, and 3t^2 - 2t^3 between.
        /// Equal or reversed edges turn it into a hard step at edge1. Example: edges 0.16 and 0.52
        /// at x 0.34 give t 0.5 and a result of 0.5.
        /// </summary>
        private static double SmoothStep(double edge0, double edge1, double x)
        {
            if (edge1 <= edge0)
            {
                return (x >= edge1) ? 1.0 : 0.0;
            }

            double t = CodecMath.Clamp01((x - edge0) / (edge1 - edge0));
            return t * t * (3.0 - 2.0 * t);
        }

        /// <summary>
        /// Tracks contact with the rev ceiling as a hit envelope plus a longer bounce envelope,
        /// both kept in state. A new hit fires on entering the top band, on each tick of a repeat
        /// clock while pinned, or on sharp rpm moves at the top, but only after the refractory time
        /// has run out. Returns the hit envelope; the caller reads the bounce from state.
        /// </summary>
        private static double ComputeDrivetrainCeilingContact(
            double rpmNorm,
            double throttle,
            double rpmDelta,
            double deltaTimeSeconds,
            ref PowertrainState state)
        {
            double rpm = CodecMath.Clamp01(rpmNorm);
            // topEnd ramps from rpm 0.946 to 0.990 and throttlePush from throttle 0.56 to 0.88.
            // Rpm falling 0.0012 to 0.006 per step cuts contact by up to 80%.
            double topEnd = SmoothStep(0.946, 0.990, rpm);
            double throttleValue = CodecMath.Clamp01(throttle);
            double throttlePush = SmoothStep(0.56, 0.88, throttleValue);
            double loadScale = 0.34 + (0.66 * throttleValue);
            double decelEntry = SmoothStep(0.0012, 0.0060, -rpmDelta);
            double entryGate = 1.0 - (0.80 * decelEntry);
            double contactTarget = topEnd * throttlePush * entryGate;
            double neutralContactTarget = SmoothStep(0.00035, 0.0022, Math.Abs(rpmDelta)) * topEnd * loadScale * (1.0 - (0.60 * decelEntry));

            // dt is sanitised again, so an already sanitised value passes through unchanged.
            double dt = SanitiseDeltaTime(deltaTimeSeconds);
            const double HitReleaseHalfLifeSeconds = 0.150;
            const double BounceReleaseHalfLifeSeconds = 0.176;

            // The hit falls to 6.2% of its value every 0.150 s and the bounce to 11.8% every 0.176
            // s, both scaled by dt.
            state.DrivetrainLimiterHitEnv *= Math.Pow(0.062, dt / HitReleaseHalfLifeSeconds);
            state.DrivetrainLimiterBounceEnv *= Math.Pow(0.118, dt / BounceReleaseHalfLifeSeconds);
            if (state.DrivetrainLimiterHitEnv < 0.0005)
            {
                state.DrivetrainLimiterHitEnv = 0.0;
            }
            if (state.DrivetrainLimiterBounceEnv < 0.0005)
            {
                state.DrivetrainLimiterBounceEnv = 0.0;
            }

            // The refractory time counts down in seconds and never goes below zero.
            state.DrivetrainLimiterRefractory = Math.Max(0.0, state.DrivetrainLimiterRefractory - dt);

            const double EntryTransitionMinZone = 0.46;
            const double EntryTransitionMinContact = 0.078;
            const double LimiterZoneFentryRefactoryCap = 0.144;
            const double BounceFromHitBase = 1.13;
            const double BounceFromHitTopRev = 0.46;
            const double BounceFromHitGain = 0.28;

            // Entry is a rising edge: last step's topEnd under 0.22, and this step's above 0.46
            // with enough contact.
            bool enteredDrivetrainCeiling =
                state.LastDrivetrainLimiterContactZone < 0.22 &&
                topEnd > EntryTransitionMinZone &&
                contactTarget > EntryTransitionMinContact;

            bool pulseTick = false;
            const double LimitPulseHzContactScale = 2.2;

            // Above contact 0.11 the phase runs in cycles at 3.8 to 6.0 Hz, slowed to as little as
            // 66% at low contact; each wrap past 1.0 is one tick. Example: topEnd and contact at 1
            // give 6 Hz, so at 60 Hz a tick comes every 10 steps. Otherwise the phase relaxes
            // toward zero, falling to a quarter every 0.2 s.
            if (contactTarget > 0.11)
            {
                double pulseHz = 3.8 + LimitPulseHzContactScale * topEnd;
                state.DrivetrainLimiterPulsePhase += dt * pulseHz * (0.66 + 0.34 * contactTarget);
                if (state.DrivetrainLimiterPulsePhase >= 1.0)
                {
                    state.DrivetrainLimiterPulsePhase -= Math.Floor(state.DrivetrainLimiterPulsePhase);
                    pulseTick = true;
                }
            }
            else
            {
                state.DrivetrainLimiterPulsePhase *= Math.Pow(0.25, dt / 0.2);
            }

            double neutralContact = neutralContactTarget * SmoothStep(0.95, 0.986, rpm);
            bool neutralRevTransition = neutralContact > 0.28;
            bool entryOrPulse = enteredDrivetrainCeiling || pulseTick || neutralRevTransition;
            // A hit raises both envelopes as peak holds and starts a refractory time of 0.144 s at
            // the very top, up to 0.192 s lower in the band. Triggers during that time are
            // dropped.
            if (state.DrivetrainLimiterRefractory <= 0.0 && entryOrPulse)
            {
                double impactContact = CodecMath.Clamp01(Math.Max(contactTarget, neutralContact));
                double hitStrength = SmoothStep(0.14, 0.66, impactContact);

                // Example: impactContact 1, full throttle and topEnd 1 give 1.59 + 0.28, clamped
                // to 1, and a bounce of 1.22, also clamped to 1.
                double outputHit = CodecMath.Clamp01(impactContact * loadScale * (BounceFromHitBase + (BounceFromHitTopRev * topEnd)) + (hitStrength * BounceFromHitGain));
                state.DrivetrainLimiterHitEnv = Math.Max(state.DrivetrainLimiterHitEnv, outputHit);
                state.DrivetrainLimiterBounceEnv = Math.Max(state.DrivetrainLimiterBounceEnv, CodecMath.Clamp01(outputHit * (1.12 + (0.1 * topEnd))));
                state.DrivetrainLimiterRefractory = LimiterZoneFentryRefactoryCap + (0.048 * (1.0 - topEnd));
            }

            // Stored for the next step's entry test.
            state.LastDrivetrainLimiterContactZone = topEnd;
            double limiterContact = CodecMath.Clamp01(state.DrivetrainLimiterHitEnv);
            return limiterContact;
        }

        /// <summary>
        /// Front side of the drivetrain mix: lower rpm weight and thunk gain, higher bite gain and
        /// a 0.02 silence floor.
        /// </summary>
        private static double ComputeDrivetrainFront(
            double rpmNorm,
            double throttle,
            double revLimiterEnv,
            double drivetrainCeilingContact,
            double drivetrainLimiterBounce,
            double gearShiftLowThunk,
            double shiftSweetSpotEnv,
            double gearShiftEnv,
            double drivelineBiteEnv,
            out double rpmPhase,
            out double limiterContact,
            out double shiftOverlay)
        {
            return ComputeDrivetrainKiss(
                rpmNorm,
                throttle,
                revLimiterEnv,
                drivetrainCeilingContact,
                drivetrainLimiterBounce,
                gearShiftLowThunk,
                shiftSweetSpotEnv,
                gearShiftEnv,
                drivelineBiteEnv,
                0.96,
                0.45,
                0.11,
                0.150,
                0.02,
                out rpmPhase,
                out limiterContact,
                out shiftOverlay);
        }

        /// <summary>
        /// Rear side: rpm weight 1.04, larger thunk and shift gains, lower bite gain and a 0.024
        /// silence floor.
        /// </summary>
        private static double ComputeDrivetrainRear(
            double rpmNorm,
            double throttle,
            double revLimiterEnv,
            double drivetrainCeilingContact,
            double drivetrainLimiterBounce,
            double gearShiftLowThunk,
            double shiftSweetSpotEnv,
            double gearShiftEnv,
            double drivelineBiteEnv,
            out double rpmPhase,
            out double limiterContact,
            out double shiftOverlay)
        {
            return ComputeDrivetrainKiss(
                rpmNorm,
                throttle,
                revLimiterEnv,
                drivetrainCeilingContact,
                drivetrainLimiterBounce,
                gearShiftLowThunk,
                shiftSweetSpotEnv,
                gearShiftEnv,
                drivelineBiteEnv,
                1.04,
                1.12,
                0.17,
                0.10,
                0.024,
                out rpmPhase,
                out limiterContact,
                out shiftOverlay);
        }

        /// <summary>
        /// Mixes one side's drivetrain level as the largest of three parts. These are an rpm bloom
        /// that starts near rpm 0.75, a limiter contact from the rev-limiter, ceiling and
        /// sweet-spot envelopes, and a shift overlay from the thunk, shift and bite envelopes. The
        /// parts are also returned through out parameters, which keep their values even when the
        /// combined level is under silenceFloor and 0 is returned.
        /// </summary>
        private static double ComputeDrivetrainKiss(
            double rpmNorm,
            double throttle,
            double revLimiterEnv,
            double drivetrainCeilingContact,
            double drivetrainLimiterBounce,
            double gearShiftLowThunk,
            double shiftSweetSpotEnv,
            double gearShiftEnv,
            double drivelineBiteEnv,
            double rpmSideBias,
            double shiftThunkGain,
            double shiftEnvGain,
            double biteGain,
            double silenceFloor,
            out double rpmPhase,
            out double limiterContact,
            out double shiftOverlay)
        {
            double rpm = CodecMath.Clamp01(rpmNorm);
            double throttleValue = CodecMath.Clamp01(throttle);

            double lowRevBloom = SmoothStep(0.748, 0.948, rpm);
            double midRevBloom = SmoothStep(0.800, 0.944, rpm);
            double highRevBloom = SmoothStep(0.858, 0.976, rpm);
            double topEndBloom = SmoothStep(0.918, 0.992, rpm);
            double throttleGate = 0.58 + 0.42 * throttleValue;
            double limiterDominance = CodecMath.Clamp01(revLimiterEnv + shiftSweetSpotEnv * 0.7);
            double nearCeilingContact = CodecMath.Clamp01(drivetrainCeilingContact);

            // A strong limiter or sweet-spot envelope trims the bloom by up to 42%. Ceiling
            // contact raises it by up to 22% and, when the limiter does not dominate, adds the
            // neutral term.
            double rangeSuppress = SmoothStep(0.035, 0.220, limiterDominance);
            double rangeMul = 1.0 - (0.42 * rangeSuppress) + (0.22 * SmoothStep(0.04, 0.45, nearCeilingContact));
            double neutralBloom = (1.0 - rangeSuppress) * SmoothStep(0.025, 0.38, nearCeilingContact);
            // The bloom weights add up to at most 0.327 near the top of the rev range, before
            // throttle, side bias and range scaling.
            double idleBloom =
                0.037 * Math.Pow(lowRevBloom, 1.30) +
                0.089 * Math.Pow(midRevBloom, 1.16) +
                0.126 * Math.Pow(highRevBloom, 1.04) +
                0.044 * Math.Pow(topEndBloom, 1.30) +
                (neutralBloom * 0.031 * Math.Pow(highRevBloom, 0.92));
            rpmPhase = CodecMath.Clamp01(idleBloom * throttleGate * rpmSideBias * rangeMul);

            // Bounce near the top removes up to 98% of the rpm part and up to 14% of the limiter
            // feed.
            double bounceFeed = CodecMath.Clamp01(drivetrainLimiterBounce) * highRevBloom;
            double vuDip = CodecMath.Clamp01(bounceFeed * 0.98);
            double rpmPostDip = rpmPhase * (1.0 - vuDip);

            double limiterFeed = revLimiterEnv * 1.56 * (1.0 - CodecMath.Clamp01(bounceFeed * 0.14));
            double rawLimiter = drivetrainCeilingContact * (1.62 + 0.22 * highRevBloom);
            double sweetSpot = shiftSweetSpotEnv * (0.17 + 0.26 * highRevBloom);
            limiterContact = CodecMath.Clamp01(Math.Max(limiterFeed, Math.Max(rawLimiter, sweetSpot)));

            double shiftThunk = gearShiftLowThunk * shiftThunkGain;
            double shiftEnv = gearShiftEnv * shiftEnvGain;
            double biteReady = drivelineBiteEnv * biteGain;
            shiftOverlay = CodecMath.Clamp01(Math.Max(shiftThunk, Math.Max(shiftEnv, biteReady)));

            double combined = Math.Max(Math.Max(rpmPostDip, limiterContact), shiftOverlay);
            // Levels under the floor are returned as silence.
            if (combined < silenceFloor)
            {
                return 0.0;
            }

            return CodecMath.Clamp01(combined);
        }

        /// <summary>
        /// A 32-bit linear congruential generator kept in state; unchecked lets the multiply wrap
        /// modulo 2^32. A zero state is replaced by a fixed seed first. The low 24 bits divided by
        /// 2^24 give a value from 0 up to, but not including, 1.
        /// </summary>
        private static double NextRandom01(ref PowertrainState state)
        {
            if (state.RngState == 0u)
            {
                state.RngState = 0xA341316Cu;
            }

            state.RngState = unchecked(state.RngState * 1664525u + 1013904223u);
            return (double)(state.RngState & 0x00FFFFFFu) / 16777216.0;
        }
    }
}
