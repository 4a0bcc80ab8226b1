/*
 * Turns the stage-1 envelopes and telemetry held in the plugin's fields into per-channel output
 * values, which are passed through Clamp01 apart from the Direct Mode slip values and the
 * chassis-load frequency. Each accessor multiplies an envelope by its user gain, GlobalGain and
 * the _stBalancer, _stLearner and _stTensioner stage gains. In Direct Telemetry Mode most channels
 * skip that chain: some return raw pedal or normalised RPM and speed values, and the rest return
 * zero. Axle-level outputs reach the four corners through SplitAxleOutputToCorner, which weighs
 * them by per-corner slip, tyre and suspension evidence, or through CombineAxleAndSideOutput for
 * chassis load. The Get accessors only read shared fields, while the Close methods and End dispose
 * log writers, reset their counters and persist settings on shutdown.
 */
using System;
using System.ComponentModel;
using System.Windows.Controls;
using SimHub.Plugins;
using EVLEREN.UI;
using System.IO;

namespace EVLEREN
{
    public partial class EVLERENPlugin : IPlugin, IDataPlugin, IWPFSettings, INotifyPropertyChanged
    {
        /// <summary>
        /// Direct Mode: engine signal from normalised RPM.
        /// </summary>
        private double DirectEngineSignal()
        {
            return Clamp01(_rpmNorm);
        }

        /// <summary>
        /// Direct Mode road signal: the normalised speed through Clamp01. Front and rear road feel
        /// both return it, so the two axles show the same value in this mode.
        /// </summary>
        private double DirectRoadSpeedSignal()
        {
            return Clamp01(_speedNorm);
        }

        // ------------------------------------------------------------------
        // Output accessors (preview card visualisers)
        // ------------------------------------------------------------------
        // These map each "virtual transducer" to the right stage-1 envelope
        // so the preview card on the Tuning tab visibly tracks in Direct Mode
        // too.
        // ------------------------------------------------------------------

        private double GetEngineFrontIntensityOutput()
        {
            // Direct Mode returns the same RPM signal for front and rear, so the preview tracks
            // RPM instead of the stage-1 envelope.
            if (IsDirectTelemetryMode) return DirectEngineSignal();
            // Outside Direct Mode the engine envelope is scaled only by GlobalGain and the
            // tensioner oscillator gain; no user engine gain appears in this chain.
            return Clamp01(_engineFrontIntensity * GlobalGain * _stTensionerOscGain);
        }

        private double GetEngineRearIntensityOutput()
        {
            if (IsDirectTelemetryMode) return DirectEngineSignal();
            return Clamp01(_engineRearIntensity * GlobalGain * _stTensionerOscGain);
        }

        // Channel-name compatibility aliases retained for app profiles.
        private double GetEngineFLOutput() { return GetEngineFrontIntensityOutput(); }
        private double GetEngineFROutput() { return GetEngineFrontIntensityOutput(); }
        /// <summary>
        /// Rear aliases behave like the front ones: both rear corners get the same rear value, with
        /// no side split.
        /// </summary>
        private double GetEngineRLOutput() { return GetEngineRearIntensityOutput(); }
        private double GetEngineRROutput() { return GetEngineRearIntensityOutput(); }

        /// <summary>
        /// Multiplies the front engine-tyres envelope by the balancer, learner, user, global and
        /// tensioner gains and by the caller-supplied master boost. It then reshapes the clamped
        /// product, using the raw _engTyresFront envelope as semantic evidence rather than the
        /// gained value.
        /// </summary>
        private double GetEngineTyresFrontOutput(double etMasterBoost)
        {
            // In Direct Mode this channel stays silent, and the corner splits built on it do too.
            if (IsDirectTelemetryMode) return 0.0;
            double v = _engTyresFront * _stBalancerETBalanceGain * _stLearnerETGain
                       * EngineTyresGain * GlobalGain * etMasterBoost * _stTensionerETGain;
            return ShapeEngineTyresPeakAuthority(Clamp01(v), _engTyresFront);
        }

        /// <summary>
        /// Rear counterpart of the front engine-tyres output, with the same gain chain applied to
        /// _engTyresRear.
        /// </summary>
        private double GetEngineTyresRearOutput(double etMasterBoost)
        {
            if (IsDirectTelemetryMode) return 0.0;
            double v = _engTyresRear * _stBalancerETBalanceGain * _stLearnerETGain
                       * EngineTyresGain * GlobalGain * etMasterBoost * _stTensionerETGain;
            return ShapeEngineTyresPeakAuthority(Clamp01(v), _engTyresRear);
        }

