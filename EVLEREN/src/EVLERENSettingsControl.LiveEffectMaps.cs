/*
 * Builds a plain-text picture of how SimHub's running bass-shaker effects are routed to output
 * channels, by probing live objects through reflection and Json.NET. Candidate effect-map stores
 * come from a manager object or from the DataContexts of open WPF windows. Each recursive walk is
 * bounded by depth, candidate count and a visited set, and swallows exceptions so partial results
 * survive. For every candidate, channels 1 to 8 are read by finding per-effect MapsStore
 * dictionaries and turning each enabled gain into a label. GetNamedMember and
 * EnumerateNamedChildren give every reader one case-insensitive view over JObject, IDictionary,
 * key/value sequences and public properties or fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GameReaderCommon;
using EVLEREN.UI;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SimHub.Plugins;
using EVLEREN.Core.Setup;

namespace EVLEREN
{
    public partial class EVLERENSettingsControl : UserControl, System.Windows.Markup.IComponentConnector
    {
        /// <summary>
        /// Appends a readable routing report to lines: a header, the candidate count, then up to 12
        /// candidates, each with its context, channel labels and the effect labels routed to Ch1 to
        /// Ch8. A null list does nothing. Any exception during collection becomes one failure line
        /// instead of propagating. A blank separator line ends the block on every path that gets
        /// past the null check, including the no-candidates return.
        /// </summary>
        private static void AppendManualSimHubBassShakersLiveRoutingSummaryForPluginOverview(List<string> lines, object manager)
        {
            if (lines == null)
            {
                return;
            }

            lines.Add("D290 targeted Bass Shakers live routing summary");
            lines.Add("Doorway: ShakeITBSV3Plugin -> Output/Settings.OutputManager -> ChannelsSettingsV3/Ex -> AudioChannelSettings -> EffectToChannelsMapStore -> EffectToChannelsMap.MapsStore.");

            try
            {
                // The collector fills this list in place. The count and the loop below read only
                // what it added.
                List<SimHubLiveEffectMapCandidate> candidates = new List<SimHubLiveEffectMapCandidate>();
                CollectTargetedLiveSimHubBassShakersEffectMapCandidatesForPluginOverview(manager, candidates);
                lines.Add("Candidates found: " + candidates.Count.ToString(CultureInfo.InvariantCulture));

                if (candidates.Count == 0)
                {
                    lines.Add("<no targeted Bass Shakers live routing candidates found>");
                    lines.Add(string.Empty);
                    return;
                }

                int shown = 0;
                // Caps the report at 12 candidates. The count line above still shows the full
                // total.
                foreach (SimHubLiveEffectMapCandidate candidate in candidates.Take(12))
                {
                    shown++;
                    lines.Add("- Candidate " + shown.ToString(CultureInfo.InvariantCulture) + ": enabled=" + (candidate.IsEnabled ? "true" : "false") + " maxChannels=" + candidate.MaxChannels.ToString(CultureInfo.InvariantCulture));
                    lines.Add("  Context: " + TrimDiagnosticTextForPluginOverview(candidate.Context ?? string.Empty, 360));
                    if (candidate.ChannelLabels != null && candidate.ChannelLabels.Count > 0)
                    {
                        // Channel labels are ordered by channel number and capped at 12. For
                        // example, entries {2:"B", 1:"A"} print as "Ch1=A, Ch2=B".
                        lines.Add("  Channel labels: " + string.Join(", ", candidate.ChannelLabels.OrderBy((KeyValuePair<int, string> kv) => kv.Key).Select((KeyValuePair<int, string> kv) => "Ch" + kv.Key.ToString(CultureInfo.InvariantCulture) + "=" + kv.Value).Take(12).ToArray()));
                    }

                    bool anyRoute = false;
                    // Only channels 1 to 8 are probed, whatever MaxChannels reports. Each channel
                    // is read separately from the candidate's Store, and at most 32 labels are
                    // printed per channel.
                    for (int channel = 1; channel <= 8; channel++)
                    {
                        List<string> labels = ReadLiveSimHubEffectMapLabelsForPluginOverview(candidate.Store, channel);
                        if (labels == null || labels.Count == 0)
                        {
                            continue;
                        }
                        anyRoute = true;
                        lines.Add("  Ch" + channel.ToString(CultureInfo.InvariantCulture) + ": " + string.Join(" | ", labels.Take(32).ToArray()));
                    }
                    // Marks a candidate whose store yielded no enabled route on any of the eight
                    // channels, so it is not mistaken for a skipped candidate.
                    if (!anyRoute)
                    {
                        lines.Add("  <no enabled routes parsed for Ch1-Ch8>");
                    }
                }
            }
            catch (Exception ex)
            {
                lines.Add("D290 targeted summary failed: " + ex.Message);
            }

            lines.Add(string.Empty);
        }

        /// <summary>
        /// Starts the WPF-side search by walking every open window of the current application.
        /// Without an Application instance, or with null arguments, it adds nothing. The nested try
        /// blocks keep a failure while enumerating windows from escaping.
        /// </summary>
        private static void CollectLiveSimHubEffectMapCandidatesFromWpfForPluginOverview(List<SimHubLiveEffectMapCandidate> candidates, HashSet<object> visited)
        {
            try
            {
                if (candidates == null || visited == null)
                {
                    return;
                }

                Application app = Application.Current;
                if (app == null)
                {
                    return;
                }

                try
                {
                    WindowCollection windows = app.Windows;
                    if (windows != null)
                    {
                        foreach (Window window in windows)
                        {
                            if (window == null)
                            {
                                continue;
                            }

                            // The hint records which window type a candidate came from. It becomes
                            // the first part of that candidate's context text.
                            string hint = "WPF Window " + window.GetType().Name;
                            DependencyObject root = window as DependencyObject;
                            if (root != null)
                            {
                                CollectWpfDataContextRoutingCandidatesForPluginOverview(root, candidates, visited, 0, hint);
                            }
                        }
                    }
                }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// Walks one WPF element tree and hands the DataContext of each FrameworkElement or
        /// FrameworkContentElement to the object probe. It recurses through both visual and logical
        /// children, so an element reachable both ways can be walked twice. Repeated DataContexts
        /// are then stopped by the shared visited set.
        /// </summary>
        private static void CollectWpfDataContextRoutingCandidatesForPluginOverview(DependencyObject root, List<SimHubLiveEffectMapCandidate> candidates, HashSet<object> visited, int depth, string contextHint)
        {
            try
            {
                if (root == null || candidates == null || visited == null)
                {
                    return;
                }

                // Hard limits: tree depth above 7, more than 220 candidates, or more than 5200
                // visited objects end the walk. This method adds nothing to visited itself, so the
                // visited limit only grows through the object probe.
                if (depth > 7 || candidates.Count > 220 || visited.Count > 5200)
                {
                    return;
                }

                FrameworkElement element = root as FrameworkElement;
                if (element != null && element.DataContext != null)
                {
                    // The object probe restarts at depth 0 for every DataContext, so its own depth
                    // limit of 9 applies afresh below each element.
                    CollectLiveSimHubEffectMapCandidatesForPluginOverview(element.DataContext, candidates, visited, 0, contextHint + " DataContext " + element.GetType().Name);
                }

                FrameworkContentElement contentElement = root as FrameworkContentElement;
                if (contentElement != null && contentElement.DataContext != null)
                {
                    CollectLiveSimHubEffectMapCandidatesForPluginOverview(contentElement.DataContext, candidates, visited, 0, contextHint + " ContentDataContext " + contentElement.GetType().Name);
                }

                // Visual and logical children are enumerated in separate try blocks. If one tree
                // throws, the other is still walked.
                try
                {
                    int childCount = VisualTreeHelper.GetChildrenCount(root);
                    for (int i = 0; i < childCount; i++)
                    {
                        DependencyObject child = VisualTreeHelper.GetChild(root, i);
                        if (child != null)
                        {
                            CollectWpfDataContextRoutingCandidatesForPluginOverview(child, candidates, visited, depth + 1, contextHint);
                        }
                    }
                }
                catch { }

                try
                {
                    foreach (object logical in LogicalTreeHelper.GetChildren(root))
                    {
                        DependencyObject childDependency = logical as DependencyObject;
                        if (childDependency != null)
                        {
                            CollectWpfDataContextRoutingCandidatesForPluginOverview(childDependency, candidates, visited, depth + 1, contextHint);
                        }
                    }
                }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// Recursively searches an arbitrary object graph for effect-to-channel map stores, adding
        /// a candidate for each owner that exposes one. It descends into JSON children and into
        /// named children chosen by the traversal filter. The context hint grows with each member
        /// name on the way down.
        /// </summary>
        private static void CollectLiveSimHubEffectMapCandidatesForPluginOverview(object value, List<SimHubLiveEffectMapCandidate> candidates, HashSet<object> visited, int depth, string contextHint)
        {
            try
            {
                if (value == null || candidates == null || visited == null)
                {
                    return;
                }

                // Limits are depth above 9, more than 180 candidates, or more than 4200 visited
                // objects. They are looser in count than the WPF walk's candidate cap of 220, so
                // the object probe usually stops first.
                if (depth > 9 || candidates.Count > 180 || visited.Count > 4200)
                {
                    return;
                }

                // Values the primitive check accepts are never added to visited. That keeps the
                // shared set for reference-like objects and stops them from using up the 4200
                // budget.
                if (IsPrimitiveJsonProbeValueForPluginOverview(value))
                {
                    return;
                }

                // Add returns false for an object already seen. This stops cycles and repeated
                // subtrees before any member is read.
                if (!visited.Add(value))
                {
                    return;
                }

                // Two shapes are accepted: the store directly on the owner, or one level down
                // under ChannelSettings. Both checks run, so an owner with both yields two
                // candidates.
                object direct = GetNamedMemberValueForPluginOverview(value, "EffectToChannelsMapStore");
                if (direct != null)
                {
                    AddLiveSimHubEffectMapCandidateForPluginOverview(value, direct, candidates, contextHint);
                }

                object settings = GetNamedMemberValueForPluginOverview(value, "ChannelSettings");
                if (settings != null)
                {
                    object settingsStore = GetNamedMemberValueForPluginOverview(settings, "EffectToChannelsMapStore");
                    if (settingsStore != null)
                    {
                        AddLiveSimHubEffectMapCandidateForPluginOverview(value, settingsStore, candidates, contextHint);
                    }
                }

                // JSON tokens recurse into every child without the name filter and then return.
                // This skips the reflection enumeration, which would only list JToken's own
                // properties.
                JToken token = value as JToken;
                if (token != null)
                {
                    foreach (JToken child in token.Children())
                    {
                        CollectLiveSimHubEffectMapCandidatesForPluginOverview(child, candidates, visited, depth + 1, contextHint);
                    }
                    return;
                }

                // Near the top of the graph (depth 0 or 1) up to 220 children are read. Deeper
                // levels read only 90, which keeps wide collections from swamping the budget.
                IEnumerable<NamedObjectForPluginOverview> children = EnumerateNamedChildrenForPluginOverview(value, depth <= 1 ? 220 : 90);
                foreach (NamedObjectForPluginOverview child in children)
                {
                    if (child.Value == null)
                    {
                        continue;
                    }

                    // The traversal filter decides by member name, value and depth whether a child
                    // is worth descending into. Children it rejects, and null values, are never
                    // visited.
                    if (!ShouldTraverseSimHubLiveRoutingProbeForPluginOverview(child.Name, child.Value, depth))
                    {
                        continue;
                    }

                    CollectLiveSimHubEffectMapCandidatesForPluginOverview(child.Value, candidates, visited, depth + 1, MergeSimHubContextHintForPluginOverview(contextHint, child.Name));
                }
            }
            catch { }
        }

        /// <summary>
        /// Wraps one found store in a candidate. Context, channel labels, enabled flag and channel
        /// count are all read from the owner, not from the store. A missing enabled flag counts as
        /// enabled, and a missing channel count becomes 0.
        /// </summary>
        private static void AddLiveSimHubEffectMapCandidateForPluginOverview(object owner, object store, List<SimHubLiveEffectMapCandidate> candidates, string contextHint)
        {
            try
            {
                if (store == null || candidates == null)
                {
                    return;
                }

                SimHubLiveEffectMapCandidate candidate = new SimHubLiveEffectMapCandidate
                {
                    Store = store,
                    Context = BuildLiveSimHubEffectMapContextForPluginOverview(owner, contextHint),
                    ChannelLabels = ReadLiveSimHubChannelLabelsForPluginOverview(owner),
                    IsEnabled = ReadLiveSimHubOptionalBooleanForPluginOverview(owner, true, new string[] { "IsEnabled", "Enabled", "Active", "IsActive" }),
                    MaxChannels = ReadLiveSimHubOptionalIntegerForPluginOverview(owner, 0, new string[] { "MaxChannels", "Channels", "ChannelCount" })
                };

                candidates.Add(candidate);
            }
            catch { }
        }

        /// <summary>
        /// Adapts a live candidate to the profile-side candidate type so both are ranked by the
        /// same route scorer. The store itself is not passed on. A null candidate, or any
        /// exception, scores 0.
        /// </summary>
        private static int ScoreSimHubLiveEffectMapCandidateForRoute(SimHubLiveEffectMapCandidate candidate, string deviceKey, int channel, string zoneId, string shaker)
        {
            try
            {
                if (candidate == null)
                {
                    return 0;
                }

                // ChannelLabels is replaced by an empty dictionary when null, so the shared scorer
                // always receives a dictionary.
                return ScoreSimHubEffectMapCandidateForRoute(new SimHubEffectMapCandidate
                {
                    Context = candidate.Context,
                    ChannelLabels = candidate.ChannelLabels ?? new Dictionary<int, string>(),
                    IsEnabled = candidate.IsEnabled,
                    MaxChannels = candidate.MaxChannels
                }, deviceKey, channel, zoneId, shaker);
            }
            catch
            {
            }

            return 0;
        }

        /// <summary>
        /// Builds searchable context text: first the hint (added through the alias helper), then
        /// name/value pairs for any of nine identity-like owner properties that hold primitive
        /// values. The result is cut to 12000 characters. If building fails, the raw hint is
        /// returned instead, or an empty string when the hint is null.
        /// </summary>
        private static string BuildLiveSimHubEffectMapContextForPluginOverview(object owner, string contextHint)
        {
            try
            {
                List<string> values = new List<string>();
                AddSimHubRouteAliasForPluginOverview(values, contextHint);
                AddLiveContextPropertyForPluginOverview(owner, values, "Name");
                AddLiveContextPropertyForPluginOverview(owner, values, "OutputId");
                AddLiveContextPropertyForPluginOverview(owner, values, "OutputDeviceId");
                AddLiveContextPropertyForPluginOverview(owner, values, "DeviceName");
                AddLiveContextPropertyForPluginOverview(owner, values, "FriendlyName");
                AddLiveContextPropertyForPluginOverview(owner, values, "DriverName");
                AddLiveContextPropertyForPluginOverview(owner, values, "Id");
                AddLiveContextPropertyForPluginOverview(owner, values, "DisplayName");
                AddLiveContextPropertyForPluginOverview(owner, values, "Description");

                // Blank entries are dropped before joining. For example, hint "WPF Window X" and
                // Name="Out1" give "WPF Window X Name Out1".
                string context = string.Join(" ", values.Where((string v) => !string.IsNullOrWhiteSpace(v)).ToArray());
                if (context.Length > 12000)
                {
                    context = context.Substring(0, 12000);
                }

                return context;
            }
            catch { }
            return contextHint ?? string.Empty;
        }

        /// <summary>
        /// Adds a property as the pair "name", "value" only when its value passes the primitive
        /// check. Object-valued properties are ignored, so nested structures never enter the
        /// context string.
        /// </summary>
        private static void AddLiveContextPropertyForPluginOverview(object owner, List<string> values, string propertyName)
        {
            try
            {
                if (owner == null || values == null || string.IsNullOrWhiteSpace(propertyName))
                {
                    return;
                }

                object value = GetNamedMemberValueForPluginOverview(owner, propertyName);
                if (value == null)
                {
                    return;
                }

                if (IsPrimitiveJsonProbeValueForPluginOverview(value))
                {
                    values.Add(propertyName);
                    values.Add(Convert.ToString(value, CultureInfo.InvariantCulture));
                }
            }
            catch { }
        }

        /// <summary>
        /// Collects channel-number labels from up to three GlobalChannelsSettings sources: on the
        /// owner, under ChannelSettings, and under ChannelsSettings. Every MapsStore string found
        /// inside them is parsed into the shared dictionary. It returns an empty dictionary, never
        /// null, when nothing is found or an error occurs.
        /// </summary>
        private static Dictionary<int, string> ReadLiveSimHubChannelLabelsForPluginOverview(object owner)
        {
            Dictionary<int, string> labels = new Dictionary<int, string>();
            try
            {
                if (owner == null)
                {
                    return labels;
                }

                List<object> globals = new List<object>();

                object settings = GetNamedMemberValueForPluginOverview(owner, "GlobalChannelsSettings");
                if (settings != null)
                {
                    globals.Add(settings);
                }

                object channelSettings = GetNamedMemberValueForPluginOverview(owner, "ChannelSettings");
                if (channelSettings != null)
                {
                    object nestedGlobals = GetNamedMemberValueForPluginOverview(channelSettings, "GlobalChannelsSettings");
                    if (nestedGlobals != null)
                    {
                        globals.Add(nestedGlobals);
                    }
                }

                object channels = GetNamedMemberValueForPluginOverview(owner, "ChannelsSettings");
                if (channels != null)
                {
                    object channelsGlobals = GetNamedMemberValueForPluginOverview(channels, "GlobalChannelsSettings");
                    if (channelsGlobals != null)
                    {
                        globals.Add(channelsGlobals);
                    }
                }

                foreach (object global in globals)
                {
                    List<string> mapsStores = new List<string>();
                    // Each global source gets its own fresh visited set. An object reachable from
                    // two sources is therefore scanned once per source.
                    CollectLiveSimHubMapsStoreStringsForPluginOverview(global, mapsStores, new HashSet<object>(EVLERENSettingsControl.ReferenceEqualityComparerForPluginOverview.Instance), 0);
                    foreach (string mapsStore in mapsStores)
                    {
                        AddSimHubChannelLabelsFromMapsStoreForPluginOverview(mapsStore, labels);
                    }
                }
            }
            catch { }

            return labels;
        }

        /// <summary>
        /// Gathers the text of MapsStore members anywhere below value, up to depth 5. It stops
        /// adding once more than 20 strings are held. A null visited set is allowed and simply
        /// disables cycle protection.
        /// </summary>
        private static void CollectLiveSimHubMapsStoreStringsForPluginOverview(object value, List<string> mapsStores, HashSet<object> visited, int depth)
        {
            try
            {
                if (value == null || mapsStores == null || depth > 5 || mapsStores.Count > 20)
                {
                    return;
                }

                if (IsPrimitiveJsonProbeValueForPluginOverview(value))
                {
                    return;
                }

                // The visited check comes after the primitive check, so only non-primitive objects
                // are recorded.
                if (visited != null && !visited.Add(value))
                {
                    return;
                }

                // MapsStore is read directly and again when children are enumerated below. For an
                // object exposing it as a public property, the same text can be added twice.
                object mapsStore = GetNamedMemberValueForPluginOverview(value, "MapsStore");
                if (mapsStore != null)
                {
                    string mapsStoreText = Convert.ToString(mapsStore, CultureInfo.InvariantCulture);
                    if (!string.IsNullOrWhiteSpace(mapsStoreText))
                    {
                        mapsStores.Add(mapsStoreText);
                    }
                }

                // A child named MapsStore is taken as text rather than descended into. All other
                // children go through the same traversal filter as the candidate probe.
                foreach (NamedObjectForPluginOverview child in EnumerateNamedChildrenForPluginOverview(value, 80))
                {
                    if (string.Equals(child.Name, "MapsStore", StringComparison.OrdinalIgnoreCase) && child.Value != null)
                    {
                        string text = Convert.ToString(child.Value, CultureInfo.InvariantCulture);
                        if (!string.IsNullOrWhiteSpace(text))
                        {
                            mapsStores.Add(text);
                        }
                    }
                    else if (ShouldTraverseSimHubLiveRoutingProbeForPluginOverview(child.Name, child.Value, depth))
                    {
                        CollectLiveSimHubMapsStoreStringsForPluginOverview(child.Value, mapsStores, visited, depth + 1);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the sorted labels of every enabled effect routed to the given 1-based channel in
        /// a store. A store that is a JSON object, or a string starting with "{", goes to the JSON
        /// reader. Any other store is walked by reflection as effect name, then per-spatialization
        /// children. Null stores and channels of 0 or below give an empty list.
        /// </summary>
        private static List<string> ReadLiveSimHubEffectMapLabelsForPluginOverview(object store, int channel)
        {
            List<string> labels = new List<string>();
            try
            {
                if (store == null || channel <= 0)
                {
                    return labels;
                }

                // If parsing the JSON text fails, the error is swallowed and the string falls
                // through to the checks below.
                string text = store as string;
                if (!string.IsNullOrWhiteSpace(text) && text.TrimStart().StartsWith("{", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        return ReadSimHubEffectMapLabelsForPluginOverview(JObject.Parse(text), channel);
                    }
                    catch { }
                }

                JObject rootJson = store as JObject;
                if (rootJson != null)
                {
                    return ReadSimHubEffectMapLabelsForPluginOverview(rootJson, channel);
                }

                // In the reflection path each child is one effect, keyed by its raw name. Up to
                // 260 effects are read.
                IEnumerable<NamedObjectForPluginOverview> rootChildren = EnumerateNamedChildrenForPluginOverview(store, 260);
                foreach (NamedObjectForPluginOverview child in rootChildren)
                {
                    object entry = child.Value;
                    string effectName = child.Name ?? string.Empty;
                    string effect = SimHubProfileText.HumanizeSimHubEffectName(effectName);
                    if (SimHubProfileText.IsIgnoredSimHubProfileEffect(effectName, effect))
                    {
                        continue;
                    }

                    // An effect with no enabled flag is treated as enabled. Only an explicit false
                    // skips it.
                    if (!ReadLiveSimHubOptionalBooleanForPluginOverview(entry, true, new string[] { "IsEnabled", "Enabled", "Active", "IsActive" }))
                    {
                        continue;
                    }

                    // An effect's own MapsStore is labelled with the spatialization "Default",
                    // which the label builder then leaves out of the text.
                    object map = GetNamedMemberValueForPluginOverview(entry, "MapsStore");
                    if (map != null)
                    {
                        AddLiveSimHubMapLabelForPluginOverview(labels, effect, "Default", map, channel);
                    }

                    IEnumerable<NamedObjectForPluginOverview> entryChildren = EnumerateNamedChildrenForPluginOverview(entry, 80);
                    // Every other non-null child of the effect is treated as a spatialization with
                    // its own enabled flag and map.
                    foreach (NamedObjectForPluginOverview spatialChild in entryChildren)
                    {
                        if (string.Equals(spatialChild.Name, "MapsStore", StringComparison.OrdinalIgnoreCase) || spatialChild.Value == null)
                        {
                            continue;
                        }

                        if (!ReadLiveSimHubOptionalBooleanForPluginOverview(spatialChild.Value, true, new string[] { "IsEnabled", "Enabled", "Active", "IsActive" }))
                        {
                            continue;
                        }

                        string spatialization = SimHubProfileText.HumanizeSimHubSpatialization(spatialChild.Name);
                        object childMap = GetNamedMemberValueForPluginOverview(spatialChild.Value, "MapsStore");
                        // A string-valued spatialization child is used directly as its map text
                        // when it has no MapsStore member.
                        if (childMap == null && spatialChild.Value is string)
                        {
                            childMap = spatialChild.Value;
                        }

                        if (childMap != null)
                        {
                            AddLiveSimHubMapLabelForPluginOverview(labels, effect, spatialization, childMap, channel);
                        }
                    }
                }

                // Sorting happens only in this reflection branch. Labels from the JSON readers
                // come back in whatever order that helper produces.
                labels.Sort(StringComparer.OrdinalIgnoreCase);
            }
            catch { }

            return labels;
        }

        /// <summary>
        /// Adds one label when the map gives the channel a positive level. The label is the effect
        /// name, then " ::: spatialization" unless that is Default or All, then " (level%)" unless
        /// the level is exactly 100. For example, effect E, spatialization S and level 60 give "E
        /// ::: S (60%)". Duplicates are skipped using a case-sensitive comparison.
        /// </summary>
        private static void AddLiveSimHubMapLabelForPluginOverview(List<string> labels, string effectName, string spatialization, object mapsStore, int channel)
        {
            try
            {
                int level = ReadLiveSimHubMapsStoreChannelLevelForPluginOverview(mapsStore, channel);
                if (level <= 0)
                {
                    return;
                }

                string label = effectName;
                if (!string.IsNullOrWhiteSpace(spatialization) && !string.Equals(spatialization, "Default", StringComparison.OrdinalIgnoreCase) && !string.Equals(spatialization, "All", StringComparison.OrdinalIgnoreCase))
                {
                    label = label + " ::: " + spatialization;
                }

                if (level != 100)
                {
                    label = label + " (" + level.ToString(CultureInfo.InvariantCulture) + "%)";
                }

                if (!labels.Contains(label))
                {
                    labels.Add(label);
                }
            }
            catch { }
        }

        /// <summary>
        /// Reads the 0 to 100 level for a 1-based channel from a map held as text, as a JToken, or
        /// as a live dictionary-like object. It returns 0 when the channel is absent, disabled or
        /// unreadable.
        /// </summary>
        private static int ReadLiveSimHubMapsStoreChannelLevelForPluginOverview(object mapsStore, int channel)
        {
            try
            {
                if (mapsStore == null || channel <= 0)
                {
                    return 0;
                }

                // Non-blank text goes to the text parser. A blank string falls through to the
                // dictionary probes below.
                string text = mapsStore as string;
                if (!string.IsNullOrWhiteSpace(text))
                {
                    return ReadSimHubMapsStoreChannelLevelForPluginOverview(text, channel);
                }

                JToken token = mapsStore as JToken;
                if (token != null)
                {
                    return ReadLiveSimHubMapsStoreChannelLevelFromJTokenForPluginOverview(token, channel);
                }

                // Live maps are tried with a 0-based key first, then a 1-based key. For channel 3
                // that means key 2, then key 3. The 1-based lookup happens only when key 2 is
                // entirely absent (-1). A present but disabled key 2 returns 0 at once.
                int zeroBasedChannel = channel - 1;
                int level = ReadLiveSimHubMapsStoreChannelLevelByKeyForPluginOverview(mapsStore, zeroBasedChannel);
                if (level >= 0)
                {
                    return level;
                }

                int oneBasedLevel = ReadLiveSimHubMapsStoreChannelLevelByKeyForPluginOverview(mapsStore, channel);
                if (oneBasedLevel >= 0)
                {
                    return oneBasedLevel;
                }
            }
            catch { }

            return 0;
        }

        /// <summary>
        /// Finds the map entry whose name parses as the integer key and returns its gain clamped to
        /// 0 to 100. It returns -1 only when no entry with that key exists, which lets the caller
        /// tell a missing key apart from a disabled one.
        /// </summary>
        private static int ReadLiveSimHubMapsStoreChannelLevelByKeyForPluginOverview(object mapsStore, int key)
        {
            try
            {
                if (mapsStore == null)
                {
                    return -1;
                }

                // At most 32 entries are examined. Entries whose names are not integers are
                // skipped.
                IEnumerable<NamedObjectForPluginOverview> entries = EnumerateManualSimHubDictionaryEntriesForPluginOverview(mapsStore, 32);
                foreach (NamedObjectForPluginOverview entryName in entries)
                {
                    if (entryName == null)
                    {
                        continue;
                    }

                    int parsedKey;
                    if (!int.TryParse(entryName.Name ?? string.Empty, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedKey))
                    {
                        continue;
                    }

                    if (parsedKey != key)
                    {
                        continue;
                    }

                    object entry = entryName.Value;
                    if (entry == null)
                    {
                        return 0;
                    }

                    // Unlike the effect-level checks, a missing enabled flag here defaults to
                    // false. An entry must say it is enabled to count.
                    if (!ReadLiveSimHubOptionalBooleanForPluginOverview(entry, false, new string[] { "IsEnabled", "Enabled", "Active", "IsActive" }))
                    {
                        return 0;
                    }

                    // Gain is read from the first of four member names present and defaults to 100
                    // when none is found. For example, 150 becomes 100, and 0 or negative becomes
                    // 0.
                    int gain = ReadLiveSimHubOptionalIntegerForPluginOverview(entry, 100, new string[] { "Gain", "Level", "Value", "_gain" });
                    if (gain <= 0)
                    {
                        return 0;
                    }

                    if (gain > 100)
                    {
                        gain = 100;
                    }

                    return gain;
                }
            }
            catch { }

            return -1;
        }

        /// <summary>
        /// The JSON form of the channel level lookup. It tries keys "channel-1" then "channel" in
        /// the object, case-insensitively. It needs an IsEnabled or Enabled value whose text is
        /// "true", and reads Gain, Level or Value, defaulting to 100 and clamping to 0 to 100.
        /// </summary>
        private static int ReadLiveSimHubMapsStoreChannelLevelFromJTokenForPluginOverview(JToken token, int channel)
        {
            try
            {
                if (token == null || channel <= 0)
                {
                    return 0;
                }

                JObject dictionary = token as JObject;
                if (dictionary == null)
                {
                    return 0;
                }

                // For channel 1 the keys are "0" then "1". A key whose value is missing or not an
                // object moves on to the next key.
                string[] keys = new string[] { (channel - 1).ToString(CultureInfo.InvariantCulture), channel.ToString(CultureInfo.InvariantCulture) };
                foreach (string key in keys)
                {
                    JProperty property = dictionary.Properties().FirstOrDefault((JProperty p) => string.Equals(p.Name, key, StringComparison.OrdinalIgnoreCase));
                    if (property == null || property.Value == null)
                    {
                        continue;
                    }

                    JObject entry = property.Value as JObject;
                    if (entry == null)
                    {
                        continue;
                    }

                    // A matched entry without an enabled property, or with any value other than
                    // true, returns 0 at once. The second key is not tried in that case.
                    JProperty enabled = entry.Properties().FirstOrDefault((JProperty p) => string.Equals(p.Name, "IsEnabled", StringComparison.OrdinalIgnoreCase) || string.Equals(p.Name, "Enabled", StringComparison.OrdinalIgnoreCase));
                    if (enabled == null || !string.Equals(Convert.ToString(enabled.Value, CultureInfo.InvariantCulture), "true", StringComparison.OrdinalIgnoreCase))
                    {
                        return 0;
                    }

                    JProperty gainProperty = entry.Properties().FirstOrDefault((JProperty p) => string.Equals(p.Name, "Gain", StringComparison.OrdinalIgnoreCase) || string.Equals(p.Name, "Level", StringComparison.OrdinalIgnoreCase) || string.Equals(p.Name, "Value", StringComparison.OrdinalIgnoreCase));
                    int gain;
                    // A gain that is missing or not an integer counts as full level. A value such
                    // as "50.5" fails the integer parse and becomes 100.
                    if (gainProperty == null || !int.TryParse(Convert.ToString(gainProperty.Value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out gain))
                    {
                        gain = 100;
                    }

                    if (gain <= 0)
                    {
                        return 0;
                    }

                    if (gain > 100)
                    {
                        gain = 100;
                    }

                    return gain;
                }
            }
            catch { }

            return 0;
        }

        /// <summary>
        /// Lists up to max (name, value) children of any object. It handles JObject properties,
        /// IDictionary entries and enumerables of Key/Value items, then falls back to public
        /// instance properties and fields. It returns a possibly empty list, never null. Reflection
        /// getters that throw are skipped.
        /// </summary>
        private static IEnumerable<NamedObjectForPluginOverview> EnumerateNamedChildrenForPluginOverview(object value, int max)
        {
            List<NamedObjectForPluginOverview> children = new List<NamedObjectForPluginOverview>();
            try
            {
                if (value == null || max <= 0)
                {
                    return children;
                }

                JObject jObject = value as JObject;
                if (jObject != null)
                {
                    foreach (JProperty property in jObject.Properties())
                    {
                        if (children.Count >= max)
                        {
                            break;
                        }
                        children.Add(new NamedObjectForPluginOverview(property.Name, property.Value));
                    }
                    return children;
                }

                // Dictionary keys are turned into invariant-culture strings, so numeric keys such
                // as 0 become "0" for the integer parsing done by callers.
                IDictionary dictionary = value as IDictionary;
                if (dictionary != null)
                {
                    foreach (DictionaryEntry entry in dictionary)
                    {
                        if (children.Count >= max)
                        {
                            break;
                        }
                        children.Add(new NamedObjectForPluginOverview(Convert.ToString(entry.Key, CultureInfo.InvariantCulture), entry.Value));
                    }
                    return children;
                }

                // Strings are excluded so their characters are not listed as children. Null items
                // are skipped without counting toward max.
                IEnumerable enumerable = value as IEnumerable;
                if (enumerable != null && !(value is string))
                {
                    foreach (object item in enumerable)
                    {
                        if (children.Count >= max)
                        {
                            break;
                        }
                        if (item == null)
                        {
                            continue;
                        }

                        // Items with a non-null Key member become (key, Value) pairs. Any other
                        // item is listed under its type name.
                        object key = GetNamedMemberValueForPluginOverview(item, "Key");
                        object itemValue = GetNamedMemberValueForPluginOverview(item, "Value");
                        if (key != null)
                        {
                            children.Add(new NamedObjectForPluginOverview(Convert.ToString(key, CultureInfo.InvariantCulture), itemValue));
                        }
                        else
                        {
                            children.Add(new NamedObjectForPluginOverview(item.GetType().Name, item));
                        }
                    }
                    return children;
                }

                // Indexed properties are skipped because they cannot be read without arguments.
                // Properties come before fields, and both share the one max cap.
                Type type = value.GetType();
                PropertyInfo[] properties = type.GetProperties(BindingFlags.Instance | BindingFlags.Public);
                foreach (PropertyInfo property in properties)
                {
                    if (children.Count >= max)
                    {
                        break;
                    }
                    if (property == null || property.GetIndexParameters().Length != 0)
                    {
                        continue;
                    }

                    object propertyValue = null;
                    try
                    {
                        propertyValue = property.GetValue(value, null);
                    }
                    catch
                    {
                        continue;
                    }

                    children.Add(new NamedObjectForPluginOverview(property.Name, propertyValue));
                }

                FieldInfo[] fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public);
                foreach (FieldInfo field in fields)
                {
                    if (children.Count >= max)
                    {
                        break;
                    }
                    object fieldValue = null;
                    try
                    {
                        fieldValue = field.GetValue(value);
                    }
                    catch
                    {
                        continue;
                    }
                    children.Add(new NamedObjectForPluginOverview(field.Name, fieldValue));
                }
            }
            catch { }

            return children;
        }

        /// <summary>
        /// Reads one member by name, case-insensitively, from a JObject, an IDictionary, or a
        /// public instance property or field. It returns null when nothing matches or reading
        /// fails.
        /// </summary>
        private static object GetNamedMemberValueForPluginOverview(object value, string name)
        {
            try
            {
                if (value == null || string.IsNullOrWhiteSpace(name))
                {
                    return null;
                }

                // A JObject is answered from its properties alone. A missing name gives null
                // without trying reflection on the JObject type.
                JObject jObject = value as JObject;
                if (jObject != null)
                {
                    JProperty property = jObject.Properties().FirstOrDefault((JProperty p) => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
                    return property != null ? property.Value : null;
                }

                // When no dictionary key matches, control falls through to reflection on the
                // dictionary object itself. A name such as Count can then resolve to the
                // collection's own property.
                IDictionary dictionary = value as IDictionary;
                if (dictionary != null)
                {
                    foreach (DictionaryEntry entry in dictionary)
                    {
                        if (string.Equals(Convert.ToString(entry.Key, CultureInfo.InvariantCulture), name, StringComparison.OrdinalIgnoreCase))
                        {
                            return entry.Value;
                        }
                    }
                }

                // Properties win over fields of the same name. A getter that throws falls through
                // to the field lookup rather than returning.
                Type type = value.GetType();
                PropertyInfo property2 = type.GetProperties(BindingFlags.Instance | BindingFlags.Public).FirstOrDefault((PropertyInfo p) => p.GetIndexParameters().Length == 0 && string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
                if (property2 != null)
                {
                    try
                    {
                        return property2.GetValue(value, null);
                    }
                    catch { }
                }

                FieldInfo field = type.GetFields(BindingFlags.Instance | BindingFlags.Public).FirstOrDefault((FieldInfo f) => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
                if (field != null)
                {
                    try
                    {
                        return field.GetValue(value);
                    }
                    catch { }
                }
            }
            catch { }

            return null;
        }
    }

}
