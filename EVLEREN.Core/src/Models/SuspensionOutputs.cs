/*
 * Declares what the suspension stage reports each frame: per-wheel deltas and intensities, axle
 * and per-wheel vibration and impact, rough surface proof and support, magnitude envelopes and
 * load envelopes. Most of the thirty fields share names with SuspensionState; only the four deltas
 * and the four rough surface values have no state counterpart.
 */
namespace EVLEREN.Core.Models;

public struct SuspensionOutputs
{
    public double SuspFLDelta;
    public double SuspFRDelta;
    public double SuspRLDelta;
    public double SuspRRDelta;

    public double SuspFLIntensity;
    public double SuspFRIntensity;
    public double SuspRLIntensity;
    public double SuspRRIntensity;

    public double SuspVibrationFront;
    public double SuspVibrationRear;
    public double SuspImpactFront;
    public double SuspImpactRear;

    public double SuspRoughSurfaceProofFront;
    public double SuspRoughSurfaceProofRear;
    public double SuspRoughSurfaceSupportFront;
    public double SuspRoughSurfaceSupportRear;

    public double SuspVibrationFL;
    public double SuspVibrationFR;
    public double SuspVibrationRL;
    public double SuspVibrationRR;

    public double SuspImpactFL;
    public double SuspImpactFR;
    public double SuspImpactRL;
    public double SuspImpactRR;

    public double SuspTravelMagEnv;
    public double SuspDampMagEnv;
    public double SuspLoadFrontEnv;
    public double SuspLoadRearEnv;

    public double SuspLoadFrontEventEnv;
    public double SuspLoadRearEventEnv;
}
