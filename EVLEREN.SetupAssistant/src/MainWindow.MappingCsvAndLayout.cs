/*
 * Keeps a mapping from rig zones to audio output routes, saves and reloads it as a CSV file, and
 * builds the window's whole visual tree in code. Each mapping entry is a "device > target > zone"
 * text line, stored in a zone-keyed dictionary plus a list that records first-insertion order.
 * AddOrUpdateDraftMapping writes entries and BuildMappingLogLines reads them back in that order.
 * The log display, the CSV save and the route lookup all re-split those lines on " > ".
 * LoadMappingInfo clears the state and refills it from the newest saved CSV, which
 * SaveCompletedMappingCsv writes. InitializeComponent creates and registers the named elements
 * that the handlers and FindName lookups rely on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Media;
using System.Net.WebSockets;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Media;
using System.Windows.Threading;
using EVLEREN.Core.Setup;
using EVLEREN.SetupAssistant.Audio;

namespace EVLEREN.SetupAssistant
{
public partial class MainWindow : Window
{
    /// <summary>
    /// Reloads the updates document into its tab's RichTextBox. The box is looked up by the name
    /// InitializeComponent registered, then passed with its addresses and title to
    /// LoadOnlineMarkdownDocAsync.
    /// </summary>
    private void SimHubGuideRefreshUpdatesGuideButton_Click(object sender, RoutedEventArgs e)
    {
        LoadOnlineMarkdownDocAsync(FindName("SimHubUpdatesOnlineDocText") as RichTextBox, UpdatesGuideRawUrl, "https://repo.example/EVLEREN/blob/main/docs/UPDATES.md", "Updates", true);
    }


    /// <summary>
    /// Same refresh as for updates, targeting the credits tab. If the registered name were missing,
    /// the cast below would pass null.
    /// </summary>
    private void SimHubGuideRefreshCreditsGuideButton_Click(object sender, RoutedEventArgs e)
    {
        LoadOnlineMarkdownDocAsync(
            FindName("SimHubCreditsOnlineDocText") as RichTextBox,
            CreditsGuideRawUrl,
            CreditsGuideGitHubUrl,
            "Credits",
            true
        );
    }


    /// <summary>
    /// Opens a URL through the shell, where UseShellExecute lets the OS pick the handler for the
    /// address. The outcome, or the exception message after the given prefix, goes to the mapping
    /// status line, so no exception reaches the caller.
    /// </summary>
    private void OpenDocumentationUrl(string url, string successMessage, string failurePrefix)
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
            MappingStatusText.Text = successMessage;
        }
        catch (Exception ex)
        {
            MappingStatusText.Text = failurePrefix + ": " + ex.Message;
        }
    }

    private void SimHubGuideOpenShakeItMotorsGuideButton_Click(object sender, RoutedEventArgs e)
    {
        OpenShakeItMotorsGuide();
    }


    private void SimHubGuideOpenFourChannelGuideButton_Click(object sender, RoutedEventArgs e)
    {
        OpenFourChannelGuide();
    }


    private void SimHubGuideOpenDocsFolderButton_Click(object sender, RoutedEventArgs e)
    {
        OpenDocsFolder();
    }


    /// <summary>
    /// Opens the newest saved mapping CSV in Notepad. When no file is found, or the mapping was
    /// cleared, a hint is shown instead.
    /// </summary>
    private void ViewMappingDraftFile()
    {
        try
        {
            string savedPath = GetLatestCompletedMappingCsvPath();
            if (string.IsNullOrWhiteSpace(savedPath) || !File.Exists(savedPath))
            {
                MappingStatusText.Text = "No saved mapping CSV exists yet. Press Finished after mapping to save one.";
                return;
            }

            // The path is wrapped in quotes so a folder name with spaces is not split into several
            // arguments.
            Process.Start(new ProcessStartInfo
            {
                FileName = "notepad.exe",
                Arguments = "\"" + savedPath + "\"",
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MappingStatusText.Text = "Could not open mapping CSV: " + ex.Message;
        }
    }


    /// <summary>
    /// Opens the SimHub export folder in Explorer and reports any failure in the status line.
    /// </summary>
    private void OpenSimHubProfileExportFolder()
    {
        try
        {
            string folder = GetSimHubEvlerenExportFolderPath();
            if (string.IsNullOrWhiteSpace(folder))
            {
                MappingStatusText.Text = "SimHub profile folder is not available.";
                return;
            }
            // Creating the folder first lets Explorer open it even on first use; the call does
            // nothing if the folder already exists.
            Directory.CreateDirectory(folder);
            Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = "\"" + folder + "\"", UseShellExecute = true });
        }
        catch (Exception ex) { MappingStatusText.Text = "Could not open SimHub profile folder: " + ex.Message; }
    }


    private void OpenMappingDraftFolder()
    {
        try
        {
            string latestPath = GetLatestCompletedMappingCsvPath();
            // Prefers the folder holding the latest CSV and falls back to the default mapping
            // folder when no saved file is found, which includes the cleared state.
            string folder = !string.IsNullOrWhiteSpace(latestPath) ? Path.GetDirectoryName(latestPath) : GetCompletedMappingCsvFolderPath();
            if (string.IsNullOrWhiteSpace(folder))
            {
                MappingStatusText.Text = "Mapping folder is not available.";
                return;
            }
            Directory.CreateDirectory(folder);
            Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = "\"" + folder + "\"", UseShellExecute = true });
        }
        catch (Exception ex) { MappingStatusText.Text = "Could not open mapping folder: " + ex.Message; }
    }

    /// <summary>
    /// Writes the current mapping to the fixed "current" CSV, overwriting any previous save.
    /// Returns the saved path, or an empty string when nothing is mapped or the write fails; a
    /// failure also updates the status line.
    /// </summary>
    private string SaveCompletedMappingCsv()
    {
        try
        {
            List<String> mappingLines = BuildMappingLogLines();
            // With no mapping lines the method returns early and leaves the disk untouched.
            if (mappingLines.Count <= 0) return String.Empty;
            string folder = GetCompletedMappingCsvFolderPath();
            Directory.CreateDirectory(folder);
            string savedPath = GetCurrentCompletedMappingCsvPath(folder);
            // One round-trip ISO 8601 UTC timestamp, formatted with the invariant culture, is
            // shared by every row of this save.
            string savedAtUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            List<String> csvLines = new List<String>();
            csvLines.Add("SavedAtUtc,Device,Channel,Shaker,Property");
            foreach (String line in mappingLines)
            {
                string rawDevice;
                int rawChannel;
                string rawShaker;
                // Lines that fail to parse are dropped silently, so the CSV can hold fewer rows
                // than the log shows.
                if (!TryParseMappingLine(line, out rawDevice, out rawChannel, out rawShaker)) continue;
                string property = EVLEREN.Core.Setup.RigSetupPulseOutputManifest.BuildRoutingPreview(rawShaker, new[] { rawShaker }, false) ?? String.Empty;
                // A channel of 0 or less becomes "All"; a channel of 2 becomes "Ch 2". The load
                // path rebuilds these same texts into lines that TryParseMappingLine reads back.
                csvLines.Add(Csv(savedAtUtc) + "," + Csv(rawDevice) + "," + Csv(rawChannel <= 0 ? "All" : "Ch " + rawChannel.ToString(CultureInfo.InvariantCulture)) + "," + Csv(RigSetupMappingCsv.FormatZoneDisplayName(rawShaker)) + "," + Csv(property));
            }
            File.WriteAllLines(savedPath, csvLines.ToArray());
            return savedPath;
        }
        catch (Exception ex)
        {
            MappingStatusText.Text = "Mapping CSV save failed: " + ex.Message;
            return String.Empty;
        }
    }

    /// <summary>
    /// Quotes every field and doubles any embedded quotes, so commas and quotes survive. For
    /// example, a"b becomes "a""b", and null becomes "".
    /// </summary>
    private static string Csv(string text)
    {
        string value = text ?? string.Empty;
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Builds the fixed current-mapping file name inside the folder, using the default folder when
    /// the given one is blank.
    /// </summary>
    private string GetCurrentCompletedMappingCsvPath(string folder)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(folder))
                folder = GetCompletedMappingCsvFolderPath();
            return Path.Combine(folder, "MCP4SHSAmap_current.csv");
        }
        catch
        {
            // If building the path throws, the bare file name is returned, which resolves against
            // the working directory.
            return "MCP4SHSAmap_current.csv";
        }
    }

    /// <summary>
    /// Returns the first unused numbered name, from 1 up to 9999. If files 1 and 2 exist, the
    /// result ends in 3.csv. When every number is taken, or probing throws, a UTC-timestamped name
    /// is returned instead.
    /// </summary>
    private string GetNextCompletedMappingCsvPath(string folder)
    {
        try
        {
            for (int i = 1; i < 10000; i++)
            {
                string candidate = Path.Combine(folder, "MCP4SHSAmap" + i.ToString(CultureInfo.InvariantCulture) + ".csv");
                if (!File.Exists(candidate))
                    return candidate;
            }
        }
        catch { }
        return Path.Combine(folder, "MCP4SHSAmap_" + DateTime.UtcNow.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".csv");
    }

    /// <summary>
    /// Resolves which saved CSV counts as latest. Any failure yields an empty string.
    /// </summary>
    private string GetLatestCompletedMappingCsvPath()
    {
        try
        {
            // After the mapping is cleared, no saved file counts as latest, even if files remain
            // on disk.
            if (_completedMappingCleared)
                return String.Empty;

            var folder = GetCompletedMappingCsvFolderPath();
            if (!Directory.Exists(folder)) return String.Empty;
            var currentPath = GetCurrentCompletedMappingCsvPath(folder);
            // The fixed current file wins over numbered or timestamped ones whenever it exists.
            if (!String.IsNullOrWhiteSpace(currentPath) && File.Exists(currentPath))
                return currentPath;
            string[] saved = Directory.GetFiles(folder, "MCP4SHSAmap*.csv");
            // Sorts newest write time first. If reading a time throws, that comparison falls back
            // to descending case-insensitive name order.
            Array.Sort(saved, delegate(string a, string b)
            {
                try
                {
                    DateTime ad = File.GetLastWriteTimeUtc(a);
                    DateTime bd = File.GetLastWriteTimeUtc(b);
                    return bd.CompareTo(ad);
                }
                catch { return String.Compare(b, a, StringComparison.OrdinalIgnoreCase); }
            });
            return saved.Length > 0 ? saved[0] : String.Empty;
        }
        catch { return String.Empty; }
    }

    private void LoadLatestCompletedMappingCsvIntoCurrentMapping()
    {
        try
        {
            string csvPath = GetLatestCompletedMappingCsvPath();
            if (String.IsNullOrWhiteSpace(csvPath) || !File.Exists(csvPath)) return;
            string[] lines = File.ReadAllLines(csvPath);
            // Starts at 1 to skip the header row that the save writes.
            for (int i = 1; i < lines.Length; i++)
            {
                var columns = RigSetupMappingCsv.ParseCsvLine(lines[i]);
                // Rows with fewer than four columns are skipped. Columns 1 to 3 are device,
                // channel text and zone; the timestamp and property columns are ignored.
                if (columns.Count < 4) continue;
                string device = columns[1];
                string channel = columns[2];
                string shaker = columns[3];
                string mappingText = device + " > " + channel + " > " + shaker;
                // Passing false keeps a reload from marking the mapping as changed or resetting
                // the completion overlay flags.
                AddOrUpdateDraftMapping(shaker, mappingText, false);
            }
            // State flags change only if at least one zone was loaded. An empty or unreadable file
            // leaves them as LoadMappingInfo reset them.
            if (_draftMappingZoneOrder.Count > 0)
            {
                _latestCompletedMappingCsvPath = csvPath;
                _loadedCompletedMappingCsv = true;
                _mappingChangedSinceLastCompletedSave = false;
                _mappingCompleteOverlayFreshCompletion = false;
                _completedMappingCleared = false;
            }
        }
        catch { }
    }

    /// <summary>
    /// Finds the device and channel target mapped to a zone. On any miss or error it returns false,
    /// with a null device and the All target.
    /// </summary>
    private bool TryGetMappedPulseRouteForZone(string zoneId, out AudioPulseDevice device, out AudioPulseTarget target)
    {
        device = null;
        target = AudioPulseTarget.All;
        try
        {
            var normalizedZone = RigSetupMappingCsv.FormatZoneDisplayName(zoneId);
            string mapLineForZone;
            // A direct lookup by normalized zone is tried first. If it misses, a linear scan
            // compares each line's last segment case-insensitively.
            if (!_draftMappingLinesByZoneId.TryGetValue(normalizedZone ?? String.Empty, out mapLineForZone))
            {
                foreach (var line in BuildMappingLogLines())
                {
                    if (String.Equals(ExtractZoneFromDraftLine(line), normalizedZone, StringComparison.OrdinalIgnoreCase))
                    {
                        mapLineForZone = line;
                        break;
                    }
                }
            }

            string rawDevice;
            int rawChannel;
            string rawShaker;
            // If no line matched, mapLineForZone is null, and TryParseMappingLine turns that into
            // a false result.
            if (!TryParseMappingLine(mapLineForZone, out rawDevice, out rawChannel, out rawShaker)) return false;

            var resolvedDevice = FindAudioDeviceByName(rawDevice);
            // The mapped device must still be present in _audioDevices. A mapping to a device that
            // has gone away gives no route.
            if (resolvedDevice == null) return false;

            device = resolvedDevice;
            // A channel of 0 or less, which includes "All" and unparsable channel text, plays on
            // all channels.
            target = rawChannel <= 0
                ? AudioPulseTarget.All
                : AudioPulseTarget.ForChannel(rawChannel);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Trims the name, then returns the first non-null device whose Name matches it
    /// case-insensitively. A blank name or no match returns null.
    /// </summary>
    private AudioPulseDevice FindAudioDeviceByName(string deviceName)
    {
        try
        {
            var wanted = (deviceName ?? String.Empty).Trim();
            if (wanted.Length == 0) return null;
            foreach (var audioDevice in _audioDevices)
            {
                if (audioDevice == null) continue;
                if (String.Equals(audioDevice.Name, wanted, StringComparison.OrdinalIgnoreCase))
                    return audioDevice;
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Splits a "device &gt; target &gt; zone" line. Extra segments are ignored: the zone is always
    /// the last segment and the target always the second.
    /// </summary>
    private static bool TryParseMappingLine(string line, out string device, out int channel, out string zone)
    {
        device = String.Empty;
        channel = 0;
        zone = String.Empty;
        try
        {
            var parts = (line ?? String.Empty).Trim().Split(new[] { " > " }, StringSplitOptions.None);
            if (parts.Length < 3) return false;
            device = parts[0].Trim();
            zone = RigSetupMappingCsv.FormatZoneDisplayName(parts[parts.Length - 1]);
            string target = parts[1].Trim();
            // "Speakers > Ch 3 > Seat" gives channel 3. Any other target text, or a failed number
            // parse after "Ch ", leaves channel at 0, which callers treat as All.
            if (target.StartsWith("Ch ", StringComparison.OrdinalIgnoreCase))
                Int32.TryParse(target.Substring(3).Trim(), out channel);
            else if (String.Equals(target, "All", StringComparison.OrdinalIgnoreCase))
                channel = 0;
            // Succeeds only when both device and formatted zone are non-blank; the channel is not
            // checked.
            return !String.IsNullOrWhiteSpace(device) && !String.IsNullOrWhiteSpace(zone);
        }
        catch { return false; }
    }

    private void LoadMappingInfo()
    {
        // Clears in-memory state first so the reload replaces entries instead of merging with
        // stale ones.
        _draftMappingLinesByZoneId.Clear();
        _draftMappingZoneOrder.Clear();
        _latestCompletedMappingCsvPath = String.Empty;
        _loadedCompletedMappingCsv = false;

        try
        {
            // The legacy draft file is deleted before the CSV is loaded. Errors in either step are
            // swallowed, and the UI is refreshed regardless.
            DeleteLegacyMappingDraftFile();
            LoadLatestCompletedMappingCsvIntoCurrentMapping();
        }
        catch { }

        UpdateMappingLogUi();
    }

    /// <summary>
    /// Saving the draft only removes the legacy draft file. Mapping data is written to disk by
    /// SaveCompletedMappingCsv.
    /// </summary>
    private void SaveMappingDraftLog()
    {
        DeleteLegacyMappingDraftFile();
    }

    private void DeleteLegacyMappingDraftFile()
    {
        try
        {
            var path = GetMappingDraftFilePath();
            if (File.Exists(path)) File.Delete(path);
        }
        catch { }
    }

    private void AddOrUpdateDraftMapping(string zoneId, string line)
    {
        AddOrUpdateDraftMapping(zoneId, line, true);
    }

    /// <summary>
    /// Adds or replaces the mapping line for one zone and refreshes the log and button state. The
    /// overload above passes true for save.
    /// </summary>
    private void AddOrUpdateDraftMapping(string zoneId, string line, bool save)
    {
        try
        {
            var normalizedZone = RigSetupMappingCsv.FormatZoneDisplayName(zoneId);
            // The zone key falls back from the formatted zone id, to the last segment of the line,
            // to the literal "Unknown".
            if (String.IsNullOrWhiteSpace(normalizedZone)) normalizedZone = ExtractZoneFromDraftLine(line);
            if (String.IsNullOrWhiteSpace(normalizedZone)) normalizedZone = "Unknown";

            var normalizedLine = (line ?? String.Empty).Trim();
            if (normalizedLine.Length == 0) return;

            // A zone joins the order list only the first time. Re-mapping it replaces the line but
            // keeps its original position.
            if (!_draftMappingLinesByZoneId.ContainsKey(normalizedZone))
                _draftMappingZoneOrder.Add(normalizedZone);

            _draftMappingLinesByZoneId[normalizedZone] = normalizedLine;

            // User edits mark the mapping as changed since the last completed save and flag the
            // completion as fresh. Reloads from CSV pass false to skip this.
            if (save)
            {
                _mappingChangedSinceLastCompletedSave = true;
                _loadedCompletedMappingCsv = false;
                _mappingCompleteOverlayFreshCompletion = true;
            }

            UpdateMappingLogUi();
            UpdateStartGuidedMappingButtonState();
        }
        catch { }
    }

    /// <summary>
    /// Returns the non-blank mapping lines in zone insertion order, skipping zones that have no
    /// stored line.
    /// </summary>
    private List<string> BuildMappingLogLines()
    {
        List<string> lines = new List<string>();
        try
        {
            foreach (var key in _draftMappingZoneOrder)
            {
                string line;
                if (_draftMappingLinesByZoneId.TryGetValue(key, out line) && !String.IsNullOrWhiteSpace(line))
                    lines.Add(line);
            }
        }
        catch { }
        return lines;
    }

    /// <summary>
    /// Groups lines by "device &gt; channel" and lists each group's zones. For example, "A &gt; Ch
    /// 1 &gt; Seat" and "A &gt; Ch 1 &gt; Pedals" become "A &gt; Ch 1 &gt; Pedals, Seat".
    /// </summary>
    private List<string> BuildMappingLogDisplayLines()
    {
        List<string> displayLines = new List<string>();

        try
        {
            Dictionary<string, List<string>> shakerNamesByDeviceChannel = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            List<string> shakerOrder = new List<string>();

            foreach (string rawLine in BuildMappingLogLines())
            {
                string line = (rawLine ?? string.Empty).Trim();
                if (line.Length == 0)
                    continue;

                string[] parts = line.Split(new[] { " > " }, StringSplitOptions.None);

                // Backwards compatibility: keep old unrecognized lines visible instead of hiding them.
                if (parts.Length < 3)
                {
                    displayLines.Add(line);
                    continue;
                }

                string device = parts[0].Trim();
                string channel = parts[1].Trim();
                string shakerName = RigSetupMappingCsv.FormatZoneDisplayName(parts[parts.Length - 1]);
                // Group keys compare case-insensitively. The duplicate-zone check below uses
                // List.Contains, which compares case-sensitively.
                string key = device + " > " + channel;

                if (!shakerNamesByDeviceChannel.ContainsKey(key))
                {
                    shakerNamesByDeviceChannel[key] = new List<string>();
                    shakerOrder.Add(key);
                }

                if (!shakerNamesByDeviceChannel[key].Contains(shakerName))
                {
                    shakerNamesByDeviceChannel[key].Add(shakerName);
                }
            }

            // Groups come out in order of first appearance, after any unsplittable lines, since
            // those were added to displayLines during the loop.
            foreach (string key in shakerOrder)
            {
                List<string> shakers = shakerNamesByDeviceChannel[key];
                shakers.Sort(StringComparer.OrdinalIgnoreCase);
                displayLines.Add(key + " > " + string.Join(", ", shakers.ToArray()));
            }
        }
        catch
        {
            // Fall back to old complete lines if grouping ever fails.
            return BuildMappingLogLines();
        }

        return displayLines;
    }

    /// <summary>
    /// Redraws the mapping log and refreshes the related UI. It returns at once if the log text
    /// element is not set yet.
    /// </summary>
    private void UpdateMappingLogUi()
    {
        try
        {
            if (MappingLogText == null) return;
            var lines = BuildMappingLogDisplayLines();
            MappingLogText.Text = lines.Count <= 0
                ? "No mapping info yet."
                : String.Join(Environment.NewLine, lines.ToArray());
            if (MappingLogScroll != null) MappingLogScroll.ScrollToEnd();
            // Finish is enabled only when at least one installed zone is mapped, as
            // CountMappedInstalledZones reports.
            if (FinishMappingButton != null) FinishMappingButton.IsEnabled = CountMappedInstalledZones() > 0;
            UpdateSimHubGuideUi();
            UpdateStartGuidedMappingButtonState();
            UpdateOverviewInteractionHint();
        }
        catch { }
    }

    /// <summary>
    /// Returns the formatted last " &gt; " segment of a line. Split always returns at least one
    /// element, so non-empty text never reaches the second branch.
    /// </summary>
    private static string ExtractZoneFromDraftLine(string line)
    {
        try
        {
            var text = (line ?? String.Empty).Trim();
            if (text.Length == 0) return String.Empty;
            var parts = text.Split(new[] { " > " }, StringSplitOptions.None);
            return parts.Length > 0 ? RigSetupMappingCsv.FormatZoneDisplayName(parts[parts.Length - 1]) : RigSetupMappingCsv.FormatZoneDisplayName(text);
        }
        catch { return String.Empty; }
    }

    /// <summary>
    /// Builds a mapping line in the same "device &gt; target &gt; zone" form that
    /// TryParseMappingLine reads. A null descriptor or blank device name gets placeholder text.
    /// </summary>
    private static string BuildMappingSummary(RigSetupZoneDescriptor descriptor, AudioPulseTarget target, string deviceName)
    {
        if (descriptor == null) return "selected output device > all channels > Unknown";
        string targetText = FormatPulseTargetForMapping(target);
        string device = String.IsNullOrWhiteSpace(deviceName) ? "selected output device" : deviceName.Trim();
        return device + " > " + targetText + " > " + RigSetupMappingCsv.FormatZoneDisplayName(descriptor.ZoneId);
    }

    /// <summary>
    /// A null target or an all-channels target gives "All". Otherwise the text is "Ch " plus the
    /// channel number, matching the prefix TryParseMappingLine checks.
    /// </summary>
    private static string FormatPulseTargetForMapping(AudioPulseTarget target)
    {
        if (target == null || target.IsAll) return "All";
        return "Ch " + target.ChannelNumber.ToString();
    }

    /// <summary>
    /// Elements created and registered in InitializeComponent and used by the window's handlers.
    /// </summary>
    internal Grid RootSurface;
    internal ColumnDefinition RigSurfaceColumn;
    internal ColumnDefinition SetupRailColumn;
    internal EVLEREN.UI.EvlerenSetupAssistantUiRootControl RigView;
    internal Viewbox SetupAssistantShellTopGlow;
    internal Border OverviewInteractionHint;
    internal TextBlock OverviewInteractionHintText;
    internal EVLEREN.UI.EvlerenPulseVisualizationPanelControl PulseVisualPanel;
    internal Border LayoutSelectionCenterHint;
    internal Grid RigActionDock;
    internal Button GuidedNothingFeltButton;
    internal Button RigSimHubHelperButton;
    internal Border RigActionDimOverlay;
    internal Border GuidedDecisionOverlay;
    internal Button GuidedDecisionNextButton;
    internal Button GuidedDecisionRepeatButton;
    internal Border MappingCompleteOverlay;
    internal Button MappingCompleteCloseButton;
    internal TextBlock MappingCompleteHintText;
    internal WrapPanel MappingCompleteButtonPanel;
    internal Button MappingCompleteFinishButton;
    internal Button MappingCompleteSimHubGuideButton;
    internal EVLEREN.UI.EvlerenSetupAssistantMappingPanelControl SetupMappingPanel;
    internal Grid SimHubGuideOverlay;
    internal TabControl SimHubGuideAnalysisTabs;
    internal TabItem SimHubGuideTab;
    internal TextBlock SimHubGuideModalTextBefore;
    internal TextBlock SimHubGuideModalTextAfter;
    internal TextBlock SimHubGuideModalAnalysisHeading;
    internal TextBlock SimHubGuideModalAnalysisText;
    internal TabItem SimHubMotorsGuideTab;
    internal RichTextBox SimHubMotorsOnlineDocText;
    internal TabItem SimHubFourChannelGuideTab;
    internal RichTextBox SimHubFourChannelOnlineDocText;
    internal TabItem SimHubCreditsGuideTab;
    internal RichTextBox SimHubCreditsOnlineDocText;
    internal TabItem SimHubUpdatesGuideTab;
    internal RichTextBox SimHubUpdatesOnlineDocText;
    internal TextBlock RoutingDesignerLicenseStatusText;
    internal TextBlock RoutingDesignerLicenseDetailText;
    internal Button RoutingDesignerExportButton;
    internal Button RoutingDesignerReplayPreviewButton;
    internal Button RoutingDesignerPresetsButton;
    internal Border RoutingDesignerWorkspaceBorder;
    internal TextBlock RoutingDesignerWorkspaceTitleText;
    internal TextBlock RoutingDesignerWorkspaceContextText;
    internal TextBlock RoutingDesignerWorkspaceBodyText;
    internal WrapPanel RoutingDesignerWorkspaceActionsPanel;
    internal Button RoutingDesignerWorkspacePrimaryButton;
    internal Button RoutingDesignerWorkspaceSecondaryButton;
    internal WrapPanel SimHubAnalysisActionPanel;
    internal Button SimHubAnalysisReanalyzeButton;
    internal Button SimHubAnalysisCloseButton;
    internal Button SimHubGuideFooterSimHubButton;
    internal Button SimHubGuideFooterGenerateProfileButton;
    internal Button SimHubGuideFooterAnalyzeProfileButton;
    internal Button SimHubGuideFooterOpenProfileFolderButton;
    internal Button SetupUpdateButton;
    internal Button SetupRailToggleButton;

    /// <summary>
    /// Builds the whole visual tree in code under a fresh NameScope, so FindName and the fields
    /// resolve the same elements. The root grid has a star-width column 0 for the rig and an
    /// auto-width column 1 for the setup rail. Children of a Grid cell stack in the order they are
    /// added, so the overlays, which start collapsed, draw above the rig view. The guide overlay
    /// spans both columns. The shell buttons are added after it and stay on top. In the guide's
    /// DockPanel, the bottom bar is added before the tabs, so the tabs fill the remaining space.
    /// </summary>
    public void InitializeComponent()
    {
        NameScope.SetNameScope(this, new NameScope());

        RootSurface = new Grid();
        RegisterLayoutName(RootSurface, "RootSurface");
        RootSurface.PreviewMouseDown += RootSurface_PreviewMouseDown;

        RigSurfaceColumn = new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) };
        RegisterLayoutName(RigSurfaceColumn, "RigSurfaceColumn");
        SetupRailColumn = new ColumnDefinition { Width = GridLength.Auto };
        RegisterLayoutName(SetupRailColumn, "SetupRailColumn");
        RootSurface.ColumnDefinitions.Add(RigSurfaceColumn);
        RootSurface.ColumnDefinitions.Add(SetupRailColumn);

        RigView = new EVLEREN.UI.EvlerenSetupAssistantUiRootControl();
        RegisterLayoutName(RigView, "RigView");
        AddToLayoutColumn(RootSurface, RigView, 0);

        SetupAssistantShellTopGlow = new Viewbox { VerticalAlignment = VerticalAlignment.Top, IsHitTestVisible = false };
        RegisterLayoutName(SetupAssistantShellTopGlow, "SetupAssistantShellTopGlow");
        AddToLayoutColumn(RootSurface, SetupAssistantShellTopGlow, 0);

        OverviewInteractionHintText = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.White };
        RegisterLayoutName(OverviewInteractionHintText, "OverviewInteractionHintText");
        OverviewInteractionHint = new Border
        {
            Child = OverviewInteractionHintText,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 56, 0, 0),
            Padding = new Thickness(12, 6, 12, 6),
            CornerRadius = new CornerRadius(6),
            Background = new SolidColorBrush(Color.FromArgb(0xCC, 0x10, 0x14, 0x1C)),
            IsHitTestVisible = false
        };
        RegisterLayoutName(OverviewInteractionHint, "OverviewInteractionHint");
        AddToLayoutColumn(RootSurface, OverviewInteractionHint, 0);

        PulseVisualPanel = new EVLEREN.UI.EvlerenPulseVisualizationPanelControl();
        RegisterLayoutName(PulseVisualPanel, "PulseVisualPanel");
        AddToLayoutColumn(RootSurface, PulseVisualPanel, 0);

        LayoutSelectionCenterHint = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };
        RegisterLayoutName(LayoutSelectionCenterHint, "LayoutSelectionCenterHint");
        AddToLayoutColumn(RootSurface, LayoutSelectionCenterHint, 0);

        RigActionDock = new Grid { VerticalAlignment = VerticalAlignment.Bottom, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 16) };
        RegisterLayoutName(RigActionDock, "RigActionDock");
        RigActionDock.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        RigActionDock.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        GuidedNothingFeltButton = CreateLayoutButton("Nothing felt", GuidedNothingFeltButton_Click);
        RegisterLayoutName(GuidedNothingFeltButton, "GuidedNothingFeltButton");
        AddToLayoutColumn(RigActionDock, GuidedNothingFeltButton, 0);
        RigSimHubHelperButton = CreateLayoutButton("SimHub helper", RigSimHubHelperButton_Click);
        RegisterLayoutName(RigSimHubHelperButton, "RigSimHubHelperButton");
        AddToLayoutColumn(RigActionDock, RigSimHubHelperButton, 1);
        AddToLayoutColumn(RootSurface, RigActionDock, 0);

        RigActionDimOverlay = new Border { Background = new SolidColorBrush(Color.FromArgb(0x99, 0x00, 0x00, 0x00)), Visibility = Visibility.Collapsed };
        RegisterLayoutName(RigActionDimOverlay, "RigActionDimOverlay");
        AddToLayoutColumn(RootSurface, RigActionDimOverlay, 0);

        GuidedDecisionNextButton = CreateLayoutButton("Next channel", GuidedNextChannelButton_Click);
        RegisterLayoutName(GuidedDecisionNextButton, "GuidedDecisionNextButton");
        GuidedDecisionRepeatButton = CreateLayoutButton("Test again", GuidedTestAgainButton_Click);
        RegisterLayoutName(GuidedDecisionRepeatButton, "GuidedDecisionRepeatButton");
        StackPanel guidedDecisionButtons = new StackPanel { Orientation = Orientation.Horizontal };
        guidedDecisionButtons.Children.Add(GuidedDecisionNextButton);
        guidedDecisionButtons.Children.Add(GuidedDecisionRepeatButton);
        GuidedDecisionOverlay = new Border
        {
            Child = guidedDecisionButtons,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(16),
            CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(Color.FromArgb(0xEE, 0x14, 0x18, 0x22)),
            Visibility = Visibility.Collapsed
        };
        RegisterLayoutName(GuidedDecisionOverlay, "GuidedDecisionOverlay");
        AddToLayoutColumn(RootSurface, GuidedDecisionOverlay, 0);

        MappingCompleteCloseButton = CreateLayoutButton("Close", MappingCompleteCloseButton_Click);
        MappingCompleteCloseButton.HorizontalAlignment = HorizontalAlignment.Right;
        RegisterLayoutName(MappingCompleteCloseButton, "MappingCompleteCloseButton");
        MappingCompleteHintText = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.White, Margin = new Thickness(4, 8, 4, 8) };
        RegisterLayoutName(MappingCompleteHintText, "MappingCompleteHintText");
        MappingCompleteButtonPanel = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center };
        RegisterLayoutName(MappingCompleteButtonPanel, "MappingCompleteButtonPanel");
        MappingCompleteFinishButton = CreateLayoutButton("Finished", MappingCompleteFinishButton_Click);
        RegisterLayoutName(MappingCompleteFinishButton, "MappingCompleteFinishButton");
        MappingCompleteSimHubGuideButton = CreateLayoutButton("SimHub guide", MappingCompleteSimHubGuideButton_Click);
        RegisterLayoutName(MappingCompleteSimHubGuideButton, "MappingCompleteSimHubGuideButton");
        MappingCompleteButtonPanel.Children.Add(MappingCompleteFinishButton);
        MappingCompleteButtonPanel.Children.Add(MappingCompleteSimHubGuideButton);
        StackPanel mappingCompleteLayout = new StackPanel();
        mappingCompleteLayout.Children.Add(MappingCompleteCloseButton);
        mappingCompleteLayout.Children.Add(MappingCompleteHintText);
        mappingCompleteLayout.Children.Add(MappingCompleteButtonPanel);
        MappingCompleteOverlay = new Border
        {
            Child = mappingCompleteLayout,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 520,
            Padding = new Thickness(16),
            CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(Color.FromArgb(0xEE, 0x14, 0x18, 0x22)),
            Visibility = Visibility.Collapsed
        };
        RegisterLayoutName(MappingCompleteOverlay, "MappingCompleteOverlay");
        AddToLayoutColumn(RootSurface, MappingCompleteOverlay, 0);

        SetupMappingPanel = new EVLEREN.UI.EvlerenSetupAssistantMappingPanelControl();
        RegisterLayoutName(SetupMappingPanel, "SetupMappingPanel");
        AddToLayoutColumn(RootSurface, SetupMappingPanel, 1);
        NameSetupMappingPanelParts();

        SimHubGuideOverlay = new Grid { Background = new SolidColorBrush(Color.FromArgb(0xAA, 0x00, 0x00, 0x00)), Visibility = Visibility.Collapsed };
        RegisterLayoutName(SimHubGuideOverlay, "SimHubGuideOverlay");
        SimHubGuideOverlay.MouseDown += SimHubGuideOverlay_BackdropMouseDown;
        Grid.SetColumnSpan(SimHubGuideOverlay, 2);

        Border simHubGuideModal = new Border
        {
            Margin = new Thickness(40),
            MaxWidth = 980,
            Padding = new Thickness(12),
            CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(Color.FromArgb(0xFF, 0x14, 0x18, 0x22))
        };
        simHubGuideModal.MouseDown += SimHubGuideModal_MouseDown;
        DockPanel simHubGuideLayout = new DockPanel();

        Button simHubGuideHeaderCloseButton = CreateLayoutButton("Close", CloseSimHubGuideOverlayButton_Click);
        simHubGuideHeaderCloseButton.HorizontalAlignment = HorizontalAlignment.Right;
        DockPanel.SetDock(simHubGuideHeaderCloseButton, Dock.Top);
        simHubGuideLayout.Children.Add(simHubGuideHeaderCloseButton);

        SimHubGuideAnalysisTabs = new TabControl();
        RegisterLayoutName(SimHubGuideAnalysisTabs, "SimHubGuideAnalysisTabs");
        SimHubGuideAnalysisTabs.SelectionChanged += SimHubGuideAnalysisTabs_SelectionChanged;

        SimHubGuideTab = new TabItem { Header = "SimHub guide" };
        RegisterLayoutName(SimHubGuideTab, "SimHubGuideTab");
        SimHubGuideModalTextBefore = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
        RegisterLayoutName(SimHubGuideModalTextBefore, "SimHubGuideModalTextBefore");
        SimHubGuideModalTextAfter = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
        RegisterLayoutName(SimHubGuideModalTextAfter, "SimHubGuideModalTextAfter");
        SimHubGuideModalAnalysisHeading = new TextBlock { FontWeight = FontWeights.Bold, Margin = new Thickness(0, 8, 0, 4) };
        RegisterLayoutName(SimHubGuideModalAnalysisHeading, "SimHubGuideModalAnalysisHeading");
        SimHubGuideModalAnalysisText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        RegisterLayoutName(SimHubGuideModalAnalysisText, "SimHubGuideModalAnalysisText");
        StackPanel simHubGuideTabLayout = new StackPanel { Margin = new Thickness(8) };
        simHubGuideTabLayout.Children.Add(SimHubGuideModalTextBefore);
        simHubGuideTabLayout.Children.Add(SimHubGuideModalTextAfter);
        simHubGuideTabLayout.Children.Add(SimHubGuideModalAnalysisHeading);
        simHubGuideTabLayout.Children.Add(SimHubGuideModalAnalysisText);
        SimHubGuideTab.Content = new ScrollViewer { Content = simHubGuideTabLayout, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        SimHubGuideAnalysisTabs.Items.Add(SimHubGuideTab);

        SimHubMotorsGuideTab = new TabItem();
        RegisterLayoutName(SimHubMotorsGuideTab, "SimHubMotorsGuideTab");
        SimHubMotorsOnlineDocText = new RichTextBox();
        RegisterLayoutName(SimHubMotorsOnlineDocText, "SimHubMotorsOnlineDocText");
        BuildOnlineDocTab(SimHubMotorsGuideTab, "ShakeIt Motors", SimHubMotorsOnlineDocText,
            CreateLayoutButton("Refresh", SimHubGuideRefreshShakeItMotorsGuideButton_Click),
            CreateLayoutButton("Open guide", SimHubGuideOpenShakeItMotorsGuideButton_Click),
            CreateLayoutButton("Open docs folder", SimHubGuideOpenDocsFolderButton_Click));
        SimHubGuideAnalysisTabs.Items.Add(SimHubMotorsGuideTab);

        SimHubFourChannelGuideTab = new TabItem();
        RegisterLayoutName(SimHubFourChannelGuideTab, "SimHubFourChannelGuideTab");
        SimHubFourChannelOnlineDocText = new RichTextBox();
        RegisterLayoutName(SimHubFourChannelOnlineDocText, "SimHubFourChannelOnlineDocText");
        BuildOnlineDocTab(SimHubFourChannelGuideTab, "4-channel setup", SimHubFourChannelOnlineDocText,
            CreateLayoutButton("Refresh", SimHubGuideRefreshFourChannelGuideButton_Click),
            CreateLayoutButton("Open guide", SimHubGuideOpenFourChannelGuideButton_Click),
            CreateLayoutButton("Open docs folder", SimHubGuideOpenDocsFolderButton_Click));
        SimHubGuideAnalysisTabs.Items.Add(SimHubFourChannelGuideTab);

        SimHubCreditsGuideTab = new TabItem();
        RegisterLayoutName(SimHubCreditsGuideTab, "SimHubCreditsGuideTab");
        SimHubCreditsOnlineDocText = new RichTextBox();
        RegisterLayoutName(SimHubCreditsOnlineDocText, "SimHubCreditsOnlineDocText");
        BuildOnlineDocTab(SimHubCreditsGuideTab, "Credits", SimHubCreditsOnlineDocText,
            CreateLayoutButton("Refresh", SimHubGuideRefreshCreditsGuideButton_Click));
        SimHubGuideAnalysisTabs.Items.Add(SimHubCreditsGuideTab);

        SimHubUpdatesGuideTab = new TabItem();
        RegisterLayoutName(SimHubUpdatesGuideTab, "SimHubUpdatesGuideTab");
        SimHubUpdatesOnlineDocText = new RichTextBox();
        RegisterLayoutName(SimHubUpdatesOnlineDocText, "SimHubUpdatesOnlineDocText");
        BuildOnlineDocTab(SimHubUpdatesGuideTab, "Updates", SimHubUpdatesOnlineDocText,
            CreateLayoutButton("Refresh", SimHubGuideRefreshUpdatesGuideButton_Click),
            CreateLayoutButton("Open docs folder", SimHubGuideOpenDocsFolderButton_Click));
        SimHubGuideAnalysisTabs.Items.Add(SimHubUpdatesGuideTab);

        RoutingDesignerLicenseStatusText = new TextBlock { FontWeight = FontWeights.Bold };
        RegisterLayoutName(RoutingDesignerLicenseStatusText, "RoutingDesignerLicenseStatusText");
        RoutingDesignerLicenseDetailText = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 8) };
        RegisterLayoutName(RoutingDesignerLicenseDetailText, "RoutingDesignerLicenseDetailText");
        RoutingDesignerExportButton = CreateLayoutButton("Export", RoutingDesignerExportButton_Click);
        RegisterLayoutName(RoutingDesignerExportButton, "RoutingDesignerExportButton");
        RoutingDesignerReplayPreviewButton = CreateLayoutButton("Replay preview", RoutingDesignerReplayPreviewButton_Click);
        RegisterLayoutName(RoutingDesignerReplayPreviewButton, "RoutingDesignerReplayPreviewButton");
        RoutingDesignerPresetsButton = CreateLayoutButton("Presets", RoutingDesignerPresetsButton_Click);
        RegisterLayoutName(RoutingDesignerPresetsButton, "RoutingDesignerPresetsButton");
        WrapPanel routingDesignerToolbar = new WrapPanel();
        routingDesignerToolbar.Children.Add(RoutingDesignerExportButton);
        routingDesignerToolbar.Children.Add(RoutingDesignerReplayPreviewButton);
        routingDesignerToolbar.Children.Add(RoutingDesignerPresetsButton);

        RoutingDesignerWorkspaceTitleText = new TextBlock { FontWeight = FontWeights.Bold };
        RegisterLayoutName(RoutingDesignerWorkspaceTitleText, "RoutingDesignerWorkspaceTitleText");
        RoutingDesignerWorkspaceContextText = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4) };
        RegisterLayoutName(RoutingDesignerWorkspaceContextText, "RoutingDesignerWorkspaceContextText");
        RoutingDesignerWorkspaceBodyText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        RegisterLayoutName(RoutingDesignerWorkspaceBodyText, "RoutingDesignerWorkspaceBodyText");
        RoutingDesignerWorkspaceActionsPanel = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        RegisterLayoutName(RoutingDesignerWorkspaceActionsPanel, "RoutingDesignerWorkspaceActionsPanel");
        RoutingDesignerWorkspacePrimaryButton = CreateLayoutButton(string.Empty, RoutingDesignerWorkspacePrimaryButton_Click);
        RegisterLayoutName(RoutingDesignerWorkspacePrimaryButton, "RoutingDesignerWorkspacePrimaryButton");
        RoutingDesignerWorkspaceSecondaryButton = CreateLayoutButton(string.Empty, RoutingDesignerWorkspaceSecondaryButton_Click);
        RegisterLayoutName(RoutingDesignerWorkspaceSecondaryButton, "RoutingDesignerWorkspaceSecondaryButton");
        RoutingDesignerWorkspaceActionsPanel.Children.Add(RoutingDesignerWorkspacePrimaryButton);
        RoutingDesignerWorkspaceActionsPanel.Children.Add(RoutingDesignerWorkspaceSecondaryButton);
        StackPanel routingDesignerWorkspaceLayout = new StackPanel();
        routingDesignerWorkspaceLayout.Children.Add(RoutingDesignerWorkspaceTitleText);
        routingDesignerWorkspaceLayout.Children.Add(RoutingDesignerWorkspaceContextText);
        routingDesignerWorkspaceLayout.Children.Add(RoutingDesignerWorkspaceBodyText);
        routingDesignerWorkspaceLayout.Children.Add(RoutingDesignerWorkspaceActionsPanel);
        RoutingDesignerWorkspaceBorder = new Border
        {
            Child = routingDesignerWorkspaceLayout,
            Margin = new Thickness(0, 8, 0, 0),
            Padding = new Thickness(12),
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            BorderBrush = Brushes.Gray
        };
        RegisterLayoutName(RoutingDesignerWorkspaceBorder, "RoutingDesignerWorkspaceBorder");

        StackPanel routingDesignerLayout = new StackPanel { Margin = new Thickness(8) };
        routingDesignerLayout.Children.Add(RoutingDesignerLicenseStatusText);
        routingDesignerLayout.Children.Add(RoutingDesignerLicenseDetailText);
        routingDesignerLayout.Children.Add(routingDesignerToolbar);
        routingDesignerLayout.Children.Add(RoutingDesignerWorkspaceBorder);
        TabItem routingDesignerTab = new TabItem
        {
            Header = "Routing designer",
            Content = new ScrollViewer { Content = routingDesignerLayout, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
        };
        SimHubGuideAnalysisTabs.Items.Add(routingDesignerTab);

        SimHubAnalysisActionPanel = new WrapPanel();
        RegisterLayoutName(SimHubAnalysisActionPanel, "SimHubAnalysisActionPanel");
        SimHubAnalysisReanalyzeButton = CreateLayoutButton("Re-analyze", SimHubAnalysisReanalyzeActiveButton_Click);
        RegisterLayoutName(SimHubAnalysisReanalyzeButton, "SimHubAnalysisReanalyzeButton");
        SimHubAnalysisCloseButton = CreateLayoutButton("Close analysis", SimHubAnalysisCloseActiveButton_Click);
        RegisterLayoutName(SimHubAnalysisCloseButton, "SimHubAnalysisCloseButton");
        SimHubAnalysisActionPanel.Children.Add(SimHubAnalysisReanalyzeButton);
        SimHubAnalysisActionPanel.Children.Add(SimHubAnalysisCloseButton);

        SimHubGuideFooterSimHubButton = CreateLayoutButton("Open SimHub", SimHubGuideOpenSwitchSimHubButton_Click);
        RegisterLayoutName(SimHubGuideFooterSimHubButton, "SimHubGuideFooterSimHubButton");
        SimHubGuideFooterGenerateProfileButton = CreateLayoutButton("Generate starter profile", SimHubGuideGenerateStarterProfileButton_Click);
        RegisterLayoutName(SimHubGuideFooterGenerateProfileButton, "SimHubGuideFooterGenerateProfileButton");
        SimHubGuideFooterAnalyzeProfileButton = CreateLayoutButton("Analyze profile", SimHubGuideAnalyzeProfileButton_Click);
        RegisterLayoutName(SimHubGuideFooterAnalyzeProfileButton, "SimHubGuideFooterAnalyzeProfileButton");
        SimHubGuideFooterOpenProfileFolderButton = CreateLayoutButton("Open profile folder", SimHubGuideOpenFolderButton_Click);
        RegisterLayoutName(SimHubGuideFooterOpenProfileFolderButton, "SimHubGuideFooterOpenProfileFolderButton");
        WrapPanel simHubGuideFooter = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        simHubGuideFooter.Children.Add(SimHubGuideFooterSimHubButton);
        simHubGuideFooter.Children.Add(SimHubGuideFooterGenerateProfileButton);
        simHubGuideFooter.Children.Add(SimHubGuideFooterAnalyzeProfileButton);
        simHubGuideFooter.Children.Add(SimHubGuideFooterOpenProfileFolderButton);
        simHubGuideFooter.Children.Add(CreateLayoutButton("Close", CloseSimHubGuideOverlayButton_Click));

        StackPanel simHubGuideBottom = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        simHubGuideBottom.Children.Add(SimHubAnalysisActionPanel);
        simHubGuideBottom.Children.Add(simHubGuideFooter);
        DockPanel.SetDock(simHubGuideBottom, Dock.Bottom);
        simHubGuideLayout.Children.Add(simHubGuideBottom);
        simHubGuideLayout.Children.Add(SimHubGuideAnalysisTabs);

        simHubGuideModal.Child = simHubGuideLayout;
        SimHubGuideOverlay.Children.Add(simHubGuideModal);
        RootSurface.Children.Add(SimHubGuideOverlay);

        SetupUpdateButton = CreateLayoutButton("Update", SetupUpdateButton_Click);
        RegisterLayoutName(SetupUpdateButton, "SetupUpdateButton");
        SetupRailToggleButton = CreateLayoutButton("Setup", SetupRailToggleButton_Click);
        RegisterLayoutName(SetupRailToggleButton, "SetupRailToggleButton");
        StackPanel shellButtons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top };
        shellButtons.Children.Add(SetupUpdateButton);
        shellButtons.Children.Add(SetupRailToggleButton);
        AddToLayoutColumn(RootSurface, shellButtons, 0);

        Content = RootSurface;
    }

    /// <summary>
    /// Sets Name on framework elements and registers every object in the window's name scope.
    /// Column definitions are not FrameworkElements, so they are only registered. WPF throws if a
    /// name is registered twice.
    /// </summary>
    private void RegisterLayoutName(object element, string name)
    {
        FrameworkElement frameworkElement = element as FrameworkElement;
        if (frameworkElement != null) frameworkElement.Name = name;
        RegisterName(name, element);
    }

    /// <summary>
    /// Sets the grid column before adding the element, so it is placed on its first layout pass.
    /// </summary>
    private static void AddToLayoutColumn(Grid grid, UIElement element, int column)
    {
        Grid.SetColumn(element, column);
        grid.Children.Add(element);
    }

    /// <summary>
    /// Creates a uniformly padded button. A null handler leaves the button with no click handler.
    /// </summary>
    private static Button CreateLayoutButton(string text, RoutedEventHandler click)
    {
        Button button = new Button { Content = text, Margin = new Thickness(4), Padding = new Thickness(10, 4, 10, 4) };
        if (click != null) button.Click += click;
        return button;
    }

    /// <summary>
    /// Makes the document box read-only and scrollable, and docks the button row at the bottom. The
    /// box is added last, so it fills the rest of the tab.
    /// </summary>
    private static void BuildOnlineDocTab(TabItem tab, string header, RichTextBox docText, params Button[] buttons)
    {
        docText.IsReadOnly = true;
        docText.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        WrapPanel buttonRow = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        foreach (Button button in buttons) buttonRow.Children.Add(button);
        DockPanel tabLayout = new DockPanel { Margin = new Thickness(8) };
        DockPanel.SetDock(buttonRow, Dock.Bottom);
        tabLayout.Children.Add(buttonRow);
        tabLayout.Children.Add(docText);
        tab.Header = header;
        tab.Content = tabLayout;
    }

    /// <summary>
    /// Parallel to the durations array below: both hold 22 entries.
    /// </summary>
    private static readonly double[] BelgianAnthemFrequenciesHz = new double[]
    {
        38.83d, 30.33d, 33.16d, 38.83d, 44.50d, 50.16d, 53.00d, 50.16d,
        53.00d, 64.33d, 38.83d, 50.16d, 44.50d, 38.83d, 50.16d, 53.00d,
        58.66d, 58.66d, 53.00d, 50.16d, 53.00d, 64.33d
    };

    private static readonly double[] BelgianAnthemDurationsSeconds = new double[]
    {
        0.235d, 0.471d, 0.235d, 0.706d, 0.471d, 0.235d, 0.471d, 0.235d,
        0.471d, 0.235d, 0.904d, 0.235d, 0.235d, 0.596d, 0.471d, 0.235d,
        1.346d, 0.706d, 0.471d, 0.235d, 0.706d, 0.949d
    };

    /// <summary>
    /// Has 21 entries, one fewer than the frequency and duration arrays.
    /// </summary>
    private static readonly double[] BelgianAnthemGapsSeconds = new double[]
    {
        0.025d, 0.025d, 0.025d, 0.025d, 0.025d, 0.025d, 0.025d, 0.025d,
        0.025d, 0.025d, 0.037d, 0.025d, 0.025d, 0.110d, 0.025d, 0.025d,
        0.066d, 0.025d, 0.025d, 0.025d, 0.025d
    };
}
}
