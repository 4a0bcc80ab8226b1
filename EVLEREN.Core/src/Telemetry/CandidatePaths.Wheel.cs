/*
 * Holds the fixed candidate property-path lists for whole-vehicle signals, one static readonly
 * string array per signal, which Get returns directly by reference. Each array lists alternative
 * spellings of one quantity under the DataCorePlugin.GameData and DataCorePlugin.GameRawData
 * prefixes, in the order Get hands them back. Nothing here is computed. The per-wheel builders
 * create a new array on each call, but these arrays are created once at type initialisation and
 * the same instance is returned on every call. An element a caller overwrites therefore stays
 * changed for every later caller.
 */
namespace EVLEREN.Core.Telemetry
{
    public static partial class TelemetryCandidateCatalog
    {
        /// <summary>
        /// Zero-length result that Get returns for any TelemetrySignalId without a case. One shared
        /// instance serves every such call, and with no elements there is nothing in it a caller
        /// can change.
        /// </summary>
        private static readonly string[] Empty = new string[0];

        /// <summary>
        /// Eleven paths returned for TelemetrySignalId.VehicleSpeedKmh. The three GameData paths
        /// come first, then GameRawData root and Physics names, with the CurrentPlayerTelemetry,
        /// Telemetry and PlayerTelemetry fields last. The filtered mSpeedKmh precedes
        /// mUnfilteredSpeedKmh.
        /// </summary>
        private static readonly string[] VehicleSpeedKmh = {
            "DataCorePlugin.GameData.SpeedKmh",
            "DataCorePlugin.GameData.NewData.SpeedKmh",
            "DataCorePlugin.GameData.Speed",
            "DataCorePlugin.GameRawData.SpeedInKmPerHour",
            "DataCorePlugin.GameRawData.SpeedKmh",
            "DataCorePlugin.GameRawData.Physics.SpeedKmh",
            "DataCorePlugin.GameRawData.Physics.SpeedInKmPerHour",
            "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mSpeedKmh",
            "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mUnfilteredSpeedKmh",
            "DataCorePlugin.GameRawData.Telemetry.mSpeedKmh",
            "DataCorePlugin.GameRawData.PlayerTelemetry.m_speedKmh"
};

        /// <summary>
        /// Ten paths for TelemetrySignalId.VehicleSpeedMs, all under GameRawData and none under
        /// GameData. The entries mirror the raw shapes of VehicleSpeedKmh without the Kmh suffix.
        /// The last two, mVelocity and m_velocity, are velocity-named PlayerTelemetry fields rather
        /// than speed-named ones.
        /// </summary>
        private static readonly string[] VehicleSpeedMs = {
            "DataCorePlugin.GameRawData.Speed",
            "DataCorePlugin.GameRawData.SpeedMs",
            "DataCorePlugin.GameRawData.Physics.Speed",
            "DataCorePlugin.GameRawData.Physics.SpeedMs",
            "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mSpeed",
            "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mUnfilteredSpeed",
            "DataCorePlugin.GameRawData.Telemetry.mSpeed",
            "DataCorePlugin.GameRawData.PlayerTelemetry.m_speed",
            "DataCorePlugin.GameRawData.PlayerTelemetry.mVelocity",
            "DataCorePlugin.GameRawData.PlayerTelemetry.m_velocity"
};

        /// <summary>
        /// Eight paths for surge: three GameData names (plain, Motion-prefixed,
        /// Acceleration-prefixed), the same three under GameRawData.Physics, then
        /// GameRawData.mSurge and GameRawData.Motion.Surge. BodyMotionSway and BodyMotionHeave
        /// repeat these eight shapes with only the final word changed. A spelling added to one of
        /// the three lists has no counterpart in the other two unless it is added there as well.
        /// </summary>
        private static readonly string[] BodyMotionSurge = {
            "DataCorePlugin.GameData.Surge",
            "DataCorePlugin.GameData.MotionSurge",
            "DataCorePlugin.GameData.AccelerationSurge",
            "DataCorePlugin.GameRawData.Physics.Surge",
            "DataCorePlugin.GameRawData.Physics.MotionSurge",
            "DataCorePlugin.GameRawData.Physics.AccelerationSurge",
            "DataCorePlugin.GameRawData.mSurge",
            "DataCorePlugin.GameRawData.Motion.Surge"
};

