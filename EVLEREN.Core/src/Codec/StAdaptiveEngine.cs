/*
 * Adapts gains for eight activity channels plus two learner gains, keeping all memory in a
 * caller-owned StAdaptiveState that Step updates once per call. When premium is inactive the state
 * is set to neutral gains. Otherwise UpdateBalancer tracks slow activity averages, can capture a
 * baseline mix over a wall-clock window, and steers each gain toward equal or
 * baseline-proportioned activity. UpdateLearner then lowers the scrub and engine-tyres learner
 * gains as their activity grows. BuildOutputs copies the state into the returned outputs. Every
 * smoothing step is per call, so results depend on call rate, while capture length is measured in
 * real seconds.
 */
using EVLEREN.Core.Math;
using EVLEREN.Core.Models;
using System;

namespace EVLEREN.Core.Codec
{
    public sealed class StAdaptiveEngine
    {
        /// <summary>
        /// A null state is replaced with a new one, and because it is passed by ref the caller
        /// keeps that instance for the next call.
        /// </summary>
        public StAdaptiveOutputs Step(in StAdaptiveInputs input, ref StAdaptiveState state)
        {
            if (state == null)
            {
                state = new StAdaptiveState();
            }

            // Inactive premium skips the balancer and learner updates, so no capture request is
            // acted on and the flag reports it as not consumed.
            if (!input.PremiumActive)
            {
                state.SetNeutralGains();
                return BuildOutputs(state, captureRequestConsumed: false);
            }

            UpdateBalancer(in input, state);

            // Negative samples are floored at 0 here, and UpdateLearner also caps them at 1.
            var learnerSlip = System.Math.Max(input.ScrubSample, 0.0);
            var learnerEngine = System.Math.Max(input.EngineTyresSample, 0.0);
            UpdateLearner(in input, state, learnerSlip, learnerEngine);

            // The request flag is echoed back as consumed on every premium call that carried it.
            return BuildOutputs(state, input.CaptureBaselineMixNow);
        }

