/*
 * Detects a hidden multi-click gesture on a rig zone and plays a fixed tone sequence on that
 * zone's mapped output device, reporting progress and results in the audio status text. It also
 * saves and restores the window's setup state as plain key=value text files under the per-user
 * local application data folder. Finally, it manages which shaker zones are marked installed and
 * how the window resizes between the compact view and the expanded mapping rail.
 * `_installedZoneIds` is shared by all of these: it sets the fallback for restored flags, the
 * enabled state of the mapping buttons and the hint texts. The layout should be loaded before the
 * state file, because the state's defaults read the zone count. Device, side-chooser and
 * profile-tab settings are parked in `_pendingRestore*` fields and applied later by their own
 * methods.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using EVLEREN.Core.Setup;
using EVLEREN.SetupAssistant.Audio;
using EVLEREN.UI;

namespace EVLEREN.SetupAssistant
{
    public partial class MainWindow
    {
        /// <summary>
        /// Returns true when the click belongs to the gesture and normal zone handling should be
        /// skipped, false when the click should pass through. The first click on a zone only arms
        /// it and passes through. A second click on the same zone within 650 ms sets the count to
        /// 1, and six more reach 7 and fire. So eight clicks in all, the last seven within 5 s of
        /// the second. Any exception returns false so that a fault never swallows a real click.
        /// </summary>
        private bool TrackBelgianAnthemEasterEgg(RigZoneInteractionEventArgs e)
        {
            try
            {
                // The floating hint is cleared on every click, including those that pass through,
                // so it never lingers over a gesture in progress.
                HideRigViewFloatingHintImmediately();

                var descriptor = e != null ? e.Descriptor : null;
                // Prefers the descriptor's zone id and falls back to the event's own `ZoneId`.
                // Null args give an empty id, which is rejected below.
                var zoneId = descriptor != null && !string.IsNullOrWhiteSpace(descriptor.ZoneId)
                    ? descriptor.ZoneId
                    : (e != null ? e.ZoneId : string.Empty);

                zoneId = NormalizeAnthemZoneId(zoneId);
                if (string.IsNullOrWhiteSpace(zoneId))
                {
                    return false;
                }

                var now = DateTime.UtcNow;
                // For 2 s after a trigger every click is swallowed, so the clicks that ended the
                // gesture cannot start a new arm or reach normal handling.
                if ((now - _anthemLastTriggeredUtc).TotalSeconds < 2.0)
                {
                    MarkBelgianAnthemGestureHandled(e);
                    return true;
                }

                // A repeat on the same zone within 120 ms counts as one physical click delivered
                // twice. It is swallowed without counting. Progress is only re-shown once a
                // sequence has started, so a duplicate of the arming click stays silent.
                if (string.Equals(zoneId, _anthemLastCountedZoneId, StringComparison.OrdinalIgnoreCase) &&
                    (now - _anthemLastCountedUtc).TotalMilliseconds <= 120.0)
                {
                    if (_anthemClickCount >= 1)
                    {
                        ShowBelgianAnthemGestureProgress(zoneId, _anthemClickCount);
                    }

                    MarkBelgianAnthemGestureHandled(e);
                    return true;
                }

                // Recorded before the count checks, so the arming click and any reset click also
                // act as the baseline for the 120 ms duplicate filter.
                _anthemLastCountedZoneId = zoneId;
                _anthemLastCountedUtc = now;

                if (_anthemClickCount <= 0)
                {
                    // Example: arm at t=0 ms and click the same zone at t=400 ms, and the sequence
                    // starts with count 1. If the second click comes at 700 ms, or lands on
                    // another zone, that click re-arms instead.
                    if (string.Equals(zoneId, _anthemArmZoneId, StringComparison.OrdinalIgnoreCase) &&
                        (now - _anthemArmUtc).TotalMilliseconds <= 650.0)
                    {
                        _anthemClickZoneId = zoneId;
                        _anthemClickCount = 1;
                        _anthemClickUtc = now;
                        _anthemSequenceStartUtc = now;

                        ShowBelgianAnthemGestureProgress(zoneId, _anthemClickCount);
                        MarkBelgianAnthemGestureHandled(e);
                        return true;
                    }

                    // A failed start re-arms on the current click and returns false, so this click
                    // is treated as an ordinary zone click.
                    _anthemArmZoneId = zoneId;
                    _anthemArmUtc = now;
                    _anthemClickZoneId = string.Empty;
                    _anthemClickCount = 0;
                    _anthemClickUtc = DateTime.MinValue;
                    _anthemSequenceStartUtc = DateTime.MinValue;
                    return false;
                }

                // A click on a different zone, or more than 5 s after the sequence start (the
                // second click), abandons the count and re-arms on this click. The 5 s window is
                // measured from the start, not from the last click.
                if (!string.Equals(zoneId, _anthemClickZoneId, StringComparison.OrdinalIgnoreCase) ||
                    (now - _anthemSequenceStartUtc).TotalSeconds > 5.0)
                {
                    _anthemArmZoneId = zoneId;
                    _anthemArmUtc = now;
                    _anthemClickZoneId = string.Empty;
                    _anthemClickCount = 0;
                    _anthemClickUtc = DateTime.MinValue;
                    _anthemSequenceStartUtc = DateTime.MinValue;
                    return false;
                }

                _anthemClickCount++;
                _anthemClickUtc = now;

                if (_anthemClickCount < 7)
                {
                    ShowBelgianAnthemGestureProgress(zoneId, _anthemClickCount);
                    MarkBelgianAnthemGestureHandled(e);
                    return true;
                }

                // The counters are reset before playback starts, so a failed or slow playback
                // cannot leave the gesture half-armed. `_anthemLastTriggeredUtc` opens the 2 s
                // quiet window checked above.
                _anthemClickCount = 0;
                _anthemArmZoneId = string.Empty;
                _anthemClickZoneId = string.Empty;
                _anthemSequenceStartUtc = DateTime.MinValue;
                _anthemLastTriggeredUtc = now;

                MarkBelgianAnthemGestureHandled(e);
                TryPlayBelgianAnthemForSetupZone(zoneId, e);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Marks the interaction consumed and blanks its hint text so the normal zone action and
        /// tooltip do not appear for gesture clicks. Errors are ignored because this is cosmetic.
        /// </summary>
        private void MarkBelgianAnthemGestureHandled(RigZoneInteractionEventArgs e)
        {
            try
            {
                HideRigViewFloatingHintImmediately();
                if (e != null)
                {
                    e.Handled = true;
                    e.HintText = string.Empty;
                }
            }
            catch
            {
            }
        }

        private void HideRigViewFloatingHintImmediately()
        {
            try
            {
                if (RigView != null && RigView.RigOverviewControl != null)
                {
                    RigView.RigOverviewControl.ClearHostFloatingHintImmediate();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Trims surrounding whitespace, and turns null or whitespace-only ids into an empty string
        /// so the caller needs only one emptiness test.
        /// </summary>
        private static string NormalizeAnthemZoneId(string zoneId)
        {
            if (!string.IsNullOrWhiteSpace(zoneId))
            {
                return zoneId.Trim();
            }

            return string.Empty;
        }

        /// <summary>
        /// Looks up the device saved for the zone. Without one, it still reports success (true)
        /// after showing a skipped message and the visual sequence text, so the gesture is treated
        /// as consumed either way. The mapped target is ignored, because playback always uses all
        /// channels.
        /// </summary>
        private bool TryPlayBelgianAnthemForSetupZone(string zoneId, RigZoneInteractionEventArgs e)
        {
            try
            {
                AudioPulseDevice device;
                AudioPulseTarget target;
                if (!TryGetMappedPulseRouteForZone(zoneId, out device, out target) || device == null)
                {
                    var reason = "Sequence active ::: no saved mapping for " + RigSetupMappingCsv.FormatZoneDisplayName(zoneId);
                    AudioStatusText.Text = "Hidden pulse skipped: no saved mapping found for " + RigSetupMappingCsv.FormatZoneDisplayName(zoneId) + ".";
                    BeginPulseVisualSequenceText("Sequence active", reason);
                    return true;
                }

                if (e != null)
                {
                    e.Handled = true;
                    e.HintText = string.Empty;
                }
                return PlayBelgianAnthemHintOnDevice(zoneId, device);
            }
            catch (Exception ex)
            {
                AudioStatusText.Text = "Hidden pulse failed: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Chooses the playback device, resolves its backend, records diagnostics in the
        /// `_lastPulse*` fields and starts the sequence without waiting. True means playback was
        /// started, not that it finished; the outcome arrives later through the continuations.
        /// </summary>
        private bool PlayBelgianAnthemHintOnDevice(string zoneId, AudioPulseDevice device)
        {
            try
            {
                if (device == null)
                {
                    AudioStatusText.Text = "Hidden pulse skipped: no output device available.";
                    return false;
                }

                var channelOverride = GetChannelOverrideForDevice(device);
                var playbackDevice = BuildPlaybackDeviceWithEffectiveChannels(device);
                // When the user's channel override asks for more channels than the device reports,
                // a WASAPI route with enough channels is preferred. Otherwise the device rebuilt
                // with its effective channel count is kept.
                if (channelOverride > device.Channels)
                {
                    var wasapiRoute = FindWasapiRouteForOverride(device, channelOverride);
                    if (wasapiRoute != null)
                    {
                        playbackDevice = wasapiRoute;
                    }
                    else if (IsLegacyFallbackRoute(device))
                    {
                        playbackDevice = BuildPlaybackDeviceWithEffectiveChannels(device);
                    }
                }
                if (playbackDevice == null)
                {
                    playbackDevice = device;
                }

                var backend = _audioBackends.FindBackend(playbackDevice.BackendId);
                if (backend == null)
                {
                    AudioStatusText.Text = "Hidden pulse skipped: no audio backend for " + playbackDevice.BackendDisplayName + ".";
                    return false;
                }

                var strength = Math.Max(1.0, Math.Min(1.00, GetPulseStrength() * 1.85));
                var target = AudioPulseTarget.All;
                // Diagnostics are recorded before playback starts, so they describe this attempt
                // even if the task later faults. `_lastPulseDetectedChannels` holds the device's
                // reported count, while `_lastPulseSelectedChannels` holds what playback actually
                // uses, at least 1.
                _lastPulseBackend = playbackDevice.BackendDisplayName + " [" + playbackDevice.BackendId + "]";
                _lastPulseDeviceName = playbackDevice.Name ?? string.Empty;
                _lastPulseTarget = target.DisplayName ?? string.Empty;
                _lastPulseDetectedChannels = device.Channels;
                _lastPulseSelectedChannels = Math.Max(1, playbackDevice.Channels);
                _lastPulseResult = "hidden pulse started";

                AudioStatusText.Text = "Hidden pulse on " + playbackDevice.Name + ", all channels.";

                BeginPulseVisualSequence(RigSetupMappingCsv.FormatZoneDisplayName(zoneId), target, playbackDevice);

                var task = PlayBelgianAnthemHintAsync(backend, playbackDevice, strength, target);
                if (task != null)
                {
                    // Runs only if the task faults. It takes the innermost exception message and
                    // marshals the UI update through the Dispatcher, because continuations run off
                    // the UI thread.
                    task.ContinueWith(failedTask =>
                    {
                        try
                        {
                            var message = failedTask.Exception != null && failedTask.Exception.GetBaseException() != null
                                ? failedTask.Exception.GetBaseException().Message
                                : "unknown hidden pulse error";

                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                _lastPulseResult = "hidden pulse failed: " + message;
                                if (AudioStatusText != null)
                                {
                                    AudioStatusText.Text = "Hidden pulse failed: " + message;
                                }
                            }));
                        }
                        catch
                        {
                        }
                    }, TaskContinuationOptions.OnlyOnFaulted);

                    // Runs only on successful completion. Cancellation fires neither continuation,
                    // so `_lastPulseResult` then stays "hidden pulse started".
                    task.ContinueWith(_ =>
                    {
                        try
                        {
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                _lastPulseResult = "hidden pulse completed";
                            }));
                        }
                        catch
                        {
                        }
                    }, TaskContinuationOptions.OnlyOnRanToCompletion);
                }

                return true;
            }
            catch (Exception ex)
            {
                _lastPulseResult = "hidden pulse failed before start: " + ex.Message;
                AudioStatusText.Text = "Hidden pulse failed: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Passes the three fixed `BelgianAnthem*` tables (frequencies, tone durations, gaps) to
        /// the backend's route-proof player. A null target defaults to all channels, and a null
        /// task is replaced by a completed one, so the caller always gets a non-null task.
        /// </summary>
        private Task PlayBelgianAnthemHintAsync(IAudioPulseBackend backend, AudioPulseDevice device, double strength, AudioPulseTarget target)
        {
            return backend.PlayRouteProofSequenceAsync(device, strength, target ?? AudioPulseTarget.All, BelgianAnthemFrequenciesHz, BelgianAnthemDurationsSeconds, BelgianAnthemGapsSeconds) ?? Task.FromResult(0);
        }


        /// <summary>
        /// Every settings file lives under LocalApplicationData in a fixed two-level subfolder. If
        /// that lookup throws, "." falls back to the working directory.
        /// </summary>
        private string GetSetupAssistantFolderPath()
        {
            try
            {
                return System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "EVLEREN",
                    "SetupAssistant");
            }
            catch
            {
                return ".";
            }
        }

        /// <summary>
        /// The three file-path helpers share one pattern: a fixed file name combined with the
        /// settings folder, or the bare name relative to the working directory if combining throws.
        /// </summary>
        private string GetSetupLayoutFilePath()
        {
            try
            {
                return System.IO.Path.Combine(GetSetupAssistantFolderPath(), "layout-zones.txt");
            }
            catch
            {
                return "layout-zones.txt";
            }
        }

        private string GetMappingDraftFilePath()
        {
            try
            {
                return System.IO.Path.Combine(GetSetupAssistantFolderPath(), "mapping-draft.txt");
            }
            catch
            {
                return "mapping-draft.txt";
            }
        }

        private string GetSetupAssistantStateFilePath()
        {
            try
            {
                return System.IO.Path.Combine(GetSetupAssistantFolderPath(), "last-state.txt");
            }
            catch
            {
                return "last-state.txt";
            }
        }

        /// <summary>
        /// Completed mapping CSVs are stored in the same folder as the state files.
        /// </summary>
        private string GetCompletedMappingCsvFolderPath()
        {
            return GetSetupAssistantFolderPath();
        }

        /// <summary>
        /// Returns a fixed subfolder of the user's Documents folder. If Documents is unavailable or
        /// the lookup throws, it falls back to the settings folder.
        /// </summary>
        private string GetSimHubDocumentsFolderPath()
        {
            try
            {
                var documents = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                if (string.IsNullOrWhiteSpace(documents))
                {
                    return GetCompletedMappingCsvFolderPath();
                }

                return System.IO.Path.Combine(documents, "SimHub");
            }
            catch
            {
                return GetCompletedMappingCsvFolderPath();
            }
        }

        private string GetSimHubEvlerenExportFolderPath()
        {
            try
            {
                var path = System.IO.Path.Combine(GetSimHubDocumentsFolderPath(), "EVLEREN");
                if (string.IsNullOrWhiteSpace(path))
                {
                    return GetCompletedMappingCsvFolderPath();
                }

                return path;
            }
            catch
            {
                return GetCompletedMappingCsvFolderPath();
            }
        }

        /// <summary>
        /// Reads last-state.txt line by line: blank lines and lines starting with '#' are skipped,
        /// and the text is split at the first '=' only, so values may contain '='. Lines with no
        /// key or no separator are ignored, as are unknown keys such as `SavedAtUtc`. A missing
        /// file leaves all fields at their current values, and any error stops loading silently.
        /// </summary>
        private void LoadSetupAssistantState()
        {
            try
            {
                var path = GetSetupAssistantStateFilePath();
                if (!File.Exists(path))
                {
                    return;
                }

                foreach (var rawLine in File.ReadAllLines(path))
                {
                    var line = (rawLine ?? string.Empty).Trim();
                    if (line.Length <= 0 || line.StartsWith("#", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    var separator = line.IndexOf('=');
                    if (separator <= 0)
                    {
                        continue;
                    }

                    var key = line.Substring(0, separator).Trim();
                    var value = line.Substring(separator + 1).Trim();

                    if (string.Equals(key, "LayoutSelectionMode", StringComparison.OrdinalIgnoreCase))
                    {
                        // The fallback for an unparsable value depends on the layout: with no
                        // installed zones the window opens in selection mode with the rail
                        // expanded. `LoadSetupLayout` must therefore run first.
                        _layoutSelectionMode = ParseBool(value, _installedZoneIds.Count == 0);
                    }
                    else if (string.Equals(key, "SetupRailExpanded", StringComparison.OrdinalIgnoreCase))
                    {
                        _setupRailExpanded = ParseBool(value, _installedZoneIds.Count == 0);
                    }
                    else if (string.Equals(key, "PulseStrength", StringComparison.OrdinalIgnoreCase))
                    {
                        double parsedStrength;
                        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out parsedStrength) && PulseStrengthSlider != null)
                        {
                            // Clamped to 0.10–1.00. For example, a saved 1.5 restores as 1.00 and
                            // 0.02 as 0.10. Values are parsed with the invariant culture to match
                            // how they are saved.
                            PulseStrengthSlider.Value = Math.Max(0.10, Math.Min(1.00, parsedStrength));
                        }
                    }
                    else if (string.Equals(key, "SelectedDeviceBackendId", StringComparison.OrdinalIgnoreCase))
                    {
                        // Device identity is only stashed here and matched after the audio device
                        // list has been refreshed.
                        _pendingRestoreDeviceBackendId = value;
                    }
                    else if (string.Equals(key, "SelectedDeviceKey", StringComparison.OrdinalIgnoreCase))
                    {
                        _pendingRestoreDeviceKey = value;
                    }
                    else if (string.Equals(key, "SelectedChannel", StringComparison.OrdinalIgnoreCase))
                    {
                        int channelNumber;
                        if (int.TryParse(value, out channelNumber))
                        {
                            // Channel 0 or any negative number means all channels, matching the
                            // "0" written on save when no target is selected.
                            _manualPulseTarget = channelNumber <= 0
                                ? AudioPulseTarget.All
                                : AudioPulseTarget.ForChannel(channelNumber);
                        }
                    }
                    else if (string.Equals(key, "ChannelOverride", StringComparison.OrdinalIgnoreCase))
                    {
                        TryLoadChannelOverrideState(value);
                    }
                    else if (string.Equals(key, "MappingLogExpanded", StringComparison.OrdinalIgnoreCase))
                    {
                        _pendingRestoreMappingLogExpanded = ParseBool(value, true);
                    }
                    else if (string.Equals(key, "MappingCleared", StringComparison.OrdinalIgnoreCase))
                    {
                        _completedMappingCleared = ParseBool(value, false);
                    }
                    else if (string.Equals(key, "RigSideChooserState", StringComparison.OrdinalIgnoreCase))
                    {
                        _pendingRestoreRigSideChooserState = value;
                    }
                    else if (string.Equals(key, "SimHubProfileAnalysisPath", StringComparison.OrdinalIgnoreCase))
                    {
                        // This key may appear many times, once per open analysis tab. Duplicates
                        // are dropped case-insensitively, and file order is kept.
                        if (!string.IsNullOrWhiteSpace(value) && !_pendingRestoreSimHubProfileAnalysisPaths.Contains(value, StringComparer.OrdinalIgnoreCase))
                        {
                            _pendingRestoreSimHubProfileAnalysisPaths.Add(value);
                        }
                    }
                    else if (string.Equals(key, "SelectedSimHubProfileAnalysisPath", StringComparison.OrdinalIgnoreCase))
                    {
                        _pendingRestoreSelectedSimHubProfileAnalysisPath = value;
                    }
                }

                // With no installed zones, selection mode and the expanded rail are forced
                // regardless of the saved flags, since there is nothing to map yet.
                if (_installedZoneIds.Count == 0)
                {
                    _layoutSelectionMode = true;
                    _setupRailExpanded = true;
                }

                if (MappingLogExpander != null)
                {
                    MappingLogExpander.IsExpanded = _pendingRestoreMappingLogExpanded;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Second restore stage, meant to run once audio devices are known. It reapplies the
        /// mapping-log expander and imports the saved rig side-chooser state, which is skipped when
        /// none was saved, then refreshes hints and the guided-mapping button.
        /// </summary>
        private void ApplySetupAssistantStateAfterAudioRefresh()
        {
            try
            {
                if (MappingLogExpander != null)
                {
                    MappingLogExpander.IsExpanded = _pendingRestoreMappingLogExpanded;
                }
                if (RigView != null && RigView.RigOverviewControl != null && !string.IsNullOrWhiteSpace(_pendingRestoreRigSideChooserState))
                {
                    RigView.RigOverviewControl.ImportRigOverviewSideChooserState(_pendingRestoreRigSideChooserState);
                }
                UpdateOverviewInteractionHint();
                UpdateStartGuidedMappingButtonState();
            }
            catch
            {
            }
        }



        /// <summary>
        /// Re-analyses each remembered profile file and rebuilds its tab; files that no longer
        /// exist are skipped. Each path has its own try, so one bad file does not stop the rest. It
        /// iterates a snapshot because analysis may touch the pending list. The tab selected at
        /// save time is reselected, or else the last one restored.
        /// </summary>
        private void RestoreSimHubAnalysisWorkspaceFromState()
        {
            try
            {
                if (_pendingRestoreSimHubProfileAnalysisPaths.Count <= 0)
                {
                    return;
                }

                foreach (var path in _pendingRestoreSimHubProfileAnalysisPaths.ToArray())
                {
                    try
                    {
                        var cleanPath = (path ?? string.Empty).Trim();
                        if (string.IsNullOrWhiteSpace(cleanPath) || !File.Exists(cleanPath))
                        {
                            continue;
                        }

                        var result = AnalyzeSimHubChannelsProfileResult(cleanPath);
                        if (result == null || string.IsNullOrWhiteSpace(result.ProfilePath))
                        {
                            continue;
                        }

                        // After the loop these hold the last successfully analysed profile, which
                        // is the fallback selection below.
                        _latestSimHubProfilePath = result.ProfilePath;
                        _latestSimHubProfileAnalysisText = result.ReportText;
                        _simHubProfileAnalysisResultsByPath[result.ProfilePath] = result;
                        AddOrRefreshSimHubProfileAnalysisTab(result);
                    }
                    catch
                    {
                    }
                }


                var selectedPath = !string.IsNullOrWhiteSpace(_pendingRestoreSelectedSimHubProfileAnalysisPath)
                    ? _pendingRestoreSelectedSimHubProfileAnalysisPath
                    : _latestSimHubProfilePath;
                if (!string.IsNullOrWhiteSpace(selectedPath))
                {
                    SelectSimHubProfileAnalysisTab(selectedPath);
                }

                RefreshSimHubAnalysisActionPanel();
                RefreshRoutingDesignerWorkspace();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes one key=value per line in the format `LoadSetupAssistantState` reads. It then
        /// saves the layout file and deletes the legacy draft file, so a single call persists
        /// everything. Any failure abandons the whole save silently.
        /// </summary>
        private void SaveSetupAssistantState()
        {
            try
            {
                var path = GetSetupAssistantStateFilePath();
                var directory = System.IO.Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    System.IO.Directory.CreateDirectory(directory);
                }

                var device = AudioDeviceCombo != null ? AudioDeviceCombo.SelectedItem as AudioPulseDevice : null;
                var selectedTarget = GetSelectedPulseTarget();

                var lines = new List<string>();
                lines.Add("# EVLEREN Setup Assistant passive state");
                // `SavedAtUtc` is written with the round-trip "o" format for reference only; the
                // loader ignores this key.
                lines.Add("SavedAtUtc=" + DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
                lines.Add("LayoutSelectionMode=" + (_layoutSelectionMode ? "true" : "false"));
                lines.Add("SetupRailExpanded=" + (_setupRailExpanded ? "true" : "false"));
                lines.Add("PulseStrength=" + GetPulseStrength().ToString("0.###", CultureInfo.InvariantCulture));
                lines.Add("SelectedDeviceBackendId=" + EscapeStateValue(device != null ? device.BackendId : string.Empty));
                lines.Add("SelectedDeviceKey=" + EscapeStateValue(device != null ? device.DeviceKey : string.Empty));
                lines.Add("SelectedChannel=" + (selectedTarget != null ? selectedTarget.ChannelNumber.ToString(CultureInfo.InvariantCulture) : "0"));
                // One `ChannelOverride` line per device key with a positive override. Zero or
                // negative overrides are not saved, so they revert to the device default on load.
                foreach (var item in _channelOverrideByDeviceKey.ToArray())
                {
                    if (!string.IsNullOrWhiteSpace(item.Key) && item.Value > 0)
                    {
                        lines.Add("ChannelOverride=" + BuildChannelOverrideStateValue(item.Key, item.Value));
                    }
                }
                lines.Add("MappingLogExpanded=" + ((MappingLogExpander != null && MappingLogExpander.IsExpanded) ? "true" : "false"));
                lines.Add("MappingCleared=" + (_completedMappingCleared ? "true" : "false"));
                lines.Add("RigSideChooserState=" + EscapeStateValue(RigView != null && RigView.RigOverviewControl != null ? RigView.RigOverviewControl.ExportRigOverviewSideChooserState() : string.Empty));
                var selectedProfileAnalysisPath = GetSelectedProfileAnalysisPath();
                if (string.IsNullOrWhiteSpace(selectedProfileAnalysisPath))
                {
                    selectedProfileAnalysisPath = _latestSimHubProfilePath;
                }
                if (!string.IsNullOrWhiteSpace(selectedProfileAnalysisPath))
                {
                    lines.Add("SelectedSimHubProfileAnalysisPath=" + EscapeStateValue(selectedProfileAnalysisPath));
                }
                // Only files that still exist are listed, so a deleted profile drops out of the
                // saved workspace.
                foreach (var profilePath in _simHubProfileAnalysisPathOrder.ToArray())
                {
                    if (!string.IsNullOrWhiteSpace(profilePath) && File.Exists(profilePath))
                    {
                        lines.Add("SimHubProfileAnalysisPath=" + EscapeStateValue(profilePath));
                    }
                }

                System.IO.File.WriteAllLines(path, lines.ToArray());
                SaveSetupLayout();
                DeleteLegacyMappingDraftFile();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Accepts true/1/yes and false/0/no, case-insensitively and after trimming. Anything else,
        /// such as "on" or an empty string, returns the fallback.
        /// </summary>
        private static bool ParseBool(string text, bool fallback)
        {
            try
            {
                var value = (text ?? string.Empty).Trim();
                if (string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) ||
                    value == "1" ||
                    string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                if (string.Equals(value, "false", StringComparison.OrdinalIgnoreCase) ||
                    value == "0" ||
                    string.Equals(value, "no", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }
            catch
            {
            }

            return fallback;
        }

        /// <summary>
        /// Replaces CR and LF with spaces so a value can never split into a second line and break
        /// the one-entry-per-line format.
        /// </summary>
        private static string EscapeStateValue(string text)
        {
            try
            {
                return (text ?? string.Empty).Replace("\r", " ").Replace("\n", " ");
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// The set is cleared before reading, so a missing or unreadable file leaves no zones
        /// installed. Each line is one trimmed zone id, and ids not in the zone catalog are
        /// dropped.
        /// </summary>
        private void LoadSetupLayout()
        {
            _installedZoneIds.Clear();
            try
            {
                var path = GetSetupLayoutFilePath();
                if (!System.IO.File.Exists(path))
                {
                    return;
                }

                foreach (var rawLine in System.IO.File.ReadAllLines(path))
                {
                    var zoneId = (rawLine ?? string.Empty).Trim();
                    if (EVLEREN.Core.Setup.RigSetupZoneCatalog.IsKnownZoneId(zoneId))
                    {
                        _installedZoneIds.Add(zoneId);
                    }
                }
            }
            catch
            {
            }
        }

        private void SaveSetupLayout()
        {
            try
            {
                var path = GetSetupLayoutFilePath();
                var directory = System.IO.Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    System.IO.Directory.CreateDirectory(directory);
                }

                // Sorted case-insensitively so the file content does not depend on set order.
                var lines = new List<string>(_installedZoneIds);
                lines.Sort(StringComparer.OrdinalIgnoreCase);
                System.IO.File.WriteAllLines(path, lines.ToArray());
            }
            catch
            {
            }
        }



        /// <summary>
        /// Removes every analysis tab from the tab control and selects the guide tab. It then
        /// empties all per-path dictionaries and the pending restore lists, so a later state save
        /// writes no profile paths.
        /// </summary>
        private void ClearSimHubProfileRoutingState()
        {
            try
            {
                _latestSimHubProfilePath = string.Empty;
                _latestSimHubProfileAnalysisText = string.Empty;
                _pendingRestoreSimHubProfileAnalysisPaths.Clear();
                _pendingRestoreSelectedSimHubProfileAnalysisPath = string.Empty;

                var tabs = FindName("SimHubGuideAnalysisTabs") as TabControl;
                if (tabs != null)
                {
                    foreach (var tab in _simHubProfileAnalysisTabsByPath.Values.ToArray())
                    {
                        try
                        {
                            if (tab != null && tabs.Items.Contains(tab))
                            {
                                tabs.Items.Remove(tab);
                            }
                        }
                        catch
                        {
                        }
                    }

                    if (SimHubGuideTab != null)
                    {
                        tabs.SelectedItem = SimHubGuideTab;
                    }
                }

                _simHubProfileAnalysisTabsByPath.Clear();
                _simHubProfileAnalysisResultsByPath.Clear();
                _simHubProfileAnalysisPathOrder.Clear();
                RefreshSimHubAnalysisTabsVisibility();
                RefreshSimHubAnalysisActionPanel();
                RefreshSimHubHelperFooterButtonState();
                SetSimHubGuideModalText(BuildSimHubHelperText());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Resets the layout and every piece of mapping progress. The empty layout is saved first,
        /// then dependent state is cleared, the guided mapping stops and the UI refreshes.
        /// `SaveSetupAssistantState` runs last so the saved state reflects the cleared values,
        /// including `MappingCleared=true`.
        /// </summary>
        private void ClearSetupLayout()
        {
            _installedZoneIds.Clear();
            _layoutSelectionMode = true;
            _setupRailExpanded = true;
            SaveSetupLayout();

            _lastProofDescriptor = null;
            _lastConfirmedMapping = string.Empty;
            _draftMappingLinesByZoneId.Clear();
            _draftMappingZoneOrder.Clear();
            _latestCompletedMappingCsvPath = string.Empty;
            _latestSimHubGuidePath = string.Empty;
            _loadedCompletedMappingCsv = false;
            _mappingChangedSinceLastCompletedSave = false;
            _mappingCompleteOverlayFreshCompletion = false;
            _completedMappingCleared = true;
            ClearSimHubProfileRoutingState();
            DeleteLegacyMappingDraftFile();
            StopGuidedMapping(false);

            ApplySetupLayoutUi();
            RefreshMappingProofUi();
            SaveSetupAssistantState();
        }

        /// <summary>
        /// Adds or removes the clicked zone from the installed set and saves at once. A second
        /// toggle of the same zone within 180 ms is ignored, so one click delivered twice does not
        /// undo itself.
        /// </summary>
        private void ToggleInstalledZone(RigSetupZoneDescriptor descriptor)
        {
            try
            {
                if (descriptor == null || string.IsNullOrWhiteSpace(descriptor.ZoneId))
                {
                    return;
                }

                var zoneId = descriptor.ZoneId.Trim();
                var now = DateTime.UtcNow;
                if (string.Equals(zoneId, _lastLayoutToggleZoneId, StringComparison.OrdinalIgnoreCase) &&
                    (now - _lastLayoutToggleUtc).TotalMilliseconds < 180.0)
                {
                    return;
                }
                _lastLayoutToggleZoneId = zoneId;
                _lastLayoutToggleUtc = now;

                if (_installedZoneIds.Contains(zoneId))
                {
                    _installedZoneIds.Remove(zoneId);
                }
                else
                {
                    _installedZoneIds.Add(zoneId);
                }

                SaveSetupLayout();
                ApplySetupLayoutUi();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Pushes the installed set and the mode into the rig overview and mapping panel. The hover
        /// hint is switched between the include/exclude text and the test-pulse text, and the
        /// window width and status texts are refreshed.
        /// </summary>
        private void ApplySetupLayoutUi()
        {
            try
            {
                if (RigView != null && RigView.RigOverviewControl != null)
                {
                    RigView.RigOverviewControl.SetInstalledSetupZones(_installedZoneIds);
                    RigView.RigOverviewControl.SetSetupLayoutSelectionMode(_layoutSelectionMode);
                    RigView.RigOverviewControl.TestPulseHoverHint = _layoutSelectionMode
                        ? "Left-click to include/exclude this shaker"
                        : "Right-click to test this mapped zone. Press Esc to go back/stop the current pulse.";
                }

                if (SetupMappingPanel != null)
                {
                    SetupMappingPanel.Visibility = System.Windows.Visibility.Visible;
                    SetupMappingPanel.SetLayoutSelectionMode(_layoutSelectionMode);
                }

                ApplySetupAssistantWindowMode();
                UpdateSetupLayoutText();
                UpdateOverviewInteractionHint();
            }
            catch
            {
            }
        }


        /// <summary>
        /// Sizes the grid columns and window from `_setupRailExpanded`. When expanded, the width is
        /// capped at the work area minus 24 px but never below 1180. For example, a 1366 px work
        /// area caps it at 1342, and a 1100 px one still gives 1180.
        /// </summary>
        private void ApplySetupAssistantWindowMode()
        {
            try
            {
                var expanded = _setupRailExpanded;
                if (RigSurfaceColumn != null)
                {
                    RigSurfaceColumn.MinWidth = expanded ? 760 : CompactWindowWidth;
                }

                if (SetupRailColumn != null)
                {
                    SetupRailColumn.Width = new GridLength(expanded ? SetupRailWidth : 0);
                }

                if (SetupMappingPanel != null)
                {
                    SetupMappingPanel.Visibility = expanded ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                }

                if (SetupRailToggleButton != null)
                {
                    SetupRailToggleButton.Content = expanded ? "<<" : "Map wizard >>";
                }

                var targetWidth = expanded ? ExpandedWindowWidth : CompactWindowWidth;
                if (expanded)
                {
                    try
                    {
                        var screenWidth = SystemParameters.WorkArea.Width;
                        if (screenWidth > 0)
                        {
                            targetWidth = Math.Min(targetWidth, Math.Max(1180, screenWidth - 24));
                        }
                    }
                    catch
                    {
                    }
                }

                // The window is resized only when it differs by more than 1 px, so small rounding
                // differences do not trigger a resize.
                this.MinWidth = expanded ? Math.Min(1180, targetWidth) : CompactWindowWidth;
                if (Math.Abs(this.Width - targetWidth) > 1.0)
                {
                    this.Width = targetWidth;
                }

                RefreshRigActionDockState();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Updates the status line and summary and enables the start, guided-mapping and clear
        /// buttons only when at least one zone is installed, then refreshes the dependent hints and
        /// the mapping log.
        /// </summary>
        private void UpdateSetupLayoutText()
        {
            try
            {
                var count = _installedZoneIds.Count;
                var labels = BuildSelectedLayoutText();

                if (LayoutStatusText != null)
                {
                    if (count <= 0)
                    {
                        LayoutStatusText.Text = "No shakers selected yet. Left-click each physical shaker/pad on the rig view.";
                    }
                    else
                    {
                        LayoutStatusText.Text = count.ToString() + " selected: " + labels;
                    }
                }

                if (StartMappingButton != null)
                {
                    StartMappingButton.IsEnabled = count > 0;
                }
                if (ClearLayoutButton != null)
                {
                    ClearLayoutButton.IsEnabled = count > 0;
                }
                if (StartGuidedMappingButton != null)
                {
                    StartGuidedMappingButton.IsEnabled = count > 0;
                }
                if (LayoutSummaryText != null)
                {
                    LayoutSummaryText.Text = count <= 0 ? "No shakers selected" : BuildSelectedLayoutListText();
                }
                UpdateLayoutSelectionCenterHint(count);
                UpdateOverviewInteractionHint();
                UpdateMappingLogUi();
            }
            catch
            {
            }
        }

        /// <summary>
        /// The centred hint appears only in selection mode with no zones selected, the case where
        /// the overview hint below stays hidden.
        /// </summary>
        private void UpdateLayoutSelectionCenterHint(int selectedCount)
        {
            try
            {
                if (LayoutSelectionCenterHint != null)
                {
                    LayoutSelectionCenterHint.Visibility = (_layoutSelectionMode && selectedCount <= 0) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// In selection mode the hint shows only once a zone is installed. In mapping mode it shows
        /// only when at least one installed zone has a mapping, since right-click testing needs a
        /// saved channel.
        /// </summary>
        private void UpdateOverviewInteractionHint()
        {
            try
            {
                if (OverviewInteractionHint == null || OverviewInteractionHintText == null)
                {
                    return;
                }

                if (_layoutSelectionMode)
                {
                    var hasInstalledZones = _installedZoneIds.Count > 0;
                    OverviewInteractionHint.Visibility = hasInstalledZones ? Visibility.Visible : Visibility.Collapsed;
                    OverviewInteractionHintText.Text = "Left-click shakers to adjust your selected layout";
                    return;
                }

                var mappedCount = CountMappedInstalledZones();
                if (mappedCount > 0)
                {
                    OverviewInteractionHint.Visibility = Visibility.Visible;
                    OverviewInteractionHintText.Text = "Right-click mapped shaker zones to pulse their saved channel. Press Esc to go back or stop a pulse.";
                }
                else
                {
                    OverviewInteractionHint.Visibility = Visibility.Collapsed;
                }
            }
            catch
            {
            }
        }
    }
}
