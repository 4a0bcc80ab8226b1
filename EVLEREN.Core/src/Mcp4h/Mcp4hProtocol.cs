/*
 * Shared string constants: a protocol name and version tag, a domain and a default source, one
 * modality, four severity levels from info to critical, and five merge mode names, so callers use
 * a single spelling for each.
 */
namespace EVLEREN.Core.Mcp4h
{
    public static class Mcp4hProtocol
    {
        public const string ProtocolName = "MCP4H";
        public const string ProtocolVersion = "mcp4h/0.1.1";
        public const string Domain = "sim_haptics";
        public const string DefaultSource = "evleren.core";

        public const string ModalityHaptic = "haptic";

        public const string SeverityInfo = "info";
        public const string SeverityNotice = "notice";
        public const string SeverityWarning = "warning";
        public const string SeverityCritical = "critical";

        public const string MergeReplace = "replace";
        public const string MergeMax = "max";
        public const string MergeSum = "sum";
        public const string MergeAverage = "avg";
        public const string MergeLatest = "latest";
    }
}
