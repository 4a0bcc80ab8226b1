/*
 * Drives EvlerenCoreEngine.Step with hand-built input frames and checks which subsystems run, the
 * values they produce and the cues they emit. It then tests the cue pipeline piece by piece. The
 * mapper turns codec and powertrain values into cue envelopes, the serializer writes those
 * envelopes as JSON, and the emission policy decides which repeated cues pass. Step takes the
 * state by ref, so one state value carries history between calls and is marked initialised by the
 * first.
 */
using System.Linq;
using EVLEREN.Core.Mcp4h;
using EVLEREN.Core.Models;
using EVLEREN.Core.Runtime;
using Xunit;

namespace EVLEREN.Core.Tests
{
    public class RuntimeAndCueTests
    {
        [Fact]
        public void RuntimeRunsCodecAndFlaggedSubsystemsAndBuildsCues()
        {
            var engine = new EvlerenCoreEngine();
            var state = new EvlerenCoreState();
            var input = new EvlerenCoreInputFrame
            {
                HasRoadFeelInputs = true,
                RoadFeel = new RoadFeelInputs { SpeedKmh = 160, BaseToneSpeedKmh = 20, FullToneSpeedKmh = 160 },
                HasStTensionerInputs = true,
                EmitMcp4hCues = true,
                SourceId = "t",
                TimestampUnixMs = 42,
            };
            // Only subsystems whose Has flag is set run, so road feel is reported and suspension
            // is not. At 160 km/h, equal to the full-tone speed, the front road feel comes out at
            // 0.45.
            EvlerenCoreOutputFrame o = engine.Step(in input, ref state);
            Assert.True(state.Initialized);
            Assert.True(o.HasRoadFeel);
            Assert.False(o.HasSuspension);
            Assert.Equal(0.45, o.RoadFeel.Front, 6);
            // Each cue id is joined by @ to the input timestamp, and road feel yields a front and
            // a rear cue in that order.
            Assert.Equal(new[] { "evleren.roadfeel.front@42", "evleren.roadfeel.rear@42" }, o.Mcp4hCues.Select(c => c.CueId + "@" + c.TimestampUnixMs));
        }

        [Fact]
        public void RuntimeRunsCodecOnTelemetryAndChassisLoadIntoDebug()
        {
            var engine = new EvlerenCoreEngine();
            var state = new EvlerenCoreState();
            var input = new EvlerenCoreInputFrame
            {
                Telemetry = new TelemetryFrame { SpeedKmh = 100, Brake = 1, SlipFL = 0.4, AssistAbsActiveLevelKnown = true, AssistAbsActiveLevel = 1 },
                HasChassisLoadInputs = true,
                ChassisLoad = new ChassisLoadInputs { DeltaTimeSeconds = 1.0 / 60, DirectAccelerationKnown = true, DirectSway = 3 },
                HasPowertrainInputs = true,
                Powertrain = new PowertrainInputs { DeltaTimeSeconds = 1.0 / 60, RpmNorm = 0.5, RpmKnown = true, Throttle = 1, SpeedNorm = 0.5, Gear = 3, GearKnown = true, LoadFL = 1, LoadFR = 1, LoadRL = 1, LoadRR = 1 },
            };
            // The codec runs from the Telemetry frame without any Has flag for it. Full brake at
            // 100 km/h gives 0.0165 front brake feel, while ABS level and raw front slip pass
            // straight into debug fields.
            EvlerenCoreOutputFrame o = engine.Step(in input, ref state);
            Assert.Equal(0.0165, o.Codec.BrakeFeelFront, 6);
            Assert.Equal(1.0, o.Codec.AbsDebugAbsActive);
            Assert.Equal(0.4, o.Codec.TyreSlipDebugFrontRaw, 6);
            // Positive direct sway with a known acceleration shows up as a known chassis load
            // leaning fully right in the debug fields.
            Assert.Equal(1.0, o.Codec.ChassisLoadDebugKnown);
            Assert.Equal(1.0, o.Codec.ChassisLoadDebugRight);
            Assert.True(o.HasChassisLoad);
            // Half rpm, full throttle, third gear and equal corner loads give 0.466516 front
            // engine intensity, and the gear is copied into codec debug.
            Assert.Equal(0.466516, o.Powertrain.EngineFrontIntensity, 6);
            Assert.Equal(3.0, o.Codec.PowertrainDebugGear);
            // Without EmitMcp4hCues the cue list is null, not empty. Building cues from an empty
            // output frame gives an empty list.
            Assert.Null(o.Mcp4hCues);
            Assert.Empty(engine.BuildMcp4hCues(new EvlerenCoreOutputFrame(), null, 0));
        }

        [Fact]
        public void CuesWithoutATimestampTakeTheCurrentTime()
        {
            // The unset timestamp is 0, and the cues must then carry the current Unix time in ms.
            // The test accepts anything within a minute after a reading taken before stepping.
            long before = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var input = new EvlerenCoreInputFrame
            {
                HasRoadFeelInputs = true,
                RoadFeel = new RoadFeelInputs { SpeedKmh = 160, BaseToneSpeedKmh = 20, FullToneSpeedKmh = 160 },
                EmitMcp4hCues = true,
            };
            var state = new EvlerenCoreState();
            EvlerenCoreOutputFrame o = new EvlerenCoreEngine().Step(in input, ref state);
            Assert.All(o.Mcp4hCues, c => Assert.InRange(c.TimestampUnixMs, before, before + 60000));
        }

