/*
 * Sets the plugin up in SimHub at startup. It stores the plugin manager, then loads license, demo
 * state and global settings, prepares the auto-start and FOV game maps, starts an update check,
 * and finally attaches the telemetry properties. Each AttachDelegate call binds a property name to
 * a lambda, so the value is computed from the plugin's fields or output getters when the property
 * is read, not copied once here. IsDevMode is checked during attaching, and it decides whether raw
 * and debug signals exist next to the public effect outputs. All loading happens before any
 * attaching, so the first reads already see restored state.
 */
using GameReaderCommon;
using EVLEREN.Core;
using EVLEREN.UI;
using Newtonsoft.Json;
using SimHub.Plugins;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;

namespace EVLEREN
{
    public partial class EVLERENPlugin : IPlugin, IDataPlugin, IWPFSettings, INotifyPropertyChanged
    {
        // =========================================================
        // DELEGATE NAMES / CATEGORIES
        // =========================================================
        public void Init(PluginManager pluginManager)
        {
            // The manager is stored before any other step runs, so it is already set for
            // everything Init calls afterwards.
            PluginManager = pluginManager;
            TryRegisterHotkey();

            try
            {
                // Key and cache share one try block. If LoadLicenseKey throws, LoadLicenseCache is
                // skipped too and the exception is swallowed, so the license fields keep whatever
                // they held before.
                LoadLicenseKey();
                LoadLicenseCache();
            }
            catch
            {
                // Activation/license storage must never break plugin startup.
            }

            // Must load before any delegates are attached so PluginManager reads the
            // initial demo state.
            try
            {
                LoadDemoState();
            }
            catch
            {
                // Test mode state is recoverable: if load fails, start in normal mode.
            }

            try
            {
                // Three outcomes are possible: a non-null load, a null result, or an exception.
                // All three end with the current field values captured in
                // _lastSavedGlobalSettings, but only a non-null load applies values and stamps the
                // save time.
                var settings = LoadGlobalSettings();
                if (settings != null)
                {
                    // If ApplyGlobalSettings throws partway through, control jumps to the catch
                    // below with some fields already changed.
                    ApplyGlobalSettings(settings);
                    // The capture happens after applying, so the snapshot holds the values just
                    // loaded rather than the defaults they replaced.
                    _lastSavedGlobalSettings = CaptureCurrentGlobalSettings();
                    // _lastGlobalSaveUtc is set only on this path; when nothing was loaded it
                    // keeps its prior value.
                    _lastGlobalSaveUtc = DateTime.UtcNow;
                }
                else
                {
                    // No settings came back, so the snapshot records the fields' current values
                    // with nothing applied to them.
                    _lastSavedGlobalSettings = CaptureCurrentGlobalSettings();
                }
            }
            catch
            {
                // Any exception from loading or applying lands here. The snapshot then records the
                // fields as they stand, which may be partly applied.
                _lastSavedGlobalSettings = CaptureCurrentGlobalSettings();
            }

            // Each Ensure call runs before its matching load, so that load finds a file to read.
            // None of the steps from here to the update check sits in a try block, so an exception
            // in them leaves Init before any delegate is attached.
            EnsureFovGameMapFileExists();
            EnsureAutoStartMapFileExists();
            LoadAutoStartMap();
            LoadAutoStartRowsForSelectedGame();
            // The notification is raised after the map file is ensured and loaded, so anything
            // bound to AutoStartMapPath refreshes only once that file exists.
            RaisePropertyChanged(nameof(AutoStartMapPath));
            // The FOV map is loaded before UpdateFovGameAdvice runs, and the advice is computed
            // for whatever _currentGameId holds when Init runs.
            LoadFovGameMap();
            UpdateFovGameAdvice(_currentGameId);
            RefreshAutoStartKnownGames();

            // The update check starts only after settings and both maps have been loaded.
            TryStartUpdateCheck();

            // Expose a basic normalized RPM delegate for internal diagnostics only.
            // Public users should not see arbitrary engine delegates in SimHub / RGB.io.
            if (IsDevMode)
            {
                // IsDevMode is read here and at each later gate only while Init runs. Changing the
                // mode afterwards neither adds nor removes these properties; that takes another
                // Init.
                this.AttachDelegate(
                    "EVLEREN.Engine.RpmNorm",
                    () => _rpmNorm);
                // Brake shares the dev gate with RpmNorm.
                this.AttachDelegate(
                    "EVLEREN.Engine.Brake",
                    () => _brake);
            }

            // Throttle is public even though rpm and brake are dev-only, and it is a direct field
            // read.
            this.AttachDelegate(
                "EVLEREN.Engine.Throttle",
                () => _throttle);

            // From here on, many public outputs call a Get...Output method on every read instead
            // of returning a raw field. Whatever those getters compute therefore applies to every
            // consumer of the property.
            this.AttachDelegate(
                "EVLEREN.Engine.FrontIntensity",
                () => GetEngineFrontIntensityOutput());
            this.AttachDelegate(
                "EVLEREN.Engine.RearIntensity",
                () => GetEngineRearIntensityOutput());
            this.AttachDelegate(
                "EVLEREN.Engine.FLIntensity",
                () => GetEngineFLOutput());
            this.AttachDelegate(
                "EVLEREN.Engine.FRIntensity",
                () => GetEngineFROutput());
            this.AttachDelegate(
                "EVLEREN.Engine.RLIntensity",
                () => GetEngineRLOutput());
            this.AttachDelegate(
                "EVLEREN.Engine.RRIntensity",
                () => GetEngineRROutput());


            // Raw base car signals and the steering string are useful for internal
            // diagnostics, but must not appear as public delegates in SimHub/RGB.io.
            if (IsDevMode)
            {
                this.AttachDelegate(
                    "EVLEREN.Car.SpeedNorm",
                    () => _speedNorm);
                // _steerString is the only string among the dev-mode car signals, and it is
                // returned as-is with no null fallback.
                this.AttachDelegate(
                    "EVLEREN.Meta.SteerString",
                    () => _steerString);
            }

            // Raw steering angle is an input, not an output candidate.
            // Normalized steering remains as the public Core/debug signal.
            this.AttachDelegate(
                "EVLEREN.Car.SteerNorm",
                () => _steerNorm);
            // Both the plain and signed steering values are public, each read straight from its
            // field.
            this.AttachDelegate(
                "EVLEREN.Car.SteerNormSigned",
                () => _steerNormSigned);

            // Active game is useful for future mapping and RGB.io state sync.
            this.AttachDelegate(
                "EVLEREN.System.ActiveGame",
                () => _currentGameId ?? "UnknownGame");

            // ActiveGame above reports "UnknownGame" whenever _currentGameId is null, so that
            // property never reads as null. The rig-setup pulse properties are attached by a
            // separate helper at this point in the sequence.
            AttachRigSetupPulseDelegates();

            // ---------------- FOV ----------------

            this.AttachDelegate(
                "EVLEREN.FOV.HFOV",
                () => FovHFovDeg);
            // The FOV values are read through properties on each query, so a value changed in
            // settings shows on the next read without attaching again.
            this.AttachDelegate(
                "EVLEREN.FOV.VFOV",
                () => FovVFovDeg);
            this.AttachDelegate(
                "EVLEREN.FOV.TriplesHFOV",
                () => FovTriplesHFovDeg);
            // String FOV properties turn null into an empty string, so readers never receive null.
            // GameFovType below is the exception and uses "Unknown" instead.
            this.AttachDelegate(
                "EVLEREN.FOV.Status",
                () => FovStatus ?? "");
            this.AttachDelegate(
                "EVLEREN.FOV.DistanceCm",
                () => FovDistanceCm);
            this.AttachDelegate(
                "EVLEREN.FOV.DiagonalInches",
                () => FovDiagonalInches);
            this.AttachDelegate(
                "EVLEREN.FOV.AspectPreset",
                () => FovAspectPreset ?? "");
            // Boolean flags are exposed as ints, 1 for true and 0 for false; for example,
            // FovIsTriples set to true reads as 1. IsCurved below follows the same mapping.
            this.AttachDelegate(
                "EVLEREN.FOV.IsTriples",
                () => FovIsTriples ? 1 : 0);
            this.AttachDelegate(
                "EVLEREN.FOV.TripleAngleDeg",
                () => FovTripleAngleDeg);
            this.AttachDelegate(
                "EVLEREN.FOV.BezelGapMm",
                () => FovBezelGapMm);
            this.AttachDelegate(
                "EVLEREN.FOV.IsCurved",
                () => FovIsCurved ? 1 : 0);
            this.AttachDelegate(
                "EVLEREN.FOV.CurveRadiusMm",
                () => FovCurveRadiusMm);
            this.AttachDelegate(
                "EVLEREN.FOV.GameId",
                () => FovGameId ?? "");
            // Unlike the other FOV strings, a null game FOV type reads as "Unknown" rather than an
            // empty string.
            this.AttachDelegate(
                "EVLEREN.FOV.GameFovType",
                () => FovGameFovType ?? "Unknown");
            this.AttachDelegate(
                "EVLEREN.FOV.GameAdvice",
                () => FovGameAdvice ?? "");
            // The recommended value is passed through without any null or range handling.
            this.AttachDelegate(
                "EVLEREN.FOV.GameRecommendedValue",
                () => FovGameRecommendedValue);
            this.AttachDelegate(
                "EVLEREN.FOV.GameMappingStatus",
                () => FovGameMappingStatus ?? "");
            // ---------------- TYRE ----------------

            this.AttachDelegate(
                "EVLEREN.Tyres.FL.Intensity",
                () => _tyreFL);
            // Every tyre intensity here is a plain field read with no getter, including the front,
            // rear and combined ones. Each reports whatever the update code last stored.
            this.AttachDelegate(
                "EVLEREN.Tyres.FR.Intensity",
                () => _tyreFR);
            this.AttachDelegate(
                "EVLEREN.Tyres.RL.Intensity",
                () => _tyreRL);
            this.AttachDelegate(
                "EVLEREN.Tyres.RR.Intensity",
                () => _tyreRR);
            this.AttachDelegate(
                "EVLEREN.Tyres.Front.Intensity",
                () => _tyreFront);
            this.AttachDelegate(
                "EVLEREN.Tyres.Rear.Intensity",
                () => _tyreRear);
            this.AttachDelegate(
                "EVLEREN.Tyres.All.Intensity",
                () => _tyresAll);

            // Raw motion axes are useful in dev mode. Public mode keeps motion
            // as a combined Chassis Load output so users do not see half-baked axes.
            if (IsDevMode)
            {
                // ---------------- MOTION ----------------

                this.AttachDelegate(
                    "EVLEREN.Road.SurgeNorm",
                    () => _surgeNorm);
                // These axes, like the Motion ones below, read their fields directly, with nothing
                // between the field and the property.
                this.AttachDelegate(
                    "EVLEREN.Road.SwayNorm",
                    () => _swayNorm);
                this.AttachDelegate(
                    "EVLEREN.Road.HeaveNorm",
                    () => _heaveNorm);

                this.AttachDelegate(
                    "EVLEREN.Motion.Surge",
                    () => _motionSurge);
                this.AttachDelegate(
                    "EVLEREN.Motion.Sway",
                    () => _motionSway);
                this.AttachDelegate(
                    "EVLEREN.Motion.Heave",
                    () => _motionHeave);

                // Pitch and roll are intentionally not public until implemented as
                // true orientation estimates.
                this.AttachDelegate(
                    "EVLEREN.Motion.Pitch",
                    () => 0.0);
                this.AttachDelegate(
                    "EVLEREN.Motion.Roll",
                    () => 0.0);
            }

            // ---------------- CHASSIS LOAD ----------------

            if (IsDevMode)
            {
                // ---------------- CHASSIS LOAD DEBUG ----------------

                this.AttachDelegate(
                    "EVLEREN.ChassisLoad.Debug.Known",
                    () => _chassisLoadDebug.LoadKnown ? 1.0 : 0.0);
                // Known is turned into a double, 1.0 or 0.0, unlike the FOV flags, which become
                // ints. Every debug value reads _chassisLoadDebug at query time, so all of them
                // reflect its latest contents.
                this.AttachDelegate(
                    "EVLEREN.ChassisLoad.Debug.Magnitude",
                    () => _chassisLoadDebug.Magnitude);
                this.AttachDelegate(
                    "EVLEREN.ChassisLoad.Debug.LateralSigned",
                    () => _chassisLoadDebug.LateralSigned);
                this.AttachDelegate(
                    "EVLEREN.ChassisLoad.Debug.LongitudinalSigned",
                    () => _chassisLoadDebug.LongitudinalSigned);
                this.AttachDelegate(
                    "EVLEREN.ChassisLoad.Debug.VerticalSigned",
                    () => _chassisLoadDebug.VerticalSigned);
                this.AttachDelegate(
                    "EVLEREN.ChassisLoad.Debug.Left",
                    () => _chassisLoadDebug.LeftLoad);
                this.AttachDelegate(
                    "EVLEREN.ChassisLoad.Debug.Right",
                    () => _chassisLoadDebug.RightLoad);
                this.AttachDelegate(
                    "EVLEREN.ChassisLoad.Debug.Front",
                    () => _chassisLoadDebug.FrontLoad);
                this.AttachDelegate(
                    "EVLEREN.ChassisLoad.Debug.Rear",
                    () => _chassisLoadDebug.RearLoad);
                this.AttachDelegate(
                    "EVLEREN.ChassisLoad.Debug.SourceConfidence",
                    () => _chassisLoadDebug.SourceConfidence);
                this.AttachDelegate(
                    "EVLEREN.ChassisLoad.Debug.DirectAccelConfidence",
                    () => _chassisLoadDebug.DirectAccelConfidence);
                this.AttachDelegate(
                    "EVLEREN.ChassisLoad.Debug.DerivedAccelConfidence",
                    () => _chassisLoadDebug.DerivedAccelConfidence);
                this.AttachDelegate(
                    "EVLEREN.ChassisLoad.Debug.DirectSurgeLoad",
                    () => _chassisLoadDebug.DirectSurgeLoad);
                this.AttachDelegate(
                    "EVLEREN.ChassisLoad.Debug.DirectSwayLoad",
                    () => _chassisLoadDebug.DirectSwayLoad);
                this.AttachDelegate(
                    "EVLEREN.ChassisLoad.Debug.DirectHeaveLoad",
                    () => _chassisLoadDebug.DirectHeaveLoad);
                this.AttachDelegate(
                    "EVLEREN.ChassisLoad.Debug.CorneringProof",
                    () => _chassisLoadDebug.CorneringProof);
                this.AttachDelegate(
                    "EVLEREN.ChassisLoad.Debug.BrakingProof",
                    () => _chassisLoadDebug.BrakingProof);
                this.AttachDelegate(
                    "EVLEREN.ChassisLoad.Debug.AccelerationProof",
                    () => _chassisLoadDebug.AccelerationProof);
                this.AttachDelegate(
                    "EVLEREN.ChassisLoad.Debug.CompressionProof",
                    () => _chassisLoadDebug.CompressionProof);
            }

            // Every public chassis load output comes from a getter. Together they cover overall
            // intensity, four directions, four corners, tension and a frequency in Hz.
            this.AttachDelegate(
                "EVLEREN.ChassisLoad.Intensity",
                () => GetChassisLoadIntensityOutput());
            this.AttachDelegate(
                "EVLEREN.ChassisLoad.FrontIntensity",
                () => GetChassisLoadFrontOutput());
            this.AttachDelegate(
                "EVLEREN.ChassisLoad.RearIntensity",
                () => GetChassisLoadRearOutput());
            this.AttachDelegate(
                "EVLEREN.ChassisLoad.LeftIntensity",
                () => GetChassisLoadLeftOutput());
            this.AttachDelegate(
                "EVLEREN.ChassisLoad.RightIntensity",
                () => GetChassisLoadRightOutput());
            this.AttachDelegate(
                "EVLEREN.ChassisLoad.FLIntensity",
                () => GetChassisLoadFLOutput());
            this.AttachDelegate(
                "EVLEREN.ChassisLoad.FRIntensity",
                () => GetChassisLoadFROutput());
            this.AttachDelegate(
                "EVLEREN.ChassisLoad.RLIntensity",
                () => GetChassisLoadRLOutput());
            this.AttachDelegate(
                "EVLEREN.ChassisLoad.RRIntensity",
                () => GetChassisLoadRROutput());
            this.AttachDelegate(
                "EVLEREN.ChassisLoad.Tension",
                () => GetChassisLoadTensionOutput());
            this.AttachDelegate(
                "EVLEREN.ChassisLoad.FrequencyHz",
                () => GetChassisLoadFrequencyHzOutput());

            // ---------------- SLIP ----------------

            this.AttachDelegate(
                "EVLEREN.Slip.FL",
                () => _slipFL);
            // Per-corner slip values are public raw fields, while the front and rear slip
            // intensities below exist only in dev mode.
            this.AttachDelegate(
                "EVLEREN.Slip.FR",
                () => _slipFR);
            this.AttachDelegate(
                "EVLEREN.Slip.RL",
                () => _slipRL);
            this.AttachDelegate(
                "EVLEREN.Slip.RR",
                () => _slipRR);

            if (IsDevMode)
            {
                this.AttachDelegate(
                    "EVLEREN.Slip.Front.Intensity",
                    () => _slipFrontIntensity);
                this.AttachDelegate(
                    "EVLEREN.Slip.Rear.Intensity",
                    () => _slipRearIntensity);
            }

            // All six EngineTyres getters receive the same 1.3 argument. If it changes, change all
            // six together, or one corner will be computed differently from the rest.
            this.AttachDelegate(
                "EVLEREN.EngineTyres.FrontIntensity",
                () => GetEngineTyresFrontOutput(1.3));
            this.AttachDelegate(
                "EVLEREN.EngineTyres.RearIntensity",
                () => GetEngineTyresRearOutput(1.3));
            this.AttachDelegate(
                "EVLEREN.EngineTyres.FLIntensity",
                () => GetEngineTyresFLOutput(1.3));
            this.AttachDelegate(
                "EVLEREN.EngineTyres.FRIntensity",
                () => GetEngineTyresFROutput(1.3));
            this.AttachDelegate(
                "EVLEREN.EngineTyres.RLIntensity",
                () => GetEngineTyresRLOutput(1.3));
            this.AttachDelegate(
                "EVLEREN.EngineTyres.RRIntensity",
                () => GetEngineTyresRROutput(1.3));

            // ---------------- ST TENSIONER BREAKDOWN (DEV MODE) ----------------
            if (IsDevMode)
            {
                // IsDirectTelemetryMode is evaluated inside each lambda, so it is checked on every
                // read, unlike IsDevMode. While it is true, the duck factor reads 0.0 and every
                // gain reads 1.0, whatever the fields hold; for example, an _stTensionerOscGain of
                // 0.6 still reports 1.0.
                this.AttachDelegate("EVLEREN.STTensioner.DuckFactor", () => IsDirectTelemetryMode ? 0.0 : _stTensionerDuckFactor);
                this.AttachDelegate("EVLEREN.STTensioner.TextureGain", () => IsDirectTelemetryMode ? 1.0 : _stTensionerTextureGain);
                this.AttachDelegate("EVLEREN.STTensioner.OscGain", () => IsDirectTelemetryMode ? 1.0 : _stTensionerOscGain);
                this.AttachDelegate("EVLEREN.STTensioner.HeroETGain", () => IsDirectTelemetryMode ? 1.0 : _stTensionerETGain);
                this.AttachDelegate("EVLEREN.STTensioner.HeroShiftGain", () => IsDirectTelemetryMode ? 1.0 : _stTensionerShiftGain);
                this.AttachDelegate("EVLEREN.STTensioner.HeroBrakeGain", () => IsDirectTelemetryMode ? 1.0 : _stTensionerBrakeGain);
                this.AttachDelegate("EVLEREN.STTensioner.HeroImpactGain", () => IsDirectTelemetryMode ? 1.0 : _stTensionerImpactGain);

                // The raw, envelope, weight and calculated-gain debug values below have no
                // IsDirectTelemetryMode override. In that mode they can therefore disagree with
                // the fixed gains reported above.
                this.AttachDelegate("EVLEREN.STTensioner.Debug.HeroETRaw", () => _stTensionerHeroETRaw);
                this.AttachDelegate("EVLEREN.STTensioner.Debug.HeroShiftRaw", () => _stTensionerHeroShiftRaw);
                this.AttachDelegate("EVLEREN.STTensioner.Debug.HeroBrakeRaw", () => _stTensionerHeroBrakeRaw);
                this.AttachDelegate("EVLEREN.STTensioner.Debug.HeroImpactRaw", () => _stTensionerHeroImpactRaw);
                this.AttachDelegate("EVLEREN.STTensioner.Debug.HeroCompositeRaw", () => _stTensionerHeroCompositeRaw);

                this.AttachDelegate("EVLEREN.STTensioner.Debug.HeroETEnv", () => _stTensionerHeroETEnv);
                this.AttachDelegate("EVLEREN.STTensioner.Debug.HeroShiftEnv", () => _stTensionerHeroShiftEnv);
                this.AttachDelegate("EVLEREN.STTensioner.Debug.HeroBrakeEnv", () => _stTensionerHeroBrakeEnv);
                this.AttachDelegate("EVLEREN.STTensioner.Debug.HeroImpactEnv", () => _stTensionerHeroImpactEnv);
                this.AttachDelegate("EVLEREN.STTensioner.Debug.HeroCompositeEnv", () => _stTensionerHeroCompositeEnv);

                this.AttachDelegate("EVLEREN.STTensioner.Debug.HeroPromote", () => _stTensionerHeroPromoteDbg);
                this.AttachDelegate("EVLEREN.STTensioner.Debug.WeightET", () => _stTensionerWeightETDbg);
                this.AttachDelegate("EVLEREN.STTensioner.Debug.WeightShift", () => _stTensionerWeightShiftDbg);
                this.AttachDelegate("EVLEREN.STTensioner.Debug.WeightBrake", () => _stTensionerWeightBrakeDbg);
                this.AttachDelegate("EVLEREN.STTensioner.Debug.WeightImpact", () => _stTensionerWeightImpactDbg);

                this.AttachDelegate("EVLEREN.STTensioner.Debug.HeroETWeighted", () => _stTensionerHeroETWeighted);
                this.AttachDelegate("EVLEREN.STTensioner.Debug.HeroShiftWeighted", () => _stTensionerHeroShiftWeighted);
                this.AttachDelegate("EVLEREN.STTensioner.Debug.HeroBrakeWeighted", () => _stTensionerHeroBrakeWeighted);
                this.AttachDelegate("EVLEREN.STTensioner.Debug.HeroImpactWeighted", () => _stTensionerHeroImpactWeighted);

                this.AttachDelegate("EVLEREN.STTensioner.Debug.HeroETGainCalc", () => _stTensionerETGainCalc);
                this.AttachDelegate("EVLEREN.STTensioner.Debug.HeroShiftGainCalc", () => _stTensionerShiftGainCalc);
                this.AttachDelegate("EVLEREN.STTensioner.Debug.HeroBrakeGainCalc", () => _stTensionerBrakeGainCalc);
                this.AttachDelegate("EVLEREN.STTensioner.Debug.HeroImpactGainCalc", () => _stTensionerImpactGainCalc);
            }

            // ---------------- TYRE SCRUB ----------------

            // Raw scrub env values are useful while tuning live, but not public telemetry.
            if (IsDevMode)
            {
                // Raw scrub envelopes are plain field reads; the public scrub outputs below go
                // through getters instead.
                this.AttachDelegate(
                    "EVLEREN.TyreScrub.FrontEnvRaw",
                    () => _scrubFrontEnv);
                this.AttachDelegate(
                    "EVLEREN.TyreScrub.RearEnvRaw",
                    () => _scrubRearEnv);
            }

            // Public effect outputs.
            this.AttachDelegate(
                "EVLEREN.TyreScrub.FrontIntensity",
                () => GetTyreScrubFrontOutput(1.2));
            // The front/rear and per-corner scrub getters all take 1.2, which differs from the 1.3
            // given to the EngineTyres getters.
            this.AttachDelegate(
                "EVLEREN.TyreScrub.RearIntensity",
                () => GetTyreScrubRearOutput(1.2));
            this.AttachDelegate(
                "EVLEREN.TyreScrub.FLIntensity",
                () => GetTyreScrubFLOutput(1.2));
            this.AttachDelegate(
                "EVLEREN.TyreScrub.FRIntensity",
                () => GetTyreScrubFROutput(1.2));
            this.AttachDelegate(
                "EVLEREN.TyreScrub.RLIntensity",
                () => GetTyreScrubRLOutput(1.2));
            this.AttachDelegate(
                "EVLEREN.TyreScrub.RRIntensity",
                () => GetTyreScrubRROutput(1.2));

            // ---------------- ROAD FEEL ----------------

            this.AttachDelegate(
                "EVLEREN.RoadFeel.FrontIntensity",
                () => GetRoadFeelFrontOutput());
            // The road feel getters take no argument, in contrast to the scrub and engine-tyre
            // getters.
            this.AttachDelegate(
                "EVLEREN.RoadFeel.RearIntensity",
                () => GetRoadFeelRearOutput());
            this.AttachDelegate(
                "EVLEREN.RoadFeel.FLIntensity",
                () => GetRoadFeelFLOutput());
            this.AttachDelegate(
                "EVLEREN.RoadFeel.FRIntensity",
                () => GetRoadFeelFROutput());
            this.AttachDelegate(
                "EVLEREN.RoadFeel.RLIntensity",
                () => GetRoadFeelRLOutput());
            this.AttachDelegate(
                "EVLEREN.RoadFeel.RRIntensity",
                () => GetRoadFeelRROutput());

            // ---------------- SUSPENSION ----------------

            this.AttachDelegate(
                "EVLEREN.Suspension.FL",
                () => _suspFLIntensity);
            // The four corner suspension intensities are raw fields, while the vibration and
            // impact outputs below are computed by getters.
            this.AttachDelegate(
                "EVLEREN.Suspension.FR",
                () => _suspFRIntensity);
            this.AttachDelegate(
                "EVLEREN.Suspension.RL",
                () => _suspRLIntensity);
            this.AttachDelegate(
                "EVLEREN.Suspension.RR",
                () => _suspRRIntensity);
            // Vibration and impact are separate outputs, each exposed per axle and per corner from
            // its own getter.
            this.AttachDelegate(
                "EVLEREN.Suspension.VibrationFront",
                () => GetSuspensionVibrationFrontOutput());
            this.AttachDelegate(
                "EVLEREN.Suspension.VibrationRear",
                () => GetSuspensionVibrationRearOutput());
            this.AttachDelegate(
                "EVLEREN.Suspension.ImpactFront",
                () => GetSuspensionImpactFrontOutput());
            this.AttachDelegate(
                "EVLEREN.Suspension.ImpactRear",
                () => GetSuspensionImpactRearOutput());
            this.AttachDelegate(
                "EVLEREN.Suspension.VibrationFL",
                () => GetSuspensionVibrationFLOutput());
            this.AttachDelegate(
                "EVLEREN.Suspension.VibrationFR",
                () => GetSuspensionVibrationFROutput());
            this.AttachDelegate(
                "EVLEREN.Suspension.VibrationRL",
                () => GetSuspensionVibrationRLOutput());
            this.AttachDelegate(
                "EVLEREN.Suspension.VibrationRR",
                () => GetSuspensionVibrationRROutput());
            this.AttachDelegate(
                "EVLEREN.Suspension.ImpactFL",
                () => GetSuspensionImpactFLOutput());
            this.AttachDelegate(
                "EVLEREN.Suspension.ImpactFR",
                () => GetSuspensionImpactFROutput());
            this.AttachDelegate(
                "EVLEREN.Suspension.ImpactRL",
                () => GetSuspensionImpactRLOutput());
            this.AttachDelegate(
                "EVLEREN.Suspension.ImpactRR",
                () => GetSuspensionImpactRROutput());

            // This gate covers both the suspension load envelopes and the whole surface and
            // grip-budget group that follows.
            if (IsDevMode)
            {
                this.AttachDelegate(
                    "EVLEREN.Suspension.Front.LoadEnv",
                    () => _suspLoadFrontEnv);
                this.AttachDelegate(
                    "EVLEREN.Suspension.Rear.LoadEnv",
                    () => _suspLoadRearEnv);

                // ---------------- SURFACE MODEL (GRIP BUDGET) ----------------

                this.AttachDelegate(
                    "EVLEREN.Surface.Grain",
                    () => _surfaceGrain);
                this.AttachDelegate(
                    "EVLEREN.Surface.Harshness",
                    () => _surfaceHarshness);
                this.AttachDelegate(
                    "EVLEREN.Surface.ImpactBias",
                    () => _surfaceImpactBias);
                // Grip budget per axle is a raw field exposed in dev mode only.
                this.AttachDelegate(
                    "EVLEREN.GripBudget.Front",
                    () => _gripBudgetFront);
                this.AttachDelegate(
                    "EVLEREN.GripBudget.Rear",
                    () => _gripBudgetRear);
                this.AttachDelegate(
                    "EVLEREN.Surface.Front.LoadEnv",
                    () => _surfaceLoadFrontEnv);
                this.AttachDelegate(
                    "EVLEREN.Surface.Rear.LoadEnv",
                    () => _surfaceLoadRearEnv);
            }

            // ---------------- BRAKE FEEL ----------------

            this.AttachDelegate(
                "EVLEREN.BrakeFeel.FrontIntensity",
                () => GetBrakeFeelFrontOutput());
            // The axle brake feel outputs are also reused by the BrakeNSlip blends below, so a
            // change to these getters changes both properties.
            this.AttachDelegate(
                "EVLEREN.BrakeFeel.RearIntensity",
                () => GetBrakeFeelRearOutput());

            // ---------------- BRAKE LOCK ----------------

            this.AttachDelegate(
                "EVLEREN.BrakeLock.FrontIntensity",
                () => GetBrakeLockFrontOutput());
            // The brake lock getters feed both their own properties and the BrakeNSlip blends.
            this.AttachDelegate(
                "EVLEREN.BrakeLock.RearIntensity",
                () => GetBrakeLockRearOutput());

            // ---------------- BRAKE + SLIP BLEND ----------------

            this.AttachDelegate(
                "EVLEREN.BrakeNSlip.FrontIntensity",
                () => Clamp01(Math.Max(GetBrakeFeelFrontOutput(), GetBrakeLockFrontOutput())));
            // Each BrakeNSlip output takes the larger of brake feel and brake lock for the same
            // position, then passes it through Clamp01. For example, feel 0.4 and lock 0.7 give
            // 0.7 from Math.Max before clamping. Both getters run on every read.
            this.AttachDelegate(
                "EVLEREN.BrakeNSlip.RearIntensity",
                () => Clamp01(Math.Max(GetBrakeFeelRearOutput(), GetBrakeLockRearOutput())));

            // Per-corner brake feel and lock are attached separately from the axle versions, each
            // with its own getter.
            this.AttachDelegate(
                "EVLEREN.BrakeFeel.FLIntensity",
                () => GetBrakeFeelFLOutput());
            this.AttachDelegate(
                "EVLEREN.BrakeFeel.FRIntensity",
                () => GetBrakeFeelFROutput());
            this.AttachDelegate(
                "EVLEREN.BrakeFeel.RLIntensity",
                () => GetBrakeFeelRLOutput());
            this.AttachDelegate(
                "EVLEREN.BrakeFeel.RRIntensity",
                () => GetBrakeFeelRROutput());
            this.AttachDelegate(
                "EVLEREN.BrakeLock.FLIntensity",
                () => GetBrakeLockFLOutput());
            this.AttachDelegate(
                "EVLEREN.BrakeLock.FRIntensity",
                () => GetBrakeLockFROutput());
            this.AttachDelegate(
                "EVLEREN.BrakeLock.RLIntensity",
                () => GetBrakeLockRLOutput());
            this.AttachDelegate(
                "EVLEREN.BrakeLock.RRIntensity",
                () => GetBrakeLockRROutput());
            // The per-corner blends apply the same max-then-clamp rule as the axle ones, each
            // pairing feel and lock for a single corner.
            this.AttachDelegate(
                "EVLEREN.BrakeNSlip.FLIntensity",
                () => Clamp01(Math.Max(GetBrakeFeelFLOutput(), GetBrakeLockFLOutput())));
            this.AttachDelegate(
                "EVLEREN.BrakeNSlip.FRIntensity",
                () => Clamp01(Math.Max(GetBrakeFeelFROutput(), GetBrakeLockFROutput())));
            this.AttachDelegate(
                "EVLEREN.BrakeNSlip.RLIntensity",
                () => Clamp01(Math.Max(GetBrakeFeelRLOutput(), GetBrakeLockRLOutput())));
            this.AttachDelegate(
                "EVLEREN.BrakeNSlip.RRIntensity",
                () => Clamp01(Math.Max(GetBrakeFeelRROutput(), GetBrakeLockRROutput())));

            // ---------------- TRACTION CONTROL (TC) ----------------

            this.AttachDelegate(
                "EVLEREN.TC.FrontActivity",
                () => GetTCFrontOutput());
            // TC activity is exposed both per axle and per corner, all through getters with no
            // argument.
            this.AttachDelegate(
                "EVLEREN.TC.RearActivity",
                () => GetTCRearOutput());
            this.AttachDelegate(
                "EVLEREN.TC.FLActivity",
                () => GetTCFLOutput());
            this.AttachDelegate(
                "EVLEREN.TC.FRActivity",
                () => GetTCFROutput());
            this.AttachDelegate(
                "EVLEREN.TC.RLActivity",
                () => GetTCRLOutput());
            this.AttachDelegate(
                "EVLEREN.TC.RRActivity",
                () => GetTCRROutput());

            // ---------------- DRIVETRAIN (CLUTCH FREE / REV LIMITER) ----------------

            this.AttachDelegate(
                "EVLEREN.Drivetrain.ClutchFreeIntensity",
                () => GetClutchFreeOutput());
            // Clutch-free and rev-limiter intensities are separate properties, and the axle and
            // corner drivetrain outputs that follow come from their own getters.
            this.AttachDelegate(
                "EVLEREN.Drivetrain.RevLimiterIntensity",
                () => GetRevLimiterOutput());
            this.AttachDelegate(
                "EVLEREN.Drivetrain.FrontIntensity",
                () => GetDrivetrainFrontOutput());
            this.AttachDelegate(
                "EVLEREN.Drivetrain.RearIntensity",
                () => GetDrivetrainRearOutput());
            this.AttachDelegate(
                "EVLEREN.Drivetrain.FLIntensity",
                () => GetDrivetrainFLOutput());
            this.AttachDelegate(
                "EVLEREN.Drivetrain.FRIntensity",
                () => GetDrivetrainFROutput());
            this.AttachDelegate(
                "EVLEREN.Drivetrain.RLIntensity",
                () => GetDrivetrainRLOutput());
            this.AttachDelegate(
                "EVLEREN.Drivetrain.RRIntensity",
                () => GetDrivetrainRROutput());

            // ---------------- GEAR SHIFT HYDRAULICS ----------------
            this.AttachDelegate(
                "EVLEREN.GearShift.Intensity",
                () => GetGearShiftIntensityOutput(1.15, 1.3));
            // Grind uses the same pair of arguments as Intensity above, 1.15 and 1.3.
            this.AttachDelegate(
                "EVLEREN.GearShift.GrindIntensity",
                () => GetGearShiftGrindOutput(1.15, 1.3));
            // The forward and backward kick getters take 1.45 as the first argument instead of
            // 1.15, while all four gear-shift outputs keep 1.3 as the second.
            this.AttachDelegate(
                "EVLEREN.GearShift.FwdKick",
                () => GetGearShiftFwdKickOutput(1.45, 1.3));
            this.AttachDelegate(
                "EVLEREN.GearShift.BackKick",
                () => GetGearShiftBackKickOutput(1.45, 1.3));
        }
    }
}
