/*
 * Turns one frame of codec, suspension, road-feel, powertrain and String Theory tensioner outputs
 * into MCP4H cue envelopes. Each public Append method takes a list the caller owns and adds one
 * cue per channel through AddCue. AddCue clamps the value to 0..1, drops channels at or below
 * 0.0001, and derives the severity level, merge key, dedupe window and haptic parameters from the
 * priority and cooldown it is given. The mapper keeps no per-call state, so Append methods can be
 * called in any order, and cues appear in the list in call order. If the list is null, every
 * Append method returns without doing anything.
 */
using System.Collections.Generic;
using EVLEREN.Core.Models;

namespace EVLEREN.Core.Mcp4h
{
    /// <summary>
    /// Maps per-axle codec and engine outputs onto MCP4H user-facing cues.
    ///
    /// Grouping strategy:
    /// - per-axle values stay per-axle (target=front|rear); vehicle-wide events use target=all,
    /// - cues that share a physical intent (e.g. brake texture present on both axles)
    ///   are emitted as parallel cues at the same priority rather than collapsed,
    /// - nothing is summed across producers.
    /// </summary>
    public static class Mcp4hCueMapper
    {
        // One entry per cue we emit.
        private static readonly string[] CoveredCueTypes =
        {
            // Brake / contact / friction.
            CueBrakeTextureFront,
            CueBrakeTextureRear,
            CueBrakeAbsLockFront,
            CueBrakeAbsLockRear,

            // Traction.
            CueTractionControlFront,
            CueTractionControlRear,

            // Tyre limit / surface grain.
            CueTyreScrubFront,
            CueTyreScrubRear,

            // Engine & tyres composite (per-axle texture bed).
            CueEngineTyresFront,
            CueEngineTyresRear,

            // Suspension oscillation (continuous) and impact (spike).
            CueSuspensionVibrationFront,
            CueSuspensionVibrationRear,
            CueSuspensionImpactFront,
            CueSuspensionImpactRear,

            // Road / carriageway texture.
            CueRoadFeelFront,
            CueRoadFeelRear,

            // Powertrain events.
            CuePowertrainDrivetrainFront,
            CuePowertrainDrivetrainRear,
            CuePowertrainClutchFreewheel,
            CuePowertrainRevLimiter,
            CuePowertrainGearshift,
            CuePowertrainGearGrind,

            // Mix arbitration.
            CueMixerDuckFactor,
            CueMixerHeroComposite
        };

        // Stable cue_type tokens.
        private const string CueBrakeTextureFront = "evleren.brake.texture.front";
        /// <summary>
        /// Each token serves as CueId, Type and provenance TraceId, and each appears in exactly one
        /// AddCue call, so the table above lists all 24 ids the Append methods can produce. The
        /// table can refer to these fields before they are declared because they are compile-time
        /// constants.
        /// </summary>
        private const string CueBrakeTextureRear = "evleren.brake.texture.rear";
        private const string CueBrakeAbsLockFront = "evleren.brake.abs_lock.front";
        private const string CueBrakeAbsLockRear = "evleren.brake.abs_lock.rear";

        private const string CueTractionControlFront = "evleren.traction.control.front";
        private const string CueTractionControlRear = "evleren.traction.control.rear";

        private const string CueTyreScrubFront = "evleren.tyre.scrub.front";
        private const string CueTyreScrubRear = "evleren.tyre.scrub.rear";

        private const string CueEngineTyresFront = "evleren.engine_tyres.front";
        private const string CueEngineTyresRear = "evleren.engine_tyres.rear";

        private const string CueSuspensionVibrationFront = "evleren.suspension.vibration.front";
        private const string CueSuspensionVibrationRear = "evleren.suspension.vibration.rear";

        private const string CueSuspensionImpactFront = "evleren.suspension.impact.front";
        private const string CueSuspensionImpactRear = "evleren.suspension.impact.rear";

