/*
 * xUnit tests for the core codec's effect engines and input normalizers. Each test builds its own
 * engine, state or normalizer, so no values carry over between tests. A test feeds one or more
 * TelemetryFrame or input structs and checks the outputs, mostly to six decimal places. Tests of
 * stateful engines step several times, because their outputs depend on earlier frames.
 */
using EVLEREN.Core.Codec;
using EVLEREN.Core.Models;
using Xunit;

namespace EVLEREN.Core.Tests
{
    public class CodecEngineTests
    {
        [Fact]
        public void BrakeFeelRisesCappedPerFrameAndNeedsSpeed()
        {
            var engine = new AbsLockEngine();
            var frame = new TelemetryFrame { SpeedKmh = 100, Brake = 1 };
            var o = new CodecFrame();
            // At 100 km/h with full brake, the two steps give 0.0165 and then 0.033. That is a
            // climb of 0.0165 per step rather than a jump to full strength.
            engine.Step(in frame, ref o);
            Assert.Equal(0.0165, o.BrakeFeelFront, 6);
            engine.Step(in frame, ref o);
            Assert.Equal(0.033, o.BrakeFeelFront, 6);

            var still = new TelemetryFrame { SpeedKmh = 1, Brake = 1 };
            var o2 = new CodecFrame();
            // The same full brake at 1 km/h produces no brake feel at all.
            new AbsLockEngine().Step(in still, ref o2);
            Assert.Equal(0.0, o2.BrakeFeelFront);
        }

        [Fact]
        public void AbsLockEngineReportsWheelLagPerAxleAndNoneWithoutWheelSpeeds()
        {
            // Front wheels at 0 and 50 km/h on a car doing 100 give a front lag of 1.0. The
            // stopped wheel decides the axle's lag even though its partner still turns at half
            // speed. Rear wheels at car speed give a lag of 0.
            var t = new TelemetryFrame { SpeedKmh = 100, Brake = 1, WheelSpeedFLKmh = 0, WheelSpeedFRKmh = 50, WheelSpeedRLKmh = 100, WheelSpeedRRKmh = 100 };
            var o = new CodecFrame();
            new AbsLockEngine().Step(in t, ref o);
            Assert.Equal(1.0, o.AbsDebugFrontWheelLag, 6);
            Assert.Equal(1.0, o.AbsDebugFrontWheelAvailable);
            Assert.Equal(2.0, o.AbsDebugWheelMotionSourceFront);
            Assert.Equal(0.0, o.AbsDebugRearWheelLag, 6);
            Assert.Equal(1.0, o.AbsDebugWheelMotionSourceRear);

            // Without any wheel speeds the engine reports front wheels as unavailable, with zero
            // confidence.
            var none = new TelemetryFrame { SpeedKmh = 100, Brake = 1 };
            var n = new CodecFrame();
            new AbsLockEngine().Step(in none, ref n);
            Assert.Equal(0.0, n.AbsDebugFrontWheelAvailable);
            Assert.Equal(0.0, n.AbsDebugWheelMotionConfidenceFront);
        }

        [Fact]
        public void AFullFourWheelLockAfterRollingReadsAsALockUntilTheCarStops()
        {
            var engine = new AbsLockEngine();
            var o = new CodecFrame();
            var rolling = new TelemetryFrame { SpeedKmh = 100, Brake = 1, WheelSpeedFLKmh = 100, WheelSpeedFRKmh = 100, WheelSpeedRLKmh = 100, WheelSpeedRRKmh = 100 };
            // Three rolling frames with wheel speeds equal to car speed come first. The all-zero
            // wheel speeds that follow then read as a full lock on both axles. In the previous
            // test, the same zeros with no rolling history read as unavailable.
            for (int i = 0; i < 3; i++)
                engine.Step(in rolling, ref o);
            var locked = new TelemetryFrame { SpeedKmh = 100, Brake = 1 };
            for (int i = 0; i < 30; i++)
                engine.Step(in locked, ref o);
            Assert.Equal(1.0, o.AbsDebugFrontWheelLag, 6);
            Assert.Equal(1.0, o.AbsDebugRearWheelLag, 6);
            Assert.True(o.AbsLockFront > 0.1);

            // One frame at a standstill clears that history. The next locked-looking frame is
            // treated as having no wheel speeds again.
            var stopped = new TelemetryFrame { SpeedKmh = 0 };
            engine.Step(in stopped, ref o);
            engine.Step(in locked, ref o);
            Assert.Equal(0.0, o.AbsDebugFrontWheelAvailable);
        }

