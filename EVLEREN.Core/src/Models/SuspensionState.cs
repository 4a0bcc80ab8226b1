/*
 * Holds the running values of the suspension stage. These are previous raw travel and signed
 * deltas, intensities, vibration and impact levels, oscillation and load envelopes, impact density
 * values, two SuspensionSignalLearner fields, and per-wheel minimum and maximum travel.
 */
namespace EVLEREN.Core.Models;

public struct SuspensionState
{
    /// <summary>
    /// SuspInitialized and SuspExtremaInitialized are separate flags, and both read false in a
    /// default state, with every Prev, Min and Max field at 0.
    /// </summary>
    public bool SuspInitialized;

    public double SuspFLPrev;
    public double SuspFRPrev;
    public double SuspRLPrev;
    public double SuspRRPrev;

    public double SuspFLIntensity;
    public double SuspFRIntensity;
    public double SuspRLIntensity;
    public double SuspRRIntensity;

    public double SuspVibrationFront;
    public double SuspVibrationRear;
    public double SuspImpactFront;
    public double SuspImpactRear;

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

    public double SuspFLSignedDeltaPrev;
    public double SuspFRSignedDeltaPrev;
    public double SuspRLSignedDeltaPrev;
    public double SuspRRSignedDeltaPrev;

    public double SuspFrontOscillationEnv;
    public double SuspRearOscillationEnv;

    public double SuspHybridFrontBase;
    public double SuspHybridRearBase;

    /// <summary>
    /// Copying a SuspensionState copies all of its value fields, so changing a copy leaves the
    /// stored state unchanged. How these two learner fields behave on copy depends on the
    /// SuspensionSignalLearner type.
    /// </summary>
    public SuspensionSignalLearner SuspHybridFrontLearner;
    public SuspensionSignalLearner SuspHybridRearLearner;

    public double SuspLoadFrontEnv;
    public double SuspLoadRearEnv;
    public double SuspLoadFrontPrev;
    public double SuspLoadRearPrev;

    public double SuspLoadFrontEventEnv;
    public double SuspLoadRearEventEnv;

    public double SuspImpactFrontNormPrev;
    public double SuspImpactRearNormPrev;
    public double SuspImpactFrontDensityEnv;
    public double SuspImpactRearDensityEnv;

    public bool SuspExtremaInitialized;
    /// <summary>
    /// SuspExtremaSamples is an int count kept beside the min and max pairs of the four wheels.
    /// </summary>
    public int SuspExtremaSamples;

    public double SuspFLMin;
    public double SuspFLMax;
    public double SuspFRMin;
    public double SuspFRMax;
    public double SuspRLMin;
    public double SuspRLMax;
    public double SuspRRMin;
    public double SuspRRMax;
}
