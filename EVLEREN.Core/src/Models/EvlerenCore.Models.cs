/*
 * Mutable state records for the core pipeline. EvlerenCoreState gathers the sub-states, and its
 * Reset returns each one to its start values in one pass. SuspensionSignalLearner keeps a running
 * mean, a variance and a soft low/high envelope of a signal, and maps new samples onto 0..1.
 * StTensionerState holds gains and envelopes, with a neutral reset. StAdaptiveState is a class
 * holding per-channel gains, base ratios, activity levels and baseline-capture accumulators.
 * Because most of these are structs, a change made through a copy does not reach the stored field;
 * callers must change them through the field itself.
 */
namespace EVLEREN.Core.Models
{
    /// <summary>
    /// A struct, so copies are independent. Reset marks the state as initialized rather than
    /// clearing that flag.
    /// </summary>
    public struct EvlerenCoreState
    {
        public bool Initialized;
        public SuspensionState Suspension;
        public PowertrainState Powertrain;
        public RoadFeelState RoadFeel;
        public StAdaptiveState StAdaptive;
        public StTensionerState StTensioner;
        public ChassisLoadState ChassisLoad;

        public void Reset()
        {
            Initialized = true;
            Suspension = default(SuspensionState);
            Suspension.SuspHybridFrontLearner.Reset();
            Suspension.SuspHybridRearLearner.Reset();

            Powertrain = default(PowertrainState);
            RoadFeel = default(RoadFeelState);
            RoadFeel.Reset();

            // StAdaptiveState is a class, so this replaces the reference. Any other holder of the
            // old instance keeps its old values, and the new instance starts with fresh baseline
            // fields too.
            StAdaptive = new StAdaptiveState();
            StAdaptive.ResetRuntimeForNewGame();

            StTensioner = default(StTensionerState);
            // A default struct has all gains at 0. ResetNeutral is needed to bring them to 1.0.
            StTensioner.ResetNeutral();

            ChassisLoad = default(ChassisLoadState);
        }
    }

    public struct RoadFeelState
    {
        public double Front;
        public double Rear;

        public void Reset()
        {
            Front = 0.0;
            Rear = 0.0;
        }
    }

    public struct SuspensionSignalLearner
    {
        public double Mean;
        public double Var;
        public double Low;
        public double High;
        public double Last;
        public int Samples;

        public void Reset()
        {
            Mean = 0.0;
            Var = 0.0;
            Low = 0.0;
            High = 0.0;
            Last = 0.0;
            Samples = 0;
        }

        /// <summary>
        /// NaN and infinite samples are ignored, and negative samples are floored to 0. The first
        /// valid sample seeds the mean, both edges and Last, with zero variance.
        /// </summary>
        public void Update(double value)
        {
            double v = value;
            if (double.IsNaN(v) || double.IsInfinity(v))
            {
                return;
            }
            if (v < 0.0)
            {
                v = 0.0;
            }

            if (Samples == 0)
            {
                Mean = v;
                Var = 0.0;
                Low = v;
                High = v;
                Last = v;
                Samples = 1;
                return;
            }

            Samples++;
            double warmup = FastStartWarmup(Samples);
            // Blending is fast at first and settles later. At Samples = 2, warmup is about 0.995,
            // which gives alpha of about 0.18. From 48 samples on, alpha is 0.03.
            double alpha = 0.03 + 0.15 * warmup;
            double oldMean = Mean;
            Mean = (1.0 - alpha) * Mean + alpha * v;
            double diff = v - oldMean;
            // The variance uses the distance from the mean before this update.
            Var = (1.0 - alpha) * Var + alpha * diff * diff;

            // Each edge follows a sample that passes beyond it. Otherwise the edge drifts toward
            // the mean, so the envelope narrows during quiet stretches. The rate falls from 0.07
            // to 0.01 as warmup ends.
            double edgeAlpha = 0.010 + 0.060 * warmup;
            if (v < Low)
            {
                Low = Low + edgeAlpha * (v - Low);
            }
            else
            {
                Low = Low + edgeAlpha * (Mean - Low);
            }

            if (v > High)
            {
                High = High + edgeAlpha * (v - High);
            }
            else
            {
                High = High + edgeAlpha * (Mean - High);
            }

            Last = v;
        }

        /// <summary>
        /// Returns 0 until three samples have been seen. The position inside the envelope is
        /// square-rooted to lift small values. For example, with lo 0.2 and hi 1.0, a value of 0.4
        /// gives 0.25, which becomes 0.5.
        /// </summary>
        public double GetNorm(double value)
        {
            if (Samples < 3)
            {
                return 0.0;
            }

            double lo = Low;
            double hi = High;
            // If the envelope has collapsed, the range is rebuilt as 0 to 1.5 times the mean, plus
            // 0.001.
            if (hi <= lo + 1e-6)
            {
                hi = Mean * 1.5 + 0.001;
                lo = 0.0;
            }

            double clamped = value;
            if (clamped < 0.0)
            {
                clamped = 0.0;
            }

            double norm = (clamped - lo) / (hi - lo);
            if (double.IsNaN(norm) || double.IsInfinity(norm))
            {
                return 0.0;
            }
            if (norm < 0.0)
            {
                norm = 0.0;
            }
            if (norm > 1.0)
            {
                norm = 1.0;
            }
            if (norm > 0.0)
            {
                norm = System.Math.Pow(norm, 0.5);
            }
            return norm;
        }