        private const string CueRoadFeelFront = "evleren.roadfeel.front";
        private const string CueRoadFeelRear = "evleren.roadfeel.rear";

        private const string CuePowertrainDrivetrainFront = "evleren.powertrain.drivetrain.front";
        private const string CuePowertrainDrivetrainRear = "evleren.powertrain.drivetrain.rear";
        /// <summary>
        /// The clutch, rev-limiter, gearshift and grind ids have no axle suffix because their cues
        /// use target "all".
        /// </summary>
        private const string CuePowertrainClutchFreewheel = "evleren.powertrain.clutch.freewheel";
        private const string CuePowertrainRevLimiter = "evleren.powertrain.rev_limiter";
        private const string CuePowertrainGearshift = "evleren.powertrain.gearshift";
        private const string CuePowertrainGearGrind = "evleren.powertrain.gear_grind";

        /// <summary>
        /// Both mixer ids are fed from String Theory tensioner outputs and are the only cues using
        /// the "latest" merge strategy.
        /// </summary>
        private const string CueMixerDuckFactor = "evleren.mixer.duck_factor";
        private const string CueMixerHeroComposite = "evleren.mixer.hero_composite";

        /// <summary>
        /// Stable list of cue types Core can emit, returned as a copy.
        /// </summary>
        public static string[] GetCoveredCueTypes()
        {
            // Returns a fresh array on every call, so a caller that sorts or overwrites it cannot
            // change the static table that other callers read.
            var copy = new string[CoveredCueTypes.Length];
            System.Array.Copy(CoveredCueTypes, copy, CoveredCueTypes.Length);
            return copy;
        }

        /// <summary>
        /// Wraps AppendCodecCues with a new list; the result is empty when every codec channel is
        /// at or below the 0.0001 floor.
        /// </summary>
        public static IList<Mcp4hCueEnvelope> FromCodecFrame(CodecFrame frame, string source, long timestampUnixMs)
        {
            var cues = new List<Mcp4hCueEnvelope>();
            AppendCodecCues(cues, frame, source, timestampUnixMs);
            return cues;
        }

