/*
 * Groups the data of the powertrain stage. PowertrainInputs is the per-frame input,
 * PowertrainState holds Last and Prev values, phase and envelope values, initialization flags and
 * a uint RngState. PowertrainOutputs and PowertrainClutchFrame are what the stage reports.
 * RawSnapshot, WheelsSnapshot and WheelSignals group raw engine values and four-corner wheel
 * signals. Many envelope names, such as RevLimiterEnv, GearShiftEnv and ClutchFreeEnv, appear in
 * both PowertrainState and PowertrainOutputs.
 */
namespace EVLEREN.Core.Models;

public struct RawSnapshot
{
    public double Rpm;
    public double MaxRpm;
    public double SpeedKmh;
}

public struct WheelsSnapshot
{
    public WheelSignals FL;
    public WheelSignals FR;
    public WheelSignals RL;
    public WheelSignals RR;
}

public struct WheelSignals
{
    public double SlipLong;
    public double SlipLat;
    public double SuspImpact;
    public double SuspVibe;
    public double RoadTexture;
    public double Lock;
}

/// <summary>
/// In a default state, GearInitialized and ClutchInitialized are false and LastGear and LastClutch
/// read 0.
/// </summary>
public struct PowertrainState
{
    public double LastRpmNorm;
    public double RpmDeltaPrev;
    public double RuntimeSeconds;

    public bool GearInitialized;
    public int LastGear;
    public double GearGrindWindow;

    public double EngineFrontIntensity;
    public double EngineRearIntensity;
    public double IdleJitterFront;
    public double IdleJitterRear;

    /// <summary>
    /// RngState is a uint, so arithmetic on it in an unchecked context wraps modulo 2^32 instead of
    /// throwing.
    /// </summary>
    public uint RngState;

    public bool ClutchInitialized;
    public double LastClutch;
    public double DrivelineBiteEnv;
    public double DrivelineBitePhase;
    public double ClutchOutShudderEnv;
    public double ClutchOutShudderPhase;
    public double ClutchReleaseOverlayEnv;
    public double ClutchReleaseOverlayPhase;
    public double ClutchReleaseRecentEnv;
    public double ClutchReleaseEventEnv;
    public double ClutchReleaseEventPhase;
    public double ClutchFreeEnv;
    public double ClutchOverRevEnv;

    public double RevLimiterEnv;
    public double GearShiftLowThunk;
    public double ShiftSweetSpotEnv;
    public double GearShiftEnv;
    public double GearShiftFwdKick;
    public double GearShiftBackKick;
    public double GearShiftGrindEnv;

    public double DrivetrainLimiterHitEnv;
    public double DrivetrainLimiterBounceEnv;
    public double DrivetrainLimiterPulsePhase;
    public double DrivetrainLimiterRefractory;
    public double LastDrivetrainLimiterContactZone;
}

/// <summary>
/// RpmKnown, ClutchKnown, ClutchSlipKnown, ClutchOverheatedKnown and GearKnown are bools paired
/// with their values. PowertrainClutchFrame reports the matching known flags and confidences as
/// doubles.
/// </summary>
public struct PowertrainInputs
{
    public double DeltaTimeSeconds;

    public double SpeedKmh;
    public double SpeedNorm;

    public double RpmNorm;
    public bool RpmKnown;
    public double RpmRaw;
    public double MaxRpm;

    public double Throttle;
    public double Brake;
    public double Clutch;

    public bool ClutchKnown;
    public bool ClutchSlipKnown;
    public double ClutchSlipLevel;
    public bool ClutchOverheatedKnown;
    public double ClutchOverheatedLevel;

    public int Gear;
    public bool GearKnown;

    public double LoadFL;
    public double LoadFR;
    public double LoadRL;
    public double LoadRR;

    /// <summary>
    /// SuspLoadFrontEventEnv and SuspLoadRearEventEnv carry the same names as two SuspensionOutputs
    /// fields.
    /// </summary>
    public double SuspLoadFrontEventEnv;
    public double SuspLoadRearEventEnv;

    public double TyreScrubActivity;
}

/// <summary>
/// Besides the engine intensities and envelopes that also appear in PowertrainState, the outputs
/// add RpmDelta (the state has only RpmDeltaPrev) and a Drivetrain group of front, rear, phase,
/// limiter contact and shift overlay values.
/// </summary>
public struct PowertrainOutputs
{
    public double EngineFrontIntensity;
    public double EngineRearIntensity;

    public double ClutchFreeEnv;
    public double ClutchOverRevEnv;
    public double RevLimiterEnv;
    public double RpmDelta;
    public double GearShiftLowThunk;
    public double ShiftSweetSpotEnv;
    public double GearShiftEnv;
    public double GearShiftFwdKick;
    public double GearShiftBackKick;
    public double GearShiftGrindEnv;
    public double DrivelineBiteEnv;

    public double DrivetrainFront;
    public double DrivetrainRear;
    public double DrivetrainRpmPhase;
    public double DrivetrainLimiterContact;
    public double DrivetrainShiftOverlay;
}

/// <summary>
/// Gear is the only int here; every other field, including the Known and Changed flags, is a
/// double.
/// </summary>
public struct PowertrainClutchFrame
{
    public double RpmNorm;
    public double RpmConfidence;
    public double Clutch;
    public double ClutchConfidence;
    public double ClutchMotion;
    public double ClutchPress;
    public double ClutchRelease;
    public int Gear;
    public double GearKnown;
    public double GearChanged;
    public double GearDirection;
    public double ClutchSlip;
    public double ClutchSlipConfidence;
    public double ClutchOverheated;
    public double ClutchOverheatedKnown;
    public double DrivetrainTransition;
    public double SourceConfidence;
}