        /// <summary>
        /// Adds a small lift to the exported value when the semantic envelope and the output itself
        /// both sit in their evidence ranges. Both inputs are clamped first so the carry terms stay
        /// bounded.
        /// </summary>
        private static double ShapeEngineTyresPeakAuthority(double output, double semanticEngineTyres)
        {
            output = Clamp01(output);
            semanticEngineTyres = Clamp01(semanticEngineTyres);

            // String Theory's droop/relax split owns the average engine-sag
            // weight. Keep a small positive remainder available for real
            // throttle-tyre peaks so load pulses are not all homogenised into
            // the relax/catch average, while medium/high sag still carries a
            // little weight for surface grip knowledge.
            double peakEvidence = SmoothStep(0.34, 0.76, semanticEngineTyres);
            // The second ramp gates on the already-gained output, so a weak export gets no lift
            // even when the semantic envelope is high.
            double surfaceEvidence = SmoothStep(0.14, 0.52, output);
            // Strength is the product of both ramps, so either ramp at zero switches the shaping
            // off.
            double strength = Clamp01(peakEvidence * surfaceEvidence);

            // Without evidence the output passes through unchanged.
            if (strength <= 0.0)
            {
                return output;
            }

            // Peak carry grows as the output falls, so quiet outputs gain more headroom than loud
            // ones. With strength 1.0 and output 0.5, peakCarry is 0.10.
            double peakCarry = (1.0 - output) * 0.20 * strength;
            // Surface carry grows with the output. In the same example it is 0.5 * 0.06 = 0.03,
            // and the result is 0.5 + 0.10 + 0.03 = 0.63.
            double surfaceCarry = output * 0.06 * strength;
            // At output 1.0 the peak carry is zero and the surface carry is cut off by Clamp01, so
            // the ceiling holds.
            return Clamp01(output + peakCarry + surfaceCarry);
        }

        /// <summary>
        /// Splits the front engine-tyres axle value toward FL: FL evidence is the same side and FR
        /// the opposite. A bleed floor of 0.10 keeps at least 10% of the axle value on the weaker
        /// corner.
        /// </summary>
        private double GetEngineTyresFLOutput(double etMasterBoost)
        {
            return SplitAxleOutputToCorner(
                GetEngineTyresFrontOutput(etMasterBoost),
                GetTyreSideEvidenceFL(),
                GetTyreSideEvidenceFR(),
                0.10);
        }

        /// <summary>
        /// Mirror of the FL split: FR evidence is the same side here. Each corner call recomputes
        /// the axle output.
        /// </summary>
        private double GetEngineTyresFROutput(double etMasterBoost)
        {
            return SplitAxleOutputToCorner(
                GetEngineTyresFrontOutput(etMasterBoost),
                GetTyreSideEvidenceFR(),
                GetTyreSideEvidenceFL(),
                0.10);
        }

        /// <summary>
        /// Rear-axle split toward RL with the same 0.10 bleed floor.
        /// </summary>
        private double GetEngineTyresRLOutput(double etMasterBoost)
        {
            return SplitAxleOutputToCorner(
                GetEngineTyresRearOutput(etMasterBoost),
                GetTyreSideEvidenceRL(),
                GetTyreSideEvidenceRR(),
                0.10);
        }

        private double GetEngineTyresRROutput(double etMasterBoost)
        {
            return SplitAxleOutputToCorner(
                GetEngineTyresRearOutput(etMasterBoost),
                GetTyreSideEvidenceRR(),
                GetTyreSideEvidenceRL(),
                0.10);
        }

        /// <summary>
        /// Front scrub export combines the raw stage-1 scrub envelope with a severe-slide
        /// authority. That authority raises both a channel multiplier and the effective oscillator
        /// gain, so heavy slides can export above what the damped envelope alone would give.
        /// </summary>
        private double GetTyreScrubFrontOutput(double scrubExportBoost)
        {
            // Direct Mode returns the direct slip intensity as it stands, without Clamp01.
            if (IsDirectTelemetryMode) return _directSlipFrontIntensity;
            double rawEnv = _scrubFrontEnv;
            double severeSlideScrubAuthority = ComputeSevereSlideScrubAuthority(rawEnv);
            // The effective oscillator gain never falls below the tensioner oscillator gain; it
            // only rises when there is severe-slide authority.
            double scrubOscGainEff = EffectiveTyreScrubOscGain(severeSlideScrubAuthority);
            // Export when severe-slide proxy is high even if stage-1 env is squashed (oscGain clamp / webConstrained).
            double severeChannelEquiv = 1.0 + 0.46 * severeSlideScrubAuthority;
            return Clamp01(
                rawEnv *
                _stBalancerScrubBalanceGain * _stLearnerSlipGain *
                GlobalGain * scrubExportBoost *
                severeChannelEquiv *
                scrubOscGainEff);
        }

        /// <summary>
        /// Rear scrub export uses the same authority and gain math as the front, applied to
        /// _scrubRearEnv.
        /// </summary>
        private double GetTyreScrubRearOutput(double scrubExportBoost)
        {
            if (IsDirectTelemetryMode) return _directSlipRearIntensity;
            double rawEnv = _scrubRearEnv;
            double severeSlideScrubAuthority = ComputeSevereSlideScrubAuthority(rawEnv);
            double scrubOscGainEff = EffectiveTyreScrubOscGain(severeSlideScrubAuthority);
            double severeChannelEquiv = 1.0 + 0.46 * severeSlideScrubAuthority;
            return Clamp01(
                rawEnv *
                _stBalancerScrubBalanceGain * _stLearnerSlipGain *
                GlobalGain * scrubExportBoost *
                severeChannelEquiv *
                scrubOscGainEff);
        }

        /// <summary>
        /// Scrub corner splits use a 0.05 bleed floor, so with one-sided tyre evidence the opposite
        /// corner keeps only 5% of the axle value.
        /// </summary>
        private double GetTyreScrubFLOutput(double scrubExportBoost)
        {
            return SplitAxleOutputToCorner(
                GetTyreScrubFrontOutput(scrubExportBoost),
                GetTyreSideEvidenceFL(),
                GetTyreSideEvidenceFR(),
                0.05);
        }

