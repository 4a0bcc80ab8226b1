/*
 * Writes a per-frame suspension diagnostics CSV, resets runtime state and reloads settings when
 * the active game changes, computes field-of-view angles from physical screen size and eye
 * distance, and exposes rig setup test pulses as plugin properties. The CSV writer is opened
 * lazily on the first enabled call and closed when logging is switched off or a line cap is
 * reached. A game change clears learned state, applies a per-game snapshot or the factory
 * defaults, and records it as the baseline that the throttled saves in NotifySettingsUiChanged
 * compare against. Queued pulses start a 33 ms timer that republishes every exported pulse
 * property until shortly after the pulse should end.
 */
using System;
using EVLEREN.Core.Models;
using SimHub.Plugins;
using System.Collections.Generic;
using System.IO;
using System.ComponentModel;
using System.Globalization;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using EVLEREN.UI;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using System.Text;
using System.Linq;
using System.Collections.Concurrent;
using EVLEREN.Core.Setup;


namespace EVLEREN
{
    public partial class EVLERENPlugin : IPlugin, IDataPlugin, IWPFSettings, INotifyPropertyChanged
    {
        // ---------- New string-theory diagnostics: suspension log (CSV) ----------

        private void WriteSuspensionLogLine(double speedKmh, string gameId)
        {
            // When logging is switched off, each call closes any open writer, so switching it back
            // on later starts a fresh file with a new timestamp and header.
            if (!SuspensionLogging)
            {
                CloseSuspensionLogWriter();
                return;
            }

            // The writer is created on the first call while logging is on. The header flag,
            // session start and line count are reset together, so TimeSec and the line cap both
            // count from this file's creation.
            if (_suspLogWriter == null)
            {
                try
                {
                    // Files go under Logs/EVLEREN in the host's base directory, and the folder is
                    // created only when it is missing.
                    string root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", "EVLEREN");
                    if (!Directory.Exists(root))
                        Directory.CreateDirectory(root);

                    // A null or blank game id becomes "UnknownGame". Each character that is
                    // invalid in a file name is replaced by '_', so any id can be embedded in the
                    // file name.
                    string safeGame = string.IsNullOrWhiteSpace(gameId) ? "UnknownGame" : gameId;
                    foreach (char c in Path.GetInvalidFileNameChars())
                        safeGame = safeGame.Replace(c, '_');

                    // The UTC start time, formatted yyyyMMdd_HHmmss, separates files opened for
                    // the same game at different seconds.
                    string fileName = $"EVLEREN_Susp_{safeGame}_{DateTime.UtcNow:yyyyMMdd_HHmmss}.csv";
                    string path = Path.Combine(root, fileName);

                    // An existing file at the same path is overwritten (append is false).
                    // AutoFlush is off so lines are buffered, and flushing is left to
                    // FlushDiagnosticWriterPeriodically.
                    _suspLogWriter = new StreamWriter(path, false, Encoding.UTF8)
                    {
                        AutoFlush = false
                    };
                    _suspLogHeaderWritten = false;
                    _suspLogSessionStartUtc = DateTime.UtcNow;
                    _suspLogLineCount = 0;
                }
                catch
                {
                    // If the file cannot be opened, the writer stays null and this frame is
                    // dropped. The next call tries to open it again.
                    _suspLogWriter = null;
                    return;
                }
            }
            if (_suspLogWriter == null) return;
            // The invariant culture keeps '.' as the decimal separator, so locales that use a
            // decimal comma cannot collide with the CSV delimiter.
            var inv = CultureInfo.InvariantCulture;
            double t = (DateTime.UtcNow - _suspLogSessionStartUtc).TotalSeconds;
            // The header is written once per file, because the flag is cleared only when a new
            // writer is created.
            if (!_suspLogHeaderWritten)
            {
                string header = string.Join(",",
                    "TimeSec",                // Seconds since logging began for this file
                    "GameId",
                    "SpeedKmh",
                    "RpmNorm",
                    "Throttle",
                    "Brake",
                    "SuspVibFront",          // Front vibration intensity
                    "SuspVibRear",           // Rear vibration intensity
                    "SuspImpactFront",       // Front impact intensity
                    "SuspImpactRear",         // Rear impact intensity
                    "SuspVibFL",
                    "SuspVibFR",
                    "SuspVibRL",
                    "SuspVibRR",
                    "SuspImpactFL",
                    "SuspImpactFR",
                    "SuspImpactRL",
                    "SuspImpactRR",
                    "SuspTravelMagEnv",
                    "SuspDampMagEnv",
                    "SthSuspGain",
                    "SthSuspActivity",
                    "SthAllActivity");

                _suspLogWriter.WriteLine(header);
                _suspLogHeaderWritten = true;
            }

            // The column order must match the header exactly, so a new column has to be added to
            // both lists at the same position. Time uses three decimals, speed two, and most
            // signals four.
            string line = string.Join(",",
                t.ToString("F3", inv),
                gameId ?? string.Empty,
                speedKmh.ToString("F2", inv),
                _rpmNorm.ToString("F4", inv),
                _throttle.ToString("F3", inv),
                _brake.ToString("F3", inv),
                _suspVibrationFront.ToString("F4", inv),
                _suspVibrationRear.ToString("F4", inv),
                _suspImpactFront.ToString("F4", inv),
                _suspImpactRear.ToString("F4", inv),
                _suspVibrationFL.ToString("F4", inv),
                _suspVibrationFR.ToString("F4", inv),
                _suspVibrationRL.ToString("F4", inv),
                _suspVibrationRR.ToString("F4", inv),
                _suspImpactFL.ToString("F4", inv),
                _suspImpactFR.ToString("F4", inv),
                _suspImpactRL.ToString("F4", inv),
                _suspImpactRR.ToString("F4", inv),
                _suspTravelMagEnv.ToString("F4", inv),
                _suspDampMagEnv.ToString("F4", inv),
                _stBalancerSuspGain.ToString("F4", inv),
                _stBalancerSuspActivity.ToString("F4", inv),
                _stBalancerAllActivity.ToString("F4", inv)
            );

            // Write errors are swallowed so that diagnostics cannot break the telemetry frame that
            // called this method.
            try
            {
                _suspLogWriter.WriteLine(line);
                _suspLogLineCount++;
                FlushDiagnosticWriterPeriodically(_suspLogWriter, _suspLogLineCount);
                // Reaching SuspLogMaxLines hands the writer to CloseSuspensionLogWriter, which
                // bounds how many rows one file receives.
                if (_suspLogLineCount >= SuspLogMaxLines)
                    CloseSuspensionLogWriter();
            }
            catch { }
        }
        /// <summary>
        /// Returns every learned, smoothed or cached per-car value to its starting point so the
        /// next game begins clean. This covers the adaptive state, road feel, the chassis-load
        /// normaliser and engine with their derived intensities, and the per-wheel speeds, loads
        /// and raw suspension values. OnGameChanged calls it before applying settings.
        /// </summary>
        private void ResetMetaStateForNewGame()
        {
            _stAdaptiveState.ResetRuntimeForNewGame();
            _roadFeelState.Reset();
            _coreChassisLoadNormalizer.Reset();
            // The state is passed by ref so the engine resets the field held by the plugin itself.
            _coreChassisLoadEngine.Reset(ref _chassisLoadState);
            // The debug frame and the intensities are cleared here because the engine reset above
            // only touches _chassisLoadState.
            _chassisLoadDebug = default(ChassisLoadFrame);
            _chassisLoadIntensity = 0;
            _chassisLoadFrontIntensity = 0;
            _chassisLoadRearIntensity = 0;
            _chassisLoadLeftIntensity = 0;
            _chassisLoadRightIntensity = 0;
            _chassisLoadTensionPhase = 0;
            // The frequency returns to its starting value of 75 Hz rather than to zero.
            _chassisLoadFrequencyHz = 75;
            // DateTime.MinValue marks that no chassis-load step has run yet for the new game.
            _chassisLoadLastStepUtc = DateTime.MinValue;
            _wheelSpeedFLKmh = 0;
            _wheelSpeedFRKmh = 0;
            _wheelSpeedRLKmh = 0;
            _wheelSpeedRRKmh = 0;
            _wheelAngularSpeedFL = 0;
            _wheelAngularSpeedFR = 0;
            _wheelAngularSpeedRL = 0;
            _wheelAngularSpeedRR = 0;
            _wheelLoadFL = 0;
            _wheelLoadFR = 0;
            _wheelLoadRL = 0;
            _wheelLoadRR = 0;
            _suspTravelRawFL = 0;
            _suspTravelRawFR = 0;
            _suspTravelRawRL = 0;
            _suspTravelRawRR = 0;
            _suspDamperRawFL = 0;
            _suspDamperRawFR = 0;
            _suspDamperRawRL = 0;
            _suspDamperRawRR = 0;


            // Reset existing balancer/learner smoothing
            // so game changes do not inherit the previous car.
            _stBalancerSuspActivity = 0.0;
            // Activities go to 0 and gains go to 1.0, a neutral multiplier, so balanced outputs
            // pass through unchanged until the balancers build up activity again.
            _stBalancerScrubActivity = 0.0;
            _stBalancerEngTyresActivity = 0.0;
            _stBalancerRoadActivity = 0.0;
            _stBalancerBrakeActivity = 0.0;
            _stBalancerABSActivity = 0.0;
            _stBalancerTCActivity = 0.0;
            _stBalancerDriveActivity = 0.0;
            _stBalancerAllActivity = 0.0;
            _stBalancerSuspGain = 1.0;
            _stBalancerScrubBalanceGain = 1.0;
            _stBalancerETBalanceGain = 1.0;
            _stBalancerRoadGain = 1.0;
            _stBalancerBrakeGain = 1.0;
            _stBalancerABSGain = 1.0;
            _stBalancerTCGain = 1.0;
            _stBalancerDriveGain = 1.0;
            _stLearnerSlipGain = 1.0;
            _stLearnerETGain = 1.0;
        }
        /// <summary>
        /// The order matters. Runtime state is reset first, then the stored per-game snapshot is
        /// applied, or the factory defaults when LoadPerGameSettings returns null.
        /// </summary>
        private void OnGameChanged(string gameId)
        {
            ResetMetaStateForNewGame();
            var snapshot = LoadPerGameSettings(gameId);
            if (snapshot != null)
            {
                ApplyPerGameSettings(snapshot);
            }
            else
            {
                ApplyPerGameSettings(_factoryDefaults);
            }
            // The applied values become the save baseline and the save clock is stamped.
            // MaybePersistPerGameSettings therefore does not write the just-loaded settings
            // straight back, and it waits at least 5 s before any save.
            _lastSavedPerGameSettings = CaptureCurrentPerGameSettings();
            _lastPerGameSaveUtc = DateTime.UtcNow;
            // FOV advice is refreshed for the new game id after settings are applied, so it sees
            // the game's own FOV inputs.
            UpdateFovGameAdvice(gameId);
            // An empty property name tells WPF bindings that every property may have changed. The
            // profile-status names are also raised individually for listeners that filter by name.
            RaisePropertyChanged(string.Empty);
            RaisePropertyChanged("ActiveGameProfileLabel");
            RaisePropertyChanged("IsCurrentProfileModified");
            RaisePropertyChanged("IsCurrentProfileCustomTuningActive");
            RaisePropertyChanged("IsCurrentProfileDirty");
        }
        // -------------------- FOV Calculator (helper) --------------------

