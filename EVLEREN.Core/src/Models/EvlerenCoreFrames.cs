/*
 * Defines the input and output records of one core step. Telemetry is always present on the input,
 * and each stage block is paired with a Has flag. The output adds a codec frame, debug frames and
 * a list of Mcp4hCueEnvelope values. As structs, a default frame has every Has flag false and
 * SourceId and Mcp4hCues null.
 */
using System.Collections.Generic;
using EVLEREN.Core.Mcp4h;

namespace EVLEREN.Core.Models;

public struct EvlerenCoreInputFrame
{
    public TelemetryFrame Telemetry;

    public bool HasSuspensionInputs;
    public SuspensionInputs Suspension;

    public bool HasPowertrainInputs;
    public PowertrainInputs Powertrain;

    public bool HasRoadFeelInputs;
    public RoadFeelInputs RoadFeel;

    public bool HasChassisLoadInputs;
    public ChassisLoadInputs ChassisLoad;

    public bool HasStAdaptiveInputs;
    public StAdaptiveInputs StAdaptive;

    public bool HasStTensionerInputs;
    public StTensionerInputs StTensioner;

    public bool EmitMcp4hCues;
    public string SourceId;
    public long TimestampUnixMs;
}

public struct EvlerenCoreOutputFrame
{
    public CodecFrame Codec;

    public bool HasSuspension;
    public SuspensionOutputs Suspension;

    public bool HasPowertrain;
    public PowertrainOutputs Powertrain;

    /// <summary>
    /// PowertrainDebug and RoadFeelDebug have no Has flag, unlike the stage blocks around them, so
    /// nothing in the frame marks them as set or unset.
    /// </summary>
    public PowertrainClutchFrame PowertrainDebug;

    public bool HasRoadFeel;
    public RoadFeelOutputs RoadFeel;

    public RoadFeelInputFrame RoadFeelDebug;

    public bool HasChassisLoadDebug;
    public ChassisLoadFrame ChassisLoadDebug;

    public bool HasChassisLoad;
    public ChassisLoadOutputs ChassisLoad;

    public bool HasStAdaptive;
    public StAdaptiveOutputs StAdaptive;

    public bool HasStTensioner;
    public StTensionerOutputs StTensioner;

    public IList<Mcp4hCueEnvelope> Mcp4hCues;
}
