/*
 * Carries four assist signals, each as a Known flag, a boolean state and a numeric level. The
 * struct has no logic, so any link between the three fields is up to the code that fills it.
 */
namespace EVLEREN.Core.Models
{
    public struct AssistStateFrame
    {
        public bool AntiLockBrakesEnabledKnown;
        public bool AntiLockBrakesEnabled;
        public double AntiLockBrakesEnabledLevel;

        public bool AntiLockBrakesActiveKnown;
        public bool AntiLockBrakesActive;
        public double AntiLockBrakesActiveLevel;

        public bool TractionControlEnabledKnown;
        public bool TractionControlEnabled;
        public double TractionControlEnabledLevel;

        public bool TractionControlActiveKnown;
        public bool TractionControlActive;
        public double TractionControlActiveLevel;
    }
}
