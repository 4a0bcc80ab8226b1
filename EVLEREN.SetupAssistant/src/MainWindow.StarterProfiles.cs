/*
 * Builds starter channel-routing profiles from the latest saved shaker mapping and writes one
 * .sichannels JSON file per output device into an export folder. The entry method loads the mapped
 * routes, groups them by device, names each file from the device and its per-channel shaker
 * labels, and builds the JSON. The JSON comes either from a chosen template whose MapsStore
 * strings are rewritten channel by channel, or from a hand-written fallback when that yields
 * nothing. Each written file is then analyzed, and the results update shared fields, a path-keyed
 * dictionary and the analysis tabs. Most helpers catch their own exceptions and return a default,
 * so bad input degrades to plain output instead of aborting generation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace EVLEREN.SetupAssistant
{
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Runs the whole generation in a fixed order. It resolves the mapping CSV (the cached path
        /// first), loads and filters routes, and writes and analyzes one profile per device. Only
        /// then does it write the ReadMe, set the status text, show the guide overlay, select the
        /// first profile's tab, save state and open Explorer. Each step after the profile loop has
        /// its own empty catch, so a failure there does not undo or block the others. Anything
        /// thrown earlier ends in the outer catch, which reports the exception message.
        /// </summary>
        private void GenerateStarterSimHubProfileFromLatestMap()
        {
            try
            {
                string csvPath = !String.IsNullOrWhiteSpace(_latestCompletedMappingCsvPath)
                    ? _latestCompletedMappingCsvPath
                    : GetLatestCompletedMappingCsvPath();

                // The CSV only gates generation here and is passed on to the builders and the
                // ReadMe; the routes themselves come from a separate load below.
                if (String.IsNullOrWhiteSpace(csvPath) || !File.Exists(csvPath))
                {
                    if (MappingStatusText != null) MappingStatusText.Text = "No saved mapping found. Finish mapping before generating a starter profile.";
                    return;
                }

                // A route counts only if it has a positive channel, a shaker and a device, so
                // routes without a channel are never written into a profile.
                List<PhysicalMapRoute> routes = LoadLatestPhysicalMapRoutes()
                    .Where(r => r != null && r.Channel > 0 && !String.IsNullOrWhiteSpace(r.Shaker) && !String.IsNullOrWhiteSpace(r.Device))
                    .ToList();

                if (routes.Count <= 0)
                {
                    if (MappingStatusText != null) MappingStatusText.Text = "No channel-specific shaker routes found. Map at least one channel before generating a starter profile.";
                    return;
                }

                string exportFolder = GetSimHubEvlerenExportFolderPath();
                if (!Directory.Exists(exportFolder)) Directory.CreateDirectory(exportFolder);

                List<string> generatedProfiles = new List<string>();
                // Device names are grouped after trimming and without regard to case, so "Rig A"
                // and "rig a " share one profile. Sorting by key keeps the file order and the
                // fallback index stable between runs.
                foreach (IGrouping<string, PhysicalMapRoute> deviceGroup in routes
                    .GroupBy(r => (r.Device ?? String.Empty).Trim(), StringComparer.OrdinalIgnoreCase)
                    .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
                {
                    string deviceName = deviceGroup.Key;
                    // Routes are sorted by channel, then shaker name, which fixes the order of the
                    // channel segments in the file name and of the names passed to the builders.
                    List<PhysicalMapRoute> deviceRoutes = deviceGroup.Where(r => r != null).OrderBy(r => r.Channel).ThenBy(r => r.Shaker, StringComparer.OrdinalIgnoreCase).ToList();
                    if (deviceRoutes.Count <= 0) continue;

                    // The 1-based index is used only when the device name sanitizes to nothing,
                    // giving names like "device2".
                    string profileName = BuildStarterProfileFileName(deviceName, deviceRoutes, generatedProfiles.Count + 1);
                    string profilePath = Path.Combine(exportFolder, profileName);
                    // WriteAllText replaces any existing file of the same name, so regenerating
                    // overwrites earlier starter profiles.
                    File.WriteAllText(profilePath, BuildStarterSimHubChannelsProfile(csvPath, deviceRoutes, deviceName), GetSimHubProfileFileEncoding());
                    generatedProfiles.Add(profilePath);

                    // The file is analyzed after it is written. Because every device overwrites
                    // the two latest-profile fields, they point at the last device when the loop
                    // ends; the block below resets them to the first.
                    SimHubProfileAnalysisResult profileAnalysis = AnalyzeSimHubChannelsProfileResult(profilePath);
                    if (profileAnalysis != null)
                    {
                        _latestSimHubProfilePath = profileAnalysis.ProfilePath;
                        _latestSimHubProfileAnalysisText = profileAnalysis.ReportText;
                        _simHubProfileAnalysisResultsByPath[profileAnalysis.ProfilePath] = profileAnalysis;
                        AddOrRefreshSimHubProfileAnalysisTab(profileAnalysis);
                    }
                }

                if (generatedProfiles.Count <= 0)
                {
                    if (MappingStatusText != null) MappingStatusText.Text = "No starter profiles were generated from the saved mapping.";
                    return;
                }

                try
                {
                    // A failed ReadMe write is ignored, so the status still reports the profiles
                    // as generated.
                    DeleteObsoleteSimHubHelperTextFile(exportFolder);
                    File.WriteAllText(Path.Combine(exportFolder, "EVLEREN_Profile_Setup_ReadMe.txt"), BuildStarterSimHubProfileReadme(csvPath, generatedProfiles, routes), GetSimHubProfileFileEncoding());
                }
                catch
                {
                }

                if (MappingStatusText != null)
                {
                    if (generatedProfiles.Count == 1)
                    {
                        MappingStatusText.Text = "Generated profile in Documents\\SimHub\\EVLEREN: " + Path.GetFileName(generatedProfiles[0]) + ".";
                    }
                    else
                    {
                        MappingStatusText.Text = "Generated " + generatedProfiles.Count.ToString(CultureInfo.InvariantCulture) + " device profiles in Documents\\SimHub\\EVLEREN.";
                    }
                }

                try
                {
                    // The dictionary was keyed by the analysis's own ProfilePath. This full-path
                    // lookup finds the entry only if that path is stored in the same full form.
                    string selectedProfilePath = Path.GetFullPath(generatedProfiles[0]);
                    SimHubProfileAnalysisResult selectedAnalysis;
                    if (_simHubProfileAnalysisResultsByPath.TryGetValue(selectedProfilePath, out selectedAnalysis) && selectedAnalysis != null)
                    {
                        _latestSimHubProfilePath = selectedAnalysis.ProfilePath;
                        _latestSimHubProfileAnalysisText = selectedAnalysis.ReportText;
                    }

                    // Show the SimHub reload/helper ReadMe first, then keep this selected profile analysis as the detail view.
                    SetSimHubGuideModalText(BuildSimHubHelperText());
                    // The overlay is shown before the tab is selected, so the tab selected for the
                    // first profile stays behind the guide overlay.
                    ShowSimHubGuideOverlay();
                    SelectSimHubProfileAnalysisTab(selectedProfilePath);
                    SaveSetupAssistantState();
                }
                catch
                {
                }

                try
                {
                    // The "/select," argument opens Explorer with the first generated profile
                    // highlighted.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "explorer.exe",
                        Arguments = "/select,\"" + generatedProfiles[0] + "\"",
                        UseShellExecute = true
                    });
                }
                catch
                {
                }
            }
            catch (Exception ex)
            {
                // Catches failures before or during the profile loop, such as folder creation or
                // file writes. Files already written by then stay on disk.
                if (MappingStatusText != null) MappingStatusText.Text = "Starter profile generation failed: " + ex.Message;
            }
        }

        /// <summary>
        /// Builds a name from a fixed prefix, a device token, then "ch&lt;N&gt;" plus a shaker
        /// token for each positive channel. For example, with device "Rig Left #2" and channel 1
        /// whose names format as "Pedal Plate", the result is the prefix, then
        /// "_Rig_Left_2_ch1_Pedal_Plate.sichannels". The device token is capped at 34 characters,
        /// each shaker token at 28, and the joined base at 148 before the extension. Any exception
        /// yields a name built only from the device index.
        /// </summary>
        private static string BuildStarterProfileFileName(string deviceName, List<PhysicalMapRoute> routes, int deviceIndex)
        {
            try
            {
                List<string> parts = new List<string>();
                parts.Add("EVLEREN");

                string deviceToken = BuildProfileFileToken(deviceName);
                if (String.IsNullOrWhiteSpace(deviceToken)) deviceToken = "device" + Math.Max(1, deviceIndex).ToString(CultureInfo.InvariantCulture);
                parts.Add(ShortFileToken(deviceToken, 34));

                foreach (IGrouping<int, PhysicalMapRoute> channelGroup in (routes ?? new List<PhysicalMapRoute>())
                    .Where(r => r != null && r.Channel > 0)
                    .GroupBy(r => r.Channel)
                    .OrderBy(g => g.Key))
                {
                    string shakerLabel = BuildProfileFileToken(FormatPhysicalShakerNames(channelGroup.ToList()));
                    // A channel whose shaker names sanitize to nothing is still listed, as
                    // "mapped", so its channel number stays in the name.
                    if (String.IsNullOrWhiteSpace(shakerLabel)) shakerLabel = "mapped";
                    parts.Add("ch" + channelGroup.Key.ToString(CultureInfo.InvariantCulture));
                    parts.Add(ShortFileToken(shakerLabel, 28));
                }

                string fileBase = String.Join("_", parts.Where(p => !String.IsNullOrWhiteSpace(p)).ToArray());
                // The cap applies after joining, so with many channels the trailing channel
                // segments are cut first.
                fileBase = ShortFileToken(fileBase, 148);
                if (String.IsNullOrWhiteSpace(fileBase)) fileBase = "EVLEREN_profile";
                return fileBase + ".sichannels";
            }
            catch
            {
                return "EVLEREN_device" + Math.Max(1, deviceIndex).ToString(CultureInfo.InvariantCulture) + ".sichannels";
            }
        }

        /// <summary>
        /// Returns UTF-8 without a byte-order mark. The fallback Encoding.UTF8 would emit a BOM.
        /// </summary>
        private static Encoding GetSimHubProfileFileEncoding()
        {
            try
            {
                return new UTF8Encoding(false);
            }
            catch
            {
                return Encoding.UTF8;
            }
        }

        /// <summary>
        /// Keeps ASCII letters and digits, turns every run of other characters into one underscore,
        /// and trims underscores at the ends. For example, "Seat  Bottom (FL)" becomes
        /// "Seat_Bottom_FL". Non-ASCII letters count as separators, and null or empty input gives
        /// an empty string.
        /// </summary>
        private static string BuildProfileFileToken(string text)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                bool lastWasSeparator = false;
                foreach (char c in text ?? String.Empty)
                {
                    if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9'))
                    {
                        sb.Append(c);
                        lastWasSeparator = false;
                    }
                    else if (!lastWasSeparator)
                    {
                        sb.Append('_');
                        lastWasSeparator = true;
                    }
                }
                return sb.ToString().Trim('_');
            }
            catch
            {
                return String.Empty;
            }
        }

        /// <summary>
        /// The map path does not affect the result; a blank device name gives the plain starter
        /// name without the ":::" suffix.
        /// </summary>
        private static string BuildStarterProfileDisplayName(string mapPath, string deviceName)
        {
            try
            {
                string cleanDeviceName = (deviceName ?? String.Empty).Trim();
                return String.IsNullOrWhiteSpace(cleanDeviceName)
                    ? "EVLEREN Starter"
                    : "EVLEREN Starter ::: " + cleanDeviceName;
            }
            catch
            {
                return "EVLEREN Starter";
            }
        }

        /// <summary>
        /// Limits below 8 are raised to 8. A longer token is cut to the limit and then loses
        /// trailing '_', '-' or spaces, so it may end up shorter than the limit. For example, a
        /// 40-character token with limit 34 whose 34th character is '_' comes back with 33
        /// characters.
        /// </summary>
        private static string ShortFileToken(string token, int maxLength)
        {
            try
            {
                string value = (token ?? String.Empty).Trim();
                if (value.Length <= Math.Max(8, maxLength)) return value;
                return value.Substring(0, Math.Max(8, maxLength)).TrimEnd('_', '-', ' ');
            }
            catch
            {
                return token ?? String.Empty;
            }
        }

        /// <summary>
        /// Device-less overload; the profile then gets the plain starter display name.
        /// </summary>
        private string BuildStarterSimHubChannelsProfile(string mapPath, List<PhysicalMapRoute> routes)
        {
            return BuildStarterSimHubChannelsProfile(mapPath, routes, String.Empty);
        }

        /// <summary>
        /// Works out the channel count and the front and rear channel sets, tries the template
        /// path, and builds the JSON by hand only if the template path returns blank or throws.
        /// </summary>
        private string BuildStarterSimHubChannelsProfile(string mapPath, List<PhysicalMapRoute> routes, string deviceName)
        {
            List<int> mappedChannels = routes.Where(r => r != null && r.Channel > 0).Select(r => r.Channel).Distinct().OrderBy(c => c).ToList();
            // The channel count is the highest mapped channel, clamped to 2..8. Mapped channels
            // {3,5} give 5, {10} gives 8, and none gives 2.
            int maxChannel = Math.Max(2, mappedChannels.Count > 0 ? Math.Min(8, mappedChannels.Max()) : 2);

            List<int> frontChannels = mappedChannels.Where(c =>
            {
                // A channel is tested against all of its routes, so one channel can be both front
                // and rear when its shakers match both tests.
                List<PhysicalMapRoute> x = routes.Where(r => r.Channel == c).ToList();
                return IsStarterFrontOrPedalChannel(x);
            }).ToList();

            List<int> rearChannels = mappedChannels.Where(c =>
            {
                List<PhysicalMapRoute> x = routes.Where(r => r.Channel == c).ToList();
                return IsStarterRearOrSeatChannel(x);
            }).ToList();

            // If no mapped channel is classified as front or rear, the lowest mapped channel
            // becomes front, so the profile still routes to something.
            if (frontChannels.Count <= 0 && rearChannels.Count <= 0 && mappedChannels.Count > 0)
            {
                frontChannels.Add(mappedChannels[0]);
            }

            try
            {
                string templateJson = SelectStarterSimHubTemplate(routes);
                string personalizedProfile = BuildStarterSimHubChannelsProfileFromTemplate(
                    templateJson,
                    mapPath,
                    routes,
                    frontChannels,
                    rearChannels,
                    maxChannel,
                    deviceName);
                if (!String.IsNullOrWhiteSpace(personalizedProfile)) return personalizedProfile;
            }
            catch
            {
            }

            // Hand-built fallback. Every string value goes through JsonEscape, and the label map
            // lists one entry per channel up to the channel count.
            string profileName = BuildStarterProfileDisplayName(mapPath, deviceName);
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("{");
            sb.AppendLine("  \"ChannelSettings\": {");
            sb.AppendLine("    \"Name\": \"" + JsonEscape(profileName) + "\",");
            sb.AppendLine("    \"IsEnabled\": true,");
            sb.AppendLine("    \"AudioMode\": 3,");
            sb.AppendLine("    \"OutputId\": \"\",");
            sb.AppendLine("    \"GlobalChannelsSettings\": {");
            sb.AppendLine("      \"Custom\": { \"MapsStore\": \"" + JsonEscape(BuildStarterChannelLabelMapsStore(routes, maxChannel)) + "\" }");
            sb.AppendLine("    },");
            sb.AppendLine("    \"EffectToChannelsMapStore\": {");

            // Every effect below gets the same Front and Rear maps, built from the front and rear
            // channel sets.
            string[] effects = new[]
            {
                "ABS/Lock",
                "Brake Feel",
                "Chassis Load",
                "Clutch Engagement",
                "Drivetrain",
                "Engine",
                "Engine & Tyres",
                "Gearbox - Shifts",
                "Road Feel",
                "Suspension Impacts",
                "Suspension Vibrations",
                "TC",
                "Tyre Scrub"
            };

            for (int i = 0; i < effects.Length; i++)
            {
                string effect = effects[i];
                sb.AppendLine("      \"" + JsonEscape(effect) + "\": {");
                sb.AppendLine("        \"Front\": { \"MapsStore\": \"" + JsonEscape(BuildStarterEffectMapsStore(frontChannels, maxChannel)) + "\" },");
                sb.AppendLine("        \"Rear\": { \"MapsStore\": \"" + JsonEscape(BuildStarterEffectMapsStore(rearChannels, maxChannel)) + "\" }");
                sb.Append("      }");
                // Adds a comma after every effect except the last, so the object stays valid JSON.
                sb.AppendLine(i == effects.Length - 1 ? String.Empty : ",");
            }

            sb.AppendLine("    }");
            sb.AppendLine("  }");
            sb.AppendLine("}");
            return sb.ToString();
        }

        /// <summary>
        /// Chooses a template with substring tests on the lowercased shaker names and their
        /// normalized key. Front plus rear (or pedal plate plus seat bottom) picks the front/rear
        /// template. Otherwise any pedal, brake, throttle, clutch, backrest, shifter or handbrake
        /// word picks the pedal/backrest template. Anything else, or an exception, falls back to
        /// front/rear. The "fl", "fr", "rl" and "rr" tests match anywhere in the text, including
        /// inside longer words.
        /// </summary>
        private string SelectStarterSimHubTemplate(List<PhysicalMapRoute> routes)
        {
            try
            {
                string physical = FormatPhysicalShakerNames(routes ?? new List<PhysicalMapRoute>()).ToLowerInvariant();
                string key = NormalizeDeviceMatchKey(physical);
                bool hasPedalPlate = key.Contains("pedalplate") || physical.Contains("pedal plate");
                bool hasSeatBottom = key.Contains("seatbottom") || physical.Contains("seat bottom");
                bool hasPedal = key.Contains("brakepedal") || key.Contains("throttlepedal") || key.Contains("clutchpedal") || physical.Contains("brake pedal") || physical.Contains("throttle pedal") || physical.Contains("clutch pedal") || physical.Contains("brake") || physical.Contains("throttle") || physical.Contains("clutch");
                bool hasBackrestOrShifter = physical.Contains("backrest") || physical.Contains("back rest") || physical.Contains("shifter") || physical.Contains("handbrake");
                bool hasFront = physical.Contains("front") || physical.Contains("fl") || physical.Contains("fr") || hasPedalPlate;
                bool hasRear = physical.Contains("rear") || physical.Contains("rl") || physical.Contains("rr") || hasSeatBottom;

                if (hasFront && hasRear || (hasPedalPlate && hasSeatBottom)) return StarterSimHubProfileTemplates.GetFrontRearTemplate();
                if (hasPedal && hasBackrestOrShifter || hasPedal || hasBackrestOrShifter) return StarterSimHubProfileTemplates.GetPedalBackrestTemplate();
            }
            catch
            {
            }
            return StarterSimHubProfileTemplates.GetFrontRearTemplate();
        }

        /// <summary>
        /// Sets the first "Name" property to the display name and the first "InstanceId" to a new
        /// GUID, so every generated file gets a fresh id. It then rewrites each MapsStore value
        /// independently and prunes unsupported spatialization objects. It returns an empty string
        /// on a blank template or any exception, which sends the caller to the hand-built fallback.
        /// </summary>
        private string BuildStarterSimHubChannelsProfileFromTemplate(string template, string mapPath, List<PhysicalMapRoute> routes, List<int> frontChannels, List<int> rearChannels, int maxChannel, string deviceName)
        {
            try
            {
                if (String.IsNullOrWhiteSpace(template)) return String.Empty;
                string profile = template;
                string profileName = BuildStarterProfileDisplayName(mapPath, deviceName);
                profile = ReplaceJsonStringProperty(profile, "Name", profileName);
                profile = ReplaceJsonStringProperty(profile, "InstanceId", Guid.NewGuid().ToString());

                int boundedMaxChannel = Math.Max(2, Math.Min(8, maxChannel));
                // The capture stops at the first double quote. Each MapsStore value is transformed
                // on its own, and one that throws keeps its original text.
                profile = Regex.Replace(
                    profile,
                    "\\\"MapsStore\\\"\\s*:\\s*\\\"([^\\\"]*)\\\"",
                    m =>
                    {
                        try
                        {
                            string transformed = TransformStarterTemplateMapsStore(m.Groups[1].Value, routes, frontChannels, rearChannels, boundedMaxChannel);
                            return "\"MapsStore\": \"" + JsonEscape(transformed) + "\"";
                        }
                        catch
                        {
                            return m.Value;
                        }
                    });
                return PruneStarterTemplateSpatialization(profile, routes);
            }
            catch
            {
                return String.Empty;
            }
        }

        /// <summary>
        /// Removes the four corner objects unless some shaker is a four-corner type, and the
        /// Left/Right objects unless some shaker is a side type. Any exception returns the profile
        /// as it stood at that point.
        /// </summary>
        private static string PruneStarterTemplateSpatialization(string profile, List<PhysicalMapRoute> routes)
        {
            try
            {
                if (String.IsNullOrWhiteSpace(profile)) return profile;

                StarterSpatializationCapabilities capabilities = BuildStarterSpatializationCapabilities(routes);
                if (!capabilities.HasFourCorner)
                {
                    profile = RemoveStarterSpatializationObject(profile, "FrontLeft");
                    profile = RemoveStarterSpatializationObject(profile, "FrontRight");
                    profile = RemoveStarterSpatializationObject(profile, "RearLeft");
                    profile = RemoveStarterSpatializationObject(profile, "RearRight");
                }

                if (!capabilities.HasLeftRight)
                {
                    profile = RemoveStarterSpatializationObject(profile, "Left");
                    profile = RemoveStarterSpatializationObject(profile, "Right");
                }

                return profile;
            }
            catch
            {
                return profile;
            }
        }

        /// <summary>
        /// Both flags start false, so routes that are null, empty or unrecognized lead to all six
        /// spatialization objects being removed. One matching shaker is enough to set a flag.
        /// </summary>
        private static StarterSpatializationCapabilities BuildStarterSpatializationCapabilities(List<PhysicalMapRoute> routes)
        {
            StarterSpatializationCapabilities caps = new StarterSpatializationCapabilities();
            try
            {
                foreach (PhysicalMapRoute route in routes ?? new List<PhysicalMapRoute>())
                {
                    string shaker = route != null ? route.Shaker ?? String.Empty : String.Empty;
                    string key = NormalizeDeviceMatchKey(shaker);

                    if (key.Contains("4cornerfl") || key.Contains("4cornerfr") || key.Contains("4cornerrl") || key.Contains("4cornerrr") ||
                        key.Contains("seatbottomfl") || key.Contains("seatbottomfr") || key.Contains("seatbottomrl") || key.Contains("seatbottomrr"))
                    {
                        caps.HasFourCorner = true;
                    }

                    if (key.Contains("sideleft") || key.Contains("sideright") || key.Contains("bottomleft") || key.Contains("bottomright") ||
                        key.Contains("centerleft") || key.Contains("centerright") || key.Contains("topleft") || key.Contains("topright"))
                    {
                        caps.HasLeftRight = true;
                    }
                }
            }
            catch
            {
            }
            return caps;
        }

        /// <summary>
        /// Removes every member named by the key whose value is an object holding only a MapsStore
        /// string. The quotes around the key keep "Left" from matching inside "FrontLeft". Members
        /// whose object has other fields are left alone.
        /// </summary>
        private static string RemoveStarterSpatializationObject(string json, string spatializationKey)
        {
            try
            {
                if (String.IsNullOrWhiteSpace(json) || String.IsNullOrWhiteSpace(spatializationKey)) return json;
                string esc = Regex.Escape(spatializationKey);
                string pair = "\\\"" + esc + "\\\"\\s*:\\s*\\{\\s*\\\"MapsStore\\\"\\s*:\\s*\\\"[^\\\"]*\\\"\\s*\\}";

                // Remove the key/value and the adjacent JSON comma, preserving SimHub's object shape.
                json = Regex.Replace(json, "\\s*" + pair + "\\s*,", String.Empty, RegexOptions.Multiline);
                // The first pass removed members followed by a comma. This pass removes a last
                // member together with the comma before it, and the next pass removes a sole
                // member. For example, removing Right from {"Left": {...}, "Right": {...}} takes
                // out ", "Right": {...}".
                json = Regex.Replace(json, "\\s*,\\s*" + pair, String.Empty, RegexOptions.Multiline);
                json = Regex.Replace(json, "\\s*" + pair, String.Empty, RegexOptions.Multiline);
                return json;
            }
            catch
            {
                return json;
            }
        }

        /// <summary>
        /// Replaces only the first string-valued occurrence of the property. A property that is
        /// missing or holds a non-string value leaves the JSON unchanged.
        /// </summary>
        private static string ReplaceJsonStringProperty(string json, string propertyName, string value)
        {
            try
            {
                if (String.IsNullOrWhiteSpace(json) || String.IsNullOrWhiteSpace(propertyName)) return json;
                string pattern = "\\\"" + Regex.Escape(propertyName) + "\\\"\\s*:\\s*\\\"[^\\\"]*\\\"";
                string replacement = "\"" + propertyName + "\": \"" + JsonEscape(value ?? String.Empty) + "\"";
                return new Regex(pattern).Replace(json, replacement, 1);
            }
            catch
            {
                return json;
            }
        }

        /// <summary>
        /// Treats template entry 0 as the front source and entry 1 as the rear source, then emits
        /// one "index;enabled;gain;label;;" entry per output channel, using 0-based indexes. For
        /// example, "0;1;80;;|1;1;60;;" with front {1}, rear {2} and 4 channels gives
        /// "0;1;80;;;|1;1;60;;;|2;0;100;;;|3;0;100;;;". Channels that are not enabled keep gain
        /// 100.
        /// </summary>
        private static string TransformStarterTemplateMapsStore(string mapsStore, List<PhysicalMapRoute> routes, List<int> frontChannels, List<int> rearChannels, int maxChannel)
        {
            try
            {
                string[] parts = (mapsStore ?? String.Empty).Split('|');
                if (parts.Length == 0) return mapsStore ?? String.Empty;

                StarterMapEntry sourceA = ParseStarterMapEntry(parts, 0);
                StarterMapEntry sourceB = ParseStarterMapEntry(parts, 1);
                // Labels are written only if some template entry has a non-empty fourth field, so
                // label-free maps stay label-free.
                bool preserveLabelLikeOutputs = parts.Any(p =>
                {
                    string[] entry = (p ?? String.Empty).Split(';');
                    return entry.Length > 3 && !String.IsNullOrWhiteSpace(entry[3]);
                });

                HashSet<int> front = new HashSet<int>(frontChannels ?? new List<int>());
                HashSet<int> rear = new HashSet<int>(rearChannels ?? new List<int>());

                // Output covers at least the clamped channel count and at least as many channels
                // as the template has entries, up to 8. An 8-entry template therefore still gives
                // 8 outputs when only 2 channels are mapped.
                int maxTarget = Math.Max(Math.Max(1, Math.Min(8, maxChannel)), Math.Min(8, parts.Length));
                List<string> output = new List<string>();
                for (int channel = 1; channel <= maxTarget; channel++)
                {
                    bool enabled = false;
                    int gain = 100;

                    if (front.Contains(channel) && sourceA.Enabled)
                    {
                        enabled = true;
                        gain = sourceA.Gain;
                    }

                    // A channel that is both front and rear takes the larger of the two gains. A
                    // channel that only rear enables takes the rear gain.
                    if (rear.Contains(channel) && sourceB.Enabled)
                    {
                        gain = enabled ? Math.Max(gain, sourceB.Gain) : sourceB.Gain;
                        enabled = true;
                    }

                    string label = preserveLabelLikeOutputs
                        ? BuildStarterChannelLabel((routes ?? new List<PhysicalMapRoute>()).Where(r => r != null && r.Channel == channel).ToList(), channel)
                        : String.Empty;

                    output.Add((channel - 1).ToString(CultureInfo.InvariantCulture) + ";" + (enabled ? "1" : "0") + ";" + gain.ToString(CultureInfo.InvariantCulture) + ";" + label + ";;");
                }

                return String.Join("|", output.ToArray());
            }
            catch
            {
                return mapsStore ?? String.Empty;
            }
        }

        /// <summary>
        /// Finds the first entry whose first field parses to the source index. It reads enabled as
        /// "1" or "true" (ignoring case) and clamps gain to 0..100. "1;true;150;" gives enabled
        /// with gain 100; a missing entry gives disabled with gain 100.
        /// </summary>
        private static StarterMapEntry ParseStarterMapEntry(string[] parts, int sourceIndex)
        {
            StarterMapEntry result = new StarterMapEntry();
            result.Enabled = false;
            result.Gain = 100;

            try
            {
                if (parts == null) return result;
                string raw = parts.FirstOrDefault(p =>
                {
                    string[] fields = (p ?? String.Empty).Split(';');
                    int value;
                    return fields.Length > 0 && Int32.TryParse(fields[0], out value) && value == sourceIndex;
                });
                if (String.IsNullOrWhiteSpace(raw)) return result;
                string[] values = raw.Split(';');
                if (values.Length > 1) result.Enabled = String.Equals(values[1], "1", StringComparison.OrdinalIgnoreCase) || String.Equals(values[1], "true", StringComparison.OrdinalIgnoreCase);
                int gain;
                if (values.Length > 2 && Int32.TryParse(values[2], out gain)) result.Gain = Math.Max(0, Math.Min(100, gain));
            }
            catch
            {
            }
            return result;
        }

        /// <summary>
        /// Fallback effect map: mapped channels are on at 100, all others off at 0. Enabled {1,3}
        /// over 3 channels gives "0;1;100;|1;0;0;|2;1;100;".
        /// </summary>
        private static string BuildStarterEffectMapsStore(List<int> enabledChannels, int maxChannel)
        {
            HashSet<int> enabled = new HashSet<int>(enabledChannels ?? new List<int>());
            List<string> parts = new List<string>();
            for (int channel = 1; channel <= Math.Max(1, Math.Min(8, maxChannel)); channel++)
            {
                bool isEnabled = enabled.Contains(channel);
                parts.Add((channel - 1).ToString(CultureInfo.InvariantCulture) + ";" + (isEnabled ? "1" : "0") + ";" + (isEnabled ? "100" : "0") + ";");
            }
            return String.Join("|", parts.ToArray());
        }

        /// <summary>
        /// Fallback label map: each channel is marked 1 if any route uses it, always with gain 100,
        /// and labeled from its routes; an unmapped channel gets "Ch N".
        /// </summary>
        private static string BuildStarterChannelLabelMapsStore(List<PhysicalMapRoute> routes, int maxChannel)
        {
            List<string> parts = new List<string>();
            for (int channel = 1; channel <= Math.Max(1, Math.Min(8, maxChannel)); channel++)
            {
                string label = BuildStarterChannelLabel(routes.Where(r => r != null && r.Channel == channel).ToList(), channel);
                bool hasMapping = routes.Any(r => r != null && r.Channel == channel);
                parts.Add((channel - 1).ToString(CultureInfo.InvariantCulture) + ";" + (hasMapping ? "1" : "0") + ";100;" + label);
            }
            return String.Join("|", parts.ToArray());
        }

        /// <summary>
        /// Checks go from most to least specific and the first match wins. A channel with both a
        /// shifter and a pedal becomes "shifter/handbrake", and "backrest" is tested before "seat"
        /// and "seat" before front or rear. Names that match nothing are returned as formatted.
        /// </summary>
        private static string BuildStarterChannelLabel(List<PhysicalMapRoute> routes, int channel)
        {
            try
            {
                if (routes == null || routes.Count <= 0) return "Ch " + channel.ToString(CultureInfo.InvariantCulture);
                string physical = FormatPhysicalShakerNames(routes);
                string lower = physical.ToLowerInvariant();
                string key = NormalizeDeviceMatchKey(physical);

                if (key.Contains("shifterhandbrake") || lower.Contains("shifter") || lower.Contains("handbrake")) return "shifter/handbrake";
                if (key.Contains("brakepedal") || lower.Contains("brake pedal")) return "pedal: brake";
                if (key.Contains("throttlepedal") || lower.Contains("throttle pedal")) return "pedal: throttle";
                if (key.Contains("clutchpedal") || lower.Contains("clutch pedal")) return "pedal: clutch";
                if (key.Contains("pedalplate") || lower.Contains("pedal plate")) return "pedal plate";
                if (lower.Contains("backrest") || lower.Contains("back rest")) return "backrest";
                if (lower.Contains("seat")) return "seat";
                if (lower.Contains("front")) return "front";
                if (lower.Contains("rear")) return "rear";
                return physical;
            }
            catch
            {
                return "Ch " + channel.ToString(CultureInfo.InvariantCulture);
            }
        }
    }
}
