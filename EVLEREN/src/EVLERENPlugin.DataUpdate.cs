/*
 * Turns each game telemetry update into the plugin's normalized haptic envelopes. DataUpdate first
 * tracks the current game id and whether a car is running, firing game-change and session
 * start/stop hooks, and returns early when there is no car data. Otherwise it reads signals
 * through layered fallbacks and normalizes speed, RPM, driver inputs, tyre temperatures,
 * acceleration, suspension and slip. It then feeds a fixed chain of stages (suspension, brake,
 * tyre stack, chassis load, road feel, powertrain, adaptive balancing, tensioner), passing inputs
 * and persistent state or output structs by ref and copying results into plugin fields. Several
 * fields are read early in the chain but refreshed only later, so those inputs carry the previous
 * frame's values, and reordering stages changes that lag.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Threading;
using GameReaderCommon;
using EVLEREN.Core.Models;
using EVLEREN.Core.Telemetry;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SimHub.Plugins;

namespace EVLEREN
{
    public partial class EVLERENPlugin {
        /// <summary>
        /// Runs once per host data update. Every result is written to instance fields rather than
        /// returned, so consumers always see the values from the latest call. The early return when
        /// no car is running leaves every envelope except the demo runtime status at its last
        /// in-car value.
        /// </summary>
        public void DataUpdate(PluginManager pluginManager, ref GameData data)
        {
            var pm = pluginManager;

            // The previous id is kept before it is overwritten so a change can be detected below.
            // A blank detection keeps the last known id, so a momentary empty read does not count
            // as a game switch.
            var prevGameId = _currentGameId;
            var detectedGameId = ReadString(pm, "DataCorePlugin.CurrentGame");
            if (!string.IsNullOrWhiteSpace(detectedGameId))
            {
                _currentGameId = detectedGameId;
            }

            // When no id has been seen at all, a placeholder is used so gameId is never blank for
            // the hooks, persistence and logs further down.
            if (string.IsNullOrWhiteSpace(_currentGameId))
            {
                _currentGameId = "UnknownGame";
            }

            var gameId = _currentGameId;
            // The comparison ignores case, so an id that differs only in casing does not
            // re-trigger OnGameChanged. The first call compares against the field's initial value,
            // so the hook fires as soon as an id or the placeholder replaces it.
            if (!string.Equals(gameId, prevGameId, StringComparison.OrdinalIgnoreCase))
            {
                OnGameChanged(gameId);
            }

            // A frame counts as in-car only when the game is running and a current status snapshot
            // exists. The snapshot is dereferenced without further null checks later on, so this
            // gate must stay ahead of every use of status.
            var inCar = data.GameRunning && data.NewData != null;
            // The demo UI is notified only on transitions, not on every frame.
            if (inCar != _demoGameRunning)
            {
                _demoGameRunning = inCar;
                RaiseDemoRuntimeUiChanged();
            }

            // Edge detection against the previous frame's flag. Entering a car starts a session
            // and clears the powertrain state and its timestamp, so the first powertrain step in a
            // new session uses the 1/60 s fallback rather than the time spent out of the car.
            if (inCar != _autoStartLastGameRunning)
            {
                if (inCar)
                {
                    AutoStart_OnSessionStarted(gameId);
                    _powertrainState = default(PowertrainState);
                    _powertrainLastStepUtc = DateTime.MinValue;
                }
                else
                {
                    AutoStart_OnSessionStopped(gameId);
                }
            }
            // Updated on every call, including the not-in-car path, and only after both edge
            // checks, so each transition fires its hook exactly once.
            _autoStartLastGameRunning = inCar;

            // Not in a car: only tick the demo runtime status.
            if (!inCar)
            {
                UpdateDemoRuntimeStatus(DateTime.UtcNow);
                return;
            }

            // This snapshot supplies speed, max RPM, throttle, brake, tyre temperatures and gear
            // for the rest of the frame.
            var status = data.NewData;

            // RPM
            var rpmRaw = ReadFirstDouble(pm, TelemetrySignalId.EngineRpm);
            // Max RPM falls back from the snapshot to the telemetry signal, then to 9000. rpmKnown
            // is decided before the 9000 default is applied, so it is false whenever neither
            // source gave a limit above 1000 or the RPM reading is not positive. Example: RPM 4500
            // with both limits at 0 gives rpmKnown false and 4500 / 9000 = 0.5 before Clamp01.
            var maxRpm = status.MaxRpm;
            if (maxRpm < 1000) maxRpm = ReadFirstDouble(pm, TelemetrySignalId.EngineMaxRpm);
            var rpmKnown = rpmRaw > 0 && maxRpm > 1000;
            if (maxRpm < 1000) maxRpm = 9000;
            _rpmNorm = Clamp01(rpmRaw / maxRpm);

            // Speed
            var speedNorm100 = status.SpeedKmh;
            // Both speed signals are read as NaN when absent and are only consulted when the
            // snapshot speed is under 0.5 km/h; a moving snapshot value always wins.
            var groundSpeedForSpeedKmh = ReadFirstDoubleOrNaN(pm, TelemetrySignalId.VehicleSpeedKmh);
            var velocityMagCore = ReadFirstDoubleOrNaN(pm, TelemetrySignalId.VehicleSpeedMs);
            var speedKmhLooksZero = speedNorm100 < 0.5;
            // The km/h signal is the first fallback. Values above 600 are divided by 100, and the
            // result replaces the snapshot value only inside 0.5..400 km/h. Example: 12000 becomes
            // 120 and is accepted, while 40000 becomes 400 and is rejected.
            if (speedKmhLooksZero && !double.IsNaN(groundSpeedForSpeedKmh) && groundSpeedForSpeedKmh > 0.5)
            {
                var kmh = groundSpeedForSpeedKmh;
            
                // Safety: if the game ever provides cm/s, normalize to m/s first.
                if (kmh > 600) kmh /= 100.0; // cm/s -> m/s
            
                if (kmh > 0.5 && kmh < 400) speedNorm100 = kmh;
            }
            else if (speedKmhLooksZero && !double.IsNaN(velocityMagCore) && Math.Abs(velocityMagCore) > 0.2)
            {
                // The second fallback treats the velocity signal as m/s and uses its magnitude, so
                // reverse motion counts: -20 m/s gives 72 km/h, which lies inside 0.5..400 and is
                // taken.
                var kmh = Math.Abs(velocityMagCore) * 3.6;
                if (kmh > 0.5 && kmh < 400) speedNorm100 = kmh;
            }
            // Whichever source won, speed is clamped to 0..400 km/h. This value is the reference
            // speed for slip, brake, chassis, road feel and powertrain stages and for every log
            // line.
            if (speedNorm100 < 0) speedNorm100 = 0;
            if (speedNorm100 > 400) speedNorm100 = 400;
            _lastSpeedKmh = speedNorm100;

            // Keep the existing 0..350 scale for all speed-driven motion logic
            UpdateDemoRuntimeStatus(DateTime.UtcNow);
            // Example: 175 km/h gives 0.5 before Clamp01, and speeds between 350 and 400 km/h
            // divide to 1.0 or more.
            _speedNorm = Clamp01(speedNorm100 / 350.0);

            // TCProxy
            var tcProxy = 0.0;
            // The proxy is read only when the setting is on; otherwise it stays 0 and can neither
            // mark TC as active nor feed the slip fallback further down.
            if (UseTCProxySignals)
            {
                tcProxy = ReadTCProxy(pm);
            }
            // The enabled-level readers report through an out flag whether their signal lane was
            // confirmed. An assist is marked known only from that flag, and enabled only when the
            // level normalised for the host is also above 0.01.
            var tcValue = ReadTractionControlEnabledLevel(pm, out var tcLaneConfirmed);
            var tc = tcLaneConfirmed;
            var tcEnabled = tcLaneConfirmed && NormaliseAssistLevelForHost(tcValue) > 0.01;
            var tcActiveLevelKnownForState = UseTCProxySignals;
            var tcActiveLevelForState = UseTCProxySignals ? tcProxy : 0.0;
            var absValue = ReadAntiLockBrakesEnabledLevel(pm, out var absLaneConfirmed);
            var abs = absLaneConfirmed;
            var absEnabled = absLaneConfirmed && NormaliseAssistLevelForHost(absValue) > 0.01;
            // A confirmed, currently active ABS reading overrides the enabled lane: ABS that is
            // firing is treated as known and enabled even when the enabled level was missing or
            // zero.
            var absActiveLevel = ReadAntiLockBrakesActiveLevel(pm, out var absActiveLaneConfirmed, out var absActive);
            if (absActiveLaneConfirmed && absActive)
            {
                abs = true;
                absEnabled = true;
            }

            // The same override applies to TC, driven by the proxy: a proxy above 0.01 marks TC
            // known and enabled. The "known" flag for the active level mirrors the setting, not
            // whether a signal was actually found.
            if (tcActiveLevelKnownForState && tcActiveLevelForState > 0.01)
            {
                tc = true;
                tcEnabled = true;
            }

            // Driver inputs
            _throttle = Clamp01(status.Throttle);
            _brake = Clamp01(status.Brake);

            // Wheel loads
            var loadFL = ReadFirstNonZeroDouble(pm, 0.000001, TelemetrySignalId.WheelLoadFL);
            // Wheel loads are not normalized here; they pass unchanged to the chassis-load and
            // powertrain inputs, the public fields and the replay log.
            var loadFR = ReadFirstNonZeroDouble(pm, 0.000001, TelemetrySignalId.WheelLoadFR);
            var loadRL = ReadFirstNonZeroDouble(pm, 0.000001, TelemetrySignalId.WheelLoadRL);
            var loadRR = ReadFirstNonZeroDouble(pm, 0.000001, TelemetrySignalId.WheelLoadRR);

            // Handbrake is accepted either as 0..1 or as a percentage: NaN becomes 0 and anything
            // above 1.01 is divided by 100, so 80 becomes 0.8 before clamping.
            var handbrakeRaw = ReadFirstDouble(pm, TelemetrySignalId.HandbrakeInput);
            if (double.IsNaN(handbrakeRaw)) handbrakeRaw = 0;
            if (handbrakeRaw > 1.01) handbrakeRaw /= 100.0;
            _handbrake = Clamp01(handbrakeRaw);

            // Tyre temperatures
            var tFl = status.TyreTemperatureFrontLeft;
            var tFr = status.TyreTemperatureFrontRight;
            var tRl = status.TyreTemperatureRearLeft;
            var tRr = status.TyreTemperatureRearRight;

            // If the game reports normalized 0..1, convert to °C using a sane fallback
            if (tFl <= 1.0 && tFr <= 1.0 && tRl <= 1.0 && tRr <= 1.0)
            {
                // Reached when all four snapshot temperatures are at or below 1, which includes a
                // snapshot reporting zeros. The per-wheel temperature signals are tried first.
                var t0Fl = ReadFirstDouble(pm, TelemetrySignalId.TyreTemperatureFL);
                var t0Fr = ReadFirstDouble(pm, TelemetrySignalId.TyreTemperatureFR);
                var t0Rl = ReadFirstDouble(pm, TelemetrySignalId.TyreTemperatureRL);
                var t0Rr = ReadFirstDouble(pm, TelemetrySignalId.TyreTemperatureRR);

                // When any signal exceeds 1, wheels with a real reading keep it and the others
                // take the average of those that do. Example: FL 80, FR 90, RL and RR at 0 give an
                // average of 85, so both rears become 85.
                if (t0Fl > 1.0 || t0Fr > 1.0 || t0Rl > 1.0 || t0Rr > 1.0)
                {
                    double sum0 = 0; int cnt0 = 0;
                    if (t0Fl > 1.0) { sum0 += t0Fl; cnt0++; }
                    if (t0Fr > 1.0) { sum0 += t0Fr; cnt0++; }
                    if (t0Rl > 1.0) { sum0 += t0Rl; cnt0++; }
                    if (t0Rr > 1.0) { sum0 += t0Rr; cnt0++; }
                    var avg0 = (cnt0 > 0) ? (sum0 / cnt0) : 70.0;
                    tFl = (t0Fl > 1.0) ? t0Fl : avg0;
                    tFr = (t0Fr > 1.0) ? t0Fr : avg0;
                    tRl = (t0Rl > 1.0) ? t0Rl : avg0;
                    tRr = (t0Rr > 1.0) ? t0Rr : avg0;
                }
                else
                {
                    // With no per-wheel signal, a single base temperature is used for all four
                    // wheels, taken from the maximum signal in preference to the average signal.
                    var tSurf0 = ReadFirstDouble(pm, TelemetrySignalId.TyreTemperatureAverage);
                    var tCorePair0 = ReadFirstDouble(pm, TelemetrySignalId.TyreTemperatureMaximum);
                    double baseT;
                    if (tCorePair0 > 1.0) baseT = tCorePair0;
                    else if (tSurf0 > 1.0) baseT = tSurf0;
                    else
                    {
                        // The last estimate, used when no temperature source exists, grows with
                        // speed and with the largest per-wheel slip, which is still the smoothed
                        // value from the previous frame because slip is recomputed further down.
                        // Example: speedNorm 0.4 and max slip 0.2 give heat 0.25 + 0.26 + 0.1 =
                        // 0.61, so 50 + 36.6 = 86.6 degrees.
                        var maxSlip0 = Max4(_slipFL, _slipFR, _slipRL, _slipRR);
                        var heat0 = Clamp01(0.25 + 0.65 * _speedNorm + 0.5 * maxSlip0);
                        baseT = 50.0 + heat0 * 60.0;
                    }
                    tRr = tRl = tFr = tFl = baseT;
                }
            }

            // Each wheel is mapped against a fixed 50..110 degree window. The axle and overall
            // values below average these mapped numbers, not raw temperatures.
            var tyreFlNorm = NormalizeRange(tFl, 50.0, 110.0);
            var tyreFrNorm = NormalizeRange(tFr, 50.0, 110.0);
            var tyreRlNorm = NormalizeRange(tRl, 50.0, 110.0);
            var tyreRrNorm = NormalizeRange(tRr, 50.0, 110.0);

            var tyreFrontNow = 0.5 * (tyreFlNorm + tyreFrNorm);
            var tyreRearNow = 0.5 * (tyreRlNorm + tyreRrNorm);
            var tyresAllNow = 0.25 * (tyreFlNorm + tyreFrNorm + tyreRlNorm + tyreRrNorm);

            // On the first pass the smoothed tyre fields are seeded directly so they do not ramp
            // up from zero; after that every tyre field is smoothed with the same 0.3 factor.
            var tyreSmoothAlpha = 0.3;
            if (!_tyresInitialized)
            {
                _tyreFL = tyreFlNorm;
                _tyreFR = tyreFrNorm;
                _tyreRL = tyreRlNorm;
                _tyreRR = tyreRrNorm;
                _tyreFront = tyreFrontNow;
                _tyreRear = tyreRearNow;
                _tyresAll = tyresAllNow;
                _tyresInitialized = true;
            }
            else
            {
                _tyreFL = Smooth(_tyreFL, tyreFlNorm, tyreSmoothAlpha);
                _tyreFR = Smooth(_tyreFR, tyreFrNorm, tyreSmoothAlpha);
                _tyreRL = Smooth(_tyreRL, tyreRlNorm, tyreSmoothAlpha);
                _tyreRR = Smooth(_tyreRR, tyreRrNorm, tyreSmoothAlpha);
                _tyreFront = Smooth(_tyreFront, tyreFrontNow, tyreSmoothAlpha);
                _tyreRear = Smooth(_tyreRear, tyreRearNow, tyreSmoothAlpha);
                _tyresAll = Smooth(_tyresAll, tyresAllNow, tyreSmoothAlpha);
            }

            // Direct acceleration (used for Surge/Sway/Heave envelopes)
            var accX = ReadFirstDouble(pm, TelemetrySignalId.ChassisAccelerationX);
            // The local triple takes accY from the Z signal and accZ from the Y signal; from here
            // on accY drives sway and accZ drives heave.
            var accY = ReadFirstDouble(pm, TelemetrySignalId.ChassisAccelerationZ);
            var accZ = ReadFirstDouble(pm, TelemetrySignalId.ChassisAccelerationY);

            var worldAccX = ReadFirstDouble(pm, TelemetrySignalId.ChassisAccelerationX);
            var worldAccY = ReadFirstDouble(pm, TelemetrySignalId.ChassisAccelerationY);
            var worldAccZ = ReadFirstDouble(pm, TelemetrySignalId.ChassisAccelerationZ);

            // Prefer local (car) axis; fall back to world axis if local is zero
            if (Math.Abs(accX) < 0.00001 && Math.Abs(accY) < 0.00001 && Math.Abs(accZ) < 0.00001)
            {
                accX = worldAccX;
                accY = worldAccZ;
                accZ = worldAccY;
            }

            var accSurge = accX;  // local: surge
            var accSway = accY;   // local: sway
            var accHeave = accZ;  // local: heave

            // True when any axis exceeds 1e-5 in magnitude. The chassis-load stage receives this
            // flag together with the signed values so it can tell a level car from absent data.
            var directAccelerationKnown =
                Math.Abs(accSurge) > 0.00001 ||
                Math.Abs(accSway) > 0.00001 ||
                Math.Abs(accHeave) > 0.00001;

            // These are only high-level envelope drivers; profiles map them to axis intensities.
            var accMagSurge = Clamp01(Math.Abs(accX) / 3.0);
            // Magnitudes are divided by 3 and clamped, so 1.5 gives 0.5 and anything of 3 or more
            // saturates.
            var accMagSway = Clamp01(Math.Abs(accY) / 3.0);
            var accMagHeave = Clamp01(Math.Abs(accZ) / 3.0);

            var roadSmoothAlpha = 0.3;

            // The same seed-then-smooth pattern as the tyres: the first pass copies the values,
            // later passes smooth them at 0.3.
            if (!_roadInitialized)
            {
                _surgeNorm = accMagSurge;
                _swayNorm = accMagSway;
                _heaveNorm = accMagHeave;
                _roadInitialized = true;
            }
            else
            {
                _surgeNorm = Smooth(_surgeNorm, accMagSurge, roadSmoothAlpha);
                _swayNorm = Smooth(_swayNorm, accMagSway, roadSmoothAlpha);
                _heaveNorm = Smooth(_heaveNorm, accMagHeave, roadSmoothAlpha);
            }

            // Motion smoothing for SuspensionMotionLayer[Suspension Engine + Road Feel + Smooth Tracking (Tyres)+ Brake Feel (Road Feel envelopes)]
            var svSurge = Math.Max(-1.0, Math.Min(1.0, accX / 3.0));
            var svSway = Math.Max(-1.0, Math.Min(1.0, accY / 3.0));
            var svHeave = Math.Max(-1.0, Math.Min(1.0, accZ / 3.0));

            // Unlike the envelopes above, these keep their sign after the same division by 3 and
            // are clamped to -1..1. They are smoothed at a faster 0.45 on every frame and are
            // never seeded, so the first frames start from the fields' prior values.
            _motionSurge = Smooth(_motionSurge, svSurge, 0.45);
            _motionSway = Smooth(_motionSway, svSway, 0.45);
            _motionHeave = Smooth(_motionHeave, svHeave, 0.45);

            // Suspension travel and damper velocity.
            var suspFLRaw = ReadFirstNonZeroDouble(pm, 0.000001, TelemetrySignalId.SuspensionTravelFL);
            var suspFRRaw = ReadFirstNonZeroDouble(pm, 0.000001, TelemetrySignalId.SuspensionTravelFR);
            var suspRLRaw = ReadFirstNonZeroDouble(pm, 0.000001, TelemetrySignalId.SuspensionTravelRL);
            var suspRRRaw = ReadFirstNonZeroDouble(pm, 0.000001, TelemetrySignalId.SuspensionTravelRR);

            // A group (travel or velocity) is treated as absent only when all four wheels are
            // under 1e-5 in magnitude; one live wheel keeps the whole group as read.
            var dampFLRaw = ReadFirstNonZeroDouble(pm, 0.000001, TelemetrySignalId.SuspensionVelocityFL);
            var dampFRRaw = ReadFirstNonZeroDouble(pm, 0.000001, TelemetrySignalId.SuspensionVelocityFR);
            var dampRLRaw = ReadFirstNonZeroDouble(pm, 0.000001, TelemetrySignalId.SuspensionVelocityRL);
            var dampRRRaw = ReadFirstNonZeroDouble(pm, 0.000001, TelemetrySignalId.SuspensionVelocityRR);

            var suspLooksInvalid =
                Math.Abs(suspFLRaw) < 0.00001 &&
                Math.Abs(suspFRRaw) < 0.00001 &&
                Math.Abs(suspRLRaw) < 0.00001 &&
                Math.Abs(suspRRRaw) < 0.00001;

            var dampLooksInvalid =
                Math.Abs(dampFLRaw) < 0.00001 &&
                Math.Abs(dampFRRaw) < 0.00001 &&
                Math.Abs(dampRLRaw) < 0.00001 &&
                Math.Abs(dampRRRaw) < 0.00001;

            // Configured properties are consulted only when the setting is not blank and at least
            // one group looks absent. The same parsed property names serve both travel and
            // velocity, and each wheel call receives its current reading as the value to keep if
            // nothing is found.
            if (!string.IsNullOrWhiteSpace(CustomSuspensionProperties) && (suspLooksInvalid || dampLooksInvalid))
            {
                ParseWheelPropertyList(
                    CustomSuspensionProperties,
                    IsSuspensionLikeProperty,
                    out var customSuspProp,
                    out var customSuspFlProp,
                    out var customSuspFrProp,
                    out var customSuspRlProp,
                    out var customSuspRrProp);

                if (suspLooksInvalid)
                {
                    suspFLRaw = ReadCustomWheelFallback(pm, customSuspFlProp, customSuspProp, suspFLRaw);
                    suspFRRaw = ReadCustomWheelFallback(pm, customSuspFrProp, customSuspProp, suspFRRaw);
                    suspRLRaw = ReadCustomWheelFallback(pm, customSuspRlProp, customSuspProp, suspRLRaw);
                    suspRRRaw = ReadCustomWheelFallback(pm, customSuspRrProp, customSuspProp, suspRRRaw);
                }

                if (dampLooksInvalid)
                {
                    dampFLRaw = ReadCustomWheelFallback(pm, customSuspFlProp, customSuspProp, dampFLRaw);
                    dampFRRaw = ReadCustomWheelFallback(pm, customSuspFrProp, customSuspProp, dampFRRaw);
                    dampRLRaw = ReadCustomWheelFallback(pm, customSuspRlProp, customSuspProp, dampRLRaw);
                    dampRRRaw = ReadCustomWheelFallback(pm, customSuspRrProp, customSuspProp, dampRRRaw);
                }

                // Validity is recomputed after the configured read so that the later fallbacks run
                // only if those properties also produced nothing.
                suspLooksInvalid =
                    Math.Abs(suspFLRaw) < 0.00001 &&
                    Math.Abs(suspFRRaw) < 0.00001 &&
                    Math.Abs(suspRLRaw) < 0.00001 &&
                    Math.Abs(suspRRRaw) < 0.00001;

                dampLooksInvalid =
                    Math.Abs(dampFLRaw) < 0.00001 &&
                    Math.Abs(dampFRRaw) < 0.00001 &&
                    Math.Abs(dampRLRaw) < 0.00001 &&
                    Math.Abs(dampRRRaw) < 0.00001;
            }

            // Used only when travel and velocity are both still absent: four raw per-wheel force
            // values from the game's raw data, defaulting to 0. If any exceeds 0.001 in magnitude
            // they are scaled by 0.00001 into travel values, so 5000 becomes 0.05; velocity keeps
            // its near-zero readings.
            if (suspLooksInvalid && dampLooksInvalid)
            {
                var lsFy1 = ReadDouble(pm, "DataCorePlugin.GameRawData.PlayerTelemetry.m_wheels01.m_forceLS.y", 0);
                var lsFy2 = ReadDouble(pm, "DataCorePlugin.GameRawData.PlayerTelemetry.m_wheels02.m_forceLS.y", 0);
                var lsFy3 = ReadDouble(pm, "DataCorePlugin.GameRawData.PlayerTelemetry.m_wheels03.m_forceLS.y", 0);
                var lsFy4 = ReadDouble(pm, "DataCorePlugin.GameRawData.PlayerTelemetry.m_wheels04.m_forceLS.y", 0);

                if (Math.Abs(lsFy1) > 0.001 || Math.Abs(lsFy2) > 0.001 || Math.Abs(lsFy3) > 0.001 || Math.Abs(lsFy4) > 0.001)
                {
                    suspFLRaw = lsFy1 * 0.00001;
                    suspFRRaw = lsFy2 * 0.00001;
                    suspRLRaw = lsFy3 * 0.00001;
                    suspRRRaw = lsFy4 * 0.00001;
                    suspLooksInvalid = false;
                }
            }

            // The last resort builds travel from the smoothed signed motion: heave sets a shared
            // offset, surge tilts front against rear and sway tilts left against right. Example:
            // heave 0.5, surge 0.4, sway 0 give a base of 0.01 and a tilt of 0.002, so both fronts
            // get 0.012 and both rears 0.008.
            if (suspLooksInvalid && dampLooksInvalid)
            {
                var baseMotion = _motionHeave * 0.02;
                var surgeMotion = _motionSurge * 0.01;
                var swayMotion = _motionSway * 0.01;

                suspFLRaw = baseMotion + surgeMotion * 0.5 - swayMotion * 0.5;
                suspFRRaw = baseMotion + surgeMotion * 0.5 + swayMotion * 0.5;
                suspRLRaw = baseMotion - surgeMotion * 0.5 - swayMotion * 0.5;
                suspRRRaw = baseMotion - surgeMotion * 0.5 + swayMotion * 0.5;
            }

            // Surface grain, surface harshness and rear slip intensity in these inputs still hold
            // the previous frame's values, because they are recomputed later in this method.
            var suspInputs = new SuspensionInputs
            {
                SpeedKmh = speedNorm100,
                SpeedNorm = _speedNorm,
                Throttle = _throttle,
                Brake = _brake,
                Handbrake = _handbrake,
                TcProxy = tcProxy,
                UseTCProxySignals = UseTCProxySignals,
                MotionSurge = _motionSurge,
                MotionSway = _motionSway,
                MotionHeave = _motionHeave,
                SurfaceGrain = _surfaceGrain,
                SurfaceHarshness = _surfaceHarshness,
                TyreFront = _tyreFront,
                TyreRear = _tyreRear,
                SlipRearIntensity = _slipRearIntensity,
                STLearnerStrength = STLearnerStrength,
                SuspImpactPunch = SuspImpactPunch,
                SuspImpactBurnoutBoost = SuspImpactBurnoutBoost,
                SuspFLRaw = suspFLRaw,
                SuspFRRaw = suspFRRaw,
                SuspRLRaw = suspRLRaw,
                SuspRRRaw = suspRRRaw,
                DampFLRaw = dampFLRaw,
                DampFRRaw = dampFRRaw,
                DampRLRaw = dampRLRaw,
                DampRRRaw = dampRRRaw,
            };
            // The normalizer writes its debug view from the same inputs before the engine steps.
            // _suspensionState carries the engine's memory from one frame to the next.
            _coreSuspensionMotionNormalizer.WriteDebug(ref suspInputs, ref _coreSuspensionDebugOut);
            var suspOut = _suspensionEngine.Step(ref suspInputs, ref _suspensionState);

            // The outputs are copied to fields because the road feel, surface envelopes,
            // powertrain, adaptive balancer and tensioner further down read them, and the values
            // persist into the next frame.
            _suspFLIntensity = suspOut.SuspFLIntensity;
            _suspFRIntensity = suspOut.SuspFRIntensity;
            _suspRLIntensity = suspOut.SuspRLIntensity;
            _suspRRIntensity = suspOut.SuspRRIntensity;

            _suspVibrationFront = suspOut.SuspVibrationFront;
            _suspVibrationRear = suspOut.SuspVibrationRear;
            _suspImpactFront = suspOut.SuspImpactFront;
            _suspImpactRear = suspOut.SuspImpactRear;
            _suspVibrationFL = suspOut.SuspVibrationFL;
            _suspVibrationFR = suspOut.SuspVibrationFR;
            _suspVibrationRL = suspOut.SuspVibrationRL;
            _suspVibrationRR = suspOut.SuspVibrationRR;
            _suspImpactFL = suspOut.SuspImpactFL;
            _suspImpactFR = suspOut.SuspImpactFR;
            _suspImpactRL = suspOut.SuspImpactRL;
            _suspImpactRR = suspOut.SuspImpactRR;
            _suspTravelMagEnv = suspOut.SuspTravelMagEnv;
            _suspDampMagEnv = suspOut.SuspDampMagEnv;
            _suspLoadFrontEnv = suspOut.SuspLoadFrontEnv;
            _suspLoadRearEnv = suspOut.SuspLoadRearEnv;
            _suspLoadFrontEventEnv = suspOut.SuspLoadFrontEventEnv;
            _suspLoadRearEventEnv = suspOut.SuspLoadRearEventEnv;

            // Slip detection: wheel ground speeds and slip per corner

            // Per-wheel slip lanes
            var fl = Math.Abs(ReadFirstDouble(pm, TelemetrySignalId.TyreSlipFL));
            var fr = Math.Abs(ReadFirstDouble(pm, TelemetrySignalId.TyreSlipFR));
            var rl = Math.Abs(ReadFirstDouble(pm, TelemetrySignalId.TyreSlipRL));
            var rr = Math.Abs(ReadFirstDouble(pm, TelemetrySignalId.TyreSlipRR));

            // Slip is collected from several families: the tyre slip signals above, the raw slip
            // values here, and wheel-speed comparisons below. Every reading is taken as a
            // magnitude, so the direction of slip does not matter.
            var rawSlipFL = Math.Abs(ReadFirstNonZeroDouble(pm, 0.000001, TelemetrySignalId.ViperLongSlipFL));
            var rawSlipFR = Math.Abs(ReadFirstNonZeroDouble(pm, 0.000001, TelemetrySignalId.ViperLongSlipFR));
            var rawSlipRL = Math.Abs(ReadFirstNonZeroDouble(pm, 0.000001, TelemetrySignalId.ViperLongSlipRL));
            var rawSlipRR = Math.Abs(ReadFirstNonZeroDouble(pm, 0.000001, TelemetrySignalId.ViperLongSlipRR));

            // When custom slip properties are configured they are read on every frame, not only
            // when the signals are zero, with each wheel's signal value as the fallback.
            if (!string.IsNullOrWhiteSpace(CustomSlipProperties))
            {
                ParseWheelPropertyList(
                    CustomSlipProperties,
                    IsSlipLikeProperty,
                    out var customSlipProp,
                    out var customSlipFlProp,
                    out var customSlipFrProp,
                    out var customSlipRlProp,
                    out var customSlipRrProp);
                rawSlipFL = ReadCustomWheelFallback(pm, customSlipFlProp, customSlipProp, rawSlipFL);
                rawSlipFR = ReadCustomWheelFallback(pm, customSlipFrProp, customSlipProp, rawSlipFR);
                rawSlipRL = ReadCustomWheelFallback(pm, customSlipRlProp, customSlipProp, rawSlipRL);
                rawSlipRR = ReadCustomWheelFallback(pm, customSlipRrProp, customSlipProp, rawSlipRR);
            }

            // Each raw slip then takes the larger of itself and a slip computed from contact-patch
            // against ground velocities, both longitudinal and lateral, so the strongest available
            // source wins per wheel.
            rawSlipFL = Math.Max(rawSlipFL, ComputePatchGroundSlip(
                pm,
                TelemetrySignalId.PatchLongitudinalPatchVelocityFL,
                TelemetrySignalId.PatchLongitudinalGroundVelocityFL,
                TelemetrySignalId.PatchLateralPatchVelocityFL,
                TelemetrySignalId.PatchLateralGroundVelocityFL));
            rawSlipFR = Math.Max(rawSlipFR, ComputePatchGroundSlip(
                pm,
                TelemetrySignalId.PatchLongitudinalPatchVelocityFR,
                TelemetrySignalId.PatchLongitudinalGroundVelocityFR,
                TelemetrySignalId.PatchLateralPatchVelocityFR,
                TelemetrySignalId.PatchLateralGroundVelocityFR));
            rawSlipRL = Math.Max(rawSlipRL, ComputePatchGroundSlip(
                pm,
                TelemetrySignalId.PatchLongitudinalPatchVelocityRL,
                TelemetrySignalId.PatchLongitudinalGroundVelocityRL,
                TelemetrySignalId.PatchLateralPatchVelocityRL,
                TelemetrySignalId.PatchLateralGroundVelocityRL));
            rawSlipRR = Math.Max(rawSlipRR, ComputePatchGroundSlip(
                pm,
                TelemetrySignalId.PatchLongitudinalPatchVelocityRR,
                TelemetrySignalId.PatchLongitudinalGroundVelocityRR,
                TelemetrySignalId.PatchLateralPatchVelocityRR,
                TelemetrySignalId.PatchLateralGroundVelocityRR));
            // A slip derived from grip fraction is merged in the same way, still taking the larger
            // value.
            rawSlipFL = Math.Max(rawSlipFL, ComputeGripFractionSlip(pm, TelemetrySignalId.GripFractionFL));
            rawSlipFR = Math.Max(rawSlipFR, ComputeGripFractionSlip(pm, TelemetrySignalId.GripFractionFR));
            rawSlipRL = Math.Max(rawSlipRL, ComputeGripFractionSlip(pm, TelemetrySignalId.GripFractionRL));
            rawSlipRR = Math.Max(rawSlipRR, ComputeGripFractionSlip(pm, TelemetrySignalId.GripFractionRR));
            // Each axle averages its two wheels, so FL 0.3 and FR 0.1 give 0.2 before clamping.
            // These use raw slip before the adaptive gain below is applied.
            _directSlipFrontIntensity = Clamp01(0.5 * (rawSlipFL + rawSlipFR));
            _directSlipRearIntensity = Clamp01(0.5 * (rawSlipRL + rawSlipRR));

            // Ground speed estimation from angular wheel speed
            var wFl = Math.Abs(ReadFirstNonZeroDouble(pm, 0.000001, TelemetrySignalId.WheelAngularSpeedFL));
            var wFr = Math.Abs(ReadFirstNonZeroDouble(pm, 0.000001, TelemetrySignalId.WheelAngularSpeedFR));
            var wRl = Math.Abs(ReadFirstNonZeroDouble(pm, 0.000001, TelemetrySignalId.WheelAngularSpeedRL));
            var wRr = Math.Abs(ReadFirstNonZeroDouble(pm, 0.000001, TelemetrySignalId.WheelAngularSpeedRR));

            // Angular-speed slip measures each wheel's deviation from the four-wheel average, with
            // the reference floored at 1 so noise near standstill is not amplified. Example: 100,
            // 100, 100 and 140 average 110, so the fast wheel scores 30 / 66 = 0.45 and each of
            // the others 10 / 66 = 0.15.
            var avgW = (wFl + wFr + wRl + wRr) * 0.25;
            var refW = Math.Max(avgW, 1.0);

            // slip = 0 when same as average, 1 when 60% different
            var slipFL_spd = Math.Abs(wFl - avgW) / (refW * 0.6);
            var slipFR_spd = Math.Abs(wFr - avgW) / (refW * 0.6);
            var slipRL_spd = Math.Abs(wRl - avgW) / (refW * 0.6);
            var slipRR_spd = Math.Abs(wRr - avgW) / (refW * 0.6);

            // Try to derive an approximate "rawSpeed" from wheel speeds (unknown units)
            var wSpdFL = Math.Abs(ReadFirstNonZeroDouble(pm, 0.000001, TelemetrySignalId.WheelSpeedFL));
            var wSpdFR = Math.Abs(ReadFirstNonZeroDouble(pm, 0.000001, TelemetrySignalId.WheelSpeedFR));
            var wSpdRL = Math.Abs(ReadFirstNonZeroDouble(pm, 0.000001, TelemetrySignalId.WheelSpeedRL));
            var wSpdRR = Math.Abs(ReadFirstNonZeroDouble(pm, 0.000001, TelemetrySignalId.WheelSpeedRR));

            // The mean of the four wheel-speed magnitudes in whatever unit the game uses; it
            // serves only to choose the unit factor below.
            var wheelRaw = (Math.Abs(wSpdFL) + Math.Abs(wSpdFR) + Math.Abs(wSpdRL) + Math.Abs(wSpdRR)) * 0.25;

            var speedRef = speedNorm100;

            var conv = 1.0;
            // The factor stays 1 unless speed is above 5 km/h and the wheels read above 0.1. Each
            // candidate is scored by relative error against the chosen speed and accepted only
            // within 35%; on a tie the earlier candidate wins. Example: speed 100 and wheelRaw
            // 27.8 give errors of about 0.72, 0.001, 0.55 and 0.83, so 3.6 is chosen.
            if (speedRef > 5.0 && wheelRaw > 0.1)
            {
                // Try a few common scales and pick the best match to ground speed:
                // raw*1  -> raw is already km/h
                // raw*3.6 -> raw is m/s
                // raw*1.60934 -> raw is mph
                // raw*0.621371 -> raw is km/h but derived from mph
                var bestConv = 1.0;
                var bestErr = double.MaxValue;

                var cands = new double[] { 1.0, 3.6, 1.60934, 0.621371 };
                foreach (var c in cands)
                {
                    var estSpeed = wheelRaw * c;
                    var rel = Math.Abs(estSpeed - speedRef) / Math.Max(speedRef, 1.0);
                    if (rel < bestErr)
                    {
                        bestErr = rel;
                        bestConv = c;
                    }
                }

                if (bestErr < 0.35) // reasonably close to ground speed => accept scale
                    conv = bestConv;
            }

            // One factor converts all four wheels. These km/h values feed the ground-slip
            // estimate, both telemetry frames, the public fields and the replay log.
            var wheelSpeedFLKmh = wSpdFL * conv;
            var wheelSpeedFRKmh = wSpdFR * conv;
            var wheelSpeedRLKmh = wSpdRL * conv;
            var wheelSpeedRRKmh = wSpdRR * conv;

            // Speed was already clamped to zero or above, so this re-read happens only when it is
            // exactly 0, and the signal is then used without the 0.5..400 checks.
            var speedKmhFallbackNoAccel = speedNorm100;
            if (speedKmhFallbackNoAccel <= 0)
                speedKmhFallbackNoAccel = ReadFirstDouble(pm, TelemetrySignalId.VehicleSpeedKmh);

            // Wheel speed vs ground speed: 40 km/h difference => slip 1
            var slipFL_ground = (wheelSpeedFLKmh > 0.01 && speedKmhFallbackNoAccel > 0.01) ? Math.Abs(wheelSpeedFLKmh - speedKmhFallbackNoAccel) / 40.0 : 0.0;
            // Both speeds must exceed 0.01 or the term is 0. Example: a wheel at 70 km/h while the
            // car does 50 gives 0.5.
            var slipFR_ground = (wheelSpeedFRKmh > 0.01 && speedKmhFallbackNoAccel > 0.01) ? Math.Abs(wheelSpeedFRKmh - speedKmhFallbackNoAccel) / 40.0 : 0.0;
            var slipRL_ground = (wheelSpeedRLKmh > 0.01 && speedKmhFallbackNoAccel > 0.01) ? Math.Abs(wheelSpeedRLKmh - speedKmhFallbackNoAccel) / 40.0 : 0.0;
            var slipRR_ground = (wheelSpeedRRKmh > 0.01 && speedKmhFallbackNoAccel > 0.01) ? Math.Abs(wheelSpeedRRKmh - speedKmhFallbackNoAccel) / 40.0 : 0.0;

            // The largest raw slip drives _slipAutoScale, a gain that persists across frames and
            // sessions.
            var rawSlipPeak = Math.Max(Math.Max(rawSlipFL, rawSlipFR), Math.Max(rawSlipRL, rawSlipRR));

            // Adaptation runs only above 15 km/h with some driver activity; steering here is the
            // previous frame's value, since it is set later from the tyre stack. A tiny non-zero
            // peak moves the gain 5% per frame toward the value that would make it read 0.15 (a
            // peak of 0.001 aims at 150). A peak above 0.08 pulls it 3% toward 1, a peak between
            // 0.02 and 0.08 leaves it unchanged, and without activity it relaxes 1% per frame
            // toward 1.
            if (speedNorm100 > 15.0 &&
                (Math.Abs(_steerNormSigned) > 0.05 || _throttle > 0.2 || (_brake + _handbrake) > 0.1))
            {
                if (rawSlipPeak > 0.000000001 && rawSlipPeak < 0.02)
                {
                    var target = ClampRange(0.15 / rawSlipPeak, 1.0, 5000.0);
                    _slipAutoScale = (_slipAutoScale * 0.95) + (target * 0.05);
                }
                else if (rawSlipPeak > 0.08)
                {
                    _slipAutoScale = (_slipAutoScale * 0.97) + (1.0 * 0.03);
                }
            }
            else
            {
                _slipAutoScale = (_slipAutoScale * 0.99) + (1.0 * 0.01);
            }

            // Whichever path ran, the gain is held within 1..5000.
            _slipAutoScale = ClampRange(_slipAutoScale, 1.0, 5000.0);

            // Tyre slip signals are boosted by 1.2 and capped at 1.5, so 0.5 becomes 0.6 and 2.0
            // becomes 1.5.
            var slipFL_wheel = Math.Min(fl * 1.2, 1.5);
            var slipFR_wheel = Math.Min(fr * 1.2, 1.5);
            var slipRL_wheel = Math.Min(rl * 1.2, 1.5);
            var slipRR_wheel = Math.Min(rr * 1.2, 1.5);

            var rawScale = 1.0;

            // Raw slip is multiplied by the adaptive gain and capped at 1.5; raw 0.004 with a gain
            // of 40 gives 0.16.
            var slipFL_raw = Math.Min(rawSlipFL * rawScale * _slipAutoScale, 1.5);
            var slipFR_raw = Math.Min(rawSlipFR * rawScale * _slipAutoScale, 1.5);
            var slipRL_raw = Math.Min(rawSlipRL * rawScale * _slipAutoScale, 1.5);
            var slipRR_raw = Math.Min(rawSlipRR * rawScale * _slipAutoScale, 1.5);

            var slipFL = Max4(slipFL_spd, slipFL_ground, slipFL_wheel, slipFL_raw);
            var slipFR = Max4(slipFR_spd, slipFR_ground, slipFR_wheel, slipFR_raw);
            var slipRL = Max4(slipRL_spd, slipRL_ground, slipRL_wheel, slipRL_raw);
            var slipRR = Max4(slipRR_spd, slipRR_ground, slipRR_wheel, slipRR_raw);

            // The fallback chain below runs only while every wheel is under 0.02; a single wheel
            // at or above that skips all three fallbacks.
            var needsDirectSlipFallback =
                slipFL < 0.02 &&
                slipFR < 0.02 &&
                slipRL < 0.02 &&
                slipRR < 0.02;

            if (needsDirectSlipFallback)
            {
                // Last resort: derive slip from motion activity and driver inputs, faded in with speed.
                var accMag = Math.Abs(_motionHeave);
                var yawMag = Math.Abs(_motionSway);
                var longMag = Math.Abs(_motionSurge);

                // Motion activity weights heave most, then sway, then surge, while input activity
                // weights steering most. Speed fades the result in linearly from 3 to 25 km/h.
                // Example at 14 km/h: the gate is 0.5, so motion 0.4 and input 0.3 give (0.22 +
                // 0.135) * 0.5 = 0.1775.
                var motionActivity = Clamp01(accMag * 1.25 + yawMag * 1.05 + longMag * 0.85);
                var inputActivity = Clamp01(
                    0.30 * Clamp01(_throttle) +
                    0.35 * Clamp01(_brake + _handbrake) +
                    0.65 * Clamp01(Math.Abs(_steerNormSigned)));
                var speedGate = Clamp01((speedNorm100 - 3.0) / 22.0);   // 3..25 km/h -> 0..1
                var slipDirect = Clamp01((motionActivity * 0.55 + inputActivity * 0.45) * speedGate);

                if (slipDirect > 0.02)
                {
                    // Steering shifts the estimate toward the front and throttle toward the rear:
                    // steer 0.8 with no throttle gives a front share of 0.75 and a rear share of
                    // 0.47. Success clears the flag so the later fallbacks are skipped.
                    var frontShare = Clamp01(0.55 + 0.25 * Clamp01(Math.Abs(_steerNormSigned)) - 0.10 * Clamp01(_throttle));
                    var rearShare = Clamp01(0.55 + 0.25 * Clamp01(_throttle) - 0.10 * Clamp01(Math.Abs(_steerNormSigned)));

                    slipFL = Math.Max(slipFL, slipDirect * frontShare);
                    slipFR = Math.Max(slipFR, slipDirect * frontShare);
                    slipRL = Math.Max(slipRL, slipDirect * rearShare);
                    slipRR = Math.Max(slipRR, slipDirect * rearShare);
                    needsDirectSlipFallback = false;
                }
            }

            // TC proxy as slip source
            if (UseTCProxySignals && needsDirectSlipFallback && tcProxy > 0.01 && speedNorm100 > 5.0)
            {
                // Reached only when the motion estimate stayed at or below 0.02; the proxy value
                // is applied to all four wheels alike.
                slipFL = Math.Max(slipFL, tcProxy);
                slipFR = Math.Max(slipFR, tcProxy);
                slipRL = Math.Max(slipRL, tcProxy);
                slipRR = Math.Max(slipRR, tcProxy);
                needsDirectSlipFallback = false;
            }

            // Wheel speed against ground speed (m/s)
            if (needsDirectSlipFallback && speedNorm100 > 5.0)
            {
                // The final fallback re-reads wheel speeds with their sign and compares them with
                // ground speed in m/s, so 72 km/h becomes 20 m/s. Unlike the earlier merges, a
                // result above 0.01 replaces the per-wheel slip outright.
                var groundSpeedMs = speedNorm100 / 3.6;
                wSpdFL = ReadFirstNonZeroDouble(pm, 0.000001, TelemetrySignalId.WheelSpeedFL);
                wSpdFR = ReadFirstNonZeroDouble(pm, 0.000001, TelemetrySignalId.WheelSpeedFR);
                wSpdRL = ReadFirstNonZeroDouble(pm, 0.000001, TelemetrySignalId.WheelSpeedRL);
                wSpdRR = ReadFirstNonZeroDouble(pm, 0.000001, TelemetrySignalId.WheelSpeedRR);

                if (Math.Abs(wSpdFL) > 0.000001 || Math.Abs(wSpdFR) > 0.000001 || Math.Abs(wSpdRL) > 0.000001 || Math.Abs(wSpdRR) > 0.000001)
                {
                    var wheelSlipFL = ComputeSlipFromWheel(wSpdFL, groundSpeedMs);
                    var wheelSlipFR = ComputeSlipFromWheel(wSpdFR, groundSpeedMs);
                    var wheelSlipRL = ComputeSlipFromWheel(wSpdRL, groundSpeedMs);
                    var wheelSlipRR = ComputeSlipFromWheel(wSpdRR, groundSpeedMs);

                    if (Math.Max(Math.Max(wheelSlipFL, wheelSlipFR), Math.Max(wheelSlipRL, wheelSlipRR)) > 0.01)
                    {
                        slipFL = wheelSlipFL;
                        slipFR = wheelSlipFR;
                        slipRL = wheelSlipRL;
                        slipRR = wheelSlipRR;
                        needsDirectSlipFallback = false;
                    }
                }
            }

            // Each wheel is clamped and smoothed into the persistent per-wheel fields used by the
            // tyre stack and by next frame's tyre heat estimate. The axle averages below use the
            // unsmoothed, unclamped values, so they are not limited to 1.
            var slipSmoothingAmount = 0.5;    // alpha-equivalent, slightly slower + more consistent
            _slipFL = Smooth(_slipFL, Clamp01(slipFL), slipSmoothingAmount);
            _slipFR = Smooth(_slipFR, Clamp01(slipFR), slipSmoothingAmount);
            _slipRL = Smooth(_slipRL, Clamp01(slipRL), slipSmoothingAmount);
            _slipRR = Smooth(_slipRR, Clamp01(slipRR), slipSmoothingAmount);

            // Axle-level slip
            var avgSlipFront = 0.5 * (slipFL + slipFR);
            var avgSlipRear = 0.5 * (slipRL + slipRR);

            // An axle is flagged as driven only when its slip exceeds the other's by more than
            // 20%: front 0.3 against rear 0.2 flags the front (0.3 > 0.24). When both are 0,
            // neither is flagged.
            var driveAxleFront = false;
            var driveAxleRear = false;
            if (avgSlipFront > avgSlipRear * 1.2)
            {
                driveAxleFront = true;
            }
            else if (avgSlipRear > avgSlipFront * 1.2)
            {
                driveAxleRear = true;
            }

            // A launch case: below 20 km/h with throttle above 0.4 and either axle above 0.35
            // slip. The same flag is passed to both axles.
            var lowSpeedThrottleSlip = false;
            if (speedNorm100 < 20.0 && _throttle > 0.4)
            {
                if (avgSlipFront > 0.35 || avgSlipRear > 0.35)
                    lowSpeedThrottleSlip = true;
            }

            // Both axles use the same routine, each with its own base, max, envelope, drive,
            // last-spin and jitter state by ref. The drive flags are swapped for the rear call so
            // each axle receives its own flag first, and only the resulting drive values become
            // the axle slip intensities.
            UpdateSlipForAxle(
                avgSlipFront,
                ref _slipBaseFront,
                ref _slipMaxFront,
                ref _slipEnvFront,
                ref _slipDriveFront,
                ref _slipLastSpinFront,
                ref _slipJitterFront,
                driveAxleFront,
                driveAxleRear,
                lowSpeedThrottleSlip,
                _rpmNorm,
                _throttle);

            UpdateSlipForAxle(
                avgSlipRear,
                ref _slipBaseRear,
                ref _slipMaxRear,
                ref _slipEnvRear,
                ref _slipDriveRear,
                ref _slipLastSpinRear,
                ref _slipJitterRear,
                driveAxleRear,
                driveAxleFront,
                lowSpeedThrottleSlip,
                _rpmNorm,
                _throttle);

            _slipFrontIntensity = _slipDriveFront;
            _slipRearIntensity = _slipDriveRear;

            // Brake feel and ABS lock
            var brakeFrame = new TelemetryFrame
            {
                SpeedKmh = speedNorm100,
                WheelSpeedFLKmh = wheelSpeedFLKmh,
                WheelSpeedFRKmh = wheelSpeedFRKmh,
                WheelSpeedRLKmh = wheelSpeedRLKmh,
                WheelSpeedRRKmh = wheelSpeedRRKmh,
                WheelAngularSpeedFL = wFl,
                WheelAngularSpeedFR = wFr,
                WheelAngularSpeedRL = wRl,
                WheelAngularSpeedRR = wRr,
                Brake = _brake,
                Handbrake = _handbrake,
                AssistAbsEnabledLevelKnown = absLaneConfirmed,
                AssistAbsEnabledLevel = absValue,
                AssistAbsActiveLevelKnown = absActiveLaneConfirmed,
                AssistAbsActiveLevel = absActiveLevel,
                AntiLockBrakesKnown = abs,
                AntiLockBrakesEnabled = absEnabled,
                AntiLockBrakesActiveKnown = absActiveLaneConfirmed,
                AntiLockBrakesActive = absActive,
                AntiLockBrakesActiveLevel = absActiveLevel,
                SlipFrontIntensity = _slipFrontIntensity,
                SlipRearIntensity = _slipRearIntensity,
            };
            // The assist normalizer returns a rewritten frame that replaces the local copy before
            // the brake engine steps; results land in _coreBrakeOut.
            brakeFrame = _coreAssistStateNormalizer.Apply(ref brakeFrame);
            _coreBrakeEngine.Step(ref brakeFrame, ref _coreBrakeOut);
            // Brake feel and lock are clamped here whatever range the engine produced.
            _brakeFeelFront = Clamp01(_coreBrakeOut.BrakeFeelFront);
            _brakeFeelRear = Clamp01(_coreBrakeOut.BrakeFeelRear);
            _brakeLockFront = Clamp01(_coreBrakeOut.AbsLockFront);
            _brakeLockRear = Clamp01(_coreBrakeOut.AbsLockRear);

            // Steering input is preferred. A reading under 1e-8 in magnitude falls back to the
            // steering angle signal, so a centred wheel also triggers the angle read.
            var steer = ReadFirstDouble(pm, TelemetrySignalId.SteeringInput);
            if (Math.Abs(steer) < 1e-8)
                steer = ReadFirstDouble(pm, TelemetrySignalId.SteeringAngle);

            // A second frame, for the tyre stack. It repeats the wheel speeds and adds throttle,
            // RPM, smoothed per-wheel slip, the unsmoothed axle averages as spin, steering, TC
            // lanes and the scrub and engine-tyre settings; its TC active lane uses the proxy flag
            // and value decided above.
            var telemetryFrame = new TelemetryFrame
            {
                SpeedKmh = speedNorm100,
                WheelSpeedFLKmh = wheelSpeedFLKmh,
                WheelSpeedFRKmh = wheelSpeedFRKmh,
                WheelSpeedRLKmh = wheelSpeedRLKmh,
                WheelSpeedRRKmh = wheelSpeedRRKmh,
                WheelAngularSpeedFL = wFl,
                WheelAngularSpeedFR = wFr,
                WheelAngularSpeedRL = wRl,
                WheelAngularSpeedRR = wRr,
                Throttle = _throttle,
                Brake = _brake,
                Handbrake = _handbrake,
                Rpm = rpmRaw,
                MaxRpm = maxRpm,
                SlipFrontIntensity = _slipFrontIntensity,
                SlipRearIntensity = _slipRearIntensity,
                SlipFL = _slipFL,
                SlipFR = _slipFR,
                SlipRL = _slipRL,
                SlipRR = _slipRR,
                Steer = steer,
                FrontSpin = avgSlipFront,
                RearSpin = avgSlipRear,
                AssistTcEnabledLevelKnown = tcLaneConfirmed,
                AssistTcEnabledLevel = tcValue,
                AssistTcActiveLevelKnown = tcActiveLevelKnownForState,
                AssistTcActiveLevel = tcActiveLevelForState,
                TractionControlKnown = tc,
                TractionControlEnabled = tcEnabled,
                TyreFront = _tyreFront,
                TyreRear = _tyreRear,
                TyreScrubSensitivity = TyreScrubSensitivity,
                TyreScrubThrottleBleed = TyreScrubThrottleBleed,
                TyreScrubMinSpeedKmh = TyreScrubMinSpeedKmh,
                ETBlend = ETBlend,
                ETThrottleInfluence = ETThrottleInfluence,
            };
            // Normalization again runs before the step, while the tyre slip normalizer's debug
            // write follows it and reads the same frame and output.
            telemetryFrame = _coreAssistStateNormalizer.Apply(ref telemetryFrame);
            _coreTyreStackEngine.Step(ref telemetryFrame, ref _coreTyreStackOut);
            _coreTyreSlipNormalizer.WriteDebug(ref telemetryFrame, ref _coreTyreStackOut);
            _tcFrontEnv = Clamp01(_coreTyreStackOut.TcFront);
            _tcRearEnv = Clamp01(_coreTyreStackOut.TcRear);
            _scrubFrontEnv = Clamp01(_coreTyreStackOut.TyreScrubFront);
            _scrubRearEnv = Clamp01(_coreTyreStackOut.TyreScrubRear);
            _engTyresFront = Clamp01(_coreTyreStackOut.EngineTyresFront);
            _engTyresRear = Clamp01(_coreTyreStackOut.EngineTyresRear);
            _engTyresFrontEnv = Clamp01(_coreTyreStackOut.EngineTyresFrontEnv);
            _engTyresRearEnv = Clamp01(_coreTyreStackOut.EngineTyresRearEnv);

            // ------------------ Steering
            _steerNorm = Clamp01(_coreTyreStackOut.SteerNorm);

            // The signed steering stored here is what the slip auto-scale and the direct slip
            // fallback read on the next frame.
            _steerNormSigned =
                ClampRange(_coreTyreStackOut.SteerNormSigned, -1.0, 1.0);

            _steerString = Clamp01(_coreTyreStackOut.SteerString);

            _gripBudgetFront = Clamp01(_coreTyreStackOut.GripBudgetFront);
            _gripBudgetRear = Clamp01(_coreTyreStackOut.GripBudgetRear);

            // ------------------ Chassis load (hand-clutch feel)
            var chassisLoadNow = DateTime.UtcNow;
            // The chassis-load time step is 1/60 s on the first frame and otherwise the measured
            // gap, but any gap under 1 ms or over 250 ms is replaced with 1/60 s. Example: a 0.5 s
            // stall steps as 0.0167 s. Unlike the powertrain timestamp, this one is not cleared on
            // session start here.
            var chassisLoadDt = 1.0 / 60.0;
            if (_chassisLoadLastStepUtc != DateTime.MinValue)
            {
                var dtSec = (chassisLoadNow - _chassisLoadLastStepUtc).TotalSeconds;
                chassisLoadDt = dtSec;
                if (chassisLoadDt < 0.001 || chassisLoadDt > 0.25)
                    chassisLoadDt = 1.0 / 60.0;
            }
            _chassisLoadLastStepUtc = chassisLoadNow;

            // The inputs mix signed direct acceleration and its availability flag with the
            // smoothed motion, wheel loads, and whichever travel and velocity values survived the
            // fallback chain.
            var chassisLoadInputs = new ChassisLoadInputs
            {
                DeltaTimeSeconds = chassisLoadDt,
                SpeedKmh = speedNorm100,
                SpeedNorm = _speedNorm,
                Throttle = _throttle,
                Brake = _brake,
                Handbrake = _handbrake,
                SteerSigned = _steerNormSigned,
                DirectAccelerationKnown = directAccelerationKnown,
                DirectSurge = accSurge,
                DirectSway = accSway,
                DirectHeave = accHeave,
                MotionSurge = _motionSurge,
                MotionSway = _motionSway,
                MotionHeave = _motionHeave,
                LoadFL = loadFL,
                LoadFR = loadFR,
                LoadRL = loadRL,
                LoadRR = loadRR,
                SuspFLRaw = suspFLRaw,
                SuspFRRaw = suspFRRaw,
                SuspRLRaw = suspRLRaw,
                SuspRRRaw = suspRRRaw,
                DampFLRaw = dampFLRaw,
                DampFRRaw = dampFRRaw,
                DampRLRaw = dampRLRaw,
                DampRRRaw = dampRRRaw,
            };
            // The normalizer's output is stored in _chassisLoadDebug and then passed by ref as the
            // engine's input, so the engine works on normalized data rather than on the raw
            // inputs.
            _chassisLoadDebug = _coreChassisLoadNormalizer.Normalize(ref chassisLoadInputs);
            var chassisLoadOut = _coreChassisLoadEngine.Step(
                ref _chassisLoadDebug,
                chassisLoadDt,
                ref _chassisLoadState);
            _chassisLoadIntensity = Clamp01(chassisLoadOut.Intensity);
            _chassisLoadFrontIntensity = Clamp01(chassisLoadOut.FrontIntensity);
            _chassisLoadRearIntensity = Clamp01(chassisLoadOut.RearIntensity);
            _chassisLoadLeftIntensity = Clamp01(chassisLoadOut.LeftIntensity);
            _chassisLoadRightIntensity = Clamp01(chassisLoadOut.RightIntensity);
            _chassisLoadTensionPhase = Clamp01(chassisLoadOut.TensionPhase);
            // Frequency is stored as produced, while every other chassis output is clamped.
            _chassisLoadFrequencyHz = chassisLoadOut.FrequencyHz;

            // Per-wheel values are stored after all fallbacks, so readers see the same numbers the
            // stages used this frame, including any synthesized travel.
            _wheelSpeedFLKmh = wheelSpeedFLKmh;
            _wheelSpeedFRKmh = wheelSpeedFRKmh;
            _wheelSpeedRLKmh = wheelSpeedRLKmh;
            _wheelSpeedRRKmh = wheelSpeedRRKmh;
            _wheelAngularSpeedFL = wFl;
            _wheelAngularSpeedFR = wFr;
            _wheelAngularSpeedRL = wRl;
            _wheelAngularSpeedRR = wRr;
            _wheelLoadFL = loadFL;
            _wheelLoadFR = loadFR;
            _wheelLoadRL = loadRL;
            _wheelLoadRR = loadRR;
            _suspTravelRawFL = suspFLRaw;
            _suspTravelRawFR = suspFRRaw;
            _suspTravelRawRL = suspRLRaw;
            _suspTravelRawRR = suspRRRaw;
            _suspDamperRawFL = dampFLRaw;
            _suspDamperRawFR = dampFRRaw;
            _suspDamperRawRL = dampRLRaw;
            _suspDamperRawRR = dampRRRaw;

            // Grain and harshness here are last frame's values, because they are recomputed after
            // the road feel step.
            var roadFeelInputs = new RoadFeelInputs
            {
                SpeedKmh = speedNorm100,
                SpeedNorm = _speedNorm,
                MotionHeave = _motionHeave,
                MotionSway = _motionSway,
                MotionSurge = _motionSurge,
                SuspensionVibrationFront = _suspVibrationFront,
                SuspensionVibrationRear = _suspVibrationRear,
                SlipFrontIntensity = _slipFrontIntensity,
                SlipRearIntensity = _slipRearIntensity,
                TyreFront = _tyreFront,
                TyreRear = _tyreRear,
                SurfaceGrain = _surfaceGrain,
                SurfaceHarshness = _surfaceHarshness,
                BaseToneSpeedKmh = RoadFeelBaseToneSpeedKmh,
                FullToneSpeedKmh = RoadFeelFullToneSpeedKmh,
            };
            // The debug view is written from the same inputs before the engine steps.
            _coreRoadFeelInputNormalizer.WriteDebug(ref roadFeelInputs, ref _coreRoadFeelDebugOut);
            // Motion-based road feel envelopes via Road Feel Engine
            var roadFeelOut = _roadFeelEngine.Step(ref roadFeelInputs, ref _roadFeelState);

            var roadFeelFront = Clamp01(roadFeelOut.Front);
            var roadFeelRear = Clamp01(roadFeelOut.Rear);

            _roadFeelFront = roadFeelFront;
            _roadFeelRear = roadFeelRear;

            // Road-derived small envelopes (tyres + suspension)
            // =======================
            // Road: surface grain + harshness, and tyre load envelopes
            {
                // Grain tracks a weighted mix of motion and suspension vibration, smoothed at 0.2.
                // Example: heave 0.5, sway 0.2, surge 0.1 and vibration of 0.3 front and rear give
                // 0.3 + 0.06 + 0.02 + 0.12 + 0.12 = 0.62.
                var motionMag =
                    Clamp01(Math.Abs(_motionHeave) * 0.6 +
                            Math.Abs(_motionSway) * 0.3 +
                            Math.Abs(_motionSurge) * 0.2 +
                            _suspVibrationFront * 0.4 +
                            _suspVibrationRear * 0.4);

                var grainSmoothingAmount = 0.2;
                _surfaceGrain = Smooth(_surfaceGrain, motionMag, grainSmoothingAmount);

                // Harshness is half the sum of both impacts plus a fifth of the motion magnitude.
                // Impact bias uses the impact average alone and is smoothed slightly faster, at
                // 0.25.
                var harshnessTarget = Clamp01(_suspImpactFront * 0.5 + _suspImpactRear * 0.5 + motionMag * 0.2);
                var harshnessSmoothingAmount = 0.2;
                _surfaceHarshness = Smooth(_surfaceHarshness, harshnessTarget, harshnessSmoothingAmount);

                var impactBiasTarget = Clamp01((_suspImpactFront + _suspImpactRear) * 0.5);
                var impactBiasSmoothingAmount = 0.25;
                _surfaceImpactBias = Smooth(_surfaceImpactBias, impactBiasTarget, impactBiasSmoothingAmount);

                // Surface load envelopes blend 70% of the axle tyre temperature value with 30% of
                // the heave envelope.
                var frontLoadTarget = Clamp01(_tyreFront * 0.7 + Math.Abs(_heaveNorm) * 0.3);
                var rearLoadTarget = Clamp01(_tyreRear * 0.7 + Math.Abs(_heaveNorm) * 0.3);

                var roadLoadSmoothingAmount = 0.25;
                _surfaceLoadFrontEnv = Smooth(_surfaceLoadFrontEnv, frontLoadTarget, roadLoadSmoothingAmount);
                _surfaceLoadRearEnv = Smooth(_surfaceLoadRearEnv, rearLoadTarget, roadLoadSmoothingAmount);
            }

            // ======================= POWERTRAIN =======================
            var clutchSignalNow = ReadFirstDoubleOrNaN(pm, TelemetrySignalId.ClutchPosition);
            // Clutch, clutch-slip and overheat signals come back as NaN when absent. Each gets a
            // known flag that also rejects infinity, and an unknown value is passed on as 0.
            var clutchKnown = !double.IsNaN(clutchSignalNow) && !double.IsInfinity(clutchSignalNow);
            var clutchLevel = Clamp01(clutchKnown ? clutchSignalNow : 0.0);

            var clutchSlipSignalNow = ReadFirstDoubleOrNaN(pm, TelemetrySignalId.ClutchSlipLevel);
            var clutchSlipKnown = !double.IsNaN(clutchSlipSignalNow) && !double.IsInfinity(clutchSlipSignalNow);

            var clutchOverheatSignalNow = ReadFirstDoubleOrNaN(pm, TelemetrySignalId.ClutchOverheatedLevel);
            var clutchOverheatedKnown = !double.IsNaN(clutchOverheatSignalNow) && !double.IsInfinity(clutchOverheatSignalNow);

            _clutch = clutchLevel;

            // Gear is parsed from the status text. Any non-numeric text parses to 0, and TryParse
            // returns false for null instead of throwing.
            var gearNow = 0;
            try
            {
                if (!int.TryParse(status.Gear, out gearNow))
                {
                    gearNow = 0;
                }
            }
            catch
            {
                gearNow = 0;
            }

            // The powertrain time step mirrors the chassis one but rejects gaps over 100 ms rather
            // than 250 ms. Because its timestamp is cleared on session start, the first in-car
            // frame uses the 1/60 s fallback.
            var powertrainNow = DateTime.UtcNow;
            var powertrainDt = 1.0 / 60.0; // first-frame fallback
            if (_powertrainLastStepUtc != DateTime.MinValue)
            {
                var dtSec = (powertrainNow - _powertrainLastStepUtc).TotalSeconds;
                powertrainDt = dtSec;
                if (powertrainDt < 0.001 || powertrainDt > 0.1)
                    powertrainDt = 1.0 / 60.0;
            }
            _powertrainLastStepUtc = powertrainNow;
            // GearKnown is set even when the gear text did not parse. Tyre scrub activity is the
            // larger of the two axle scrub envelopes from the tyre stack.
            var powertrainInputs = new PowertrainInputs
            {
                DeltaTimeSeconds = powertrainDt,
                SpeedKmh = speedNorm100,
                SpeedNorm = _speedNorm,
                RpmNorm = _rpmNorm,
                RpmKnown = rpmKnown,
                RpmRaw = rpmRaw,
                MaxRpm = maxRpm,
                Throttle = _throttle,
                Brake = _brake,
                Clutch = clutchLevel,
                ClutchKnown = clutchKnown,
                ClutchSlipKnown = clutchSlipKnown,
                // NaN (unknown) means no slip.
                ClutchSlipLevel = clutchSlipKnown ? clutchSlipSignalNow : 0.0,
                ClutchOverheatedKnown = clutchOverheatedKnown,
                ClutchOverheatedLevel = clutchOverheatedKnown ? clutchOverheatSignalNow : 0.0,
                Gear = gearNow,
                GearKnown = true,
                LoadFL = loadFL,
                LoadFR = loadFR,
                LoadRL = loadRL,
                LoadRR = loadRR,
                SuspLoadFrontEventEnv = _suspLoadFrontEventEnv,
                SuspLoadRearEventEnv = _suspLoadRearEventEnv,
                TyreScrubActivity = Math.Max(_scrubFrontEnv, _scrubRearEnv),
            };
            var powertrainOut = _powertrainEngine.Step(ref powertrainInputs, ref _powertrainState);

            // ------------------ Update powertrain-related layers ------------------
            _engineFrontIntensity = Clamp01(powertrainOut.EngineFrontIntensity);
            _engineRearIntensity = Clamp01(powertrainOut.EngineRearIntensity);
            _clutchFreeEnv = Clamp01(powertrainOut.ClutchFreeEnv);
            _clutchOverRevEnv = Clamp01(powertrainOut.ClutchOverRevEnv);
            _revLimiterEnv = Clamp01(powertrainOut.RevLimiterEnv);
            _gearShiftLowThunk = Clamp01(powertrainOut.GearShiftLowThunk);
            _shiftSweetSpotEnv = Clamp01(powertrainOut.ShiftSweetSpotEnv);
            _gearShiftEnv = Clamp01(powertrainOut.GearShiftEnv);
            _gearShiftFwdKick = Clamp01(powertrainOut.GearShiftFwdKick);
            _gearShiftBackKick = Clamp01(powertrainOut.GearShiftBackKick);
            _gearShiftGrindEnv = Clamp01(powertrainOut.GearShiftGrindEnv);
            _drivetrainFront = Clamp01(powertrainOut.DrivetrainFront);
            _drivetrainRear = Clamp01(powertrainOut.DrivetrainRear);
            _drivetrainRpmPhase = Clamp01(powertrainOut.DrivetrainRpmPhase);
            _drivetrainLimiterContact = Clamp01(powertrainOut.DrivetrainLimiterContact);
            _drivetrainShiftOverlay = Clamp01(powertrainOut.DrivetrainShiftOverlay);
            // Premium processing is on for the paid edition or while the demo boost is active. The
            // adaptive stage receives one peak per effect family, each the larger of its front and
            // rear values, plus a drive sample taken from the largest of clutch-free and the four
            // gear-shift envelopes.
            var premiumST = IsPaidEdition || IsDemoBoostActive;
            var stTensionerSuspSample = Math.Max(
                Math.Max(_suspVibrationFront, _suspVibrationRear),
                Math.Max(_suspImpactFront, _suspImpactRear));
            var stTensionerDriveSample = Math.Max(
                _clutchFreeEnv,
                Math.Max(_gearShiftEnv, Math.Max(_gearShiftGrindEnv, Math.Max(_gearShiftFwdKick, _gearShiftBackKick))));
            var stAdaptiveInputs = new StAdaptiveInputs
            {
                PremiumActive = premiumST,
                STBalancerStrength = STBalancerStrength,
                STLearnerStrength = STLearnerStrength,
                CaptureBaselineMixNow = CaptureBaselineMixNow,
                UseBaselineMix = UseBaselineMix,
                BaselineCaptureSeconds = BaselineCaptureSeconds,
                SuspSample = stTensionerSuspSample,
                ScrubSample = Math.Max(_scrubFrontEnv, _scrubRearEnv),
                EngineTyresSample = Math.Max(_engTyresFrontEnv, _engTyresRearEnv),
                RoadSample = Math.Max(_roadFeelFront, _roadFeelRear),
                BrakeSample = Math.Max(_brakeFeelFront, _brakeFeelRear),
                AbsSample = Math.Max(_brakeLockFront, _brakeLockRear),
                TcSample = Math.Max(_tcFrontEnv, _tcRearEnv),
                DriveSample = stTensionerDriveSample,
            };
            var stAdaptiveOut = _stAdaptiveEngine.Step(ref stAdaptiveInputs, ref _stAdaptiveState);

            // Balancer gains are limited to 0.5..2 and learner gains to 0.4..1.1, while activity
            // readings are clamped.
            _stBalancerSuspGain = ClampRange(stAdaptiveOut.SuspGain, 0.5, 2.0);
            _stBalancerScrubBalanceGain = ClampRange(stAdaptiveOut.ScrubBalanceGain, 0.5, 2.0);
            _stBalancerETBalanceGain = ClampRange(stAdaptiveOut.EngineTyresBalanceGain, 0.5, 2.0);
            _stBalancerRoadGain = ClampRange(stAdaptiveOut.RoadGain, 0.5, 2.0);
            _stBalancerBrakeGain = ClampRange(stAdaptiveOut.BrakeGain, 0.5, 2.0);
            _stBalancerABSGain = ClampRange(stAdaptiveOut.AbsGain, 0.5, 2.0);
            _stBalancerTCGain = ClampRange(stAdaptiveOut.TcGain, 0.5, 2.0);
            _stBalancerDriveGain = ClampRange(stAdaptiveOut.DriveGain, 0.5, 2.0);
            _stLearnerSlipGain = ClampRange(stAdaptiveOut.LearnerSlipGain, 0.4, 1.10);
            _stLearnerETGain = ClampRange(stAdaptiveOut.LearnerEngineTyresGain, 0.4, 1.10);
            _stBalancerSuspActivity = Clamp01(stAdaptiveOut.SuspActivity);
            _stBalancerScrubActivity = Clamp01(stAdaptiveOut.ScrubActivity);
            _stBalancerEngTyresActivity = Clamp01(stAdaptiveOut.EngineTyresActivity);
            _stBalancerRoadActivity = Clamp01(stAdaptiveOut.RoadActivity);
            _stBalancerBrakeActivity = Clamp01(stAdaptiveOut.BrakeActivity);
            _stBalancerABSActivity = Clamp01(stAdaptiveOut.AbsActivity);
            _stBalancerTCActivity = Clamp01(stAdaptiveOut.TcActivity);
            _stBalancerDriveActivity = Clamp01(stAdaptiveOut.DriveActivity);
            _stBalancerAllActivity = Clamp01(stAdaptiveOut.AllActivity);

            // Capture is a one-shot request: the flag is cleared and change notification raised
            // only after the engine reports it consumed the request, so a request made while the
            // engine does not take it stays pending.
            if (stAdaptiveOut.CaptureBaselineMixNowConsumed && CaptureBaselineMixNow)
            {
                CaptureBaselineMixNow = false;
                RaisePropertyChanged("CaptureBaselineMixNow");
            }

            // The status is pushed only when it differs by ordinal comparison, and a null status
            // from the engine is stored as an empty string.
            if (!string.Equals(BaselineMixStatus, stAdaptiveOut.BaselineMixStatus, StringComparison.Ordinal))
            {
                BaselineMixStatus = stAdaptiveOut.BaselineMixStatus ?? string.Empty;
                RaisePropertyChanged("BaselineMixStatus");
            }

            // -------- StTensioner (premium tension/backbone reserve) ----------
            var stTensionerInputs = new StTensionerInputs
            {
                Enabled = STTensionerEnabled,
                PremiumActive = IsPaidEdition || IsDemoBoostActive,
                DuckAmount = STTensionerDuckAmount,
                TextureFloor = STTensionerTextureFloor,
                DuckReleaseMs = STTensionerDuckReleaseMs,
                MasterIntensity = STTensionerMasterIntensity,
                HeroPromote = STTensionerHeroPromote,
                WeightET = STTensionerWeightET,
                WeightShift = STTensionerWeightShift,
                WeightImpact = STTensionerWeightImpact,
                WeightBrake = STTensionerWeightBrake,
                EngTyresFrontEnv = _engTyresFrontEnv,
                EngTyresRearEnv = _engTyresRearEnv,
                GearShiftEnv = _gearShiftEnv,
                RevLimiterEnv = _revLimiterEnv,
                GearShiftFwdKick = _gearShiftFwdKick,
                GearShiftBackKick = _gearShiftBackKick,
                ClutchFreeEnv = _clutchFreeEnv,
                SuspImpactFront = _suspImpactFront,
                SuspImpactRear = _suspImpactRear,
                BrakeLockFront = _brakeLockFront,
                BrakeLockRear = _brakeLockRear,
            };
            // Tensioner inputs combine the user's tensioner settings with envelopes produced
            // earlier this frame by the powertrain, suspension and brake stages, so this step must
            // stay after them.
            var stTensionerOut = _stTensionerEngine.Step(ref stTensionerInputs, ref _stTensionerState);
            // Duck, texture and oscillator factors are held within 0..1, while the four per-family
            // gains are floored at 1, so the tensioner can boost those families but never reduce
            // them.
            _stTensionerDuckFactor = Clamp01(stTensionerOut.DuckFactor);
            _stTensionerTextureGain = ClampRange(stTensionerOut.TextureGain, 0.0, 1.0);
            _stTensionerOscGain = ClampRange(stTensionerOut.OscGain, 0.0, 1.0);
            _stTensionerETGain = Math.Max(1.0, stTensionerOut.ETGain);
            _stTensionerShiftGain = Math.Max(1.0, stTensionerOut.ShiftGain);
            _stTensionerBrakeGain = Math.Max(1.0, stTensionerOut.BrakeGain);
            _stTensionerImpactGain = Math.Max(1.0, stTensionerOut.ImpactGain);
            // Hero and weight diagnostics are copied only in developer mode; otherwise those
            // fields keep whatever they last held.
            if (IsDevMode)
            {
                _stTensionerHeroETRaw = stTensionerOut.HeroETRaw;
                _stTensionerHeroShiftRaw = stTensionerOut.HeroShiftRaw;
                _stTensionerHeroBrakeRaw = stTensionerOut.HeroBrakeRaw;
                _stTensionerHeroImpactRaw = stTensionerOut.HeroImpactRaw;
                _stTensionerHeroCompositeRaw = stTensionerOut.HeroCompositeRaw;
                _stTensionerHeroETEnv = stTensionerOut.HeroETEnv;
                _stTensionerHeroShiftEnv = stTensionerOut.HeroShiftEnv;
                _stTensionerHeroBrakeEnv = stTensionerOut.HeroBrakeEnv;
                _stTensionerHeroImpactEnv = stTensionerOut.HeroImpactEnv;
                _stTensionerHeroCompositeEnv = stTensionerOut.HeroCompositeEnv;
                _stTensionerHeroPromoteDbg = stTensionerOut.HeroPromote;
                _stTensionerWeightETDbg = stTensionerOut.WeightET;
                _stTensionerWeightShiftDbg = stTensionerOut.WeightShift;
                _stTensionerWeightBrakeDbg = stTensionerOut.WeightBrake;
                _stTensionerWeightImpactDbg = stTensionerOut.WeightImpact;
                _stTensionerHeroETWeighted = stTensionerOut.HeroETWeighted;
                _stTensionerHeroShiftWeighted = stTensionerOut.HeroShiftWeighted;
                _stTensionerHeroBrakeWeighted = stTensionerOut.HeroBrakeWeighted;
                _stTensionerHeroImpactWeighted = stTensionerOut.HeroImpactWeighted;
                _stTensionerETGainCalc = stTensionerOut.ETGainCalc;
                _stTensionerShiftGainCalc = stTensionerOut.ShiftGainCalc;
                _stTensionerBrakeGainCalc = stTensionerOut.BrakeGainCalc;
                _stTensionerImpactGainCalc = stTensionerOut.ImpactGainCalc;
            }

            // Per-game persistence and all logs run after every stage, so they see this frame's
            // final values.
            MaybePersistPerGameSettings(gameId);
            WriteDebugLogLine(speedNorm100, gearNow, gameId);

            WriteSlipLogLine(speedNorm100, gameId);
            WriteSuspensionLogLine(speedNorm100, gameId);

            // The replay log receives the resolved assist lanes, the converted wheel speeds and
            // the post-fallback suspension values rather than the raw signal reads.
            WriteReplayLogLine(
                speedNorm100,
                gearNow,
                gameId,

                abs,
                absEnabled,
                absActiveLaneConfirmed,
                absActive,
                absActiveLevel,

                absLaneConfirmed,
                absValue,
                absActiveLaneConfirmed,
                absActiveLevel,

                tcLaneConfirmed,
                tcValue,
                tcActiveLevelKnownForState,
                tcActiveLevelForState,

                wheelSpeedFLKmh,
                wheelSpeedFRKmh,
                wheelSpeedRLKmh,
                wheelSpeedRRKmh,

                wFl,
                wFr,
                wRl,
                wRr,

                suspFLRaw,
                suspFRRaw,
                suspRLRaw,
                suspRRRaw,

                dampFLRaw,
                dampFRRaw,
                dampRLRaw,
                dampRRRaw,

                loadFL,
                loadFR,
                loadRL,
                loadRR,

                accSurge,
                accSway,
                accHeave);
        }
    }
}
