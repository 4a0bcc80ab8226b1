/*
 * Declares plain data structs with no logic. The inputs hold timing, driver controls, direct and
 * motion acceleration groups, and per-corner load, suspension and damper readings. The frame holds
 * signed load axes, side and end loads, and proof and confidence values. The outputs and state
 * hold intensities and a phase. As value types, each starts with every number at 0 and every flag
 * false.
 */
namespace EVLEREN.Core.Models
{
    public struct ChassisLoadFrame
    {
        public bool LoadKnown;
        public double Magnitude;

        public double LateralSigned;
        public double LongitudinalSigned;
        public double VerticalSigned;

        public double LeftLoad;
        public double RightLoad;
        public double FrontLoad;
        public double RearLoad;

        public double DirectAccelConfidence;
        public double DerivedAccelConfidence;
        public double DirectSurgeLoad;
        public double DirectSwayLoad;
        public double DirectHeaveLoad;
        public double SuspensionProof;
        public double WheelLoadProof;
        public double SourceConfidence;

        public double CorneringProof;
        public double BrakingProof;
        public double AccelerationProof;
        public double CompressionProof;
    }

    public struct ChassisLoadInputs
    {
        /// <summary>
        /// The only time field in these structs, and nothing here checks its sign or size.
        /// </summary>
        public double DeltaTimeSeconds;

        public double SpeedKmh;
        public double SpeedNorm;
        public double Throttle;
        public double Brake;
        public double Handbrake;
        public double SteerSigned;

        public bool DirectAccelerationKnown;
        public double DirectSurge;
        public double DirectSway;
        public double DirectHeave;

        public double MotionSurge;
        public double MotionSway;
        public double MotionHeave;

        public double LoadFL;
        public double LoadFR;
        public double LoadRL;
        public double LoadRR;

        public double SuspFLRaw;
        public double SuspFRRaw;
        public double SuspRLRaw;
        public double SuspRRRaw;

        public double DampFLRaw;
        public double DampFRRaw;
        public double DampRLRaw;
        public double DampRRRaw;
    }

    public struct ChassisLoadOutputs
    {
        public double Intensity;
        public double FrontIntensity;
        public double RearIntensity;
        public double LeftIntensity;
        public double RightIntensity;
        public double TensionPhase;
        public double FrequencyHz;
    }

    /// <summary>
    /// Matches ChassisLoadOutputs field for field except for FrequencyHz.
    /// </summary>
    public struct ChassisLoadState
    {
        public double Intensity;
        public double FrontIntensity;
        public double RearIntensity;
        public double LeftIntensity;
        public double RightIntensity;
        public double TensionPhase;
    }
}