        private double GetTyreScrubFROutput(double scrubExportBoost)
        {
            return SplitAxleOutputToCorner(
                GetTyreScrubFrontOutput(scrubExportBoost),
                GetTyreSideEvidenceFR(),
                GetTyreSideEvidenceFL(),
                0.05);
        }

        private double GetTyreScrubRLOutput(double scrubExportBoost)
        {
            return SplitAxleOutputToCorner(
                GetTyreScrubRearOutput(scrubExportBoost),
                GetTyreSideEvidenceRL(),
                GetTyreSideEvidenceRR(),
                0.05);
        }

        private double GetTyreScrubRROutput(double scrubExportBoost)
        {
            return SplitAxleOutputToCorner(
                GetTyreScrubRearOutput(scrubExportBoost),
                GetTyreSideEvidenceRR(),
                GetTyreSideEvidenceRL(),
                0.05);
        }

        /// <summary>
        /// Spins/skaters often keep webPrimitive scrub env low because Least Slip scrub_abs is clamped.
        /// We reintroduce a bounded "severe slide" proxy so visual-channel authority tracks felt ground drag.
        /// Does not change stage-1 envelopes — export-only math.
        /// </summary>
        private double ComputeSevereSlideScrubAuthority(double scrubEnv)
        {
            // Near-ceiling webPrimitive scrub only; spin geometry separates traction-spin from full-lock skater contour.
            double saturationEvidence = SmoothStep(0.80, 0.965, scrubEnv);

            // Prefer traction / crawl / spin states where throttle is low.
            double tractionDemand = 1.0 - SmoothStep(0.06, 0.36, _throttle);
            // Normalised speed is scaled by 350 before the 18 to 58 ramp, so the speed gate is set
            // in those scaled units.
            double speedComfortable = SmoothStep(18.0, 58.0, _speedNorm * 350.0);

            // Geometry gate rejects straight-line aero noise but still allows heavy steer inputs
            // (webDevice scatter can be high while Steering angle is already above roadScrub onset).
            double steeringInput = SmoothStep(0.12, 0.36, _steerNorm);

            // Late-counter/skater contour: the observed corpus shows high scrub
            // pressure before steering has fully eased to high-sag geometry.
            // Keep this conservative by requiring high pressure and gating
            // against lift/brake entry.
            double skaterPressurePersistence = SmoothStep(0.88, 0.985, scrubEnv);
            // Either enough steering or near-ceiling scrub pressure opens the geometry gate. The
            // larger of the two is used, so high pressure can stand in for low steering.
            double steerGeometryGate = System.Math.Max(steeringInput, skaterPressurePersistence);

            // Peel-out and crawl are low drive with very high scrub — carry more authority.
            double crawlBoost = 0.72 + 0.28 * tractionDemand;

            // Heavy braking without steering geometry trims the authority.
            double brakePeelDemand = 1.0 - 0.32 *
                SmoothStep(0.55, 1.0, _brake) * (1.0 - steerGeometryGate);

            // All factors multiply, so zero saturation, a zero speed ramp or a closed geometry
            // gate makes the authority zero.
            return Clamp01(
                saturationEvidence *
                speedComfortable *
                steerGeometryGate *
                crawlBoost *
                brakePeelDemand);
        }

        /// <summary>
        /// Stage-1 tyreScrub oscillation can be damped by slew/breaker/agency. Visual-channel export may
        /// legitimately request near-native motion while native profiling stays in its gentler lane.
        /// </summary>
        private double EffectiveTyreScrubOscGain(double severeSlideScrubAuthority)
        {
            // Authority is clamped again, so callers may pass unclamped values.
            double w = Clamp01(severeSlideScrubAuthority);
            if (w <= 0.0)
            {
                // Without severe-slide authority the native tensioner gain is used unchanged.
                return _stTensionerOscGain;
            }

            // The severe gain rises from 0.90 toward 1.0 with authority. Taking the max means it
            // only lifts a lower tensioner gain: with tensioner 0.7 and w 0.5 the result is 0.95,
            // while a tensioner gain of 1.0 stays 1.0.
            double severeScrubOscGain = 0.90 + 0.10 * w;
            return System.Math.Max(_stTensionerOscGain, severeScrubOscGain);
        }

        /// <summary>
        /// Chassis load channels in this file scale their own envelope by GlobalGain and
        /// EffectiveChassisLoadGain. Direct Mode silences them.
        /// </summary>
        private double GetChassisLoadIntensityOutput()
        {
            if (IsDirectTelemetryMode) return 0.0;
            return Clamp01(_chassisLoadIntensity * GlobalGain * EffectiveChassisLoadGain());
        }

        private double GetChassisLoadFrontOutput()
        {
            if (IsDirectTelemetryMode) return 0.0;
            return Clamp01(_chassisLoadFrontIntensity * GlobalGain * EffectiveChassisLoadGain());
        }

        private double GetChassisLoadRearOutput()
        {
            if (IsDirectTelemetryMode) return 0.0;
            return Clamp01(_chassisLoadRearIntensity * GlobalGain * EffectiveChassisLoadGain());
        }

        private double GetChassisLoadLeftOutput()
        {
            if (IsDirectTelemetryMode) return 0.0;
            return Clamp01(_chassisLoadLeftIntensity * GlobalGain * EffectiveChassisLoadGain());
        }

        private double GetChassisLoadRightOutput()
        {
            if (IsDirectTelemetryMode) return 0.0;
            return Clamp01(_chassisLoadRightIntensity * GlobalGain * EffectiveChassisLoadGain());
        }