        [Fact]
        public void MapperMakesOneCueAChannelAboveTheFloor()
        {
            // A brake texture value of 0.5 gives exactly one front cue with priority 55 and notice
            // severity; a NaN value gives none.
            var cues = Mcp4hCueMapper.FromCodecFrame(new CodecFrame { BrakeFeelFront = 0.5 }, null, 1700000000000);
            Mcp4hCueEnvelope cue = Assert.Single(cues);
            Assert.Equal("evleren.brake.texture.front", cue.Type);
            Assert.Equal("front", cue.Target);
            Assert.Equal(55, cue.Priority);
            Assert.Equal("notice", cue.SeverityLevel);
            Assert.Equal("brake.front", cue.Attention.Merge.Key);
            Assert.Equal("evleren.core", cue.Source);
            Assert.Empty(Mcp4hCueMapper.FromCodecFrame(new CodecFrame { BrakeFeelFront = double.NaN }, null, 1));
            Assert.Equal(24, Mcp4hCueMapper.GetCoveredCueTypes().Length);

            var list = new System.Collections.Generic.List<Mcp4hCueEnvelope>();
            // Rev limiter and gear grind each add a cue. The 2.0 envelope is clamped to a value of
            // 1.0, and both cues are critical.
            Mcp4hCueMapper.AppendPowertrainCues(list, new PowertrainOutputs { RevLimiterEnv = 2.0, GearShiftGrindEnv = 0.5 }, null, 1);
            Assert.Equal(2, list.Count);
            Assert.Equal(1.0, list[0].Value);
            Assert.All(list, c => Assert.Equal("critical", c.SeverityLevel));
        }

        [Fact]
        public void SerializerWritesTheCueAsJson()
        {
            // The expected string fixes field order, snake_case keys, the id and ts derived from
            // the timestamp, and the nested attention, modalities, data and provenance blocks. Any
            // change to the output format breaks this assertion.
            var cue = Mcp4hCueMapper.FromCodecFrame(new CodecFrame { BrakeFeelFront = 0.5 }, null, 1700000000000)[0];
            Assert.Equal(
                "{\"id\":\"evleren.brake.texture.front@1700000000000\",\"ts\":\"2023-11-14T22:13:20.0000000Z\",\"type\":\"evleren.brake.texture.front\",\"label\":\"Brake texture front\",\"severity\":\"notice\",\"priority\":55,\"confidence\":1,\"attention\":{\"cooldown_ms\":180,\"dedupe_window_ms\":360,\"merge\":{\"key\":\"brake.front\",\"strategy\":\"avg\",\"window_ms\":360}},\"modalities\":{\"preferred\":[\"haptic\"],\"allowed\":[\"haptic\"],\"params\":{\"haptic\":{\"pattern\":\"brake_texture\",\"intensity\":0.5,\"duration_ms\":180,\"channel\":\"front\"},\"text\":{\"short\":\"Brake texture front\",\"long\":\"Brake bite/modulation texture on the front axle.\",\"style\":\"neutral\"}}},\"data\":{\"domain\":\"sim_haptics\",\"lane\":\"brake\",\"target\":\"front\",\"intent\":\"brake_texture\",\"value\":0.5,\"severity\":0.5},\"provenance\":{\"source\":\"evleren.core\",\"model\":\"EVLEREN.Core\",\"trace_id\":\"evleren.brake.texture.front\"}}",
                Mcp4hCueJsonSerializer.SerializeCue(cue));
            // A null cue becomes the JSON literal null, while null entries in an array are
            // skipped, leaving [].
            Assert.Equal("null", Mcp4hCueJsonSerializer.SerializeCue(null));
            Assert.Equal("[]", Mcp4hCueJsonSerializer.SerializeCueArray(new Mcp4hCueEnvelope[] { null }));
        }

        [Fact]
        public void EmissionPolicyThrottlesRepeatsAndKeepsAHeartbeat()
        {
            // The policy keeps state across calls, so one instance must see the whole sequence.
            var policy = new Mcp4hCueEmissionPolicy();
            Mcp4hCueEnvelope At(long ts, double value) =>
                Mcp4hCueMapper.FromCodecFrame(new CodecFrame { BrakeFeelFront = value }, null, ts)[0];
            const long t0 = 1700000000000;
            // The same value 10 ms later is suppressed, and 600 ms later it passes again. A jump
            // to 0.9 passes, while a 0.03 value is held back even after a long gap.
            Assert.True(policy.ShouldEmit(At(t0, 0.5)));
            Assert.False(policy.ShouldEmit(At(t0 + 10, 0.5)));
            Assert.True(policy.ShouldEmit(At(t0 + 600, 0.5)));
            Assert.True(policy.ShouldEmit(At(t0 + 800, 0.9)));
            Assert.False(policy.ShouldEmit(At(t0 + 2000, 0.03)));
        }
    }
}
