/*
 * Holds the plugin's long-lived state (telemetry engines and normalizers, user-tunable gains, FOV,
 * AutoStart, demo, license and update fields) and the static helpers that read SimHub telemetry.
 * Most readers turn a TelemetrySignalId into candidate property names through
 * TelemetryCandidateCatalog. They try each name in order with PluginManager.GetPropertyValue,
 * swallow exceptions, and fall back to 0 or NaN. Assist-level helpers map 0..1, percent and
 * per-mille scales onto 0..1. UpdateSlipForAxle keeps its adaptive state in ref variables the
 * caller owns between frames. The update check downloads a manifest on a background task, scans it
 * with a small string parser and writes the results into properties.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Threading.Tasks;
using SimHub.Plugins;

using EVLEREN.Core.Codec;
using EVLEREN.Core.Models;
using EVLEREN.Core.Setup;
using EVLEREN.Core.Telemetry;

namespace EVLEREN
{
    public partial class EVLERENPlugin : IPlugin, IDataPlugin, IWPFSettings, INotifyPropertyChanged
    {
        /// <summary>
        /// One instance of each normalizer and engine lives as long as the plugin, so any state
        /// they keep carries over from one telemetry frame to the next.
        /// </summary>
        private readonly AssistStateNormalizer _coreAssistStateNormalizer = new AssistStateNormalizer();
        private readonly TyreSlipNormalizer _coreTyreSlipNormalizer = new TyreSlipNormalizer();
        private readonly AbsLockEngine _coreBrakeEngine = new AbsLockEngine();
        private readonly SuspensionEngine _suspensionEngine = new SuspensionEngine();
        private readonly SuspensionMotionNormalizer _coreSuspensionMotionNormalizer = new SuspensionMotionNormalizer();
        private readonly TyreStackEngine _coreTyreStackEngine = new TyreStackEngine();
        private readonly RoadFeelInputNormalizer _coreRoadFeelInputNormalizer = new RoadFeelInputNormalizer();
        private readonly ChassisLoadNormalizer _coreChassisLoadNormalizer = new ChassisLoadNormalizer();
        private readonly ChassisLoadEngine _coreChassisLoadEngine = new ChassisLoadEngine();
        private readonly RoadFeelEngine _roadFeelEngine = new RoadFeelEngine();
        private readonly PowertrainEngine _powertrainEngine = new PowertrainEngine();
        /// <summary>
        /// Starts at DateTime.MinValue, the same not-yet-set marker used by the other UTC
        /// timestamps in this class.
        /// </summary>
        private DateTime _powertrainLastStepUtc = DateTime.MinValue;
        private readonly StTensionerEngine _stTensionerEngine = new StTensionerEngine();
        private readonly StAdaptiveEngine _stAdaptiveEngine = new StAdaptiveEngine();
        /// <summary>
        /// Not readonly, unlike the adaptive engine beside it, so the whole state object can be
        /// swapped for a new one.
        /// </summary>
        private StAdaptiveState _stAdaptiveState = new StAdaptiveState();

        // Demo state
        private DateTime _demoActiveUntilUtc = DateTime.MinValue;
        private DateTime _demoNextEligibleUtc = DateTime.MinValue;
        private DateTime _demoLastSeenUtc = DateTime.MinValue;
        private DateTime _demoStatusTextNextUiUtc = DateTime.MinValue;

        // License state
        private string _licenseKey = "";
        private DateTime _licenseValidUntilUtc = DateTime.MinValue;
        private DateTime _licenseLastCheckedUtc = DateTime.MinValue;
        private string _licenseStatusText = "Unlicensed";
        private string _licensedProductName = "";
        private string _licensedVariantName = "";
        private string _licensedInstanceId = "";

        // Update check state
        private string _updateStatus = "Not checked";
        private string _latestVersion = "1.1.7";
        private string _channelStatus = "Release";

        // Modeled control scales
        public double GlobalGain { get; set; } = 1.0;

        // Chassis road-feel tuning
        public double RoadFeelGain { get; set; } = 1.0;
        /// <summary>
        /// These defaults of 20 and 160 km/h are repeated in _factoryDefaults; when a default
        /// changes, keep both places in step.
        /// </summary>
        public double RoadFeelBaseToneSpeedKmh { get; set; } = 20.0;
        public double RoadFeelFullToneSpeedKmh { get; set; } = 160.0;

        // Socket split-tuning gains.
        public double SuspensionImpactGain { get; set; } = 1.0;
        public double SuspensionVibrationGain { get; set; } = 1.0;
        public double EngineTyresGain { get; set; } = 1.0;
        public double BrakeFeelGain { get; set; } = 1.0;
        public double ABSGain { get; set; } = 1.0;
        public double TCGain { get; set; } = 1.0;
        // Tyre-authority socket gains.
        public double ClutchFreeGain { get; set; } = 1.0;
        public double GearshiftGain { get; set; } = 1.0;

        // Chassis-Load authority gain.
        public double ChassisLoadGain { get; set; } = 1.0;

        // ST Tensioner — hierarchy layer.
        public bool STTensionerEnabled { get; set; } = true;          // master enable (true = ST Tensioner runs, default on for fresh installs)
        public double STTensionerDuckAmount { get; set; } = 0.4;      // how hard the quieter source gets pulled down (0 = no pull-down, 1 = full mute)
        public double STTensionerTextureFloor { get; set; } = 0.3;    // minimum level the ducked source retains — "texture survives" principle
        public double STTensionerDuckReleaseMs { get; set; } = 220.0; // ms the duck relaxes back when one source stops being dominant
        public double STTensionerMasterIntensity { get; set; } = 1.15; // 0–2 control level, 1.15 = MASTER default. How hard the hierarchy applies.
        public double STTensionerHeroPromote { get; set; } = 0.35;     // how strongly a background layer wearing a hero cue promotes itself (engine + road).
        public double STTensionerWeightShift { get; set; } = 1.25;    // per-class hierarchy weight: Shift = "always wins" (MASTER default).
        public double STTensionerWeightImpact { get; set; } = 1.0;    // per-class hierarchy weight: Impact.
        public double STTensionerWeightET { get; set; } = 1.0;        // per-class hierarchy weight: ET (Engine Tyres). 1.0 = MASTER default.
        public double STTensionerWeightBrake { get; set; } = 0.75;    // per-class hierarchy weight: Brake-Feel (lowest contender). 0.75 = MASTER default.
        // Suspension Impact.
        public double SuspImpactPunch { get; set; } = 1.0;
        public double SuspImpactBurnoutBoost { get; set; } = 1.0;
        public double SuspImpactStaticPedalFilter { get; set; } = 1.0;
        // Suspension Vibration.
        public double SuspVibrationPunch { get; set; } = 1.0;
        public double SuspVibrationMinSpeedKmh { get; set; } = 5.0; // speed deadband above which Vibration contributes

        // Tyre Scrub & Grip Recovery layer.
        public double TyreScrubSensitivity { get; set; } = 1.0;
        public double TyreScrubThrottleBleed { get; set; } = 1.0;
        public double TyreScrubMinSpeedKmh { get; set; } = 7.0;   // speed deadband below which the Scrub/Grip layer contributes nothing
        public double ETBlend { get; set; } = 1.0;                // contribution of ET to the final drive wheels

        // ET contribution from throttle input.
        public double ETThrottleInfluence { get; set; } = 1.0;

        // ST Balancer — per-car slip/suspension retune. 1.0 = no change.
        public double STBalancerStrength { get; set; } = 1.0;

        // ST Learner — per-car envelope speed. 1.0 = no change.
        public double STLearnerStrength { get; set; } = 1.0;

        // Optional: blends wheel-based proxies into slip / saturation when enabled.
        public bool UseTCProxySignals { get; set; } = true;

        // Short capture window (seconds).
        public double BaselineCaptureSeconds { get; set; } = 20.0;

        // One-line summary of the captured baseline.
        public string BaselineMixStatus { get; private set; } = "Baseline: none captured";

        // Optional user-entered metric property names (SimHub props) that represent lateral slip.
        // Example: DataCorePlugin.GameData.AccG_X
        // Comma/semicolon/newline/tab separated. May be empty.
        public string CustomSlipProperties { get; set; } = string.Empty;

        // Optional user-entered metric property names (SimHub props) that represent tyre/suspension travel.
        // Per-wheel properties are detected by name (FL/FR/RL/RR etc.); others are read as global.
        // e.g. DataCorePlugin.GameData.SuspensionTravel
        public string CustomSuspensionProperties { get; set; } = string.Empty;

        /// <summary>
        /// Times of the last global and per-game settings saves, both DateTime.MinValue until first
        /// set.
        /// </summary>
        private DateTime _lastGlobalSaveUtc = DateTime.MinValue;
        private DateTime _lastPerGameSaveUtc = DateTime.MinValue;

        /// <summary>
        /// Internal Balancer and Learner gains, each starting at 1.0; unlike the public strength
        /// properties, nothing outside the class can set them.
        /// </summary>
        private double _stBalancerSuspGain = 1.0;
        private double _stLearnerSlipGain = 1.0;
        private double _stLearnerETGain = 1.0;
        private double _stBalancerScrubBalanceGain = 1.0;
        private double _stBalancerETBalanceGain = 1.0;
        private double _stBalancerRoadGain = 1.0;
        private double _stBalancerBrakeGain = 1.0;
        private double _stBalancerABSGain = 1.0;
        private double _stBalancerTCGain = 1.0;
        private double _stBalancerDriveGain = 1.0;

        private readonly RigSetupPulseBus _setupPulseBus = new RigSetupPulseBus();
        /// <summary>
        /// Dedicated lock object kept beside the setup-pulse export refresh deadline and name list.
        /// </summary>
        private readonly object _setupPulseExportRefreshLock = new object();
        private DateTime _setupPulseExportRefreshUntilUtc = DateTime.MinValue;
        /// <summary>
        /// Starts as an empty array rather than null, so code that loops over the names needs no
        /// null check.
        /// </summary>
        private string[] _setupPulseExportPropertyNames = new string[0];

        private double _slipAutoScale = 1.0;

        private DateTime _chassisLoadLastStepUtc = DateTime.MinValue;

        private string _currentGameId = "";

        // ---------- FOV (Field of View) state ----------
        public bool FovUseAutoDetect { get; set; } = true;
        public double FovDiagonalInches { get; set; } = 27.0;
        public string FovAspectPreset { get; set; } = "16:9"; // 16:9 | 16:10 | 4:3
        public double FovDistanceCm { get; set; } = 70.0;
        public int FovCurveRadiusMm { get; set; } = 1000; // 0 = flat
        public double FovTripleAngleDeg { get; set; } = 60.0;
        public double FovTripleDiagonalInches { get; set; } = 27.0;
        public int FovTripleCurveRadiusMm { get; set; } = 1000; // 0 = flat triples

        // The result of the last compute (human-readable)
        public string FovStatus { get; private set; } = "Not computed yet.";

        // Game profile read-out
        public string FovGameId { get; private set; } = "UnknownGame";
        public string FovGameFovType { get; private set; } = "Unknown";  // "Horizontal" | "Vertical" | "Unknown"
        public string FovGameAdvice { get; private set; } = "";          // e.g. "Set game FOV = 66" or "Horizontal = 66"

        public string FovGameMappingStatus { get; private set; } = "No map loaded";

        // Optional: per-game map (id -> (type, advice))
        private readonly Dictionary<string, (string type, string advice)> _fovGameMap
            = new Dictionary<string, (string type, string advice)>(StringComparer.OrdinalIgnoreCase);

        // ---------- AutoStart (apps/scripts) ----------
        public string AutoStartMappingStatus { get; private set; } = "AutoStart: not loaded";
        /// <summary>
        /// ObservableCollection raises CollectionChanged, so WPF controls bound to this list update
        /// when games are added or removed.
        /// </summary>
        public ObservableCollection<string> AutoStartKnownGames { get; private set; } = new ObservableCollection<string>();
        private string _autoStartSelectedGameId = "*";

        // Editable rows shown in the AutoStart tab.
        public ObservableCollection<AutoStartRow> AutoStartRows { get; private set; } = new ObservableCollection<AutoStartRow>();

        // Per-game AutoStart entries and the processes launched from them.
        private readonly Dictionary<string, List<AutoStartEntry>> _autoStartMap
            = new Dictionary<string, List<AutoStartEntry>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Each launched Process is stored next to the game id and entry that started it, so a
        /// running process can be traced back to its configuration.
        /// </summary>
        private readonly List<(string gameId, AutoStartEntry entry, Process proc)> _autoStartLaunched
            = new List<(string, AutoStartEntry, Process)>();

        /// <summary>
        /// Empty on purpose: every field and property is set by its initialiser, and those run
        /// before this body.
        /// </summary>
        public EVLERENPlugin()
        {
        }

        private static readonly TimeSpan DemoBoostCooldown = TimeSpan.FromHours(24);
        private static readonly TimeSpan DemoClockRollbackLock = TimeSpan.FromHours(48);

        /// <summary>
        /// Static, so every plugin instance shares this one snapshot; STTensionerEnabled is held as
        /// a number here, with 1.0 standing for the property's default of true.
        /// </summary>
        private static readonly PerGameSettingsSnapshot _factoryDefaults = new PerGameSettingsSnapshot
        {
            GlobalGain = 1.0,
            RoadFeelGain = 1.0,
            RoadFeelBaseToneSpeedKmh = 20.0,
            RoadFeelFullToneSpeedKmh = 160.0,
            SuspensionImpactGain = 1.0,
            SuspensionVibrationGain = 1.0,
            EngineTyresGain = 1.0,
            BrakeFeelGain = 1.0,
            ABSGain = 1.0,
            TCGain = 1.0,
            ClutchFreeGain = 1.0,
            GearshiftGain = 1.0,
            ChassisLoadGain = 1.0,
            STTensionerEnabled = 1.0,
            STTensionerDuckAmount = 0.4,
            STTensionerTextureFloor = 0.3,
            STTensionerDuckReleaseMs = 220.0,
            STTensionerMasterIntensity = 1.15,
            STTensionerHeroPromote = 0.35,
            STTensionerWeightET = 1.0,
            STTensionerWeightShift = 1.25,
            STTensionerWeightImpact = 1.0,
            STTensionerWeightBrake = 0.75,
            SuspImpactPunch = 1.0,
            SuspImpactBurnoutBoost = 1.0,
            SuspImpactStaticPedalFilter = 1.0,
            SuspVibrationPunch = 1.0,
            SuspVibrationMinSpeedKmh = 5.0,
            TyreScrubSensitivity = 1.0,
            TyreScrubThrottleBleed = 1.0,
            TyreScrubMinSpeedKmh = 7.0,
            ETBlend = 1.0,
            STBalancerStrength = 1.0,
            STLearnerStrength = 1.0,
            UseTCProxySignals = true
        };

        /// <summary>
        /// Field-only container for settings that are not per game: debug and logging switches, the
        /// AutoStart switch and the FOV screen geometry.
        /// </summary>
        private class GlobalSettingsSnapshot
        {
            public bool DebugMode;
            public bool TyreSlipLogging;
            public bool SuspensionLogging;
            public bool ReplayLogging;
            public bool AutoStartEnabled;
            public bool FovUseAutoDetect;
            public double FovDiagonalInches;
            public string FovAspectPreset;
            public double FovDistanceCm;
            public bool FovIsCurved;
            public int FovCurveRadiusMm;
            public bool FovIsTriples;
            public double FovTripleAngleDeg;
            public double FovTripleDiagonalInches;
            public int FovTripleCurveRadiusMm;
            public double FovBezelGapMm;
        }

        /// <summary>
        /// No NaN handling: NaN fails both comparisons and is returned unchanged. Example:
        /// ClampRange(5, 0, 2) gives 2.
        /// </summary>
        private static double ClampRange(double v, double min, double max)
        {
            if (v < min) return min;
            if (v > max) return max;
            return v;
        }

        /// <summary>
        /// Linear map onto 0..1; for example value 90 with min 20 and max 160 gives 70/140 = 0.5.
        /// NaN, infinity and an empty or inverted range all give 0 instead of dividing by zero.
        /// </summary>
        private static double NormalizeRange(double value, double min, double max)
        {
            if (double.IsNaN(value) || double.IsInfinity(value)) return 0.0;
            if (max <= min) return 0.0;
            return Clamp01((value - min) / (max - min));
        }

        /// <summary>
        /// Hermite curve 3t² − 2t³, flat at both edges. With edges 0..10, x = 2.5 gives t = 0.25
        /// and a result of 0.15625, and x = 5 gives 0.5.
        /// </summary>
        private static double SmoothStep(double edge0, double edge1, double x)
        {
            // Equal or inverted edges collapse into a hard step at edge1.
            if (edge1 <= edge0)
                return x >= edge1 ? 1.0 : 0.0;

            double t = Clamp01((x - edge0) / (edge1 - edge0));
            return t * t * (3.0 - 2.0 * t);
        }

        /// <summary>
        /// One exponential-smoothing step: alpha 0.25 from 0 toward 1 gives 0.25, and each further
        /// call closes 25% of the gap that remains. Alpha at or below 0 holds the previous value;
        /// alpha at or above 1 jumps to the target.
        /// </summary>
        private static double Smooth(double previous, double target, double alpha)
        {
            if (alpha <= 0.0) return previous;
            if (alpha >= 1.0) return target;
            return previous + (target - previous) * alpha;
        }

        // Wheel overspeed relative to the car, normalised to 0..1 (0.8 = full slip).
        private static double ComputeSlipFromWheel(double wheelSpeedMs, double carSpeedMs)
        {
            double carSpeed = Math.Abs(carSpeedMs);
            double wheelSpeed = Math.Abs(wheelSpeedMs);
            // Both speeds near standstill: there is no meaningful slip, so report none.
            if (carSpeed < 0.5 && wheelSpeed < 0.5) return 0.0;

            double ratio;
            // While the car moves, overspeed is relative to car speed. Near standstill the raw m/s
            // difference is used instead, which avoids dividing by almost zero, so a wheel turning
            // at 0.8 m/s over a stopped car already reads full slip.
            if (carSpeed > 0.5)
                ratio = (wheelSpeed - carSpeed) / carSpeed;
            else
                ratio = wheelSpeed - carSpeed;

            // A wheel at or below car speed, such as under braking, gives zero; only overspeed
            // counts here.
            if (ratio <= 0.0) return 0.0;

            // Example: car 20 m/s and wheel 28 m/s give a ratio of 0.4, and 0.4 / 0.8 = 0.5 slip.
            double slip = ratio / 0.8;
            if (slip < 0) slip = 0;
            if (slip > 1) slip = 1;
            return slip;
        }

        // Slip from the difference between contact-patch and ground velocities (both axes).
        private static double ComputePatchGroundSlip(PluginManager pm,
            TelemetrySignalId longitudinalPatchSignal, TelemetrySignalId longitudinalGroundSignal,
            TelemetrySignalId lateralPatchSignal, TelemetrySignalId lateralGroundSignal)
        {
            // A zero read counts as a missing signal, because ReadFirstNonZeroDouble returns 0.0
            // when no candidate gives a non-zero value.
            double longPatch = ReadFirstNonZeroDouble(pm, 1e-6, longitudinalPatchSignal);
            double longGround = ReadFirstNonZeroDouble(pm, 1e-6, longitudinalGroundSignal);
            double latPatch = ReadFirstNonZeroDouble(pm, 1e-6, lateralPatchSignal);
            double latGround = ReadFirstNonZeroDouble(pm, 1e-6, lateralGroundSignal);

            // An axis counts only when both its patch and ground velocities were read, so a
            // missing side cannot pass itself off as the whole velocity difference.
            double longDelta = (Math.Abs(longPatch) > 1e-6 && Math.Abs(longGround) > 1e-6) ? Math.Abs(longPatch - longGround) : 0.0;
            double latDelta = (Math.Abs(latPatch) > 1e-6 && Math.Abs(latGround) > 1e-6) ? Math.Abs(latPatch - latGround) : 0.0;

            // Magnitude of the two-axis difference divided by 8 and capped at 1; for example
            // deltas of 3 and 4 give 5 / 8 = 0.625.
            return Clamp01(Math.Sqrt(longDelta * longDelta + latDelta * latDelta) / 8.0);
        }

        // Slip from a grip-fraction signal (1 = full grip). Out-of-range values are ignored.
        private static double ComputeGripFractionSlip(PluginManager pm, TelemetrySignalId signal)
        {
            double grip = ReadFirstNonZeroDouble(pm, 1e-6, signal);
            if (double.IsNaN(grip) || double.IsInfinity(grip)) return 0.0;

            grip = Math.Abs(grip);
            // A zero read means the signal was absent. Magnitudes above 1.5 are not treated as a
            // fraction, so both cases report no slip.
            if (grip <= 0.001) return 0.0;
            if (grip > 1.5) return 0.0;
            // Slip is the grip lost: grip 0.85 gives 0.15, and grip 1.2 clamps to 0.
            return Clamp01(1.0 - grip);
        }

        /// <summary>
        /// Callers never get null: a missing property, a null value or any exception gives an empty
        /// string. Invariant culture keeps the decimal separator as '.'.
        /// </summary>
        private static string ReadString(PluginManager pm, string name)
        {
            try
            {
                object value = pm.GetPropertyValue(name);
                if (value == null) return string.Empty;
                return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns the fallback when the property is missing, is not IConvertible or fails to
        /// convert; a numeric string value is parsed.
        /// </summary>
        private static double ReadDouble(PluginManager pm, string name, double fallback = 0.0)
        {
            try
            {
                object value = pm.GetPropertyValue(name);
                if (value is IConvertible) return Convert.ToDouble(value);
            }
            catch { }
            return fallback;
        }

        /// <summary>
        /// known separates a signal that was never found from ABS that is simply off;
        /// ReadFirstDoubleOrNaN returns NaN when no candidate resolves, and that leaves known
        /// false.
        /// </summary>
        private static double ReadAntiLockBrakesActiveLevel(PluginManager pm, out bool known, out bool active)
        {
            known = false;
            active = false;

            double raw = ReadFirstDoubleOrNaN(pm, TelemetrySignalId.AbsActiveLevel);
            if (double.IsNaN(raw) || double.IsInfinity(raw))
                return 0.0;

            known = true;
            double v = Math.Abs(raw);
            double level;
            // Scale bands go by magnitude: up to 1.5 is a fraction (1.2 clamps to 1), up to 150 is
            // a percent (37 becomes 0.37), and up to 1500 is per-mille (600 becomes 0.6).
            if (v <= 1.5)
                level = Clamp01(v);                 // normal 0..1
            else if (v <= 150.0)
                level = Clamp01(v / 100.0);         // percent-style
            else if (v <= 1500.0)
                level = Clamp01(v / 1000.0);        // some games expose 0..1000 style values
            else
                level = 1.0;                        // conservative fallback
            // Tiny levels do not count as active: 0.005 returns a level of 0.005 with active
            // false.
            active = level > 0.01;
            return level;
        }

        /// <summary>
        /// Returned raw and unscaled, unlike the active level above; known is true only when a
        /// candidate resolved to a finite number.
        /// </summary>
        private static double ReadAntiLockBrakesEnabledLevel(PluginManager pm, out bool known)
        {
            known = false;

            double raw = ReadFirstDoubleOrNaN(pm, TelemetrySignalId.AbsEnabledLevel);
            if (double.IsNaN(raw) || double.IsInfinity(raw))
                return 0.0;

            known = true;
            return raw;
        }

        /// <summary>
        /// Same contract as the ABS enabled reader: the raw value is returned, and known is false
        /// on NaN, infinity or no resolved candidate.
        /// </summary>
        private static double ReadTractionControlEnabledLevel(PluginManager pm, out bool known)
        {
            known = false;

            double raw = ReadFirstDoubleOrNaN(pm, TelemetrySignalId.TcEnabledLevel);
            if (double.IsNaN(raw) || double.IsInfinity(raw))
                return 0.0;

            known = true;
            return raw;
        }

        /// <summary>
        /// Same magnitude bands as the ABS reader, applied to absolute values: 0.4 stays 0.4, 75
        /// becomes 0.75, 400 becomes 0.4, 5000 becomes 1, and 3 becomes 0.03.
        /// </summary>
        private static double NormaliseAssistLevelForHost(double v)
        {
            if (double.IsNaN(v) || double.IsInfinity(v))
                return 0.0;

            v = Math.Abs(v);

            if (v <= 1.5)
                return Clamp01(v);      // normal 0..1
            if (v <= 150.0)
                return Clamp01(v / 100.0); // percent-style
            if (v <= 1500.0)
                return Clamp01(v / 1000.0); // 0..1000 style, e.g. gtr2_tc_lvl
            return 1.0;                 // conservative clamp for unknown bigger scales
        }

        private static double ReadFirstDoubleOrNaN(PluginManager pm, TelemetrySignalId signal)
        {
            return ReadFirstDoubleOrNaN(pm, TelemetryCandidateCatalog.Get(signal));
        }

        /// <summary>
        /// The first candidate that converts wins, even when it is zero. A candidate that throws,
        /// for example a non-numeric string, is skipped. NaN comes back only when every candidate
        /// fails or none is IConvertible.
        /// </summary>
        private static double ReadFirstDoubleOrNaN(PluginManager pm, params string[] names)
        {
            string[] list = names;
            foreach (string n in list)
            {
                try
                {
                    object v = pm.GetPropertyValue(n);
                    if (v is IConvertible) return Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture);
                }
                catch { }
            }
            return double.NaN;
        }

        /// <summary>
        /// Built on ReadFirstDouble, so an absent proxy reads as 0 rather than NaN and gives a
        /// level of 0.
        /// </summary>
        private static double ReadTCProxy(PluginManager pm)
        {
            // Names vary by game; we try several common candidates.
            double v = ReadFirstDouble(pm, TelemetrySignalId.TcProxyLevel);
            if (double.IsNaN(v) || double.IsInfinity(v)) return 0.0;

            // Normalize to 0..1 (some games use 0..100 or 0..1000)
            v = Math.Abs(v);
            // Same scale bands as NormaliseAssistLevelForHost: 0.3 stays 0.3, 30 becomes 0.3, and
            // 300 becomes 0.3.
            if (v <= 1.5) return Clamp01(v);
            if (v <= 150.0) return Clamp01(v / 100.0);
            if (v <= 1500.0) return Clamp01(v / 1000.0);
            return 1.0;
        }

        private static double ReadFirstNonZeroDouble(SimHub.Plugins.PluginManager pm, double epsilon, TelemetrySignalId signal)
        {
            return ReadFirstNonZeroDouble(pm, epsilon, TelemetryCandidateCatalog.Get(signal));
        }

        // Some games expose a placeholder 0.0 for a signal at times.
        // This reader keeps trying until it finds a non-zero (abs > epsilon).
        private static double ReadFirstNonZeroDouble(PluginManager pm, double epsilon, params string[] names)
        {
            foreach (var name in names)
            {
                try
                {
                    var sp = pm.GetPropertyValue(name);
                    if (sp is IConvertible)
                    {
                        double v = Convert.ToDouble(sp);
                        if (!double.IsNaN(v) && !double.IsInfinity(v) && Math.Abs(v) > epsilon)
                            return v;
                    }
                }
                catch { }
            }
            return 0.0;
        }

        // Reads the first available double from a list of candidate property names.
        // Unlike ReadFirstNonZeroDouble, this preserves legitimate zero values.
        private static double ReadFirstDouble(PluginManager pm, TelemetrySignalId signal)
        {
            return ReadFirstDouble(pm, TelemetryCandidateCatalog.Get(signal));
        }

        /// <summary>
        /// Stops at the first convertible candidate even if it reads zero; only exceptions or
        /// non-IConvertible values move on to the next name. Returns 0.0 when none resolve.
        /// </summary>
        private static double ReadFirstDouble(PluginManager pm, params string[] names)
        {
            foreach (var name in names)
            {
                try
                {
                    var sp = pm.GetPropertyValue(name);
                    if (sp is IConvertible)
                    {
                        double v = Convert.ToDouble(sp);
                        return v;
                    }
                }
                catch { }
            }
            return 0.0;
        }

        // Splits a free-form property list (comma / semicolon / line-break / tab separated) and routes
        // each token into per-wheel or global buckets according to the supplied validator.
        // Tokens without the "DataCorePlugin." prefix get it added.
        // Per-wheel detection is best-effort by name substring (FL/FR/RL/RR / frontleft / rearright etc.).
        // Tokens that fail validation are silently dropped.
        private static void ParseWheelPropertyList(string raw, Func<string, bool> validator,
            out List<string> global, out List<string> fl, out List<string> fr, out List<string> rl, out List<string> rr)
        {
            global = new List<string>();
            fl = new List<string>();
            fr = new List<string>();
            rl = new List<string>();
            rr = new List<string>();
            // All five lists are created before the empty check, so callers always get non-null
            // lists, empty ones for blank input.
            if (string.IsNullOrWhiteSpace(raw)) return;

            // Both '\r' and '\n' are separators so CRLF text splits cleanly; RemoveEmptyEntries
            // drops the blank entries between them.
            char[] seps = new char[] { ',', ';', '\n', '\r', '\t' };
            string[] tokens = raw.Split(seps, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < tokens.Length; i++)
            {
                string t = tokens[i].Trim();
                if (t.Length == 0) continue;
                // The prefix check ignores case, so "GameData.AccG_X" becomes
                // "DataCorePlugin.GameData.AccG_X" while "datacoreplugin.X" is kept as written.
                if (!t.StartsWith("DataCorePlugin.", StringComparison.OrdinalIgnoreCase))
                    t = "DataCorePlugin." + t;

                // The validator sees the prefixed name, so the checks in the catalog apply to the
                // full property path.
                if (!validator(t)) continue;

                int idx = GuessWheelIndex(t);
                switch (idx)
                {
                    case 0: AddUnique(fl, t); break;
                    case 1: AddUnique(fr, t); break;
                    case 2: AddUnique(rl, t); break;
                    case 3: AddUnique(rr, t); break;
                    default: AddUnique(global, t); break;
                }
            }
        }

        /// <summary>
        /// Checks run in the order FL, FR, RL, RR and the first match wins. Example:
        /// "DataCorePlugin.GameData.TyreTemperatureFL" lowercases to a name ending in "fl" and
        /// gives 0, and "Wheel_RR_Speed" contains "_rr" and gives 3; no match gives -1, which the
        /// parser sends to the global list.
        /// </summary>
        private static int GuessWheelIndex(string name)
        {
            string n = name.ToLowerInvariant();
            if (n.Contains("frontleft") || n.Contains("front_left") || n.Contains("front.left")) return 0;
            if (n.EndsWith("fl") || n.Contains("_fl") || n.Contains(".fl")) return 0;
            if (n.Contains("frontright") || n.Contains("front_right") || n.Contains("front.right")) return 1;
            if (n.EndsWith("fr") || n.Contains("_fr") || n.Contains(".fr")) return 1;
            if (n.Contains("rearleft") || n.Contains("rear_left") || n.Contains("rear.left")) return 2;
            if (n.EndsWith("rl") || n.Contains("_rl") || n.Contains(".rl")) return 2;
            if (n.Contains("rearright") || n.Contains("rear_right") || n.Contains("rear.right")) return 3;
            if (n.EndsWith("rr") || n.Contains("_rr") || n.Contains(".rr")) return 3;
            return -1;
        }

        /// <summary>
        /// Linear scan that ignores case: a name already present in any casing is not added again,
        /// and the first spelling stays.
        /// </summary>
        private static void AddUnique(List<string> list, string value)
        {
            for (int i = 0; i < list.Count; i++)
                if (string.Equals(list[i], value, StringComparison.OrdinalIgnoreCase)) return;
            list.Add(value);
        }

        private static bool IsSlipLikeProperty(string name)
        {
            return TelemetryCandidateCatalog.IsSlipLikePropertyName(name);
        }

        private static bool IsSuspensionLikeProperty(string name)
        {
            return TelemetryCandidateCatalog.IsSuspensionLikePropertyName(name);
        }

        // Keeps a non-zero current value; otherwise tries the per-wheel properties first and
        // falls back to the global properties when those come back zero or are not configured.
        private static double ReadCustomWheelFallback(PluginManager pm, List<string> perWheel, List<string> global, double currentValue)
        {
            // Example: currentValue 0, per-wheel names reading 0 and a global name reading 0.12
            // return 0.12. With no lists configured, or all reads below 1e-6, the original
            // currentValue is returned.
            if (Math.Abs(currentValue) > 1e-5) return currentValue;

            double anyBucket = 0;
            bool anyResolved = false;
            if (perWheel != null && perWheel.Count > 0)
            {
                anyBucket = ReadFirstDouble(pm, perWheel.ToArray());
                anyResolved = true;
            }
            if (!anyResolved || Math.Abs(anyBucket) < 1e-6)
            {
                if (global != null && global.Count > 0)
                {
                    anyBucket = ReadFirstDouble(pm, global.ToArray());
                    anyResolved = true;
                }
            }
            return anyResolved && Math.Abs(anyBucket) >= 1e-6 ? anyBucket : currentValue;
        }

        private static double Max4(double a, double b, double c, double d)
        {
            double m = a;
            if (b > m) m = b;
            if (c > m) m = c;
            if (d > m) m = d;
            return m;
        }

        /// <summary>
        /// All adaptive state (base, max envelope, env, drive, last spin, jitter) lives in the
        /// caller's ref variables, so each axle needs its own set kept between frames; env and
        /// drive end up in 0..1.
        /// </summary>
        private static void UpdateSlipForAxle(
            double spin,
            ref double baseSlip,
            ref double maxSlip,
            ref double env,
            ref double drive,
            ref double lastSpin,
            ref double jitter,
            bool thisAxleDominant,
            bool otherAxleDominant,
            bool isBurnout,
            double rpmNorm,
            double throttle)
        {
            if (spin < 0) spin = 0;

            double delta = Math.Abs(spin - lastSpin);
            lastSpin = spin;

            // jitter is the smoothed frame-to-frame change in spin; an alpha of 0.9 makes it
            // follow the latest change almost at once.
            double jitterAlpha = 0.9;
            jitter = Smooth(jitter, delta, jitterAlpha);

            // derivGain is 1 for steady spin and falls as spin gets noisy, for example jitter 0.1
            // gives 0.5; every smoothing alpha below shrinks with it, so noisy input moves the
            // state more slowly.
            double derivGain = 1.0 / (1.0 + 10.0 * jitter);
            derivGain = Clamp01(derivGain);

            // Very slow base drift
            double baseAlpha = 0.001 + 0.004 * derivGain;
            // The first call, or any call after the base has fallen to zero, seeds the base
            // straight from the current spin instead of drifting up from zero.
            if (baseSlip <= 0.0)
                baseSlip = spin;
            else
                baseSlip = baseSlip * (1.0 - baseAlpha) + spin * baseAlpha;

            // Prevent base runaway from numeric instability or spikes
            double baseMax = spin * 1.5;
            // Capping the base at 1.5 times the current spin makes it drop at once when spin
            // falls, instead of waiting for the slow drift.
            if (baseSlip > baseMax) baseSlip = baseMax;

            // Max envelope
            if (maxSlip <= baseSlip)
                maxSlip = baseSlip * 1.3;

            double target = spin;

            // Spin within 5% of the base lets the envelope decay by 0.1% per call; higher spin
            // pulls it toward spin at a rate of 0.02 to 0.2 per call.
            if (target < baseSlip * 1.05)
            {
                maxSlip = maxSlip * 0.999;
            }
            else
            {
                double maxUpAlpha = 0.02 + 0.18 * derivGain;
                maxSlip = maxSlip * (1.0 - maxUpAlpha) + target * maxUpAlpha;
            }

            // A floor of 1.2 times the base keeps the normalising span clearly positive.
            if (maxSlip < baseSlip * 1.2)
                maxSlip = baseSlip * 1.2;

            // Normalised slip from base to max
            double low = baseSlip * 0.9;
            double span = maxSlip - low;
            if (span < 1e-6) span = 1e-6;

            // Example: base 1.0 and max 1.5 give low 0.9 and span 0.6; spin 1.2 gives raw 0.5, and
            // the smoothstep leaves 0.5.
            double raw = (spin - low) / span;
            if (raw < 0) raw = 0;
            if (raw > 1) raw = 1;

            double smoothRaw = raw * raw * (3 - 2 * raw);

            // Envelope smoothing
            double envAlpha = 0.3 + 0.4 * derivGain;
            double envDecay = 0.995;

            env = env * (1.0 - envAlpha) + smoothRaw * envAlpha;
            // The decay of 0.995 per call means constant input settles just below its target: with
            // alpha 0.7 and target 1, env levels off near 0.993.
            env = env * envDecay;
            if (env < 0) env = 0;
            if (env > 1) env = 1;

            // Drive envelope
            double driveTarget = env;

            // Small boost for dominant axle
            if (thisAxleDominant && !otherAxleDominant)
                driveTarget *= 1.1;

            // Small boost while burning out
            if (isBurnout)
                driveTarget *= 1.15;

            driveTarget = Clamp01(driveTarget);

            double driveAlpha = 0.35 + 0.4 * derivGain;
            double driveDecay = 0.997;

            drive = drive * (1.0 - driveAlpha) + driveTarget * driveAlpha;
            drive = drive * driveDecay;

            // The 0.9 power lifts mid values slightly, 0.5 becoming about 0.536; the result is
            // stored back, so the next call smooths from the lifted value.
            double finalDrive = Math.Pow(drive, 0.9);
            if (finalDrive < 0) finalDrive = 0;
            if (finalDrive > 1) finalDrive = 1;

            drive = finalDrive; // Store smoothed drive back
        }

        private void TryStartUpdateCheck()
        {
            try
            {
                // The status is set at once on the calling thread; the download and every property
                // write after it happen on a thread-pool task.
                UpdateStatus = "Checking for updates…";

                Task.Run(() =>
                {
                    try
                    {
                        using (var wc = new System.Net.WebClient())
                        {
                            wc.Headers.Add("User-Agent", "EVLEREN");
                            string json = wc.DownloadString(UpdateManifestUrl);

                            // A missing field falls back to the build's own values; with the build
                            // version as latest, the comparison gives 0 and no update is reported.
                            var latest = ExtractStringField(json, "version") ?? BuildVersion;
                            var channel = ExtractStringField(json, "channel") ?? BuildChannel;
                            var notes = ExtractStringField(json, "releaseNotesUrl");
                            bool archived = ExtractBoolField(json, "archived") ?? false;

                            LatestVersion = latest;
                            ReleaseNotesUrl = notes;
                            ChannelStatus = channel;
                            IsArchived = archived;

                            // A positive result means the manifest version is newer than this
                            // build; the archived flag only changes the wording of the message.
                            int cmp = CompareVersionsSafe(latest, BuildVersion);
                            if (archived)
                            {
                                if (cmp > 0)
                                {
                                    UpdateAvailable = true;
                                    UpdateStatus = $"New version {latest} available (this build is archived).";
                                }
                                else
                                {
                                    UpdateAvailable = false;
                                    UpdateStatus = "This build is archived; consider updating.";
                                }
                            }
                            else
                            {
                                if (cmp > 0)
                                {
                                    UpdateAvailable = true;
                                    UpdateStatus = $"New version {latest} available.";
                                }
                                else
                                {
                                    UpdateAvailable = false;
                                    UpdateStatus = "Up to date.";
                                }
                            }
                        }
                    }
                    catch
                    {
                        // Any failure inside the task, whether network or parsing, clears
                        // UpdateAvailable and reports the check as failed.
                        UpdateAvailable = false;
                        UpdateStatus = "Update check failed (offline?).";
                    }
                });
            }
            catch
            {
                // Reached only when the task could not be started; the background failures are
                // handled inside the task.
                UpdateStatus = "Update check skipped.";
            }
        }

        /// <summary>
        /// Numeric part-by-part comparison in which missing or non-numeric parts count as 0: "1.2"
        /// against "1.2.0" gives 0, "1.10" against "1.9" gives 1, and "2-beta" parses as 0. A blank
        /// input on either side counts as equal.
        /// </summary>
        private static int CompareVersionsSafe(string a, string b)
        {
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return 0;

            var pa = a.Split('.');
            var pb = b.Split('.');

            int len = Math.Max(pa.Length, pb.Length);
            for (int i = 0; i < len; i++)
            {
                int na = (i < pa.Length && int.TryParse(pa[i], out var xa)) ? xa : 0;
                int nb = (i < pb.Length && int.TryParse(pb[i], out var xb)) ? xb : 0;

                if (na < nb) return -1;
                if (na > nb) return 1;
            }
            return 0;
        }

        private static string ExtractStringField(string json, string fieldName)
        {
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(fieldName))
                return null;

            // Matches the first occurrence of the quoted name anywhere in the text, ignoring case,
            // whatever object it sits in.
            string needle = "\"" + fieldName + "\"";
            int idx = json.IndexOf(needle, StringComparison.OrdinalIgnoreCase);
            if (idx < 0) return null;

            // Move to the ':'
            idx = json.IndexOf(':', idx);
            if (idx < 0) return null;
            idx++; // skip ':'

            // Skip whitespace
            while (idx < json.Length && char.IsWhiteSpace(json[idx])) idx++;

            // A quoted value ends at the next quote; an unquoted one, such as true in "archived":
            // true, ends at a comma, a closing brace or a line break.
            bool quoted = (idx < json.Length && json[idx] == '"');
            if (quoted) idx++;

            int start = idx;
            while (idx < json.Length)
            {
                char c = json[idx];
                if (quoted)
                {
                    if (c == '"') break;
                }
                else
                {
                    if (c == ',' || c == '}' || c == '\n' || c == '\r') break;
                }
                idx++;
            }

            // The final trims strip surrounding whitespace and stray quotes. The result can be an
            // empty string; null comes back only when the name or its colon is not found.
            return json.Substring(start, idx - start).Trim().Trim('"');
        }

        private static bool? ExtractBoolField(string json, string fieldName)
        {
            string v = ExtractStringField(json, fieldName);
            if (string.IsNullOrWhiteSpace(v)) return null;
            // bool.TryParse ignores case, so "True" and "false" both parse; any other text gives
            // null, which the update check turns into false.
            if (bool.TryParse(v, out bool b)) return b;
            return null;
        }
    }
}