        /// <summary>
        /// Sway counterpart of BodyMotionSurge, entry for entry in the same order; Get returns it
        /// for TelemetrySignalId.BodyMotionSway.
        /// </summary>
        private static readonly string[] BodyMotionSway = {
            "DataCorePlugin.GameData.Sway",
            "DataCorePlugin.GameData.MotionSway",
            "DataCorePlugin.GameData.AccelerationSway",
            "DataCorePlugin.GameRawData.Physics.Sway",
            "DataCorePlugin.GameRawData.Physics.MotionSway",
            "DataCorePlugin.GameRawData.Physics.AccelerationSway",
            "DataCorePlugin.GameRawData.mSway",
            "DataCorePlugin.GameRawData.Motion.Sway"
};

        /// <summary>
        /// Heave counterpart of BodyMotionSurge, entry for entry in the same order; Get returns it
        /// for TelemetrySignalId.BodyMotionHeave.
        /// </summary>
        private static readonly string[] BodyMotionHeave = {
            "DataCorePlugin.GameData.Heave",
            "DataCorePlugin.GameData.MotionHeave",
            "DataCorePlugin.GameData.AccelerationHeave",
            "DataCorePlugin.GameRawData.Physics.Heave",
            "DataCorePlugin.GameRawData.Physics.MotionHeave",
            "DataCorePlugin.GameRawData.Physics.AccelerationHeave",
            "DataCorePlugin.GameRawData.mHeave",
            "DataCorePlugin.GameRawData.Motion.Heave"
};

        /// <summary>
        /// Fifteen paths for TelemetrySignalId.ChassisAccelerationX. In this list the X axis pairs
        /// with longitudinal names: GForceLongitudinal and LongitudinalG entries sit beside vector
        /// fields read through their .x component, with the LS forms listed before the WS forms.
        /// The PacketMotionData paths carry a literal [0] inside the string, so they name only the
        /// first element of that collection.
        /// </summary>
        private static readonly string[] ChassisAccelerationX = {
            "DataCorePlugin.GameData.GForceLongitudinal",
            "DataCorePlugin.GameData.LongitudinalG",
            "DataCorePlugin.GameData.AccelerationLongitudinal",
            "DataCorePlugin.GameRawData.Physics.GForceLongitudinal",
            "DataCorePlugin.GameRawData.Physics.LongitudinalG",
            "DataCorePlugin.GameRawData.PacketMotionData.m_carMotionData[0].m_gForceLongitudinal",
            "DataCorePlugin.GameRawData.PacketMotionData.CarMotionData[0].GForceLongitudinal",
            "DataCorePlugin.GameRawData.PlayerTelemetry.m_chassis.m_accelerationLS.x",
            "DataCorePlugin.GameRawData.PlayerTelemetry.m_chassis.m_accelerationWS.x",
            "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mChassisAccelerationLS.x",
            "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mChassisAccelerationWS.x",
            "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mLocalAcceleration.x",
            "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mWorldAcceleration.x",
            "DataCorePlugin.GameRawData.Physics.AccelerationX",
            "DataCorePlugin.GameRawData.Physics.LocalAccelerationX"
};

        /// <summary>
        /// Same fifteen-entry layout as ChassisAccelerationX, but with vertical names and the .y
        /// component. Y here therefore pairs with vertical, not lateral.
        /// </summary>
        private static readonly string[] ChassisAccelerationY = {
            "DataCorePlugin.GameData.GForceVertical",
            "DataCorePlugin.GameData.VerticalG",
            "DataCorePlugin.GameData.AccelerationVertical",
            "DataCorePlugin.GameRawData.Physics.GForceVertical",
            "DataCorePlugin.GameRawData.Physics.VerticalG",
            "DataCorePlugin.GameRawData.PacketMotionData.m_carMotionData[0].m_gForceVertical",
            "DataCorePlugin.GameRawData.PacketMotionData.CarMotionData[0].GForceVertical",
            "DataCorePlugin.GameRawData.PlayerTelemetry.m_chassis.m_accelerationLS.y",
            "DataCorePlugin.GameRawData.PlayerTelemetry.m_chassis.m_accelerationWS.y",
            "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mChassisAccelerationLS.y",
            "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mChassisAccelerationWS.y",
            "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mLocalAcceleration.y",
            "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mWorldAcceleration.y",
            "DataCorePlugin.GameRawData.Physics.AccelerationY",
            "DataCorePlugin.GameRawData.Physics.LocalAccelerationY"
};

