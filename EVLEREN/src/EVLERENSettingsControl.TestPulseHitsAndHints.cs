/*
 * Supporting pieces for the settings control's rig view: static note tables and a
 * routing-candidate cache, helpers that hit-test test-pulse buttons and show floating hints, and
 * small holder classes for mapping summaries, object-graph probing and effect-map candidates. The
 * probe state pairs with the reference comparer so each visited instance is tracked by identity.
 */
namespace EVLEREN
{
    public partial class EVLERENSettingsControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Starts at DateTime.MinValue alongside an empty list, so no cached candidates exist until
        /// something fills both.
        /// </summary>
        private static System.DateTime _simHubSavedRoutingCandidateCacheUtc = System.DateTime.MinValue;
        private static System.Collections.Generic.List<string> _simHubSavedRoutingCandidateCache = new System.Collections.Generic.List<string>();
        /// <summary>
        /// Parallel to the durations array, with 22 entries each; the gaps array has 21, one fewer,
        /// which fits one gap between each pair of consecutive entries.
        /// </summary>
        private static readonly double[] BelgianAnthemFrequenciesHz = new double[]
        {
            38.83, 30.33, 33.16, 38.83, 44.5, 50.16, 53.0, 50.16, 53.0, 64.33, 38.83,
            50.16, 44.5, 38.83, 50.16, 53.0, 58.66, 58.66, 53.0, 50.16, 53.0, 64.33
        };
        private static readonly double[] BelgianAnthemDurationsSeconds = new double[]
        {
            0.235, 0.471, 0.235, 0.706, 0.471, 0.235, 0.471, 0.235, 0.471, 0.235, 0.904,
            0.235, 0.235, 0.596, 0.471, 0.235, 1.346, 0.706, 0.471, 0.235, 0.706, 0.949
        };
        private static readonly double[] BelgianAnthemGapsSeconds = new double[]
        {
            0.025, 0.025, 0.025, 0.025, 0.025, 0.025, 0.025, 0.025, 0.025, 0.025, 0.037,
            0.025, 0.025, 0.11, 0.025, 0.025, 0.066, 0.025, 0.025, 0.025, 0.025
        };