        /// <summary>
        /// Adds at most ten cues, one per axle for brake texture, ABS/lock, traction, tyre scrub
        /// and engine-and-tyres; each axle value is mapped on its own and nothing is combined
        /// across axles.
        /// </summary>
        public static void AppendCodecCues(
            IList<Mcp4hCueEnvelope> cues,
            CodecFrame frame,
            string source,
            long timestampUnixMs)
        {
            // A null list is treated as nothing to fill, not as an error.
            if (cues == null)
                return;

            // Brake / contact / friction. Front and rear axles each surface their own cue.
            AddCue(cues, CueBrakeTextureFront, "brake", "front", "brake_texture",
                frame.BrakeFeelFront, 55, 180, source, timestampUnixMs,
                "avg", "Brake texture front", "Brake bite/modulation texture on the front axle.", "neutral");
            // Brake texture uses priority 55, which rates "notice" on priority alone, so it rises
            // to "warning" only at a value of 0.62 and to "critical" at 0.86; its avg strategy
            // differs from the max used by the ABS cues.
            AddCue(cues, CueBrakeTextureRear, "brake", "rear", "brake_texture",
                frame.BrakeFeelRear, 55, 180, source, timestampUnixMs,
                "avg", "Brake texture rear", "Brake bite/modulation texture on the rear axle.", "neutral");
            // Priority 92 is at or above 85, so any value that survives the floor, even 0.01, is
            // rated "critical" and may escalate.
            AddCue(cues, CueBrakeAbsLockFront, "brake", "front", "abs_or_lock_warning",
                frame.AbsLockFront, 92, 120, source, timestampUnixMs,
                "max", "ABS/lock front", "Front axle ABS intervention or brake-lock risk.", "urgent");
            AddCue(cues, CueBrakeAbsLockRear, "brake", "rear", "abs_or_lock_warning",
                frame.AbsLockRear, 92, 120, source, timestampUnixMs,
                "max", "ABS/lock rear", "Rear axle ABS intervention or brake-lock risk.", "urgent");

            // Traction.
            AddCue(cues, CueTractionControlFront, "traction", "front", "traction_intervention",
                frame.TcFront, 78, 140, source, timestampUnixMs,
                "max", "Traction control front", "Front traction intervention or traction-transition cue.", "neutral");
            // Priority 78 keeps traction cues at "warning" or higher and allows escalation; the
            // 140 ms cooldown gives a 280 ms dedupe and merge window.
            AddCue(cues, CueTractionControlRear, "traction", "rear", "traction_intervention",
                frame.TcRear, 78, 140, source, timestampUnixMs,
                "max", "Traction control rear", "Rear traction intervention or traction-transition cue.", "neutral");

            // Tyre limit / surface grain.
            AddCue(cues, CueTyreScrubFront, "tyre", "front", "grip_limit_texture",
                frame.TyreScrubFront, 72, 160, source, timestampUnixMs,
                "max", "Tyre scrub front", "Front tyres approaching or crossing the useful grip limit.", "neutral");
            // At priority 72, tyre scrub is a "warning" cue until its value reaches 0.86, when
            // SeverityLevelFor raises it to "critical".
            AddCue(cues, CueTyreScrubRear, "tyre", "rear", "grip_limit_texture",
                frame.TyreScrubRear, 72, 160, source, timestampUnixMs,
                "max", "Tyre scrub rear", "Rear tyres approaching or crossing the useful grip limit.", "neutral");

            // Combined engine + tyre texture (per-axle layered bed).
            AddCue(cues, CueEngineTyresFront, "powertrain", "front", "engine_and_tyres_texture",
                frame.EngineTyresFront, 45, 240, source, timestampUnixMs,
                "avg", "Engine & tyres front", "Combined front load/slip/engine texture.", "neutral");
            // Priority 45 is the lowest that still yields "notice" on its own; the 240 ms cooldown
            // is also used as the haptic duration.
            AddCue(cues, CueEngineTyresRear, "powertrain", "rear", "engine_and_tyres_texture",
                frame.EngineTyresRear, 45, 240, source, timestampUnixMs,
                "avg", "Engine & tyres rear", "Combined rear load/slip/engine texture.", "neutral");
        }

        /// <summary>
        /// Adds at most four cues; BuildMcp4hCues calls it only when output.HasSuspension is set.
        /// </summary>
        public static void AppendSuspensionCues(
            IList<Mcp4hCueEnvelope> cues,
            SuspensionOutputs suspension,
            string source,
            long timestampUnixMs)
        {
            if (cues == null)
                return;

            // Continuous oscillation, medium priority.
            AddCue(cues, CueSuspensionVibrationFront, "suspension", "front", "continuous_oscillation",
                suspension.SuspVibrationFront, 50, 320, source, timestampUnixMs,
                "avg", "Suspension vibration front", "Continuous front suspension oscillation/compression/extension texture.", "neutral");
            // Vibration at priority 50 is "notice" by default and cannot escalate, since
            // escalation needs 70.
            AddCue(cues, CueSuspensionVibrationRear, "suspension", "rear", "continuous_oscillation",
                suspension.SuspVibrationRear, 50, 320, source, timestampUnixMs,
                "avg", "Suspension vibration rear", "Continuous rear suspension oscillation/compression/extension texture.", "neutral");

            // Impact spike. High priority, short cooldown.
            AddCue(cues, CueSuspensionImpactFront, "suspension", "front", "hard_impact_spike",
                suspension.SuspImpactFront, 88, 140, source, timestampUnixMs,
                "max", "Suspension impact front", "Distinct front bottoming-out or hard-hit spike.", "urgent");
            // Impact at priority 88 is always "critical" with escalation allowed; the 140 ms
            // cooldown is shorter than the 320 ms used for the vibration bed.
            AddCue(cues, CueSuspensionImpactRear, "suspension", "rear", "hard_impact_spike",
                suspension.SuspImpactRear, 88, 140, source, timestampUnixMs,
                "max", "Suspension impact rear", "Distinct rear bottoming-out or hard-hit spike.", "urgent");
        }

