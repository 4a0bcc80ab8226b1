/*
 * Reads a SimHub .sichannels profile chosen in a file dialog and pulls out its effect-to-channel
 * routing matrix with string-based JSON helpers. It pairs that matrix with the latest saved
 * physical map (output channel to shaker/device), adds problem, info and OK findings, builds a
 * plain-text report, and shows the result as a WPF analysis tab. Control runs from the dialog
 * handler into the analyzer, then findings, then the report, then tab creation, selection and
 * state saving. Results, tabs and tab numbering are kept per profile path in shared dictionaries
 * and an ordered path list. Channels are fixed at 1 to 8, and physical channel 0 stands for routes
 * that apply to every channel.
 */
using Microsoft.Win32;
using EVLEREN.Core;
using EVLEREN.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
// WPF type aliases (avoid conflicts with System.Drawing)
using WpfBrushes    = System.Windows.Media.Brushes;
using WpfColor      = System.Windows.Media.Color;
using WpfColors     = System.Windows.Media.Colors;
using WpfMediaImage = System.Windows.Controls.Image;
using WSIZE         = System.Windows.Size;
using WpfProgressBar = System.Windows.Controls.ProgressBar;
using WpfUserControl = System.Windows.Controls.UserControl;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ContextMenu        = System.Windows.Controls.ContextMenu;
using ContextMenuStrip   = System.Windows.Controls.ContextMenu;
using ToolStripMenuItem  = System.Windows.Controls.MenuItem;
using EVLEREN.Core.Setup;

namespace EVLEREN.SetupAssistant
{
    public partial class MainWindow
    {
        /// <summary>
        /// Opens a .sichannels profile and converts SimHub's current EffectToChannelsMapStore into a flat Helper routing list.
        /// This does not edit the profile; it is a read-only import preview for the Helper display area.
        /// </summary>
        private void AnalyzeSimHubChannelsProfileFromDialog()
        {
            // Any failure from the dialog, the analysis or the UI refresh ends up in the status
            // text instead of escaping the handler.
            try
            {
                var dialog = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "Analyze SimHub Sound Output .sichannels profile",
                    Filter = "SimHub channel profiles (*.sichannels)|*.sichannels|All files (*.*)|*.*",
                    Multiselect = false,
                    CheckFileExists = true
                };

                // The start folder is chosen in order: the export folder, then Documents\SimHub,
                // then the completed mapping CSV folder. If none of them exists, the dialog keeps
                // its own default.
                var defaultFolder = GetSimHubEvlerenExportFolderPath();
                var parentSimHubFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "SimHub");
                if (!string.IsNullOrWhiteSpace(defaultFolder) && Directory.Exists(defaultFolder))
                    dialog.InitialDirectory = defaultFolder;
                else if (!string.IsNullOrWhiteSpace(parentSimHubFolder) && Directory.Exists(parentSimHubFolder))
                    dialog.InitialDirectory = parentSimHubFolder;
                else
                {
                    // This lookup runs only when the first two candidate folders are blank or
                    // missing.
                    var mapFolder = GetCompletedMappingCsvFolderPath();
                    if (!string.IsNullOrWhiteSpace(mapFolder) && Directory.Exists(mapFolder))
                        dialog.InitialDirectory = mapFolder;
                }

                // ShowDialog returns bool?, so comparing with true treats both false and null as
                // cancel.
                if (dialog.ShowDialog(this) != true)
                    return;

                // The analyzer returns null only for a blank or missing path. Exceptions inside it
                // still return a result whose Problems list holds the error message.
                var result = AnalyzeSimHubChannelsProfileResult(dialog.FileName);
                if (result == null)
                {
                    // MappingStatusText is checked for null before every use in this method,
                    // including the catch block.
                    if (MappingStatusText != null)
                        MappingStatusText.Text = "Could not read that SimHub .sichannels profile.";
                    return;
                }

                // The by-path cache is keyed by the full path from the result, so analyzing the
                // same file again replaces the cached entry instead of adding a second one.
                _latestSimHubProfilePath = result.ProfilePath;
                _latestSimHubProfileAnalysisText = result.ReportText;
                _simHubProfileAnalysisResultsByPath[result.ProfilePath] = result;
                // The tab must be created or refreshed before SelectSimHubProfileAnalysisTab runs.
                // Selection only finds tabs already registered in
                // _simHubProfileAnalysisTabsByPath.
                AddOrRefreshSimHubProfileAnalysisTab(result);
                SetSimHubGuideModalText(BuildSimHubHelperText());
                ShowSimHubGuideOverlay();
                SelectSimHubProfileAnalysisTab(result.ProfilePath);
                RefreshRoutingDesignerWorkspace();
                SaveSetupAssistantState();