        /// <summary>
        /// A balancer strength of zero or less sets all eight gains to 1 and returns before any
        /// activity tracking or baseline capture happens this call.
        /// </summary>
        private static void UpdateBalancer(in StAdaptiveInputs input, StAdaptiveState state)
        {
            if (input.STBalancerStrength <= 0.0)
            {
                state.SuspGain = 1.0;
                state.ScrubBalanceGain = 1.0;
                state.EngineTyresBalanceGain = 1.0;
                state.RoadGain = 1.0;
                state.BrakeGain = 1.0;
                state.AbsGain = 1.0;
                state.TcGain = 1.0;
                state.DriveGain = 1.0;
                return;
            }

            var susp = MathUtil.Clamp01(input.SuspSample);
            var slip = MathUtil.Clamp01(input.ScrubSample);
            var eng = MathUtil.Clamp01(input.EngineTyresSample);
            var road = MathUtil.Clamp01(input.RoadSample);
            var brake = MathUtil.Clamp01(input.BrakeSample);
            var abs = MathUtil.Clamp01(input.AbsSample);
            var tc = MathUtil.Clamp01(input.TcSample);
            var drive = MathUtil.Clamp01(input.DriveSample);

            // The loudest of the eight clamped samples, used to decide which samples count toward
            // a baseline.
            var all = System.Math.Max(
                System.Math.Max(System.Math.Max(susp, slip), System.Math.Max(eng, road)),
                System.Math.Max(System.Math.Max(brake, abs), System.Math.Max(tc, drive)));

            // A capture request clears the sums and count and restarts the timer from the current
            // UTC time. A request made while a capture is running restarts it.
            if (input.CaptureBaselineMixNow)
            {
                state.BaselineCapturing = true;
                state.BaselineHasMix = false;
                state.BaselineCaptureStartUtc = DateTime.UtcNow;
                state.BaselineCaptureT = 0.0;
                state.BaselineCapN = 0;
                state.CapSum_Susp = 0.0;
                state.CapSum_Scrub = 0.0;
                state.CapSum_ET = 0.0;
                state.CapSum_Road = 0.0;
                state.CapSum_Brake = 0.0;
                state.CapSum_Abs = 0.0;
                state.CapSum_Tc = 0.0;
                state.CapSum_Drive = 0.0;
                state.CapSum_All = 0.0;
                state.BaselineMixStatus = "Baseline: capturing...";
            }

            if (state.BaselineCapturing)
            {
                state.BaselineCaptureT = (DateTime.UtcNow - state.BaselineCaptureStartUtc).TotalSeconds;
                // Samples where every channel is at most 0.01 advance the clock but add nothing,
                // so a quiet window can end with too few counted samples.
                if (all > 0.01)
                {
                    state.BaselineCapN += 1;
                    state.CapSum_Susp += susp;
                    state.CapSum_Scrub += slip;
                    state.CapSum_ET += eng;
                    state.CapSum_Road += road;
                    state.CapSum_Brake += brake;
                    state.CapSum_Abs += abs;
                    state.CapSum_Tc += tc;
                    state.CapSum_Drive += drive;
                    state.CapSum_All += all;
                }

                // Capture length is clamped to 1..120 seconds and measured in wall-clock time, not
                // calls.
                var capSeconds = MathUtil.ClampRange(input.BaselineCaptureSeconds, 1.0, 120.0);
                if (state.BaselineCaptureT >= capSeconds)
                {
                    state.BaselineCapturing = false;
                    // Fewer than 30 counted samples, or almost zero total activity, ends the
                    // capture without a mix and leaves BaselineHasMix false.
                    if (state.BaselineCapN < 30 || state.CapSum_All <= 0.0001)
                    {
                        state.BaselineHasMix = false;
                        state.BaselineMixStatus = "Baseline: capture failed (not enough activity)";
                    }
                    else
                    {
                        var meanSusp = state.CapSum_Susp / state.BaselineCapN;
                        var meanScrub = state.CapSum_Scrub / state.BaselineCapN;
                        var meanEt = state.CapSum_ET / state.BaselineCapN;
                        var meanRoad = state.CapSum_Road / state.BaselineCapN;
                        var meanBrake = state.CapSum_Brake / state.BaselineCapN;
                        var meanAbs = state.CapSum_Abs / state.BaselineCapN;
                        var meanTc = state.CapSum_Tc / state.BaselineCapN;
                        var meanDrive = state.CapSum_Drive / state.BaselineCapN;
                        // Dividing each mean by their sum turns them into ratios that add to 1.
                        // Example: means of 0.2 for suspension and scrub and 0 elsewhere give
                        // ratios of 0.5 and 0.5. The floor keeps the division finite.
                        var denom = meanSusp + meanScrub + meanEt + meanRoad + meanBrake + meanAbs + meanTc + meanDrive;
                        if (denom < 0.0001)
                        {
                            denom = 0.0001;
                        }

                        state.BaseR_Susp = meanSusp / denom;
                        state.BaseR_Scrub = meanScrub / denom;
                        state.BaseR_ET = meanEt / denom;
                        state.BaseR_Road = meanRoad / denom;
                        state.BaseR_Brake = meanBrake / denom;
                        state.BaseR_Abs = meanAbs / denom;
                        state.BaseR_Tc = meanTc / denom;
                        state.BaseR_Drive = meanDrive / denom;
                        state.BaselineHasMix = true;
                        state.BaselineMixStatus = "Baseline: captured";
                    }
                }
            }

            // Exponential averages with weight 0.01, so a steady sample moves an average about 63
            // percent of the way in 100 calls.
            state.SuspActivity = 0.99 * state.SuspActivity + 0.01 * susp;
            state.ScrubActivity = 0.99 * state.ScrubActivity + 0.01 * slip;
            state.EngineTyresActivity = 0.99 * state.EngineTyresActivity + 0.01 * eng;
            state.RoadActivity = 0.99 * state.RoadActivity + 0.01 * road;
            state.BrakeActivity = 0.99 * state.BrakeActivity + 0.01 * brake;
            state.AbsActivity = 0.99 * state.AbsActivity + 0.01 * abs;
            state.TcActivity = 0.99 * state.TcActivity + 0.01 * tc;
            state.DriveActivity = 0.99 * state.DriveActivity + 0.01 * drive;
            state.AllActivity = 0.99 * state.AllActivity + 0.01 * all;

            var denomActivity = state.SuspActivity
                + state.ScrubActivity
                + state.EngineTyresActivity
                + state.RoadActivity
                + state.BrakeActivity
                + state.AbsActivity
                + state.TcActivity
                + state.DriveActivity;
            // The 0.05 floor keeps targets from collapsing toward zero when every channel is
            // quiet.
            if (denomActivity < 0.05)
            {
                denomActivity = 0.05;
            }

            // The baseline is used only when requested and after a successful capture. Otherwise
            // every channel targets an equal eighth of the total. Baseline targets keep the
            // current total but split it in the captured ratios.
            var useBaseline = input.UseBaselineMix && state.BaselineHasMix;
            var uniformTarget = denomActivity / 8.0;
            var targetSusp = useBaseline ? (state.BaseR_Susp * denomActivity) : uniformTarget;
            var targetScrub = useBaseline ? (state.BaseR_Scrub * denomActivity) : uniformTarget;
            var targetEt = useBaseline ? (state.BaseR_ET * denomActivity) : uniformTarget;
            var targetRoad = useBaseline ? (state.BaseR_Road * denomActivity) : uniformTarget;
            var targetBrake = useBaseline ? (state.BaseR_Brake * denomActivity) : uniformTarget;
            var targetAbs = useBaseline ? (state.BaseR_Abs * denomActivity) : uniformTarget;
            var targetTc = useBaseline ? (state.BaseR_Tc * denomActivity) : uniformTarget;
            var targetDrive = useBaseline ? (state.BaseR_Drive * denomActivity) : uniformTarget;

            // A gain is target over activity, clamped to 0.5..2. Example: a total of 0.4 gives a
            // uniform target of 0.05. A channel at 0.1 then gets 0.5, a channel at 0.02 gets 2.5
            // clamped to 2, and a channel at or below 0.001 gets 1.6.
            var balanceGainSusp = MathUtil.ClampRange(RatioToTarget(state.SuspActivity, targetSusp), 0.5, 2.0);
            var balanceGainScrub = MathUtil.ClampRange(RatioToTarget(state.ScrubActivity, targetScrub), 0.5, 2.0);
            var balanceGainEt = MathUtil.ClampRange(RatioToTarget(state.EngineTyresActivity, targetEt), 0.5, 2.0);
            var balanceGainRoad = MathUtil.ClampRange(RatioToTarget(state.RoadActivity, targetRoad), 0.5, 2.0);
            var balanceGainBrake = MathUtil.ClampRange(RatioToTarget(state.BrakeActivity, targetBrake), 0.5, 2.0);
            var balanceGainAbs = MathUtil.ClampRange(RatioToTarget(state.AbsActivity, targetAbs), 0.5, 2.0);
            var balanceGainTc = MathUtil.ClampRange(RatioToTarget(state.TcActivity, targetTc), 0.5, 2.0);
            var balanceGainDrive = MathUtil.ClampRange(RatioToTarget(state.DriveActivity, targetDrive), 0.5, 2.0);

            // While capturing, every gain target is forced to 1, so the gains drift back toward 1
            // for the length of the capture.
            if (state.BaselineCapturing)
            {
                var neutralGain = 1.0;
                balanceGainDrive = neutralGain;
                balanceGainTc = neutralGain;
                balanceGainAbs = neutralGain;
                balanceGainBrake = neutralGain;
                balanceGainRoad = neutralGain;
                balanceGainEt = neutralGain;
                balanceGainScrub = neutralGain;
                balanceGainSusp = neutralGain;
            }

            // Strength is clamped to 0..2 and scaled by 0.75. At strength 2 a raw gain of 2
            // becomes a target of 2.5 and a raw gain of 0.5 becomes 0.25. The later clamp keeps
            // the stored gain within 0.5..2.
            var strength = MathUtil.ClampRange(input.STBalancerStrength, 0.0, 2.0);
            var strengthFactor = 0.75 * strength;

            var tSusp = 1.0 + (balanceGainSusp - 1.0) * strengthFactor;
            var tScrub = 1.0 + (balanceGainScrub - 1.0) * strengthFactor;
            var tEt = 1.0 + (balanceGainEt - 1.0) * strengthFactor;
            var tRoad = 1.0 + (balanceGainRoad - 1.0) * strengthFactor;
            var tBrake = 1.0 + (balanceGainBrake - 1.0) * strengthFactor;
            var tAbs = 1.0 + (balanceGainAbs - 1.0) * strengthFactor;
            var tTc = 1.0 + (balanceGainTc - 1.0) * strengthFactor;
            var tDrive = 1.0 + (balanceGainDrive - 1.0) * strengthFactor;

            // Each gain moves 2 percent of the way to its target per call and is then held within
            // 0.5..2.
            state.SuspGain = 0.98 * state.SuspGain + 0.02 * tSusp;
            state.ScrubBalanceGain = 0.98 * state.ScrubBalanceGain + 0.02 * tScrub;
            state.EngineTyresBalanceGain = 0.98 * state.EngineTyresBalanceGain + 0.02 * tEt;
            state.RoadGain = 0.98 * state.RoadGain + 0.02 * tRoad;
            state.BrakeGain = 0.98 * state.BrakeGain + 0.02 * tBrake;
            state.AbsGain = 0.98 * state.AbsGain + 0.02 * tAbs;
            state.TcGain = 0.98 * state.TcGain + 0.02 * tTc;
            state.DriveGain = 0.98 * state.DriveGain + 0.02 * tDrive;

            state.SuspGain = MathUtil.ClampRange(state.SuspGain, 0.5, 2.0);
            state.ScrubBalanceGain = MathUtil.ClampRange(state.ScrubBalanceGain, 0.5, 2.0);
            state.EngineTyresBalanceGain = MathUtil.ClampRange(state.EngineTyresBalanceGain, 0.5, 2.0);
            state.RoadGain = MathUtil.ClampRange(state.RoadGain, 0.5, 2.0);
            state.BrakeGain = MathUtil.ClampRange(state.BrakeGain, 0.5, 2.0);
            state.AbsGain = MathUtil.ClampRange(state.AbsGain, 0.5, 2.0);
            state.TcGain = MathUtil.ClampRange(state.TcGain, 0.5, 2.0);
            state.DriveGain = MathUtil.ClampRange(state.DriveGain, 0.5, 2.0);
        }

