/*
 * Works out which SimHub ShakeIt effect labels feed one EVLEREN output channel by reading SimHub
 * settings JSON. The main path parses the file, collects every EffectToChannelsMapStore together
 * with its owning object, and gives each candidate a context string, per-channel labels taken from
 * MapsStore strings, an enabled flag and a channel limit. Each candidate is scored against the
 * normalized device key, the channel, and aliases built from the zone and shaker names. Labels are
 * merged only from the top-scoring candidates. Other helpers read named values from live objects
 * with fallbacks, and every method catches its own exceptions and returns an empty or fallback
 * value.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using Debug = System.Diagnostics.Debug;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EVLEREN
{
    public partial class EVLERENSettingsControl : UserControl
    {
        /// <summary>
        /// Looks up a member by name, ignoring case. A JObject is checked first and returns the
        /// property's JToken, then an IDictionary is checked by its keys converted to invariant
        /// strings. A dictionary with no matching key falls through to the general member scan.
        /// Returns null for blank names, when nothing matches, or on any exception.
        /// </summary>
        private static object GetNamedMemberValueForManualSimHubProbeForPluginOverview(object value, string name)
        {
            try
            {
                if (value == null || string.IsNullOrWhiteSpace(name)) return null;

                var jObject = value as JObject;
                if (jObject != null)
                {
                    // The first property that matches ignoring case wins, so names that differ
                    // only in case resolve to the earliest one.
                    var prop = jObject.Properties().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
                    return prop != null ? prop.Value : null;
                }

                var dict = value as IDictionary;
                if (dict != null)
                {
                    foreach (DictionaryEntry entry in dict)
                    {
                        if (string.Equals(Convert.ToString(entry.Key, CultureInfo.InvariantCulture), name, StringComparison.OrdinalIgnoreCase)) return entry.Value;
                    }
                }

                // Last resort for values that are not JObjects and for dictionaries without a
                // matching key. The first enumerated member whose name matches, ignoring case,
                // supplies the value.
                foreach (var member in EnumerateManualSimHubAllInstanceMembersForPluginOverview(value, 420))
                {
                    if (member != null && string.Equals(member.Name, name, StringComparison.OrdinalIgnoreCase)) return member.Value;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Flattens a container into at most max name/value pairs. Dictionary keys become invariant
        /// strings. Other enumerables use an item's Key and Value members when a Key is found, and
        /// otherwise use the item's position and the item itself. A null value or a max of zero or
        /// less yields an empty list.
        /// </summary>
        private static IEnumerable<NamedObjectForPluginOverview> EnumerateManualSimHubDictionaryEntriesForPluginOverview(object value, int max)
        {
            var results = new List<NamedObjectForPluginOverview>();
            try
            {
                if (value == null || max <= 0) return results;

                var dict = value as IDictionary;
                if (dict != null)
                {
                    var count = 0;
                    foreach (DictionaryEntry entry in dict)
                    {
                        // The check comes before the add, so exactly max entries are kept at most.
                        if (count >= max) break;
                        results.Add(new NamedObjectForPluginOverview(Convert.ToString(entry.Key, CultureInfo.InvariantCulture) ?? string.Empty, entry.Value));
                        count++;
                    }
                    return results;
                }

                var enumerable = value as IEnumerable;
                // A string is an IEnumerable of chars, so it is excluded here to stop text from
                // being listed character by character.
                if (enumerable != null && !(value is string))
                {
                    var idx = 0;
                    foreach (var item in enumerable)
                    {
                        // Null items are skipped before the limit check and do not advance idx, so
                        // position labels count only non-null items. For example, in [x, null, y]
                        // where neither item has a Key member, y is labelled "1".
                        if (item == null) continue;
                        if (idx >= max) break;

                        var keyValue = GetNamedMemberValueForManualSimHubProbeForPluginOverview(item, "Key");
                        // When a Key is found but no Value member, the entry still appears with a
                        // null value.
                        var itemValue = keyValue != null ? GetNamedMemberValueForManualSimHubProbeForPluginOverview(item, "Value") : item;
                        results.Add(new NamedObjectForPluginOverview(keyValue != null ? Convert.ToString(keyValue, CultureInfo.InvariantCulture) ?? string.Empty : idx.ToString(CultureInfo.InvariantCulture), itemValue));
                        idx++;
                    }
                }
            }
            catch { }
            return results;
        }

        /// <summary>
        /// Tries each candidate name in order. The first value that is already a bool, or whose
        /// invariant text parses as true or false, wins. Values that are missing or do not parse
        /// move on to the next name, and fallback is returned when none succeed.
        /// </summary>
        private static bool ReadLiveSimHubOptionalBooleanForPluginOverview(object value, bool fallback, params string[] names)
        {
            try
            {
                if (value == null || names == null) return fallback;
                foreach (var name in names)
                {
                    var raw = GetNamedMemberValueForPluginOverview(value, name);
                    if (raw == null) continue;
                    if (raw is bool) return (bool)raw;
                    bool parsed;
                    if (bool.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture), out parsed)) return parsed;
                }
            }
            catch { }
            return fallback;
        }

        /// <summary>
        /// Same name-by-name search as the boolean reader. NumberStyles.Integer allows surrounding
        /// whitespace and a leading sign but no decimals or group separators, so "12" gives 12
        /// while "1,024" or "3.5" is skipped in favour of the next name.
        /// </summary>
        private static int ReadLiveSimHubOptionalIntegerForPluginOverview(object value, int fallback, params string[] names)
        {
            try
            {
                if (value == null || names == null) return fallback;
                foreach (var name in names)
                {
                    var raw = GetNamedMemberValueForPluginOverview(value, name);
                    if (raw == null) continue;
                    int parsed;
                    if (int.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed)) return parsed;
                }
            }
            catch { }
            return fallback;
        }

        /// <summary>
        /// A missing member gives an empty string rather than null, so callers can concatenate the
        /// result without a check.
        /// </summary>
        private static string ReadLiveSimHubOptionalStringForPluginOverview(object value, string name)
        {
            try
            {
                var raw = GetNamedMemberValueForPluginOverview(value, name);
                return raw != null ? Convert.ToString(raw, CultureInfo.InvariantCulture) : string.Empty;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Decides whether a recursive probe should descend into a value. Null and primitive-like
        /// values are never entered, and anything at depth 2 or less always is. Deeper values need
        /// a keyword in their name or runtime type name, or must be a dictionary or JToken. For
        /// example, a member named "BassShakerConfig" at depth 4 matches on "bass".
        /// </summary>
        private static bool ShouldTraverseSimHubLiveRoutingProbeForPluginOverview(string name, object value, int depth)
        {
            try
            {
                if (value == null || IsPrimitiveJsonProbeValueForPluginOverview(value)) return false;
                if (depth <= 2) return true;

                // The member name and the full type name are joined and lowercased, so a keyword
                // in either one is enough. A null name counts as empty.
                var hint = ((name ?? string.Empty) + " " + value.GetType().FullName).ToLowerInvariant();
                return hint.Contains("shake") || hint.Contains("bass") ||
                       hint.Contains("channel") || hint.Contains("sound") ||
                       hint.Contains("audio") || hint.Contains("output") ||
                       hint.Contains("setting") || hint.Contains("profile") ||
                       hint.Contains("plugin") || hint.Contains("map") ||
                       value is IDictionary || value is JToken;
            }
            catch { return false; }
        }

        /// <summary>
        /// Counts CLR primitives, string, decimal, DateTime, TimeSpan and enums as leaves. Null,
        /// and any failure while inspecting the value, also report true so that callers do not
        /// traverse them.
        /// </summary>
        private static bool IsPrimitiveJsonProbeValueForPluginOverview(object value)
        {
            try
            {
                if (value == null) return true;
                var t = value.GetType();
                return t.IsPrimitive || value is string || value is decimal || value is DateTime || value is TimeSpan || t.IsEnum;
            }
            catch { return true; }
        }

        /// <summary>
        /// Appends the trimmed next hint after a single space. Once current exceeds 600 characters,
        /// further hints are dropped. Current can still overshoot the limit: 590 characters plus a
        /// 50-character hint gives 641, and every later merge then returns it unchanged.
        /// </summary>
        private static string MergeSimHubContextHintForPluginOverview(string current, string next)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(next)) return current ?? string.Empty;
                if (string.IsNullOrWhiteSpace(current)) return next.Trim();
                if (current.Length > 600) return current;
                return current + " " + next.Trim();
            }
            catch { return current ?? string.Empty; }
        }

        /// <summary>
        /// Returns the distinct, case-insensitively sorted effect labels for a channel, choosing
        /// which map stores to trust by scoring. sourceLabel stays empty whenever no candidate is
        /// selected, including on a missing file, a non-positive channel, or malformed JSON.
        /// </summary>
        private static List<string> ReadSimHubShakeItActiveEffectsForPluginOverview(string settingsPath, string device, int channel, string zoneId, string shaker, out string sourceLabel)
        {
            sourceLabel = string.Empty;
            var results = new List<string>();
            try
            {
                if (string.IsNullOrWhiteSpace(settingsPath) || !File.Exists(settingsPath) || channel <= 0) return results;

                var raw = ReadAllTextSharedForPluginOverview(settingsPath);
                if (string.IsNullOrWhiteSpace(raw)) return results;

                // JToken.Parse throws on malformed JSON. The outer catch then returns the
                // still-empty results.
                var root = JToken.Parse(raw);
                var candidates = new List<SimHubEffectMapCandidate>();
                CollectSimHubEffectMapCandidatesForPluginOverview(root, candidates);
                if (candidates.Count <= 0) return results;

                // Only choose a SimHub EffectToChannelsMapStore candidate when it looks like it belongs
                // to this EVLEREN device/zone/channel. SimHub may have several output stores, profiles,
                // presets, or plugin-specific settings objects; reporting the first non-zero one makes
                // the overview look broken for alternate strips/zones.
                var deviceKey = NormalizeSetupAssistantDeviceMatchKey(device);
                // OrderByDescending is a stable sort, so candidates with equal scores keep their
                // document order.
                var scoredCandidates = candidates
                    .Select(c => new { Candidate = c, Score = ScoreSimHubEffectMapCandidateForRoute(c, deviceKey, channel, zoneId, shaker) })
                    .OrderByDescending(c => c.Score)
                    .ToList();

                // bestScore can be negative, for example when every candidate is disabled and
                // carries the 10000-point penalty.
                var bestScore = scoredCandidates.Count > 0 ? scoredCandidates[0].Score : 0;
                var selectedCandidates = new List<SimHubEffectMapCandidate>();
                // Every candidate tied at the top positive score is merged. For example, two
                // stores each scoring 1012 both contribute labels.
                if (bestScore > 0)
                {
                    selectedCandidates = scoredCandidates
                        .Where(c => c.Score == bestScore)
                        .Select(c => c.Candidate)
                        .ToList();
                }
                else if (candidates.Count == 1 && candidates[0].IsEnabled)
                {
                    // Some older SimHub settings files have a single ShakeIt output candidate
                    // that does not explicitly expose a device context in the same property branch.
                    // In that case the one enabled map store is still the least risky fallback.
                    selectedCandidates.Add(candidates[0]);
                }
                else
                {
                    // IMPORTANT: never fall back to the first random EffectToChannelsMapStore in
                    // settings.json. That is what can make many MCP outputs report the same random
                    // SimHub label, e.g. Sidevibration on every active strip. If SimHub has multiple
                    // active maps and we cannot bind one to this EVLEREN device/channel/zone, return
                    // no labels rather than inventing a wrong one.
                    return results;
                }

                // The label is set before any effect labels are read, so it stays set even when
                // the chosen stores hold nothing for this channel.
                if (selectedCandidates.Count > 0) sourceLabel = "SimHub saved settings";

                foreach (var selectedCandidate in selectedCandidates)
                {
                    // List.Contains is case-sensitive here, so labels that differ only in case are
                    // both kept.
                    foreach (var label in ReadSimHubEffectMapLabelsForPluginOverview(selectedCandidate.Store, channel))
                        if (!results.Contains(label)) results.Add(label);
                }

                results.Sort(StringComparer.OrdinalIgnoreCase);
            }
            catch { }
            return results;
        }

        /// <summary>
        /// Scores how well a candidate's context names the device. deviceKey is expected to be
        /// normalized already. If the whole key appears in the context, the score is 1000 plus the
        /// key length, so "speakersrealtek" gives 1015. If the context sits inside the key and is
        /// longer than 4 characters, the score is 500 plus the context length. Otherwise each
        /// distinct token of three or more characters found in the context adds 5 points per
        /// character, capped at 80.
        /// </summary>
        private static int ScoreSimHubEffectMapCandidateForDevice(SimHubEffectMapCandidate candidate, string deviceKey)
        {
            try
            {
                if (candidate == null || string.IsNullOrWhiteSpace(deviceKey)) return 0;
                // The context goes through the same normalization as the device key: lowercase,
                // letters and digits only, and cut at a later "winmm" or "fallback".
                var candidateText = NormalizeSetupAssistantDeviceMatchKey(candidate.Context);
                if (string.IsNullOrWhiteSpace(candidateText)) return 0;
                if (candidateText.Contains(deviceKey)) return 1000 + deviceKey.Length;
                if (deviceKey.Contains(candidateText) && candidateText.Length > 4) return 500 + candidateText.Length;
                var tokens = SplitDeviceMatchTokensForPluginOverview(deviceKey);
                var score = 0;
                foreach (var token in tokens)
                {
                    if (token.Length < 3) continue;
                    if (candidateText.Contains(token)) score += Math.Min(80, token.Length * 5);
                }
                return score;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Builds one candidate from a store and the object that owns it. IsEnabled defaults to
        /// true when the owner has no such property. MaxChannels defaults to 0, which the route
        /// scorer treats as no limit.
        /// </summary>
        private static void AddSimHubEffectMapCandidateForPluginOverview(JObject owner, JObject store, List<SimHubEffectMapCandidate> candidates)
        {
            try
            {
                if (store == null || candidates == null) return;
                var candidate = new SimHubEffectMapCandidate
                {
                    Store = store,
                    Context = BuildSimHubEffectMapContextForPluginOverview(owner),
                    ChannelLabels = ReadSimHubChannelLabelsForPluginOverview(owner),
                    IsEnabled = ReadSimHubOptionalBooleanForPluginOverview(owner, "IsEnabled", true),
                    MaxChannels = ReadSimHubOptionalIntegerForPluginOverview(owner, "MaxChannels", 0)
                };
                // The candidate is added only when every field was built without an exception.
                candidates.Add(candidate);
            }
            catch { }
        }

        /// <summary>
        /// Combines the device score with penalties and a channel-label bonus. For example, a
        /// device match of 1020 on an enabled store whose label for the channel is "Seat bottom",
        /// with zone "SeatBottom", adds 4000 plus 910, giving 5930. The same store when disabled
        /// scores 1020 - 10000 + 4910 = -4070, so it can never be the positive best.
        /// </summary>
        private static int ScoreSimHubEffectMapCandidateForRoute(SimHubEffectMapCandidate candidate, string deviceKey, int channel, string zoneId, string shaker)
        {
            try
            {
                if (candidate == null) return 0;
                var score = ScoreSimHubEffectMapCandidateForDevice(candidate, deviceKey);
                if (!candidate.IsEnabled) score -= 10000;
                // A channel above a positive MaxChannels costs 2000 points, which cancels most of
                // a device match.
                if (candidate.MaxChannels > 0 && channel > candidate.MaxChannels) score -= 2000;

                string channelLabel;
                if (candidate.ChannelLabels != null && candidate.ChannelLabels.TryGetValue(channel, out channelLabel))
                {
                    var labelScore = ScoreSimHubChannelLabelForRouteForPluginOverview(channelLabel, zoneId, shaker);
                    // The flat 4000 bonus applies only when the label actually matches a route
                    // alias. This lets a channel-label match outrank device-name matches alone.
                    if (labelScore > 0) score += 4000 + labelScore;
                }

                return score;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Returns the best alias match for one channel label. An exact match scores 900, the label
        /// containing an alias of three or more characters scores 650, and an alias containing a
        /// label of four or more characters scores 500, each plus the matched length capped at 80.
        /// For example, "Front Left Pedal" against alias "front left" gives 650 + 9 = 659.
        /// </summary>
        private static int ScoreSimHubChannelLabelForRouteForPluginOverview(string channelLabel, string zoneId, string shaker)
        {
            try
            {
                var labelKey = NormalizeSetupAssistantDeviceMatchKey(channelLabel);
                if (string.IsNullOrWhiteSpace(labelKey)) return 0;

                var aliases = BuildSimHubRouteAliasesForPluginOverview(zoneId, shaker);
                var best = 0;
                foreach (var alias in aliases)
                {
                    var aliasKey = NormalizeSetupAssistantDeviceMatchKey(alias);
                    if (string.IsNullOrWhiteSpace(aliasKey)) continue;
                    // Both keys are already lowercase, so the ignore-case comparison only confirms
                    // plain equality.
                    if (string.Equals(labelKey, aliasKey, StringComparison.OrdinalIgnoreCase)) best = Math.Max(best, 900 + Math.Min(80, aliasKey.Length));
                    else if (aliasKey.Length >= 3 && labelKey.Contains(aliasKey)) best = Math.Max(best, 650 + Math.Min(80, aliasKey.Length));
                    else if (labelKey.Length >= 4 && aliasKey.Contains(labelKey)) best = Math.Max(best, 500 + Math.Min(80, labelKey.Length));
                }
                return best;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Builds route names to match against SimHub channel labels. The raw zone and shaker come
        /// first, followed by spelled-out and shorter forms chosen from their combined normalized
        /// key. For example, zone "4Corner-FL" normalizes to "4cornerfl" and adds "front left",
        /// "frontleft", "front" and "left".
        /// </summary>
        private static List<string> BuildSimHubRouteAliasesForPluginOverview(string zoneId, string shaker)
        {
            var aliases = new List<string>();
            try
            {
                AddSimHubRouteAliasForPluginOverview(aliases, zoneId);
                AddSimHubRouteAliasForPluginOverview(aliases, shaker);
                var key = NormalizeSetupAssistantDeviceMatchKey((zoneId ?? string.Empty) + " " + (shaker ?? string.Empty));

                if (key.Contains("brakepedal")) { AddSimHubRouteAliasForPluginOverview(aliases, "brake pedal"); AddSimHubRouteAliasForPluginOverview(aliases, "pedal brake"); AddSimHubRouteAliasForPluginOverview(aliases, "brake"); }
                if (key.Contains("throttlepedal")) { AddSimHubRouteAliasForPluginOverview(aliases, "throttle pedal"); AddSimHubRouteAliasForPluginOverview(aliases, "pedal throttle"); AddSimHubRouteAliasForPluginOverview(aliases, "throttle"); }
                if (key.Contains("clutchpedal")) { AddSimHubRouteAliasForPluginOverview(aliases, "clutch pedal"); AddSimHubRouteAliasForPluginOverview(aliases, "pedal clutch"); AddSimHubRouteAliasForPluginOverview(aliases, "clutch"); }
                if (key.Contains("pedalplate")) { AddSimHubRouteAliasForPluginOverview(aliases, "pedal plate"); AddSimHubRouteAliasForPluginOverview(aliases, "pedalplate"); }
                if (key.Contains("shifterhandbrake")) { AddSimHubRouteAliasForPluginOverview(aliases, "shifter handbrake"); AddSimHubRouteAliasForPluginOverview(aliases, "shifter/handbrake"); AddSimHubRouteAliasForPluginOverview(aliases, "shifter"); AddSimHubRouteAliasForPluginOverview(aliases, "handbrake"); }
                if (key.Contains("backrest")) { AddSimHubRouteAliasForPluginOverview(aliases, "backrest"); AddSimHubRouteAliasForPluginOverview(aliases, "back rest"); }
                if (key.Contains("seatbottom")) { AddSimHubRouteAliasForPluginOverview(aliases, "seat bottom"); AddSimHubRouteAliasForPluginOverview(aliases, "seatbottom"); AddSimHubRouteAliasForPluginOverview(aliases, "seat"); }
                if (key.Contains("frontleft") || key.Contains("4cornerfl")) { AddSimHubRouteAliasForPluginOverview(aliases, "front left"); AddSimHubRouteAliasForPluginOverview(aliases, "frontleft"); }
                if (key.Contains("frontright") || key.Contains("4cornerfr")) { AddSimHubRouteAliasForPluginOverview(aliases, "front right"); AddSimHubRouteAliasForPluginOverview(aliases, "frontright"); }
                if (key.Contains("rearleft") || key.Contains("4cornerrl")) { AddSimHubRouteAliasForPluginOverview(aliases, "rear left"); AddSimHubRouteAliasForPluginOverview(aliases, "rearleft"); }
                if (key.Contains("rearright") || key.Contains("4cornerrr")) { AddSimHubRouteAliasForPluginOverview(aliases, "rear right"); AddSimHubRouteAliasForPluginOverview(aliases, "rearright"); }
                if (key.Contains("front")) AddSimHubRouteAliasForPluginOverview(aliases, "front");
                // "back" also maps to "rear", so a backrest zone gets "rear" as an alias.
                if (key.Contains("rear") || key.Contains("back")) AddSimHubRouteAliasForPluginOverview(aliases, "rear");
                if (key.Contains("left")) AddSimHubRouteAliasForPluginOverview(aliases, "left");
                if (key.Contains("right")) AddSimHubRouteAliasForPluginOverview(aliases, "right");
            }
            catch { }
            return aliases;
        }

        /// <summary>
        /// Trims the alias, ignores it when empty, and skips it when an entry differing only in
        /// case is already present. This keeps the order in which aliases were first added.
        /// </summary>
        private static void AddSimHubRouteAliasForPluginOverview(List<string> aliases, string alias)
        {
            try
            {
                var text = (alias ?? string.Empty).Trim();
                if (text.Length <= 0) return;
                if (!aliases.Contains(text, StringComparer.OrdinalIgnoreCase)) aliases.Add(text);
            }
            catch { }
        }

        /// <summary>
        /// Gathers channel labels from GlobalChannelsSettings found directly on the owner, under
        /// ChannelSettings, and under ChannelsSettings, in that order. A later MapsStore overwrites
        /// an earlier label for the same channel.
        /// </summary>
        private static Dictionary<int, string> ReadSimHubChannelLabelsForPluginOverview(JObject owner)
        {
            var labels = new Dictionary<int, string>();
            try
            {
                if (owner == null) return labels;
                var globalSettingsTokens = new List<JToken>();
                if (owner["GlobalChannelsSettings"] != null) globalSettingsTokens.Add(owner["GlobalChannelsSettings"]);
                var channelSettings = owner["ChannelSettings"] as JObject;
                if (channelSettings != null && channelSettings["GlobalChannelsSettings"] != null) globalSettingsTokens.Add(channelSettings["GlobalChannelsSettings"]);
                var channelsSettings = owner["ChannelsSettings"] as JObject;
                if (channelsSettings != null && channelsSettings["GlobalChannelsSettings"] != null) globalSettingsTokens.Add(channelsSettings["GlobalChannelsSettings"]);

                foreach (var token in globalSettingsTokens)
                {
                    var mapStores = new List<string>();
                    CollectSimHubMapsStoreStringsForPluginOverview(token, mapStores, 0);
                    foreach (var store in mapStores) AddSimHubChannelLabelsFromMapsStoreForPluginOverview(store, labels);
                }
            }
            catch { }
            return labels;
        }

        /// <summary>
        /// Recursively collects string-valued MapsStore properties. Each
        /// object-to-property-to-value step adds two to depth, so the depth limit of 6 reaches
        /// about three object levels. The count check runs on entry, so at most 21 strings are
        /// gathered.
        /// </summary>
        private static void CollectSimHubMapsStoreStringsForPluginOverview(JToken token, List<string> mapsStores, int depth)
        {
            try
            {
                if (token == null || mapsStores == null || depth > 6 || mapsStores.Count > 20) return;
                var prop = token as JProperty;
                if (prop != null)
                {
                    // A matching MapsStore string is taken as it is and not descended into. A
                    // MapsStore that is not a string is searched like any other property value.
                    if (string.Equals(prop.Name, "MapsStore", StringComparison.OrdinalIgnoreCase) && prop.Value != null && prop.Value.Type == JTokenType.String)
                    {
                        mapsStores.Add(prop.Value.ToString());
                        return;
                    }
                    CollectSimHubMapsStoreStringsForPluginOverview(prop.Value, mapsStores, depth + 1);
                    return;
                }

                foreach (var child in token.Children()) CollectSimHubMapsStoreStringsForPluginOverview(child, mapsStores, depth + 1);
            }
            catch { }
        }

        /// <summary>
        /// Parses a MapsStore string in which entries are separated by '|' and fields by ';'. Field
        /// 0 is a zero-based index and field 3 is the label. For example, "0;a;b;Seat
        /// bottom|1;c;d;Backrest" maps channel 1 to "Seat bottom" and channel 2 to "Backrest".
        /// Entries with fewer than four fields, a non-integer index, or a blank label are skipped.
        /// </summary>
        private static void AddSimHubChannelLabelsFromMapsStoreForPluginOverview(string mapsStore, Dictionary<int, string> labels)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(mapsStore) || labels == null) return;
                foreach (var rawPart in mapsStore.Split('|'))
                {
                    var fields = (rawPart ?? string.Empty).Split(';');
                    int simHubZeroBased;
                    if (fields.Length >= 4 && int.TryParse(fields[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out simHubZeroBased))
                    {
                        var label = (fields[3] ?? string.Empty).Trim();
                        if (!string.IsNullOrWhiteSpace(label))
                        {
                            // AC.xx/EVLEREN channel is zero-based map index + 1.
                            var control = simHubZeroBased + 1;
                            // Only channels 1 to 16 are kept, so an index of -1 or 16 and above is
                            // dropped. A repeated index keeps the last label.
                            if (control >= 1 && control <= 16) labels[control] = label;
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Reads an optional boolean from a JSON object. A Boolean token is used directly, text
        /// such as "false" is parsed, and anything else or a missing property returns fallback.
        /// </summary>
        private static bool ReadSimHubOptionalBooleanForPluginOverview(JObject owner, string propertyName, bool fallback)
        {
            try
            {
                if (owner == null || string.IsNullOrWhiteSpace(propertyName)) return fallback;
                var token = owner[propertyName];
                if (token == null) return fallback;
                if (token.Type == JTokenType.Boolean) return token.Value<bool>();
                bool parsed;
                if (bool.TryParse(token.ToString(), out parsed)) return parsed;
            }
            catch { }
            return fallback;
        }

        /// <summary>
        /// The token's text must be a plain invariant integer, otherwise fallback is returned.
        /// </summary>
        private static int ReadSimHubOptionalIntegerForPluginOverview(JObject owner, string propertyName, int fallback)
        {
            try
            {
                if (owner == null || string.IsNullOrWhiteSpace(propertyName)) return fallback;
                var token = owner[propertyName];
                if (token == null) return fallback;
                int parsed;
                if (int.TryParse(token.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed)) return parsed;
            }
            catch { }
            return fallback;
        }

        /// <summary>
        /// Splits text into distinct runs of three or more lowercase ASCII letters or digits.
        /// Uppercase and other characters break runs, so callers pass lowercased keys.
        /// </summary>
        private static IEnumerable<string> SplitDeviceMatchTokensForPluginOverview(string key)
        {
            try
            {
                var tokens = Regex.Matches(key ?? string.Empty, "[a-z0-9]{3,}").Cast<Match>().Select(m => m.Value).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                return tokens;
            }
            catch { return new List<string>(); }
        }

        /// <summary>
        /// Walks the entire JSON tree depth-first with no depth limit. On every object it registers
        /// its own EffectToChannelsMapStore and the one under ChannelSettings, using the object as
        /// owner. Because recursion later visits ChannelSettings itself, that inner store can
        /// appear a second time with ChannelSettings as its owner and a narrower context.
        /// </summary>
        private static void CollectSimHubEffectMapCandidatesForPluginOverview(JToken token, List<SimHubEffectMapCandidate> candidates)
        {
            try
            {
                if (token == null || candidates == null) return;
                var obj = token as JObject;
                if (obj != null)
                {
                    var store = obj["EffectToChannelsMapStore"] as JObject;
                    if (store != null)
                    {
                        AddSimHubEffectMapCandidateForPluginOverview(obj, store, candidates);
                    }

                    var channelSettings = obj["ChannelSettings"] as JObject;
                    var channelStore = channelSettings != null ? channelSettings["EffectToChannelsMapStore"] as JObject : null;
                    if (channelStore != null && !object.ReferenceEquals(channelStore, store))
                    {
                        AddSimHubEffectMapCandidateForPluginOverview(obj, channelStore, candidates);
                    }
                }

                foreach (var child in token.Children()) CollectSimHubEffectMapCandidatesForPluginOverview(child, candidates);
            }
            catch { }
        }

        /// <summary>
        /// Builds the text used for device matching. Preferred identity properties come first as
        /// name/value pairs, followed by every property name and scalar value found to depth 6.
        /// Normalization later strips the joining spaces, so a contains-match can span adjacent
        /// words. Output is capped at 24000 characters.
        /// </summary>
        private static string BuildSimHubEffectMapContextForPluginOverview(JObject obj)
        {
            try
            {
                if (obj == null) return string.Empty;
                var values = new List<string>();
                AddPreferredSimHubContextValueForPluginOverview(obj, values, "Name");
                AddPreferredSimHubContextValueForPluginOverview(obj, values, "OutputId");
                AddPreferredSimHubContextValueForPluginOverview(obj, values, "OutputDeviceId");
                AddPreferredSimHubContextValueForPluginOverview(obj, values, "DeviceName");
                AddPreferredSimHubContextValueForPluginOverview(obj, values, "FriendlyName");
                AddPreferredSimHubContextValueForPluginOverview(obj, values, "DriverName");
                AddPreferredSimHubContextValueForPluginOverview(obj, values, "Id");
                CollectPrimitiveJsonValuesForPluginOverview(obj, values, 0);
                var text = string.Join(" ", values.Where(v => !string.IsNullOrWhiteSpace(v)).ToArray());
                if (text.Length > 24000) text = text.Substring(0, 24000);
                return text;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Adds the property name followed by its value only when the value is a string, integer,
        /// float or boolean. Objects, arrays and null tokens add nothing.
        /// </summary>
        private static void AddPreferredSimHubContextValueForPluginOverview(JObject obj, List<string> values, string propertyName)
        {
            try
            {
                if (obj == null || values == null || string.IsNullOrWhiteSpace(propertyName)) return;
                var token = obj[propertyName];
                if (token == null) return;
                if (token.Type == JTokenType.String || token.Type == JTokenType.Integer || token.Type == JTokenType.Float || token.Type == JTokenType.Boolean)
                {
                    values.Add(propertyName);
                    values.Add(token.ToString());
                }
            }
            catch { }
        }

        /// <summary>
        /// Adds each property name and then recurses into its value. Only string, integer, float
        /// and boolean values are added as text. The 400-entry limit is checked on entry, so the
        /// list can end slightly above it.
        /// </summary>
        private static void CollectPrimitiveJsonValuesForPluginOverview(JToken token, List<string> values, int depth)
        {
            try
            {
                if (token == null || values == null || depth > 6 || values.Count > 400) return;
                var prop = token as JProperty;
                if (prop != null)
                {
                    values.Add(prop.Name);
                    CollectPrimitiveJsonValuesForPluginOverview(prop.Value, values, depth + 1);
                    return;
                }

                if (token.Type == JTokenType.String || token.Type == JTokenType.Integer || token.Type == JTokenType.Float || token.Type == JTokenType.Boolean)
                {
                    values.Add(token.ToString());
                    return;
                }

                foreach (var child in token.Children()) CollectPrimitiveJsonValuesForPluginOverview(child, values, depth + 1);
            }
            catch { }
        }

        /// <summary>
        /// Builds a comparison key: lowercase text cut at the first "winmm" or "fallback" that is
        /// not at the very start, keeping only letters and digits. For example, "Speakers (Realtek)
        /// - WinMM fallback" becomes "speakersrealtek". When applied to candidate context,
        /// everything after such a word is lost.
        /// </summary>
        private static string NormalizeSetupAssistantDeviceMatchKey(string text)
        {
            try
            {
                var raw = (text ?? string.Empty).ToLowerInvariant();
                var winMmIndex = raw.IndexOf("winmm", StringComparison.OrdinalIgnoreCase);
                if (winMmIndex > 0) raw = raw.Substring(0, winMmIndex);
                var fallbackIndex = raw.IndexOf("fallback", StringComparison.OrdinalIgnoreCase);
                if (fallbackIndex > 0) raw = raw.Substring(0, fallbackIndex);

                var sb = new StringBuilder();
                foreach (var ch in raw)
                {
                    if (char.IsLetterOrDigit(ch)) sb.Append(ch);
                }
                return sb.ToString();
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Reads labels from the store at exactly ChannelSettings.EffectToChannelsMapStore under
        /// the root, with no candidate scoring. JObject.Parse throws when the root is not an
        /// object, which leaves the result empty.
        /// </summary>
        private static List<string> ReadSimHubSichannelsEffectsForPluginOverview(string path, int channel)
        {
            var results = new List<string>();
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path) || channel <= 0) return results;
                var text = File.ReadAllText(path);
                var root = JObject.Parse(text);
                var store = root.SelectToken("ChannelSettings.EffectToChannelsMapStore") as JObject;
                if (store == null) return results;
                results = ReadSimHubEffectMapLabelsForPluginOverview(store, channel);
            }
            catch { }
            return results;
        }
    }
}
