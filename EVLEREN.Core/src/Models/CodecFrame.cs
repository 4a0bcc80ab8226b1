/*
 * Holds one flat record of signals grouped by area: brake feel and ABS lock with ABS debug values,
 * per-wheel and per-axle tyre slip, suspension travel and motion, traction, scrub and
 * engine-through-tyre levels, steering and grip budget, road feel, powertrain and clutch, and
 * chassis load debug values with chassis load intensities. EvlerenCoreOutputFrame carries one as
 * its Codec field. Every field is a double, so values held as bool or int in other frames appear
 * here as numbers. In a default frame every field reads 0.
 */
namespace EVLEREN.Core.Models;

public struct CodecFrame
{
    public double BrakeFeelFront;
    public double BrakeFeelRear;
    public double AbsLockFront;
    public double AbsLockRear;

    /// <summary>
    /// The first eight ABS debug fields line up with the lag, availability, confidence and
    /// source-kind pairs of WheelMotionFrame. There, availability is a bool and source kind is an
    /// int; here both are doubles.
    /// </summary>
    public double AbsDebugFrontWheelLag;
    public double AbsDebugRearWheelLag;
    public double AbsDebugFrontWheelAvailable;
    public double AbsDebugRearWheelAvailable;
    public double AbsDebugWheelMotionConfidenceFront;
    public double AbsDebugWheelMotionConfidenceRear;
    public double AbsDebugWheelMotionSourceFront;
    public double AbsDebugWheelMotionSourceRear;
    public double AbsDebugLockProofFront;
    public double AbsDebugLockProofRear;
    public double AbsDebugAbsPulseProofFront;
    public double AbsDebugAbsPulseProofRear;
    public double AbsDebugSlipFallbackFront;
    public double AbsDebugSlipFallbackRear;
    /// <summary>
    /// AbsKnown and AbsActiveKnown are kept as separate fields from AbsEnabled and AbsActive. A 0
    /// in one of those values therefore says nothing about whether it was known unless its Known
    /// partner is read too.
    /// </summary>
    public double AbsDebugAbsKnown;
    public double AbsDebugAbsEnabled;
    public double AbsDebugAbsActiveKnown;
    public double AbsDebugAbsActive;

    /// <summary>
    /// The eighteen tyre slip debug fields match the eighteen fields of TyreSlipFrame by name, with
    /// SourceKind shortened to Source, but not by order. Here the Raw pair follows the Source pair,
    /// while in TyreSlipFrame it comes right after the per-wheel slips.
    /// </summary>
    public double TyreSlipDebugFL;
    public double TyreSlipDebugFR;
    public double TyreSlipDebugRL;
    public double TyreSlipDebugRR;
    public double TyreSlipDebugFront;
    public double TyreSlipDebugRear;
    public double TyreSlipDebugFrontConfidence;
    public double TyreSlipDebugRearConfidence;
    public double TyreSlipDebugFrontSource;
    public double TyreSlipDebugRearSource;
    public double TyreSlipDebugFrontRaw;
    public double TyreSlipDebugRearRaw;
    public double TyreSlipDebugFrontSourceQuality;
    public double TyreSlipDebugRearSourceQuality;
    public double TyreSlipDebugFrontProof;
    public double TyreSlipDebugRearProof;
    public double TyreSlipDebugFrontSuspect;
    public double TyreSlipDebugRearSuspect;

    /// <summary>
    /// Suspension debug keeps per-wheel travel and velocity from SuspensionMotionFrame. For motion,
    /// oscillation and impact proof it keeps only the front and rear axle values, so the per-wheel
    /// versions of those three do not appear in this frame.
    /// </summary>
    public double SuspDebugTravelFL;
    public double SuspDebugTravelFR;
    public double SuspDebugTravelRL;
    public double SuspDebugTravelRR;
    public double SuspDebugVelocityFL;
    public double SuspDebugVelocityFR;
    public double SuspDebugVelocityRL;
    public double SuspDebugVelocityRR;
    public double SuspDebugMotionFront;
    public double SuspDebugMotionRear;
    public double SuspDebugOscillationFront;
    public double SuspDebugOscillationRear;
    public double SuspDebugImpactProofFront;
    public double SuspDebugImpactProofRear;
    public double SuspDebugSourceFront;
    public double SuspDebugSourceRear;
    public double SuspDebugConfidenceFront;
    public double SuspDebugConfidenceRear;