        /// <summary>
        /// A learner strength of zero or less pins both learner gains at 1 and skips updating the
        /// learner activity averages.
        /// </summary>
        private static void UpdateLearner(in StAdaptiveInputs input, StAdaptiveState state, double slipEnv, double etEnv)
        {
            if (input.STLearnerStrength <= 0.0)
            {
                state.LearnerSlipGain = 1.0;
                state.LearnerEngineTyresGain = 1.0;
                return;
            }

            // These averages are faster than the balancer's (weight 0.03) and use samples clamped
            // to 0..1.
            state.LearnerSlipActivity = 0.97 * state.LearnerSlipActivity + 0.03 * MathUtil.Clamp01(slipEnv);
            state.LearnerEngineTyresActivity = 0.97 * state.LearnerEngineTyresActivity + 0.03 * MathUtil.Clamp01(etEnv);

            // The target steps down as activity rises: 1.0 up to 0.35, then 0.75, then 0.55 above
            // 0.55, then 0.40 above 0.75. Later ifs override earlier ones.
            var targetSlip = 1.0;
            if (state.LearnerSlipActivity > 0.35) targetSlip = 0.75;
            if (state.LearnerSlipActivity > 0.55) targetSlip = 0.55;
            if (state.LearnerSlipActivity > 0.75) targetSlip = 0.40;

            var targetEt = 1.0;
            if (state.LearnerEngineTyresActivity > 0.35) targetEt = 0.75;
            if (state.LearnerEngineTyresActivity > 0.55) targetEt = 0.55;
            if (state.LearnerEngineTyresActivity > 0.75) targetEt = 0.40;

            // Strength scales the reduction. Strength 0.5 with target 0.55 gives 0.775, while
            // strength 2 with target 0.40 gives -0.2, which the 0.4..1.1 clamp below limits.
            var strength = MathUtil.ClampRange(input.STLearnerStrength, 0.0, 2.0);
            targetSlip = 1.0 + ((targetSlip - 1.0) * strength);
            targetEt = 1.0 + ((targetEt - 1.0) * strength);

            // Each learner gain moves 7 percent of the way to its target per call.
            state.LearnerSlipGain = (1.0 - 0.07) * state.LearnerSlipGain + 0.07 * targetSlip;
            state.LearnerEngineTyresGain = (1.0 - 0.07) * state.LearnerEngineTyresGain + 0.07 * targetEt;
            state.LearnerSlipGain = MathUtil.ClampRange(state.LearnerSlipGain, 0.4, 1.1);
            state.LearnerEngineTyresGain = MathUtil.ClampRange(state.LearnerEngineTyresGain, 0.4, 1.1);
        }

