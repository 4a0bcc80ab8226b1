/*
 * Runs one telemetry frame through the haptics pipeline: the codec engine always steps, and the
 * suspension, powertrain, road-feel, chassis-load and String Theory adaptive and tensioner stages
 * run only when their Has flags are set in the input. The normalizers and engines belong to this
 * instance, while per-stage filter state lives in the caller's EvlerenCoreState, passed by ref so
 * it carries over between calls. Several stages write normalized debug values into the codec frame
 * before it is stored on the output. When requested, MCP4H cues are built last from the finished
 * output.
 */
using System;
using System.Collections.Generic;
using EVLEREN.Core.Codec;
using EVLEREN.Core.Mcp4h;
using EVLEREN.Core.Models;

namespace EVLEREN.Core.Runtime
{
    public sealed class EvlerenCoreEngine
    {
        private CodecEngine _codecEngine = new CodecEngine();
        private SuspensionMotionNormalizer _suspensionMotion = new SuspensionMotionNormalizer();
        private readonly SuspensionEngine _suspensionEngine = new SuspensionEngine();
        private PowertrainClutchNormalizer _powertrainClutch = new PowertrainClutchNormalizer();
        private readonly PowertrainEngine _powertrainEngine = new PowertrainEngine();
        private readonly RoadFeelInputNormalizer _roadFeelInput = new RoadFeelInputNormalizer();
        private readonly RoadFeelEngine _roadFeelEngine = new RoadFeelEngine();
        private readonly ChassisLoadNormalizer _chassisLoad = new ChassisLoadNormalizer();
        private readonly ChassisLoadEngine _chassisLoadEngine = new ChassisLoadEngine();
        private readonly StAdaptiveEngine _stAdaptiveEngine = new StAdaptiveEngine();
        private readonly StTensionerEngine _stTensionerEngine = new StTensionerEngine();

        /// <summary>
        /// On a state that is not yet initialized, this resets it before any stage reads it.
        /// </summary>
        public EvlerenCoreOutputFrame Step(in EvlerenCoreInputFrame input, ref EvlerenCoreState state)
        {
            if (!state.Initialized)
                state.Reset();

            var result = new EvlerenCoreOutputFrame();
            var codecFrame = new CodecFrame();

            // The codec runs first and always, so codec cues exist even when no optional inputs
            // are present; later stages only add fields to the same frame.
            _codecEngine.Step(input.Telemetry, ref codecFrame);

            if (input.HasSuspensionInputs)
            {
                // Suspension debug values go into the codec frame, while the suspension engine
                // steps from the raw inputs, not from those debug values.
                _suspensionMotion.WriteDebug(input.Suspension, ref codecFrame);
                result.Suspension = _suspensionEngine.Step(input.Suspension, ref state.Suspension);
                result.HasSuspension = true;
            }

            if (input.HasPowertrainInputs)
            {
                // Both Normalize and the engine read the raw powertrain input; the normalized
                // frame feeds only the debug output and the codec fields.
                result.PowertrainDebug = _powertrainClutch.Normalize(input.Powertrain);
                WritePowertrainDebugToCodec(result.PowertrainDebug, ref codecFrame);

                result.Powertrain = _powertrainEngine.Step(input.Powertrain, ref state.Powertrain);
                result.HasPowertrain = true;
            }

            if (input.HasRoadFeelInputs)
            {
                result.RoadFeelDebug = _roadFeelInput.Normalize(input.RoadFeel);
                WriteRoadFeelDebugToCodec(result.RoadFeelDebug, ref codecFrame);

                result.RoadFeel = _roadFeelEngine.Step(input.RoadFeel, ref state.RoadFeel);
                result.HasRoadFeel = true;
            }

            if (input.HasChassisLoadInputs)
            {
                // Unlike the other stages, the chassis engine consumes the normalized frame plus
                // the input's delta time, so normalization must come first; its result is then
                // copied back into the codec frame.
                result.ChassisLoadDebug = _chassisLoad.Normalize(input.ChassisLoad);
                ChassisLoadNormalizer.WriteDebug(result.ChassisLoadDebug, ref codecFrame);
                result.HasChassisLoadDebug = true;

                result.ChassisLoad = _chassisLoadEngine.Step(
                    result.ChassisLoadDebug,
                    input.ChassisLoad.DeltaTimeSeconds,
                    ref state.ChassisLoad);
                WriteChassisLoadToCodec(result.ChassisLoad, ref codecFrame);
                result.HasChassisLoad = true;
            }

            // Adaptive output has no cue mapping, so it appears only in the result.
            if (input.HasStAdaptiveInputs)
            {
                result.StAdaptive = _stAdaptiveEngine.Step(input.StAdaptive, ref state.StAdaptive);
                result.HasStAdaptive = true;
            }

            if (input.HasStTensionerInputs)
            {
                result.StTensioner = _stTensionerEngine.Step(input.StTensioner, ref state.StTensioner);
                result.HasStTensioner = true;
            }

            // Assigned only after every stage has written into the frame, so the output carries
            // all debug and chassis-load fields.
            result.Codec = codecFrame;

            // Cues are built from result, so each optional cue group follows the Has flags set
            // above.
            if (input.EmitMcp4hCues)
            {
                result.Mcp4hCues = BuildMcp4hCues(
                    result,
                    input.SourceId,
                    ResolveTimestampUnixMs(input.TimestampUnixMs));
            }

            return result;
        }