        /// <summary>
        /// Measures the jump from Last relative to two standard deviations. For example, with Var
        /// 0.01 the denominator is 0.2, so a value of 0.15 against Last 0.05 gives 0.5. This does
        /// not move Last, so it should be called before Update: after Update with the same value,
        /// the jump is 0.
        /// </summary>
        public double GetDeltaNorm(double value)
        {
            if (Samples < 3)
            {
                return 0.0;
            }

            double v = value;
            if (v < 0.0)
            {
                v = 0.0;
            }

            double absDelta = System.Math.Abs(v - Last);
            double std = System.Math.Sqrt(System.Math.Max(Var, 1e-12));
            double denom = std * 2.0;
            double norm;
            if (denom > 1e-6)
            {
                norm = absDelta / denom;
            }
            else
            {
                double span = High - Low;
                if (span < 1e-6)
                {
                    span = System.Math.Max(High, 0.001);
                }
                norm = absDelta / span;
            }

            if (double.IsNaN(norm) || double.IsInfinity(norm))
            {
                return 0.0;
            }
            if (norm < 0.0)
            {
                norm = 0.0;
            }
            if (norm > 1.0)
            {
                norm = 1.0;
            }
            return norm;
        }

        /// <summary>
        /// A smoothstep curve that falls from 1 to 0 over the first 48 samples. For example, 24
        /// samples gives t = 0.5 and a warmup of 0.5.
        /// </summary>
        private static double FastStartWarmup(int samples)
        {
            if (samples <= 0)
            {
                return 1.0;
            }
            if (samples >= 48)
            {
                return 0.0;
            }

            double t = (double)samples / 48.0;
            return 1.0 - (t * t * (3.0 - 2.0 * t));
        }
    }

    /// <summary>
    /// Zeroed by default. ResetNeutral sets the ducking and all envelopes to 0 and every gain to
    /// 1.0.
    /// </summary>
    public struct StTensionerState
    {
        public double DuckFactor;
        public double TextureGain;
        public double OscGain;
        public double ETGain;
        public double ShiftGain;
        public double BrakeGain;
        public double ImpactGain;
        public double HeroETEnv;
        public double HeroShiftEnv;
        public double HeroBrakeEnv;
        public double HeroImpactEnv;
        public double HeroCompositeEnv;

        public void ResetNeutral()
        {
            DuckFactor = 0.0;
            TextureGain = 1.0;
            OscGain = 1.0;
            ETGain = 1.0;
            ShiftGain = 1.0;
            BrakeGain = 1.0;
            ImpactGain = 1.0;
            HeroETEnv = 0.0;
            HeroShiftEnv = 0.0;
            HeroBrakeEnv = 0.0;
            HeroImpactEnv = 0.0;
            HeroCompositeEnv = 0.0;
        }
    }

    /// <summary>
    /// The field initializers give the same gains as SetNeutralGains, so a new instance already
    /// starts neutral.
    /// </summary>
    public sealed class StAdaptiveState
    {
        public double SuspGain = 1.0;
        public double ScrubBalanceGain = 1.0;
        public double EngineTyresBalanceGain = 1.0;
        public double RoadGain = 1.0;
        public double BrakeGain = 1.0;
        public double AbsGain = 1.0;
        public double TcGain = 1.0;
        public double DriveGain = 1.0;
        public double LearnerSlipGain = 1.0;
        public double LearnerEngineTyresGain = 1.0;

        /// <summary>
        /// Neither reset method touches these base ratios, so they survive a new-game reset.
        /// </summary>
        public double BaseR_Susp = 0.18;
        public double BaseR_Scrub = 0.14;
        public double BaseR_ET = 0.14;
        public double BaseR_Road = 0.14;
        public double BaseR_Brake = 0.14;
        public double BaseR_Abs = 0.09;
        public double BaseR_Tc = 0.09;
        public double BaseR_Drive = 0.08;

        public double SuspActivity;
        public double ScrubActivity;
        public double EngineTyresActivity;
        public double RoadActivity;
        public double BrakeActivity;
        public double AbsActivity;
        public double TcActivity;
        public double DriveActivity;
        public double AllActivity;
        public double LearnerSlipActivity;
        public double LearnerEngineTyresActivity;

        /// <summary>
        /// The baseline-capture fields are left alone by ResetRuntimeForNewGame. Only creating a
        /// new instance clears them, as EvlerenCoreState.Reset does.
        /// </summary>
        public bool BaselineHasMix;
        public bool BaselineCapturing;
        public System.DateTime BaselineCaptureStartUtc = System.DateTime.MinValue;
        public double BaselineCaptureT;
        public int BaselineCapN;
        public double CapSum_Susp;
        public double CapSum_Scrub;
        public double CapSum_ET;
        public double CapSum_Road;
        public double CapSum_Brake;
        public double CapSum_Abs;
        public double CapSum_Tc;
        public double CapSum_Drive;
        public double CapSum_All;

        public string BaselineMixStatus = "Baseline: none captured";

        /// <summary>
        /// Zeroes every activity level and restores neutral gains. Base ratios and the
        /// baseline-capture state are kept.
        /// </summary>
        public void ResetRuntimeForNewGame()
        {
            SuspActivity = 0.0;
            ScrubActivity = 0.0;
            EngineTyresActivity = 0.0;
            RoadActivity = 0.0;
            BrakeActivity = 0.0;
            AbsActivity = 0.0;
            TcActivity = 0.0;
            DriveActivity = 0.0;
            AllActivity = 0.0;
            LearnerSlipActivity = 0.0;
            LearnerEngineTyresActivity = 0.0;
            SetNeutralGains();
        }

        public void SetNeutralGains()
        {
            SuspGain = 1.0;
            ScrubBalanceGain = 1.0;
            EngineTyresBalanceGain = 1.0;
            RoadGain = 1.0;
            BrakeGain = 1.0;
            AbsGain = 1.0;
            TcGain = 1.0;
            DriveGain = 1.0;
            LearnerSlipGain = 1.0;
            LearnerEngineTyresGain = 1.0;
        }
    }
}