        /// <summary>
        /// Same layout again with lateral names and the .z component. Reordering one axis list
        /// leaves the other two as they were.
        /// </summary>
        private static readonly string[] ChassisAccelerationZ = {
            "DataCorePlugin.GameData.GForceLateral",
            "DataCorePlugin.GameData.LateralG",
            "DataCorePlugin.GameData.AccelerationLateral",
            "DataCorePlugin.GameRawData.Physics.GForceLateral",
            "DataCorePlugin.GameRawData.Physics.LateralG",
            "DataCorePlugin.GameRawData.PacketMotionData.m_carMotionData[0].m_gForceLateral",
            "DataCorePlugin.GameRawData.PacketMotionData.CarMotionData[0].GForceLateral",
            "DataCorePlugin.GameRawData.PlayerTelemetry.m_chassis.m_accelerationLS.z",
            "DataCorePlugin.GameRawData.PlayerTelemetry.m_chassis.m_accelerationWS.z",
            "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mChassisAccelerationLS.z",
            "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mChassisAccelerationWS.z",
            "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mLocalAcceleration.z",
            "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mWorldAcceleration.z",
            "DataCorePlugin.GameRawData.Physics.AccelerationZ",
            "DataCorePlugin.GameRawData.Physics.LocalAccelerationZ"
};

        /// <summary>
        /// Eight paths for TelemetrySignalId.SteeringAngle, with the two GameRawData.Physics names
        /// ahead of the GameData ones. Its GameRawData.mSteering and GameRawData.Steering entries
        /// are different strings from SteeringInput's CurrentPlayerTelemetry.mSteering and
        /// GameRawData.Steer, so the two steering lists share no path.
        /// </summary>
        private static readonly string[] SteeringAngle = {
            "DataCorePlugin.GameRawData.Physics.SteerAngle",
            "DataCorePlugin.GameRawData.Physics.SteeringAngle",
            "DataCorePlugin.GameData.SteeringWheelAngle",
            "DataCorePlugin.GameData.SteeringAngle",
            "DataCorePlugin.GameRawData.PlayerTelemetry.m_general.m_steeringWheelAngle",
            "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mSteeringWheelAngle",
            "DataCorePlugin.GameRawData.mSteering",
            "DataCorePlugin.GameRawData.Steering"
};

        /// <summary>
        /// Seven paths for TelemetrySignalId.SteeringInput. The list starts with the two GameData
        /// names and ends with the CurrentPlayerTelemetry and PlayerTelemetry m_general fields.
        /// </summary>
        private static readonly string[] SteeringInput = {
            "DataCorePlugin.GameData.SteeringInput",
            "DataCorePlugin.GameData.Steering",
            "DataCorePlugin.GameRawData.Physics.Steer",
            "DataCorePlugin.GameRawData.Physics.Steering",
            "DataCorePlugin.GameRawData.Steer",
            "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mSteering",
            "DataCorePlugin.GameRawData.PlayerTelemetry.m_general.m_steering"
};

        /// <summary>
        /// Eleven handbrake paths. The Handbrake and HandBrake casings appear as separate entries.
        /// For each spelling, HandBrakeAxis included, the GameData form precedes the GameRawData
        /// form, and the Physics and structure fields close the list.
        /// </summary>
        private static readonly string[] HandbrakeInput = {
            "DataCorePlugin.GameData.Handbrake",
            "DataCorePlugin.GameData.NewData.Handbrake",
            "DataCorePlugin.GameRawData.Handbrake",
            "DataCorePlugin.GameData.HandBrake",
            "DataCorePlugin.GameRawData.HandBrake",
            "DataCorePlugin.GameData.HandBrakeAxis",
            "DataCorePlugin.GameRawData.HandBrakeAxis",
            "DataCorePlugin.GameRawData.Physics.Handbrake",
            "DataCorePlugin.GameRawData.Physics.HandBrake",
            "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mHandbrake",
            "DataCorePlugin.GameRawData.PlayerTelemetry.m_controls.m_handbrake"
};