        /// <summary>
        /// True when the FOV flag is set or the tuning state matches "Fov" ignoring case, so "fov"
        /// or "FOV" also count.
        /// </summary>
        private bool IsRigFovViewActive()
        {
            return this._rigFovViewVisible || string.Equals(this._rigTuningState, "Fov", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Hit-testing runs on the overview canvas only while the tuning overlay is hidden; with
        /// the overlay shown the result is always null.
        /// </summary>
        private System.Windows.Controls.Button GetRigTestPulseButtonAtPoint(System.Windows.Point point)
        {
            if (!this.IsRigTuningOverlayVisible())
            {
                return FindRigTestPulseButtonAtPoint(this.RigOverviewCanvas, point);
            }

            return (System.Windows.Controls.Button)null;
        }

        /// <summary>
        /// A Tag that is not a string reaches the key check as null, leaving the tooltip text as
        /// the other input.
        /// </summary>
        private bool IsRigTestPulseCandidateButton(System.Windows.Controls.Button button)
        {
            return IsRigTestPulseCandidateKey(button.Tag as string, GetButtonToolTipText(button));
        }

        private void SetRigFloatingNavHintTargetLockedUntilUtc(System.DateTime value)
        {
            this._rigFloatingNavHintTargetLockedUntilUtc = value;
        }

        /// <summary>
        /// Forwards with isBlankSpaceHint set to false, so the hint is never treated as a
        /// blank-space hint.
        /// </summary>
        private void ShowRigFloatingNavHintWithoutCrosshairFallback(System.Windows.Input.MouseButtonEventArgs args, string text)
        {
            ShowRigFloatingNavHint(args, text, isBlankSpaceHint: false);
        }

        /// <summary>
        /// The default texts describe the state where no outputs are mapped yet.
        /// </summary>
        private sealed class PulseVisualMappingSummary
        {
            public string PrimaryLine = "No mapped outputs yet";
            public string StatusLine = "Run Setup Assistant to map shakers.";
        }

        private sealed class ManualSimHubLiveProbeStateForPluginOverview
        {
            public int VisitedCount;
            public int SkippedForbiddenCount;
            public bool LimitHit;
            /// <summary>
            /// Uses identity rather than value equality, so an instance already seen is recognized
            /// even if its type overrides Equals, and two distinct but equal objects are each
            /// recorded.
            /// </summary>
            public readonly System.Collections.Generic.HashSet<object> Visited = new System.Collections.Generic.HashSet<object>((System.Collections.Generic.IEqualityComparer<object>)ReferenceEqualityComparerForPluginOverview.Instance);
            public readonly System.Collections.Generic.List<string> InterestingPaths = new System.Collections.Generic.List<string>();
            public readonly System.Collections.Generic.List<string> MemberHints = new System.Collections.Generic.List<string>();
            public readonly System.Collections.Generic.List<string> EffectMapCandidates = new System.Collections.Generic.List<string>();
            public readonly System.Collections.Generic.List<string> MapsStoreHints = new System.Collections.Generic.List<string>();
            public readonly System.Collections.Generic.List<string> Errors = new System.Collections.Generic.List<string>();
        }

        private sealed class NamedObjectForPluginOverview
        {
            public readonly string Name;
            public readonly object Value;

            public NamedObjectForPluginOverview(string name, object value)
            {
                // A null name is stored as an empty string; the value is kept as given, null
                // included.
                this.Name = name ?? string.Empty;
                this.Value = value;
            }
        }

        private sealed class SimHubLiveEffectMapCandidate
        {
            public object Store;
            public int MaxChannels;
            public string Context = string.Empty;
            public System.Collections.Generic.Dictionary<int, string> ChannelLabels = new System.Collections.Generic.Dictionary<int, string>();
            /// <summary>
            /// Candidates count as enabled unless something clears this.
            /// </summary>
            public bool IsEnabled = true;
        }

        private sealed class ReferenceEqualityComparerForPluginOverview : System.Collections.Generic.IEqualityComparer<object>
        {
            public static readonly ReferenceEqualityComparerForPluginOverview Instance = new ReferenceEqualityComparerForPluginOverview();

            /// <summary>
            /// Declared with new because it hides the static object.Equals(object, object) while
            /// implementing the interface method.
            /// </summary>
            public new bool Equals(object x, object y)
            {
                return object.ReferenceEquals(x, y);
            }

            public int GetHashCode(object obj)
            {
                // RuntimeHelpers.GetHashCode gives the identity hash and ignores any GetHashCode
                // override; null maps to 0, which stays consistent with Equals treating two nulls
                // as equal.
                return obj == null ? 0 : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
            }
        }

        private sealed class SimHubEffectMapCandidate
        {
            /// <summary>
            /// Holds a JSON object, where the live candidate holds an arbitrary object store.
            /// </summary>
            public Newtonsoft.Json.Linq.JObject Store;
            public int MaxChannels;
            public string Context = string.Empty;
            public System.Collections.Generic.Dictionary<int, string> ChannelLabels = new System.Collections.Generic.Dictionary<int, string>();
            public bool IsEnabled = true;
        }

        private sealed class RigD7AdvancedSetting
        {
            public string PropertyName;
            public double Minimum;
            public double Maximum;
            public double Tick;
            public string Label;
            public string Hint;
        }

        private sealed class RigD7SettingBinding
        {
            public string PropertyName;
            public double Minimum;
            public double Maximum;
            public double DefaultValue;
            public double Tick;

            public bool IsBound
            {
                get
                {
                    // An empty or whitespace-only property name counts as unbound, so a binding
                    // with only range values set still reports false.
                    return !string.IsNullOrWhiteSpace(this.PropertyName);
                }
            }
        }
    }
}