        [Fact]
        public void LockedFrontWheelsUnderHardBrakingProveALockButRollingWheelsDoNot()
        {
            double LockAfterBraking(double frontWheelKmh)
            {
                var engine = new AbsLockEngine();
                var o = new CodecFrame();
                var t = new TelemetryFrame { SpeedKmh = 100, Brake = 1, WheelSpeedFLKmh = frontWheelKmh, WheelSpeedFRKmh = frontWheelKmh, WheelSpeedRLKmh = 100, WheelSpeedRRKmh = 100 };
                for (int i = 0; i < 30; i++)
                    engine.Step(in t, ref o);
                return o.AbsLockFront;
            }

            Assert.True(LockAfterBraking(0) > 0.1);
            // Front wheels turning at car speed under the same hard braking give exactly zero
            // lock.
            Assert.Equal(0.0, LockAfterBraking(100));
        }

        [Fact]
        public void TyreStackSteeringAndDisabledTc()
        {
            // Traction control is known to be off here. Rear slip of 0.9 at full throttle must
            // therefore give no TC output, while steering 0.5 passes through as 0.5 both signed
            // and unsigned.
            var t = new TelemetryFrame { Steer = 0.5, TractionControlKnown = true, TractionControlEnabled = false, SlipRL = 0.9, SlipRR = 0.9, Throttle = 1, SpeedKmh = 80 };
            var o = new CodecFrame();
            new TyreStackEngine().Step(in t, ref o);
            Assert.Equal(0.5, o.SteerNormSigned, 6);
            Assert.Equal(0.5, o.SteerNorm, 6);
            Assert.Equal(0.0, o.TcFront);
            Assert.Equal(0.0, o.TcRear);
        }

        [Fact]
        public void TyreSlipNormalizerChoosesItsSourceAndPullsSuspectSlip()
        {
            var n = new TyreSlipNormalizer();
            // Only reported slip is given. The front source is kind 2, and the front slip is 0.4,
            // the larger of the two front values. The rear, with nothing reported, is kind 0.
            var reportedOnly = new TelemetryFrame { SlipFL = 0.4, SlipFR = 0.2 };
            TyreSlipFrame a = n.Normalize(in reportedOnly);
            Assert.Equal(2.0, a.FrontSourceKind);
            Assert.Equal(0.4, a.SlipFront, 6);
            Assert.Equal(0.0, a.RearSourceKind);

            // The wheels roll with the car, so a reported front slip of 1 is not backed.
            var suspect = new TelemetryFrame { SpeedKmh = 100, SlipFL = 1, WheelSpeedFLKmh = 100, WheelSpeedFRKmh = 100, WheelSpeedRLKmh = 100, WheelSpeedRRKmh = 100 };
            TyreSlipFrame b = n.Normalize(in suspect);
            Assert.Equal(1.0, b.FrontSourceKind);
            Assert.Equal(1.0, b.FrontSuspect, 6);
            Assert.Equal(0.0, b.SlipFront, 6);
            Assert.Equal(3.0, b.RearSourceKind);

            var o = new CodecFrame();
            // The debug write keeps the raw reported value and matches the source and confidence
            // of Normalize for the same frame.
            n.WriteDebug(in suspect, ref o);
            Assert.Equal(1.0, o.TyreSlipDebugFrontRaw);
            Assert.Equal(1.0, o.TyreSlipDebugFrontSource);
            Assert.Equal(b.FrontConfidence, o.TyreSlipDebugFrontConfidence);
        }

        [Fact]
        public void CorneringSlipAboveTheWheelSpeedProofKeepsItsTyreScrub()
        {
            double ScrubFront(double wheelKmh)
            {
                var engine = new TyreStackEngine();
                var o = new CodecFrame();
                var t = new TelemetryFrame { SpeedKmh = 100, Steer = 0.5, SlipFL = 0.8, SlipFR = 0.8, SlipFrontIntensity = 0.8, WheelSpeedFLKmh = wheelKmh, WheelSpeedFRKmh = wheelKmh, WheelSpeedRLKmh = wheelKmh, WheelSpeedRRKmh = wheelKmh };
                for (int i = 0; i < 30; i++)
                    engine.Step(in t, ref o);
                return o.TyreScrubFront;
            }

            // With steering and 0.8 reported slip, front scrub with wheels at 100 km/h must land
            // within 0.05 of scrub with wheels at 0. Wheels rolling at car speed must not cancel
            // cornering scrub.
            Assert.InRange(ScrubFront(100), ScrubFront(0) - 0.05, ScrubFront(0) + 0.05);
        }

