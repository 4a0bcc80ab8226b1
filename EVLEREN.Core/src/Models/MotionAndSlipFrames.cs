/*
 * Declares three per-frame records, for tyre slip, wheel motion and suspension motion. Each is
 * laid out as per-wheel values followed by front and rear axle values, with confidence and source
 * fields. CodecFrame's tyre slip, ABS debug and suspension debug fields carry subsets of these
 * under other names.
 */
namespace EVLEREN.Core.Models;

public struct TyreSlipFrame
{
    public double SlipFL;
    public double SlipFR;
    public double SlipRL;
    public double SlipRR;
    public double RawFront;
    public double RawRear;
    public double SlipFront;
    public double SlipRear;
    public double FrontConfidence;
    public double RearConfidence;
    public double FrontSourceKind;
    public double RearSourceKind;
    public double FrontSourceQuality;
    public double RearSourceQuality;
    public double FrontProof;
    public double RearProof;
    public double FrontSuspect;
    public double RearSuspect;
}

/// <summary>
/// Of the three records, only WheelMotionFrame has bool and int fields: availability is a bool and
/// source kind an int per axle. TyreSlipFrame stores its source kinds as doubles.
/// </summary>
public struct WheelMotionFrame
{
    public double WheelSpeedFLKmh;
    public double WheelSpeedFRKmh;
    public double WheelSpeedRLKmh;
    public double WheelSpeedRRKmh;
    public double FrontAxleSpeedKmh;
    public double RearAxleSpeedKmh;
    public double FrontWheelLag;
    public double RearWheelLag;
    public bool FrontAvailable;
    public bool RearAvailable;
    public double FrontConfidence;
    public double RearConfidence;
    public int FrontSourceKind;
    public int RearSourceKind;
}

/// <summary>
/// Motion, oscillation and impact proof each have four wheel values plus a front and a rear value,
/// whereas travel and velocity are per-wheel only.
/// </summary>
public struct SuspensionMotionFrame
{
    public double TravelFL;
    public double TravelFR;
    public double TravelRL;
    public double TravelRR;
    public double VelocityFL;
    public double VelocityFR;
    public double VelocityRL;
    public double VelocityRR;
    public double MotionFL;
    public double MotionFR;
    public double MotionRL;
    public double MotionRR;
    public double MotionFront;
    public double MotionRear;
    public double OscillationFL;
    public double OscillationFR;
    public double OscillationRL;
    public double OscillationRR;
    public double OscillationFront;
    public double OscillationRear;
    public double ImpactProofFL;
    public double ImpactProofFR;
    public double ImpactProofRL;
    public double ImpactProofRR;
    public double ImpactProofFront;
    public double ImpactProofRear;
    public double SourceFront;
    public double SourceRear;
    public double ConfidenceFront;
    public double ConfidenceRear;
}
