/*
 * Holds one telemetry sample. It has vehicle and per-wheel speeds in km/h, wheel angular speeds,
 * throttle, brake and handbrake, rpm and its maximum, and slip per axle and per wheel. It also has
 * steering and spin, TC and ABS assist states, tyre values, and tyre scrub and ET settings.
 */
namespace EVLEREN.Core.Models;

public struct TelemetryFrame
{
    public double SpeedKmh;

    public double WheelSpeedFLKmh;
    public double WheelSpeedFRKmh;
    public double WheelSpeedRLKmh;
    public double WheelSpeedRRKmh;

    public double WheelAngularSpeedFL;
    public double WheelAngularSpeedFR;
    public double WheelAngularSpeedRL;
    public double WheelAngularSpeedRR;

    public double Throttle;
    public double Brake;
    public double Handbrake;

    public double Rpm;
    public double MaxRpm;

    public double SlipFrontIntensity;
    public double SlipRearIntensity;

    public double SlipFL;
    public double SlipFR;
    public double SlipRL;
    public double SlipRR;

    public double Steer;
    public double FrontSpin;
    public double RearSpin;

    /// <summary>
    /// Each assist level has its own Known bool, so a level of 0 with Known false stays distinct
    /// from a reported 0. In a default frame every Known flag is false.
    /// </summary>
    public bool AssistTcEnabledLevelKnown;
    public double AssistTcEnabledLevel;

    public bool AssistTcActiveLevelKnown;
    public double AssistTcActiveLevel;

    public bool AssistAbsEnabledLevelKnown;
    public double AssistAbsEnabledLevel;

    public bool AssistAbsActiveLevelKnown;
    public double AssistAbsActiveLevel;

    public bool TractionControlKnown;
    public bool TractionControlEnabled;

    public bool AntiLockBrakesKnown;
    public bool AntiLockBrakesEnabled;

    public bool AntiLockBrakesActiveKnown;
    public bool AntiLockBrakesActive;
    public double AntiLockBrakesActiveLevel;

    public double TyreFront;
    public double TyreRear;

    public double TyreScrubSensitivity;
    public double TyreScrubThrottleBleed;
    public double TyreScrubMinSpeedKmh;

    public double ETBlend;
    public double ETThrottleInfluence;
}