        [Fact]
        public void AssistStateNormalizerTurnsLaneLevelsIntoFlags()
        {
            var raw = new TelemetryFrame
            {
                AssistAbsEnabledLevelKnown = true, AssistAbsEnabledLevel = 0,
                AssistAbsActiveLevelKnown = true, AssistAbsActiveLevel = 60,
                AssistTcEnabledLevelKnown = true, AssistTcEnabledLevel = 0.005,
            };
            TelemetryFrame t = new AssistStateNormalizer().Apply(in raw);
            Assert.True(t.AntiLockBrakesActiveKnown);
            Assert.True(t.AntiLockBrakesActive);
            Assert.Equal(0.6, t.AntiLockBrakesActiveLevel, 6);
            Assert.True(t.AntiLockBrakesEnabled);
            Assert.True(t.TractionControlKnown);
            Assert.False(t.TractionControlEnabled);

            // When no assist levels are given, ABS flags that are already set pass through
            // unchanged, and TC stays unknown.
            TelemetryFrame unknown = new AssistStateNormalizer().Apply(new TelemetryFrame { AntiLockBrakesKnown = true, AntiLockBrakesEnabled = true });
            Assert.True(unknown.AntiLockBrakesEnabled);
            Assert.False(unknown.TractionControlKnown);
        }

        [Fact]
        public void SuspensionMotionNormalizerSeesTravelOnSecondFrame()
        {
            var n = new SuspensionMotionNormalizer();
            var first = new SuspensionInputs { SpeedKmh = 100, SpeedNorm = 1, SuspFLRaw = 0.10, SuspFRRaw = 0.10, SuspRLRaw = 0.10, SuspRRRaw = 0.10 };
            // The first frame has nothing to compare against, so its travel is 0.
            Assert.Equal(0.0, n.Normalize(in first).TravelFL);
            var second = first;
            second.SuspFLRaw = 0.102;
            SuspensionMotionFrame f = n.Normalize(in second);
            // A 0.002 rise in the front-left raw value on the second frame gives travel 0.0421053,
            // with front source 2 and confidence 0.380652.
            Assert.Equal(0.0421053, f.TravelFL, 6);
            Assert.Equal(2.0, f.SourceFront);
            Assert.Equal(0.380652, f.ConfidenceFront, 6);
        }

        [Fact]
        public void SuspensionEngineHoldsImpactsAtColdStart()
        {
            var engine = new SuspensionEngine();
            var state = new SuspensionState();
            engine.Reset(ref state);
            var input = new SuspensionInputs { SpeedKmh = 2, STLearnerStrength = 1, SuspImpactPunch = 1, SuspImpactBurnoutBoost = 1, SuspFLRaw = 0.10 };
            engine.Step(in input, ref state);
            input.SuspFLRaw = 0.13;
            SuspensionOutputs o = engine.Step(in input, ref state);
            // The raw value rises from 0.10 to 0.13, so the delta and the intensity are both 0.03.
            // The impact output stays at 0 on the first frames after Reset, even with full punch
            // and burnout boost.
            Assert.Equal(0.03, o.SuspFLDelta, 6);
            Assert.Equal(0.03, o.SuspFLIntensity, 6);
            Assert.Equal(0.0, o.SuspImpactFront);
            Assert.True(state.SuspInitialized);
        }

        [Fact]
        public void PowertrainClutchNormalizerSeesGearChange()
        {
            var n = new PowertrainClutchNormalizer();
            var first = new PowertrainInputs
            {
                RpmNorm = 0.5, RpmKnown = true, Clutch = 0, ClutchKnown = true, Gear = 3, GearKnown = true,
                ClutchSlipKnown = true, ClutchSlipLevel = 80, ClutchOverheatedKnown = true, ClutchOverheatedLevel = 800,
            };
            PowertrainClutchFrame a = n.Normalize(in first);
            // A slip level of 80 and an overheat level of 800 both read as 0.8, so the two lanes
            // arrive on different scales.
            Assert.Equal(0.9125, a.SourceConfidence, 6);
            Assert.Equal(0.8, a.ClutchSlip, 6);
            Assert.Equal(0.8, a.ClutchOverheated, 6);
            var second = first;
            second.Gear = 4;
            second.Clutch = 0.005;
            // Moving from gear 3 to gear 4 flags a gear change. With the clutch at 0.005 it also
            // yields a clutch press of 0.4 and a drivetrain transition of 0.95.
            PowertrainClutchFrame b = n.Normalize(in second);
            Assert.Equal(1.0, b.GearChanged);
            Assert.Equal(0.4, b.ClutchPress, 6);
            Assert.Equal(0.95, b.DrivetrainTransition, 6);
        }