        /// <summary>
        /// Road feel uses priority 40, below every priority threshold, so its level comes from the
        /// value alone: 0.2 stays "info", 0.5 becomes "notice" and 0.7 becomes "warning".
        /// </summary>
        public static void AppendRoadFeelCues(
            IList<Mcp4hCueEnvelope> cues,
            RoadFeelOutputs road,
            string source,
            long timestampUnixMs)
        {
            if (cues == null)
                return;

            // Its 360 ms cooldown gives a 720 ms dedupe and merge window under the key
            // "road.front".
            AddCue(cues, CueRoadFeelFront, "road", "front", "surface_speed_texture",
                road.Front, 40, 360, source, timestampUnixMs,
                "avg", "Road feel front", "Front road/surface/speed texture bed.", "calm");
            AddCue(cues, CueRoadFeelRear, "road", "rear", "surface_speed_texture",
                road.Rear, 40, 360, source, timestampUnixMs,
                "avg", "Road feel rear", "Rear road/surface/speed texture bed.", "calm");
        }

        /// <summary>
        /// Adds at most six cues: a drivetrain texture for each axle and four vehicle-wide events.
        /// </summary>
        public static void AppendPowertrainCues(
            IList<Mcp4hCueEnvelope> cues,
            PowertrainOutputs powertrain,
            string source,
            long timestampUnixMs)
        {
            if (cues == null)
                return;

            // Drivetrain front shares the merge key "powertrain.front" with the engine-and-tyres
            // front cue, because AddCue builds the key from lane and target only.
            AddCue(cues, CuePowertrainDrivetrainFront, "powertrain", "front", "drivetrain_texture",
                powertrain.DrivetrainFront, 48, 220, source, timestampUnixMs,
                "avg", "Drivetrain front", "Front drivetrain/load-transfer texture.", "neutral");
            AddCue(cues, CuePowertrainDrivetrainRear, "powertrain", "rear", "drivetrain_texture",
                powertrain.DrivetrainRear, 48, 220, source, timestampUnixMs,
                "avg", "Drivetrain rear", "Rear drivetrain/load-transfer texture.", "neutral");

            // Event cues stay target="all" because clutch/limiter/shift are vehicle-wide.
            AddCue(cues, CuePowertrainClutchFreewheel, "powertrain", "all", "clutch_freewheel",
                powertrain.ClutchFreeEnv, 65, 180, source, timestampUnixMs,
                "max", "Clutch freewheel", "Clutch/freewheel transition cue.", "neutral");
            // Priority 78 makes the rev limiter at least "warning" with escalation allowed; its
            // "urgent" style passes through ResolveTextStyle unchanged.
            AddCue(cues, CuePowertrainRevLimiter, "powertrain", "all", "rev_limiter",
                powertrain.RevLimiterEnv, 78, 120, source, timestampUnixMs,
                "max", "Rev limiter", "Engine rev limiter cue.", "urgent");
            // Gearshift at priority 82 stays "warning" unless its value reaches 0.86; clutch
            // freewheel above, at 65, is "notice" and cannot escalate.
            AddCue(cues, CuePowertrainGearshift, "powertrain", "all", "gearshift_event",
                powertrain.GearShiftEnv, 82, 140, source, timestampUnixMs,
                "max", "Gearshift", "Gearshift impact/transition cue.", "neutral");
            // Gear grind at priority 90 is always "critical".
            AddCue(cues, CuePowertrainGearGrind, "powertrain", "all", "gear_grind_warning",
                powertrain.GearShiftGrindEnv, 90, 140, source, timestampUnixMs,
                "max", "Gear grind", "Gear engagement/grind warning cue.", "urgent");
        }