        /// <summary>
        /// Eight paths for TelemetrySignalId.TyreTemperatureAverage, none carrying a wheel index,
        /// unlike the per-wheel TyreTemperature builder. The four GameData spellings (Tyres, Tires,
        /// Tyre, Tire) come first, then the plural forms under GameRawData and GameRawData.Physics.
        /// </summary>
        private static readonly string[] TyreTemperatureAverage = {
            "DataCorePlugin.GameData.TyresTemperatureAvg",
            "DataCorePlugin.GameData.TiresTemperatureAvg",
            "DataCorePlugin.GameData.TyreTemperatureAvg",
            "DataCorePlugin.GameData.TireTemperatureAvg",
            "DataCorePlugin.GameRawData.TyresTemperatureAvg",
            "DataCorePlugin.GameRawData.TiresTemperatureAvg",
            "DataCorePlugin.GameRawData.Physics.TyresTemperatureAvg",
            "DataCorePlugin.GameRawData.Physics.TiresTemperatureAvg"
};

        /// <summary>
        /// Max-suffixed twin of TyreTemperatureAverage, with the same eight spellings in the same
        /// order.
        /// </summary>
        private static readonly string[] TyreTemperatureMaximum = {
            "DataCorePlugin.GameData.TyresTemperatureMax",
            "DataCorePlugin.GameData.TiresTemperatureMax",
            "DataCorePlugin.GameData.TyreTemperatureMax",
            "DataCorePlugin.GameData.TireTemperatureMax",
            "DataCorePlugin.GameRawData.TyresTemperatureMax",
            "DataCorePlugin.GameRawData.TiresTemperatureMax",
            "DataCorePlugin.GameRawData.Physics.TyresTemperatureMax",
            "DataCorePlugin.GameRawData.Physics.TiresTemperatureMax"
};

        /// <summary>
        /// Thirty-seven paths for TelemetrySignalId.AbsActiveLevel. Apart from
        /// Extensions.IsAbsInAction, every name appears twice, once with ABS and once with Abs. The
        /// list runs through four name families in turn (Active, Intervention, InAction, Pulse),
        /// each ordered NewData, GameData, GameRawData.Physics, GameRawData. The five Extensions
        /// entries sit right after the first NewData pair, ahead of every other GameData path.
        /// </summary>
        private static readonly string[] AbsActiveLevel = {
            "DataCorePlugin.GameData.NewData.ABSActive",
            "DataCorePlugin.GameData.NewData.AbsActive",
            "DataCorePlugin.GameRawData.Extensions.UDPIsAbsInAction",
            "DataCorePlugin.GameRawData.Extensions.UdpIsAbsInAction",
            "DataCorePlugin.GameRawData.Extensions.IsAbsInAction",
            "DataCorePlugin.GameRawData.Extensions.ABSInAction",
            "DataCorePlugin.GameRawData.Extensions.AbsInAction",
            "DataCorePlugin.GameData.ABSActive",
            "DataCorePlugin.GameData.AbsActive",
            "DataCorePlugin.GameRawData.Physics.ABSActive",
            "DataCorePlugin.GameRawData.Physics.AbsActive",
            "DataCorePlugin.GameRawData.ABSActive",
            "DataCorePlugin.GameRawData.AbsActive",
            "DataCorePlugin.GameData.NewData.ABSIntervention",
            "DataCorePlugin.GameData.NewData.AbsIntervention",
            "DataCorePlugin.GameData.ABSIntervention",
            "DataCorePlugin.GameData.AbsIntervention",
            "DataCorePlugin.GameRawData.Physics.ABSIntervention",
            "DataCorePlugin.GameRawData.Physics.AbsIntervention",
            "DataCorePlugin.GameRawData.ABSIntervention",
            "DataCorePlugin.GameRawData.AbsIntervention",
            "DataCorePlugin.GameData.NewData.ABSInAction",
            "DataCorePlugin.GameData.NewData.AbsInAction",
            "DataCorePlugin.GameData.ABSInAction",
            "DataCorePlugin.GameData.AbsInAction",
            "DataCorePlugin.GameRawData.Physics.ABSInAction",
            "DataCorePlugin.GameRawData.Physics.AbsInAction",
            "DataCorePlugin.GameRawData.ABSInAction",
            "DataCorePlugin.GameRawData.AbsInAction",
            "DataCorePlugin.GameData.NewData.ABSPulse",
            "DataCorePlugin.GameData.NewData.AbsPulse",
            "DataCorePlugin.GameData.ABSPulse",
            "DataCorePlugin.GameData.AbsPulse",
            "DataCorePlugin.GameRawData.Physics.ABSPulse",
            "DataCorePlugin.GameRawData.Physics.AbsPulse",
            "DataCorePlugin.GameRawData.ABSPulse",
            "DataCorePlugin.GameRawData.AbsPulse"
};