        /// <summary>
        /// Near-silent channels get a fixed 1.6 instead of a division by a tiny activity.
        /// </summary>
        private static double RatioToTarget(double activity, double target)
        {
            return activity <= 0.001 ? 1.6 : (target / activity);
        }

        private static StAdaptiveOutputs BuildOutputs(StAdaptiveState state, bool captureRequestConsumed)
        {
            return new StAdaptiveOutputs
            {
                SuspGain = state.SuspGain,
                ScrubBalanceGain = state.ScrubBalanceGain,
                EngineTyresBalanceGain = state.EngineTyresBalanceGain,
                RoadGain = state.RoadGain,
                BrakeGain = state.BrakeGain,
                AbsGain = state.AbsGain,
                TcGain = state.TcGain,
                DriveGain = state.DriveGain,
                LearnerSlipGain = state.LearnerSlipGain,
                LearnerEngineTyresGain = state.LearnerEngineTyresGain,
                SuspActivity = state.SuspActivity,
                ScrubActivity = state.ScrubActivity,
                EngineTyresActivity = state.EngineTyresActivity,
                RoadActivity = state.RoadActivity,
                BrakeActivity = state.BrakeActivity,
                AbsActivity = state.AbsActivity,
                TcActivity = state.TcActivity,
                DriveActivity = state.DriveActivity,
                AllActivity = state.AllActivity,
                BaselineMixStatus = state.BaselineMixStatus,
                CaptureBaselineMixNowConsumed = captureRequestConsumed,
            };
        }
    }
}