        public bool FovIsCurved { get; set; }
        // 3 screens mode
        public bool FovIsTriples { get; set; }

        /// <summary>Physical gap between panels in mm (bezel + spacing).</summary>
        public double FovBezelGapMm { get; set; }

        /// <summary>
        /// ComputeFov resets these to zero and false before it chooses the screen size.
        /// </summary>
        public double FovDetectedWidthMm { get; private set; }
        public double FovDetectedHeightMm { get; private set; }
        public bool FovDetectedValid { get; private set; }

        /// <summary>
        /// These hold the physical panel size in mm, derived by ComputeFov from the diagonal and
        /// the aspect preset.
        /// </summary>
        public double FovScreenWidthMm { get; private set; }
        public double FovScreenHeightMm { get; private set; }

        public double FovHFovDeg { get; private set; }   // used for simracing games (e.g. AMS2, iRacing)
        public double FovVFovDeg { get; private set; }   // used for games like Assetto Corsa

        // 3 screens mode
        public double FovTriplesHFovDeg { get; private set; }

        /// <summary>
        /// These are set at the end of ComputeFov and mirror the flat or triples values.
        /// </summary>
        public double Fov_iRacing_HFovDeg { get; private set; }
        public double Fov_AssettoCorsa_VFovDeg { get; private set; }
        public double Fov_AMS2_HFovDeg { get; private set; }
        public double FovGameRecommendedValue { get; private set; }
        /// <summary>
        /// Each read builds the path and creates the PluginsData/EVLEREN folder if it is missing.
        /// </summary>
        public string FovGameMapPath { get { return GetFovGameMapFilePath(); } }

