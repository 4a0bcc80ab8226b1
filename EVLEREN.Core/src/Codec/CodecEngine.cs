using EVLEREN.Core.Models;

namespace EVLEREN.Core.Codec
{
    /// <summary>
    /// The telemetry-driven codec step: assist state, brake feel and ABS/lock, the tyre stack and
    /// the tyre slip debug block, in the same order as the plugin runs them.
    /// </summary>
    public sealed class CodecEngine
    {
        private readonly AssistStateNormalizer _assistState = new AssistStateNormalizer();
        private readonly AbsLockEngine _absLock = new AbsLockEngine();
        private readonly TyreStackEngine _tyreStack = new TyreStackEngine();
        private readonly TyreSlipNormalizer _tyreSlip = new TyreSlipNormalizer();

        public void Step(in TelemetryFrame telemetry, ref CodecFrame output)
        {
            TelemetryFrame t = _assistState.Apply(in telemetry);
            _absLock.Step(in t, ref output);
            _tyreStack.Step(in t, ref output);
            _tyreSlip.WriteDebug(in t, ref output);
        }
    }
}