        [Fact]
        public void PowertrainEngineWeighsLoadsAndKicksOnDownshift()
        {
            var engine = new PowertrainEngine();
            var state = new PowertrainState();
            var input = new PowertrainInputs { DeltaTimeSeconds = 1.0 / 60, SpeedNorm = 0.5, RpmNorm = 0.5, Throttle = 1, Gear = 3, LoadFL = 1, LoadFR = 1, LoadRL = 1, LoadRR = 1 };
            PowertrainOutputs o = engine.Step(in input, ref state);
            // With all four loads at 1, the front engine intensity is 0.466516.
            Assert.Equal(0.466516, o.EngineFrontIntensity, 6);
            input.LoadFL = input.LoadFR = 3;
            o = engine.Step(in input, ref state);
            // Raising the front loads to 3 moves front to 0.559820 and rear to 0.373213. These are
            // 1.2 and 0.8 times the even-load value.
            Assert.Equal(0.559820, o.EngineFrontIntensity, 6);
            Assert.Equal(0.373213, o.EngineRearIntensity, 6);
            input.Gear = 2;
            input.RpmNorm = 0.7;
            o = engine.Step(in input, ref state);
            // Dropping from gear 3 to 2 while rpm rises to 0.7 fires the forward kick at 0.85 and
            // leaves the back kick at 0.
            Assert.Equal(0.85, o.GearShiftFwdKick, 6);
            Assert.Equal(0.0, o.GearShiftBackKick);
        }

        [Fact]
        public void RoadFeelNormalizerAndEngineFollowSpeed()
        {
            var prepared = new RoadFeelInputNormalizer().Normalize(new RoadFeelInputs { SpeedKmh = 90, BaseToneSpeedKmh = 20, FullToneSpeedKmh = 160 });
            // 90 km/h lies halfway between the base tone at 20 and the full tone at 160, since (90
            // - 20) / (160 - 20) = 0.5.
            Assert.Equal(0.5, prepared.SpeedPhase, 6);
            Assert.Equal(0.479167, prepared.PreparedFront, 6);

            var engine = new RoadFeelEngine();
            var state = new RoadFeelState();
            var fast = new RoadFeelInputs { SpeedKmh = 160, BaseToneSpeedKmh = 20, FullToneSpeedKmh = 160 };
            Assert.Equal(0.45, engine.Step(in fast, ref state).Front, 6);
            var still = new RoadFeelInputs { BaseToneSpeedKmh = 20, FullToneSpeedKmh = 160 };
            var stillState = new RoadFeelState();
            // With no speed set, the front road feel is 0.
            Assert.Equal(0.0, engine.Step(in still, ref stillState).Front);
        }

        [Fact]
        public void StAdaptiveIsNeutralWithoutPremiumAndBalancesWithIt()
        {
            var engine = new StAdaptiveEngine();
            StAdaptiveState state = null;
            // A null state is created by the first step. Without premium, that step is neutral:
            // suspension gain 1, and no baseline capture consumed.
            StAdaptiveOutputs off = engine.Step(new StAdaptiveInputs { SuspSample = 1 }, ref state);
            Assert.NotNull(state);
            Assert.Equal(1.0, off.SuspGain);
            Assert.False(off.CaptureBaselineMixNowConsumed);

            // Premium is set here as the plugin's trial preview sets it.
            state = new StAdaptiveState();
            var on = new StAdaptiveInputs { PremiumActive = true, STBalancerStrength = 1, STLearnerStrength = 1, SuspSample = 1 };
            StAdaptiveOutputs o = engine.Step(in on, ref state);
            Assert.Equal(0.01, o.SuspActivity, 6);
            Assert.Equal(0.994375, o.SuspGain, 6);
            // With premium and full balancer and learner strength, one suspension sample of 1
            // gives activity 0.01, suspension gain 0.994375 and road gain 1.009.
            Assert.Equal(1.009, o.RoadGain, 6);
        }