                // The status text is set last, after the tab, overlay and saved state have all
                // been updated.
                if (MappingStatusText != null)
                    MappingStatusText.Text = "Analyzed profile: " + result.ProfileFileName + ".";
            }
            catch (Exception ex)
            {
                if (MappingStatusText != null)
                    MappingStatusText.Text = "Could not analyze SimHub profile: " + ex.Message;
            }
        }

        /// <summary>
        /// Returns only the report text, or an empty string when the analyzer returns null. After a
        /// caught exception this is the short error report.
        /// </summary>
        private string AnalyzeSimHubChannelsProfile(string path)
        {
            var result = AnalyzeSimHubChannelsProfileResult(path);
            return result == null ? string.Empty : result.ReportText;
        }


        /// <summary>
        /// Builds a structured SimHub channel-profile analysis used by the Helper analysis tab.
        /// The .sichannels file is treated as the SimHub routing matrix: row = effect, column = channel/speaker.
        /// The latest Setup Assistant CSV is treated as the physical map: output channel -> shaker/device.
        /// </summary>
        private SimHubProfileAnalysisResult AnalyzeSimHubChannelsProfileResult(string path)
        {
            // On any exception the catch returns a minimal result instead of null, so callers
            // still get a profile name, a report and one Problem entry.
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                    return null;

                // The file is handled as raw text. The Extract* and ParseTopLevelJsonObjects
                // helpers search it by property name instead of deserializing it into types.
                var json = File.ReadAllText(path);
                // Files with no ChannelSettings object are searched as a whole, as if the entire
                // file were the settings object.
                var channelSettings = ExtractJsonObjectProperty(json, "ChannelSettings");
                if (string.IsNullOrWhiteSpace(channelSettings))
                    channelSettings = json;

                var profileName = ExtractJsonStringProperty(channelSettings, "Name");
                // A missing Name falls back to the file name without extension.
                if (string.IsNullOrWhiteSpace(profileName))
                    profileName = Path.GetFileNameWithoutExtension(path);

                // OutputId, AudioMode and IsEnabled are kept as text and printed only when
                // non-blank.
                var outputId = ExtractJsonStringProperty(channelSettings, "OutputId");
                var audioMode = ExtractJsonNumberProperty(channelSettings, "AudioMode");
                var isEnabled = ExtractJsonBoolProperty(channelSettings, "IsEnabled");
                var channelLabels = ExtractSimHubChannelLabels(channelSettings);

                // All eight channel lists are created up front, so later indexing by channelNo (1
                // to 8) always finds a key and the report can loop 1 to 8 safely.
                var routesByChannel = new Dictionary<int, List<string>>();
                for (int i = 1; i <= 8; i++)
                    routesByChannel[i] = new List<string>();

                // Rows are keyed by humanized effect plus "|" plus humanized spatialization,
                // compared case-insensitively. Raw keys that humanize to the same pair merge into
                // one row.
                var routingEntries = new Dictionary<string, SimHubProfileMatrixRow>(StringComparer.OrdinalIgnoreCase);
                // EffectToChannelsMapStore is read as two levels: effect key, then spatialization
                // key, with each spatialization holding a MapsStore string.
                var effectNodes = ParseTopLevelJsonObjects(ExtractJsonObjectProperty(channelSettings, "EffectToChannelsMapStore"));
                foreach (var effectNode in effectNodes)
                {
                    var effectName = SimHubProfileText.HumanizeSimHubEffectName(effectNode.Key);
                    // Ignored effects are skipped before any row or channel route is created for
                    // them.
                    if (SimHubProfileText.IsIgnoredSimHubProfileEffect(effectNode.Key, effectName))
                        continue;

                    var spatializationNodes = ParseTopLevelJsonObjects(effectNode.Value);
                    foreach (var spatializationNode in spatializationNodes)
                    {
                        var spatialization = SimHubProfileText.HumanizeSimHubSpatialization(spatializationNode.Key);
                        // A spatialization with a blank MapsStore is skipped entirely and creates
                        // no matrix row.
                        var mapsStore = ExtractJsonStringProperty(spatializationNode.Value, "MapsStore");
                        if (string.IsNullOrWhiteSpace(mapsStore))
                            continue;

                        var entryKey = effectName + "|" + spatialization;
                        if (!routingEntries.TryGetValue(entryKey, out var existingEntry) || existingEntry == null)
                        {
                            existingEntry = new SimHubProfileMatrixRow
                            {
                                Effect = effectName,
                                Spatialization = spatialization
                            };
                            routingEntries[entryKey] = existingEntry;
                        }

                        foreach (var mapEntry in SimHubProfileText.ParseSimHubMapsStore(mapsStore))
                        {
                            // ChannelIndex is zero-based. Index 0 becomes Ch 1 and index 7 becomes
                            // Ch 8, while index 8 or a negative index falls outside 1 to 8 and is
                            // dropped.
                            var channelNo = mapEntry.ChannelIndex + 1;
                            if (channelNo < 1 || channelNo > 8)
                                continue;
                            // Stored level rules: a disabled entry stores 0, and an enabled entry
                            // stores its Level when positive, else 100. An enabled entry with
                            // Level 0 stores 100, and one with Level 65 stores 65. If a row sees
                            // the same channel twice, the last entry wins.
                            existingEntry.ChannelLevels[channelNo] = mapEntry.Enabled ? (mapEntry.Level > 0 ? mapEntry.Level : 100) : 0;

                            // Disabled entries still update the matrix row above but add no
                            // channel route text.
                            if (!mapEntry.Enabled)
                                continue;
                            // A suffix appears only for positive levels other than 100. Level 65
                            // gives "Name (65%)", while level 100 or 0 gives just "Name".
                            var routeText = effectName;
                            if (mapEntry.Level > 0 && mapEntry.Level != 100)
                                routeText += " (" + mapEntry.Level.ToString(CultureInfo.InvariantCulture) + "%)";
                            // The Contains check is case-sensitive. An effect routed to a channel
                            // at the same level from two spatializations is listed only once for
                            // that channel.
                            if (!routesByChannel[channelNo].Contains(routeText))
                                routesByChannel[channelNo].Add(routeText);

                        }
                    }
                }

                // Each channel's route list is sorted case-insensitively so the report and tab
                // list effects alphabetically.
                foreach (var key in routesByChannel.Keys.ToList())
                    routesByChannel[key].Sort(StringComparer.OrdinalIgnoreCase);

                var routes = LoadLatestPhysicalMapRoutes();
                // When the physical map names several devices, routes are narrowed to the device
                // that matches this profile's name, output id or file name.
                routes = FilterPhysicalRoutesForProfile(routes, profileName, outputId, Path.GetFileNameWithoutExtension(path));
                // The cached latest mapping CSV path is preferred. The lookup runs only when that
                // cache is blank.
                var csvPath = !string.IsNullOrWhiteSpace(_latestCompletedMappingCsvPath)
                    ? _latestCompletedMappingCsvPath
                    : GetLatestCompletedMappingCsvPath();

                var result = new SimHubProfileAnalysisResult
                {
                    ProfilePath = Path.GetFullPath(path),
                    ProfileFileName = Path.GetFileName(path),
                    ProfileName = profileName,
                    TargetDeviceName = GuessSinglePhysicalDeviceName(routes),
                    OutputId = outputId,
                    AudioMode = audioMode,
                    IsEnabled = isEnabled,
                    MappingCsvPath = csvPath ?? string.Empty,
                    MappingCsvName = string.IsNullOrWhiteSpace(csvPath) ? string.Empty : Path.GetFileName(csvPath),
                    ChannelLabels = channelLabels,
                    RoutesByChannel = routesByChannel,
                    RoutingRows = routingEntries.Values.OrderBy(r => r.Effect, StringComparer.OrdinalIgnoreCase).ThenBy(r => r.Spatialization, StringComparer.OrdinalIgnoreCase).ToList(),
                    PhysicalRoutes = routes
                };

                // Findings must be added before the report is built, because the report prints the
                // Problems, Warnings and Info lists and their counts.
                BuildSimHubProfileAnalysisFindings(result);
                result.ReportText = BuildSimHubProfileAnalysisReport(result);
                return result;
            }
            catch (Exception ex)
            {
                // This fallback ProfilePath is the raw path, not Path.GetFullPath. It is empty
                // when path was null.
                return new SimHubProfileAnalysisResult
                {
                    ProfilePath = path ?? string.Empty,
                    ProfileFileName = string.IsNullOrWhiteSpace(path) ? "profile" : Path.GetFileName(path),
                    ProfileName = string.IsNullOrWhiteSpace(path) ? "profile" : Path.GetFileNameWithoutExtension(path),
                    ReportText = "SimHub Helper ::: .sichannels profile analysis" + Environment.NewLine + "Could not analyze profile: " + ex.Message,
                    Problems = { "Could not analyze profile: " + ex.Message }
                };
            }
        }

        /// <summary>
        /// Null routes are dropped first. With zero or one distinct device the list is returned as
        /// is. With several devices, only routes whose device matches the combined identity text
        /// are kept. For example, with devices X and Y where only Y matches, just Y's routes come
        /// back; if neither matches, all routes are returned unchanged.
        /// </summary>
        private static List<PhysicalMapRoute> FilterPhysicalRoutesForProfile(List<PhysicalMapRoute> routes, string profileName, string outputId, string profileFileName)
        {
            try
            {
                var list = (routes ?? new List<PhysicalMapRoute>()).Where(r => r != null).ToList();
                if (list.Count <= 0)
                    return list;

                // Device names are trimmed and compared case-insensitively, so "Dev " and "dev"
                // count as one device.
                var devices = list.Select(r => r.Device).Where(d => !string.IsNullOrWhiteSpace(d)).Select(d => d.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                if (devices.Count <= 1)
                    return list;

                var identityText = ((profileName ?? string.Empty) + " " + (outputId ?? string.Empty) + " " + (profileFileName ?? string.Empty)).Trim();
                var matching = list.Where(r => DeviceTextMatches(identityText, r.Device)).ToList();
                return matching.Count > 0 ? matching : list;
            }
            catch
            {
                // On an exception the original list is returned, including any null entries.
                return routes ?? new List<PhysicalMapRoute>();
            }
        }

        /// <summary>
        /// Uses the same trimmed, case-insensitive distinct rule as the filter. Exactly one device
        /// name gives that name; zero or several give an empty string.
        /// </summary>
        private static string GuessSinglePhysicalDeviceName(List<PhysicalMapRoute> routes)
        {
            try
            {
                var devices = (routes ?? new List<PhysicalMapRoute>())
                    .Where(r => r != null && !string.IsNullOrWhiteSpace(r.Device))
                    .Select(r => r.Device.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                return devices.Count == 1 ? devices[0] : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Appends findings to the result's lists without clearing them first, so it should run
        /// once per result. Warnings are never added here.
        /// </summary>
        private void BuildSimHubProfileAnalysisFindings(SimHubProfileAnalysisResult analysis)
        {
            if (analysis == null)
                return;

            var physicalByChannel = analysis.PhysicalRoutesByChannel();
            var activeChannelCount = analysis.ActiveChannelCount();
            // Channel 0 (all-channel physical routes) is excluded from this count, so all-channel
            // routes alone never produce the OK line.
            var mappedChannelCount = physicalByChannel.Keys.Count(k => k > 0);

            if (analysis.PhysicalRoutes == null || analysis.PhysicalRoutes.Count <= 0)
                analysis.Problems.Add("No completed Setup Assistant physical map was found. Run mapping first.");

            if (activeChannelCount <= 0)
                analysis.Problems.Add("No enabled effect routes were found in this profile.");

            // Each channel 1 to 8 gets at most one finding. The third branch is reached only when
            // a channel has both routes and shakers. For example, 19 routes with a mapped shaker
            // adds an Info note, while 18 adds nothing.
            for (int i = 1; i <= 8; i++)
            {
                var routes = analysis.ActiveRoutesForChannel(i);
                var physical = analysis.PhysicalRoutesForChannel(i);

                if (routes.Count > 0 && physical.Count <= 0)
                    analysis.Problems.Add("Ch " + i.ToString(CultureInfo.InvariantCulture) + " has profile output but no mapped shaker.");
                else if (routes.Count <= 0 && physical.Count > 0)
                    analysis.Problems.Add("Ch " + i.ToString(CultureInfo.InvariantCulture) + " has mapped shaker(s) but no enabled profile output.");
                else if (routes.Count > 18 && physical.Count > 0)
                    analysis.InfoMessages.Add("Ch " + i.ToString(CultureInfo.InvariantCulture) + " is a shared/layered channel for " + FormatPhysicalShakerNames(physical) + "; all routed effects on this channel will be felt by those shakers.");
            }

            // The "line up" OK message needs at least one active channel, at least one mapped
            // channel other than 0, and no Problems at all.
            if (activeChannelCount > 0 && mappedChannelCount > 0 && analysis.Problems.Count <= 0)
                analysis.OkMessages.Add("Profile channels line up with the saved Setup Assistant map.");

            if (!string.IsNullOrWhiteSpace(analysis.MappingCsvName))
                analysis.OkMessages.Add("Physical map: " + analysis.MappingCsvName + ".");

            // This note is always added, so InfoMessages is never empty after this method runs.
            analysis.InfoMessages.Add("Read-only analysis. No .sichannels file was edited.");
        }

        /// <summary>
        /// Builds the report as a list of lines joined with Environment.NewLine. The sections run
        /// in this order: header, Summary counts, Issues or Status, Notes, Channel map, all-channel
        /// routes and a closing note.
        /// </summary>
        private string BuildSimHubProfileAnalysisReport(SimHubProfileAnalysisResult analysis)
        {
            if (analysis == null)
                return string.Empty;

            var lines = new List<string>();
            lines.Add("Profile path: " + analysis.ProfilePath);
            lines.Add("SimHub Helper ::: profile analysis");
            lines.Add("Profile: " + analysis.ProfileFileName);
            lines.Add("Name: " + analysis.ProfileName);
            if (!string.IsNullOrWhiteSpace(analysis.TargetDeviceName))
                lines.Add("Output device: " + analysis.TargetDeviceName);
            if (!string.IsNullOrWhiteSpace(analysis.OutputId))
                lines.Add("Output id: " + analysis.OutputId);
            if (!string.IsNullOrWhiteSpace(analysis.AudioMode))
                lines.Add("Audio mode: " + analysis.AudioMode + " (3 usually means Custom channel map)");
            if (!string.IsNullOrWhiteSpace(analysis.IsEnabled))
                lines.Add("Enabled: " + analysis.IsEnabled);
            if (!string.IsNullOrWhiteSpace(analysis.MappingCsvName))
                lines.Add("Physical map: " + analysis.MappingCsvName);

            lines.Add(string.Empty);
            lines.Add("Summary");
            lines.Add("- Mapped channels: " + analysis.MappedChannelCount().ToString(CultureInfo.InvariantCulture));
            lines.Add("- Mapped shakers: " + analysis.MappedShakerCount().ToString(CultureInfo.InvariantCulture));
            lines.Add("- Profile channels used: " + analysis.ActiveChannelCount().ToString(CultureInfo.InvariantCulture));
            lines.Add("- Problems: " + analysis.Problems.Count.ToString(CultureInfo.InvariantCulture));
            lines.Add("- Warnings: " + analysis.Warnings.Count.ToString(CultureInfo.InvariantCulture));
            lines.Add(string.Empty);

            // The OK status line depends only on empty Problems and Warnings. It does not depend
            // on whether the findings step added its OK message.
            if (analysis.Problems.Count > 0 || analysis.Warnings.Count > 0)
            {
                lines.Add("Issues");
                foreach (var item in analysis.Problems)
                    lines.Add("Problem: " + item);
                foreach (var item in analysis.Warnings)
                    lines.Add("Warning: " + item);
                lines.Add(string.Empty);
            }
            else
            {
                lines.Add("Status");
                lines.Add("OK: No obvious profile/map mismatch found.");
                lines.Add(string.Empty);
            }

            if (analysis.InfoMessages.Count > 0)
            {
                lines.Add("Notes");
                foreach (var item in analysis.InfoMessages)
                    lines.Add("Info: " + item);
                lines.Add(string.Empty);
            }

            lines.Add("Channel map");
            // Channels with neither effect routes nor mapped shakers are left out of the channel
            // map section.
            for (int channelNo = 1; channelNo <= 8; channelNo++)
            {
                var routes = analysis.ActiveRoutesForChannel(channelNo);
                var physical = analysis.PhysicalRoutesForChannel(channelNo);
                if (routes.Count <= 0 && physical.Count <= 0)
                    continue;

                lines.Add("Ch " + channelNo.ToString(CultureInfo.InvariantCulture) + FormatChannelLabelSuffix(analysis, channelNo));
                lines.Add("Mapped: " + (physical.Count > 0 ? FormatPhysicalShakerNames(physical) : "none"));
                lines.Add("Device: " + (physical.Count > 0 ? FormatPhysicalDevices(physical) : "none"));
                if (routes.Count > 0)
                {
                    lines.Add("Effects:");
                    foreach (var route in routes)
                        lines.Add("- " + route);
                }
                else
                {
                    lines.Add("Effects: none");
                }
                lines.Add(string.Empty);
            }

            // Physical routes on channel 0 are listed once in their own section instead of under
            // each channel.
            var allRoutes = analysis.PhysicalRoutesForChannel(0);
            if (allRoutes.Count > 0)
            {
                lines.Add("All-channel test routes: " + FormatPhysicalRoutes(allRoutes));
                lines.Add("Info: all-channel routes are broad test/output routes; verify them manually in SimHub.");
                lines.Add(string.Empty);
            }

            lines.Add("Note: read-only. This combines the selected SimHub routing matrix with the latest saved Setup Assistant physical map.");

            return string.Join(Environment.NewLine, lines.ToArray());
        }

        /// <summary>
        /// Selects the tab registered for this path and scrolls it to the top. The action panel is
        /// refreshed even when no tab matches, but not when the path is blank or the TabControl is
        /// missing.
        /// </summary>
        private void SelectSimHubProfileAnalysisTab(string profilePath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(profilePath))
                    return;

                var tabs = FindName("SimHubGuideAnalysisTabs") as TabControl;
                if (tabs == null)
                    return;

                TabItem tab;
                if (_simHubProfileAnalysisTabsByPath.TryGetValue(profilePath, out tab) && tab != null)
                {
                    tabs.SelectedItem = tab;
                    ScrollAnalysisTabToTop(tab);
                }

                RefreshSimHubAnalysisActionPanel();
            }
            catch { }
        }


        /// <summary>
        /// The scroll is queued through the dispatcher instead of running inline. If no
        /// ScrollViewer is found in the tab content, nothing happens. The Loaded handler set in
        /// BuildSimHubProfileAnalysisTabContent also scrolls that viewer to the top.
        /// </summary>
        private void ScrollAnalysisTabToTop(TabItem tab)
        {
            try
            {
                if (tab == null)
                    return;

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        var scroller = FindVisualChild<ScrollViewer>(tab.Content as DependencyObject);
                        if (scroller != null)
                            scroller.ScrollToTop();
                    }
                    catch { }
                }));
            }
            catch { }
        }

        /// <summary>
        /// Depth-first search: each child is tested, then its own subtree is searched, before
        /// moving to the next sibling, and the first match is returned. It returns null for a null
        /// root, when nothing matches, or after an exception.
        /// </summary>
        private static T FindVisualChild<T>(DependencyObject root) where T : DependencyObject
        {
            if (root == null)
                return null;

            try
            {
                var count = VisualTreeHelper.GetChildrenCount(root);
                for (int i = 0; i < count; i++)
                {
                    var child = VisualTreeHelper.GetChild(root, i);
                    var match = child as T;
                    if (match != null)
                        return match;

                    var nested = FindVisualChild<T>(child);
                    if (nested != null)
                        return nested;
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// A TabItem is created only the first time a path is seen. It is added to the path
        /// dictionary, the case-insensitive order list and the TabControl. Header, tooltip and
        /// content are rebuilt on every call, so re-analyzing a file updates its existing tab.
        /// </summary>
        private void AddOrRefreshSimHubProfileAnalysisTab(SimHubProfileAnalysisResult analysis)
        {
            try
            {
                var tabs = FindName("SimHubGuideAnalysisTabs") as TabControl;
                if (tabs == null || analysis == null)
                    return;

                TabItem tab;
                // A null entry in the dictionary is treated like a missing one and replaced with a
                // new tab.
                if (!_simHubProfileAnalysisTabsByPath.TryGetValue(analysis.ProfilePath, out tab) || tab == null)
                {
                    tab = new TabItem();
                    _simHubProfileAnalysisTabsByPath[analysis.ProfilePath] = tab;
                    if (!_simHubProfileAnalysisPathOrder.Any(p => string.Equals(p, analysis.ProfilePath, StringComparison.OrdinalIgnoreCase)))
                        _simHubProfileAnalysisPathOrder.Add(analysis.ProfilePath);
                    tabs.Items.Add(tab);
                }

                // The number comes from the path's position in the order list, so a reused tab
                // keeps its original number.
                var tabNumber = GetAnalysisTabNumber(analysis.ProfilePath);

                tab.Header = BuildAnalysisTabHeader(analysis, tabNumber);
                tab.ToolTip = analysis.ProfilePath;
                tab.Content = BuildSimHubProfileAnalysisTabContent(analysis);
                tabs.SelectedItem = tab;
                ScrollAnalysisTabToTop(tab);
                RefreshSimHubAnalysisTabsVisibility();
                RefreshSimHubAnalysisActionPanel();
                RefreshSimHubHelperFooterButtonState();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the 1-based position of the path in the order list, compared case-insensitively.
        /// With order [a, b], path b gives 2 and an unknown path gives 3, the number it would get
        /// if appended next.
        /// </summary>
        private int GetAnalysisTabNumber(string profilePath)
        {
            try
            {
                for (int i = 0; i < _simHubProfileAnalysisPathOrder.Count; i++)
                {
                    if (string.Equals(_simHubProfileAnalysisPathOrder[i], profilePath, StringComparison.OrdinalIgnoreCase))
                        return i + 1;
                }
            }
            catch { }

            return _simHubProfileAnalysisPathOrder.Count + 1;
        }

        /// <summary>
        /// Builds a header panel holding a numbered label and a close button. If building the panel
        /// throws, a plain "N: Profile" string is returned instead.
        /// </summary>
        private object BuildAnalysisTabHeader(SimHubProfileAnalysisResult analysis, int tabNumber)
        {
            try
            {
                var shortName = Path.GetFileNameWithoutExtension(analysis.ProfileFileName);
                if (string.IsNullOrWhiteSpace(shortName))
                    shortName = "Profile";
                // Names longer than 28 characters are cut to 25 plus "...". A 30-character name
                // becomes 28 characters, and a name of exactly 28 is kept whole.
                if (shortName.Length > 28)
                    shortName = shortName.Substring(0, 25) + "...";

                // The profile path is put in both Tag properties so the close handler can tell
                // which tab's button was clicked.
                var pathTag = analysis.ProfilePath ?? string.Empty;

                var panel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Center,
                    Tag = pathTag
                };

                panel.Children.Add(new TextBlock
                {
                    Text = tabNumber.ToString(CultureInfo.InvariantCulture) + ": " + shortName,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 6, 0)
                });

                var close = new Button
                {
                    Content = "×",
                    Tag = pathTag,
                    Width = 18,
                    Height = 18,
                    Padding = new Thickness(0),
                    Margin = new Thickness(0),
                    FontSize = 12,
                    ToolTip = "Close analysis",
                    FocusVisualStyle = null
                };
                close.Click += AnalysisTabCloseButton_Click;
                panel.Children.Add(close);

                return panel;
            }
            catch
            {
                return tabNumber.ToString(CultureInfo.InvariantCulture) + ": Profile";
            }
        }

        /// <summary>
        /// Expects a non-null analysis; AddOrRefreshSimHubProfileAnalysisTab checks this before
        /// calling. The layout stacks the path, a status pill, a summary, issues, notes, the
        /// spatialization matrix and a collapsed raw report inside a height-limited scroll viewer.
        /// </summary>
        private FrameworkElement BuildSimHubProfileAnalysisTabContent(SimHubProfileAnalysisResult analysis)
        {
            var panel = new System.Windows.Controls.StackPanel
            {
                Margin = new System.Windows.Thickness(12, 10, 16, 12)
            };

            AddAnalysisText(panel, "Profile path: " + analysis.ProfilePath, "#FFEDE4C1", true);

            AddAnalysisTitle(panel, "Status");
            // The status pill follows a fixed priority: Problem if any exist, else Warning, else
            // OK.
            if (analysis.Problems.Count > 0)
                AddAnalysisPill(panel, "Problem", analysis.Problems.Count.ToString(CultureInfo.InvariantCulture) + " problem(s) found", "#FFFF7676");
            else if (analysis.Warnings.Count > 0)
                AddAnalysisPill(panel, "Warning", analysis.Warnings.Count.ToString(CultureInfo.InvariantCulture) + " item(s) worth checking", "#FF94804D");
            else
                AddAnalysisPill(panel, "OK", "No obvious profile/map mismatch found", "#FF8FD47A");

            AddAnalysisTitle(panel, "Summary");
            AddAnalysisText(panel, "Profile: " + analysis.ProfileFileName, "#FFEDE4C1", true);
            if (!string.IsNullOrWhiteSpace(analysis.ProfileName))
                AddAnalysisText(panel, "Name: " + analysis.ProfileName, null, false);
            if (!string.IsNullOrWhiteSpace(analysis.TargetDeviceName))
                AddAnalysisText(panel, "Output device: " + analysis.TargetDeviceName, null, false);
            if (!string.IsNullOrWhiteSpace(analysis.MappingCsvName))
                AddAnalysisText(panel, "Physical map: " + analysis.MappingCsvName, null, false);

            // These three counts use the same result methods as the report's Summary section, so
            // the tab and the raw text agree.
            AddAnalysisText(
                panel,
                "Mapped channels: " + analysis.MappedChannelCount().ToString(CultureInfo.InvariantCulture)
                + " | Mapped shakers: " + analysis.MappedShakerCount().ToString(CultureInfo.InvariantCulture)
                + " | Profile channels used: " + analysis.ActiveChannelCount().ToString(CultureInfo.InvariantCulture),
                null,
                false);

            // The per-channel shaker line is added only when the summary text is non-blank.
            var channelShakerSummary = BuildMappedShakersByChannelSummary(analysis);
            if (!string.IsNullOrWhiteSpace(channelShakerSummary))
                AddAnalysisText(panel, channelShakerSummary, "#FFD7C17A", false);

            if (analysis.Problems.Count > 0 || analysis.Warnings.Count > 0)
            {
                AddAnalysisTitle(panel, "Issues");
                foreach (var item in analysis.Problems)
                    AddAnalysisIssue(panel, "Problem", item, "#FFFF7676");
                foreach (var item in analysis.Warnings)
                    AddAnalysisIssue(panel, "Warning", item, "#FF94804D");
            }

            // InfoMessages always holds at least the read-only note once findings have run, so the
            // Notes section normally appears.
            if (analysis.InfoMessages.Count > 0)
            {
                AddAnalysisTitle(panel, "Notes");
                foreach (var item in analysis.InfoMessages)
                    AddAnalysisIssue(panel, "Info", item, "#FFC8C8C8");
            }

            AddAnalysisTitle(panel, "Spatialization matrix");
            AddAnalysisSpatializationMatrix(panel, analysis);

            // The raw report is shown in a fixed-width font with wrapping, inside an expander that
            // starts collapsed.
            var raw = new System.Windows.Controls.TextBlock
            {
                Text = analysis.ReportText ?? string.Empty,
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                FontSize = 11,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Foreground = EvlerenUiBrushes.BrushFromHex("#FFDDDDDD"),
                Margin = new System.Windows.Thickness(0, 6, 0, 0)
            };

            var expander = new System.Windows.Controls.Expander
            {
                Header = "Raw details",
                Margin = new System.Windows.Thickness(0, 10, 0, 0),
                Content = raw,
                IsExpanded = false,
                Foreground = EvlerenUiBrushes.BrushFromHex("#FF94804D"),
                Background = EvlerenUiBrushes.BrushFromHex("#FF111111")
            };
            panel.Children.Add(expander);

            // Important: keep tab contents at the top unless the user scrolls.
            var scroller = new System.Windows.Controls.ScrollViewer
            {
                VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled,
                MaxHeight = 540,
                Background = EvlerenUiBrushes.BrushFromHex("#FF111111"),
                Content = panel
            };

            // Each time the viewer is loaded it is moved back to the top, and any exception from
            // the scroll is ignored.
            scroller.Loaded += (_, __) =>
            {
                try
                {
                    scroller.ScrollToTop();
                }
                catch
                {
                }
            };

            // The returned Border wraps the scroll viewer and uses the same dark background.
            return new System.Windows.Controls.Border
            {
                Background = EvlerenUiBrushes.BrushFromHex("#FF111111"),
                BorderBrush = EvlerenUiBrushes.BrushFromHex("#665C5238"),
                BorderThickness = new System.Windows.Thickness(0),
                Child = scroller
            };
        }
    }
}