        /// <summary>
        /// Corner chassis load merges the axle value with the same-side lateral value instead of
        /// splitting by tyre evidence.
        /// </summary>
        private double GetChassisLoadFLOutput()
        {
            return CombineAxleAndSideOutput(GetChassisLoadFrontOutput(), GetChassisLoadLeftOutput());
        }

        private double GetChassisLoadFROutput()
        {
            return CombineAxleAndSideOutput(GetChassisLoadFrontOutput(), GetChassisLoadRightOutput());
        }

        private double GetChassisLoadRLOutput()
        {
            return CombineAxleAndSideOutput(GetChassisLoadRearOutput(), GetChassisLoadLeftOutput());
        }

        private double GetChassisLoadRROutput()
        {
            return CombineAxleAndSideOutput(GetChassisLoadRearOutput(), GetChassisLoadRightOutput());
        }

        /// <summary>
        /// Tension phase is exported as the stored phase through Clamp01, with no gains applied.
        /// </summary>
        private double GetChassisLoadTensionOutput()
        {
            if (IsDirectTelemetryMode) return 0.0;
            return Clamp01(_chassisLoadTensionPhase);
        }

        /// <summary>
        /// Frequency is returned in Hz without clamping, unlike the intensity channels.
        /// </summary>
        private double GetChassisLoadFrequencyHzOutput()
        {
            if (IsDirectTelemetryMode) return 0.0;
            return _chassisLoadFrequencyHz;
        }

        /// <summary>
        /// Four mono emitters share an axle/global pool. Chassis load owns binding;
        /// side evidence only biases that binding toward same-side corners.
        /// </summary>
        private static double SplitAxleOutputToCorner(double axleOutput, double sameSideEvidence, double oppositeSideEvidence, double bleedFloor)
        {
            // All inputs are clamped here, so callers may pass raw products.
            axleOutput = Clamp01(axleOutput);
            sameSideEvidence = Clamp01(sameSideEvidence);
            oppositeSideEvidence = Clamp01(oppositeSideEvidence);
            // The bleed floor is capped at 0.75, so the same-side share always keeps at least a
            // quarter of the range to steer the result.
            bleedFloor = ClampRange(bleedFloor, 0.0, 0.75);

            // The stronger side sets the scale, so the split depends on the ratio of the two
            // sides, not their absolute level.
            double sideScale = System.Math.Max(sameSideEvidence, oppositeSideEvidence);
            // When both sides show almost no evidence (below 0.025), each corner gets the full
            // axle value rather than an arbitrary split.
            if (sideScale < 0.025) return axleOutput;

            // The share is 1.0 on the stronger side and lower on the weaker side.
            double sameSideShare = sameSideEvidence / sideScale;
            // Worked example: axle 0.8, same 0.2, opposite 0.6, bleed 0.10 gives share 0.333, gain
            // 0.10 + 0.9 * 0.333 = 0.40 and output 0.32. The opposite corner gets share 1.0 and
            // keeps the full 0.8.
            double gain = bleedFloor + (1.0 - bleedFloor) * sameSideShare;
            return Clamp01(axleOutput * gain);
        }

        /// <summary>
        /// The louder of the axle and side values leads, and the quieter adds 18% of itself. For
        /// example, axle 0.5 and side 0.3 give 0.5 + 0.054 = 0.554.
        /// </summary>
        private static double CombineAxleAndSideOutput(double axleOutput, double sideOutput)
        {
            axleOutput = Clamp01(axleOutput);
            sideOutput = Clamp01(sideOutput);
            double brighter = System.Math.Max(axleOutput, sideOutput);
            double support = System.Math.Min(axleOutput, sideOutput);
            return Clamp01(brighter + support * 0.18);
        }

        /// <summary>
        /// Tyre evidence for a corner is the larger of its slip and tyre fields. Engine-tyres,
        /// scrub, brake lock and TC splits weigh their corners by it.
        /// </summary>
        private double GetTyreSideEvidenceFL()
        {
            return System.Math.Max(_slipFL, _tyreFL);
        }

        private double GetTyreSideEvidenceFR()
        {
            return System.Math.Max(_slipFR, _tyreFR);
        }

        private double GetTyreSideEvidenceRL()
        {
            return System.Math.Max(_slipRL, _tyreRL);
        }

        private double GetTyreSideEvidenceRR()
        {
            return System.Math.Max(_slipRR, _tyreRR);
        }

        /// <summary>
        /// Road evidence adds suspension intensity to the tyre evidence, taking the larger value.
        /// Road feel splits use it.
        /// </summary>
        private double GetRoadSideEvidenceFL()
        {
            return System.Math.Max(_suspFLIntensity, GetTyreSideEvidenceFL());
        }

        private double GetRoadSideEvidenceFR()
        {
            return System.Math.Max(_suspFRIntensity, GetTyreSideEvidenceFR());
        }

        private double GetRoadSideEvidenceRL()
        {
            return System.Math.Max(_suspRLIntensity, GetTyreSideEvidenceRL());
        }

        private double GetRoadSideEvidenceRR()
        {
            return System.Math.Max(_suspRRIntensity, GetTyreSideEvidenceRR());
        }

        /// <summary>
        /// Because road evidence already takes the max with tyre evidence, this gives the same
        /// value as the road evidence for the corner. Brake feel splits use it.
        /// </summary>
        private double GetBrakeSideEvidenceFL()
        {
            return System.Math.Max(GetRoadSideEvidenceFL(), GetTyreSideEvidenceFL());
        }

