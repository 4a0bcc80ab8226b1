/*
 * Declares the per-frame input of the suspension stage. It combines vehicle speed, pedals and
 * handbrake, a TC proxy with its enable flag, body motion, surface and tyre values, two SuspImpact
 * settings, and raw travel and damper readings for each of the four wheels.
 */
namespace EVLEREN.Core.Models;

/// <summary>
/// Per-frame inputs to the suspension stage. It is only read when
/// EvlerenCoreInputFrame.HasSuspensionInputs is set.
/// </summary>
public struct SuspensionInputs
{
    public double SpeedKmh;
    public double SpeedNorm;

    public double Throttle;
    public double Brake;
    public double Handbrake;

    public double TcProxy;
    public bool UseTCProxySignals;

    public double MotionSurge;
    public double MotionSway;
    public double MotionHeave;

    public double SurfaceGrain;
    public double SurfaceHarshness;

    public double TyreFront;
    public double TyreRear;

    public double SlipRearIntensity;

    public double STLearnerStrength;

    public double SuspImpactPunch;
    public double SuspImpactBurnoutBoost;

    public double SuspFLRaw;
    public double SuspFRRaw;
    public double SuspRLRaw;
    public double SuspRRRaw;

    public double DampFLRaw;
    public double DampFRRaw;
    public double DampRLRaw;
    public double DampRRRaw;
}