        /// <summary>
        /// Picks the aspect preset closest to the primary screen's width/height ratio by absolute
        /// difference. For example, 2560x1080 gives a ratio of 2.370. Its error is 0.037 against
        /// 21:9 (2.333) and 0.59 against 16:9, so "21:9" is chosen. Only the preset changes, and
        /// ComputeFov must run afterwards to update the angles.
        /// </summary>
        public void FovDetectAspectFromCurrentScreen()
        {
            try
            {
                // This uses the main/primary screen. If multiple screens have different aspects,
                // it will still pick the *primary* screen as a best-effort.
                // Values are device-independent pixels (WPF), not necessarily physical device pixels.
                double w = System.Windows.SystemParameters.PrimaryScreenWidth;
                double h = System.Windows.SystemParameters.PrimaryScreenHeight;

                // Zero or tiny sizes are ignored, which keeps the ratio below free of division by
                // zero.
                if (w <= 10 || h <= 10)
                    return;

                double ratio = w / h;

                // Common aspect presets.
                var presets = new List<(string name, double ratio)>
                {
                    ("16:9", 16.0/9.0),
                    ("21:9", 21.0/9.0),
                    ("32:9", 32.0/9.0),
                    ("48:9", 48.0/9.0)
                };

                string best = "16:9";
                double bestErr = double.MaxValue;

                foreach (var p in presets)
                {
                    double err = Math.Abs(ratio - p.ratio);
                    // Because the comparison is strict, the first preset in list order wins a tie.
                    if (err < bestErr)
                    {
                        bestErr = err;
                        best = p.name;
                    }
                }

                // Update the preset with the closest match
                FovAspectPreset = best;
                // Only the preset is notified. The screen size and angles stay stale until
                // ComputeFov runs.
                RaisePropertyChanged(nameof(FovAspectPreset));
            }
            catch
            {
                // Best effort only - ignore failures
            }
        }