        private double GetBrakeSideEvidenceFR()
        {
            return System.Math.Max(GetRoadSideEvidenceFR(), GetTyreSideEvidenceFR());
        }

        private double GetBrakeSideEvidenceRL()
        {
            return System.Math.Max(GetRoadSideEvidenceRL(), GetTyreSideEvidenceRL());
        }

        private double GetBrakeSideEvidenceRR()
        {
            return System.Math.Max(GetRoadSideEvidenceRR(), GetTyreSideEvidenceRR());
        }

        /// <summary>
        /// Scales the user chassis gain by 1.05 and by a blend that keeps 70% regardless of the
        /// tensioner. With oscillator gain 1.0 the factor is 1.05; with 0.0 it is 0.735.
        /// </summary>
        private double EffectiveChassisLoadGain()
        {
            return ChassisLoadGain * 1.05 * (0.70 + 0.30 * _stTensionerOscGain);
        }

        /// <summary>
        /// Road feel uses the texture tensioner gain rather than the oscillator gain. In Direct
        /// Mode it follows the normalised speed.
        /// </summary>
        private double GetRoadFeelFrontOutput()
        {
            if (IsDirectTelemetryMode)
            {
                return DirectRoadSpeedSignal();
            }

            return Clamp01(_roadFeelFront * RoadFeelGain * GlobalGain
                            * _stBalancerRoadGain * _stTensionerTextureGain);
        }

        private double GetRoadFeelRearOutput()
        {
            if (IsDirectTelemetryMode)
            {
                return DirectRoadSpeedSignal();
            }

            return Clamp01(_roadFeelRear * RoadFeelGain * GlobalGain
                            * _stBalancerRoadGain * _stTensionerTextureGain);
        }

        /// <summary>
        /// Road feel splits use a 0.25 bleed floor, so a corner with no same-side evidence still
        /// keeps a quarter of the axle value.
        /// </summary>
        private double GetRoadFeelFLOutput()
        {
            return SplitAxleOutputToCorner(
                GetRoadFeelFrontOutput(),
                GetRoadSideEvidenceFL(),
                GetRoadSideEvidenceFR(),
                0.25);
        }

        private double GetRoadFeelFROutput()
        {
            return SplitAxleOutputToCorner(
                GetRoadFeelFrontOutput(),
                GetRoadSideEvidenceFR(),
                GetRoadSideEvidenceFL(),
                0.25);
        }

        private double GetRoadFeelRLOutput()
        {
            return SplitAxleOutputToCorner(
                GetRoadFeelRearOutput(),
                GetRoadSideEvidenceRL(),
                GetRoadSideEvidenceRR(),
                0.25);
        }

        private double GetRoadFeelRROutput()
        {
            return SplitAxleOutputToCorner(
                GetRoadFeelRearOutput(),
                GetRoadSideEvidenceRR(),
                GetRoadSideEvidenceRL(),
                0.25);
        }

        /// <summary>
        /// Axle suspension vibration scales by the suspension balancer, the user vibration gain,
        /// GlobalGain and the oscillator tensioner gain.
        /// </summary>
        private double GetSuspensionVibrationFrontOutput()
        {
            if (IsDirectTelemetryMode) return 0.0;
            return Clamp01(_suspVibrationFront * _stBalancerSuspGain * SuspensionVibrationGain
                            * GlobalGain * _stTensionerOscGain);
        }

        private double GetSuspensionVibrationRearOutput()
        {
            if (IsDirectTelemetryMode) return 0.0;
            return Clamp01(_suspVibrationRear * _stBalancerSuspGain * SuspensionVibrationGain
                            * GlobalGain * _stTensionerOscGain);
        }

        /// <summary>
        /// Impact channels add the impact tensioner gain on top of the oscillator gain, so both
        /// stage gains scale impacts.
        /// </summary>
        private double GetSuspensionImpactFrontOutput()
        {
            if (IsDirectTelemetryMode) return 0.0;
            return Clamp01(_suspImpactFront * _stBalancerSuspGain * SuspensionImpactGain
                            * GlobalGain * _stTensionerOscGain * _stTensionerImpactGain);
        }

        private double GetSuspensionImpactRearOutput()
        {
            if (IsDirectTelemetryMode) return 0.0;
            return Clamp01(_suspImpactRear * _stBalancerSuspGain * SuspensionImpactGain
                            * GlobalGain * _stTensionerOscGain * _stTensionerImpactGain);
        }

        /// <summary>
        /// Per-corner suspension channels read their own corner envelopes directly instead of
        /// splitting an axle value.
        /// </summary>
        private double GetSuspensionVibrationFLOutput()
        {
            if (IsDirectTelemetryMode) { return 0.0; }
            return Clamp01(_suspVibrationFL * _stBalancerSuspGain * SuspensionVibrationGain
                            * GlobalGain * _stTensionerOscGain);
        }

        private double GetSuspensionVibrationFROutput()
        {
            if (IsDirectTelemetryMode) { return 0.0; }
            return Clamp01(_suspVibrationFR * _stBalancerSuspGain * SuspensionVibrationGain
                            * GlobalGain * _stTensionerOscGain);
        }

