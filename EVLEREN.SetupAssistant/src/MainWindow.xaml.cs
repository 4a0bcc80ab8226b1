/*
 * Builds hover hints and route labels for rig shaker zones from cached SimHub profile analysis
 * results, and drives the text shown on the pulse visual panel. Analyses are cached in a
 * dictionary keyed by profile path, with a separate ordered path list and a latest path that is
 * checked first. Device names from analyses, routes and mapping files are compared through a key
 * made only of lowercase ASCII letters and digits. The panel's device line comes from the mapping
 * log lines, or from the latest completed mapping CSV when those yield nothing. Every pulse start
 * records its route text so the idle panel can show it once the pulse ends. A guided-mapping timer
 * repeats the current target pulse every 1100 ms until guided mapping stops, and the window's
 * load, close and Escape handlers run here too.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using EVLEREN.Core;
using EVLEREN.SetupAssistant.Audio;
using EVLEREN.Core.Setup;

namespace EVLEREN.SetupAssistant
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds the tooltip text: the zone name, a blank line, a hint to use the Map wizard, and
        /// then a bullet list of typical effects when the zone has any. For "Brake Pedal", the key
        /// "brakepedal" adds "- Brake Feel", "- ABS/Lock" and "- Gearbox - Shifts". If anything
        /// throws, only the zone name is returned.
        /// </summary>
        private string BuildUnmappedRigZoneHoverHint(string zone)
        {
            try
            {
                var lines = new List<string>();
                lines.Add(zone ?? string.Empty);
                lines.Add(string.Empty);
                lines.Add("Use the Map wizard to assign this shaker to an output device and channel.");

                // An empty list leaves out the whole "Usually useful for:" block, not just the
                // bullets.
                var effects = GetCanonicalPreviewEffectsForZone(zone);
                if (effects.Count > 0)
                {
                    lines.Add(string.Empty);
                    lines.Add("Usually useful for:");
                    foreach (var effect in effects)
                        lines.Add("- " + effect);
                }

                return string.Join(Environment.NewLine, lines.Where(l => l != null).ToArray());
            }
            catch
            {
                return zone ?? string.Empty;
            }
        }

        /// <summary>
        /// Maps a zone name to a fixed list of suggested effects. Only the first branch that
        /// matches applies, so the order of the checks matters. "Seat Backrest" hits the backrest
        /// branch before the seat branch, and "Shifter/Handbrake" is tested before "pedalplate". A
        /// null, empty or unmatched zone returns an empty list, and so does any exception.
        /// </summary>
        private static List<string> GetCanonicalPreviewEffectsForZone(string zone)
        {
            var values = new List<string>();
            try
            {
                // Two forms of the name are tested: z is only trimmed and lowercased, while n
                // keeps only letters and digits. For "Front-Left", z is "front-left" and n is
                // "frontleft". That name matches the last branch through z.Contains("front").
                var z = (zone ?? string.Empty).Trim().ToLowerInvariant();
                var n = NormalizeDeviceMatchKey(z);

                if (n.Contains("brakepedal"))
                {
                    values.Add("Brake Feel");
                    values.Add("ABS/Lock");
                    values.Add("Gearbox - Shifts");
                }
                else if (n.Contains("throttlepedal"))
                {
                    values.Add("Engine");
                    values.Add("Drivetrain");
                    values.Add("Engine & Tyres");
                }
                else if (n.Contains("clutchpedal"))
                {
                    values.Add("Clutch Engagement");
                    values.Add("Clutch Freewheel");
                    values.Add("Gearbox - Shifts");
                }
                else if (n.Contains("shifterhandbrake"))
                {
                    values.Add("Gearbox - Shifts");
                    values.Add("Drivetrain");
                    values.Add("Brake Feel");
                }
                else if (n.Contains("pedalplate"))
                {
                    values.Add("Road Feel");
                    values.Add("Brake Feel");
                    values.Add("ABS/Lock");
                    values.Add("Suspension Vibration");
                }
                else if (n.Contains("backrest"))
                {
                    values.Add("Suspension Vibration");
                    values.Add("Suspension Impacts");
                    values.Add("Engine & Tyres");
                    values.Add("Chassis Load");
                }
                else if (n.Contains("seatbottom") || z.Contains("seat"))
                {
                    values.Add("Suspension Vibration");
                    values.Add("Suspension Impacts");
                    values.Add("Road Feel");
                    values.Add("Engine & Tyres");
                }
                else if (n.Contains("4corner") || z.Contains("front") || z.Contains("rear"))
                {
                    values.Add("Suspension Vibration");
                    values.Add("Suspension Impacts");
                    values.Add("Road Feel");
                    values.Add("Tyre Scrub");
                }
            }
            catch
            {
            }

            return values;
        }

        /// <summary>
        /// Lists the effects that a profile routes to the given channel, sorted by effect group,
        /// then sort order, then effect name. Each label is "Effect ::: Spatialization (level%)".
        /// For example, Road Feel with spatialization Left at level 60 gives "Road Feel ::: Left
        /// (60%)". A null analysis or a channel of 0 or less returns an empty list. If an exception
        /// occurs, the labels gathered so far are returned.
        /// </summary>
        private static List<string> BuildProfileHoverRouteLabelsForChannel(SimHubProfileAnalysisResult analysis, int channel)
        {
            var labels = new List<string>();
            try
            {
                if (analysis == null || channel <= 0)
                    return labels;

                // A null RoutingRows counts as no rows. Only rows that carry channel data and
                // include this channel are kept.
                var rows = (analysis.RoutingRows ?? new List<SimHubProfileMatrixRow>())
                    .Where(r => r != null && r.HasChannelData && r.HasChannel(channel))
                    .OrderBy(r => r.EffectGroup ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(r => r.SortOrder)
                    .ThenBy(r => r.Effect ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                foreach (var row in rows)
                {
                    var effect = (row.Effect ?? string.Empty).Trim();
                    var spatial = (row.Spatialization ?? string.Empty).Trim();
                    // Rows without an effect name add no label, even when they have a
                    // spatialization.
                    if (string.IsNullOrWhiteSpace(effect))
                        continue;

                    var label = effect;
                    if (!string.IsNullOrWhiteSpace(spatial))
                        label = label + " ::: " + spatial;

                    var level = row.LevelForChannel(channel);
                    // The percentage is shown only for levels above 0 other than exactly 100. A
                    // level of 100 prints no suffix.
                    if (level > 0 && level != 100)
                        label = label + " (" + level.ToString(CultureInfo.InvariantCulture) + "%)";

                    // Several rows can produce the same text, so duplicates are dropped while the
                    // first position is kept.
                    if (!labels.Contains(label))
                        labels.Add(label);
                }

                // When no row gives a label, the active route IDs for the channel are used
                // instead. The same blank filtering and de-duplication apply to them.
                if (labels.Count <= 0)
                {
                    foreach (var routeId in analysis.ActiveRoutesForChannel(channel) ?? new List<string>())
                    {
                        var label = (routeId ?? string.Empty).Trim();
                        if (string.IsNullOrWhiteSpace(label))
                            continue;

                        if (!labels.Contains(label))
                            labels.Add(label);
                    }
                }
            }
            catch
            {
            }

            return labels;
        }

        /// <summary>
        /// Returns the analysis stored for _latestSimHubProfilePath. Failing that, it returns the
        /// one stored for the last path in _simHubProfileAnalysisPathOrder. Otherwise it returns
        /// null. If the last path has no stored result, earlier paths are not tried.
        /// </summary>
        private SimHubProfileAnalysisResult GetLatestProfileAnalysisResult()
        {
            try
            {
                SimHubProfileAnalysisResult analysis;
                if (!string.IsNullOrWhiteSpace(_latestSimHubProfilePath) &&
                    _simHubProfileAnalysisResultsByPath.TryGetValue(_latestSimHubProfilePath, out analysis) &&
                    analysis != null)
                    return analysis;

                if (_simHubProfileAnalysisPathOrder.Count > 0)
                {
                    var path = _simHubProfileAnalysisPathOrder[_simHubProfileAnalysisPathOrder.Count - 1];
                    if (_simHubProfileAnalysisResultsByPath.TryGetValue(path, out analysis) && analysis != null)
                        return analysis;
                }
            }
            catch
            {
            }

            return null;
        }

        private SimHubProfileAnalysisResult GetBestProfileAnalysisResultForRoute(PhysicalMapRoute route)
        {
            try
            {
                if (route == null)
                    return GetLatestProfileAnalysisResult();

                // Gathers every cached analysis in path order. The latest analysis is appended at
                // the end only if it is not already in the list, so each analysis is considered
                // once.
                var analyses = new List<SimHubProfileAnalysisResult>();

                foreach (var path in _simHubProfileAnalysisPathOrder)
                {
                    SimHubProfileAnalysisResult analysis;
                    if (!string.IsNullOrWhiteSpace(path) &&
                        _simHubProfileAnalysisResultsByPath.TryGetValue(path, out analysis) &&
                        analysis != null)
                        analyses.Add(analysis);
                }

                SimHubProfileAnalysisResult latest;
                if (!string.IsNullOrWhiteSpace(_latestSimHubProfilePath) &&
                    _simHubProfileAnalysisResultsByPath.TryGetValue(_latestSimHubProfilePath, out latest) &&
                    latest != null && !analyses.Contains(latest))
                    analyses.Add(latest);

                // Among the analyses that match the route's device, the first one that yields
                // labels for the route's channel wins. Failing that, the last matching one in the
                // gathered order is returned.
                var sameDevice = analyses.Where(a => a != null && AnalysisMatchesPhysicalDevice(a, route.Device)).ToList();
                // The label check includes the fallback to active route IDs, so an analysis with
                // only an active route on the channel still counts.
                var withChannel = sameDevice.FirstOrDefault(a => BuildProfileHoverRouteLabelsForChannel(a, route.Channel).Count > 0);
                if (withChannel != null)
                    return withChannel;

                // The route's device matched at least one analysis here, but none of them has
                // anything for this channel.
                if (sameDevice.Count > 0)
                    return sameDevice[sameDevice.Count - 1];

                // With only one mapped physical device, the latest profile is usually the correct source.
                if (LoadLatestPhysicalMapRoutes()
                        .Where(r => r != null && !string.IsNullOrWhiteSpace(r.Device))
                        .Select(r => NormalizeDeviceMatchKey(r.Device))
                        .Where(k => !string.IsNullOrWhiteSpace(k))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList()
                        .Count <= 1)
                    return GetLatestProfileAnalysisResult();
            }
            catch
            {
            }

            // Returns null when no analysis matches the device and the mapped routes span two or
            // more distinct devices, or when something throws.
            return null;
        }

        /// <summary>
        /// Tries the target device name, profile name, profile file name and output ID in that
        /// order. The first loose match returns true. A null analysis or a blank device returns
        /// false.
        /// </summary>
        private static bool AnalysisMatchesPhysicalDevice(SimHubProfileAnalysisResult analysis, string device)
        {
            try
            {
                if (analysis == null || string.IsNullOrWhiteSpace(device))
                    return false;

                if (DeviceTextMatches(analysis.TargetDeviceName, device))
                    return true;

                if (DeviceTextMatches(analysis.ProfileName, device))
                    return true;

                if (DeviceTextMatches(analysis.ProfileFileName, device))
                    return true;

                if (DeviceTextMatches(analysis.OutputId, device))
                    return true;
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Two names count as the same device if they are equal after trimming, ignoring case. They
        /// also match if both reduce to the same non-empty key; for example, "Shaker-1" and "shaker
        /// 1" both become "shaker1". Two null or blank inputs are equal after trimming, so they
        /// return true.
        /// </summary>
        private static bool SamePhysicalDevice(string a, string b)
        {
            try
            {
                if (string.Equals((a ?? string.Empty).Trim(), (b ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
                    return true;

                var ka = NormalizeDeviceMatchKey(a);
                var kb = NormalizeDeviceMatchKey(b);
                return !string.IsNullOrWhiteSpace(ka) && string.Equals(ka, kb, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// A match only needs one key to contain the other, so short names match broadly. For
        /// example, the device key "usb" matches the text "usbaudiodevice". An empty key on either
        /// side never matches.
        /// </summary>
        private static bool DeviceTextMatches(string text, string device)
        {
            try
            {
                var a = NormalizeDeviceMatchKey(text);
                var b = NormalizeDeviceMatchKey(device);
                if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
                    return false;

                return a.Contains(b) || b.Contains(a);
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Lowercases the text with the invariant culture and keeps only the ASCII characters a-z
        /// and 0-9. "Sound Blaster (2)" becomes "soundblaster2". Spaces, punctuation and non-ASCII
        /// letters are dropped, and a null input gives an empty string.
        /// </summary>
        private static string NormalizeDeviceMatchKey(string value)
        {
            try
            {
                var low = (value ?? string.Empty).ToLowerInvariant();
                var sb = new StringBuilder();
                foreach (var ch in low)
                {
                    if ((ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9'))
                        sb.Append(ch);
                }
                return sb.ToString();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Sets the repeat interval to 1100 ms and attaches the tick handler. The timer only pulses
        /// after this wiring has been done and StartGuidedPulseRepeatTimer has been called.
        /// </summary>
        private void ConfigureGuidedPulseRepeatTimer()
        {
            try
            {
                _guidedPulseRepeatTimer.Interval = TimeSpan.FromMilliseconds(1100);
                _guidedPulseRepeatTimer.Tick += GuidedPulseRepeatTimer_Tick;
            }
            catch
            {
            }
        }

        /// <summary>
        /// The idle panel is refreshed right away and again when the window has loaded. It is also
        /// refreshed each time a pulse ends. After a pulse, the panel's z-index goes back to 390,
        /// below the 430 it gets when a pulse begins.
        /// </summary>
        private void InitializePulseVisualPanel()
        {
            try
            {
                _pulseVisualIdleStartUtc = DateTime.UtcNow;

                if (this.PulseVisualPanel != null)
                {
                    this.PulseVisualPanel.PulseEnded += delegate
                    {
                        try { System.Windows.Controls.Panel.SetZIndex(this.PulseVisualPanel, 390); } catch { }
                        try { RefreshPulseVisualIdlePanel(); } catch { }
                    };
                }

                this.Loaded += delegate
                {
                    RefreshPulseVisualIdlePanel();
                };

                RefreshPulseVisualIdlePanel();
            }
            catch
            {
            }
        }

        private void RefreshPulseVisualIdlePanel()
        {
            try
            {
                // Skipped while a pulse is active, so the idle text cannot overwrite the pulse
                // text on screen.
                if (this.PulseVisualPanel == null || this.PulseVisualPanel.IsPulseActive)
                    return;

                int deviceCount;
                int mappedChannelCount;
                string outputsText = BuildPulseVisualDeviceLine(out deviceCount, out mappedChannelCount);
                // If a pulse has already run, its route is shown, such as "Ch3 on Device".
                // Otherwise a hint is shown, and which hint depends on whether any channel is
                // mapped.
                string infoText = string.IsNullOrWhiteSpace(_pulseVisualLastRouteText)
                    ? (mappedChannelCount > 0 ? "Use Pulse or right-click a mapped shaker." : "Run mapping to connect channels to shaker zones.")
                    : FormatPulseVisualPulseInfo(_pulseVisualLastRouteText);
                this.PulseVisualPanel.SetIdleText(string.IsNullOrWhiteSpace(outputsText) ? "No mapped outputs yet" : outputsText, infoText);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Collects the distinct positive channels per device name, with names compared ignoring
        /// case. The result is a line such as "DevA 2ch | DevB 4ch", sorted by name. The mapping
        /// log lines are tried first, and the CSV is read only when they give no device. An
        /// exception returns an empty string.
        /// </summary>
        private string BuildPulseVisualDeviceLine(out int deviceCount, out int mappedChannelCount)
        {
            deviceCount = 0;
            mappedChannelCount = 0;

            try
            {
                var rows = new Dictionary<string, HashSet<int>>(StringComparer.OrdinalIgnoreCase);
                var lines = BuildMappingLogLines();
                foreach (var line in lines)
                {
                    string device;
                    int channel;
                    string zone;
                    if (TryParseMappingLine(line, out device, out channel, out zone))
                        AddPulseVisualDeviceChannel(rows, device, channel);
                }

                if (rows.Count <= 0)
                {
                    // The path stored from the last completed mapping is used first. Otherwise the
                    // latest completed mapping CSV on disk is looked up.
                    var csvPath = !string.IsNullOrWhiteSpace(_latestCompletedMappingCsvPath)
                        ? _latestCompletedMappingCsvPath
                        : GetLatestCompletedMappingCsvPath();

                    if (!string.IsNullOrWhiteSpace(csvPath) && File.Exists(csvPath))
                    {
                        var csvLines = File.ReadAllLines(csvPath);
                        // Row 0 is the header. Columns used are device at index 1 and channel at
                        // index 2 ("Ch n" or "All"). Rows with fewer than 4 fields are skipped, and a
                        // channel that doesn't parse becomes 0, which is then ignored.
                        for (int i = 1; i < csvLines.Length; i++)
                        {
                            var parts = RigSetupMappingCsv.ParseCsvLine(csvLines[i]);
                            if (parts.Count < 4)
                                continue;

                            var device = (parts[1] ?? string.Empty).Trim();
                            int channel = ParsePhysicalMapChannel(parts[2]);

                            AddPulseVisualDeviceChannel(rows, device, channel);
                        }
                    }
                }

                deviceCount = rows.Count;
                // A channel listed twice for one device is counted once, because each device holds
                // a set.
                mappedChannelCount = rows.Values.Sum(ch => ch != null ? ch.Count : 0);

                var parts2 = rows
                    .OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
                    .Select(kv => kv.Key + " " + Math.Max(0, kv.Value != null ? kv.Value.Count : 0).ToString(CultureInfo.InvariantCulture) + "ch")
                    .ToArray();

                return string.Join(" | ", parts2);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Adds a channel to a device's set, using the trimmed device name as the key. Blank
        /// devices, channels of 0 or less and a null dictionary are ignored. Case folding comes
        /// from the caller's dictionary comparer. With that comparer, "Dev" channel 1, " dev "
        /// channel 1 and "DEV" channel 2 end up as one entry holding {1, 2}.
        /// </summary>
        private static void AddPulseVisualDeviceChannel(Dictionary<string, HashSet<int>> target, string device, int channel)
        {
            try
            {
                if (target == null || string.IsNullOrWhiteSpace(device) || channel <= 0)
                    return;

                HashSet<int> set;
                if (!target.TryGetValue(device.Trim(), out set))
                {
                    set = new HashSet<int>();
                    target[device.Trim()] = set;
                }
                set.Add(channel);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Replaces the title line and keeps the info line tied to the last pulse route. Unlike
        /// RefreshPulseVisualIdlePanel, it does not check whether a pulse is currently active.
        /// </summary>
        private void SetPulseVisualTitleText(string text)
        {
            try
            {
                if (this.PulseVisualPanel != null)
                    this.PulseVisualPanel.SetIdleText(text, string.IsNullOrWhiteSpace(_pulseVisualLastRouteText)
                        ? string.Empty
                        : FormatPulseVisualPulseInfo(_pulseVisualLastRouteText));
            }
            catch
            {
            }
        }

        private void UpdatePulseVisualTitleMarquee(bool force)
        {
        }

        /// <summary>
        /// Turns "Device ::: channel 3" into "Ch3 on Device". A text without the separator, or with
        /// only one non-empty part, is returned trimmed as is.
        /// </summary>
        private static string FormatPulseVisualPulseInfo(string routeText)
        {
            try
            {
                var clean = (routeText ?? string.Empty).Trim();
                // Blank input gets the same usage hint as the idle panel, not an empty string.
                if (string.IsNullOrWhiteSpace(clean))
                    return "Use Pulse or right-click a mapped shaker.";

                var parts = clean
                    .Split(new string[] { " ::: " }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(p => (p ?? string.Empty).Trim())
                    .Where(p => p.Length > 0)
                    .ToArray();

                // Only the first two parts are used. "Dev ::: channel 3 ::: x" still gives "Ch3 on
                // Dev".
                if (parts.Length >= 2)
                {
                    var device = parts[0];
                    // Only a leading "channel " is rewritten, ignoring case, so "Channel 3"
                    // becomes "Ch3". Target names without that prefix are kept as they are.
                    var channel = System.Text.RegularExpressions.Regex.Replace(parts[1], "^channel ", "Ch", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    return channel + " on " + device;
                }

                return clean;
            }
            catch
            {
                return routeText ?? string.Empty;
            }
        }

        /// <summary>
        /// Only a count of exactly 1 keeps the singular. A count of 0 or of 2 or more gets an "s".
        /// </summary>
        private static string PluralizePulseVisual(string singular, int count)
        {
            return count == 1 ? singular : singular + "s";
        }

        /// <summary>
        /// Starts a single pulse on the panel with a fixed duration of 0.75 s, since Math.Max(0.25,
        /// 0.75) is always 0.75. The route text is stored as both the active and the last route, so
        /// the idle panel can show it after the pulse ends. The panel's z-index is raised to 430
        /// before the pulse begins.
        /// </summary>
        private void BeginPulseVisual(string label, AudioPulseTarget target, AudioPulseDevice device)
        {
            try
            {
                _pulseVisualPulseStartUtc = DateTime.UtcNow;
                _pulseVisualPulseDurationSeconds = Math.Max(0.25, 0.75);
                var outputMapText = BuildPulseVisualRouteText(label, target, device);
                _pulseVisualActiveRouteText = outputMapText;
                _pulseVisualLastRouteText = outputMapText;

                try { System.Windows.Controls.Panel.SetZIndex(this.PulseVisualPanel, 430); } catch { }

                int deviceCount;
                int mappedChannelCount;
                var devicesText = BuildPulseVisualDeviceLine(out deviceCount, out mappedChannelCount);
                if (this.PulseVisualPanel != null)
                    this.PulseVisualPanel.BeginPulse(string.IsNullOrWhiteSpace(devicesText) ? "Pulse active" : devicesText, FormatPulseVisualPulseInfo(outputMapText), _pulseVisualPulseDurationSeconds);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Works like BeginPulseVisual, but its duration is the total length of the sequence. The
        /// panel receives the BelgianAnthem duration, frequency and gap arrays to play the sequence
        /// step by step.
        /// </summary>
        private void BeginPulseVisualSequence(string label, AudioPulseTarget target, AudioPulseDevice device)
        {
            try
            {
                _pulseVisualPulseStartUtc = DateTime.UtcNow;
                _pulseVisualPulseDurationSeconds = ComputeBelgianAnthemTotalSeconds();
                var outputMapText = BuildPulseVisualRouteText(label, target, device);
                _pulseVisualActiveRouteText = outputMapText;
                _pulseVisualLastRouteText = outputMapText;

                try { System.Windows.Controls.Panel.SetZIndex(this.PulseVisualPanel, 430); } catch { }

                int deviceCount;
                int mappedChannelCount;
                var devicesText = BuildPulseVisualDeviceLine(out deviceCount, out mappedChannelCount);
                if (this.PulseVisualPanel != null)
                    this.PulseVisualPanel.BeginPulseSequence(
                        string.IsNullOrWhiteSpace(devicesText) ? "Pulse active" : devicesText,
                        FormatPulseVisualPulseInfo(outputMapText),
                        BelgianAnthemDurationsSeconds,
                        BelgianAnthemFrequenciesHz,
                        BelgianAnthemGapsSeconds);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Produces "Device ::: Target" when both names are present, which is the form
        /// FormatPulseVisualPulseInfo splits back apart. When only one is present, that name is
        /// returned alone. When neither is, the trimmed label is used.
        /// </summary>
        private static string BuildPulseVisualRouteText(string label, AudioPulseTarget target, AudioPulseDevice device)
        {
            var deviceText = device != null ? (device.Name ?? string.Empty).Trim() : string.Empty;
            var targetText = target != null ? (target.DisplayName ?? string.Empty).Trim() : string.Empty;
            if (!string.IsNullOrWhiteSpace(deviceText) && !string.IsNullOrWhiteSpace(targetText))
                return deviceText + " ::: " + targetText;
            if (!string.IsNullOrWhiteSpace(deviceText))
                return deviceText;
            if (!string.IsNullOrWhiteSpace(targetText))
                return targetText;
            return (label ?? string.Empty).Trim();
        }

        /// <summary>
        /// Adds each duration (clamped to at least 0) and one gap between each neighbouring pair,
        /// so n steps get n-1 gaps. The total is never below 12 s. For example, steps of 1, 1 and 1
        /// with gaps of 0.5 add up to 4, so 12 is returned.
        /// </summary>
        private static double ComputeBelgianAnthemTotalSeconds()
        {
            double total = 0;
            for (int i = 0; i < BelgianAnthemDurationsSeconds.Length; i++)
            {
                total += Math.Max(0, BelgianAnthemDurationsSeconds[i]);
                if (i < BelgianAnthemDurationsSeconds.Length - 1)
                    total += GetBelgianAnthemGapSeconds(i);
            }

            return Math.Max(12, total);
        }

        /// <summary>
        /// Uses the gap for that index when the per-step gap array has one, and otherwise the
        /// single BelgianAnthemGapSeconds value. Either value is clamped to at least 0.
        /// </summary>
        private static double GetBelgianAnthemGapSeconds(int index)
        {
            try
            {
                if (BelgianAnthemGapsSeconds != null && index >= 0 && index < BelgianAnthemGapsSeconds.Length)
                    return Math.Max(0, BelgianAnthemGapsSeconds[index]);
            }
            catch
            {
            }

            return Math.Max(0, BelgianAnthemGapSeconds);
        }

        /// <summary>
        /// Shows how far the hidden gesture has got as "n/7", with the count clamped to 1..7, so 0
        /// shows "1/7" and 9 shows "7/7". When a zone ID is given, its display name is appended
        /// after " on ".
        /// </summary>
        private void ShowBelgianAnthemGestureProgress(string zoneId, int count)
        {
            try
            {
                int deviceCount;
                int mappedChannelCount;
                var devicesText = BuildPulseVisualDeviceLine(out deviceCount, out mappedChannelCount);
                if (this.PulseVisualPanel != null)
                    this.PulseVisualPanel.ShowGestureProgress(string.IsNullOrWhiteSpace(devicesText) ? "Mapped outputs" : devicesText, "Hidden sequence gesture ::: " + Math.Max(1, Math.Min(7, count)).ToString(CultureInfo.InvariantCulture) + "/7" + (string.IsNullOrWhiteSpace(zoneId) ? string.Empty : " on " + RigSetupMappingCsv.FormatZoneDisplayName(zoneId)), 0.75);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Starts the same sequence with a title and summary chosen by the caller. The title falls
        /// back to the device line and then to "Sequence active". The raw summary becomes the last
        /// route text, which the idle panel later formats. This method does not change the panel's
        /// z-index.
        /// </summary>
        private void BeginPulseVisualSequenceText(string titleLine, string pulseSummaryLine)
        {
            try
            {
                _pulseVisualPulseStartUtc = DateTime.UtcNow;
                _pulseVisualPulseDurationSeconds = ComputeBelgianAnthemTotalSeconds();
                _pulseVisualActiveRouteText = pulseSummaryLine ?? string.Empty;
                _pulseVisualLastRouteText = _pulseVisualActiveRouteText;

                int deviceCount;
                int mappedChannelCount;
                var devicesText = BuildPulseVisualDeviceLine(out deviceCount, out mappedChannelCount);
                if (this.PulseVisualPanel != null)
                    this.PulseVisualPanel.BeginPulseSequence(
                        !string.IsNullOrWhiteSpace(titleLine) ? titleLine : (string.IsNullOrWhiteSpace(devicesText) ? "Sequence active" : devicesText),
                        string.IsNullOrWhiteSpace(pulseSummaryLine) ? "Hidden sequence active" : pulseSummaryLine,
                        BelgianAnthemDurationsSeconds,
                        BelgianAnthemFrequenciesHz,
                        BelgianAnthemGapsSeconds);
            }
            catch
            {
            }
        }

        private void UpdatePulseVisualFrame()
        {
        }

        private void DrawPulseVisualWave(double envelope, double phase, bool idle)
        {
        }

        /// <summary>
        /// Stops the timer as soon as guided mapping is no longer active. Otherwise it re-fires the
        /// pulse for the current guided target on each tick.
        /// </summary>
        private void GuidedPulseRepeatTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                if (!_guidedMappingActive)
                {
                    StopGuidedPulseRepeatTimer();
                    return;
                }

                FireCurrentGuidedTargetPulse();
            }
            catch
            {
            }
        }

        private void StartGuidedPulseRepeatTimer()
        {
            try
            {
                // Stopping before starting restarts the interval, so the first repeat comes a full
                // 1100 ms after this call.
                _guidedPulseRepeatTimer.Stop();
                _guidedPulseRepeatTimer.Start();
                RefreshRigActionDockState();
            }
            catch
            {
            }
        }

        /// <summary>
        /// The stop and the dock refresh sit in separate try blocks, so the dock state is refreshed
        /// even if stopping throws.
        /// </summary>
        private void StopGuidedPulseRepeatTimer()
        {
            try
            {
                _guidedPulseRepeatTimer.Stop();
            }
            catch
            {
            }

            try
            {
                RefreshRigActionDockState();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Routes each button and combo event raised by the setup mapping panel to the window's
        /// existing handlers. The drop-down-opened events of both the device combo and the channel
        /// combo go to AudioDeviceCombo_DropDownOpened. Nothing is wired while the panel is null.
        /// </summary>
        private void WireSetupMappingPanelEvents()
        {
            try
            {
                if (this.SetupMappingPanel == null)
                    return;

                this.SetupMappingPanel.RefreshAudioClicked += this.RefreshAudioButton_Click;
                this.SetupMappingPanel.CopyAudioDiagnosticsClicked += this.CopyAudioDiagnosticsButton_Click;
                this.SetupMappingPanel.OpenShakeItMotorsGuideClicked += this.OpenShakeItMotorsGuideButton_Click;
                this.SetupMappingPanel.TestDeviceClicked += this.TestDeviceButton_Click;
                this.SetupMappingPanel.StartGuidedMappingClicked += this.StartGuidedMappingButton_Click;
                this.SetupMappingPanel.GuidedNextChannelClicked += this.GuidedNextChannelButton_Click;
                this.SetupMappingPanel.GuidedTestAgainClicked += this.GuidedTestAgainButton_Click;
                this.SetupMappingPanel.MappingConfirmClicked += this.MappingConfirmButton_Click;
                this.SetupMappingPanel.MappingRepeatClicked += this.MappingRepeatButton_Click;
                this.SetupMappingPanel.MappingClearClicked += this.MappingClearButton_Click;
                this.SetupMappingPanel.FinishMappingClicked += this.FinishMappingButton_Click;
                this.SetupMappingPanel.ViewMappingClicked += this.ViewMappingButton_Click;
                this.SetupMappingPanel.OpenMappingFolderClicked += this.OpenMappingFolderButton_Click;
                this.SetupMappingPanel.ViewSimHubGuideClicked += this.ViewSimHubGuideButton_Click;
                this.SetupMappingPanel.CopySimHubGuideClicked += this.CopySimHubGuideButton_Click;
                this.SetupMappingPanel.SaveSimHubGuideClicked += this.SaveSimHubGuideButton_Click;
                this.SetupMappingPanel.OpenSwitchSimHubClicked += this.OpenSwitchSimHubButton_Click;
                this.SetupMappingPanel.GenerateSoundOutputProfileClicked += this.GenerateSoundOutputProfileButton_Click;
                this.SetupMappingPanel.AnalyzeSoundOutputProfileClicked += this.AnalyzeSoundOutputProfileButton_Click;
                this.SetupMappingPanel.ChangeLayoutClicked += this.ChangeLayoutButton_Click;
                this.SetupMappingPanel.StartMappingClicked += this.StartMappingButton_Click;
                this.SetupMappingPanel.ClearLayoutClicked += this.ClearLayoutButton_Click;
                this.SetupMappingPanel.AudioDeviceDropDownOpened += this.AudioDeviceCombo_DropDownOpened;
                this.SetupMappingPanel.AudioDeviceSelectionChanged += this.AudioDeviceCombo_SelectionChanged;
                this.SetupMappingPanel.AudioChannelDropDownOpened += this.AudioDeviceCombo_DropDownOpened;
                this.SetupMappingPanel.AudioChannelSelectionChanged += this.AudioChannelCombo_SelectionChanged;
                this.SetupMappingPanel.ChannelCountOverrideSelectionChanged += this.ChannelCountOverrideCombo_SelectionChanged;
            }
            catch
            {
            }
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            ApplySystemThemeResources();
            LoadSetupLayout();
            // The state is read before the mapping CSV, so a saved MappingCleared keeps a cleared
            // mapping from being loaded back.
            LoadSetupAssistantState();
            LoadMappingInfo();

            // If no layout was restored from persisted state, show the
            // layout picker so the user is never stranded without an entry point.
            if (_installedZoneIds.Count == 0)
                _layoutSelectionMode = true;

            // With nothing mapped and no profile captured, keep the
            // left rail collapsed.
            if (!HasMappingOrProfileContext())
                _setupRailExpanded = false;

            // The layout UI is applied only after the layout-picker and rail flags above have been
            // settled.
            ApplySetupLayoutUi();
            RefreshAudioDevices();
            // Kept after RefreshAudioDevices, so it runs against the freshly refreshed audio
            // device list rather than before it.
            ApplySetupAssistantStateAfterAudioRefresh();
            ApplyLoadedCompletedMappingInfo();
            RestoreSimHubAnalysisWorkspaceFromState();
            // Runs last, so the action dock reflects everything restored above.
            RefreshRigActionDockState();
        }


        /// <summary>
        /// Saves the state and unhooks the static UserPreferenceChanged event, which would
        /// otherwise keep a reference to this window. Each step has its own try block, so a failed
        /// save does not skip the unhook.
        /// </summary>
        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try { SaveSetupAssistantState(); } catch { }
            try { Microsoft.Win32.SystemEvents.UserPreferenceChanged -= SystemEvents_UserPreferenceChanged; } catch { }
        }

        /// <summary>
        /// Because this is a preview (tunneling) handler, Escape reaches it before the focused
        /// control. The key is marked handled only when HandleEscapeNavigation reports that it
        /// acted, so other Escape presses continue on to the controls.
        /// </summary>
        private void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e == null || e.Key != Key.Escape)
                    return;

                if (HandleEscapeNavigation())
                    e.Handled = true;
            }
            catch
            {
            }
        }

    }
}
