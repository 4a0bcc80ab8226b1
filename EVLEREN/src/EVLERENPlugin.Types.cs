/*
 * Declares the plugin's nested helper types and a static class of UI diagnostic strings.
 * SignalLearner keeps running statistics of a non-negative signal. Its getters turn a value into a
 * 0..1 level, or into a 0..1 change since the last accepted sample. AutoStartRow is a bindable row
 * whose setters normalise input and then raise PropertyChanged, and AutoStartEntry holds the same
 * eight fields as plain data. EVLERENSharedUiCarrierProbe either returns fixed text or forwards
 * host profiles to EvlerenUiRootCarrierAdapter, so each read builds its string again.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using SimHub.Plugins;

namespace EVLEREN {
    public partial class EVLERENPlugin : IPlugin, IDataPlugin, IWPFSettings, INotifyPropertyChanged
    {
        // Per-game settings snapshot.
        private class PerGameSettingsSnapshot
        {
            /// <summary>
            /// Plain public fields with no logic, so each one starts at 0 or false until assigned.
            /// </summary>
            public double GlobalGain;
            public double RoadFeelGain, RoadFeelBaseToneSpeedKmh, RoadFeelFullToneSpeedKmh;
            public double SuspensionImpactGain, SuspensionVibrationGain;
            public double EngineTyresGain, BrakeFeelGain, ABSGain, TCGain;
            public double ClutchFreeGain, GearshiftGain, ChassisLoadGain;
            public double STTensionerEnabled, STTensionerDuckAmount, STTensionerTextureFloor,
                STTensionerDuckReleaseMs, STTensionerMasterIntensity, STTensionerHeroPromote,
                STTensionerWeightET, STTensionerWeightShift, STTensionerWeightImpact, STTensionerWeightBrake;
            public double SuspImpactPunch, SuspImpactBurnoutBoost, SuspImpactStaticPedalFilter;
            public double SuspVibrationPunch, SuspVibrationMinSpeedKmh;
            public double TyreScrubSensitivity, TyreScrubThrottleBleed, TyreScrubMinSpeedKmh;
            public double ETBlend;
            public double STBalancerStrength, STLearnerStrength;
            public bool   UseTCProxySignals;
        }

        /// <summary>
        /// Immutable pair of X and Z components; there is no Y component.
        /// </summary>
        private readonly struct Fov_Vec2
        {
            public readonly double X;
            public readonly double Z;

            public Fov_Vec2(double x, double z)
            {
                X = x;
                Z = z;
            }

            /// <summary>
            /// Adds componentwise into a new value, so (1, 2) + (3, 4) gives (4, 6) and neither
            /// operand changes.
            /// </summary>
            public static Fov_Vec2 operator +(Fov_Vec2 left, Fov_Vec2 right)
            {
                return new Fov_Vec2(left.X + right.X, left.Z + right.Z);
            }
        }

        /// <summary>
        /// Every setter stores a normalised value first and then raises PropertyChanged, even when
        /// the new value equals the old one.
        /// </summary>
        public sealed class AutoStartRow : INotifyPropertyChanged
        {
            private bool _enabled;
            /// <summary>
            /// Type starts as "exe" and the string fields start empty, so their getters never
            /// return null.
            /// </summary>
            private string _type = "exe";
            private string _exePath = "";
            private string _steamAppId = "";
            private string _args = "";
            private int _delayMs;
            private bool _closeOnExit;
            private bool _killOnExit;

            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// Any exception thrown by a subscriber is swallowed, so a setter never fails after its
            /// field has been stored.
            /// </summary>
            private void RPC(string name)
            {
                try { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)); }
                catch { }
            }

            public bool Enabled
            {
                get { return _enabled; }
                set { _enabled = value; RPC("Enabled"); }
            }

            public string Type
            {
                get { return _type; }
                // Null or whitespace becomes "exe"; otherwise the value is trimmed and
                // lower-cased, so " Steam " is stored as "steam".
                set { _type = string.IsNullOrWhiteSpace(value) ? "exe" : value.Trim().ToLowerInvariant(); RPC("Type"); }
            }

            public string ExePath
            {
                get { return _exePath; }
                // Null is stored as an empty string; SteamAppId and Args below follow the same
                // rule.
                set { _exePath = value ?? ""; RPC("ExePath"); }
            }

            public string SteamAppId
            {
                get { return _steamAppId; }
                set { _steamAppId = value ?? ""; RPC("SteamAppId"); }
            }

            public string Args
            {
                get { return _args; }
                set { _args = value ?? ""; RPC("Args"); }
            }

            public int DelayMs
            {
                get { return _delayMs; }
                // Clamped to 0..300000, so -5 is stored as 0 and 400000 as 300000.
                set { _delayMs = Math.Max(0, Math.Min(300000, value)); RPC("DelayMs"); }
            }

            public bool CloseOnExit
            {
                get { return _closeOnExit; }
                set { _closeOnExit = value; RPC("CloseOnExit"); }
            }

            public bool KillOnExit
            {
                get { return _killOnExit; }
                set { _killOnExit = value; RPC("KillOnExit"); }
            }
        }

        /// <summary>
        /// Same fields as AutoStartRow but with no normalisation or notification, so values here
        /// can be null or out of the row's ranges.
        /// </summary>
        private sealed class AutoStartEntry
        {
            public bool Enabled;
            public string Type;
            public string ExePath;
            public string SteamAppId;
            public string Args;
            public int DelayMs;
            public bool CloseOnExit;
            public bool KillOnExit;
        }

        // Running estimate of a signal's mean, variance and soft low/high range,
        // used to normalise raw telemetry values into 0..1.
        private struct SignalLearner
        {
            /// <summary>
            /// Exponential moving average of the accepted samples, where each new sample has weight
            /// 0.03.
            /// </summary>
            public double Mean;
            /// <summary>
            /// Moving average of squared deviations from the mean, with the same 0.03 weight.
            /// </summary>
            public double Var;
            /// <summary>
            /// Low and High form a soft range that follows outliers and drifts back toward Mean.
            /// </summary>
            public double Low;
            public double High;
            /// <summary>
            /// Most recent accepted sample, which GetDeltaNorm measures change against.
            /// </summary>
            public double Last;
            /// <summary>
            /// Zero means no sample has arrived yet; both getters return 0 until this count reaches
            /// 5.
            /// </summary>
            public int Samples;

            /// <summary>
            /// Because this is a struct, Update changes only the instance it is called on, so a
            /// copy taken from a field or collection does not carry the update back.
            /// </summary>
            public void Update(double value)
            {
                double sample = value;
                // NaN and infinite samples are dropped without counting, so Last and Samples stay
                // as they were.
                if (double.IsNaN(sample) || double.IsInfinity(sample)) return;
                // Negative samples are clamped to 0, so the learner only tracks non-negative
                // magnitudes.
                if (sample < 0d) sample = 0d;
                // The first sample seeds every statistic directly, with zero variance and a
                // zero-width range.
                if (Samples == 0)
                {
                    Mean = sample;
                    Var = 0d;
                    Low = sample;
                    High = sample;
                    Last = sample;
                    Samples = 1;
                    return;
                }
                Samples++;
                double previousMean = Mean;
                // With Mean 10 and sample 20, the new Mean is 0.97 * 10 + 0.03 * 20 = 10.3.
                Mean = 0.97 * Mean + 0.03 * sample;
                // Deviation uses the mean from before this update; with previous Mean 10, sample
                // 20 and Var 0, Var becomes 0.03 * 100 = 3.
                double deviation = sample - previousMean;
                Var = 0.97 * Var + 0.03 * deviation * deviation;
                // A sample below Low pulls it 1% of the way toward the sample, and any other
                // sample lets it drift 1% toward Mean. For example, Low 5 and sample 2 give 4.97.
                if (sample < Low) Low += 0.01 * (sample - Low);
                else Low += 0.01 * (Mean - Low);
                // Mirrors Low: High moves 1% toward a sample above it, and otherwise drifts 1%
                // toward Mean, so the range tightens while the signal stays inside it.
                if (sample > High) High += 0.01 * (sample - High);
                else High += 0.01 * (Mean - High);
                Last = sample;
            }

            /// <summary>
            /// Maps the value linearly onto Low..High, clamps the result to 0..1 and then takes its
            /// square root to lift small levels. With Low 0 and High 10, a value of 2.5 gives 0.25
            /// and then 0.5.
            /// </summary>
            public double GetNorm(double value)
            {
                if (Samples < 5) return 0d;
                double low = Low;
                double high = High;
                // When the range has collapsed, it falls back to 0..(1.5 * Mean + 0.001); with
                // Mean 4 that is 0..6.001.
                if (high <= low + 1e-06)
                {
                    high = Mean * 1.5 + 0.001;
                    low = 0d;
                }
                double sample = value;
                // Negative inputs are clamped like samples in Update, so they read as 0.
                if (sample < 0d) sample = 0d;
                double norm = (sample - low) / (high - low);
                // A NaN or infinite input, or a non-finite division, returns 0 instead of passing
                // through.
                if (double.IsNaN(norm) || double.IsInfinity(norm)) return 0d;
                if (norm < 0d) norm = 0d;
                if (norm > 1d) norm = 1d;
                // The square root is skipped at 0, so a value at or below the range floor returns
                // exactly 0.
                if (norm > 0d) norm = Math.Pow(norm, 0.5);
                return norm;
            }

            /// <summary>
            /// Measures how far the value is from Last, so it must be called before Update receives
            /// the same value; calling it afterwards gives a delta of 0.
            /// </summary>
            public double GetDeltaNorm(double value)
            {
                if (Samples < 5) return 0d;
                double sample = value;
                if (sample < 0d) sample = 0d;
                double delta = Math.Abs(sample - Last);
                // Spread is twice the standard deviation. With Var 4 the spread is 4, so a change
                // of 2 reads as 0.5 and a change of 4 or more reads as 1.
                double spread = Math.Sqrt(Math.Max(Var, 1e-12)) * 2d;
                double norm;
                if (spread > 1e-06)
                {
                    norm = delta / spread;
                }
                else
                {
                    double range = High - Low;
                    if (range < 1e-06) range = Math.Max(High, 0.001);
                    norm = delta / range;
                }
                // Non-finite results return 0, and the ratio is clamped to 0..1 with no square
                // root, unlike GetNorm.
                if (double.IsNaN(norm) || double.IsInfinity(norm)) return 0d;
                if (norm < 0d) norm = 0d;
                if (norm > 1d) norm = 1d;
                return norm;
            }
        }
    }

    /// <summary>
    /// Read-only diagnostic strings describing how the shared EVLEREN UI root
    /// (<see cref="EVLEREN.UI.EvlerenPluginUiRootControl"/>) is hosted by the
    /// SimHub plugin, the Setup Assistant and the standalone carrier.
    /// </summary>
    internal static class EVLERENSharedUiCarrierProbe
    {
        /// <summary>Shared UI assembly simple name, for diagnostic strings.</summary>
        public static string SharedUiAssemblyName
        {
            get
            {
                // The assembly is found through the shared root control type; if it has no simple
                // name, the fixed name "EVLEREN.UI" is returned.
                Assembly a = typeof(EVLEREN.UI.EvlerenPluginUiRootControl).Assembly;
                return a.GetName().Name ?? "EVLEREN.UI";
            }
        }

        /// <summary>Shared UI assembly version, for diagnostic strings.</summary>
        public static Version SharedUiAssemblyVersion
        {
            get
            {
                Assembly a = typeof(EVLEREN.UI.EvlerenPluginUiRootControl).Assembly;
                // Falls back to 0.0 when the assembly name has no version.
                return a.GetName().Version ?? new Version(0, 0);
            }
        }

        /// <summary>The host profile the SimHub plugin path declares.</summary>
        public static string SimHubUiHostProfile
        {
            // Builds a new SimHub profile on each read and returns its ToString text.
            get { return EVLEREN.UI.EvlerenUiHostProfiles.SimHubPluginFull().ToString(); }
        }

        /// <summary>The shared UI root control type name the SimHub plugin path declares.</summary>
        public static string SimHubUiRootControl
        {
            // Falls back to the literal type name if FullName is null.
            get { return typeof(EVLEREN.UI.EvlerenPluginUiRootControl).FullName ?? "EVLEREN.UI.EvlerenPluginUiRootControl"; }
        }

        /// <summary>The shared UI root control type name Setup Assistant hosts.</summary>
        public static string SetupAssistantUiRootControl
        {
            // A fixed literal rather than a name read from a type, so it does not follow a rename
            // of that type.
            get { return "EVLEREN.UI.EvlerenSetupAssistantUiRootControl"; }
        }

        /// <summary>The SimHub shared-root ownership contract.</summary>
        public static string SimHubUiOwnershipContract
        {
            get
            {
                // Passes the plugin root control type with the SimHub profile; the standalone
                // contract below uses the standalone root type instead.
                return EVLEREN.UI.EvlerenUiRootCarrierAdapter.DescribeRootContract(
                    typeof(EVLEREN.UI.EvlerenPluginUiRootControl),
                    EVLEREN.UI.EvlerenUiHostProfiles.SimHubPluginFull());
            }
        }

        /// <summary>Root-level shared-root ownership report for SimHub.</summary>
        public static string SimHubUiOwnershipReport
        {
            get { return EVLEREN.UI.EvlerenUiRootCarrierAdapter.DescribeOwnershipReport(EVLEREN.UI.EvlerenUiHostProfiles.SimHubPluginFull()); }
        }

        /// <summary>The placeholder view tags declared on the SimHub row.</summary>
        public static string SimHubUiPlaceholderViews
        {
            get { return EVLEREN.UI.EvlerenUiRootCarrierAdapter.DescribePlaceholderViews(EVLEREN.UI.EvlerenUiHostProfiles.SimHubPluginFull()); }
        }

        /// <summary>The shared-control view tags declared on the SimHub row.</summary>
        public static string SimHubUiSharedControlViews
        {
            get { return EVLEREN.UI.EvlerenUiRootCarrierAdapter.DescribeSharedControlViews(EVLEREN.UI.EvlerenUiHostProfiles.SimHubPluginFull()); }
        }

        /// <summary>The shared-control view tags declared on the Setup Assistant row.</summary>
        public static string SetupAssistantUiSharedControlViews
        {
            get { return EVLEREN.UI.EvlerenUiRootCarrierAdapter.DescribeSharedControlViews(EVLEREN.UI.EvlerenUiHostProfiles.SetupAssistant()); }
        }

        /// <summary>
        /// Same adapter call as the SimHub placeholder views, but for the standalone profile.
        /// </summary>
        public static string StandaloneUiPlaceholderViews
        {
            get { return EVLEREN.UI.EvlerenUiRootCarrierAdapter.DescribePlaceholderViews(EVLEREN.UI.EvlerenUiHostProfiles.StandaloneFull()); }
        }

        public static string StandaloneUiSharedControlViews
        {
            get { return EVLEREN.UI.EvlerenUiRootCarrierAdapter.DescribeSharedControlViews(EVLEREN.UI.EvlerenUiHostProfiles.StandaloneFull()); }
        }

        public static string SetupAssistantUiOwnershipContract
        {
            get
            {
                // Fixed text; no adapter call is made for the Setup Assistant contract or report.
                return "Setup Assistant root ownership is carrier-owned outside the SimHub plugin path.";
            }
        }

        public static string SetupAssistantUiOwnershipReport
        {
            get
            {
                return "Setup Assistant shared-root diagnostics are intentionally not evaluated from the SimHub plugin carrier.";
            }
        }

        public static string StandaloneUiOwnershipContract
        {
            // Pairs the standalone root control type with the standalone profile.
            get { return EVLEREN.UI.EvlerenUiRootCarrierAdapter.DescribeRootContract(typeof(EVLEREN.UI.EvlerenStandaloneUiRootControl), EVLEREN.UI.EvlerenUiHostProfiles.StandaloneFull()); }
        }

        public static string StandaloneUiOwnershipReport
        {
            get { return EVLEREN.UI.EvlerenUiRootCarrierAdapter.DescribeOwnershipReport(EVLEREN.UI.EvlerenUiHostProfiles.StandaloneFull()); }
        }

        /// <summary>The SimHub consumption-seam report.</summary>
        public static string SimHubUiConsumptionReport
        {
            get
            {
                // The SimHub and standalone reports pass false to the adapter, and the Setup
                // Assistant ones pass true.
                return EVLEREN.UI.EvlerenUiRootCarrierAdapter.DescribeConsumptionReport(
                    EVLEREN.UI.EvlerenUiHostProfiles.SimHubPluginFull(),
                    false,
                    "visible legacy SimHub settings screen; shared root is currently a hidden/warmed carrier seam");
            }
        }

        /// <summary>The SimHub remaining-consumption-migration plan.</summary>
        public static string SimHubUiRemainingConsumptionMigration
        {
            get
            {
                // Uses the same profile, flag and description as SimHubUiConsumptionReport, so the
                // two SimHub strings describe the same host state.
                return EVLEREN.UI.EvlerenUiRootCarrierAdapter.DescribeRemainingConsumptionMigration(
                    EVLEREN.UI.EvlerenUiHostProfiles.SimHubPluginFull(),
                    false,
                    "visible legacy SimHub settings screen; shared root is currently a hidden/warmed carrier seam");
            }
        }

        /// <summary>The Setup Assistant consumption-seam report.</summary>
        public static string SetupAssistantUiConsumptionReport
        {
            get
            {
                // Passes true with the Setup Assistant profile and its own description text.
                return EVLEREN.UI.EvlerenUiRootCarrierAdapter.DescribeConsumptionReport(
                    EVLEREN.UI.EvlerenUiHostProfiles.SetupAssistant(),
                    true,
                    "carrier shell around shared setup-assistant root and assistant-specific output controls");
            }
        }

        public static string SetupAssistantUiRemainingConsumptionMigration
        {
            get
            {
                // Uses the same arguments as SetupAssistantUiConsumptionReport.
                return EVLEREN.UI.EvlerenUiRootCarrierAdapter.DescribeRemainingConsumptionMigration(
                    EVLEREN.UI.EvlerenUiHostProfiles.SetupAssistant(),
                    true,
                    "carrier shell around shared setup-assistant root and assistant-specific output controls");
            }
        }

        /// <summary>The standalone consumption-seam report.</summary>
        public static string StandaloneUiConsumptionReport
        {
            get
            {
                // Uses the standalone profile with flag false and its own description text.
                return EVLEREN.UI.EvlerenUiRootCarrierAdapter.DescribeConsumptionReport(
                    EVLEREN.UI.EvlerenUiHostProfiles.StandaloneFull(),
                    false,
                    "future standalone carrier not hosted yet");
            }
        }

        public static string StandaloneUiRemainingConsumptionMigration
        {
            get
            {
                // Uses the same arguments as StandaloneUiConsumptionReport.
                return EVLEREN.UI.EvlerenUiRootCarrierAdapter.DescribeRemainingConsumptionMigration(
                    EVLEREN.UI.EvlerenUiHostProfiles.StandaloneFull(),
                    false,
                    "future standalone carrier not hosted yet");
            }
        }
    }
}
