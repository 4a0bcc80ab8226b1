/*
 * Turns the rig's physical shaker mapping and SimHub channel settings into text for the user.
 * Routes are read from the latest completed mapping CSV, where the cached path field takes
 * precedence over a fresh lookup, and formatting helpers condense them into summaries grouped by
 * channel, by shaker or by device. A set of string-scanning helpers pulls objects, strings,
 * numbers and booleans out of SimHub JSON without a JSON library, and these feed the per-channel
 * label extraction. The sound-output guide builds "device > channel" route keys from mapping log
 * lines, orders each device's routes by channel number, flags channels that drive more than one
 * shaker and appends fixed SimHub setup steps. Most helpers catch every exception and return an
 * empty or default value, so callers get blank text rather than an error.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Globalization;
using System.Windows.Shell;
using System.IO;
using System.Reflection.Emit;
using System.Windows.Threading;
using System.Linq;
using System.Windows.Controls;


using EVLEREN.Core.Setup;

namespace EVLEREN.SetupAssistant
{
    public partial class MainWindow
    {
        /// <summary>
        /// Path of the newest finished mapping CSV. When it is set, both the route loader and the
        /// guide header use it instead of calling GetLatestCompletedMappingCsvPath.
        /// </summary>
        private string _latestCompletedMappingCsvPath;
        /// <summary>
        /// Analysis results keyed by SimHub profile path. GetAnalysisFromButton looks entries up
        /// using the path stored in a button's Tag.
        /// </summary>
        private readonly Dictionary<string, SimHubProfileAnalysisResult> _simHubProfileAnalysisResultsByPath;
        /// <summary>
        /// Resolves the analysis for a clicked button. The sender's Tag must hold a non-blank path
        /// string that is a key in the cache; a non-Button sender, a non-string Tag or an unknown
        /// path all yield null.
        /// </summary>
        private SimHubProfileAnalysisResult GetAnalysisFromButton(object sender)
        {
            var button = sender as Button;
            string path = button != null ? button.Tag as string : string.Empty;
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }
            SimHubProfileAnalysisResult analysis;
            if (_simHubProfileAnalysisResultsByPath.TryGetValue(path, out analysis))
            {
                return analysis;
            }
            return null;
        }

        /// <summary>
        /// Replaces each character that Path.GetInvalidFileNameChars reports as invalid with an
        /// underscore, so "Rig/1" becomes "Rig_1". Null becomes an empty string, and
        /// "SimHubProfile" is returned only if an exception occurs.
        /// </summary>
        private static string SanitizeFileName(string name)
        {
            try
            {
                char[] invalid = Path.GetInvalidFileNameChars();
                var sb = new StringBuilder();
                string text = name ?? string.Empty;
                for (int i = 0; i < text.Length; i++)
                {
                    char ch = text[i];
                    sb.Append(invalid.Contains(ch) ? '_' : ch);
                }
                text = sb.ToString();
                return text;
            }
            catch
            {
                return "SimHubProfile";
            }
        }

        /// <summary>
        /// Returns " ::: " plus the label stored for this channel. When the analysis, its label map
        /// or a non-blank label is missing, it returns an empty string, so callers can append the
        /// result to a channel name without checks.
        /// </summary>
        private static string FormatChannelLabelSuffix(SimHubProfileAnalysisResult analysis, int channel)
        {
            try
            {
                string label;
                if (analysis != null && analysis.ChannelLabels != null &&
                    analysis.ChannelLabels.TryGetValue(channel, out label) &&
                    !string.IsNullOrWhiteSpace(label))
                {
                    return " ::: " + label;
                }
            }
            catch
            {
            }
            return string.Empty;
        }

        /// <summary>
        /// Groups routes by channel in ascending order and lists the distinct shakers on each, e.g.
        /// "Mapped shakers: Ch 1: Pedals, Seat | Ch 2: Back".
        /// </summary>
        private static string BuildMappedShakersByChannelSummary(SimHubProfileAnalysisResult analysis)
        {
            try
            {
                if (analysis == null || analysis.PhysicalRoutes == null || analysis.PhysicalRoutes.Count <= 0)
                {
                    return string.Empty;
                }
                var parts = new List<string>();
                // Routes with channel 0, the value ParsePhysicalMapChannel uses for "All", are
                // left out of this per-channel summary, as are null routes.
                foreach (var grp in analysis.PhysicalRoutes.Where(r => r != null && r.Channel > 0).GroupBy(r => r.Channel).OrderBy(g => g.Key))
                {
                    var uniqueShakers = FormatPhysicalShakerNames(grp.ToList());
                    // A channel whose routes carry no shaker names adds no part. If no parts
                    // remain, the whole result is empty rather than a bare prefix.
                    if (!string.IsNullOrWhiteSpace(uniqueShakers))
                    {
                        parts.Add("Ch " + grp.Key.ToString(CultureInfo.InvariantCulture) + ": " + uniqueShakers);
                    }
                }
                return parts.Count > 0 ? "Mapped shakers: " + string.Join(" | ", parts.ToArray()) : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Shaker names are trimmed, then deduplicated and sorted ignoring case. Distinct keeps the
        /// first spelling it sees, so " Seat " followed by "seat" yields "Seat".
        /// </summary>
        private static string FormatPhysicalShakerNames(List<PhysicalMapRoute> routes)
        {
            try
            {
                if (routes == null || routes.Count <= 0)
                {
                    return string.Empty;
                }

                return string.Join(", ", routes
                    .Where(r => r != null && !string.IsNullOrWhiteSpace(r.Shaker))
                    .Select(r => r.Shaker.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(s => s, StringComparer.OrdinalIgnoreCase)
                    .ToArray());
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Device names go through CompactDeviceName before deduplication, so two long names that
        /// share their first 39 characters collapse into one entry.
        /// </summary>
        private static string FormatPhysicalDevices(List<PhysicalMapRoute> routes)
        {
            try
            {
                if (routes == null || routes.Count <= 0)
                {
                    return string.Empty;
                }

                return string.Join(", ", routes
                    .Where(r => r != null && !string.IsNullOrWhiteSpace(r.Device))
                    .Select(r => CompactDeviceName(r.Device))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(s => s, StringComparer.OrdinalIgnoreCase)
                    .ToArray());
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Reads routes from the latest completed mapping CSV. A missing path, a missing file or
        /// any read error gives an empty list (or the rows read so far) rather than an exception.
        /// </summary>
        private List<PhysicalMapRoute> LoadLatestPhysicalMapRoutes()
        {
            var routes = new List<PhysicalMapRoute>();
            try
            {
                string latest = !string.IsNullOrWhiteSpace(_latestCompletedMappingCsvPath)
                    ? _latestCompletedMappingCsvPath
                    : GetLatestCompletedMappingCsvPath();

                if (string.IsNullOrWhiteSpace(latest) || !File.Exists(latest))
                {
                    return routes;
                }

                string[] lines = File.ReadAllLines(latest);
                // Starts at 1 to skip the header row. Column 1 is the device, column 2 the channel
                // and column 3 the shaker; rows with fewer than four fields are dropped.
                for (int i = 1; i < lines.Length; i++)
                {
                    var fields = RigSetupMappingCsv.ParseCsvLine(lines[i]);
                    if (fields.Count < 4)
                    {
                        continue;
                    }

                    int channel = ParsePhysicalMapChannel(fields[2]);
                    // Rows whose channel text cannot be read, which comes back as -1, or which
                    // parses to a negative number are skipped. "All" arrives as 0 and is kept.
                    if (channel < 0)
                    {
                        continue;
                    }

                    routes.Add(new PhysicalMapRoute
                    {
                        Device = fields[1] ?? string.Empty,
                        Channel = channel,
                        Shaker = fields[3] ?? string.Empty
                    });
                }
            }
            catch
            {
            }
            return routes;
        }

        /// <summary>
        /// Turns channel text into a number: "All" in any case gives 0, "Ch3" or "Ch 3" gives 3, a
        /// bare "5" gives 5, and anything else gives -1.
        /// </summary>
        private static int ParsePhysicalMapChannel(string channelText)
        {
            try
            {
                string text = (channelText ?? string.Empty).Trim();
                if (string.Equals(text, "All", StringComparison.OrdinalIgnoreCase))
                {
                    return 0;
                }
                if (text.StartsWith("Ch", StringComparison.OrdinalIgnoreCase))
                {
                    // The "Ch" prefix is cut whether or not a space follows it. If the rest is not
                    // a number, the TryParse further down runs on the same stripped text and also
                    // fails, giving -1.
                    text = text.Substring(2).Trim();
                    int channel;
                    if (int.TryParse(text, out channel))
                    {
                        return channel;
                    }
                }

                int parsed;
                if (int.TryParse(text, out parsed))
                {
                    return parsed;
                }
            }
            catch
            {
            }
            return -1;
        }

        /// <summary>
        /// Lists each distinct device/shaker pair once, ordered by shaker and then by device. Each
        /// pair is written as "Seat [Device]", or just "Seat" when the device is blank.
        /// </summary>
        private static string FormatPhysicalRoutes(List<PhysicalMapRoute> routes)
        {
            try
            {
                if (routes == null || routes.Count <= 0)
                {
                    return string.Empty;
                }

                var parts = new List<string>();
                foreach (var grp in routes
                    .Where(r => r != null)
                    .GroupBy(r => (r.Device ?? string.Empty).Trim() + "|" + (r.Shaker ?? string.Empty).Trim())
                    .OrderBy(g => g.First().Shaker, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(g => g.First().Device, StringComparer.OrdinalIgnoreCase))
                {
                    // The text comes from the first route in each group, so that route's untrimmed
                    // shaker spelling is what gets shown.
                    var first = grp.First();
                    string shaker = first.Shaker ?? string.Empty;
                    string device = CompactDeviceName(first.Device);
                    if (string.IsNullOrWhiteSpace(device))
                    {
                        parts.Add(shaker);
                    }
                    else
                    {
                        parts.Add(shaker + " [" + device + "]");
                    }
                }
                return string.Join(", ", parts.Where(p => !string.IsNullOrWhiteSpace(p)).ToArray());
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Keeps names of up to 42 characters. Longer ones are cut to 39 characters plus "...", so
        /// a 50-character name becomes exactly 42 characters.
        /// </summary>
        private static string CompactDeviceName(string device)
        {
            try
            {
                string d = (device ?? string.Empty).Trim();
                if (d.Length <= 42)
                {
                    return d;
                }
                return d.Substring(0, 39) + "...";
            }
            catch
            {
                return device ?? string.Empty;
            }
        }


        /// <summary>
        /// Reads per-channel labels from SimHub channel settings JSON. It takes the
        /// GlobalChannelsSettings object, then its "Custom" profile, or failing that the first
        /// profile the dictionary enumerates, and then that profile's MapsStore string.
        /// </summary>
        private static Dictionary<int, string> ExtractSimHubChannelLabels(string channelSettings)
        {
            var labels = new Dictionary<int, string>();
            try
            {
                string global = ExtractJsonObjectProperty(channelSettings, "GlobalChannelsSettings");
                var profiles = ParseTopLevelJsonObjects(global);
                string profileObject;
                if (!profiles.TryGetValue("Custom", out profileObject))
                {
                    foreach (var kvp in profiles)
                    {
                        profileObject = kvp.Value;
                        break;
                    }
                }

                string mapsStore = ExtractJsonStringProperty(profileObject, "MapsStore");
                foreach (var entry in SimHubProfileText.ParseSimHubMapsStore(mapsStore))
                {
                    // Map-store indexes are zero-based, so index 0 becomes channel 1. Only
                    // channels 1 to 8 are kept, and a later entry for the same channel overwrites
                    // an earlier one.
                    int channel = entry.ChannelIndex + 1;
                    if (channel >= 1 && channel <= 8)
                    {
                        labels[channel] = entry.Label ?? string.Empty;
                    }
                }
            }
            catch
            {
            }
            return labels;
        }


        /// <summary>
        /// Returns the object text, braces included, for the first case-insensitive match of the
        /// quoted property name anywhere in the text, nested levels included. Otherwise it returns
        /// an empty string.
        /// </summary>
        private static string ExtractJsonObjectProperty(string json, string propertyName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(json) || string.IsNullOrWhiteSpace(propertyName))
                {
                    return string.Empty;
                }

                string token = "\"" + propertyName + "\"";
                int propIndex = json.IndexOf(token, StringComparison.OrdinalIgnoreCase);
                if (propIndex < 0)
                {
                    return string.Empty;
                }

                int colonIndex = json.IndexOf(':', propIndex + token.Length);
                if (colonIndex < 0)
                {
                    return string.Empty;
                }

                int openIndex = json.IndexOf('{', colonIndex + 1);
                if (openIndex < 0)
                {
                    return string.Empty;
                }

                // FindMatchingJsonBrace returns -1 when the braces never balance, and the check
                // below turns that into an empty result.
                int closeIndex = FindMatchingJsonBrace(json, openIndex);
                if (closeIndex <= openIndex)
                {
                    return string.Empty;
                }

                return json.Substring(openIndex, closeIndex - openIndex + 1);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Scans from an opening brace and returns the index of the brace that brings depth back to
        /// zero, or -1 if the text ends first. Braces inside string literals are ignored, and a
        /// backslash inside a string skips the next character, so an escaped quote does not end the
        /// string.
        /// </summary>
        private static int FindMatchingJsonBrace(string text, int openIndex)
        {
            int depth = 0;
            bool inString = false;
            bool escape = false;

            // The scan begins at openIndex itself, so the '{' there raises depth to 1 and its
            // matching '}' brings it back to 0.
            for (int i = openIndex; i < (text ?? string.Empty).Length; i++)
            {
                char ch = text[i];

                if (escape)
                {
                    escape = false;
                    continue;
                }

                if (ch == '\\' && inString)
                {
                    escape = true;
                    continue;
                }

                if (ch == '"')
                {
                    inString = !inString;
                    continue;
                }

                if (inString)
                {
                    continue;
                }

                if (ch == '{') depth++;
                else if (ch == '}')
                {
                    depth--;
                    if (depth == 0)
                    {
                        return i;
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// Parses the direct members of an object text into a case-insensitive map from key to that
        /// member's object text. For example, {"Custom":{...},"Other":{...}} gives two entries;
        /// members whose value is not an object are skipped.
        /// </summary>
        private static Dictionary<string, string> ParseTopLevelJsonObjects(string objectText)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string text = objectText ?? string.Empty;
                int i = 0;
                while (i < text.Length)
                {
                    while (i < text.Length && text[i] != '"') i++;
                    if (i >= text.Length) break;

                    int keyStart = i + 1;
                    int keyEnd = FindJsonStringEnd(text, keyStart);
                    if (keyEnd < keyStart)
                    {
                        break;
                    }

                    string key = JsonUnescape(text.Substring(keyStart, keyEnd - keyStart));
                    i = keyEnd + 1;
                    while (i < text.Length && text[i] != ':') i++;
                    if (i >= text.Length) break;
                    i++;
                    while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
                    // A non-object value is skipped up to the next comma, so the next loop pass
                    // starts looking for the following key.
                    if (i >= text.Length || text[i] != '{')
                    {
                        while (i < text.Length && text[i] != ',') i++;
                        continue;
                    }

                    int openIndex = i;
                    int closeIndex = FindMatchingJsonBrace(text, openIndex);
                    if (closeIndex <= openIndex)
                    {
                        break;
                    }

                    // A repeated key keeps the last object seen. Resuming after the closing brace
                    // stops the scan from reading nested keys as top-level members.
                    result[key] = text.Substring(openIndex, closeIndex - openIndex + 1);
                    i = closeIndex + 1;
                }
            }
            catch
            {
            }
            return result;
        }

        /// <summary>
        /// Returns the index of the closing quote of a string whose content begins at start,
        /// stepping over backslash-escaped characters. Returns -1 if no closing quote is found.
        /// </summary>
        private static int FindJsonStringEnd(string text, int start)
        {
            bool escape = false;
            for (int i = start; i < (text ?? string.Empty).Length; i++)
            {
                char ch = text[i];
                if (escape)
                {
                    escape = false;
                    continue;
                }
                if (ch == '\\')
                {
                    escape = true;
                    continue;
                }
                if (ch == '"')
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Matches "name": "value" ignoring case and returns the unescaped value. The capture
        /// accepts escaped characters, so the value does not stop at an escaped quote.
        /// </summary>
        private static string ExtractJsonStringProperty(string json, string propertyName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(json) || string.IsNullOrWhiteSpace(propertyName))
                {
                    return string.Empty;
                }

                string pattern = "\\\"" + System.Text.RegularExpressions.Regex.Escape(propertyName) + "\\\"\\s*:\\s*\\\"((?:\\\\.|[^\\\"])*)\\\"";
                var match = System.Text.RegularExpressions.Regex.Match(json, pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);
                return match.Success ? JsonUnescape(match.Groups[1].Value) : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns the raw number text after the property, for example "-12.5" (an optional minus,
        /// digits and an optional fraction). Null JSON is treated as empty.
        /// </summary>
        private static string ExtractJsonNumberProperty(string json, string propertyName)
        {
            try
            {
                string pattern = "\\\"" + System.Text.RegularExpressions.Regex.Escape(propertyName) + "\\\"\\s*:\\s*(-?\\d+(?:\\.\\d+)?)";
                var match = System.Text.RegularExpressions.Regex.Match(json ?? string.Empty, pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);
                return match.Success ? match.Groups[1].Value : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns "true" or "false" exactly as written in the text. Because matching ignores case,
        /// "True" comes back with its capital letter.
        /// </summary>
        private static string ExtractJsonBoolProperty(string json, string propertyName)
        {
            try
            {
                string pattern = "\\\"" + System.Text.RegularExpressions.Regex.Escape(propertyName) + "\\\"\\s*:\\s*(true|false)";
                var match = System.Text.RegularExpressions.Regex.Match(json ?? string.Empty, pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);
                return match.Success ? match.Groups[1].Value : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string JsonUnescape(string text)
        {
            try
            {
                return System.Text.RegularExpressions.Regex.Unescape((text ?? string.Empty).Replace("\\/", "/"));
            }
            catch
            {
                return text ?? string.Empty;
            }
        }
        /// <summary>
        /// Builds the SimHub helper text from mapping log lines: a per-device map of channels and
        /// shakers, notes on shared channels and fixed setup steps. Returns an empty string when no
        /// line parses.
        /// </summary>
        private string BuildSimHubSoundOutputGuide()
        {
            try
            {
                List<string> lines = BuildMappingLogLines();
                if (lines.Count <= 0)
                {
                    return string.Empty;
                }

                // routeOrder and deviceOrder keep first-seen order for the output, while the two
                // dictionaries collect shakers per route and routes per device, both ignoring
                // case.
                var routeOrder = new List<string>();
                var routeZones = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                var deviceOrder = new List<string>();
                var routesByDevice = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

                foreach (var raw in lines)
                {
                    string device;
                    int channel;
                    string shaker;
                    if (!TryParseMappingLine(raw, out device, out channel, out shaker))
                    {
                        continue;
                    }

                    // Route keys look like "Amp A > Ch 2", or "Amp A > All" for channel 0 or
                    // below. ExtractChannelTextFromRoute later splits them back apart on " > ".
                    string route = device + " > " + (channel <= 0 ? "All" : ("Ch " + channel.ToString(CultureInfo.InvariantCulture)));
                    if (!routeZones.ContainsKey(route))
                    {
                        routeZones[route] = new List<string>();
                        routeOrder.Add(route);
                    }
                    // Shaker deduplication here is case-sensitive, unlike the case-insensitive
                    // route and device keys.
                    if (!routeZones[route].Contains(shaker))
                    {
                        routeZones[route].Add(shaker);
                    }

                    if (!routesByDevice.ContainsKey(device))
                    {
                        routesByDevice[device] = new List<string>();
                        deviceOrder.Add(device);
                    }
                    if (!routesByDevice[device].Contains(route))
                    {
                        routesByDevice[device].Add(route);
                    }
                }

                // Every line may fail to parse even when the log is non-empty, so this second
                // check is needed before any header is written.
                if (routeOrder.Count <= 0)
                {
                    return string.Empty;
                }

                var output = new List<string>();
                output.Add("EVLEREN Setup Assistant ::: SimHub Helper");
                output.Add("Generated: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                string latest = !string.IsNullOrWhiteSpace(_latestCompletedMappingCsvPath) ? _latestCompletedMappingCsvPath : GetLatestCompletedMappingCsvPath();
                if (!string.IsNullOrWhiteSpace(latest))
                {
                    output.Add("Mapping CSV: " + Path.GetFileName(latest));
                }
                output.Add(string.Empty);
                output.Add("Physical shaker map");
                output.Add("--------------------");
                foreach (var dev in deviceOrder)
                {
                    output.Add("Output device: " + dev);
                    var devRoutes = routesByDevice[dev];
                    // Sorting by channel number puts "All" (0) first and "Ch 2" before "Ch 10",
                    // which plain text order would reverse. These sorts modify the lists stored in
                    // the dictionaries.
                    devRoutes.Sort(CompareRouteChannelText);
                    foreach (var route in devRoutes)
                    {
                        var zones = routeZones[route];
                        zones.Sort(StringComparer.OrdinalIgnoreCase);
                        string channelText = ExtractChannelTextFromRoute(route);
                        output.Add("- " + channelText + ": " + string.Join(", ", zones.ToArray()));
                    }
                    output.Add(string.Empty);
                }

                // Warnings are gathered after the per-device loop, so each route's shaker list is
                // already sorted when it is listed.
                var warnings = BuildSharedChannelWarnings(routeOrder, routeZones);
                if (warnings.Count > 0)
                {
                    output.Add("Shared-channel notes");
                    output.Add("--------------------");
                    foreach (var warning in warnings)
                    {
                        output.Add("- " + warning);
                    }
                    output.Add(string.Empty);
                }

                output.Add("SimHub Helper ::: Sound Output setup");
                output.Add("-------------------------");
                output.Add("1. Generate a profile here.");
                output.Add("2. Open SimHub.");
                output.Add("3. Go to ShakeIt Bass Shakers > Effects Profile > Profiles Manager > Import profile.");
                output.Add("4. Select the standard EVLEREN effects profile from Documents\\SimHub by default.");
                output.Add("5. Go to ShakeIt Bass Shakers > Sound Output > add/enable the matching output device listed above.");
                output.Add("6. Select Custom channel map > Import > choose the matching EVLEREN .sichannels profile from Documents\\SimHub\\EVLEREN.");
                output.Add("7. Repeat steps 5 to 6 if you have multiple output devices.");
                output.Add("8. Go to EVLEREN > right-click the GUI to verify mapping/routing to your physical shakers.");
                output.Add(string.Empty);
                output.Add("Front/rear default: generated profiles target only the lanes implied by your mapped shakers. If your rig has four corners, use the generated profile as a baseline and switch supported EVLEREN spatialization rows to FL/FR/RL/RR in SimHub.");
                output.Add(string.Empty);
                output.Add("Important: if multiple shakers share one physical amp channel, SimHub cannot separate them. Any effect routed to that channel will be felt on all shakers wired to it.");

                return string.Join(Environment.NewLine, output.ToArray());
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns the part after the first " &gt; ", for example "Ch 2" from "Amp A &gt; Ch 2", or
        /// "Channel" when there is no separator.
        /// </summary>
        private static string ExtractChannelTextFromRoute(string route)
        {
            try
            {
                string[] parts = (route ?? string.Empty).Split(new string[] { " > " }, StringSplitOptions.None);
                if (parts.Length >= 2)
                {
                    return parts[1].Trim();
                }
            }
            catch
            {
            }
            return "Channel";
        }

        /// <summary>
        /// Orders routes by the channel value from ParseChannelSortValue. For equal values it falls
        /// back to a case-insensitive comparison of the whole route text, so two "All" routes are
        /// ordered by device name.
        /// </summary>
        private static int CompareRouteChannelText(string a, string b)
        {
            try
            {
                int ca = ParseChannelSortValue(ExtractChannelTextFromRoute(a));
                int cb = ParseChannelSortValue(ExtractChannelTextFromRoute(b));
                int cmp = ca.CompareTo(cb);
                if (cmp != 0) return cmp;
            }
            catch
            {
            }
            return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// "All" gives 0 and "Ch N" gives N. Text without the "Ch " prefix and its space, or with a
        /// non-numeric remainder, gives 999 so that it sorts late.
        /// </summary>
        private static int ParseChannelSortValue(string channelText)
        {
            try
            {
                string text = (channelText ?? string.Empty).Trim();
                if (string.Equals(text, "All", StringComparison.OrdinalIgnoreCase))
                {
                    return 0;
                }
                if (text.StartsWith("Ch ", StringComparison.OrdinalIgnoreCase))
                {
                    int value;
                    if (int.TryParse(text.Substring(3).Trim(), out value))
                    {
                        return value;
                    }
                }
            }
            catch
            {
            }
            return 999;
        }

        /// <summary>
        /// Produces one note per route that drives more than one shaker, in first-seen route order,
        /// e.g. "Amp A &gt; Ch 1 drives Pedals, Seat. ...". The shaker lists are sorted in place.
        /// </summary>
        private static List<string> BuildSharedChannelWarnings(List<string> routeOrder, Dictionary<string, List<string>> routeZones)
        {
            var warnings = new List<string>();
            try
            {
                foreach (var route in routeOrder)
                {
                    List<string> zones;
                    if (routeZones.TryGetValue(route, out zones) && zones.Count > 1)
                    {
                        zones.Sort(StringComparer.OrdinalIgnoreCase);
                        warnings.Add(route + " drives " + string.Join(", ", zones.ToArray()) + ". Anything assigned to this channel will be felt on all of them.");
                    }
                }
            }
            catch
            {
            }
            return warnings;
        }
    }
}