        private double GetSuspensionVibrationRLOutput()
        {
            if (IsDirectTelemetryMode) { return 0.0; }
            return Clamp01(_suspVibrationRL * _stBalancerSuspGain * SuspensionVibrationGain
                            * GlobalGain * _stTensionerOscGain);
        }

        private double GetSuspensionVibrationRROutput()
        {
            if (IsDirectTelemetryMode) { return 0.0; }
            return Clamp01(_suspVibrationRR * _stBalancerSuspGain * SuspensionVibrationGain
                            * GlobalGain * _stTensionerOscGain);
        }

        private double GetSuspensionImpactFLOutput()
        {
            if (IsDirectTelemetryMode) { return 0.0; }
            return Clamp01(_suspImpactFL * _stBalancerSuspGain * SuspensionImpactGain
                            * GlobalGain * _stTensionerOscGain * _stTensionerImpactGain);
        }

        private double GetSuspensionImpactFROutput()
        {
            if (IsDirectTelemetryMode) { return 0.0; }
            return Clamp01(_suspImpactFR * _stBalancerSuspGain * SuspensionImpactGain
                            * GlobalGain * _stTensionerOscGain * _stTensionerImpactGain);
        }

        private double GetSuspensionImpactRLOutput()
        {
            if (IsDirectTelemetryMode) { return 0.0; }
            return Clamp01(_suspImpactRL * _stBalancerSuspGain * SuspensionImpactGain
                            * GlobalGain * _stTensionerOscGain * _stTensionerImpactGain);
        }

        private double GetSuspensionImpactRROutput()
        {
            if (IsDirectTelemetryMode) { return 0.0; }
            return Clamp01(_suspImpactRR * _stBalancerSuspGain * SuspensionImpactGain
                            * GlobalGain * _stTensionerOscGain * _stTensionerImpactGain);
        }

        /// <summary>
        /// Direct Mode exports the brake pedal itself. Otherwise the brake feel envelope uses the
        /// texture tensioner gain.
        /// </summary>
        private double GetBrakeFeelFrontOutput()
        {
            if (IsDirectTelemetryMode)
            {
                return Clamp01(_brake);
            }

            return Clamp01(_brakeFeelFront * BrakeFeelGain * GlobalGain
                            * _stBalancerBrakeGain * _stTensionerTextureGain);
        }

        private double GetBrakeFeelRearOutput()
        {
            if (IsDirectTelemetryMode)
            {
                return Clamp01(_brake);
            }

            return Clamp01(_brakeFeelRear * BrakeFeelGain * GlobalGain
                            * _stBalancerBrakeGain * _stTensionerTextureGain);
        }

        /// <summary>
        /// Brake lock chains the ABS user and balancer gains with both the oscillator and brake
        /// tensioner gains, and is silent in Direct Mode.
        /// </summary>
        private double GetBrakeLockFrontOutput()
        {
            if (IsDirectTelemetryMode) return 0.0;
            return Clamp01(_brakeLockFront * ABSGain * GlobalGain
                            * _stBalancerABSGain * _stTensionerOscGain * _stTensionerBrakeGain);
        }

        private double GetBrakeLockRearOutput()
        {
            if (IsDirectTelemetryMode) return 0.0;
            return Clamp01(_brakeLockRear * ABSGain * GlobalGain
                            * _stBalancerABSGain * _stTensionerOscGain * _stTensionerBrakeGain);
        }

        /// <summary>
        /// Brake feel splits use the widest bleed floor in this file, 0.35, so braking stays
        /// broadly shared across the axle.
        /// </summary>
        private double GetBrakeFeelFLOutput()
        {
            return SplitAxleOutputToCorner(
                GetBrakeFeelFrontOutput(),
                GetBrakeSideEvidenceFL(),
                GetBrakeSideEvidenceFR(),
                0.35);
        }

        private double GetBrakeFeelFROutput()
        {
            return SplitAxleOutputToCorner(
                GetBrakeFeelFrontOutput(),
                GetBrakeSideEvidenceFR(),
                GetBrakeSideEvidenceFL(),
                0.35);
        }

        private double GetBrakeFeelRLOutput()
        {
            return SplitAxleOutputToCorner(
                GetBrakeFeelRearOutput(),
                GetBrakeSideEvidenceRL(),
                GetBrakeSideEvidenceRR(),
                0.35);
        }

        private double GetBrakeFeelRROutput()
        {
            return SplitAxleOutputToCorner(
                GetBrakeFeelRearOutput(),
                GetBrakeSideEvidenceRR(),
                GetBrakeSideEvidenceRL(),
                0.35);
        }

        /// <summary>
        /// Brake lock splits weigh corners by tyre evidence only, with a 0.05 bleed floor, so lock
        /// cues concentrate on the slipping side.
        /// </summary>
        private double GetBrakeLockFLOutput()
        {
            return SplitAxleOutputToCorner(
                GetBrakeLockFrontOutput(),
                GetTyreSideEvidenceFL(),
                GetTyreSideEvidenceFR(),
                0.05);
        }

        private double GetBrakeLockFROutput()
        {
            return SplitAxleOutputToCorner(
                GetBrakeLockFrontOutput(),
                GetTyreSideEvidenceFR(),
                GetTyreSideEvidenceFL(),
                0.05);
        }

        private double GetBrakeLockRLOutput()
        {
            return SplitAxleOutputToCorner(
                GetBrakeLockRearOutput(),
                GetTyreSideEvidenceRL(),
                GetTyreSideEvidenceRR(),
                0.05);
        }