        /// <summary>
        /// Twenty-five paths for TelemetrySignalId.AbsEnabledLevel, built like AbsActiveLevel. A
        /// NewData Level pair comes first, then five Extensions entries (IsAbsEnabled has no casing
        /// twin). After that come Level, AntiLockBrakes and bare ABS/Abs names, each family going
        /// NewData, GameData, GameRawData.Physics, GameRawData.
        /// </summary>
        private static readonly string[] AbsEnabledLevel = {
            "DataCorePlugin.GameData.NewData.ABSLevel",
            "DataCorePlugin.GameData.NewData.AbsLevel",
            "DataCorePlugin.GameRawData.Extensions.UDPIsAbsEnabled",
            "DataCorePlugin.GameRawData.Extensions.UdpIsAbsEnabled",
            "DataCorePlugin.GameRawData.Extensions.IsAbsEnabled",
            "DataCorePlugin.GameRawData.Extensions.ABSPreset",
            "DataCorePlugin.GameRawData.Extensions.AbsPreset",
            "DataCorePlugin.GameData.ABSLevel",
            "DataCorePlugin.GameData.AbsLevel",
            "DataCorePlugin.GameRawData.Physics.ABSLevel",
            "DataCorePlugin.GameRawData.Physics.AbsLevel",
            "DataCorePlugin.GameRawData.ABSLevel",
            "DataCorePlugin.GameRawData.AbsLevel",
            "DataCorePlugin.GameData.NewData.AntiLockBrakes",
            "DataCorePlugin.GameData.AntiLockBrakes",
            "DataCorePlugin.GameRawData.Physics.AntiLockBrakes",
            "DataCorePlugin.GameRawData.AntiLockBrakes",
            "DataCorePlugin.GameData.NewData.ABS",
            "DataCorePlugin.GameData.NewData.Abs",
            "DataCorePlugin.GameData.ABS",
            "DataCorePlugin.GameData.Abs",
            "DataCorePlugin.GameRawData.Physics.ABS",
            "DataCorePlugin.GameRawData.Physics.Abs",
            "DataCorePlugin.GameRawData.ABS",
            "DataCorePlugin.GameRawData.Abs"
};

        /// <summary>
        /// Sixteen paths for TelemetrySignalId.TcEnabledLevel: TC/Tc level names, then
        /// TractionControlLevel names, then four plain TractionControl paths. Those last four also
        /// appear in TcProxyLevel, where the two GameRawData ones are among its first three
        /// entries. The same property can therefore be a candidate for both signals, at opposite
        /// ends of the two lists.
        /// </summary>
        private static readonly string[] TcEnabledLevel = {
            "DataCorePlugin.GameData.NewData.TCLevel",
            "DataCorePlugin.GameData.NewData.TcLevel",
            "DataCorePlugin.GameData.TCLevel",
            "DataCorePlugin.GameData.TcLevel",
            "DataCorePlugin.GameRawData.Physics.TCLevel",
            "DataCorePlugin.GameRawData.Physics.TcLevel",
            "DataCorePlugin.GameRawData.TCLevel",
            "DataCorePlugin.GameRawData.TcLevel",
            "DataCorePlugin.GameData.NewData.TractionControlLevel",
            "DataCorePlugin.GameData.TractionControlLevel",
            "DataCorePlugin.GameRawData.Physics.TractionControlLevel",
            "DataCorePlugin.GameRawData.TractionControlLevel",
            "DataCorePlugin.GameRawData.Physics.TractionControl",
            "DataCorePlugin.GameRawData.TractionControl",
            "DataCorePlugin.GameData.Physics.TractionControl",
            "DataCorePlugin.GameData.TractionControl"
};

        /// <summary>
        /// Twelve paths for TelemetrySignalId.TcProxyLevel, mixing TractionControl, TC,
        /// TractionLoss and StabilityControl names. Every GameRawData entry comes before every
        /// GameData entry.
        /// </summary>
        private static readonly string[] TcProxyLevel = {
            "DataCorePlugin.GameRawData.Physics.TractionControl",
            "DataCorePlugin.GameRawData.Physics.TC",
            "DataCorePlugin.GameRawData.TractionControl",
            "DataCorePlugin.GameRawData.TC",
            "DataCorePlugin.GameRawData.Physics.TractionLoss",
            "DataCorePlugin.GameRawData.TractionLoss",
            "DataCorePlugin.GameRawData.Physics.StabilityControl",
            "DataCorePlugin.GameRawData.StabilityControl",
            "DataCorePlugin.GameData.Physics.TractionControl",
            "DataCorePlugin.GameData.TractionControl",
            "DataCorePlugin.GameData.Physics.TractionLoss",
            "DataCorePlugin.GameData.TractionLoss"
};

