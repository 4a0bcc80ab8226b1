/*
 * Defines the three records of the road feel stage. The inputs combine speed, body motion,
 * suspension vibration, slip, tyre and surface values with two speed points. RoadFeelInputFrame,
 * carried as RoadFeelDebug in the output frame, breaks the signal into gates, textures, surface
 * values and prepared front and rear levels. The outputs keep front and rear levels with speed
 * phase and movement gate.
 */
namespace EVLEREN.Core.Models;

public struct RoadFeelInputs
{
    public double SpeedKmh;
    public double SpeedNorm;

    public double MotionHeave;
    public double MotionSway;
    public double MotionSurge;

    public double SuspensionVibrationFront;
    public double SuspensionVibrationRear;

    public double SlipFrontIntensity;
    public double SlipRearIntensity;
    public double TyreFront;
    public double TyreRear;

    public double SurfaceGrain;
    public double SurfaceHarshness;

    /// <summary>
    /// BaseToneSpeedKmh and FullToneSpeedKmh are per-frame inputs, so these two speed points can
    /// differ from one frame to the next.
    /// </summary>
    public double BaseToneSpeedKmh;
    public double FullToneSpeedKmh;
}

public struct RoadFeelInputFrame
{
    public double MovementGate;
    public double SpeedPhase;
    public double ShapedSpeedPhase;
    public double BodyMotion;

    public double SuspensionTextureFront;
    public double SuspensionTextureRear;
    public double SlipGrainFront;
    public double SlipGrainRear;
    public double TyreShapeFront;
    public double TyreShapeRear;

    public double SurfaceLevel;
    public double SurfaceConfidence;
    public double SpeedBed;

    public double PreparedFront;
    public double PreparedRear;
    public double SourceConfidenceFront;
    public double SourceConfidenceRear;
}

public struct RoadFeelOutputs
{
    public double Front;
    public double Rear;
    public double SpeedPhase;
    public double MovementGate;
}
