/*
 * Reads, writes and applies the plugin's settings files: one global INI of display and logging
 * options, and one INI per game of effect gains and tuning values, all stored as key=value lines.
 * Loading parses a file into a case-insensitive dictionary and builds a snapshot, falling back to
 * a default for each key that is absent or unparsable; applying copies a snapshot onto the live
 * properties through range limits. The per-game cycle is capture (live properties to snapshot),
 * save (snapshot to file), load (file over factory defaults) and apply (snapshot back to
 * properties), and PerGameSettingsEqual compares two snapshots within a small tolerance. The reset
 * methods delete per-game files, reapply factory defaults, record that state as the last saved one
 * and notify bound views. File access in the load, save and reset methods sits inside try blocks
 * whose failures yield null or are ignored.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using SimHub.Plugins;

namespace EVLEREN
{
    public partial class EVLERENPlugin : IPlugin, IDataPlugin, IWPFSettings, INotifyPropertyChanged
    {
        #region Global Settings (INI)
        /// <summary>
        /// Returns null both when the global INI does not exist and when reading or parsing throws,
        /// so a caller cannot tell the two apart; otherwise every snapshot field is filled, from
        /// the file or from the default written beside it.
        /// </summary>
        private static GlobalSettingsSnapshot LoadGlobalSettings()
        {
            try
            {
                var file = GetGlobalSettingsFilePath();
                if (!System.IO.File.Exists(file)) return null;
                var lines = System.IO.File.ReadAllLines(file);
                var inv = System.Globalization.CultureInfo.InvariantCulture;
                // Keys match case-insensitively, so "debugmode=1" still sets DebugMode; when a key
                // appears on several lines the last one wins, because the indexer overwrites
                // earlier entries.
                var dict = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var raw in lines)
                {
                    // The null-conditional Trim tolerates null entries; trimming happens before
                    // the '#' test, so an indented "#" line is still treated as a comment and
                    // skipped.
                    var line = raw?.Trim();
                    if (string.IsNullOrEmpty(line) || line.StartsWith("#")) continue;
                    // A split count of 2 cuts only at the first '=', so "A=B=C" gives key "A" and
                    // value "B=C"; a line with no '=' yields a single part and is dropped.
                    var kv = line.Split(new[] { '=' }, 2);
                    if (kv.Length != 2) continue;
                    dict[kv[0].Trim()] = kv[1].Trim();
                }
                // Booleans accept "1" and "0" as well as anything bool.TryParse reads, such as
                // "true" or "False"; any other text, e.g. "yes", falls back to the given default.
                bool getB(string k, bool def)
                {
                    if (!dict.TryGetValue(k, out var v)) return def;
                    if (string.Equals(v, "1")) return true;
                    if (string.Equals(v, "0")) return false;
                    return bool.TryParse(v, out var b) ? b : def;
                }
                // Parsing uses the invariant culture, so "27.5" reads as 27.5 whatever the
                // machine's locale; an unparsable value returns the default rather than failing
                // the whole load.
                double getD(string k, double def)
                {
                    if (!dict.TryGetValue(k, out var v)) return def;
                    return double.TryParse(v, System.Globalization.NumberStyles.Any, inv, out var d) ? d : def;
                }
                // Same lookup as getD but for whole numbers, used for the curve radii in
                // millimetres.
                int getI(string k, int def)
                {
                    if (!dict.TryGetValue(k, out var v)) return def;
                    return int.TryParse(v, System.Globalization.NumberStyles.Any, inv, out var d) ? d : def;
                }
                // A key that is present but blank or whitespace-only counts as missing, so
                // "FovAspectPreset=" still yields "16:9".
                string getS(string k, string def)
                {
                    if (!dict.TryGetValue(k, out var v)) return def;
                    return string.IsNullOrWhiteSpace(v) ? def : v;
                }
                // The triple-screen diagonal and curve radius default to the single-screen values
                // read from the same file, so a file holding FovDiagonalInches=32 and no
                // FovTripleDiagonalInches gives 32 for both.
                return new GlobalSettingsSnapshot
                {
                    DebugMode = getB("DebugMode", false),
                    TyreSlipLogging = getB("TyreSlipLogging", false),
                    SuspensionLogging = getB("SuspensionLogging", false),
                    ReplayLogging = getB("ReplayLogging", false),
                    AutoStartEnabled = getB("AutoStartEnabled", false),
                    FovUseAutoDetect = getB("FovUseAutoDetect", true),
                    FovDiagonalInches = getD("FovDiagonalInches", 27.0),
                    FovAspectPreset = getS("FovAspectPreset", "16:9"),
                    FovDistanceCm = getD("FovDistanceCm", 70.0),
                    FovIsCurved = getB("FovIsCurved", false),
                    FovCurveRadiusMm = getI("FovCurveRadiusMm", 1000),
                    FovIsTriples = getB("FovIsTriples", false),
                    FovTripleAngleDeg = getD("FovTripleAngleDeg", 60.0),
                    FovTripleDiagonalInches = getD("FovTripleDiagonalInches", getD("FovDiagonalInches", 27.0)),
                    FovTripleCurveRadiusMm = getI("FovTripleCurveRadiusMm", getI("FovCurveRadiusMm", 1000)),
                    FovBezelGapMm = getD("FovBezelGapMm", 0.0),
                };
            }
            catch { return null; }
        }

        /// <summary>
        /// Copies a loaded global snapshot onto the live properties, passing numeric values through
        /// range limits; a null snapshot, such as LoadGlobalSettings returns for a missing file,
        /// leaves every property unchanged.
        /// </summary>
        private void ApplyGlobalSettings(GlobalSettingsSnapshot s)
        {
            if (s == null) return;
            DebugMode = s.DebugMode;
            TyreSlipLogging = s.TyreSlipLogging;
            SuspensionLogging = s.SuspensionLogging;
            ReplayLogging = s.ReplayLogging;
            AutoStartEnabled = s.AutoStartEnabled;
            FovUseAutoDetect = s.FovUseAutoDetect;
            // Diagonal goes to ClampRange with bounds 10 and 80 inches, and viewing distance with
            // 20 and 300 cm.
            FovDiagonalInches = ClampRange(s.FovDiagonalInches, 10.0, 80.0);
            FovAspectPreset = s.FovAspectPreset ?? "16:9";
            FovDistanceCm = ClampRange(s.FovDistanceCm, 20.0, 300.0);
            FovIsCurved = s.FovIsCurved;
            // Radius is bounded in integer arithmetic: 5000 gives Math.Min(3000, 5000) = 3000, and
            // 100 gives Math.Max(300, 100) = 300.
            FovCurveRadiusMm = Math.Max(300, Math.Min(3000, s.FovCurveRadiusMm));
            FovIsTriples = s.FovIsTriples;
            FovTripleAngleDeg = ClampRange(s.FovTripleAngleDeg, 30.0, 80.0);
            // A stored triple diagonal of 0.01 or less is replaced by FovDiagonalInches, which was
            // already assigned and bounded above, so this step must stay after that assignment.
            FovTripleDiagonalInches = ClampRange(
                s.FovTripleDiagonalInches > 0.01 ? s.FovTripleDiagonalInches : FovDiagonalInches,
                10.0, 80.0);
            // A non-positive triple radius falls back to the already bounded FovCurveRadiusMm,
            // then gets the same 300 to 3000 limits; e.g. radius 5000 with triple radius 0 gives
            // 3000 for both.
            FovTripleCurveRadiusMm = Math.Max(300, Math.Min(3000,
                s.FovTripleCurveRadiusMm > 0 ? s.FovTripleCurveRadiusMm : FovCurveRadiusMm));
            FovBezelGapMm = ClampRange(s.FovBezelGapMm, 0.0, 50.0);
            // ComputeFov runs only after every field is set so it sees a consistent set of inputs;
            // any exception it throws is discarded and the applied values stay in place.
            try { ComputeFov(); } catch { }
        }
        #region Per-Game Setting (INI)
        /// <summary>
        /// Builds a snapshot from the current live property values, giving the form that save,
        /// compare and the last-saved record all work with.
        /// </summary>
        private PerGameSettingsSnapshot CaptureCurrentPerGameSettings()
        {
            // STTensionerEnabled is a bool on the plugin but a double in the snapshot, so it is
            // stored as 1.0 or 0.0; ApplyPerGameSettings turns it back with a 0.5 threshold.
            return new PerGameSettingsSnapshot
            {
                GlobalGain = GlobalGain,
                RoadFeelGain = RoadFeelGain,
                RoadFeelBaseToneSpeedKmh = RoadFeelBaseToneSpeedKmh,
                RoadFeelFullToneSpeedKmh = RoadFeelFullToneSpeedKmh,
                SuspensionImpactGain = SuspensionImpactGain,
                SuspensionVibrationGain = SuspensionVibrationGain,
                EngineTyresGain = EngineTyresGain,
                BrakeFeelGain = BrakeFeelGain,
                ABSGain = ABSGain,
                TCGain = TCGain,
                ClutchFreeGain = ClutchFreeGain,
                GearshiftGain = GearshiftGain,
                ChassisLoadGain = ChassisLoadGain,

                STTensionerEnabled = STTensionerEnabled ? 1.0 : 0.0,
                STTensionerDuckAmount = STTensionerDuckAmount,
                STTensionerTextureFloor = STTensionerTextureFloor,
                STTensionerDuckReleaseMs = STTensionerDuckReleaseMs,
                STTensionerMasterIntensity = STTensionerMasterIntensity,
                STTensionerHeroPromote = STTensionerHeroPromote,
                STTensionerWeightET = STTensionerWeightET,
                STTensionerWeightShift = STTensionerWeightShift,
                STTensionerWeightImpact = STTensionerWeightImpact,
                STTensionerWeightBrake = STTensionerWeightBrake,

                SuspImpactPunch = SuspImpactPunch,
                SuspImpactBurnoutBoost = SuspImpactBurnoutBoost,
                SuspImpactStaticPedalFilter = SuspImpactStaticPedalFilter,
                SuspVibrationPunch = SuspVibrationPunch,
                SuspVibrationMinSpeedKmh = SuspVibrationMinSpeedKmh,
                TyreScrubSensitivity = TyreScrubSensitivity,
                TyreScrubThrottleBleed = TyreScrubThrottleBleed,
                TyreScrubMinSpeedKmh = TyreScrubMinSpeedKmh,
                ETBlend = ETBlend,
                STBalancerStrength = STBalancerStrength,
                STLearnerStrength = STLearnerStrength,

                UseTCProxySignals = UseTCProxySignals
            };
        }

        /// <summary>
        /// Pushes a per-game snapshot onto the live properties, each numeric value through
        /// ClampRange with its own bounds; a null snapshot changes nothing.
        /// </summary>
        private void ApplyPerGameSettings(PerGameSettingsSnapshot s)
        {
            if (s == null) return;
            // All effect gains from GlobalGain through ChassisLoadGain share the bounds 0.25 and
            // 2.5.
            GlobalGain = ClampRange(s.GlobalGain, 0.25, 2.5);
            RoadFeelGain = ClampRange(s.RoadFeelGain, 0.25, 2.5);
            RoadFeelBaseToneSpeedKmh = ClampRange(s.RoadFeelBaseToneSpeedKmh, 0.0, 300.0);
            // The lower bound here is the just-assigned base tone speed plus 1, so base must be
            // set first; with base 120 and a saved full tone of 100 the bounds passed are 121 and
            // 400.
            RoadFeelFullToneSpeedKmh = ClampRange(s.RoadFeelFullToneSpeedKmh, RoadFeelBaseToneSpeedKmh + 1.0, 400.0);
            SuspensionImpactGain = ClampRange(s.SuspensionImpactGain, 0.25, 2.5);
            SuspensionVibrationGain = ClampRange(s.SuspensionVibrationGain, 0.25, 2.5);
            EngineTyresGain = ClampRange(s.EngineTyresGain, 0.25, 2.5);
            BrakeFeelGain = ClampRange(s.BrakeFeelGain, 0.25, 2.5);
            ABSGain = ClampRange(s.ABSGain, 0.25, 2.5);
            TCGain = ClampRange(s.TCGain, 0.25, 2.5);
            ClutchFreeGain = ClampRange(s.ClutchFreeGain, 0.25, 2.5);
            GearshiftGain = ClampRange(s.GearshiftGain, 0.25, 2.5);
            ChassisLoadGain = ClampRange(s.ChassisLoadGain, 0.25, 2.5);

            // Any stored value of 0.5 or more enables the tensioner, so 1.0, 0.7 and 2.0 all read
            // as enabled and 0.4 as disabled.
            STTensionerEnabled = s.STTensionerEnabled >= 0.5;
            STTensionerDuckAmount = ClampRange(s.STTensionerDuckAmount, 0.0, 1.0);
            STTensionerTextureFloor = ClampRange(s.STTensionerTextureFloor, 0.0, 1.0);
            // The duck release time is bounded to 80..500 ms, while the four weights below share
            // 0.2..1.5 and hero promote tops out at 0.85.
            STTensionerDuckReleaseMs = ClampRange(s.STTensionerDuckReleaseMs, 80.0, 500.0);
            STTensionerMasterIntensity = ClampRange(s.STTensionerMasterIntensity, 0.5, 2.0);
            STTensionerHeroPromote = ClampRange(s.STTensionerHeroPromote, 0.0, 0.85);
            STTensionerWeightET = ClampRange(s.STTensionerWeightET, 0.2, 1.5);
            STTensionerWeightShift = ClampRange(s.STTensionerWeightShift, 0.2, 1.5);
            STTensionerWeightImpact = ClampRange(s.STTensionerWeightImpact, 0.2, 1.5);
            STTensionerWeightBrake = ClampRange(s.STTensionerWeightBrake, 0.2, 1.5);

            // Punch, burnout boost, scrub sensitivity and ETBlend share 0.5..1.5; the filter,
            // bleed and strength values allow 0..2, and the minimum speeds have their own km/h
            // ceilings.
            SuspImpactPunch = ClampRange(s.SuspImpactPunch, 0.5, 1.5);
            SuspImpactBurnoutBoost = ClampRange(s.SuspImpactBurnoutBoost, 0.5, 1.5);
            SuspImpactStaticPedalFilter = ClampRange(s.SuspImpactStaticPedalFilter, 0.0, 2.0);
            SuspVibrationPunch = ClampRange(s.SuspVibrationPunch, 0.5, 1.5);
            SuspVibrationMinSpeedKmh = ClampRange(s.SuspVibrationMinSpeedKmh, 0.0, 40.0);
            TyreScrubSensitivity = ClampRange(s.TyreScrubSensitivity, 0.5, 1.5);
            TyreScrubThrottleBleed = ClampRange(s.TyreScrubThrottleBleed, 0.0, 2.0);
            TyreScrubMinSpeedKmh = ClampRange(s.TyreScrubMinSpeedKmh, 0.0, 30.0);
            ETBlend = ClampRange(s.ETBlend, 0.5, 1.5);
            STBalancerStrength = ClampRange(s.STBalancerStrength, 0.0, 2.0);
            STLearnerStrength = ClampRange(s.STLearnerStrength, 0.0, 2.0);

            // The TC proxy flag is a bool in the snapshot and is copied without any conversion.
            UseTCProxySignals = s.UseTCProxySignals;
        }

        /// <summary>
        /// Decides whether two per-game snapshots hold the same settings, comparing every double
        /// with AlmostEqual and the proxy flag exactly.
        /// </summary>
        private bool PerGameSettingsEqual(PerGameSettingsSnapshot a, PerGameSettingsSnapshot b)
        {
            // A null on either side, including both null, reports not equal.
            if (a == null || b == null) return false;
            // The 0.0001 tolerance absorbs the four-decimal rounding in saved files: 1.23456 is
            // written as "1.2346", and the reloaded value differs by 0.00004, so it still compares
            // equal.
            return
                AlmostEqual(a.GlobalGain, b.GlobalGain) &&
                AlmostEqual(a.RoadFeelGain, b.RoadFeelGain) &&
                AlmostEqual(a.RoadFeelBaseToneSpeedKmh, b.RoadFeelBaseToneSpeedKmh) &&
                AlmostEqual(a.RoadFeelFullToneSpeedKmh, b.RoadFeelFullToneSpeedKmh) &&
                AlmostEqual(a.SuspensionImpactGain, b.SuspensionImpactGain) &&
                AlmostEqual(a.SuspensionVibrationGain, b.SuspensionVibrationGain) &&
                AlmostEqual(a.EngineTyresGain, b.EngineTyresGain) &&
                AlmostEqual(a.BrakeFeelGain, b.BrakeFeelGain) &&
                AlmostEqual(a.ABSGain, b.ABSGain) &&
                AlmostEqual(a.TCGain, b.TCGain) &&
                AlmostEqual(a.ClutchFreeGain, b.ClutchFreeGain) &&
                AlmostEqual(a.GearshiftGain, b.GearshiftGain) &&
                AlmostEqual(a.ChassisLoadGain, b.ChassisLoadGain) &&
                AlmostEqual(a.STTensionerEnabled, b.STTensionerEnabled) &&
                AlmostEqual(a.STTensionerDuckAmount, b.STTensionerDuckAmount) &&
                AlmostEqual(a.STTensionerTextureFloor, b.STTensionerTextureFloor) &&
                AlmostEqual(a.STTensionerDuckReleaseMs, b.STTensionerDuckReleaseMs) &&
                AlmostEqual(a.STTensionerMasterIntensity, b.STTensionerMasterIntensity) &&
                AlmostEqual(a.STTensionerHeroPromote, b.STTensionerHeroPromote) &&
                AlmostEqual(a.STTensionerWeightET, b.STTensionerWeightET) &&
                AlmostEqual(a.STTensionerWeightShift, b.STTensionerWeightShift) &&
                AlmostEqual(a.STTensionerWeightImpact, b.STTensionerWeightImpact) &&
                AlmostEqual(a.STTensionerWeightBrake, b.STTensionerWeightBrake) &&
                AlmostEqual(a.SuspImpactPunch, b.SuspImpactPunch) &&
                AlmostEqual(a.SuspImpactBurnoutBoost, b.SuspImpactBurnoutBoost) &&
                AlmostEqual(a.SuspImpactStaticPedalFilter, b.SuspImpactStaticPedalFilter) &&
                AlmostEqual(a.SuspVibrationPunch, b.SuspVibrationPunch) &&
                AlmostEqual(a.SuspVibrationMinSpeedKmh, b.SuspVibrationMinSpeedKmh) &&
                AlmostEqual(a.TyreScrubSensitivity, b.TyreScrubSensitivity) &&
                AlmostEqual(a.TyreScrubThrottleBleed, b.TyreScrubThrottleBleed) &&
                AlmostEqual(a.TyreScrubMinSpeedKmh, b.TyreScrubMinSpeedKmh) &&
                AlmostEqual(a.ETBlend, b.ETBlend) &&
                AlmostEqual(a.STBalancerStrength, b.STBalancerStrength) &&
                AlmostEqual(a.STLearnerStrength, b.STLearnerStrength) &&
                a.UseTCProxySignals == b.UseTCProxySignals;
        }

        /// <summary>
        /// Absolute difference with a strict less-than; a NaN on either side never compares equal,
        /// and 1.0 versus 1.0001 differ by about the tolerance itself, so they count as different.
        /// </summary>
        private bool AlmostEqual(double x, double y, double eps = 0.0001) => Math.Abs(x - y) < eps;

        /// <summary>
        /// Maps a game id to its INI path under the application's base directory, creating the
        /// PluginsData\EVLEREN folder as a side effect on each call.
        /// </summary>
        private string GetPerGameSettingsFilePath(string gameId)
        {
            var pluginsData = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PluginsData", "EVLEREN");
            if (!System.IO.Directory.Exists(pluginsData)) System.IO.Directory.CreateDirectory(pluginsData);
            // A null, empty or whitespace id maps to "UnknownGame", so every such game shares one
            // file.
            var cleaned = string.IsNullOrWhiteSpace(gameId) ? "UnknownGame" : gameId;
            // Each character Windows forbids in file names becomes '_', so the id "Game:X" yields
            // "EVLEREN_Settings_Game:X" rewritten as "EVLEREN_Settings_Game_X.ini".
            foreach (var ch in System.IO.Path.GetInvalidFileNameChars()) cleaned = cleaned.Replace(ch, '_');
            // The "EVLEREN_Settings_" prefix and ".ini" suffix must stay aligned with the file
            // pattern ResetAllGamesToDefaults deletes.
            return System.IO.Path.Combine(pluginsData, "EVLEREN_Settings_" + cleaned + ".ini");
        }

        /// <summary>
        /// Writes a snapshot as a complete INI for the given game; a null snapshot or any I/O error
        /// throws inside the try and is swallowed, so nothing is written and no error reaches the
        /// caller.
        /// </summary>
        private void SavePerGameSettings(string gameId, PerGameSettingsSnapshot s)
        {
            try
            {
                var file = GetPerGameSettingsFilePath(gameId);
                var inv = System.Globalization.CultureInfo.InvariantCulture;
                // Every double is written with "F4" in the invariant culture, e.g. 1.5 becomes
                // "1.5000"; the balancer and learner strengths are written twice, the second time
                // under the Sth-prefixed keys that LoadPerGameSettings reads only when the primary
                // key is missing.
                var lines = new List<string>
                {
                    "GlobalGain=" + s.GlobalGain.ToString("F4", inv),
                    "RoadFeelGain=" + s.RoadFeelGain.ToString("F4", inv),
                    "RoadFeelBaseToneSpeedKmh=" + s.RoadFeelBaseToneSpeedKmh.ToString("F4", inv),
                    "RoadFeelFullToneSpeedKmh=" + s.RoadFeelFullToneSpeedKmh.ToString("F4", inv),
                    "SuspensionImpactGain=" + s.SuspensionImpactGain.ToString("F4", inv),
                    "SuspensionVibrationGain=" + s.SuspensionVibrationGain.ToString("F4", inv),
                    "EngineTyresGain=" + s.EngineTyresGain.ToString("F4", inv),
                    "BrakeFeelGain=" + s.BrakeFeelGain.ToString("F4", inv),
                    "ABSGain=" + s.ABSGain.ToString("F4", inv),
                    "TCGain=" + s.TCGain.ToString("F4", inv),
                    "ClutchFreeGain=" + s.ClutchFreeGain.ToString("F4", inv),
                    "GearshiftGain=" + s.GearshiftGain.ToString("F4", inv),
                    "ChassisLoadGain=" + s.ChassisLoadGain.ToString("F4", inv),

                    "STTensionerEnabled=" + s.STTensionerEnabled.ToString("F4", inv),
                    "STTensionerDuckAmount=" + s.STTensionerDuckAmount.ToString("F4", inv),
                    "STTensionerTextureFloor=" + s.STTensionerTextureFloor.ToString("F4", inv),
                    "STTensionerDuckReleaseMs=" + s.STTensionerDuckReleaseMs.ToString("F4", inv),
                    "STTensionerMasterIntensity=" + s.STTensionerMasterIntensity.ToString("F4", inv),
                    "STTensionerHeroPromote=" + s.STTensionerHeroPromote.ToString("F4", inv),
                    "STTensionerWeightET=" + s.STTensionerWeightET.ToString("F4", inv),
                    "STTensionerWeightShift=" + s.STTensionerWeightShift.ToString("F4", inv),
                    "STTensionerWeightImpact=" + s.STTensionerWeightImpact.ToString("F4", inv),
                    "STTensionerWeightBrake=" + s.STTensionerWeightBrake.ToString("F4", inv),

                    "SuspImpactPunch=" + s.SuspImpactPunch.ToString("F4", inv),
                    "SuspImpactBurnoutBoost=" + s.SuspImpactBurnoutBoost.ToString("F4", inv),
                    "SuspImpactStaticPedalFilter=" + s.SuspImpactStaticPedalFilter.ToString("F4", inv),
                    "SuspVibrationPunch=" + s.SuspVibrationPunch.ToString("F4", inv),
                    "SuspVibrationMinSpeedKmh=" + s.SuspVibrationMinSpeedKmh.ToString("F4", inv),
                    "TyreScrubSensitivity=" + s.TyreScrubSensitivity.ToString("F4", inv),
                    "TyreScrubThrottleBleed=" + s.TyreScrubThrottleBleed.ToString("F4", inv),
                    "TyreScrubMinSpeedKmh=" + s.TyreScrubMinSpeedKmh.ToString("F4", inv),
                    "ETBlend=" + s.ETBlend.ToString("F4", inv),
                    "STBalancerStrength=" + s.STBalancerStrength.ToString("F4", inv),
                    "STLearnerStrength=" + s.STLearnerStrength.ToString("F4", inv),
                    "SthAutoBalancerStrength=" + s.STBalancerStrength.ToString("F4", inv),
                    "SthTSLearnerStrength=" + s.STLearnerStrength.ToString("F4", inv),

                    "UseTCProxySignals=" + (s.UseTCProxySignals ? "1" : "0")
                };
                // WriteAllLines replaces the whole file, so keys not in this list are not kept
                // from an earlier version of the file.
                System.IO.File.WriteAllLines(file, lines);
            }
            catch { }
        }

        /// <summary>
        /// Returns null when the game has no INI or when reading throws; otherwise a fully
        /// populated snapshot whose values are stored as read, without range limits, which
        /// ApplyPerGameSettings applies.
        /// </summary>
        private PerGameSettingsSnapshot LoadPerGameSettings(string gameId)
        {
            // Factory defaults, then override with INI if it exists
            try
            {
                var file = GetPerGameSettingsFilePath(gameId);
                if (!System.IO.File.Exists(file)) return null;
                var lines = System.IO.File.ReadAllLines(file);
                var inv = System.Globalization.CultureInfo.InvariantCulture;
                // Unlike the global reader, values are parsed to doubles here; a value that does
                // not parse, such as "true", is never stored, so that key keeps its starting
                // value.
                var dict = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                foreach (var raw in lines)
                {
                    var line = raw?.Trim();
                    if (string.IsNullOrEmpty(line) || line.StartsWith("#")) continue;
                    var kv = line.Split(new[] { '=' }, 2);
                    if (kv.Length != 2) continue;
                    var key = kv[0].Trim();
                    // NumberStyles.Float with the invariant culture takes signs, a decimal point
                    // and exponents but not thousands separators, so "1,000" is ignored.
                    if (double.TryParse(kv[1].Trim(), System.Globalization.NumberStyles.Float, inv, out var d))
                        dict[key] = d;
                }

                // Most fields start from _factoryDefaults, but the tensioner fields start from the
                // plugin's current live values with Enabled forced to 1.0, so a file missing those
                // keys inherits whatever is active now.
                var s = new PerGameSettingsSnapshot
                {
                    GlobalGain = _factoryDefaults.GlobalGain,
                    RoadFeelGain = _factoryDefaults.RoadFeelGain,
                    RoadFeelBaseToneSpeedKmh = _factoryDefaults.RoadFeelBaseToneSpeedKmh,
                    RoadFeelFullToneSpeedKmh = _factoryDefaults.RoadFeelFullToneSpeedKmh,
                    SuspensionImpactGain = _factoryDefaults.SuspensionImpactGain,
                    SuspensionVibrationGain = _factoryDefaults.SuspensionVibrationGain,
                    EngineTyresGain = _factoryDefaults.EngineTyresGain,
                    BrakeFeelGain = _factoryDefaults.BrakeFeelGain,
                    ABSGain = _factoryDefaults.ABSGain,
                    TCGain = _factoryDefaults.TCGain,
                    ClutchFreeGain = _factoryDefaults.ClutchFreeGain,
                    GearshiftGain = _factoryDefaults.GearshiftGain,
                    ChassisLoadGain = _factoryDefaults.ChassisLoadGain,

                    STTensionerEnabled = 1.0,
                    STTensionerDuckAmount = STTensionerDuckAmount,
                    STTensionerTextureFloor = STTensionerTextureFloor,
                    STTensionerDuckReleaseMs = STTensionerDuckReleaseMs,
                    STTensionerMasterIntensity = STTensionerMasterIntensity,
                    STTensionerHeroPromote = STTensionerHeroPromote,
                    STTensionerWeightET = STTensionerWeightET,
                    STTensionerWeightShift = STTensionerWeightShift,
                    STTensionerWeightImpact = STTensionerWeightImpact,
                    STTensionerWeightBrake = STTensionerWeightBrake,

                    SuspImpactPunch = _factoryDefaults.SuspImpactPunch,
                    SuspImpactBurnoutBoost = _factoryDefaults.SuspImpactBurnoutBoost,
                    SuspImpactStaticPedalFilter = _factoryDefaults.SuspImpactStaticPedalFilter,
                    SuspVibrationPunch = _factoryDefaults.SuspVibrationPunch,
                    SuspVibrationMinSpeedKmh = _factoryDefaults.SuspVibrationMinSpeedKmh,
                    TyreScrubSensitivity = _factoryDefaults.TyreScrubSensitivity,
                    TyreScrubThrottleBleed = _factoryDefaults.TyreScrubThrottleBleed,
                    TyreScrubMinSpeedKmh = _factoryDefaults.TyreScrubMinSpeedKmh,
                    ETBlend = _factoryDefaults.ETBlend,
                    STBalancerStrength = _factoryDefaults.STBalancerStrength,
                    STLearnerStrength = _factoryDefaults.STLearnerStrength,

                    UseTCProxySignals = _factoryDefaults.UseTCProxySignals
                };

                // Each TryGetValue overrides only when the key was read; the same out variable v
                // is reused for every lookup.
                if (dict.TryGetValue("GlobalGain", out var v)) s.GlobalGain = v;
                if (dict.TryGetValue("RoadFeelGain", out v)) s.RoadFeelGain = v;
                if (dict.TryGetValue("RoadFeelBaseToneSpeedKmh", out v)) s.RoadFeelBaseToneSpeedKmh = v;
                if (dict.TryGetValue("RoadFeelFullToneSpeedKmh", out v)) s.RoadFeelFullToneSpeedKmh = v;
                if (dict.TryGetValue("SuspensionImpactGain", out v)) s.SuspensionImpactGain = v;
                if (dict.TryGetValue("SuspensionVibrationGain", out v)) s.SuspensionVibrationGain = v;
                if (dict.TryGetValue("EngineTyresGain", out v)) s.EngineTyresGain = v;
                if (dict.TryGetValue("BrakeFeelGain", out v)) s.BrakeFeelGain = v;
                if (dict.TryGetValue("ABSGain", out v)) s.ABSGain = v;
                if (dict.TryGetValue("TCGain", out v)) s.TCGain = v;
                if (dict.TryGetValue("ClutchFreeGain", out v)) s.ClutchFreeGain = v;
                if (dict.TryGetValue("GearshiftGain", out v)) s.GearshiftGain = v;
                if (dict.TryGetValue("ChassisLoadGain", out v)) s.ChassisLoadGain = v;

                // New STTensioner keys, with old-key fallback for legacy profiles
                if (dict.TryGetValue("STTensionerEnabled", out v)) s.STTensionerEnabled = v;
                else if (dict.TryGetValue("ArbiterEnabled", out v)) s.STTensionerEnabled = v;

                // Each tensioner value takes its STTensioner key first and the Arbiter key only
                // when that is absent, so a file holding both uses the STTensioner value.
                if (dict.TryGetValue("STTensionerDuckAmount", out v)) s.STTensionerDuckAmount = v;
                else if (dict.TryGetValue("ArbiterDuckAmount", out v)) s.STTensionerDuckAmount = v;

                if (dict.TryGetValue("STTensionerTextureFloor", out v)) s.STTensionerTextureFloor = v;
                else if (dict.TryGetValue("ArbiterTextureFloor", out v)) s.STTensionerTextureFloor = v;

                if (dict.TryGetValue("STTensionerDuckReleaseMs", out v)) s.STTensionerDuckReleaseMs = v;
                else if (dict.TryGetValue("ArbiterDuckReleaseMs", out v)) s.STTensionerDuckReleaseMs = v;

                // Master intensity has no alternative key, so only the STTensioner name is read.
                if (dict.TryGetValue("STTensionerMasterIntensity", out v)) s.STTensionerMasterIntensity = v;

                if (dict.TryGetValue("STTensionerHeroPromote", out v)) s.STTensionerHeroPromote = v;
                else if (dict.TryGetValue("ArbiterHeroPromote", out v)) s.STTensionerHeroPromote = v;

                if (dict.TryGetValue("STTensionerWeightET", out v)) s.STTensionerWeightET = v;
                else if (dict.TryGetValue("ArbiterWeightET", out v)) s.STTensionerWeightET = v;

                if (dict.TryGetValue("STTensionerWeightShift", out v)) s.STTensionerWeightShift = v;
                else if (dict.TryGetValue("ArbiterWeightShift", out v)) s.STTensionerWeightShift = v;

                if (dict.TryGetValue("STTensionerWeightImpact", out v)) s.STTensionerWeightImpact = v;
                else if (dict.TryGetValue("ArbiterWeightImpact", out v)) s.STTensionerWeightImpact = v;

                if (dict.TryGetValue("STTensionerWeightBrake", out v)) s.STTensionerWeightBrake = v;
                else if (dict.TryGetValue("ArbiterWeightBrake", out v)) s.STTensionerWeightBrake = v;

                if (dict.TryGetValue("SuspImpactPunch", out v)) s.SuspImpactPunch = v;
                if (dict.TryGetValue("SuspImpactBurnoutBoost", out v)) s.SuspImpactBurnoutBoost = v;
                if (dict.TryGetValue("SuspImpactStaticPedalFilter", out v)) s.SuspImpactStaticPedalFilter = v;
                if (dict.TryGetValue("SuspVibrationPunch", out v)) s.SuspVibrationPunch = v;
                if (dict.TryGetValue("SuspVibrationMinSpeedKmh", out v)) s.SuspVibrationMinSpeedKmh = v;
                if (dict.TryGetValue("TyreScrubSensitivity", out v)) s.TyreScrubSensitivity = v;
                if (dict.TryGetValue("TyreScrubThrottleBleed", out v)) s.TyreScrubThrottleBleed = v;
                if (dict.TryGetValue("TyreScrubMinSpeedKmh", out v)) s.TyreScrubMinSpeedKmh = v;
                if (dict.TryGetValue("ETBlend", out v)) s.ETBlend = v;
                // Balancer strength is resolved in order STBalancerStrength,
                // SthAutoBalancerStrength, MetaStrength; the first key present wins.
                if (dict.TryGetValue("STBalancerStrength", out v)) s.STBalancerStrength = v;
                else if (dict.TryGetValue("SthAutoBalancerStrength", out v)) s.STBalancerStrength = v;
                else if (dict.TryGetValue("MetaStrength", out v)) s.STBalancerStrength = v;

                // Learner strength follows the same pattern: STLearnerStrength, then
                // SthTSLearnerStrength, then MetaClarityStrength.
                if (dict.TryGetValue("STLearnerStrength", out v)) s.STLearnerStrength = v;
                else if (dict.TryGetValue("SthTSLearnerStrength", out v)) s.STLearnerStrength = v;
                else if (dict.TryGetValue("MetaClarityStrength", out v)) s.STLearnerStrength = v;

                // The saved "1" or "0" becomes a bool via a 0.5 threshold, so 1 enables and 0
                // disables.
                if (dict.TryGetValue("UseTCProxySignals", out v)) s.UseTCProxySignals = v > 0.5;

                return s;
            }
            catch { return null; }
        }
        #endregion
        /// <summary>
        /// Restores factory settings for the active game only, removes its saved INI, and marks the
        /// result as saved so it does not read as a pending modification.
        /// </summary>
        public void ResetCurrentGameToDefaults()
        {
            // Applying through ApplyPerGameSettings passes the factory values through the same
            // bounds as loaded ones.
            ApplyPerGameSettings(_factoryDefaults);
            // With no current game id nothing is deleted, but the live values are still reset and
            // notified below.
            if (!string.IsNullOrWhiteSpace(_currentGameId))
            {
                try
                {
                    // A failed delete, such as a locked file, is ignored, leaving the old INI to
                    // be read on the next load for this game.
                    var file = GetPerGameSettingsFilePath(_currentGameId);
                    if (System.IO.File.Exists(file))
                        System.IO.File.Delete(file);
                }
                catch { }
            }
            // The last-saved record is captured from the live properties after applying, so it
            // holds the bounded values and matches the current state exactly.
            _lastSavedPerGameSettings = CaptureCurrentPerGameSettings();
            _lastPerGameSaveUtc = DateTime.UtcNow;
            // An empty property name tells WPF bindings that all properties changed; the two named
            // notifications follow it for those specific properties.
            RaisePropertyChanged(string.Empty);
            RaisePropertyChanged("ActiveGameProfileLabel");
            RaisePropertyChanged("IsCurrentProfileModified");
        }

        /// <summary>
        /// Deletes every per-game INI in the settings folder, then resets the live settings to
        /// factory defaults and records them as saved, whatever game is active.
        /// </summary>
        public void ResetAllGamesToDefaults()
        {
            try
            {
                // The path is built directly instead of via GetPerGameSettingsFilePath, so a
                // missing folder is not created just to be emptied.
                var dir = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PluginsData", "EVLEREN");
                if (System.IO.Directory.Exists(dir))
                {
                    // The wildcard matches the names GetPerGameSettingsFilePath produces for any
                    // game id, including UnknownGame.
                    foreach (var file in System.IO.Directory.GetFiles(dir, "EVLEREN_Settings_*.ini"))
                    {
                        // Each delete has its own try, so one locked file does not stop the
                        // remaining files from being removed.
                        try { System.IO.File.Delete(file); } catch { }
                    }
                }
            }
            catch { }
            // The in-memory reset runs even when deleting failed, so the live state always returns
            // to factory values.
            ApplyPerGameSettings(_factoryDefaults);
            _lastSavedPerGameSettings = CaptureCurrentPerGameSettings();
            _lastPerGameSaveUtc = DateTime.UtcNow;
            RaisePropertyChanged(string.Empty);
            RaisePropertyChanged("ActiveGameProfileLabel");
            RaisePropertyChanged("IsCurrentProfileModified");
        }

        /// <summary>
        /// Limits a value to the range 0..1 and maps non-finite input to 0: -0.3 gives 0, 1.7 gives
        /// 1, and both NaN and positive infinity give 0, not 1.
        /// </summary>
        private static double Clamp01(double v)
        {
            if (double.IsNaN(v) || double.IsInfinity(v)) return 0.0;
            if (v < 0.0) return 0.0;
            if (v > 1.0) return 1.0;
            return v;
        }
        #endregion
    }
}