        /// <summary>
        /// Seven paths for TelemetrySignalId.EngineRpm: three GameData names, then the
        /// PlayerTelemetry m_drivetrain fields (m_engineRPM ahead of m_motorRPM), then the
        /// CurrentPlayerTelemetry and Telemetry mEngineRPM fields.
        /// </summary>
        private static readonly string[] EngineRpm = {
            "DataCorePlugin.GameData.Rpms",
            "DataCorePlugin.GameData.RPM",
            "DataCorePlugin.GameData.EngineRpm",
            "DataCorePlugin.GameRawData.PlayerTelemetry.m_drivetrain.m_engineRPM",
            "DataCorePlugin.GameRawData.PlayerTelemetry.m_drivetrain.m_motorRPM",
            "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mEngineRPM",
            "DataCorePlugin.GameRawData.Telemetry.mEngineRPM"
};

        /// <summary>
        /// Six paths laid out as in EngineRpm. The PlayerTelemetry entry is read from m_constant
        /// rather than m_drivetrain, and there is no motor variant.
        /// </summary>
        private static readonly string[] EngineMaxRpm = {
            "DataCorePlugin.GameData.MaxRpm",
            "DataCorePlugin.GameData.MaxRPM",
            "DataCorePlugin.GameData.EngineMaxRpm",
            "DataCorePlugin.GameRawData.PlayerTelemetry.m_constant.m_engineMaxRPM",
            "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mEngineMaxRPM",
            "DataCorePlugin.GameRawData.Telemetry.mEngineMaxRPM"
};

        /// <summary>
        /// Four paths for TelemetrySignalId.GearRaw: GameData.Gear first, then one gear field from
        /// each of the CurrentPlayerTelemetry, PlayerTelemetry and Telemetry structures.
        /// </summary>
        private static readonly string[] GearRaw = {
            "DataCorePlugin.GameData.Gear",
            "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mGear",
            "DataCorePlugin.GameRawData.PlayerTelemetry.m_drivetrain.m_gear",
            "DataCorePlugin.GameRawData.Telemetry.mGear"
};

        /// <summary>
        /// Seven clutch paths, with GameData.Clutch first and GameData.ClutchPosition last. Each
        /// m-prefixed field is followed by its mUnfiltered twin, both at the GameRawData root and
        /// under CurrentPlayerTelemetry.
        /// </summary>
        private static readonly string[] ClutchPosition = {
            "DataCorePlugin.GameData.Clutch",
            "DataCorePlugin.GameRawData.Physics.Clutch",
            "DataCorePlugin.GameRawData.mClutch",
            "DataCorePlugin.GameRawData.mUnfilteredClutch",
            "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mClutch",
            "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mUnfilteredClutch",
            "DataCorePlugin.GameData.ClutchPosition"
};

        /// <summary>
        /// Seven paths with the mClutchSlipping fields first and the shorter mClutchSlip names
        /// last, so every Slipping-named property is listed before a Slip-named one.
        /// </summary>
        private static readonly string[] ClutchSlipLevel = {
            "DataCorePlugin.GameRawData.mClutchSlipping",
            "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mClutchSlipping",
            "DataCorePlugin.GameData.ClutchSlipping",
            "DataCorePlugin.GameRawData.ClutchSlipping",
            "DataCorePlugin.GameRawData.Physics.ClutchSlipping",
            "DataCorePlugin.GameRawData.mClutchSlip",
            "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mClutchSlip"
};

        /// <summary>
        /// Five paths in the same source order as the Slipping entries of ClutchSlipLevel: the two
        /// m-prefixed fields, then GameData, GameRawData and GameRawData.Physics.
        /// </summary>
        private static readonly string[] ClutchOverheatedLevel = {
            "DataCorePlugin.GameRawData.mClutchOverheated",
            "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mClutchOverheated",
            "DataCorePlugin.GameData.ClutchOverheated",
            "DataCorePlugin.GameRawData.ClutchOverheated",
            "DataCorePlugin.GameRawData.Physics.ClutchOverheated"
};
    }
}