        private double GetBrakeLockRROutput()
        {
            return SplitAxleOutputToCorner(
                GetBrakeLockRearOutput(),
                GetTyreSideEvidenceRR(),
                GetTyreSideEvidenceRL(),
                0.05);
        }

        /// <summary>
        /// The TC envelope is scaled by user, global, balancer and oscillator gains, then split by
        /// tyre evidence with a 0.05 bleed floor.
        /// </summary>
        private double GetTCFrontOutput()
        {
            if (IsDirectTelemetryMode) return 0.0;
            return Clamp01(_tcFrontEnv * TCGain * GlobalGain * _stBalancerTCGain * _stTensionerOscGain);
        }

        private double GetTCRearOutput()
        {
            if (IsDirectTelemetryMode) return 0.0;
            return Clamp01(_tcRearEnv * TCGain * GlobalGain * _stBalancerTCGain * _stTensionerOscGain);
        }

        private double GetTCFLOutput()
        {
            return SplitAxleOutputToCorner(
                GetTCFrontOutput(),
                GetTyreSideEvidenceFL(),
                GetTyreSideEvidenceFR(),
                0.05);
        }

        private double GetTCFROutput()
        {
            return SplitAxleOutputToCorner(
                GetTCFrontOutput(),
                GetTyreSideEvidenceFR(),
                GetTyreSideEvidenceFL(),
                0.05);
        }

        private double GetTCRLOutput()
        {
            return SplitAxleOutputToCorner(
                GetTCRearOutput(),
                GetTyreSideEvidenceRL(),
                GetTyreSideEvidenceRR(),
                0.05);
        }

        private double GetTCRROutput()
        {
            return SplitAxleOutputToCorner(
                GetTCRearOutput(),
                GetTyreSideEvidenceRR(),
                GetTyreSideEvidenceRL(),
                0.05);
        }

        private double GetClutchFreeOutput()
        {
            // Free-rev and over-rev envelopes share the channel, and the louder one wins. The
            // combined value is only used outside Direct Mode.
            double combined = System.Math.Max(_clutchFreeEnv, _clutchOverRevEnv);
            if (IsDirectTelemetryMode)
            {
                // Direct Mode: raw clutch pedal position.
                return Clamp01(_clutch);
            }

            return Clamp01(combined * ClutchFreeGain * GlobalGain
                            * _stBalancerDriveGain * _stTensionerShiftGain);
        }

        /// <summary>
        /// The rev limiter has no user gain term here, only global, drive balancer and shift
        /// tensioner gains.
        /// </summary>
        private double GetRevLimiterOutput()
        {
            if (IsDirectTelemetryMode) return 0.0;
            return Clamp01(_revLimiterEnv * GlobalGain * _stBalancerDriveGain * _stTensionerShiftGain);
        }

        /// <summary>
        /// Drivetrain uses a gain that moves with RPM and shift contact instead of a fixed
        /// tensioner gain.
        /// </summary>
        private double GetDrivetrainFrontOutput()
        {
            if (IsDirectTelemetryMode) return 0.0;
            return Clamp01(_drivetrainFront * GlobalGain
                            * _stBalancerDriveGain * EffectiveDrivetrainGain());
        }

        private double GetDrivetrainRearOutput()
        {
            if (IsDirectTelemetryMode) return 0.0;
            return Clamp01(_drivetrainRear * GlobalGain
                            * _stBalancerDriveGain * EffectiveDrivetrainGain());
        }

        /// <summary>
        /// Drivetrain corners return the axle value unchanged, so left and right on an axle always
        /// match.
        /// </summary>
        private double GetDrivetrainFLOutput()
        {
            return GetDrivetrainFrontOutput();
        }

        private double GetDrivetrainFROutput()
        {
            return GetDrivetrainFrontOutput();
        }

        private double GetDrivetrainRLOutput()
        {
            return GetDrivetrainRearOutput();
        }

        private double GetDrivetrainRROutput()
        {
            return GetDrivetrainRearOutput();
        }

        /// <summary>
        /// Blends from the oscillator gain toward the larger of the oscillator and shift gains as
        /// RPM or contact evidence grows.
        /// </summary>
        private double EffectiveDrivetrainGain()
        {
            // Drivetrain owns upper-mid RPM and shift contact, not idle. Low RPM
            // keeps the idle/suspension bed visible; high RPM and gearshift
            // overlay can receive the tensioner's fuller oscillator gain.
            double rpmShare = SmoothStep(0.18, 0.42, _drivetrainRpmPhase);
            double contactSignal = System.Math.Max(_drivetrainLimiterContact,
                                                    _drivetrainShiftOverlay);
            // The larger of the RPM ramp and the contact signal sets the blend weight.
            double weight = Clamp01(System.Math.Max(rpmShare, contactSignal));
            // With essentially no weight the plain oscillator gain is returned, and the floor
            // below does not apply.
            if (weight <= 0.001) return _stTensionerOscGain;

            double bandGain = System.Math.Max(_stTensionerOscGain, _stTensionerShiftGain);
            // Linear blend. For example, oscillator 0.5, band 0.9 and weight 0.5 give 0.70.
            double effective = _stTensionerOscGain
                + (bandGain - _stTensionerOscGain) * weight;
            // Keep a floor during active driveline states so a hot lower-band
            // clamp cannot choke upper-mid RPM or gearshift contact cueing.
            double floor = 0.74 + 0.18 * weight;
            // The floor runs from 0.74 to 0.92 with weight. In the example the floor is 0.83, so
            // 0.70 is raised to 0.83.
            if (effective < floor) effective = floor;
            return effective;
        }