        /// <summary>
        /// Clears the caller's state and replaces the codec engine and the suspension and
        /// powertrain normalizers with new instances. It then resets those normalizers and the
        /// chassis-load normalizer, and resets the chassis and suspension engines against their
        /// parts of the cleared state. The other engines keep their instances.
        /// </summary>
        public void Reset(ref EvlerenCoreState state)
        {
            state.Reset();
            _codecEngine = new CodecEngine();
            _suspensionMotion = new SuspensionMotionNormalizer();
            _powertrainClutch = new PowertrainClutchNormalizer();
            _powertrainClutch.Reset();
            _suspensionMotion.Reset();
            _chassisLoad.Reset();
            _chassisLoadEngine.Reset(ref state.ChassisLoad);
            _suspensionEngine.Reset(ref state.Suspension);
        }

        /// <summary>
        /// Codec cues are always added; suspension, powertrain, road-feel and tensioner cues follow
        /// in that order when their Has flags are set, and chassis-load and adaptive outputs
        /// produce no cues.
        /// </summary>
        public IList<Mcp4hCueEnvelope> BuildMcp4hCues(
            in EvlerenCoreOutputFrame output,
            string sourceId,
            long timestampUnixMs)
        {
            var cues = new List<Mcp4hCueEnvelope>();
            Mcp4hCueMapper.AppendCodecCues(cues, output.Codec, sourceId, timestampUnixMs);

            if (output.HasSuspension)
                Mcp4hCueMapper.AppendSuspensionCues(cues, output.Suspension, sourceId, timestampUnixMs);

            if (output.HasPowertrain)
                Mcp4hCueMapper.AppendPowertrainCues(cues, output.Powertrain, sourceId, timestampUnixMs);

            if (output.HasRoadFeel)
                Mcp4hCueMapper.AppendRoadFeelCues(cues, output.RoadFeel, sourceId, timestampUnixMs);

            if (output.HasStTensioner)
                Mcp4hCueMapper.AppendTensionerCues(cues, output.StTensioner, sourceId, timestampUnixMs);

            return cues;
        }