        /// <summary>
        /// Converts the physical setup into angles in four steps: panel size from the diagonal and
        /// aspect, flat rectilinear angles from the eye distance, an optional curved-screen blend,
        /// and an optional triples span. It then fills the per-title values and raises change
        /// notifications for the UI. Any exception is turned into status text rather than thrown.
        /// </summary>
        public void ComputeFov()
        {
            try
            {
                // 1) Determine screen size (mm)
                FovDetectedValid = false;
                FovDetectedWidthMm = 0;
                FovDetectedHeightMm = 0;

                // "Auto aspect detection" here means: choose a standard layout suggestion
                // (16:9, 21:9, etc). Actual panel width/height still needs your diagonal.
                if (FovDetectedValid && FovUseAutoDetect)
                {
                    FovScreenWidthMm = FovDetectedWidthMm;
                    FovScreenHeightMm = FovDetectedHeightMm;
                }
                else
                {
                    (double aw, double ah) = Fov_ParseAspect(FovAspectPreset);
                    // The diagonal is floored at 1 inch and converted at 25.4 mm per inch.
                    double diagMm = Math.Max(1.0, FovDiagonalInches) * 25.4;
                    double aspect = aw / ah;

                    // The height is the diagonal divided by sqrt(aspect² + 1), and the width is
                    // aspect × height. For example, 27 inches is 685.8 mm; at 16:9 (1.7778) this
                    // gives a height of 685.8 / 2.0397 = 336.2 mm and a width of 597.7 mm.
                    double heightMm = diagMm / Math.Sqrt(aspect * aspect + 1.0);
                    double widthMm = aspect * heightMm;

                    FovScreenWidthMm = widthMm;
                    FovScreenHeightMm = heightMm;
                }


                // 2) Flat-screen rectilinear FOV (accurate for flat panels)
                // Using the physical distance to the panel as the "planar eye distance".
                double distanceMm = Math.Max(50.0, FovDistanceCm * 10.0);

                // The flat angle is 2·atan(half size / distance), and the distance in cm becomes
                // mm with a 50 mm floor. For example, a 597.7 × 336.2 mm panel at 600 mm gives
                // 2·atan(0.498) = 52.9° horizontal and 2·atan(0.280) = 31.3° vertical.
                double hFovRad = 2.0 * Math.Atan((FovScreenWidthMm / 2.0) / distanceMm);
                double vFovRad = 2.0 * Math.Atan((FovScreenHeightMm / 2.0) / distanceMm);

                // 3) Optional curved-screen correction (simple, stable):
                // If curved, blend the flat horizontal FOV slightly toward the arc angle.
                if (FovIsCurved)
                {
                    // Arc angle (radians) approximation: angle = width / radius
                    // Keep it subtle so it doesn't swing wildly.
                    if (FovCurveRadiusMm >= 500)
                    {
                        // This runs only for radii of at least 500 mm; smaller radii keep the flat
                        // value. The arc angle is width / radius, capped at π. For example, 597.7
                        // mm on a 1000 mm radius gives 0.598 rad (34.2°).
                        double arcAngle = Math.Min(Math.PI, FovScreenWidthMm / (double)FovCurveRadiusMm);

                        // Blend weight based on how close the eye distance is to the curve radius.
                        double t = Fov_Clamp01(1.0 - (Math.Abs(distanceMm - FovCurveRadiusMm) / Math.Max(1.0, (double)FovCurveRadiusMm)));
                        // The blend weight is at most 0.35 and falls linearly as the eye distance
                        // moves away from the radius. At 600 mm with a 1000 mm radius, t = 1 −
                        // 400/1000 = 0.6, so the weight is 0.21.
                        double w = 0.35 * t; // subtle

                        // With the numbers above, 0.924 rad blends toward 0.598 rad by 0.21,
                        // giving 0.856 rad (about 49.0°). Only the horizontal angle is blended;
                        // the vertical angle stays flat.
                        hFovRad = Fov_Lerp(hFovRad, arcAngle, w);
                    }
                }

                FovHFovDeg = Fov_RadToDeg(hFovRad);
                FovVFovDeg = Fov_RadToDeg(vFovRad);
                // 4) 3-screen ("triples") correction
                if (FovIsTriples)
                {
                    // Side screens are yawed inward by FovTripleAngleDeg on each side.
                    double yawRad = Fov_DegToRad(Fov_Clamp(FovTripleAngleDeg, 0.0, 85.0));
                    // The side yaw is clamped to 0–85° and a negative bezel gap is treated as 0.
                    double bezelMm = Math.Max(0.0, FovBezelGapMm);

                    // Side panels can be a different size than the center panel.
                    // If you do not type triple dimensions, EVLEREN assumes the same size as center.
                    double triDiagIn = (FovTripleDiagonalInches > 0.01) ? FovTripleDiagonalInches : FovDiagonalInches;
                    // A side diagonal of 0.01 inch or less means "not entered", so the centre
                    // diagonal is used instead.
                    double sideDiagMm = Math.Max(1.0, triDiagIn) * 25.4;
                    (double aw, double ah) = Fov_ParseAspect(FovAspectPreset);
                    // The side panels are assumed to share the centre's aspect preset, so the same
                    // width formula as the centre applies.
                    double aspect = aw / ah;
                    double sideH = sideDiagMm / Math.Sqrt(aspect * aspect + 1.0);
                    double sideW = aspect * sideH;

                    FovTriplesHFovDeg = Fov_ComputeTriplesHFovDeg(FovScreenWidthMm, sideW, distanceMm, yawRad, bezelMm);
                }
                else
                {
                    // Without triples, this value is 0 and the horizontal per-title values fall
                    // back to the flat angle.
                    FovTriplesHFovDeg = 0.0;
                }
                // Per-title convenience values.
                Fov_iRacing_HFovDeg = FovIsTriples ? FovTriplesHFovDeg : FovHFovDeg;
                // The horizontal per-title values switch to the triples span when triples are on.
                // The vertical one is always the flat vertical angle, which neither the curve
                // blend nor the triples geometry changes.
                Fov_AssettoCorsa_VFovDeg = FovVFovDeg;
                Fov_AMS2_HFovDeg = FovIsTriples ? FovTriplesHFovDeg : FovHFovDeg;

                FovStatus = "Computed. Verify distance + (if triples) side angle/bezel. Aspect auto-detect is best-effort only.";


                // Notifications are raised only after every value is assigned, so bindings never
                // read a half-computed set. The triple diagonal and curve radius inputs are raised
                // as well, although they are not changed here.
                RaisePropertyChanged(nameof(FovDetectedWidthMm));
                RaisePropertyChanged(nameof(FovDetectedHeightMm));
                RaisePropertyChanged(nameof(FovDetectedValid));
                RaisePropertyChanged(nameof(FovScreenWidthMm));
                RaisePropertyChanged(nameof(FovScreenHeightMm));
                RaisePropertyChanged(nameof(FovHFovDeg));
                RaisePropertyChanged(nameof(FovVFovDeg));
                RaisePropertyChanged(nameof(FovTriplesHFovDeg));
                RaisePropertyChanged(nameof(FovTripleDiagonalInches));
                RaisePropertyChanged(nameof(FovTripleCurveRadiusMm));
                RaisePropertyChanged(nameof(FovStatus));

                RaisePropertyChanged(nameof(Fov_iRacing_HFovDeg));
                RaisePropertyChanged(nameof(Fov_AssettoCorsa_VFovDeg));
                RaisePropertyChanged(nameof(Fov_AMS2_HFovDeg));
            }
            catch (System.Exception ex)
            {
                // Only the status is notified here. Properties assigned before the failure keep
                // their new values but raise no change events.
                FovStatus = "FOV compute failed: " + ex.Message;
                RaisePropertyChanged(nameof(FovStatus));
            }
        }


