/*
 * Three diagnostic loggers each append one row per call to their own CSV under the application
 * base directory's Logs\EVLEREN folder. Each is gated by a settings flag: a disabled call closes
 * its writer, and an enabled call with no writer opens a new timestamped file. Each logger keeps
 * its own writer, header flag, session start time and line count, and the TimeSec column counts
 * from when its file was opened. Replay writes the widest schema from caller arguments and plugin
 * fields, debug writes a CSV plus a matching JSON-lines file, and slip writes per-wheel tyre and
 * slip values with axle averages.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;
using SimHub.Plugins;

namespace EVLEREN
{
    /// <summary>
    /// EVLEREN plugin for SimHub.
    /// Main plugin class. Integrates with SimHub's plugin system.
    /// </summary>
    public partial class EVLERENPlugin : IPlugin, IDataPlugin, IWPFSettings, INotifyPropertyChanged
    {
        // -----------------------------------------------------------------
        // Full-column replay CSV: fixed schema (see WriteReplayLogLine header).
        // -----------------------------------------------------------------
        private void WriteReplayLogLine(
            double speedKmh,
            int gear,
            string gameId,
            bool antiLockBrakesKnown,
            bool antiLockBrakesEnabled,
            bool antiLockBrakesActiveKnown,
            bool antiLockBrakesActive,
            double antiLockBrakesActiveLevel,
            bool assistAbsEnabledLevelKnown,
            double assistAbsEnabledLevel,
            bool assistAbsActiveLevelKnown,
            double assistAbsActiveLevel,
            bool assistTcEnabledLevelKnown,
            double assistTcEnabledLevel,
            bool assistTcActiveLevelKnown,
            double assistTcActiveLevel,
            double wheelSpeedFLKmh,
            double wheelSpeedFRKmh,
            double wheelSpeedRLKmh,
            double wheelSpeedRRKmh,
            double wheelAngularSpeedFL,
            double wheelAngularSpeedFR,
            double wheelAngularSpeedRL,
            double wheelAngularSpeedRR,
            double suspFLRaw,
            double suspFRRaw,
            double suspRLRaw,
            double suspRRRaw,
            double dampFLRaw,
            double dampFRRaw,
            double dampRLRaw,
            double dampRRRaw,
            double loadFL,
            double loadFR,
            double loadRL,
            double loadRR,
            double chassisLoadAccelSurge,
            double chassisLoadAccelSway,
            double chassisLoadAccelHeave)
        {
            // With ReplayLogging off, the open file is closed on every call, so re-enabling later
            // starts a new file with a new timestamp instead of appending to the old one.
            if (!ReplayLogging)
            {
                CloseReplayLogWriter();
                return;
            }

            // The file is opened lazily, on an enabled call that finds no writer, so no file is
            // created until logging is on and telemetry is flowing.
            if (_replayLogWriter == null)
            {
                try
                {
                    // Logs go under the SimHub install folder, in Logs\EVLEREN. CreateDirectory is
                    // only attempted when the folder is missing.
                    var baseDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", "EVLEREN");
                    if (!Directory.Exists(baseDir))
                        Directory.CreateDirectory(baseDir);

                    // A blank or whitespace-only game id becomes UnknownGame, and each character
                    // that is invalid in a file name becomes an underscore; for example "Sim/Pro"
                    // becomes "Sim_Pro".
                    string rawGameId = string.IsNullOrWhiteSpace(gameId) ? "UnknownGame" : gameId;
                    foreach (var ch in Path.GetInvalidFileNameChars())
                        rawGameId = rawGameId.Replace(ch, '_');

                    // The timestamp is UTC to the second, so two files for the same game opened
                    // within one second get the same name.
                    var ts = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");
                    string file = $"EVLEREN_Replay_{rawGameId}_{ts}.csv";
                    var fullPath = Path.Combine(baseDir, file);

                    // Passing false for append truncates any file of the same name. With AutoFlush
                    // off, rows sit in the buffer until FlushDiagnosticWriterPeriodically or a
                    // close writes them out. The three resets give the new file its own header, a
                    // time base starting at zero and a fresh count toward the cap.
                    _replayLogWriter = new StreamWriter(fullPath, false, Encoding.UTF8) { AutoFlush = false };
                    _replayLogHeaderWritten = false;
                    _replayLogSessionStartUtc = DateTime.UtcNow;
                    _replayLogLineCount = 0;
                }
                catch
                {
                    // Any failure while creating the folder or file drops this row and leaves the
                    // writer null, so the next enabled call tries to open the file again.
                    _replayLogWriter = null;
                    return;
                }
            }

            // Guards the row-writing code below so it runs only when a writer exists.
            if (_replayLogWriter == null) return;

            // Invariant culture keeps '.' as the decimal separator on every system locale; under a
            // locale that uses a decimal comma, 1.5 would come out as "1,5" and split into two CSV
            // cells.
            var inv = CultureInfo.InvariantCulture;
            // Seconds since this file was opened: a file opened at 12:00:00.000 and written at
            // 12:00:02.500 gets a TimeSec of 2.500.
            double t = (DateTime.UtcNow - _replayLogSessionStartUtc).TotalSeconds;

            // The header goes out once per file, as the first line after the file is opened.
            if (!_replayLogHeaderWritten)
            {
                // The order of these names must match the value array below position by position.
                // A column added in one list and not the other shifts every later column out of
                // line with its header.
                var header = string.Join(",", new[]
                {
                    "TimeSec","GameId","ProcessingMode",
                    "SpeedKmh","SpeedNorm","Gear","RpmNorm",
                    "Throttle","Brake","Clutch","Handbrake","Steer",
                    "AntiLockBrakesKnown","AntiLockBrakesEnabled",
                    "AntiLockBrakesActiveKnown","AntiLockBrakesActive","AntiLockBrakesActiveLevel",
                    "AssistAbsEnabledLevelKnown","AssistAbsEnabledLevel",
                    "AssistAbsActiveLevelKnown","AssistAbsActiveLevel",
                    "AssistTcEnabledLevelKnown","AssistTcEnabledLevel",
                    "AssistTcActiveLevelKnown","AssistTcActiveLevel",
                    // Wheel speeds
                    "WheelSpeedFLKmh","WheelSpeedFRKmh","WheelSpeedRLKmh","WheelSpeedRRKmh",
                    "WheelAngularSpeedFL","WheelAngularSpeedFR","WheelAngularSpeedRL","WheelAngularSpeedRR",
                    // Slip / tyre envelopes (plugin side)
                    "SlipFL","SlipFR","SlipRL","SlipRR","SlipFrontIntensity","SlipRearIntensity",
                    "TyreFL","TyreFR","TyreRL","TyreRR","TyreFront","TyreRear",
                    "LoadFL","LoadFR","LoadRL","LoadRR",
                    "SuspFLRaw","SuspFRRaw","SuspRLRaw","SuspRRRaw",
                    "DampFLRaw","DampFRRaw","DampRLRaw","DampRRRaw",
                    // Motion and chassis load
                    "MotionHeave","MotionSway","MotionSurge",
                    "ChassisAccelSurge","ChassisAccelSway","ChassisAccelHeave",
                    "ChassisLoadKnown","ChassisLoadMagnitude","ChassisLoadLateralSigned","ChassisLoadLongitudinalSigned","ChassisLoadVerticalSigned",
                    "ChassisLoadLeft","ChassisLoadRight","ChassisLoadFront","ChassisLoadRear",
                    "ChassisLoadSourceConfidence","ChassisLoadDirectAccelConfidence","ChassisLoadDerivedAccelConfidence",
                    "ChassisLoadDirectSurgeLoad","ChassisLoadDirectSwayLoad","ChassisLoadDirectHeaveLoad",
                    "ChassisLoadCorneringProof","ChassisLoadBrakingProof","ChassisLoadAccelerationProof","ChassisLoadCompressionProof",
                    "ChassisLoadOutIntensity","ChassisLoadOutFront","ChassisLoadOutRear","ChassisLoadOutLeft","ChassisLoadOutRight","ChassisLoadOutTension","ChassisLoadOutFrequencyHz",
                    "SurfaceGrain","SurfaceHarshness",
                    "RoadFeelFront","RoadFeelRear",
                    "TyreScrubFront","TyreScrubRear",
                    "EngineTyresFront","EngineTyresRear","EngTyresFrontEnv","EngTyresRearEnv",
                    "SuspVibFront","SuspVibRear","SuspImpactFront","SuspImpactRear",
                    "SuspVibFL","SuspVibFR","SuspVibRL","SuspVibRR",
                    "SuspImpactFL","SuspImpactFR","SuspImpactRL","SuspImpactRR",
                    "BrakeFeelFront","BrakeFeelRear","BrakeLockFront","BrakeLockRear",
                    "TCFront","TCRear",
                    "DrivetrainFront","DrivetrainRear",
                    "ClutchFree","RevLimiter",
                    "GearShiftEnv","GearShiftGrindEnv",
                    "GearShiftFwdKick","GearShiftBackKick",
                    // String Theory tensioner debug outputs
                    "StDuckFactor","StTextureGain","StOscGain","StETGain","StShiftGain","StBrakeGain","StImpactGain"
                });
                _replayLogWriter.WriteLine(header);
                // Set only after the header line has been written, so later calls on this file go
                // straight to the data row.
                _replayLogHeaderWritten = true;
            }

            // Values mix this tick's caller arguments with plugin fields holding the latest
            // computed state. Flags are written as 1 or 0, and most values use four fixed
            // decimals. The raw suspension and damper readings use G9, which keeps up to nine
            // significant digits instead of rounding: 0.000012345 gives "1.2345E-05" under G9 but
            // "0.0000" under F4. Only the two free-text cells, GameId and ProcessingMode, go
            // through CsvCell.
            var line = string.Join(",", new[]
            {
                t.ToString("F3", inv),
                CsvCell(gameId ?? string.Empty),
                CsvCell(ProcessingModeLabel ?? string.Empty),
                speedKmh.ToString("F2", inv),
                _speedNorm.ToString("F4", inv),
                gear.ToString(inv),
                _rpmNorm.ToString("F4", inv),
                _throttle.ToString("F3", inv), _brake.ToString("F3", inv), _clutch.ToString("F3", inv), _handbrake.ToString("F3", inv),
                _steerNormSigned.ToString("F4", inv),
                antiLockBrakesKnown ? "1" : "0", antiLockBrakesEnabled ? "1" : "0",
                antiLockBrakesActiveKnown ? "1" : "0", antiLockBrakesActive ? "1" : "0",
                antiLockBrakesActiveLevel.ToString("F4", inv),
                assistAbsEnabledLevelKnown ? "1" : "0", assistAbsEnabledLevel.ToString("F4", inv),
                assistAbsActiveLevelKnown ? "1" : "0", assistAbsActiveLevel.ToString("F4", inv),
                assistTcEnabledLevelKnown ? "1" : "0", assistTcEnabledLevel.ToString("F4", inv),
                assistTcActiveLevelKnown ? "1" : "0", assistTcActiveLevel.ToString("F4", inv),
                wheelSpeedFLKmh.ToString("F3", inv), wheelSpeedFRKmh.ToString("F3", inv), wheelSpeedRLKmh.ToString("F3", inv), wheelSpeedRRKmh.ToString("F3", inv),
                wheelAngularSpeedFL.ToString("F4", inv), wheelAngularSpeedFR.ToString("F4", inv), wheelAngularSpeedRL.ToString("F4", inv), wheelAngularSpeedRR.ToString("F4", inv),
                _slipFL.ToString("F4", inv), _slipFR.ToString("F4", inv), _slipRL.ToString("F4", inv), _slipRR.ToString("F4", inv),
                _slipFrontIntensity.ToString("F4", inv), _slipRearIntensity.ToString("F4", inv),
                _tyreFL.ToString("F4", inv), _tyreFR.ToString("F4", inv), _tyreRL.ToString("F4", inv), _tyreRR.ToString("F4", inv),
                _tyreFront.ToString("F4", inv), _tyreRear.ToString("F4", inv),
                loadFL.ToString("F4", inv), loadFR.ToString("F4", inv), loadRL.ToString("F4", inv), loadRR.ToString("F4", inv),
                suspFLRaw.ToString("G9", inv), suspFRRaw.ToString("G9", inv), suspRLRaw.ToString("G9", inv), suspRRRaw.ToString("G9", inv),
                dampFLRaw.ToString("G9", inv), dampFRRaw.ToString("G9", inv), dampRLRaw.ToString("G9", inv), dampRRRaw.ToString("G9", inv),
                _motionHeave.ToString("F4", inv), _motionSway.ToString("F4", inv), _motionSurge.ToString("F4", inv),
                chassisLoadAccelSurge.ToString("F4", inv), chassisLoadAccelSway.ToString("F4", inv), chassisLoadAccelHeave.ToString("F4", inv),
                _chassisLoadDebug.LoadKnown ? "1" : "0",
                _chassisLoadDebug.Magnitude.ToString("F4", inv),
                _chassisLoadDebug.LateralSigned.ToString("F4", inv),
                _chassisLoadDebug.LongitudinalSigned.ToString("F4", inv),
                _chassisLoadDebug.VerticalSigned.ToString("F4", inv),
                _chassisLoadDebug.LeftLoad.ToString("F4", inv),
                _chassisLoadDebug.RightLoad.ToString("F4", inv),
                _chassisLoadDebug.FrontLoad.ToString("F4", inv),
                _chassisLoadDebug.RearLoad.ToString("F4", inv),
                _chassisLoadDebug.SourceConfidence.ToString("F4", inv),
                _chassisLoadDebug.DirectAccelConfidence.ToString("F4", inv),
                _chassisLoadDebug.DerivedAccelConfidence.ToString("F4", inv),
                _chassisLoadDebug.DirectSurgeLoad.ToString("F4", inv),
                _chassisLoadDebug.DirectSwayLoad.ToString("F4", inv),
                _chassisLoadDebug.DirectHeaveLoad.ToString("F4", inv),
                _chassisLoadDebug.CorneringProof.ToString("F4", inv),
                _chassisLoadDebug.BrakingProof.ToString("F4", inv),
                _chassisLoadDebug.AccelerationProof.ToString("F4", inv),
                _chassisLoadDebug.CompressionProof.ToString("F4", inv),
                _chassisLoadIntensity.ToString("F4", inv),
                _chassisLoadFrontIntensity.ToString("F4", inv),
                _chassisLoadRearIntensity.ToString("F4", inv),
                _chassisLoadLeftIntensity.ToString("F4", inv),
                _chassisLoadRightIntensity.ToString("F4", inv),
                _chassisLoadTensionPhase.ToString("F4", inv),
                _chassisLoadFrequencyHz.ToString("F2", inv),
                _surfaceGrain.ToString("F4", inv), _surfaceHarshness.ToString("F4", inv),
                _roadFeelFront.ToString("F4", inv), _roadFeelRear.ToString("F4", inv),
                _scrubFrontEnv.ToString("F4", inv), _scrubRearEnv.ToString("F4", inv),
                _engTyresFront.ToString("F4", inv), _engTyresRear.ToString("F4", inv),
                _engTyresFrontEnv.ToString("F4", inv), _engTyresRearEnv.ToString("F4", inv),
                _suspVibrationFront.ToString("F4", inv), _suspVibrationRear.ToString("F4", inv),
                _suspImpactFront.ToString("F4", inv), _suspImpactRear.ToString("F4", inv),
                _suspVibrationFL.ToString("F4", inv), _suspVibrationFR.ToString("F4", inv),
                _suspVibrationRL.ToString("F4", inv), _suspVibrationRR.ToString("F4", inv),
                _suspImpactFL.ToString("F4", inv), _suspImpactFR.ToString("F4", inv),
                _suspImpactRL.ToString("F4", inv), _suspImpactRR.ToString("F4", inv),
                _brakeFeelFront.ToString("F4", inv), _brakeFeelRear.ToString("F4", inv),
                _brakeLockFront.ToString("F4", inv), _brakeLockRear.ToString("F4", inv),
                _tcFrontEnv.ToString("F4", inv), _tcRearEnv.ToString("F4", inv),
                _drivetrainFront.ToString("F4", inv), _drivetrainRear.ToString("F4", inv),
                _clutchFreeEnv.ToString("F4", inv), _revLimiterEnv.ToString("F4", inv),
                _gearShiftEnv.ToString("F4", inv), _gearShiftGrindEnv.ToString("F4", inv),
                _gearShiftFwdKick.ToString("F4", inv), _gearShiftBackKick.ToString("F4", inv),
                // String Theory tensioner debug outputs
                _stTensionerDuckFactor.ToString("F4", inv),
                _stTensionerTextureGain.ToString("F4", inv),
                _stTensionerOscGain.ToString("F4", inv),
                _stTensionerETGain.ToString("F4", inv),
                _stTensionerShiftGain.ToString("F4", inv),
                _stTensionerBrakeGain.ToString("F4", inv),
                _stTensionerImpactGain.ToString("F4", inv)
            });

            // A failed write or flush is swallowed so that logging cannot break the telemetry
            // update that called it.
            try
            {
                _replayLogWriter.WriteLine(line);
                // The count drives both the periodic flush and the per-file row cap.
                _replayLogLineCount++;
                FlushDiagnosticWriterPeriodically(_replayLogWriter, _replayLogLineCount);

                // When the count reaches ReplayLogMaxLines, the file is closed after the row that
                // reached the cap, which bounds the size of a single replay file.
                if (_replayLogLineCount >= ReplayLogMaxLines)
                    CloseReplayLogWriter();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Quotes one CSV field. Null gives an empty cell, and a value with no comma, double quote,
        /// CR or LF is returned unchanged. Otherwise the value is wrapped in double quotes and each
        /// inner quote is doubled, so Car "A", B becomes "Car ""A"", B" and still reads back as a
        /// single cell.
        /// </summary>
        private static string CsvCell(string value)
        {
            if (value == null) return string.Empty;
            // A value with none of the four special characters returns the same string instance,
            // without allocating a new one.
            if (value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0) return value;
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Writes a single schematic-level line (speed, rpm, pedals, key envelopes)
        /// to a CSV file when DebugMode is enabled. This is intended for offline
        /// analysis of how EVLEREN is processing SimHub's telemetry.
        /// </summary>
        private void WriteDebugLogLine(double speedKmh, int gear, string gameId)
        {
            // With DebugMode off, CloseDebugLogWriters runs on every call, so re-enabling later
            // starts a new pair of files.
            if (!DebugMode)
            {
                CloseDebugLogWriters();
                return;
            }

            // Only the CSV writer is checked here. The CSV and JSON-lines writers are opened
            // together in one attempt, with the same sanitised game id and timestamp, so the two
            // file names differ only in extension.
            if (_debugWriter == null)
            {
                try
                {
                    var baseDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", "EVLEREN");
                    if (!Directory.Exists(baseDir))
                        Directory.CreateDirectory(baseDir);

                    string rawGameId = string.IsNullOrWhiteSpace(gameId) ? "UnknownGame" : gameId;
                    foreach (var ch in Path.GetInvalidFileNameChars())
                        rawGameId = rawGameId.Replace(ch, '_');

                    var ts = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");
                    string csvFile = $"EVLEREN_Debug_{rawGameId}_{ts}.csv";
                    string jsonFile = $"EVLEREN_Debug_{rawGameId}_{ts}.jsonl";

                    var csvPath = Path.Combine(baseDir, csvFile);
                    var jsonPath = Path.Combine(baseDir, jsonFile);

                    // Both files are opened with append off and AutoFlush off, so both depend on
                    // the periodic flush or a close to reach the disk.
                    _debugWriter = new StreamWriter(csvPath, false, Encoding.UTF8) { AutoFlush = false };
                    _debugJsonWriter = new StreamWriter(jsonPath, false, Encoding.UTF8) { AutoFlush = false };
                    _debugHeaderWritten = false;
                    _debugSessionStartUtc = DateTime.UtcNow;
                    _debugLogLineCount = 0;
                }
                catch
                {
                    // If either open fails, both references are cleared and the row is dropped;
                    // the next enabled call retries the pair.
                    _debugWriter = null;
                    _debugJsonWriter = null;
                    return;
                }
            }

            if (_debugWriter == null)
                return;

            var inv = CultureInfo.InvariantCulture;
            // Seconds since the debug pair was opened, shared by the CSV row and the JSON line of
            // the same call.
            double t = (DateTime.UtcNow - _debugSessionStartUtc).TotalSeconds;

            if (!_debugHeaderWritten)
            {
                // The debug schema is a narrower subset of the replay columns. Its order must
                // match the CSV values below and the argument order of the JSON format string.
                var header = string.Join(",", new[]
                {
                    "TimeSec","GameId","SpeedKmh","Gear","RpmNorm","Throttle","Brake","Clutch",
                    "SlipFL","SlipFR","SlipRL","SlipRR",
                    "TyreFL","TyreFR","TyreRL","TyreRR","TyreFront","TyreRear",
                    "RoadFeelFront","RoadFeelRear",
                    "SuspImpactFront","SuspImpactRear",
                    "TCFront","TCRear",
                    "BrakeFeelFront","BrakeFeelRear",
                    "BrakeLockFront","BrakeLockRear",
                    "EngTyresFrontEnv","EngTyresRearEnv",
                    "GearShiftEnv","GearShiftGrindEnv",
                    "GearShiftFwdKick","GearShiftBackKick"
                });
                _debugWriter.WriteLine(header);
                _debugHeaderWritten = true;
            }

            // GameId is written as it is here, without CsvCell quoting, unlike the replay log.
            var line = string.Join(",", new[]
            {
                t.ToString("F3", inv),
                gameId ?? string.Empty,
                speedKmh.ToString("F2", inv),
                gear.ToString(inv),
                _rpmNorm.ToString("F4", inv),
                _throttle.ToString("F3", inv),
                _brake.ToString("F3", inv),
                _clutch.ToString("F3", inv),
                _slipFL.ToString("F4", inv), _slipFR.ToString("F4", inv), _slipRL.ToString("F4", inv), _slipRR.ToString("F4", inv),
                _tyreFL.ToString("F4", inv), _tyreFR.ToString("F4", inv), _tyreRL.ToString("F4", inv), _tyreRR.ToString("F4", inv),
                _tyreFront.ToString("F4", inv), _tyreRear.ToString("F4", inv),
                _roadFeelFront.ToString("F4", inv), _roadFeelRear.ToString("F4", inv),
                _suspImpactFront.ToString("F4", inv), _suspImpactRear.ToString("F4", inv),
                _tcFrontEnv.ToString("F4", inv), _tcRearEnv.ToString("F4", inv),
                _brakeFeelFront.ToString("F4", inv), _brakeFeelRear.ToString("F4", inv),
                _brakeLockFront.ToString("F4", inv), _brakeLockRear.ToString("F4", inv),
                _engTyresFrontEnv.ToString("F4", inv), _engTyresRearEnv.ToString("F4", inv),
                _gearShiftEnv.ToString("F4", inv), _gearShiftGrindEnv.ToString("F4", inv),
                _gearShiftFwdKick.ToString("F4", inv), _gearShiftBackKick.ToString("F4", inv)
            });

            try
            {
                _debugWriter.WriteLine(line);

                // The JSON line is written only while its writer exists; the CSV row above has
                // already been written either way.
                if (_debugJsonWriter != null)
                {
                    // The doubled braces produce literal { and } in the output, and each {n:Fk}
                    // slot takes the nth argument after the format string. That gives 34
                    // arguments, indices 0 to 33, which must line up with the key names, for
                    // example {"t":1.250,"game":"X","speedKmh":87.40,...}. The game id is placed
                    // between quotes without JSON escaping.
                    string json = string.Format(CultureInfo.InvariantCulture,
                        "{{\"t\":{0:F3},\"game\":\"{1}\",\"speedKmh\":{2:F2},\"gear\":{3},\"rpmNorm\":{4:F4},\"throttle\":{5:F3},\"brake\":{6:F3},\"clutch\":{7:F3},\"slipFL\":{8:F4},\"slipFR\":{9:F4},\"slipRL\":{10:F4},\"slipRR\":{11:F4},\"tyreFL\":{12:F4},\"tyreFR\":{13:F4},\"tyreRL\":{14:F4},\"tyreRR\":{15:F4},\"tyreFront\":{16:F4},\"tyreRear\":{17:F4},\"roadFeelFront\":{18:F4},\"roadFeelRear\":{19:F4},\"suspImpactFront\":{20:F4},\"suspImpactRear\":{21:F4},\"tcFront\":{22:F4},\"tcRear\":{23:F4},\"brakeFeelFront\":{24:F4},\"brakeFeelRear\":{25:F4},\"brakeLockFront\":{26:F4},\"brakeLockRear\":{27:F4},\"engTyresFrontEnv\":{28:F4},\"engTyresRearEnv\":{29:F4},\"gearShiftEnv\":{30:F4},\"gearShiftGrindEnv\":{31:F4},\"gearShiftFwdKick\":{32:F4},\"gearShiftBackKick\":{33:F4}}}",
                        t, gameId ?? string.Empty, speedKmh, gear, _rpmNorm, _throttle, _brake, _clutch,
                        _slipFL, _slipFR, _slipRL, _slipRR,
                        _tyreFL, _tyreFR, _tyreRL, _tyreRR, _tyreFront, _tyreRear,
                        _roadFeelFront, _roadFeelRear,
                        _suspImpactFront, _suspImpactRear,
                        _tcFrontEnv, _tcRearEnv,
                        _brakeFeelFront, _brakeFeelRear,
                        _brakeLockFront, _brakeLockRear,
                        _engTyresFrontEnv, _engTyresRearEnv,
                        _gearShiftEnv, _gearShiftGrindEnv, _gearShiftFwdKick, _gearShiftBackKick);
                    // One JSON object per line, so the file can be read line by line as JSON
                    // Lines.
                    _debugJsonWriter.WriteLine(json);
                }

                // One counter serves both files, since every successful call adds one line to
                // each. The debug logger has no line cap, unlike the replay and slip loggers.
                _debugLogLineCount++;
                FlushDiagnosticWriterPeriodically(_debugWriter, _debugLogLineCount);
                // Both writers are passed to the same flush helper with the same count, so they
                // flush on the same calls.
                FlushDiagnosticWriterPeriodically(_debugJsonWriter, _debugLogLineCount);
            }
            catch
            {
                // Ignore logging errors; never affect plugin behaviour.
            }
        }

        /// <summary>
        /// Tier-2 Tyre slip logger: lightweight CSV per tick that contains only
        /// TyreFL/FR/RL/RR and SlipFL/FR/RL/RR (plus axle averages as a
        /// derived helper column) for diagnosing per-wheel outliers against
        /// the slip-angle vs intensity curve that drives the MCP.
        /// </summary>
        private void WriteSlipLogLine(double speedKmh, string gameId)
        {
            // With TyreSlipLogging off, the slip file is closed on every call, so re-enabling
            // starts a new file.
            if (!TyreSlipLogging)
            {
                CloseSlipLogWriter();
                return;
            }

            // Opened lazily, with the same folder and file-name rules as the replay logger, using
            // the Slip prefix.
            if (_slipLogWriter == null)
            {
                try
                {
                    var baseDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", "EVLEREN");
                    if (!Directory.Exists(baseDir))
                        Directory.CreateDirectory(baseDir);

                    string rawGameId = string.IsNullOrWhiteSpace(gameId) ? "UnknownGame" : gameId;
                    foreach (var ch in Path.GetInvalidFileNameChars())
                        rawGameId = rawGameId.Replace(ch, '_');

                    // The timestamp format is written inline in the interpolation and gives the
                    // same yyyyMMdd_HHmmss UTC stamp as the other loggers.
                    string file = $"EVLEREN_Slip_{rawGameId}_{DateTime.UtcNow:yyyyMMdd_HHmmss}.csv";
                    var fullPath = Path.Combine(baseDir, file);

                    // Append off truncates any file of the same name. The resets give the new file
                    // its header, a zero time base and a fresh count toward SlipLogMaxLines.
                    _slipLogWriter = new StreamWriter(fullPath, false, Encoding.UTF8) { AutoFlush = false };
                    _slipLogHeaderWritten = false;
                    _slipLogSessionStartUtc = DateTime.UtcNow;
                    _slipLogLineCount = 0;
                }
                catch
                {
                    // A failed open drops this row, and the next enabled call retries.
                    _slipLogWriter = null;
                    return;
                }
            }

            if (_slipLogWriter == null)
                return;

            var inv = CultureInfo.InvariantCulture;
            // Seconds since this slip file was opened.
            double t = (DateTime.UtcNow - _slipLogSessionStartUtc).TotalSeconds;

            if (!_slipLogHeaderWritten)
            {
                // The _Int suffix labels the per-wheel tyre columns, which come from the _tyreFL
                // to _tyreRR fields. Header order must match the value array below.
                var header = string.Join(",", new[]
                {
                    "TimeSec","GameId","SpeedKmh","RpmNorm","Throttle","Brake",
                    "TyreFL_Int","TyreFR_Int","TyreRL_Int","TyreRR_Int",
                    "SlipFL","SlipFR","SlipRL","SlipRR",
                    "SlipFrontAvg","SlipRearAvg"
                });
                _slipLogWriter.WriteLine(header);
                _slipLogHeaderWritten = true;
            }

            // The axle averages are plain means computed here and not stored in fields: FL 0.20
            // and FR 0.60 give a front average of 0.40. A single wheel that slips far more than
            // its partner shows up as a gap between its own column and the average.
            double slipFrontAvg = 0.5 * (_slipFL + _slipFR);
            double slipRearAvg = 0.5 * (_slipRL + _slipRR);

            // GameId is written without CsvCell quoting, as in the debug log.
            var line = string.Join(",", new[]
            {
                t.ToString("F3", inv),
                gameId ?? string.Empty,
                speedKmh.ToString("F2", inv),
                _rpmNorm.ToString("F4", inv),
                _throttle.ToString("F3", inv),
                _brake.ToString("F3", inv),
                _tyreFL.ToString("F4", inv),
                _tyreFR.ToString("F4", inv),
                _tyreRL.ToString("F4", inv),
                _tyreRR.ToString("F4", inv),
                _slipFL.ToString("F4", inv), _slipFR.ToString("F4", inv), _slipRL.ToString("F4", inv), _slipRR.ToString("F4", inv),
                slipFrontAvg.ToString("F4", inv), slipRearAvg.ToString("F4", inv)
            });

            // A failed write is swallowed. The count below it then does not advance, so only rows
            // that were written count toward the flush interval and the cap.
            try
            {
                _slipLogWriter.WriteLine(line);
                _slipLogLineCount++;
                // The flush helper receives the running count, so the flush interval is measured
                // in rows written to this file.
                FlushDiagnosticWriterPeriodically(_slipLogWriter, _slipLogLineCount);
            }
            catch
            {
                // Never let logging impact real-time plugin behaviour.
            }

            // Safety: hard cap on single-session slip CSV size so forgotten
            // toggles cannot eat the disk.
            if (_slipLogLineCount >= SlipLogMaxLines)
                CloseSlipLogWriter();
        }
    }
}