        /// <summary>
        /// A zero or negative timestamp is treated as missing and replaced by the current UTC time,
        /// so 0 becomes the current Unix milliseconds; positive values pass through unchanged.
        /// </summary>
        private static long ResolveTimestampUnixMs(long timestampUnixMs)
        {
            if (timestampUnixMs > 0)
                return timestampUnixMs;

            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// Copies chassis-load results field by field into codec slots, so they travel with the
        /// codec frame.
        /// </summary>
        private static void WriteChassisLoadToCodec(in ChassisLoadOutputs frame, ref CodecFrame output)
        {
            output.ChassisLoadIntensity = frame.Intensity;
            output.ChassisLoadFrontIntensity = frame.FrontIntensity;
            output.ChassisLoadRearIntensity = frame.RearIntensity;
            output.ChassisLoadLeftIntensity = frame.LeftIntensity;
            output.ChassisLoadRightIntensity = frame.RightIntensity;
            output.ChassisLoadTensionPhase = frame.TensionPhase;
            output.ChassisLoadFrequencyHz = frame.FrequencyHz;
        }

        /// <summary>
        /// Copies the normalized road-feel frame into the codec frame's debug slots, one field at a
        /// time.
        /// </summary>
        private static void WriteRoadFeelDebugToCodec(in RoadFeelInputFrame frame, ref CodecFrame output)
        {
            output.RoadFeelDebugMovementGate = frame.MovementGate;
            output.RoadFeelDebugSpeedPhase = frame.SpeedPhase;
            output.RoadFeelDebugShapedSpeedPhase = frame.ShapedSpeedPhase;
            output.RoadFeelDebugBodyMotion = frame.BodyMotion;
            output.RoadFeelDebugSuspTextureFront = frame.SuspensionTextureFront;
            output.RoadFeelDebugSuspTextureRear = frame.SuspensionTextureRear;
            output.RoadFeelDebugSlipGrainFront = frame.SlipGrainFront;
            output.RoadFeelDebugSlipGrainRear = frame.SlipGrainRear;
            output.RoadFeelDebugTyreShapeFront = frame.TyreShapeFront;
            output.RoadFeelDebugTyreShapeRear = frame.TyreShapeRear;
            output.RoadFeelDebugSurfaceLevel = frame.SurfaceLevel;
            output.RoadFeelDebugSurfaceConfidence = frame.SurfaceConfidence;
            output.RoadFeelDebugSpeedBed = frame.SpeedBed;
            output.RoadFeelDebugPreparedFront = frame.PreparedFront;
            output.RoadFeelDebugPreparedRear = frame.PreparedRear;
            output.RoadFeelDebugSourceConfidenceFront = frame.SourceConfidenceFront;
            output.RoadFeelDebugSourceConfidenceRear = frame.SourceConfidenceRear;
        }

        /// <summary>
        /// Copies the normalized powertrain and clutch frame into the codec frame's debug slots,
        /// one field at a time.
        /// </summary>
        private static void WritePowertrainDebugToCodec(in PowertrainClutchFrame frame, ref CodecFrame output)
        {
            output.PowertrainDebugRpmNorm = frame.RpmNorm;
            output.PowertrainDebugRpmConfidence = frame.RpmConfidence;
            output.PowertrainDebugClutch = frame.Clutch;
            output.PowertrainDebugClutchConfidence = frame.ClutchConfidence;
            output.PowertrainDebugClutchMotion = frame.ClutchMotion;
            output.PowertrainDebugClutchPress = frame.ClutchPress;
            output.PowertrainDebugClutchRelease = frame.ClutchRelease;
            output.PowertrainDebugGear = frame.Gear;
            output.PowertrainDebugGearKnown = frame.GearKnown;
            output.PowertrainDebugGearChanged = frame.GearChanged;
            output.PowertrainDebugGearDirection = frame.GearDirection;
            output.PowertrainDebugClutchSlip = frame.ClutchSlip;
            output.PowertrainDebugClutchSlipConfidence = frame.ClutchSlipConfidence;
            output.PowertrainDebugClutchOverheated = frame.ClutchOverheated;
            output.PowertrainDebugClutchOverheatedKnown = frame.ClutchOverheatedKnown;
            output.PowertrainDebugDrivetrainTransition = frame.DrivetrainTransition;
            output.PowertrainDebugSourceConfidence = frame.SourceConfidence;
        }
    }
}