        /// <summary>
        /// Splits on ':' and parses both sides with the invariant culture, accepting them only when
        /// each exceeds 0.1. "21:9" gives (21, 9) and "2.39:1" gives (2.39, 1). Null, "16x9", "0:9"
        /// or three parts all fall back to (16, 9).
        /// </summary>
        private static (double w, double h) Fov_ParseAspect(string preset)
        {
            try
            {
                // Parse like "16:9" / "21:9" / "32:9" / "48:9"
                // If parsing fails, default to 16:9.
                if (!string.IsNullOrWhiteSpace(preset))
                {
                    string[] parts = preset.Split(':');
                    double w, h;
                    if (parts.Length == 2
                        && double.TryParse(parts[0], NumberStyles.Any, CultureInfo.InvariantCulture, out w)
                        && double.TryParse(parts[1], NumberStyles.Any, CultureInfo.InvariantCulture, out h)
                        && w > 0.1 && h > 0.1)
                        return (w, h);
                }
            }
            catch
            {
                // ignore
            }
            return (16.0, 9.0);
        }

        /// <summary>
        /// Degree and radian conversions share the single π / 180 factor.
        /// </summary>
        private static double Fov_DegToRad(double deg) => deg * Math.PI / 180.0;
        private static double Fov_RadToDeg(double rad) => rad * 180.0 / Math.PI;

        private static double Fov_Clamp(double v, double min, double max)
        {
            // If min exceeds max, the result is min.
            return Math.Max(min, Math.Min(max, v));
        }

        private static double Fov_Clamp01(double v)
        {
            // NaN fails both comparisons and is returned unchanged.
            if (v < 0) return 0;
            if (v > 1) return 1;
            return v;
        }

        private static double Fov_Lerp(double a, double b, double t)
        {
            // Clamping t keeps the result between a and b, so a weight outside 0–1 cannot
            // overshoot.
            t = Fov_Clamp01(t);
            return a + (b - a) * t;
        }

        
        // ---------- Triples (3-screen) horizontal FOV ----------

        private static double Fov_ComputeTriplesHFovDeg(double centerScreenWidthMm, double sideScreenWidthMm, double distanceMm, double sideAngleRad, double bezelGapMm)
        {
            // Side panels sit beside the center panel with a fixed bezel gap
            // and are yawed inward by sideAngleRad on each side.
            // We compute the enclosing horizontal FOV from the outermost corners.

            // Center panel spans X in [-cW/2 - gap, +cW/2 + gap]
            double cW = centerScreenWidthMm;
            // The coordinates put X to the right and Z straight ahead from the eye, in mm. A side
            // width of 1 mm or less falls back to the centre width.
            double sW = (sideScreenWidthMm > 1.0) ? sideScreenWidthMm : centerScreenWidthMm;
            double D = distanceMm;
            double gap = bezelGapMm;

            // The inner edges of the side panels start at ±(cW/2 + gap) on the same plane as the
            // centre panel, at depth D.
            var leftCenter = new Fov_Vec2(-(cW / 2.0 + gap), D);
            var rightCenter = new Fov_Vec2(+(cW / 2.0 + gap), D);

            // Each outer corner is the inner edge plus the side width rotated toward the viewer.
            // Left gets +angle and right gets −angle, so both corners move to smaller Z by
            // sW·sin(angle).
            Fov_Vec2 leftOuter = leftCenter + Fov_Rotate2(new Fov_Vec2(-sW, 0.0), +sideAngleRad);
            Fov_Vec2 rightOuter = rightCenter + Fov_Rotate2(new Fov_Vec2(+sW, 0.0), -sideAngleRad);

            // Atan2(X, Z) measures each corner's angle from straight ahead, with right positive.
            // It stays valid when a corner sits level with or behind the eye (Z ≤ 0), where a side
            // exceeds 90°.
            double angLeft = Math.Atan2(leftOuter.X, leftOuter.Z);
            double angRight = Math.Atan2(rightOuter.X, rightOuter.Z);

            // For example, with 597.7 mm panels, D = 600, no gap and 60° yaw, the right corner is
            // at (597.7, 82.4). That gives 82.15° per side, so the span is 164.3°.
            double hFov = Math.Abs(angRight - angLeft);
            return Fov_RadToDeg(hFov);
        }

        private static Fov_Vec2 Fov_Rotate2(Fov_Vec2 v, double rad)
        {
            // Applies the standard 2D rotation matrix [cos −sin; sin cos] to (X, Z); a positive
            // angle turns counter-clockwise in that plane.
            double cs = Math.Cos(rad);
            double sn = Math.Sin(rad);
            return new Fov_Vec2(v.X * cs - v.Z * sn, v.X * sn + v.Z * cs);
        }

        /// <summary>
        /// Registers one SimHub property per lane in the pulse output manifest, typed double for
        /// numeric lanes and string for the rest, each reading live from _setupPulseBus. The export
        /// names are saved for RaiseSetupPulseExportPropertiesChanged. A failure partway leaves the
        /// delegates attached so far, and the name list stays unset.
        /// </summary>
        private void AttachRigSetupPulseDelegates()
        {
            try
            {
                var names = new System.Collections.Generic.List<string>();
                foreach (RigSetupPulseOutputLane candidate in RigSetupPulseOutputManifest.GetAllLanes())
                {
                    // Each lambda captures this per-iteration local, so every delegate reads its
                    // own lane.
                    RigSetupPulseOutputLane lane = candidate;
                    // Lanes that are null or have a blank export name are skipped and get no
                    // property.
                    if (lane == null || string.IsNullOrWhiteSpace(lane.ExportPropertyName)) continue;
                    names.Add(lane.ExportPropertyName);

                    if (lane.IsNumeric)
                    {
                        this.AttachDelegate<EVLERENPlugin, double>(
                            lane.ExportPropertyName,
                            () => GetSetupPulseNumericOutput(lane));
                    }
                    else
                    {
                        this.AttachDelegate<EVLERENPlugin, string>(
                            lane.ExportPropertyName,
                            () => GetSetupPulseTextOutput(lane));
                    }
                }
                // Names are de-duplicated case-insensitively, so a name shared by two lanes is
                // notified once per refresh.
                _setupPulseExportPropertyNames = names.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            }
            catch
            {
            }
        }