        /// <summary>
        /// Adds at most two arbitration cues with target "all" and long cooldowns of 600 and 500
        /// ms, giving 1200 and 1000 ms dedupe windows.
        /// </summary>
        public static void AppendTensionerCues(
            IList<Mcp4hCueEnvelope> cues,
            StTensionerOutputs tensioner,
            string source,
            long timestampUnixMs)
        {
            if (cues == null)
                return;

            // At priority 35 the duck factor is rated on value alone, so 0.25 is "info" and 0.4 is
            // "notice", and escalation is off.
            AddCue(cues, CueMixerDuckFactor, "arbitration", "all", "mix_ducking",
                tensioner.DuckFactor, 35, 600, source, timestampUnixMs,
                "latest", "ST ducking", "String Theory mixer ducking/composure state.", "calm");
            // Hero composite at priority 60 is "notice" until its value reaches 0.62.
            AddCue(cues, CueMixerHeroComposite, "arbitration", "all", "hero_priority",
                tensioner.HeroCompositeEnv, 60, 500, source, timestampUnixMs,
                "latest", "ST hero priority", "String Theory hero-lane promotion/composite priority.", "neutral");
        }

        /// <summary>
        /// Builds one envelope or none: the value is clamped and floored first, then every derived
        /// field is computed from the clamped value, the priority and the cooldown before the
        /// envelope is added to the end of the list.
        /// </summary>
        private static void AddCue(
            IList<Mcp4hCueEnvelope> cues,
            string cueId,
            string lane,
            string target,
            string intent,
            double value,
            int priority,
            int cooldownMs,
            string source,
            long timestampUnixMs,
            string mergeStrategy,
            string label,
            string longText,
            string textStyle)
        {
            // NaN, infinities and negative values all become 0 and are dropped by the floor below,
            // so a silent channel adds no cue rather than a zero-intensity one; a value of 1.7
            // becomes 1.0.
            var normalized = Clamp01(value);
            if (normalized <= 0.0001)
                return;

            // A null, empty or whitespace source falls back to "evleren.core", the same value the
            // envelope and provenance constructors use.
            var cueSource = string.IsNullOrWhiteSpace(source) ? "evleren.core" : source;
            var severityLevel = SeverityLevelFor(normalized, priority);
            // The merge key is lane plus target, so cues on the same lane and axle share one key;
            // the front brake texture and ABS cues both use "brake.front".
            var domain = lane + "." + target;
            var cueLabel = string.IsNullOrWhiteSpace(label) ? LabelFor(lane, target, intent) : label;
            var resolvedTextStyle = ResolveTextStyle(textStyle, severityLevel);
            var resolvedMergeStrategy = ResolveMergeStrategy(mergeStrategy);

            // The dedupe window is twice the cooldown, so 180 ms gives 360 ms; escalation is
            // allowed only at priority 70 and above.
            var behavior = new Mcp4hCueBehavior
            {
                CooldownMs = cooldownMs,
                DedupeWindowMs = cooldownMs * 2,
                MergeStrategy = resolvedMergeStrategy,
                AllowEscalation = priority >= 70,
                QuietPolicy = "respect_user"
            };

            // The initializer replaces the constructor's default Behavior, Attention, Modalities,
            // Provenance and Data objects, while Protocol, Version, Domain and Modality keep their
            // constructor values; Value and Severity both hold the clamped value.
            var cue = new Mcp4hCueEnvelope
            {
                CueId = cueId,
                Type = cueId,
                Label = cueLabel,
                Lane = lane,
                Target = target,
                Intent = intent,
                Value = normalized,
                Severity = normalized,
                SeverityLevel = severityLevel,
                Confidence = 1.0,
                Priority = priority,
                TimestampUnixMs = timestampUnixMs,
                Source = cueSource,
                Behavior = behavior,
                Attention = new Mcp4hCueAttention
                {
                    CooldownMs = cooldownMs,
                    DedupeWindowMs = cooldownMs * 2,
                    Merge = new Mcp4hCueMerge
                    {
                        Key = domain,
                        Strategy = resolvedMergeStrategy,
                        WindowMs = cooldownMs * 2
                    }
                },
                Modalities = Mcp4hCueModalities.HapticOnly(),
                Provenance = new Mcp4hCueProvenance
                {
                    Source = cueSource,
                    Model = "EVLEREN.Core",
                    TraceId = cueId
                },
                Data = new Mcp4hCueData
                {
                    Domain = "sim_haptics",
                    Lane = lane,
                    Target = target,
                    Intent = intent,
                    Value = normalized,
                    Severity = normalized
                }
            };

            // HapticOnly creates empty params, so the haptic and text fields are filled here; the
            // cooldown doubles as the haptic duration, and the target names the channel.
            cue.Modalities.Params.Haptic.Pattern = intent;
            cue.Modalities.Params.Haptic.Intensity = normalized;
            cue.Modalities.Params.Haptic.DurationMs = cooldownMs;
            cue.Modalities.Params.Haptic.Channel = target;
            cue.Modalities.Params.Text.Short = cueLabel;
            cue.Modalities.Params.Text.Long = longText;
            cue.Modalities.Params.Text.Style = resolvedTextStyle;

            cues.Add(cue);
        }