        /// <summary>
        /// Gear shift channels multiply the envelope by caller-supplied envelope and master boosts
        /// as well as user, global, drive balancer and shift tensioner gains.
        /// </summary>
        private double GetGearShiftIntensityOutput(double gearEnvBoost, double gearMasterBoost)
        {
            if (IsDirectTelemetryMode) return 0.0;
            return Clamp01(_gearShiftEnv * gearEnvBoost * GearshiftGain * gearMasterBoost
                            * GlobalGain * _stBalancerDriveGain * _stTensionerShiftGain);
        }

        private double GetGearShiftGrindOutput(double gearEnvBoost, double gearMasterBoost)
        {
            if (IsDirectTelemetryMode) return 0.0;
            return Clamp01(_gearShiftGrindEnv * gearEnvBoost * GearshiftGain * gearMasterBoost
                            * GlobalGain * _stBalancerDriveGain * _stTensionerShiftGain);
        }

        /// <summary>
        /// Kick channels take a separate kick boost in place of the envelope boost, so forward and
        /// back kicks scale apart from the shift body.
        /// </summary>
        private double GetGearShiftFwdKickOutput(double gearKickBoost, double gearMasterBoost)
        {
            if (IsDirectTelemetryMode) return 0.0;
            return Clamp01(_gearShiftFwdKick * gearKickBoost * GearshiftGain
                            * gearMasterBoost * GlobalGain
                            * _stBalancerDriveGain * _stTensionerShiftGain);
        }

        private double GetGearShiftBackKickOutput(double gearKickBoost, double gearMasterBoost)
        {
            if (IsDirectTelemetryMode) return 0.0;
            return Clamp01(_gearShiftBackKick * gearKickBoost * GearshiftGain
                            * gearMasterBoost * GlobalGain
                            * _stBalancerDriveGain * _stTensionerShiftGain);
        }

        /// <summary>
        /// Flushes and disposes each debug writer, ignoring errors so one failing writer does not
        /// stop the others from closing. Clears the field so a later open starts from a null
        /// writer.
        /// </summary>
        private void CloseDebugLogWriters()
        {
            if (_debugWriter != null)
            {
                try { _debugWriter.Flush(); _debugWriter.Dispose(); }
                catch { }
                _debugWriter = null;
            }
            if (_debugJsonWriter != null)
            {
                try { _debugJsonWriter.Flush(); _debugJsonWriter.Dispose(); }
                catch { }
                _debugJsonWriter = null;
            }
            // Header and line-count state reset with the writer, so any writer opened later begins
            // fresh.
            _debugHeaderWritten = false;
            _debugLogLineCount = 0;
        }

        private void CloseSlipLogWriter()
        {
            if (_slipLogWriter != null)
            {
                try { _slipLogWriter.Flush(); _slipLogWriter.Dispose(); }
                catch { }
                _slipLogWriter = null;
            }
            _slipLogHeaderWritten = false;
            _slipLogLineCount = 0;
        }

        private void CloseSuspensionLogWriter()
        {
            if (_suspLogWriter != null)
            {
                try { _suspLogWriter.Flush(); _suspLogWriter.Dispose(); }
                catch { }
                _suspLogWriter = null;
            }
            _suspLogHeaderWritten = false;
            _suspLogLineCount = 0;
        }

        private void CloseReplayLogWriter()
        {
            if (_replayLogWriter != null)
            {
                try { _replayLogWriter.Flush(); _replayLogWriter.Dispose(); }
                catch { }
                _replayLogWriter = null;
            }
            _replayLogHeaderWritten = false;
            _replayLogLineCount = 0;
        }

        /// <summary>
        /// Closes every diagnostic log in turn; each close method swallows its own flush and
        /// dispose errors.
        /// </summary>
        private void CloseAllLogWriters()
        {
            CloseDebugLogWriters();
            CloseSlipLogWriter();
            CloseSuspensionLogWriter();
            CloseReplayLogWriter();
        }

        /// <summary>
        /// Flushes only on positive multiples of DiagnosticLogFlushEveryLines. For a constant N,
        /// lines N, 2N and so on trigger a flush. Null writers and non-positive counts do nothing.
        /// </summary>
        private static void FlushDiagnosticWriterPeriodically(StreamWriter writer, int lineCount)
        {
            if (writer == null) { return; }
            if (lineCount <= 0) { return; }
            if (lineCount % DiagnosticLogFlushEveryLines != 0) { return; }
            try { writer.Flush(); }
            catch { }
        }

        public void End(PluginManager pluginManager)
        {
            // Drops the settings control reference before shutdown work.
            _settingsControl = null;

            // Flush final settings state so options survive a plugin
            // reload within the same SimHub session.
            try
            {
                // Global settings are saved first; per-game settings follow only when a game id
                // that is not blank is known.
                SaveGlobalSettings(CaptureCurrentGlobalSettings());
                if (!string.IsNullOrWhiteSpace(_currentGameId))
                {
                    SavePerGameSettings(_currentGameId, CaptureCurrentPerGameSettings());
                }
            }
            catch { }

            // Writers close after settings are saved, and the hotkey is released last.
            CloseAllLogWriters();

            TryUnregisterHotkey();
        }
    }
}