        private double GetSetupPulseNumericOutput(RigSetupPulseOutputLane lane)
        {
            return _setupPulseBus.GetNumericOutput(lane);
        }

        private string GetSetupPulseTextOutput(RigSetupPulseOutputLane lane)
        {
            return _setupPulseBus.GetTextOutput(lane);
        }

        private void StartSetupPulseExportRefresh()
        {
            try
            {
                // The refresh window is the pulse duration plus 0.75 s, with a 1.25 s minimum. A
                // 0.3 s pulse refreshes for 1.25 s, and a 2 s pulse for 2.75 s. Each new request
                // extends the window from now.
                double duration = Math.Max(1.25, _setupPulseBus.DurationSeconds + 0.75);
                // The deadline is written under the same lock the timer callback reads it under,
                // so a stop and a new start cannot interleave mid-check.
                lock (_setupPulseExportRefreshLock)
                {
                    _setupPulseExportRefreshUntilUtc = DateTime.UtcNow.AddSeconds(duration);
                    EnsureSetupPulseExportRefreshTimerUnsafe();
                    if (_setupPulseExportRefreshTimer != null && !_setupPulseExportRefreshTimer.Enabled)
                        _setupPulseExportRefreshTimer.Start();
                }
                // Publishes once straight away, so the first pulse values do not wait for the
                // first 33 ms tick.
                RaiseSetupPulseExportPropertiesChanged();
            }
            catch
            {
            }
        }

        /// <summary>
        /// The caller must already hold _setupPulseExportRefreshLock; the shown callers only call
        /// it inside that lock. It creates a single auto-repeating 33 ms timer but does not start
        /// it.
        /// </summary>
        private void EnsureSetupPulseExportRefreshTimerUnsafe()
        {
            if (_setupPulseExportRefreshTimer != null) return;
            _setupPulseExportRefreshTimer = new System.Timers.Timer(33.0);
            _setupPulseExportRefreshTimer.AutoReset = true;
            _setupPulseExportRefreshTimer.Elapsed += SetupPulseExportRefreshTimer_Elapsed;
        }