    public double TcFront;
    public double TcRear;
    public double TyreScrubFront;
    public double TyreScrubRear;
    /// <summary>
    /// EngineTyresFrontEnv and EngineTyresRearEnv sit beside the plain EngineTyres pair rather than
    /// replacing it, so both forms are present in the frame.
    /// </summary>
    public double EngineTyresFront;
    public double EngineTyresRear;
    public double EngineTyresFrontEnv;
    public double EngineTyresRearEnv;

    public double SteerNorm;
    public double SteerNormSigned;
    public double SteerString;
    public double GripBudgetFront;
    public double GripBudgetRear;

    /// <summary>
    /// The seventeen road feel debug fields follow RoadFeelInputFrame field for field and in the
    /// same order, with Suspension written as Susp in the two texture names.
    /// </summary>
    public double RoadFeelDebugMovementGate;
    public double RoadFeelDebugSpeedPhase;
    public double RoadFeelDebugShapedSpeedPhase;
    public double RoadFeelDebugBodyMotion;
    public double RoadFeelDebugSuspTextureFront;
    public double RoadFeelDebugSuspTextureRear;
    public double RoadFeelDebugSlipGrainFront;
    public double RoadFeelDebugSlipGrainRear;
    public double RoadFeelDebugTyreShapeFront;
    public double RoadFeelDebugTyreShapeRear;
    public double RoadFeelDebugSurfaceLevel;
    public double RoadFeelDebugSurfaceConfidence;
    public double RoadFeelDebugSpeedBed;
    public double RoadFeelDebugPreparedFront;
    public double RoadFeelDebugPreparedRear;
    public double RoadFeelDebugSourceConfidenceFront;
    public double RoadFeelDebugSourceConfidenceRear;

    /// <summary>
    /// The seventeen powertrain debug fields follow PowertrainClutchFrame in the same order. Gear
    /// is an int there and a double here; the Known, Changed and Direction fields are already
    /// doubles there.
    /// </summary>
    public double PowertrainDebugRpmNorm;
    public double PowertrainDebugRpmConfidence;
    public double PowertrainDebugClutch;
    public double PowertrainDebugClutchConfidence;
    public double PowertrainDebugClutchMotion;
    public double PowertrainDebugClutchPress;
    public double PowertrainDebugClutchRelease;
    public double PowertrainDebugGear;
    public double PowertrainDebugGearKnown;
    public double PowertrainDebugGearChanged;
    public double PowertrainDebugGearDirection;
    public double PowertrainDebugClutchSlip;
    public double PowertrainDebugClutchSlipConfidence;
    public double PowertrainDebugClutchOverheated;
    public double PowertrainDebugClutchOverheatedKnown;
    public double PowertrainDebugDrivetrainTransition;
    public double PowertrainDebugSourceConfidence;

    /// <summary>
    /// The twenty-one chassis load debug fields mirror ChassisLoadFrame in order; LoadKnown is a
    /// bool there and a double here (Known), and the per-side loads drop their Load suffix.
    /// </summary>
    public double ChassisLoadDebugKnown;
    public double ChassisLoadDebugMagnitude;
    public double ChassisLoadDebugLateralSigned;
    public double ChassisLoadDebugLongitudinalSigned;
    public double ChassisLoadDebugVerticalSigned;
    public double ChassisLoadDebugLeft;
    public double ChassisLoadDebugRight;
    public double ChassisLoadDebugFront;
    public double ChassisLoadDebugRear;
    public double ChassisLoadDebugDirectAccelConfidence;
    public double ChassisLoadDebugDerivedAccelConfidence;
    public double ChassisLoadDebugDirectSurgeLoad;
    public double ChassisLoadDebugDirectSwayLoad;
    public double ChassisLoadDebugDirectHeaveLoad;
    public double ChassisLoadDebugSuspensionProof;
    public double ChassisLoadDebugWheelLoadProof;
    public double ChassisLoadDebugSourceConfidence;
    public double ChassisLoadDebugCorneringProof;
    public double ChassisLoadDebugBrakingProof;
    public double ChassisLoadDebugAccelerationProof;
    public double ChassisLoadDebugCompressionProof;

    /// <summary>
    /// These seven intensity, phase and frequency fields come after the twenty-one debug fields and
    /// are not among them. They are a separate set, just as EvlerenCoreOutputFrame holds
    /// ChassisLoadOutputs apart from ChassisLoadDebug.
    /// </summary>
    public double ChassisLoadIntensity;
    public double ChassisLoadFrontIntensity;
    public double ChassisLoadRearIntensity;
    public double ChassisLoadLeftIntensity;
    public double ChassisLoadRightIntensity;
    public double ChassisLoadTensionPhase;
    public double ChassisLoadFrequencyHz;
}
