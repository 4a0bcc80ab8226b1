/*
 * Walks live objects by reflection to find effect-to-channel map stores and "MapsStore" strings.
 * It also writes a throttled routing-probe text file and filters route labels by spatialization.
 * The recursive scan takes each object's children from the enumerator and recurses only into those
 * the traversal gate accepts. Everything it finds goes into one shared probe-state object: visited
 * set, interesting paths, member hints, effect-map candidates, maps-store hints and errors. Every
 * list in that state is capped and kept distinct, so a scan of a large or cyclic object graph
 * stops early and sets a limit flag instead of growing without bound. Two environment-variable
 * switches report whether optional probes are turned on.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SimHub.Plugins;

namespace EVLEREN
{
    public partial class EVLERENSettingsControl : UserControl
    {
        /// <summary>
        /// Recursive depth-first scan that returns nothing and records its findings in the shared
        /// state. The caller starts at depth 0 with the root object and its path; each child is
        /// scanned at depth + 1 with the path "parent.childName".
        /// </summary>
        private static void ScanManualSimHubLiveShakeItProbeObjectForPluginOverview(object value, string path, ManualSimHubLiveProbeStateForPluginOverview state, int depth)
        {
            // The whole body sits in one try block, so a failure on one object adds an error line
            // and that branch stops. Sibling branches already scanned, or still to be scanned by
            // the caller, are unaffected.
            try
            {
                if (value == null || state == null)
                    return;

                // The caps are checked before anything else. Once the visited set passes 3200
                // entries or the interesting paths pass 900, every later call returns at once and
                // only re-sets LimitHit. Any call deeper than 8 levels also returns. A caller
                // reading the state can therefore tell that the results are partial.
                if (state.Visited.Count > 3200 || state.InterestingPaths.Count > 900 || depth > 8)
                {
                    state.LimitHit = true;
                    return;
                }

                // Primitive values have no members worth walking. They are skipped before the
                // forbidden check so they are not counted as skipped-forbidden.
                if (IsPrimitiveJsonProbeValueForPluginOverview(value))
                    return;

                // UI, threading, stream and process objects are counted but never entered or added
                // to the visited set.
                if (IsForbiddenManualSimHubProbeObjectForPluginOverview(value))
                {
                    state.SkippedForbiddenCount++;
                    return;
                }

                // Add returns false for an object already seen, which breaks cycles and stops
                // shared objects from being scanned twice through different paths.
                if (!state.Visited.Add(value))
                    return;

                state.VisitedCount++;

                // FullName can be null, for example for open generic parameters, so the short name
                // is used instead.
                string typeName = value.GetType().FullName ?? value.GetType().Name;

                // The line is stored as "path ::: type". Its cap of 900 matches the
                // InterestingPaths limit checked at the top of the method.
                if (LooksLikeManualSimHubProbePathOrTypeForPluginOverview(path, typeName))
                    AddLimitedDistinctManualProbeLineForPluginOverview(
                        state.InterestingPaths,
                        path + " ::: " + typeName,
                        900);

                // The direct store lookup and the nested lookup below are each wrapped on their
                // own. A throwing member or getter then skips only that lookup and the child walk
                // still runs.
                object directStore = null;

                try
                {
                    directStore = GetNamedMemberValueForPluginOverview(value, "EffectToChannelsMapStore");
                }
                catch
                {
                }

                // The current object is passed as the owner, so channel labels are read from the
                // object that holds the store and not from the store itself.
                if (directStore != null)
                    AddManualSimHubEffectMapCandidateForPluginOverview(
                        state,
                        path + ".EffectToChannelsMapStore",
                        value,
                        directStore);

                object channelSettings = null;

                try
                {
                    channelSettings = GetNamedMemberValueForPluginOverview(value, "ChannelSettings");
                }
                catch
                {
                }

                // Some objects keep the store one level down under ChannelSettings. The recorded
                // path spells out that nesting so both locations can be told apart in the output.
                if (channelSettings != null)
                {
                    object channelStore = null;

                    try
                    {
                        channelStore = GetNamedMemberValueForPluginOverview(channelSettings, "EffectToChannelsMapStore");
                    }
                    catch
                    {
                    }

                    if (channelStore != null)
                        AddManualSimHubEffectMapCandidateForPluginOverview(
                            state,
                            path + ".ChannelSettings.EffectToChannelsMapStore",
                            value,
                            channelStore);
                }

                // At depth 0 and 1 each object may yield up to 220 children, and deeper objects up
                // to 95. publicOnly is false, so private fields whose name or type match the probe
                // keywords are included too.
                foreach (NamedObjectForPluginOverview child in EnumerateManualSimHubLiveProbeChildrenForPluginOverview(value, depth <= 1 ? 220 : 95, false))
                {
                    // A null child has nothing to describe, match or traverse, so it is dropped
                    // before any path is built.
                    if (child == null || child.Value == null)
                        continue;

                    // The child name is collapsed, trimmed and cut to 80 characters. Dictionary
                    // keys or item labels with line breaks therefore cannot split a path line.
                    string childPath = path + "." + SanitizeManualSimHubProbePathTokenForPluginOverview(child.Name);
                    string childTypeName = SafeTypeNameForManualProbe(child.Value);

                    // A member hint is recorded whenever the child's name or type matches, even if
                    // the child is not traversed further below.
                    if (LooksLikeManualSimHubProbeMemberForPluginOverview(child.Name, childTypeName))
                        AddLimitedDistinctManualProbeLineForPluginOverview(
                            state.MemberHints,
                            childPath + " = " + DescribeManualSimHubProbeObjectForPluginOverview(child.Value),
                            900);

                    // This catches stores reached as dictionary entries or JSON properties. When
                    // the same store was already found by the direct lookup, the path string is
                    // identical. The distinct check then drops the second line if the whole text
                    // block matches.
                    if (string.Equals(child.Name, "EffectToChannelsMapStore", StringComparison.OrdinalIgnoreCase))
                        AddManualSimHubEffectMapCandidateForPluginOverview(
                            state,
                            childPath,
                            value,
                            child.Value);

                    // Only string values are accepted here, because the per-channel level reader
                    // works on the raw text.
                    if (string.Equals(child.Name, "MapsStore", StringComparison.OrdinalIgnoreCase) &&
                        child.Value is string)
                        AddManualSimHubMapsStoreHintForPluginOverview(
                            state,
                            childPath,
                            Convert.ToString(child.Value, CultureInfo.InvariantCulture));

                    // Recursion is gated separately from recording, so an object can be described
                    // without its children being walked.
                    if (ShouldTraverseManualSimHubLiveProbeForPluginOverview(child.Name, child.Value, depth))
                        ScanManualSimHubLiveShakeItProbeObjectForPluginOverview(
                            child.Value,
                            childPath,
                            state,
                            depth + 1);
                }
            }
            catch (Exception ex)
            {
                // Error messages are capped at 80 so a graph full of failing getters cannot flood
                // the state.
                if (state != null && state.Errors.Count < 80)
                    state.Errors.Add((path ?? "<unknown>") + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Returns up to max name/value pairs and picks the first shape that matches. JSON objects
        /// give their properties, non-generic dictionaries give their entries, and other non-string
        /// sequences give their items. Any other object gives its public non-indexed properties,
        /// then its public fields, then, unless publicOnly, its private fields that match the probe
        /// keywords. If an exception occurs, the pairs collected so far are returned.
        /// </summary>
        private static IEnumerable<NamedObjectForPluginOverview> EnumerateManualSimHubLiveProbeChildrenForPluginOverview(object value, int max, bool publicOnly)
        {
            List<NamedObjectForPluginOverview> list = new List<NamedObjectForPluginOverview>();

            try
            {
                // A non-positive budget returns an empty list without touching the object.
                if (value == null || max <= 0)
                    return list;

                JObject jObject = value as JObject;

                // JSON objects are handled first so children are named by property name rather
                // than listed as positional sequence items.
                if (jObject != null)
                {
                    foreach (JProperty property in jObject.Properties())
                    {
                        if (list.Count >= max)
                            break;

                        list.Add(new NamedObjectForPluginOverview(property.Name, property.Value));
                    }

                    return list;
                }

                IDictionary dictionary = value as IDictionary;

                if (dictionary != null)
                {
                    // Keys are turned into strings with the invariant culture. A null key becomes
                    // an empty name, which the path sanitizer later turns into "<unnamed>".
                    foreach (DictionaryEntry entry in dictionary)
                    {
                        if (list.Count >= max)
                            break;

                        list.Add(new NamedObjectForPluginOverview(
                            Convert.ToString(entry.Key, CultureInfo.InvariantCulture),
                            entry.Value));
                    }

                    return list;
                }

                IEnumerable enumerable = value as IEnumerable;

                // Strings are sequences of characters, so they are excluded here and never split
                // into one child per character.
                if (enumerable != null && !(value is string))
                {
                    int index = 0;

                    foreach (object item in enumerable)
                    {
                        if (list.Count >= max)
                            break;

                        // Null items are skipped before the index is increased, so indexes count
                        // only non-null items. For [a, null, b] the items become "[0]…" and
                        // "[1]…".
                        if (item == null)
                            continue;

                        // Items with a non-null Key member, such as key/value pairs, are named
                        // "[key]" and their Value becomes the child. Any other item keeps itself
                        // as the child and is named by index plus its short type name, for example
                        // "[2]String".
                        object itemKey = GetNamedMemberValueForPluginOverview(item, "Key");
                        object itemValue = GetNamedMemberValueForPluginOverview(item, "Value");

                        if (itemKey != null)
                            list.Add(new NamedObjectForPluginOverview(
                                "[" + Convert.ToString(itemKey, CultureInfo.InvariantCulture) + "]",
                                itemValue));
                        else
                            list.Add(new NamedObjectForPluginOverview(
                                "[" + index.ToString(CultureInfo.InvariantCulture) + "]" + item.GetType().Name,
                                item));

                        index++;
                    }

                    return list;
                }

                Type type = value.GetType();
                BindingFlags publicFlags = BindingFlags.Instance | BindingFlags.Public;

                foreach (PropertyInfo property in type.GetProperties(publicFlags))
                {
                    if (list.Count >= max)
                        break;

                    // Indexers are skipped because reading them with no index arguments would
                    // fail.
                    if (property == null || property.GetIndexParameters().Length != 0)
                        continue;

                    object propertyValue = null;

                    // A property whose getter throws is left out rather than listed with a null
                    // value.
                    try
                    {
                        propertyValue = property.GetValue(value, null);
                    }
                    catch
                    {
                        continue;
                    }

                    list.Add(new NamedObjectForPluginOverview(property.Name, propertyValue));
                }

                foreach (FieldInfo field in type.GetFields(publicFlags))
                {
                    if (list.Count >= max)
                        break;

                    object fieldValue = null;

                    try
                    {
                        fieldValue = field.GetValue(value);
                    }
                    catch
                    {
                        continue;
                    }

                    list.Add(new NamedObjectForPluginOverview(field.Name, fieldValue));
                }

                // Private fields are reached only through the name or type keyword match. This
                // limits the walk to fields likely to hold ShakeIt or channel data rather than
                // every backing field.
                if (!publicOnly)
                {
                    BindingFlags privateFlags = BindingFlags.Instance | BindingFlags.NonPublic;

                    foreach (FieldInfo field in type.GetFields(privateFlags))
                    {
                        if (list.Count >= max)
                            break;

                        if (field == null)
                            continue;

                        // The field's declared type is matched here, not the runtime type of its
                        // value, because the value has not been read yet.
                        string fieldTypeName = field.FieldType == null ? string.Empty : field.FieldType.FullName ?? field.FieldType.Name;

                        if (!LooksLikeManualSimHubProbeMemberForPluginOverview(field.Name, fieldTypeName))
                            continue;

                        object fieldValue = null;

                        try
                        {
                            fieldValue = field.GetValue(value);
                        }
                        catch
                        {
                            continue;
                        }

                        list.Add(new NamedObjectForPluginOverview(field.Name, fieldValue));
                    }
                }
            }
            catch
            {
            }

            return list;
        }

        /// <summary>
        /// Decides whether the scan recurses into a child. depth is the parent's depth, so every
        /// non-primitive, non-forbidden child of the root is entered. Deeper down, a child is
        /// entered only if its name or type matches the probe keywords, or if it is a dictionary or
        /// a JSON token. Any exception means no traversal.
        /// </summary>
        private static bool ShouldTraverseManualSimHubLiveProbeForPluginOverview(string name, object value, int depth)
        {
            try
            {
                if (value == null || IsPrimitiveJsonProbeValueForPluginOverview(value))
                    return false;

                if (IsForbiddenManualSimHubProbeObjectForPluginOverview(value))
                    return false;

                string typeName = SafeTypeNameForManualProbe(value);

                if (depth <= 0)
                    return true;

                if (depth <= 2 && LooksLikeManualSimHubProbeMemberForPluginOverview(name, typeName))
                    return true;

                return LooksLikeManualSimHubProbePathOrTypeForPluginOverview(name, typeName) ||
                       value is IDictionary ||
                       value is JToken;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true for null, for WPF dependency objects and for types whose full name starts
        /// with a UI or Win32 namespace. It also returns true for names that contain any listed
        /// fragment anywhere, matched case-insensitively. The substring test is broad: a type named
        /// "EffectsImageCache" is rejected for "Image", and any name with "Controller" is rejected
        /// for "Control". If the check itself throws, the object is treated as forbidden.
        /// </summary>
        private static bool IsForbiddenManualSimHubProbeObjectForPluginOverview(object value)
        {
            try
            {
                if (value == null)
                    return true;

                if (value is DependencyObject)
                    return true;

                Type type = value.GetType();
                string typeName = type.FullName ?? type.Name;

                return typeName.StartsWith("System.Windows.", StringComparison.OrdinalIgnoreCase) ||
                       typeName.StartsWith("Microsoft.Win32.", StringComparison.OrdinalIgnoreCase) ||
                       typeName.StartsWith("MS.Internal.", StringComparison.OrdinalIgnoreCase) ||
                       typeName.IndexOf("Dispatcher", StringComparison.OrdinalIgnoreCase) >= 0 ||
                       typeName.IndexOf("Visual", StringComparison.OrdinalIgnoreCase) >= 0 ||
                       typeName.IndexOf("Window", StringComparison.OrdinalIgnoreCase) >= 0 ||
                       typeName.IndexOf("Control", StringComparison.OrdinalIgnoreCase) >= 0 ||
                       typeName.IndexOf("Bitmap", StringComparison.OrdinalIgnoreCase) >= 0 ||
                       typeName.IndexOf("Image", StringComparison.OrdinalIgnoreCase) >= 0 ||
                       typeName.IndexOf("Brush", StringComparison.OrdinalIgnoreCase) >= 0 ||
                       typeName.IndexOf("Thread", StringComparison.OrdinalIgnoreCase) >= 0 ||
                       typeName.IndexOf("Task", StringComparison.OrdinalIgnoreCase) >= 0 ||
                       typeName.IndexOf("Timer", StringComparison.OrdinalIgnoreCase) >= 0 ||
                       typeName.IndexOf("Stream", StringComparison.OrdinalIgnoreCase) >= 0 ||
                       typeName.IndexOf("Process", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Builds one multi-line text block for a found store and adds it to EffectMapCandidates,
        /// which is capped at 120 distinct blocks. The block lists the path, owner and store
        /// descriptions, and up to 16 owner channel labels sorted by channel number. It then has
        /// one line per channel from 1 to 8 that has effects, each with up to 24 labels joined by "
        /// | ".
        /// </summary>
        private static void AddManualSimHubEffectMapCandidateForPluginOverview(ManualSimHubLiveProbeStateForPluginOverview state, string path, object owner, object store)
        {
            try
            {
                if (state == null || store == null)
                    return;

                List<string> parts = new List<string>();

                parts.Add("- Path: " + (path ?? string.Empty));
                parts.Add("  Owner: " + DescribeManualSimHubProbeObjectForPluginOverview(owner));
                parts.Add("  Store: " + DescribeManualSimHubProbeObjectForPluginOverview(store));

                Dictionary<int, string> channelLabels = ReadLiveSimHubChannelLabelsForPluginOverview(owner);

                // Labels are ordered by channel key before the 16-item cut, so the lowest-numbered
                // channels are the ones shown.
                if (channelLabels != null && channelLabels.Count > 0)
                    parts.Add(
                        "  Channel labels: " +
                        string.Join(
                            ", ",
                            channelLabels
                                .OrderBy(kv => kv.Key)
                                .Select(kv => "Ch" + kv.Key.ToString(CultureInfo.InvariantCulture) + "=" + kv.Value)
                                .Take(16)
                                .ToArray()));

                bool anyChannel = false;

                // Only channels 1 to 8 are read. Effects mapped to higher channel numbers do not
                // appear in this block.
                for (int channel = 1; channel <= 8; channel++)
                {
                    List<string> effects = ReadLiveSimHubEffectMapLabelsForPluginOverview(store, channel);

                    if (effects.Count <= 0)
                        continue;

                    anyChannel = true;

                    parts.Add(
                        "  Ch" +
                        channel.ToString(CultureInfo.InvariantCulture) +
                        ": " +
                        string.Join(" | ", effects.Take(24).ToArray()));
                }

                // The placeholder keeps a store that was found but yielded no effects visible in
                // the output instead of showing it as an empty block.
                if (!anyChannel)
                    parts.Add("  Parsed channels: <none>");

                AddLimitedDistinctManualProbeLineForPluginOverview(
                    state.EffectMapCandidates,
                    string.Join(Environment.NewLine, parts.ToArray()),
                    120);
            }
            catch (Exception ex)
            {
                if (state != null && state.Errors.Count < 80)
                    state.Errors.Add("Effect map candidate parse failed at " + (path ?? "<unknown>") + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Turns a raw MapsStore string into one hint line "path ::: Ch1=100%, Ch3=50% ::: raw
        /// text". The raw text is cut to 180 characters, and channels 1 to 8 are included only when
        /// their level is above 0. If no channel qualifies, the middle part reads "&lt;no enabled
        /// channel&gt;". The list is capped at 320 lines, and failures here are swallowed without
        /// adding an error line.
        /// </summary>
        private static void AddManualSimHubMapsStoreHintForPluginOverview(ManualSimHubLiveProbeStateForPluginOverview state, string path, string mapsStore)
        {
            try
            {
                if (state == null || string.IsNullOrWhiteSpace(mapsStore))
                    return;

                List<string> pieces = new List<string>();

                for (int channel = 1; channel <= 8; channel++)
                {
                    int level = ReadSimHubMapsStoreChannelLevelForPluginOverview(mapsStore, channel);

                    if (level > 0)
                        pieces.Add("Ch" + channel.ToString(CultureInfo.InvariantCulture) + "=" + level.ToString(CultureInfo.InvariantCulture) + "%");
                }

                AddLimitedDistinctManualProbeLineForPluginOverview(
                    state.MapsStoreHints,
                    (path ?? string.Empty) +
                    " ::: " +
                    (pieces.Count > 0 ? string.Join(", ", pieces.ToArray()) : "<no enabled channel>") +
                    " ::: " +
                    TrimDiagnosticTextForPluginOverview(mapsStore, 180),
                    320);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Matches the path text against the broad keyword list or the type name against the
        /// narrower type list.
        /// </summary>
        private static bool LooksLikeManualSimHubProbePathOrTypeForPluginOverview(string path, string typeName)
        {
            return LooksLikeManualSimHubProbeTextForPluginOverview(path) ||
                   LooksLikeManualSimHubProbeTypeNameForPluginOverview(typeName);
        }

        /// <summary>
        /// Applies the same two keyword tests as the path-or-type check, but to a member name.
        /// </summary>
        private static bool LooksLikeManualSimHubProbeMemberForPluginOverview(string name, string typeName)
        {
            return LooksLikeManualSimHubProbeTextForPluginOverview(name) ||
                   LooksLikeManualSimHubProbeTypeNameForPluginOverview(typeName);
        }

        /// <summary>
        /// Case-insensitive substring test against ShakeIt and audio-output keywords. Null is
        /// treated as empty text and gives false.
        /// </summary>
        private static bool LooksLikeManualSimHubProbeLoadedTypeNameForPluginOverview(string text)
        {
            try
            {
                string value = (text ?? string.Empty).ToLowerInvariant();

                return value.Contains("shakeit") ||
                       value.Contains("shake_it") ||
                       value.Contains("shake") ||
                       value.Contains("bass") ||
                       value.Contains("bsv") ||
                       value.Contains("soundoutput") ||
                       value.Contains("audiooutput") ||
                       value.Contains("outputmanager") ||
                       value.Contains("channelsettings") ||
                       value.Contains("effecttochannels") ||
                       value.Contains("mapsstore");
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Keyword test for type names. Besides the shaker and output words it also accepts
        /// anything containing "simhub.plugins", so every type in that namespace counts as
        /// interesting.
        /// </summary>
        private static bool LooksLikeManualSimHubProbeTypeNameForPluginOverview(string text)
        {
            try
            {
                string value = (text ?? string.Empty).ToLowerInvariant();

                return value.Contains("shake") ||
                       value.Contains("bass") ||
                       value.Contains("bsv") ||
                       value.Contains("soundoutput") ||
                       value.Contains("outputmanager") ||
                       value.Contains("channelsettings") ||
                       value.Contains("effecttochannels") ||
                       value.Contains("mapsstore") ||
                       value.Contains("simhub.plugins");
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Broadest keyword list, used for names and paths. Short words like "map", "setting",
        /// "plugin" and "manager" match many members: "ChannelSettings" matches on both "channel"
        /// and "setting". This list is the main reason the walk reaches as far as it does.
        /// </summary>
        private static bool LooksLikeManualSimHubProbeTextForPluginOverview(string text)
        {
            try
            {
                string value = (text ?? string.Empty).ToLowerInvariant();

                return value.Contains("shake") ||
                       value.Contains("bass") ||
                       value.Contains("bsv") ||
                       value.Contains("motor") ||
                       value.Contains("sound") ||
                       value.Contains("audio") ||
                       value.Contains("output") ||
                       value.Contains("channel") ||
                       value.Contains("channels") ||
                       value.Contains("effect") ||
                       value.Contains("map") ||
                       value.Contains("mapsstore") ||
                       value.Contains("profile") ||
                       value.Contains("setting") ||
                       value.Contains("plugin") ||
                       value.Contains("plugins") ||
                       value.Contains("extension") ||
                       value.Contains("service") ||
                       value.Contains("manager");
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Gives a one-line description: "&lt;null&gt;" for null, or the trimmed text of a
        /// primitive, cut to 220 characters. Any other object gives its full type name, followed by
        /// " ::: " and its string form cut to 180 characters when that form differs from the type
        /// name. Objects whose string form is just their type name are shown by type name alone.
        /// </summary>
        private static string DescribeManualSimHubProbeObjectForPluginOverview(object value)
        {
            try
            {
                if (value == null)
                    return "<null>";

                if (IsPrimitiveJsonProbeValueForPluginOverview(value))
                    return TrimDiagnosticTextForPluginOverview(Convert.ToString(value, CultureInfo.InvariantCulture), 220);

                string typeName = SafeTypeNameForManualProbe(value);
                string text = string.Empty;

                try
                {
                    text = Convert.ToString(value, CultureInfo.InvariantCulture);
                }
                catch
                {
                }

                if (!string.IsNullOrWhiteSpace(text) && !string.Equals(text, typeName, StringComparison.OrdinalIgnoreCase))
                    return typeName + " ::: " + TrimDiagnosticTextForPluginOverview(text, 180);

                return typeName;
            }
            catch
            {
                return "<unavailable>";
            }
        }

        /// <summary>
        /// Never throws and returns an empty string for null, so callers can pass its result
        /// straight to the keyword tests.
        /// </summary>
        private static string SafeTypeNameForManualProbe(object value)
        {
            try
            {
                if (value == null)
                    return string.Empty;

                Type type = value.GetType();
                return type.FullName ?? type.Name ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Collapses each whitespace run to one space, trims, and cuts to 80 characters. An empty
        /// result becomes "&lt;unnamed&gt;", so every path segment is non-empty and stays on one
        /// line.
        /// </summary>
        private static string SanitizeManualSimHubProbePathTokenForPluginOverview(string token)
        {
            try
            {
                string value = Regex.Replace(token ?? string.Empty, @"\s+", " ").Trim();

                if (value.Length > 80)
                    value = value.Substring(0, 80);

                if (string.IsNullOrWhiteSpace(value))
                    value = "<unnamed>";

                return value.Replace(Environment.NewLine, " ");
            }
            catch
            {
                return "<unnamed>";
            }
        }

        /// <summary>
        /// Appends a non-blank value only while the list holds fewer than max items and only if an
        /// equal string is not already present. Once full, new values are silently dropped. The
        /// duplicate test uses the list's default case-sensitive equality and scans the whole list.
        /// </summary>
        private static void AddLimitedDistinctManualProbeLineForPluginOverview(List<string> list, string value, int max)
        {
            try
            {
                if (list == null || string.IsNullOrWhiteSpace(value))
                    return;

                if (list.Count >= max)
                    return;

                if (!list.Contains(value))
                    list.Add(value);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Writes a text report for one routed target and overwrites the same file each time. It
        /// runs at most once every 6 seconds and returns early otherwise. The report has a header,
        /// up to 12 live candidates ranked by the route score with their effects on the routed
        /// channel, and up to 30 saved settings files with the effects found in each. Every error
        /// is swallowed, so this never disturbs the calling code.
        /// </summary>
        private void MaybeWriteSimHubRoutingProbeDiagnosticForPluginOverview(string device, int channel, string zoneId, string shaker)
        {
            try
            {
                DateTime nowUtc = DateTime.UtcNow;

                if ((nowUtc - _simHubRoutingProbeDiagnosticWriteUtc).TotalSeconds < 6)
                    return;

                // The timestamp is updated before any file work, so a write that fails still holds
                // back the next attempt for the full 6 seconds.
                _simHubRoutingProbeDiagnosticWriteUtc = nowUtc;

                string profileFolder = GetSimHubEvlerenProfileFolderForPluginOverview();

                // When no profile folder is available, the report falls back to an
                // EVLEREN\Diagnostics folder under local application data.
                if (string.IsNullOrWhiteSpace(profileFolder))
                    profileFolder = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "EVLEREN",
                        "Diagnostics");

                // CreateDirectory does nothing if the folder already exists, so it is safe to call
                // on every write.
                Directory.CreateDirectory(profileFolder);

                string outPath = Path.Combine(profileFolder, "EVLEREN_RoutingProbe.txt");
                List<string> lines = new List<string>();

                lines.Add("EVLEREN Routing Probe");
                lines.Add("Utc: " + nowUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                lines.Add("Target: " + (device ?? string.Empty) + " | Ch " + channel.ToString(CultureInfo.InvariantCulture) + " | " + (zoneId ?? string.Empty) + " | " + (shaker ?? string.Empty));
                // This line only reports the state of the environment switch. The probe sections
                // below run either way.
                lines.Add("Saved JSON hover use: " + (IsSimHubSavedSettingsRoutingProbeEnabledForPluginOverview() ? "enabled by EVLEREN_USE_SIMHUB_SAVED_ROUTING_PROBE" : "disabled by default; diagnostics only"));
                lines.Add(string.Empty);

                try
                {
                    // With no plugin or plugin manager the candidate list is empty, and the
                    // section reports a count of 0.
                    PluginManager pluginManager = Plugin == null ? null : Plugin.PluginManager;
                    List<SimHubLiveEffectMapCandidate> candidates = pluginManager == null
                        ? new List<SimHubLiveEffectMapCandidate>()
                        : GetCachedLiveSimHubEffectMapCandidatesForPluginOverview(pluginManager);

                    lines.Add("Live reflection candidates: " + (candidates == null ? 0 : candidates.Count).ToString(CultureInfo.InvariantCulture));

                    if (candidates != null)
                    {
                        string deviceKey = NormalizeSetupAssistantDeviceMatchKey(device);

                        // Candidates are ranked by the route score for the normalized device key,
                        // channel, zone and shaker, highest first, and only the top 12 are
                        // written. Candidates with equal scores keep their original order.
                        foreach (var scored in candidates
                                     .Select(c => new { Candidate = c, Score = ScoreSimHubLiveEffectMapCandidateForRoute(c, deviceKey, channel, zoneId, shaker) })
                                     .OrderByDescending(x => x.Score)
                                     .Take(12))
                        {
                            lines.Add("- score " + scored.Score.ToString(CultureInfo.InvariantCulture) + " | enabled " + scored.Candidate.IsEnabled.ToString(CultureInfo.InvariantCulture) + " | maxCh " + scored.Candidate.MaxChannels.ToString(CultureInfo.InvariantCulture) + " | labels " + string.Join(", ", scored.Candidate.ChannelLabels.Select(kv => "Ch" + kv.Key.ToString(CultureInfo.InvariantCulture) + "=" + kv.Value).Take(8).ToArray()) + " | context " + TrimDiagnosticTextForPluginOverview(scored.Candidate.Context, 320));

                            // For each ranked candidate only the routed channel is read, not all
                            // eight, so the report shows what that one route would receive.
                            List<string> labelsThisChannel = ReadLiveSimHubEffectMapLabelsForPluginOverview(scored.Candidate.Store, channel);

                            lines.Add("  Ch" + channel.ToString(CultureInfo.InvariantCulture) + " effects: " + (labelsThisChannel.Count > 0 ? string.Join(" | ", labelsThisChannel.Take(20).ToArray()) : "<none>"));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The live and saved-file sections each have their own try block. A failure in
                    // one adds a single line and the other section is still written.
                    lines.Add("Live reflection probe failed: " + ex.Message);
                }

                lines.Add(string.Empty);

                try
                {
                    // The candidate files are materialized once so their total count can be
                    // reported while only the first 30 are read.
                    List<string> files = GetSimHubShakeItSettingsCandidatesForPluginOverview().ToList();
                    lines.Add("Saved JSON candidates: " + files.Count.ToString(CultureInfo.InvariantCulture));

                    foreach (string file in files.Take(30))
                    {
                        string sourceUsed = string.Empty;
                        // sourceUsed is filled by the reader. When it comes back empty, the line
                        // reports "<no matching route>" instead of an empty source.
                        List<string> effects = ReadSimHubShakeItActiveEffectsForPluginOverview(file, device, channel, zoneId, shaker, out sourceUsed);

                        lines.Add("- " + file);
                        lines.Add("  modified: " + SafeGetLastWriteTimeUtcForPluginOverview(file).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " | source: " + (string.IsNullOrWhiteSpace(sourceUsed) ? "<no matching route>" : sourceUsed) + " | Ch" + channel.ToString(CultureInfo.InvariantCulture) + ": " + (effects.Count > 0 ? string.Join(" | ", effects.Take(20).ToArray()) : "<none>"));
                    }
                }
                catch (Exception ex)
                {
                    lines.Add("Saved JSON probe failed: " + ex.Message);
                }

                // The report replaces the previous file completely, so only the most recent probe
                // is kept.
                File.WriteAllLines(outPath, lines.ToArray());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Collapses whitespace runs to single spaces and trims. If max is positive and the text is
        /// longer, it is cut to max characters and "..." is added, so the result can be max + 3
        /// long. For example "abcdefgh" with max 5 gives "abcde...", and "a\n\n b" gives "a b". If
        /// this fails, the original text is returned unchanged.
        /// </summary>
        private static string TrimDiagnosticTextForPluginOverview(string text, int max)
        {
            try
            {
                string value = Regex.Replace(text ?? string.Empty, @"\s+", " ").Trim();

                if (max > 0 && value.Length > max)
                    value = value.Substring(0, max) + "...";

                return value;
            }
            catch
            {
                return text ?? string.Empty;
            }
        }

        /// <summary>
        /// Switch read from an environment variable. After trimming, "1", "true", "yes" or "on" in
        /// any case turn it on. Anything else, including an unset variable, turns it off.
        /// </summary>
        private static bool IsRecentSimHubExportedSichannelsProbeEnabledForPluginOverview()
        {
            try
            {
                string value = (Environment.GetEnvironmentVariable("EVLEREN_USE_RECENT_SICHANNELS_EXPORT_PROBE") ?? string.Empty).Trim();

                return string.Equals(value, "1", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(value, "on", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Same rule as the switch above, for the saved-settings routing probe. The routing report
        /// prints its state in its header.
        /// </summary>
        private static bool IsSimHubSavedSettingsRoutingProbeEnabledForPluginOverview()
        {
            try
            {
                string value = (Environment.GetEnvironmentVariable("EVLEREN_USE_SIMHUB_SAVED_ROUTING_PROBE") ?? string.Empty).Trim();

                return string.Equals(value, "1", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(value, "on", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Trims each label, drops blanks and drops labels the zone rule rejects. It keeps the
        /// first spelling of labels that differ only in case and sorts the result without regard to
        /// case. If an exception occurs, the labels kept so far are returned.
        /// </summary>
        private static List<string> FilterSimHubRouteLabelsForMappedZoneForPluginOverview(IEnumerable<string> labels, string zoneId, string shaker)
        {
            List<string> result = new List<string>();

            try
            {
                if (labels == null)
                    return result;

                foreach (string rawLabel in labels)
                {
                    string label = (rawLabel ?? string.Empty).Trim();

                    if (label.Length <= 0)
                        continue;

                    if (!ShouldKeepSimHubRouteLabelForMappedZoneForPluginOverview(label, zoneId, shaker))
                        continue;

                    // This is the LINQ Contains with a case-insensitive comparer, so "Engine" and
                    // "ENGINE" count as one label.
                    if (!result.Contains(label, StringComparer.OrdinalIgnoreCase))
                        result.Add(label);
                }

                result.Sort(StringComparer.OrdinalIgnoreCase);
            }
            catch
            {
            }

            return result;
        }

        /// <summary>
        /// Drops a label only when its spatialization counts as side or discrete and the mapped
        /// zone does not. A label without a spatialization part is kept. So are labels whose
        /// normalized key is empty, "default", "all", "front", "rear" or "back". Any exception
        /// keeps the label.
        /// </summary>
        private static bool ShouldKeepSimHubRouteLabelForMappedZoneForPluginOverview(string label, string zoneId, string shaker)
        {
            try
            {
                string spatial = ExtractSimHubSpatializationFromRouteLabelForPluginOverview(label);

                if (string.IsNullOrWhiteSpace(spatial))
                    return true;

                string spatialKey = NormalizeSetupAssistantDeviceMatchKey(spatial);

                if (string.IsNullOrWhiteSpace(spatialKey) || spatialKey == "default" || spatialKey == "all")
                    return true;

                if (spatialKey == "front" || spatialKey == "rear" || spatialKey == "back")
                    return true;

                if (IsSideOrDiscreteSimHubSpatializationForPluginOverview(spatialKey) &&
                    !IsSideOrDiscreteMappedZoneForPluginOverview(zoneId, shaker))
                    return false;
            }
            catch
            {
            }

            return true;
        }

        /// <summary>
        /// Returns the text after the first " ::: " marker, minus a trailing " (...)" group. For
        /// "Gear shift ::: Front Left (100%)" the result is "Front Left". A label without the
        /// marker gives an empty string. A " (" at the very start of the extracted text is not
        /// stripped, because paren must be greater than 0.
        /// </summary>
        private static string ExtractSimHubSpatializationFromRouteLabelForPluginOverview(string label)
        {
            try
            {
                string text = (label ?? string.Empty).Trim();
                const string marker = " ::: ";
                int idx = text.IndexOf(marker, StringComparison.Ordinal);

                if (idx < 0)
                    return string.Empty;

                string value = text.Substring(idx + marker.Length).Trim();

                int paren = value.LastIndexOf(" (", StringComparison.Ordinal);

                if (paren > 0 && value.EndsWith(")", StringComparison.OrdinalIgnoreCase))
                    value = value.Substring(0, paren).Trim();

                return value;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Accepts the listed exact keys. Because any key containing "left" or "right" also
        /// matches, combined forms such as "frontleft" are covered even without their exact
        /// entries.
        /// </summary>
        private static bool IsSideOrDiscreteSimHubSpatializationForPluginOverview(string spatialKey)
        {
            try
            {
                string key = spatialKey ?? string.Empty;

                return key == "left" ||
                       key == "right" ||
                       key == "side" ||
                       key == "sides" ||
                       key == "fl" ||
                       key == "fr" ||
                       key == "rl" ||
                       key == "rr" ||
                       key == "frontleft" ||
                       key == "frontright" ||
                       key == "rearleft" ||
                       key == "rearright" ||
                       key.Contains("left") ||
                       key.Contains("right");
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Joins the zone id and shaker name with a space and normalizes the result. It returns
        /// true if the text contains any listed fragment. Empty text gives false, and any text
        /// containing "left" or "right" gives true.
        /// </summary>
        private static bool IsSideOrDiscreteMappedZoneForPluginOverview(string zoneId, string shaker)
        {
            try
            {
                string text = NormalizeSetupAssistantDeviceMatchKey((zoneId ?? string.Empty) + " " + (shaker ?? string.Empty));

                if (string.IsNullOrWhiteSpace(text))
                    return false;

                return text.Contains("4corner") ||
                       text.Contains("frontleft") ||
                       text.Contains("frontright") ||
                       text.Contains("rearleft") ||
                       text.Contains("rearright") ||
                       text.Contains("sideleft") ||
                       text.Contains("sideright") ||
                       text.Contains("seatbottomside") ||
                       text.Contains("backrestside") ||
                       text.Contains("left") ||
                       text.Contains("right");
            }
            catch
            {
                return false;
            }
        }
    }
}
