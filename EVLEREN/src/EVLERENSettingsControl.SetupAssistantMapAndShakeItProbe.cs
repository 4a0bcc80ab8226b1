/*
 * Wires the global gain rail's buttons, slider and mouse wheel into the settings control, and
 * reads the Setup Assistant's files to drive the shared rig overview and its route labels. The
 * Setup Assistant button loads zone ids from the newest mapping CSV, or from layout-zones.txt when
 * the CSV yields none, and applies them to the shared overview. Route lookups read the same newest
 * CSV to find a zone's device and channel, then look for effects in EVLEREN_*.sichannels profiles
 * or in SimHub's live, exported or saved routing. The ShakeIt probe button works in dev mode only:
 * it writes a read-only diagnostic text file on a background thread and posts the outcome back to
 * the UI thread. Nearly every step swallows its own exceptions and falls back to an empty set,
 * empty string, zero or DateTime.MinValue rather than raising errors.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using EVLEREN.Core;
using EVLEREN.UI;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Documents;
using SimHub.Plugins;
using System.Globalization;
using System.Runtime.Serialization.Json;
using Newtonsoft.Json;
using EVLEREN.Core.Setup;

namespace EVLEREN
{
    /// <summary>
    /// Interaction logic for EVLERENSettingsControl.xaml
    /// </summary>
    public partial class EVLERENSettingsControl : UserControl
    {
        /// <summary>
        /// Subscribes the rail and slider handlers once the control is loaded, or at once if it
        /// already is. Each event is detached before being attached, so repeated calls, or the
        /// Loaded handler firing again, leave a single subscription instead of handlers that fire
        /// twice per click or wheel tick.
        /// </summary>
        private void InstallRigGlobalGainRailHandlers()
        {
            try
            {
                // Declared first and assigned on the next statement so the lambda can refer to
                // itself when it unsubscribes from Loaded.
                RoutedEventHandler attachLoaded = null;

                attachLoaded = (s, e) =>
                {
                    try
                    {
                        if (RigViewGlobalGainRail != null)
                        {
                            RigViewGlobalGainRail.SetupAssistantClicked -= RigViewGlobalGainRail_SetupAssistantClicked;
                            RigViewGlobalGainRail.SetupAssistantClicked += RigViewGlobalGainRail_SetupAssistantClicked;

                            RigViewGlobalGainRail.ShakeItLiveProbeClicked -= RigViewGlobalGainRail_ShakeItLiveProbeClicked;
                            RigViewGlobalGainRail.ShakeItLiveProbeClicked += RigViewGlobalGainRail_ShakeItLiveProbeClicked;
                        }

                        var slider = RigViewGlobalGainRail != null ? RigViewGlobalGainRail.GlobalGainSlider : null;
                        if (slider != null)
                        {
                            slider.ValueChanged -= AnySliderChanged;
                            slider.ValueChanged += AnySliderChanged;
                            // RemoveHandler matches by target and method, so a fresh delegate
                            // instance still removes an earlier one for the same method.
                            slider.RemoveHandler(UIElement.PreviewMouseWheelEvent, new MouseWheelEventHandler(RigD7GlobalGainRail_PreviewMouseWheel));
                            slider.RemoveHandler(UIElement.MouseWheelEvent, new MouseWheelEventHandler(RigD7GlobalGainRail_PreviewMouseWheel));
                            // The true argument makes the wheel handler run even when the slider
                            // or a child has already marked the event handled. The tunnelling
                            // preview event and the bubbling event both go to the same handler.
                            slider.AddHandler(UIElement.PreviewMouseWheelEvent, new MouseWheelEventHandler(RigD7GlobalGainRail_PreviewMouseWheel), true);
                            slider.AddHandler(UIElement.MouseWheelEvent, new MouseWheelEventHandler(RigD7GlobalGainRail_PreviewMouseWheel), true);
                        }
                    }
                    catch
                    {
                    }

                    // Runs after the attach attempt whether or not it failed, so the handler fires
                    // at most once per Loaded subscription; when it is invoked directly below,
                    // removing a handler that was never added has no effect.
                    try { Loaded -= attachLoaded; } catch { }
                };

                // A control that already reports IsLoaded has raised Loaded, so waiting for it
                // could leave the handlers detached; attach immediately instead.
                if (IsLoaded)
                {
                    attachLoaded(this, new RoutedEventArgs());
                }
                else
                {
                    Loaded += attachLoaded;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Pushes the current Setup Assistant zones into the shared overview before launching or
        /// switching to the assistant, so the overview reflects the saved map while the assistant
        /// opens.
        /// </summary>
        private void RigViewGlobalGainRail_SetupAssistantClicked(object sender, EventArgs e)
        {
            ApplySetupAssistantPhysicalMapToPluginOverview();
            LaunchOrSwitchToSetupAssistant();
        }

        private void RigViewGlobalGainRail_ShakeItLiveProbeClicked(object sender, EventArgs e)
        {
            try
            {
                var plugin = Plugin;
                // A null plugin is treated the same as dev mode being off.
                if (plugin == null || !plugin.IsDevMode)
                {
                    ShowRigOverviewStatusHint("ShakeIt live probe is available in dev mode only.", true);
                    return;
                }

                ShowRigOverviewStatusHint("Writing ShakeIt live probe...", true);

                // Read on the UI thread before the background task starts; the task only uses
                // these captured references.
                var manager = plugin.PluginManager;

                // The file write runs off the UI thread so disk I/O and object inspection do not
                // stall the settings control. Exceptions inside become the error text rather than
                // escaping the task.
                Task.Run(() =>
                {
                    string path = string.Empty;
                    string error = string.Empty;

                    try
                    {
                        path = WriteManualSimHubLiveShakeItProbeForPluginOverview(plugin, manager);
                    }
                    catch (Exception ex)
                    {
                        error = ex.Message;
                    }

                    try
                    {
                        // The outcome is shown through the control's Dispatcher because this code
                        // runs on a thread-pool thread. A non-empty path means success; otherwise
                        // the exception message, when there is one, is appended after a colon.
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (!string.IsNullOrWhiteSpace(path))
                            {
                                ShowRigOverviewStatusHint("ShakeIt live probe written: " + Path.GetFileName(path), true);
                            }
                            else
                            {
                                ShowRigOverviewStatusHint("ShakeIt live probe failed" + (string.IsNullOrWhiteSpace(error) ? "." : ": " + error), true);
                            }
                        }));
                    }
                    catch
                    {
                    }
                });
            }
            catch
            {
                // Reached only when something fails before or while scheduling the task; failures
                // during the write are reported from inside the task.
                ShowRigOverviewStatusHint("ShakeIt live probe could not start.", true);
            }
        }

        /// <summary>
        /// Makes sure the shared overview exists, then applies the zones twice: once immediately,
        /// and once more at Loaded dispatcher priority with zones and FOV mode read afresh. The
        /// second pass runs after pending layout work, so its values win if the overview was still
        /// being set up or the files changed in between. If the overview cannot be installed, the
        /// method does nothing.
        /// </summary>
        private void ApplySetupAssistantPhysicalMapToPluginOverview()
        {
            try
            {
                if (_sharedRigOverview == null)
                {
                    TryInstallSharedRigOverview();
                    if (_sharedRigOverview == null) return;
                }

                var zones = LoadSetupAssistantPhysicalZonesForPluginOverview();

                _sharedRigOverview.SetSetupLayoutSelectionMode(false);
                _sharedRigOverview.SetInstalledSetupZones(zones);
                SetSharedRigOverviewFovMode(_rigFovViewVisible);

                try
                {
                    _sharedRigOverview.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            var latestZones = LoadSetupAssistantPhysicalZonesForPluginOverview();
                            _sharedRigOverview.SetSetupLayoutSelectionMode(false);
                            _sharedRigOverview.SetInstalledSetupZones(latestZones);
                            SetSharedRigOverviewFovMode(_rigFovViewVisible);
                        }
                        catch
                        {
                        }
                    }), DispatcherPriority.Loaded);
                }
                catch
                {
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns a case-insensitive set of normalized zone ids, so ids differing only in letter
        /// case count once. Zones from the newest mapping CSV take precedence; layout-zones.txt,
        /// one id per line, is read only when no CSV exists or the CSV produced no zones. Any
        /// failure returns whatever was collected so far, possibly an empty set.
        /// </summary>
        private static IEnumerable<string> LoadSetupAssistantPhysicalZonesForPluginOverview()
        {
            var outZones = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                var folder = GetSetupAssistantDataFolderForPluginOverview();
                if (string.IsNullOrWhiteSpace(folder)) return outZones;

                var csv = GetLatestSetupAssistantMappingCsvForPluginOverview(folder);
                if (!string.IsNullOrWhiteSpace(csv) && File.Exists(csv))
                {
                    LoadSetupAssistantZonesFromMappingCsv(csv, outZones);
                    if (outZones.Count > 0) return outZones;
                }

                var physicalPath = Path.Combine(folder, "layout-zones.txt");
                if (File.Exists(physicalPath))
                {
                    foreach (var line in File.ReadAllLines(physicalPath))
                    {
                        // Blank lines, and lines that normalize to whitespace, are dropped.
                        var id = RigSetupMappingCsv.NormalizeZoneId(line);
                        if (!string.IsNullOrWhiteSpace(id)) outZones.Add(id);
                    }
                }
            }
            catch
            {
            }

            return outZones;
        }

        private static string GetSetupAssistantDataFolderForPluginOverview()
        {
            try
            {
                // Resolves to %LOCALAPPDATA%\EVLEREN\SetupAssistant. The folder is not created
                // here.
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "EVLEREN",
                    "SetupAssistant");
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Picks the mapping CSV with the newest last-write time in the folder, not the one with
        /// the highest name. The comparer puts b before a, so the sort is descending and files[0]
        /// is the newest. Returns empty when the folder is missing or holds no matching file.
        /// </summary>
        private static string GetLatestSetupAssistantMappingCsvForPluginOverview(string folder)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return string.Empty;

                var files = Directory.GetFiles(folder, "MCP4SHSAmap*.csv");
                if (files == null || files.Length == 0) return string.Empty;

                Array.Sort(files, (a, b) =>
                {
                    try
                    {
                        return File.GetLastWriteTimeUtc(b).CompareTo(File.GetLastWriteTimeUtc(a));
                    }
                    catch
                    {
                        // If a timestamp cannot be read for a pair, that pair is ordered by file
                        // name instead, descending and case-insensitive.
                        return string.Compare(b, a, StringComparison.OrdinalIgnoreCase);
                    }
                });

                return files[0];
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns the newest UTC write time among layout-zones.txt, the latest mapping CSV and
        /// every EVLEREN_*.sichannels profile. The result is DateTime.MinValue when none exist or
        /// reading fails.
        /// </summary>
        private static DateTime GetSetupAssistantSharedStateStampForPluginOverview()
        {
            try
            {
                // Starting at DateTime.MinValue means any real file time replaces it, and callers
                // can tell "no files" from a genuine stamp.
                var latest = DateTime.MinValue;
                var folder = GetSetupAssistantDataFolderForPluginOverview();

                if (!string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder))
                {
                    var layoutZones = Path.Combine(folder, "layout-zones.txt");
                    if (File.Exists(layoutZones))
                        latest = MaxDateTime(latest, File.GetLastWriteTimeUtc(layoutZones));

                    var mappingCsv = GetLatestSetupAssistantMappingCsvForPluginOverview(folder);
                    if (!string.IsNullOrWhiteSpace(mappingCsv) && File.Exists(mappingCsv))
                        latest = MaxDateTime(latest, File.GetLastWriteTimeUtc(mappingCsv));
                }

                var profileFolder = GetSimHubEvlerenProfileFolderForPluginOverview();
                if (!string.IsNullOrWhiteSpace(profileFolder) && Directory.Exists(profileFolder))
                {
                    // Each profile is read inside its own try, so one unreadable file does not
                    // drop the times of the others.
                    foreach (var file in Directory.GetFiles(profileFolder, "EVLEREN_*.sichannels"))
                    {
                        try
                        {
                            latest = MaxDateTime(latest, File.GetLastWriteTimeUtc(file));
                        }
                        catch
                        {
                        }
                    }
                }

                return latest;
            }
            catch
            {
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Returns a on a tie. DateTime comparison looks at ticks only, so the inputs need to be in
        /// one time zone; every call here passes GetLastWriteTimeUtc values.
        /// </summary>
        private static DateTime MaxDateTime(DateTime a, DateTime b)
        {
            return b > a ? b : a;
        }

        /// <summary>
        /// Adds the normalized id from the fourth column of each data row; the first line is a
        /// header and is skipped. Rows with fewer than four fields or a blank zone are ignored. Ids
        /// already added stay in the set if reading fails partway.
        /// </summary>
        private static void LoadSetupAssistantZonesFromMappingCsv(string csvPath, HashSet<string> zones)
        {
            try
            {
                if (zones == null || string.IsNullOrWhiteSpace(csvPath) || !File.Exists(csvPath)) return;

                var lines = File.ReadAllLines(csvPath);
                for (int i = 1; i < lines.Length; i++)
                {
                    var parts = RigSetupMappingCsv.ParseCsvLine(lines[i]);
                    if (parts.Count < 4) continue;

                    var zone = RigSetupMappingCsv.NormalizeZoneId(parts[3]);
                    if (string.IsNullOrWhiteSpace(zone)) continue;

                    zones.Add(zone);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Convenience overload for callers that only need the display text; the device, channel
        /// and shaker outputs are discarded.
        /// </summary>
        private static bool TryGetSetupAssistantMappingRouteForPluginOverview(string zoneId, out string routeText)
        {
            string ignoredDevice;
            int ignoredChannel;
            string ignoredShaker;
            return TryGetSetupAssistantMappingRouteDetailsForPluginOverview(zoneId, out routeText, out ignoredDevice, out ignoredChannel, out ignoredShaker);
        }

        /// <summary>
        /// Finds the first data row of the newest mapping CSV whose fourth column normalizes to the
        /// same zone id, ignoring case. Columns two, three and four hold the device, the channel
        /// text and the shaker name. The route text reads "device &gt; Ch n &gt; shaker" and uses
        /// the normalized zone when the shaker text is blank; for example, device DevA, channel "Ch
        /// 2" and shaker Seat give "DevA &gt; Ch 2 &gt; Seat".
        /// </summary>
        private static bool TryGetSetupAssistantMappingRouteDetailsForPluginOverview(string zoneId, out string routeText, out string device, out int channel, out string shaker)
        {
            // Outputs are set up front so they are defined on every false return. When a row
            // matches but has no device or no channel, device, channel and shaker keep the parsed
            // values while routeText stays empty.
            routeText = string.Empty;
            device = string.Empty;
            channel = 0;
            shaker = string.Empty;

            try
            {
                var normalizedZone = RigSetupMappingCsv.NormalizeZoneId(zoneId);
                if (string.IsNullOrWhiteSpace(normalizedZone)) return false;

                var folder = GetSetupAssistantDataFolderForPluginOverview();
                var csv = GetLatestSetupAssistantMappingCsvForPluginOverview(folder);
                if (string.IsNullOrWhiteSpace(csv) || !File.Exists(csv)) return false;

                var lines = File.ReadAllLines(csv);
                for (int i = 1; i < lines.Length; i++)
                {
                    var parts = RigSetupMappingCsv.ParseCsvLine(lines[i]);
                    if (parts.Count < 4) continue;

                    var csvZone = RigSetupMappingCsv.NormalizeZoneId(parts[3]);
                    if (!string.Equals(csvZone, normalizedZone, StringComparison.OrdinalIgnoreCase)) continue;

                    device = parts.Count > 1 ? (parts[1] ?? string.Empty).Trim() : string.Empty;
                    var channelText = parts.Count > 2 ? (parts[2] ?? string.Empty).Trim() : string.Empty;
                    shaker = parts.Count > 3 ? (parts[3] ?? string.Empty).Trim() : string.Empty;
                    channel = ParseSetupAssistantChannelNumber(channelText);

                    // A matched row without a device, or with a channel that parses to zero or
                    // less, ends the search with false; later rows for the same zone are not
                    // tried.
                    if (string.IsNullOrWhiteSpace(device) || channel <= 0)
                        return false;

                    routeText = device + " > Ch " + channel.ToString(CultureInfo.InvariantCulture) +
                        " > " + (string.IsNullOrWhiteSpace(shaker) ? normalizedZone : shaker);
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Takes the first run of digits anywhere in the text, so "Ch 12" and "12" both give 12,
        /// and "L3R4" gives 3. Empty text, text without digits, or a digit run too large for int
        /// yields 0, which callers treat as no channel.
        /// </summary>
        private static int ParseSetupAssistantChannelNumber(string text)
        {
            try
            {
                var value = (text ?? string.Empty).Trim();
                if (value.Length == 0) return 0;

                var m = Regex.Match(value, @"\d+");
                int n;
                if (m.Success && int.TryParse(m.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
                    return n;
            }
            catch
            {
            }

            return 0;
        }

        private static string GetSimHubEvlerenProfileFolderForPluginOverview()
        {
            try
            {
                // Personal is the user's Documents folder, giving Documents\SimHub\EVLEREN.
                var mydocs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                if (string.IsNullOrWhiteSpace(mydocs)) return string.Empty;
                return Path.Combine(mydocs, "SimHub", "EVLEREN");
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Looks for effects on the given channel in the EVLEREN_*.sichannels profiles, newest
        /// first. Files whose normalized name contains the normalized device key, or is contained
        /// in it, are tried first. The first file whose filtered effect list is non-empty wins;
        /// otherwise the result of the last attempt is returned.
        /// </summary>
        private static List<string> TryGetSetupAssistantGeneratedProfileEffectsForPluginOverview(string device, int channel, string zoneId, string shaker)
        {
            var result = new List<string>();

            try
            {
                if (string.IsNullOrWhiteSpace(device) || channel <= 0) return result;

                var folder = GetSimHubEvlerenProfileFolderForPluginOverview();
                if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return result;

                var files = Directory.GetFiles(folder, "EVLEREN_*.sichannels");
                if (files == null || files.Length == 0) return result;

                var deviceKey = NormalizeSetupAssistantDeviceMatchKey(device);

                // Sorting reads each file's write time; if one read throws, the outer catch
                // returns the empty list.
                var candidates = files
                    .Where(f => !string.IsNullOrWhiteSpace(f))
                    .OrderByDescending(f => File.GetLastWriteTimeUtc(f))
                    .ToList();

                var preferred = candidates
                    .Where(f =>
                    {
                        var name = NormalizeSetupAssistantDeviceMatchKey(Path.GetFileNameWithoutExtension(f));
                        return name.Contains(deviceKey) || deviceKey.Contains(name);
                    })
                    .ToList();

                // Without a device-name match, the method falls back to the available profiles
                // rather than returning nothing.
                if (preferred.Count <= 0 && candidates.Count == 1)
                    preferred.Add(candidates[0]);

                if (preferred.Count <= 0)
                    preferred = candidates;

                foreach (var file in preferred)
                {
                    result = FilterSimHubRouteLabelsForMappedZoneForPluginOverview(
                        ReadSimHubSichannelsEffectsForPluginOverview(file, channel),
                        zoneId,
                        shaker);
                    if (result.Count > 0) return result;
                }
            }
            catch
            {
            }

            return result;
        }

        /// <summary>
        /// Tries routing sources in order: live SimHub routing, then recently exported .sichannels
        /// files if enabled, then SimHub's saved settings if enabled. A source ends the search when
        /// its filtered list is non-empty or when it reported a source label, so an identified
        /// source with no matching effects still stops the search. The routing diagnostic may be
        /// written after a saved-settings hit or when every source comes up empty. On fall-through
        /// or error, sourceLabel is reset, so callers get a label only from a source that returned.
        /// </summary>
        private List<string> TryGetActiveSimHubRoutedEffectsForPluginOverview(string device, int channel, string zoneId, string shaker, out string sourceLabel)
        {
            sourceLabel = string.Empty;
            var result = new List<string>();

            try
            {
                // Without a positive channel no source can match, so the method returns an empty
                // list with no label.
                if (channel <= 0) return result;

                result = FilterSimHubRouteLabelsForMappedZoneForPluginOverview(
                    TryGetLiveSimHubRoutedEffectsForPluginOverview(device, channel, zoneId, shaker, out sourceLabel),
                    zoneId,
                    shaker);
                if (result.Count > 0 || !string.IsNullOrWhiteSpace(sourceLabel))
                    return result;

                if (IsRecentSimHubExportedSichannelsProbeEnabledForPluginOverview())
                {
                    result = FilterSimHubRouteLabelsForMappedZoneForPluginOverview(
                        TryGetRecentSimHubExportedSichannelsEffectsForPluginOverview(device, channel, out sourceLabel),
                        zoneId,
                        shaker);
                    if (result.Count > 0 || !string.IsNullOrWhiteSpace(sourceLabel))
                        return result;
                }

                if (IsSimHubSavedSettingsRoutingProbeEnabledForPluginOverview())
                {
                    result = FilterSimHubRouteLabelsForMappedZoneForPluginOverview(
                        TryGetSavedSimHubRoutedEffectsForPluginOverview(device, channel, zoneId, shaker, out sourceLabel),
                        zoneId,
                        shaker);
                    if (result.Count > 0 || !string.IsNullOrWhiteSpace(sourceLabel))
                    {
                        MaybeWriteSimHubRoutingProbeDiagnosticForPluginOverview(device, channel, zoneId, shaker);
                        return result;
                    }
                }

                MaybeWriteSimHubRoutingProbeDiagnosticForPluginOverview(device, channel, zoneId, shaker);
            }
            catch
            {
            }

            sourceLabel = string.Empty;
            return result;
        }

        /// <summary>
        /// Writes a fixed-name text file, overwriting it on each run. It goes to
        /// Documents\SimHub\EVLEREN, or to LocalAppData\EVLEREN\Diagnostics when Documents cannot be
        /// resolved. Returns the path. Write errors propagate to the caller.
        /// </summary>
        private string WriteManualSimHubLiveShakeItProbeForPluginOverview(object plugin, object manager)
        {
            // Falls back to LocalAppData when the Documents-based folder cannot be resolved;
            // CreateDirectory does nothing if the folder already exists.
            string folder = GetSimHubEvlerenProfileFolderForPluginOverview();
            if (string.IsNullOrWhiteSpace(folder))
            {
                folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EVLEREN", "Diagnostics");
            }

            Directory.CreateDirectory(folder);

            string path = Path.Combine(folder, "EVLEREN_LiveShakeItProbe.txt");
            var lines = new List<string>();
            var now = DateTime.UtcNow;

            lines.Add("EVLEREN Live ShakeIt Probe");
            // The UTC timestamp uses an invariant, sortable format, so the file reads the same
            // under any locale.
            lines.Add("Utc: " + now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            lines.Add("Mode: manual button probe; targeted Bass Shakers object only; no hover-time WPF/window traversal; read-only diagnostics");
            lines.Add("Goal: validate the live SimHub ShakeIt Bass Shakers Sound Output routing parser.");
            lines.Add(string.Empty);

            // Each section is guarded separately, so a failure while describing the roots or
            // reading the routing summary leaves the rest of the file intact. The summary's error
            // is written into the file rather than thrown.
            try
            {
                lines.Add("Roots");
                lines.Add("- EVLEREN Plugin: " + DescribeManualSimHubProbeObjectForPluginOverview(plugin));
                lines.Add("- Plugin.PluginManager: " + DescribeManualSimHubProbeObjectForPluginOverview(manager));
                lines.Add(string.Empty);
            }
            catch
            {
            }

            try
            {
                AppendManualSimHubBassShakersLiveRoutingSummaryForPluginOverview(lines, manager);
            }
            catch (Exception ex)
            {
                lines.Add("D290 targeted Bass Shakers live routing summary failed: " + ex.Message);
                lines.Add(string.Empty);
            }

            lines.Add("Notes");
            lines.Add("- D290 deliberately avoids the broad D288/D289 object graph scans because those could make SimHub sluggish after probing.");
            lines.Add("- This probe reads only the known ShakeITBSV3Plugin -> SoundOutputManager -> AudioChannelSettings -> EffectToChannelsMapStore path.");
            lines.Add("- The same parser is used by the plugin hover panel, but hover uses a short cache and does not write this file.");
            lines.Add("- The probe no longer dumps the EVLEREN license key or full PluginManager snapshots.");

            // Errors here are not caught. They reach the background task in the click handler,
            // which reports them as a failed probe.
            File.WriteAllLines(path, lines.ToArray());
            return path;
        }

        private static void AddLoadedAssemblyHintsForManualSimHubLiveShakeItProbeForPluginOverview(List<string> lines)
        {
            if (lines == null) return;

            lines.Add("Loaded SimHub/ShakeIt type hints");
            var hints = new List<string>();

            try
            {
                var asms = AppDomain.CurrentDomain.GetAssemblies()
                    .OrderBy(a => SafeAssemblyNameForManualProbe(a), StringComparer.OrdinalIgnoreCase)
                    .ToArray();

                foreach (var asm in asms)
                {
                    string asmName = SafeAssemblyNameForManualProbe(asm);
                    bool asmLooksInteresting = LooksLikeManualSimHubProbeTextForPluginOverview(asmName);

                    Type[] types;
                    try
                    {
                        types = asm.GetTypes();
                    }
                    catch (ReflectionTypeLoadException rtle)
                    {
                        // When some types cannot be loaded, the ones that did load are still
                        // scanned; null slots in the partial array are filtered out.
                        types = rtle.Types == null ? new Type[0] : rtle.Types.Where(t => t != null).ToArray();
                    }
                    catch
                    {
                        types = new Type[0];
                    }

                    foreach (var type in types)
                    {
                        if (type == null) continue;

                        string full = type.FullName ?? type.Name;
                        if (!asmLooksInteresting && !LooksLikeManualSimHubProbeLoadedTypeNameForPluginOverview(full)) continue;

                        // Only types that pass the type-name test are added to the hints.
                        if (LooksLikeManualSimHubProbeLoadedTypeNameForPluginOverview(full))
                        {
                            hints.Add(asmName + " ::: " + full);
                            // The cap is checked in both loops, so the scan stops as soon as 180
                            // hints exist.
                            if (hints.Count >= 180) break;
                        }
                    }

                    if (hints.Count >= 180) break;
                }
            }
            catch
            {
            }

            if (hints.Count > 0)
            {
                foreach (var h in hints.Distinct(StringComparer.OrdinalIgnoreCase).Take(180))
                    lines.Add("- " + h);
            }
            else
            {
                lines.Add("<none>");
            }

            lines.Add(string.Empty);
        }

        /// <summary>
        /// Never throws: a null assembly or an unreadable name yields an empty string, which sorts
        /// first.
        /// </summary>
        private static string SafeAssemblyNameForManualProbe(Assembly asm)
        {
            try { return asm != null && asm.GetName() != null ? (asm.GetName().Name ?? string.Empty) : string.Empty; }
            catch { return string.Empty; }
        }

        private static void AppendManualSimHubTargetedPluginManagerProbeSectionsForPluginOverview(List<string> lines, object manager)
        {
            if (lines == null) return;

            lines.Add("PluginManager targeted top-level inventory");

            if (manager == null)
            {
                lines.Add("<no PluginManager>");
                lines.Add(string.Empty);
                return;
            }

            // The member list is built once and reused by the later stages.
            var all = EnumerateManualSimHubAllInstanceMembersForPluginOverview(manager, 260).ToList();
            if (all.Count > 0)
            {
                foreach (var item in all.Take(260))
                {
                    lines.Add("- " + item.Name + " = " + DescribeManualSimHubProbeObjectForPluginOverview(item.Value));
                }
            }
            else
            {
                lines.Add("<none>");
            }

            lines.Add(string.Empty);
            lines.Add("PluginManager collection / generated-action item hints");
            var itemHints = new List<string>();
            foreach (var item in all)
            {
                if (item == null || item.Value == null) continue;
                string typeName = SafeTypeNameForManualProbe(item.Value);
                // The keyword test runs on the member name plus its type name in lower case, so
                // either one can qualify a member.
                string lower = (item.Name + " " + typeName).ToLowerInvariant();
                if (!(lower.Contains("generated") || lower.Contains("plugin") || lower.Contains("action") || lower.Contains("shake") || lower.Contains("bass") || lower.Contains("output"))) continue;

                // Adds up to 80 hints per member. Once the total reaches 220, no further members
                // are examined, and only the first 220 hints are written.
                AppendManualSimHubCollectionItemHintsForPluginOverview(itemHints, "PluginManager." + SanitizeManualSimHubProbePathTokenForPluginOverview(item.Name), item.Value, 80);
                if (itemHints.Count >= 220) break;
            }
            if (itemHints.Count > 0)
            {
                foreach (var h in itemHints.Take(220)) lines.Add("- " + h);
            }
            else
            {
                lines.Add("<none>");
            }
            lines.Add(string.Empty);

            AppendManualSimHubPriorityShakeItActionDoorwaysForPluginOverview(lines, manager);
            AppendManualSimHubPriorityShakeItPluginInstancesForPluginOverview(lines, manager);

            lines.Add("Targeted PluginManager member scans");
            bool foundMember = false;
            // Member scans use a wider keyword set that also takes sound and audio members, and
            // stop collecting once 18 targets are found.
            var probeTargets = new List<NamedObjectForPluginOverview>();
            foreach (var item in all)
            {
                if (item == null || item.Value == null) continue;
                string typeName = SafeTypeNameForManualProbe(item.Value);
                string lower = (item.Name + " " + typeName).ToLowerInvariant();
                if (lower.Contains("generated") ||
                    lower.Contains("plugins") ||
                    lower.Contains("plugin") ||
                    lower.Contains("shake") ||
                    lower.Contains("bass") ||
                    lower.Contains("sound") ||
                    lower.Contains("audio") ||
                    lower.Contains("output"))
                {
                    probeTargets.Add(item);
                }
                if (probeTargets.Count >= 18) break;
            }

            foreach (var target in probeTargets)
            {
                // A fresh state for each root keeps visit counts, limit flags and findings
                // separate per member.
                var state = new ManualSimHubLiveProbeStateForPluginOverview();
                string basePath = "PluginManager." + SanitizeManualSimHubProbePathTokenForPluginOverview(target.Name);
                try
                {
                    ScanManualSimHubLiveShakeItProbeObjectForPluginOverview(target.Value, basePath, state, 0);
                }
                catch (Exception ex)
                {
                    state.Errors.Add(basePath + ": " + ex.Message);
                }

                // Roots that yielded no paths, member hints, candidates, map hints or errors are
                // left out of the report.
                if (state.InterestingPaths.Count == 0 && state.MemberHints.Count == 0 && state.EffectMapCandidates.Count == 0 && state.MapsStoreHints.Count == 0 && state.Errors.Count == 0)
                    continue;

                foundMember = true;
                lines.Add("- Root: " + basePath + " = " + DescribeManualSimHubProbeObjectForPluginOverview(target.Value));
                lines.Add("  visited: " + state.VisitedCount.ToString(CultureInfo.InvariantCulture) + " | limit hit: " + (state.LimitHit ? "yes" : "no"));
                foreach (var h in state.InterestingPaths.Take(30)) lines.Add("  path: " + h);
                foreach (var h in state.MemberHints.Take(30)) lines.Add("  member: " + h);
                // Output per root is capped at 30 paths, 30 member hints, 18 candidates, 18 map
                // hints and 12 errors.
                foreach (var c in state.EffectMapCandidates.Take(18)) lines.Add(IndentManualProbeMultilineForPluginOverview(c, "  candidate: "));
                foreach (var h in state.MapsStoreHints.Take(18)) lines.Add("  maps: " + h);
                foreach (var e in state.Errors.Take(12)) lines.Add("  error: " + e);

                // Once the report passes 2600 lines, the remaining roots are skipped to keep the
                // file bounded.
                if (foundMember && lines.Count > 2600) break;
            }

            if (!foundMember) lines.Add("<none>");
            lines.Add(string.Empty);
        }
    }
}
