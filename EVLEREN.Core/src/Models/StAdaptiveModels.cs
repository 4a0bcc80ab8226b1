/*
 * Defines the per-frame input and output of an adaptive gain stage. Eight activity samples come
 * in, and the outputs hold one gain and one activity for each of them. The outputs also hold two
 * learner gains, an overall AllActivity and a baseline mix status.
 */
namespace EVLEREN.Core.Models;

public struct StAdaptiveInputs
{
    public bool PremiumActive;

    public double STBalancerStrength;
    public double STLearnerStrength;

    public bool CaptureBaselineMixNow;
    public bool UseBaselineMix;
    public double BaselineCaptureSeconds;

    public double SuspSample;
    public double ScrubSample;
    public double EngineTyresSample;
    public double RoadSample;
    public double BrakeSample;
    public double AbsSample;
    public double TcSample;
    public double DriveSample;
}

public struct StAdaptiveOutputs
{
    public double SuspGain;
    public double ScrubBalanceGain;
    public double EngineTyresBalanceGain;
    public double RoadGain;
    public double BrakeGain;
    public double AbsGain;
    public double TcGain;
    public double DriveGain;

    public double LearnerSlipGain;
    public double LearnerEngineTyresGain;

    public double SuspActivity;
    public double ScrubActivity;
    public double EngineTyresActivity;
    public double RoadActivity;
    public double BrakeActivity;
    public double AbsActivity;
    public double TcActivity;
    public double DriveActivity;
    public double AllActivity;

    /// <summary>
    /// CaptureBaselineMixNowConsumed pairs with the CaptureBaselineMixNow request on the input.
    /// BaselineMixStatus is a string and reads null in a default output.
    /// </summary>
    public string BaselineMixStatus;
    public bool CaptureBaselineMixNowConsumed;
}