        [Fact]
        public void StTensionerDucksTextureUnderAHeroAndIsNeutralWhenOff()
        {
            var engine = new StTensionerEngine();
            var state = new StTensionerState();
            state.ResetNeutral();
            var input = new StTensionerInputs
            {
                Enabled = true, PremiumActive = true, DuckAmount = 1, TextureFloor = 0.3, DuckReleaseMs = 290, MasterIntensity = 1, HeroPromote = 0.5,
                WeightET = 1, WeightShift = 1, WeightImpact = 1, WeightBrake = 1, EngTyresFrontEnv = 1,
            };
            StTensionerOutputs o = engine.Step(in input, ref state);
            Assert.Equal(0.460486, o.DuckFactor, 6);
            // Texture gain is 1 minus the duck factor: 0.460486 + 0.539514 = 1. The effect weight
            // gain rises to 1.325882.
            Assert.Equal(0.539514, o.TextureGain, 6);
            Assert.Equal(1.325882, o.ETGain, 6);

            input.Enabled = false;
            StTensionerOutputs off = engine.Step(in input, ref state);
            // Disabling the tensioner returns a texture gain of 1 and also writes 1 back into the
            // state, so nothing stays ducked.
            Assert.Equal(1.0, off.TextureGain);
            Assert.Equal(1.0, state.TextureGain);
        }

        [Fact]
        public void ChassisLoadFollowsDirectAcceleration()
        {
            var n = new ChassisLoadNormalizer();
            var braking = new ChassisLoadInputs { DirectAccelerationKnown = true, DirectSurge = -1.5, Brake = 1 };
            ChassisLoadFrame f = n.Normalize(in braking);
            Assert.True(f.LoadKnown);
            // A direct surge of -1.5 under full brake gives a signed longitudinal value of -0.5, a
            // front load of 0.5 and a braking proof of 0.7.
            Assert.Equal(-0.5, f.LongitudinalSigned, 6);
            Assert.Equal(0.5, f.FrontLoad, 6);
            Assert.Equal(0.7, f.BrakingProof, 6);

            // With empty inputs the load is reported as unknown.
            Assert.False(new ChassisLoadNormalizer().Normalize(new ChassisLoadInputs()).LoadKnown);

            var engine = new ChassisLoadEngine();
            var state = new ChassisLoadState();
            ChassisLoadOutputs idle = engine.Step(new ChassisLoadFrame(), 0.0, ref state);
            // An empty frame with zero time step idles at 75 Hz.
            Assert.Equal(75.0, idle.FrequencyHz);
            ChassisLoadOutputs a = engine.Step(in f, 1.0 / 60, ref state);
            ChassisLoadOutputs b = engine.Step(in f, 1.0 / 60, ref state);
            // Two braking steps make the front intensity grow from at least 0.01 and pull the
            // frequency below 75 Hz. The rear stays at 0. Reset then zeroes the state.
            Assert.InRange(a.FrontIntensity, 0.01, b.FrontIntensity);
            Assert.True(b.FrequencyHz < 75.0);
            Assert.Equal(0.0, b.RearIntensity);
            engine.Reset(ref state);
            Assert.Equal(0.0, state.FrontIntensity);
        }

        [Fact]
        public void WheelLoadsAreMeasuredAgainstTheCarsRestingSplit()
        {
            var n = new ChassisLoadNormalizer();
            var engine = new ChassisLoadEngine();
            var state = new ChassisLoadState();
            var rest = new ChassisLoadInputs { DeltaTimeSeconds = 1.0 / 60, LoadFL = 4000, LoadFR = 4000, LoadRL = 3000, LoadRR = 3000 };
            ChassisLoadOutputs o = default(ChassisLoadOutputs);
            // 120 frames with a resting split of 4000 front and 3000 rear per wheel drive the
            // intensity under 0.02. The resting split itself is not read as a load shift.
            for (int i = 0; i < 120; i++)
                o = engine.Step(n.Normalize(in rest), rest.DeltaTimeSeconds, ref state);
            Assert.True(o.Intensity < 0.02);

            var braking = rest;
            braking.SpeedKmh = 100;
            braking.LoadFL = braking.LoadFR = 5000;
            braking.LoadRL = braking.LoadRR = 2000;
            ChassisLoadFrame f = n.Normalize(in braking);
            // Shifting the loads to 5000 front and 2000 rear at speed reads as a front load above
            // 0.2, with source confidence 0.8.
            Assert.True(f.FrontLoad > 0.2);
            Assert.Equal(0.8, f.SourceConfidence, 6);
        }
    }
}