        /// <summary>
        /// Runs on each timer tick and stops the timer once the deadline has passed. The tick that
        /// stops it still raises the properties, so the final state after the pulse is published.
        /// </summary>
        private void SetupPulseExportRefreshTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                lock (_setupPulseExportRefreshLock)
                {
                    if (DateTime.UtcNow > _setupPulseExportRefreshUntilUtc && _setupPulseExportRefreshTimer != null)
                        _setupPulseExportRefreshTimer.Stop();
                }
                RaiseSetupPulseExportPropertiesChanged();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Raises the status text plus every export name, both bare and with the "EVLERENPlugin."
        /// prefix. The array reference is read into a local once, so replacing the field does not
        /// disturb a loop in progress.
        /// </summary>
        private void RaiseSetupPulseExportPropertiesChanged()
        {
            try
            {
                RaisePropertyChanged(nameof(SetupPulseStatusText));
                var names = _setupPulseExportPropertyNames;
                if (names == null || names.Length == 0) return;
                foreach (var name in names)
                {
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    RaisePropertyChanged(name);
                    RaisePropertyChanged("EVLERENPlugin." + name);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Wraps the UI fields in a request, queues it on the bus and starts the export refresh. It
        /// returns the id the bus reports adopting. On any exception it returns text beginning
        /// "Pulse bus rejected:" instead, so callers get either an id or an error message in the
        /// same string.
        /// </summary>
        public string QueueRigTestPulseFromUi(string requestId, string zoneId, string displayName, string family, string routeKey, bool isGroup, string[] targetZoneIds, string origin, string requester)
        {
            try
            {
                var req = new RigTestPulseRequest(requestId, zoneId, displayName, family, routeKey, isGroup, targetZoneIds, origin, requester);
                string adoptedId = _setupPulseBus.Queue(req, requestId);
                StartSetupPulseExportRefresh();
                RaisePropertyChanged(nameof(SetupPulseStatusText));
                return adoptedId;
            }
            catch (Exception ex)
            {
                return "Pulse bus rejected: " + ex.Message;
            }
        }

        /// <summary>
        /// Appends the zone id after " ::: " only when the snapshot has a non-blank zone.
        /// </summary>
        public string SetupPulseStatusText
        {
            get
            {
                RigSetupPulseSnapshot snapshot = _setupPulseBus.GetSnapshot();
                if (!string.IsNullOrWhiteSpace(snapshot.ZoneId))
                    return snapshot.Status + " ::: " + snapshot.ZoneId;
                return snapshot.Status;
            }
        }

        /// <summary>
        /// These getters are thin readers over _setupPulseBus, each computing its value at the
        /// moment it is called.
        /// </summary>
        private double GetSetupPulseActiveOutput()
        {
            return _setupPulseBus.GetActive();
        }

        private double GetSetupPulseEnvelopeOutput()
        {
            return _setupPulseBus.GetEnvelope();
        }

        private double GetSetupPulseMasterOutput()
        {
            return _setupPulseBus.GetMasterOutput();
        }

        private double GetSetupPulseForZone(string zoneId)
        {
            return _setupPulseBus.GetZoneOutput(zoneId);
        }

        /// <summary>
        /// Each snapshot getter makes its own GetSnapshot call instead of sharing one snapshot.
        /// </summary>
        private string GetSetupPulseStatus()
        {
            return _setupPulseBus.GetSnapshot().Status;
        }

        private string GetSetupPulseRequestId()
        {
            return _setupPulseBus.GetSnapshot().RequestId;
        }

        private string GetSetupPulseZoneId()
        {
            return _setupPulseBus.GetSnapshot().ZoneId;
        }

        private string GetSetupPulseDisplayName()
        {
            return _setupPulseBus.GetSnapshot().DisplayName;
        }

        private string GetSetupPulseFamily()
        {
            return _setupPulseBus.GetSnapshot().Family;
        }

        private string GetSetupPulseRouteKey()
        {
            return _setupPulseBus.GetSnapshot().RouteKey;
        }

        private string GetSetupPulseTargetsCsv()
        {
            return _setupPulseBus.GetSnapshot().TargetsCsv;
        }

        private string GetSetupPulseActiveTargetsCsv()
        {
            return _setupPulseBus.GetActiveTargetsCsv();
        }

        /// <summary>
        /// The count is returned as a double, unlike the string getters above it.
        /// </summary>
        private double GetSetupPulseTargetCount()
        {
            return _setupPulseBus.GetActiveTargetCount();
        }
        /// <summary>
        /// Called on each UI settings change. Global settings save at most every 2 s and per-game
        /// settings at most every 5 s, and save errors are swallowed. The profile-status properties
        /// are raised whether or not anything was written.
        /// </summary>
        public void NotifySettingsUiChanged()
        {
            // Throttled disk write so slider-drags do not hammer IO
            try
            {
                MaybePersistGlobalSettings();
                MaybePersistPerGameSettings(_currentGameId);
            }
            catch
            {
            }
            // Let UI/status related properties update
            RaisePropertyChanged(nameof(ActiveGameProfileLabel));
            RaisePropertyChanged(nameof(IsCurrentProfileModified));
            RaisePropertyChanged(nameof(IsCurrentProfileCustomTuningActive));
            RaisePropertyChanged(nameof(IsCurrentProfileDirty));
        }

        private void MaybePersistPerGameSettings(string gameId)
        {
            // Without a current game id there is no per-game file to write to.
            if (string.IsNullOrWhiteSpace(gameId)) return;
            DateTime now = DateTime.UtcNow;
            // Inside the 5 s window, nothing is captured and the change waits for the next call
            // after the window ends. For example, a change saved at t = 0 and another at t = 3 is
            // written by the first call at t ≥ 5.
            if ((now - _lastPerGameSaveUtc).TotalSeconds < 5.0) return;
            var current = CaptureCurrentPerGameSettings();
            // The save time moves only when something is written, so calls with no change do not
            // push the next save further away.
            if (!PerGameSettingsEqual(current, _lastSavedPerGameSettings))
            {
                SavePerGameSettings(gameId, current);
                _lastSavedPerGameSettings = current;
                _lastPerGameSaveUtc = now;
            }
        }

        /// <summary>
        /// Works like the per-game save but with a 2 s window and no game id requirement.
        /// </summary>
        private void MaybePersistGlobalSettings()
        {
            DateTime now = DateTime.UtcNow;
            if ((now - _lastGlobalSaveUtc).TotalSeconds < 2.0) return;
            var current = CaptureCurrentGlobalSettings();
            if (!GlobalSettingsEqual(current, _lastSavedGlobalSettings))
            {
                SaveGlobalSettings(current);
                _lastSavedGlobalSettings = current;
                _lastGlobalSaveUtc = now;
            }
        }

        /// <summary>
        /// A null aspect preset is stored as "16:9", the same fallback Fov_ParseAspect uses.
        /// </summary>
        private GlobalSettingsSnapshot CaptureCurrentGlobalSettings() => new GlobalSettingsSnapshot
        {
            DebugMode = this.DebugMode,
            TyreSlipLogging = TyreSlipLogging,
            SuspensionLogging = SuspensionLogging,
            ReplayLogging = ReplayLogging,
            AutoStartEnabled = AutoStartEnabled,
            FovUseAutoDetect = this.FovUseAutoDetect,
            FovDiagonalInches = this.FovDiagonalInches,
            FovAspectPreset = this.FovAspectPreset ?? "16:9",
            FovDistanceCm = this.FovDistanceCm,
            FovIsCurved = this.FovIsCurved,
            FovCurveRadiusMm = this.FovCurveRadiusMm,
            FovIsTriples = this.FovIsTriples,
            FovTripleAngleDeg = this.FovTripleAngleDeg,
            FovTripleDiagonalInches = this.FovTripleDiagonalInches,
            FovTripleCurveRadiusMm = this.FovTripleCurveRadiusMm,
            FovBezelGapMm = this.FovBezelGapMm,
        };

        /// <summary>
        /// Doubles are equal within 1e-9, the curve radii are compared exactly, and the aspect
        /// preset is compared case-insensitively with null treated as empty. Two null snapshots are
        /// equal, but one null and one not are different.
        /// </summary>
        private static bool GlobalSettingsEqual(GlobalSettingsSnapshot a, GlobalSettingsSnapshot b)
        {
            bool eqD(double x, double y) => Math.Abs(x - y) <= 1e-9;
            if (a == null && b == null) return true;
            if (a == null || b == null) return false;
            if (a.DebugMode != b.DebugMode) return false;
            if (a.TyreSlipLogging != b.TyreSlipLogging) return false;
            if (a.SuspensionLogging != b.SuspensionLogging) return false;
            if (a.ReplayLogging != b.ReplayLogging) return false;
            if (a.AutoStartEnabled != b.AutoStartEnabled) return false;
            if (a.FovUseAutoDetect != b.FovUseAutoDetect) return false;
            if (!eqD(a.FovDiagonalInches, b.FovDiagonalInches)) return false;
            if (!string.Equals(a.FovAspectPreset ?? "", b.FovAspectPreset ?? "", StringComparison.OrdinalIgnoreCase)) return false;
            if (!eqD(a.FovDistanceCm, b.FovDistanceCm)) return false;
            if (a.FovIsCurved != b.FovIsCurved) return false;
            if (a.FovCurveRadiusMm != b.FovCurveRadiusMm) return false;
            if (a.FovIsTriples != b.FovIsTriples) return false;
            if (!eqD(a.FovTripleAngleDeg, b.FovTripleAngleDeg)) return false;
            if (!eqD(a.FovTripleDiagonalInches, b.FovTripleDiagonalInches)) return false;
            if (a.FovTripleCurveRadiusMm != b.FovTripleCurveRadiusMm) return false;
            if (!eqD(a.FovBezelGapMm, b.FovBezelGapMm)) return false;
            return true;
        }
        private static string GetGlobalSettingsFilePath()
        {
            // Creates PluginsData/EVLEREN as a side effect when it is missing.
            string root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PluginsData", "EVLEREN");
            if (!Directory.Exists(root)) Directory.CreateDirectory(root);
            return Path.Combine(root, "EVLEREN_Global.ini");
        }

        private string GetFovGameMapFilePath()
        {
            string root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PluginsData", "EVLEREN");
            if (!Directory.Exists(root)) Directory.CreateDirectory(root);
            return Path.Combine(root, "EVLEREN_FovGameMap.ini");
        }

        /// <summary>
        /// Writes the default game-to-FOV-type map only when no file exists yet, so an existing
        /// file is never overwritten. Each entry is GameId=TYPE|note, and lines starting with '#'
        /// hold explanatory text. Write failures are ignored.
        /// </summary>
        private void EnsureFovGameMapFileExists()
        {
            // HFOV - horizontal field of view angle of the game.
            // VFOV - vertical field of view angle of the game.
            // F1_SLIDER - camera FOV slider used in F1 games.
            // OTHER - title does not use a common FOV axis or slider.
            try
            {
                string path = GetFovGameMapFilePath();
                if (!File.Exists(path))
                {
                    File.WriteAllText(path,
                        "\"# EVLEREN FOV game mapping\n" +
                        "# Format: GameId=TYPE|optional note\n" +
                        "# TYPE: HFOV, VFOV, F1_SLIDER, OTHER\n" +
                        "#\n" +
                        "# This file tells EVLEREN which FOV representation a title expects in its in-game setting.\n" +
                        "# EVLEREN always computes both HFOV and VFOV from your physical setup.\n\n" +
                        "American Truck Simulator=HFOV|Truck sims typically expose horizontal FOV.\n" +
                        "Assetto Corsa=VFOV|AC uses vertical degrees for FOV.\n" +
                        "Assetto Corsa - Running=VFOV|Same as Assetto Corsa (SimHub may include status suffix).\n" +
                        "Assetto Corsa Competizione=VFOV|ACC uses vertical degrees for FOV.\n" +
                        "Assetto Corsa EVO=VFOV|Assumed vertical (verify on release).\n" +
                        "Assetto Corsa Rally=VFOV|Assumed vertical (verify).\n" +
                        "Automobilista 2=HFOV|AMS2 commonly uses horizontal FOV.\n" +
                        "BeamNG.drive=HFOV|BeamNG uses horizontal FOV.\n" +
                        "DiRT Rally 2.0=HFOV|DR2 commonly uses horizontal FOV.\n" +
                        "EA SPORTS™ WRC=HFOV|WRC titles commonly use horizontal FOV.\n" +
                        "F1 2019=F1_SLIDER|F1 series uses a camera-FOV scale/slider (not pure HFOV/VFOV degrees).\n" +
                        "F1® 25=F1_SLIDER|F1 series uses a camera-FOV scale/slider (not pure HFOV/VFOV degrees).\n" +
                        "Formula Legends=OTHER|Non-standard camera/FOV behaviour; show both.\n" +
                        "ForzaHorizon4=OTHER|Forza cockpit camera FOV behaviour varies; show both.\n" +
                        "Gravel=HFOV|Commonly treated as horizontal FOV.\n" +
                        "GRID Legends=HFOV|Commonly treated as horizontal FOV.\n" +
                        "iRacing Arcade Demo=HFOV|iRacing uses horizontal FOV.\n" +
                        "Le Mans Ultimate=OTHER|Confirm in-game FOV axis; show both.\n" +
                        "MudRunner=OTHER|Non-standard camera/FOV behaviour; show both.\n" +
                        "MXGP 2021 - The Official Motocross Videogame=OTHER|Non-standard camera/FOV behaviour; show both.\n" +
                        "Need for Speed™=OTHER|Often camera zoom style, not a pure FOV axis.\n" +
                        "Project CARS 2=HFOV|Project CARS series uses horizontal FOV.\n" +
                        "Project Motor Racing=OTHER|Unknown / not documented; show both.\n" +
                        "RaceRoom Racing Experience=OTHER|RaceRoom uses a multiplier style; show both.\n" +
                        "The Crew=OTHER|Camera zoom style; show both.\n" +
                        "TT Isle Of Man: Ride on the Edge 3=HFOV|Commonly treated as horizontal FOV.\n" +
                        "WRC 10 FIA World Rally Championship=HFOV|Commonly treated as horizontal FOV.\n" +
                        "WRC 9 FIA World Rally Championship=HFOV|Commonly treated as horizontal FOV.\n" +
                        "Wreckfest 2=OTHER|Unknown; show both.\n\n\"",
                        Encoding.UTF8);
                }
            }
            catch { }
        }

    }
}