        /// <summary>
        /// Checks run from highest to lowest, and either priority or value can promote a cue:
        /// priority 55 with value 0.9 is "critical" through its value, and priority 88 with value
        /// 0.05 is "critical" through its priority.
        /// </summary>
        private static string SeverityLevelFor(double value, int priority)
        {
            if (priority >= 85 || value >= 0.86)
                return "critical";
            if (priority >= 70 || value >= 0.62)
                return "warning";
            if (priority >= 45 || value >= 0.30)
                return "notice";
            return "info";
        }

        /// <summary>
        /// Only the three known styles pass through; anything else, including null, becomes
        /// "urgent" for critical cues and "neutral" otherwise.
        /// </summary>
        private static string ResolveTextStyle(string style, string severityLevel)
        {
            if (style == "neutral" || style == "calm" || style == "urgent")
                return style;
            return string.Equals(severityLevel, "critical", System.StringComparison.Ordinal)
                ? "urgent"
                : "neutral";
        }

        /// <summary>
        /// An unknown or null strategy falls back to "max", the same default used by
        /// Mcp4hCueBehavior and Mcp4hCueMerge.
        /// </summary>
        private static string ResolveMergeStrategy(string mergeStrategy)
        {
            if (mergeStrategy == "replace" || mergeStrategy == "max" || mergeStrategy == "sum" ||
                mergeStrategy == "avg" || mergeStrategy == "latest")
            {
                return mergeStrategy;
            }
            return "max";
        }

        /// <summary>
        /// Used only when the caller gives a blank label; for example, lane "road", a blank target
        /// and intent "surface_speed_texture" give "road.all: surface_speed_texture".
        /// </summary>
        private static string LabelFor(string lane, string target, string intent)
        {
            var safeLane = string.IsNullOrWhiteSpace(lane) ? "cue" : lane;
            var safeTarget = string.IsNullOrWhiteSpace(target) ? "all" : target;
            var safeIntent = string.IsNullOrWhiteSpace(intent) ? "activity" : intent;
            return safeLane + "." + safeTarget + ": " + safeIntent;
        }

        /// <summary>
        /// NaN is caught first because every comparison with NaN is false, so it would otherwise
        /// reach the final return unchanged; positive infinity maps to 0 here, not 1.
        /// </summary>
        private static double Clamp01(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
                return 0.0;
            if (value <= 0.0)
                return 0.0;
            if (value >= 1.0)
                return 1.0;
            return value;
        }
    }
}
