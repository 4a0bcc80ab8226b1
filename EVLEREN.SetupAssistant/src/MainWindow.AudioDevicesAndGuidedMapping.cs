/*
 * Drives the audio-output and guided-mapping side of the setup window. It enumerates output
 * devices, ranks likely shaker outputs first, marks devices already present in saved mappings,
 * restores the previous selection and rebuilds the per-channel pulse targets. Per-device channel
 * overrides (2, 4, 6 or 8) live in _channelOverrideByDeviceKey under a "backend|key" string, and
 * they set the channel count used by the status text, the channel buttons and the guided loop.
 * Guided mapping makes one target per channel and pulses the current one on a repeat timer. A
 * clicked zone is then written to _guidedChannelToZone and the draft mappings before a
 * same-channel decision is awaited.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using EVLEREN.SetupAssistant.Audio;
using EVLEREN.Core.Setup;

namespace EVLEREN.SetupAssistant
{
    public partial class MainWindow : Window, IComponentConnector
    {
        /// <summary>
        /// Builds a one-line summary of the installed zones. Ids are trimmed, blanks are dropped,
        /// the rest are sorted case-insensitively and formatted, and at most five names are shown.
        /// For example, seven zones give the first five names joined by ", " followed by " + 2
        /// more". Any exception falls back to a plain count such as "7 zone(s)".
        /// </summary>
        private string BuildSelectedLayoutText()
        {
            try
            {
                // An empty set yields an empty string rather than "0 zone(s)", so callers can hide
                // the text.
                if (_installedZoneIds.Count <= 0)
                {
                    return string.Empty;
                }

                List<string> sortedZoneIds = new List<string>();
                foreach (string id in _installedZoneIds)
                {
                    string normalized = (id ?? string.Empty).Trim();
                    if (normalized.Length > 0)
                    {
                        sortedZoneIds.Add(normalized);
                    }
                }

                // Sorting with OrdinalIgnoreCase fixes the display order no matter how
                // _installedZoneIds enumerates, so the summary does not reshuffle between
                // refreshes.
                sortedZoneIds.Sort(StringComparer.OrdinalIgnoreCase);

                List<string> displayNames = new List<string>();
                foreach (string zoneId in sortedZoneIds)
                {
                    displayNames.Add(RigSetupMappingCsv.FormatZoneDisplayName(zoneId));
                }

                if (displayNames.Count <= 5)
                {
                    return string.Join(", ", displayNames.ToArray());
                }

                List<string> preview = new List<string>();
                for (int i = 0; i < 5; i++)
                {
                    preview.Add(displayNames[i]);
                }

                // The suffix counts every name beyond the first five. With 12 zones this gives
                // five names plus " + 7 more".
                return string.Join(", ", preview.ToArray()) + " + " + (displayNames.Count - 5) + " more";
            }
            catch
            {
                // The fallback uses the raw Count, so blank or whitespace ids are included in this
                // number even though the normal path drops them.
                return _installedZoneIds.Count + " zone(s)";
            }
        }

        /// <summary>
        /// Uses the same trim, filter, sort and format pipeline as BuildSelectedLayoutText, but
        /// with no five-name cap: every zone goes on its own line.
        /// </summary>
        private string BuildSelectedLayoutListText()
        {
            try
            {
                if (_installedZoneIds.Count <= 0)
                {
                    return string.Empty;
                }

                List<string> sortedZoneIds = new List<string>();
                foreach (string id in _installedZoneIds)
                {
                    string normalized = (id ?? string.Empty).Trim();
                    if (normalized.Length > 0)
                    {
                        sortedZoneIds.Add(normalized);
                    }
                }

                sortedZoneIds.Sort(StringComparer.OrdinalIgnoreCase);

                List<string> displayNames = new List<string>();
                foreach (string zoneId in sortedZoneIds)
                {
                    displayNames.Add(RigSetupMappingCsv.FormatZoneDisplayName(zoneId));
                }

                return string.Join(Environment.NewLine, displayNames.ToArray());
            }
            catch
            {
                return _installedZoneIds.Count + " zone(s)";
            }
        }

        /// <summary>
        /// Returns the display form of a single zone id. A blank or null id gives an empty string,
        /// and if formatting throws, the untrimmed input is returned (null becomes empty).
        /// </summary>
        private static string BuildCompactZoneId(string zoneId)
        {
            try
            {
                string normalized = (zoneId ?? string.Empty).Trim();
                if (normalized.Length == 0)
                {
                    return string.Empty;
                }

                return RigSetupMappingCsv.FormatZoneDisplayName(normalized);
            }
            catch
            {
                return zoneId ?? string.Empty;
            }
        }

        /// <summary>
        /// Sets IsMapped on each device by collecting the device names already used in mappings.
        /// Names come from two sources: the parsed mapping log lines and the second column of the
        /// latest completed mapping CSV. Names are trimmed and compared case-insensitively, so
        /// "Speakers " and "speakers" count as the same device.
        /// </summary>
        private void AnnotateAudioDevicesWithSavedMappings(IList<AudioPulseDevice> devices)
        {
            try
            {
                if (devices == null || devices.Count <= 0)
                {
                    return;
                }

                HashSet<string> seenMappedDeviceNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (string line in BuildMappingLogLines())
                {
                    string deviceName;
                    int channel;
                    string zoneId;
                    if (TryParseMappingLine(line, out deviceName, out channel, out zoneId))
                    {
                        if (!string.IsNullOrWhiteSpace(deviceName))
                        {
                            seenMappedDeviceNames.Add(deviceName.Trim());
                        }
                    }
                }

                // The CSV read has its own try so that a missing or unreadable file still lets the
                // names gathered from the log lines be applied below.
                try
                {
                    string csvPath = GetLatestCompletedMappingCsvPath();
                    if (!string.IsNullOrWhiteSpace(csvPath) && File.Exists(csvPath))
                    {
                        string[] lines = File.ReadAllLines(csvPath);
                        // Starts at index 1 to skip the header row. Column 1 is read as the device
                        // name, and rows with fewer than two fields or a blank name are ignored.
                        for (int i = 1; i < lines.Length; i++)
                        {
                            List<string> fields = RigSetupMappingCsv.ParseCsvLine(lines[i]);
                            if (fields.Count > 1 && !string.IsNullOrWhiteSpace(fields[1]))
                            {
                                seenMappedDeviceNames.Add(fields[1].Trim());
                            }
                        }
                    }
                }
                catch
                {
                }

                foreach (AudioPulseDevice device in devices)
                {
                    if (device == null)
                    {
                        continue;
                    }

                    // Every non-null device is reassigned here, so a device found in neither
                    // source is set back to false. A null Name is compared as an empty string,
                    // which never matches because blank names are never added to the set.
                    device.IsMapped = seenMappedDeviceNames.Contains((device.Name ?? string.Empty).Trim());
                }
            }
            catch
            {
            }
        }


        /// <summary>
        /// Re-enumerates the output devices and refreshes every control that depends on the
        /// selection. The new list holds freshly enumerated objects, so the previous selection is
        /// found again by BackendId plus DeviceKey rather than by reference.
        /// </summary>
        private void RefreshAudioDevices()
        {
            try
            {
                // The channel is read before the rebuild because RebuildChannelChoices replaces
                // _manualPulseTarget. Reading it afterwards would lose the user's channel.
                int preferredChannel = GetSelectedPulseTarget().ChannelNumber;
                AudioPulseDevice previous = AudioDeviceCombo.SelectedItem as AudioPulseDevice;
                string previousKey = string.Empty;
                string previousBackend = string.Empty;
                if (previous != null)
                {
                    previousKey = previous.DeviceKey;
                    previousBackend = previous.BackendId;
                }

                // Sorting happens before annotation and binding, so the combo shows likely shaker
                // outputs first with their IsMapped flags already set.
                _audioDevices = SortAudioDevicesForSetup(_audioBackends.EnumerateDevices());
                AnnotateAudioDevicesWithSavedMappings(_audioDevices);
                AudioDeviceCombo.ItemsSource = _audioDevices;

                int selected = -1;
                for (int i = 0; i < _audioDevices.Count; i++)
                {
                    if (string.Equals(_audioDevices[i].BackendId, previousBackend, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(_audioDevices[i].DeviceKey, previousKey, StringComparison.OrdinalIgnoreCase))
                    {
                        selected = i;
                        break;
                    }
                }

                // The pending-restore identity is tried only when the live selection was not
                // found. This lets a device remembered from saved state be selected once it
                // appears in a later enumeration.
                if (selected < 0 && !string.IsNullOrWhiteSpace(_pendingRestoreDeviceBackendId))
                {
                    for (int i = 0; i < _audioDevices.Count; i++)
                    {
                        if (string.Equals(_audioDevices[i].BackendId, _pendingRestoreDeviceBackendId, StringComparison.OrdinalIgnoreCase) &&
                            string.Equals(_audioDevices[i].DeviceKey, _pendingRestoreDeviceKey, StringComparison.OrdinalIgnoreCase))
                        {
                            selected = i;
                            break;
                        }
                    }
                }

                // An index of -1 leaves the combo with no selection. Later steps then fall back to
                // a 2-channel count and the generic status text.
                AudioDeviceCombo.SelectedIndex = selected;
                if (selected >= 0)
                {
                    // The pending restore is cleared on any successful match, including one found
                    // from the previous live selection, so it is applied at most once.
                    _pendingRestoreDeviceBackendId = string.Empty;
                    _pendingRestoreDeviceKey = string.Empty;
                }

                // Order matters here. The override combo is synced to the new device first, and
                // the channel choices are rebuilt next, because GetSelectedDeviceChannelCount
                // depends on both the selection and its override. Status and button state follow
                // last so they read the rebuilt state.
                ApplySelectedDeviceChannelOverrideUi();
                RebuildChannelChoices(preferredChannel);
                RefreshSelectedOutputDeviceStatus();
                RefreshMappingProofUi();
                UpdateStartGuidedMappingButtonState();
            }
            catch (Exception ex)
            {
                AudioStatusText.Text = "Audio refresh failed: " + ex.Message;
            }
        }
        /// <summary>
        /// Writes the audio status line. With a device selected it shows the name, backend and
        /// channel text, then any route warning and the WASAPI suffix. For example, a device
        /// reporting 2 channels with an 8-channel override shows "2ch detected / using 8ch". With
        /// no selection it shows the device count and general guidance instead.
        /// </summary>
        private void RefreshSelectedOutputDeviceStatus()
        {
            try
            {
                AudioPulseDevice selected = AudioDeviceCombo != null ? AudioDeviceCombo.SelectedItem as AudioPulseDevice : null;
                if (selected != null)
                {
                    // The Max(1, ...) means a device reporting 0 channels is shown as 1ch. This
                    // matches the lower clamp in GetSelectedDeviceChannelCount.
                    int knownDeviceChannels = Math.Max(1, selected.Channels);
                    int selectedPlaybackChannels = GetSelectedDeviceChannelCount();
                    string channelText = selectedPlaybackChannels == knownDeviceChannels
                        ? knownDeviceChannels.ToString(CultureInfo.InvariantCulture) + "ch"
                        : knownDeviceChannels.ToString(CultureInfo.InvariantCulture) + "ch detected / using " + selectedPlaybackChannels.ToString(CultureInfo.InvariantCulture) + "ch";
                    AudioStatusText.Text = "Selected output device: " + selected.Name + " (" + selected.BackendDisplayName + " / " + channelText + ")." + BuildSelectedRouteWarning(selected, knownDeviceChannels, selectedPlaybackChannels) + this.BuildWasapiDiscoveryStatusSuffix();
                    return;
                }

                int count = _audioDevices != null ? _audioDevices.Count : 0;
                AudioStatusText.Text = count.ToString() + " output device(s) found. Likely SimHub/haptics output devices are listed first. If you are not sure which one drives the rig, pick one and use Pulse or All; if nothing moves, choose another output device." + this.BuildWasapiDiscoveryStatusSuffix();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns a note only when no listed device has BackendId "WASAPI.Shared"; a null device
        /// list also counts as none. When the backends recorded enumeration diagnostics, they are
        /// appended after trimming.
        /// </summary>
        private string BuildWasapiDiscoveryStatusSuffix()
        {
            try
            {
                if (_audioDevices == null || !_audioDevices.Any(d => d != null && string.Equals(d.BackendId, "WASAPI.Shared", StringComparison.OrdinalIgnoreCase)))
                {
                    string diagnostics = _audioBackends != null ? _audioBackends.LastEnumerationDiagnostics : string.Empty;
                    if (string.IsNullOrWhiteSpace(diagnostics))
                    {
                        return " WASAPI/WDM routes were not found; only legacy fallback routes are currently available.";
                    }

                    diagnostics = diagnostics.Trim();
                    // Caps the appended diagnostics at 360 characters: 357 characters plus "...".
                    // Example: 500 characters of diagnostics become 357 characters and an
                    // ellipsis.
                    if (diagnostics.Length > 360)
                    {
                        diagnostics = diagnostics.Substring(0, 357) + "...";
                    }

                    return " WASAPI/WDM routes were not found; only legacy fallback routes are currently available. " + diagnostics;
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Warns only when more than two channels will be played and more than the device reported.
        /// Example: detected 2 and selected 8 on "WinMM" returns the legacy-route warning. Detected
        /// 8 and selected 8 returns empty. Any backend other than "WinMM" or "WASAPI.Shared"
        /// returns empty.
        /// </summary>
        private static string BuildSelectedRouteWarning(AudioPulseDevice device, int detectedChannels, int selectedChannels)
        {
            try
            {
                if (device == null)
                {
                    return string.Empty;
                }

                // Both counts are raised to at least 1, so a zero channel count cannot trigger a
                // warning.
                int effectiveChannels = Math.Max(1, selectedChannels);
                int detected = Math.Max(1, detectedChannels);

                if (effectiveChannels <= 2 || effectiveChannels <= detected)
                {
                    return string.Empty;
                }

                if (string.Equals(device.BackendId, "WinMM", StringComparison.OrdinalIgnoreCase))
                {
                    return " This legacy fallback route can still generate a " + effectiveChannels.ToString(CultureInfo.InvariantCulture) +
                        "ch SimHub profile, but EVLEREN live test pulses may only reach Ch1/Ch2 here. Prefer a WASAPI/WDM route where available, or verify Ch3+ with SimHub Sound Output after generating the profile.";
                }

                if (string.Equals(device.BackendId, "WASAPI.Shared", StringComparison.OrdinalIgnoreCase))
                {
                    return " EVLEREN will attempt a " + effectiveChannels.ToString(CultureInfo.InvariantCulture) +
                        "ch WASAPI/WDM test pulse. If Ch3+ stays silent, copy Audio Diagnostics and verify the generated profile in SimHub Sound Output.";
                }
            }
            catch
            {
            }

            return string.Empty;
        }


        /// <summary>
        /// Returns a new list with null entries removed, leaving the input untouched. Devices are
        /// ordered by device score ascending, then backend score ascending, then channel count
        /// descending, then ToString case-insensitively. If the comparison throws, the catch
        /// returns the list in whatever order it holds at that point.
        /// </summary>
        private static IList<AudioPulseDevice> SortAudioDevicesForSetup(IList<AudioPulseDevice> devices)
        {
            List<AudioPulseDevice> sorted = new List<AudioPulseDevice>();
            try
            {
                if (devices != null)
                {
                    foreach (AudioPulseDevice device in devices)
                    {
                        if (device != null)
                        {
                            sorted.Add(device);
                        }
                    }
                }

                sorted.Sort(delegate(AudioPulseDevice a, AudioPulseDevice b)
                {
                    int score = ScoreAudioDeviceForSetup(a).CompareTo(ScoreAudioDeviceForSetup(b));
                    if (score != 0)
                    {
                        return score;
                    }

                    int backendScore = ScoreAudioBackendForSetup(a).CompareTo(ScoreAudioBackendForSetup(b));
                    if (backendScore != 0)
                    {
                        return backendScore;
                    }

                    // The operands are swapped (b against a) so that devices with more channels
                    // sort first. For example, 8ch comes before 2ch when the scores are equal.
                    int channels = (b != null ? b.Channels : 0).CompareTo(a != null ? a.Channels : 0);
                    if (channels != 0)
                    {
                        return channels;
                    }
                    return string.Compare(a != null ? a.ToString() : string.Empty, b != null ? b.ToString() : string.Empty, StringComparison.OrdinalIgnoreCase);
                });
            }
            catch
            {
            }

            return sorted;
        }

        /// <summary>
        /// Ranks backends for tie-breaking, where lower is better. A backend id containing "wasapi"
        /// scores 0, one containing "winmm" scores 10, anything else scores 50, and a null device
        /// scores 1000 so it sorts last.
        /// </summary>
        private static int ScoreAudioBackendForSetup(AudioPulseDevice device)
        {
            try
            {
                if (device == null)
                {
                    return 1000;
                }

                string backend = (device.BackendId ?? string.Empty).ToLowerInvariant();
                if (backend.Contains("wasapi"))
                {
                    return 0;
                }

                if (backend.Contains("winmm"))
                {
                    return 10;
                }
            }
            catch
            {
            }

            return 50;
        }

        /// <summary>
        /// Scores how likely a device is the rig output, where lower is better. The score starts at
        /// 500, and each positive signal can only lower it through Min, so the best matching group
        /// wins: 20 for shaker or haptic keywords, 45 for USB or external-adapter keywords, 70 for
        /// 4+ channels. Penalties are then added on top. Example: a 2-channel USB headset scores 45
        /// + 240 = 285, then gets +30 because 285 &gt; 90, for 315.
        /// </summary>
        private static int ScoreAudioDeviceForSetup(AudioPulseDevice device)
        {
            try
            {
                if (device == null)
                {
                    return 1000;
                }

                // Name, key and backend display name are joined and lowercased, so a keyword can
                // match in any of them. Keywords match as substrings, so short ones also hit
                // inside longer words.
                string text = ((device.Name ?? string.Empty) + " " + (device.DeviceKey ?? string.Empty) + " " + (device.BackendDisplayName ?? string.Empty)).ToLowerInvariant();
                int score = 500;

                // Shaker, amplifier and haptic keywords give the strongest preference.
                if (ContainsAny(text, "nobsound", "douk", "ns-01", "ns01", "sab1060", "sab-1060", "dayton", "fosi", "bst", "bass shaker", "bassshaker", "haptic", "slip angle", "slip-angle", "shakeit", "srs", "buttkicker"))
                {
                    score = Math.Min(score, 20);
                }

                if (ContainsAny(text, "usb", "uac", "external", "c-media", "cmedia", "cm108", "cm106", "cm6206", "cmi", "dac", "sound card", "audio adapter"))
                {
                    score = Math.Min(score, 45);
                }

                if (device.Channels >= 4)
                {
                    score = Math.Min(score, 70);
                }

                // Headphone, Bluetooth, HDMI, display and VR outputs add 240. This pushes them
                // below plain unknown devices, which stay at 500.
                if (ContainsAny(text, "headphone", "headset", "hands-free", "handsfree", "bluetooth", "hdmi", "display audio", "nvidia", "amd high definition", "monitor", "tv", "oculus", "meta quest", "vive", "rift", "vr"))
                {
                    score += 240;
                }

                if (ContainsAny(text, "default output", "windows default", "default device"))
                {
                    score += 180;
                }

                // The stereo penalty applies only when the score is already above 90. Devices that
                // matched a keyword group (20, 45 or 70) keep their rank even with two channels.
                if (device.Channels <= 2 && score > 90)
                {
                    score += 30;
                }

                return score;
            }
            catch
            {
                return 1000;
            }
        }

        /// <summary>
        /// Returns true when any needle occurs in text. Needles are lowercased but text is not, so
        /// callers pass lowercased text. Blank needles are skipped, and null or empty text returns
        /// false.
        /// </summary>
        private static bool ContainsAny(string text, params string[] needles)
        {
            if (string.IsNullOrEmpty(text) || needles == null)
            {
                return false;
            }

            foreach (string needle in needles)
            {
                if (!string.IsNullOrWhiteSpace(needle) && text.Contains(needle.ToLowerInvariant()))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Refills the channel combo and the button panel with "All" followed by Ch1..N for the
        /// current channel count, then makes _manualPulseTarget match the selection. A preferred
        /// channel of 0 or less selects All. One larger than the new count selects nothing, so
        /// index 0 (All) is used. Example: preferred Ch5 on a 2-channel device falls back to All.
        /// </summary>
        private void RebuildChannelChoices(int preferredChannel)
        {
            // _rebuildingChannelUi stays true while items change and is reset in finally even if
            // an exception escapes.
            _rebuildingChannelUi = true;
            try
            {
                int channels = GetSelectedDeviceChannelCount();
                AudioChannelCombo.Items.Clear();
                ChannelButtonPanel.Children.Clear();

                AddPulseTargetChoice(AudioPulseTarget.All, preferredChannel <= 0);
                for (int ch = 1; ch <= channels; ch++)
                {
                    AddPulseTargetChoice(AudioPulseTarget.ForChannel(ch), preferredChannel == ch);
                }

                if (AudioChannelCombo.SelectedIndex < 0)
                {
                    AudioChannelCombo.SelectedIndex = 0;
                }

                AudioPulseTarget selected = AudioChannelCombo.SelectedItem as AudioPulseTarget;
                _manualPulseTarget = selected ?? AudioPulseTarget.All;
            }
            finally
            {
                _rebuildingChannelUi = false;
            }
        }

        /// <summary>
        /// Adds a target both to the combo and as a button tagged with that target, so the combo
        /// and the buttons always list the same entries in the same order.
        /// </summary>
        private void AddPulseTargetChoice(AudioPulseTarget target, bool select)
        {
            AudioChannelCombo.Items.Add(target);
            if (select)
            {
                AudioChannelCombo.SelectedItem = target;
            }

            Button button = new Button();
            button.Content = target.IsAll ? "All" : "Ch " + target.ChannelNumber;
            button.Tag = target;
            button.Width = 54;
            button.Height = 27;
            button.Margin = new Thickness(0, 0, 6, 6);
            button.Padding = new Thickness(6, 0, 6, 0);
            button.Click += DynamicChannelButton_Click;
            ChannelButtonPanel.Children.Add(button);
        }

        /// <summary>
        /// Channel count for the selected device. No selection gives 2. A valid override (2, 4, 6
        /// or 8) wins; otherwise the device's own count is clamped to 1..16. Example: a device
        /// reporting 0 gives 1, and one reporting 24 gives 16.
        /// </summary>
        private int GetSelectedDeviceChannelCount()
        {
            AudioPulseDevice device = AudioDeviceCombo.SelectedItem as AudioPulseDevice;
            if (device == null)
            {
                return 2;
            }

            int overrideChannels = GetChannelOverrideForDevice(device);
            if (overrideChannels > 0)
            {
                return Math.Max(1, Math.Min(16, overrideChannels));
            }

            return Math.Max(1, Math.Min(16, device.Channels));
        }

        /// <summary>
        /// Returns the stored override for the device, or 0 (meaning Auto) when the key is blank or
        /// has no entry. Stored values are normalized again, so an out-of-set value is treated as
        /// Auto.
        /// </summary>
        private int GetChannelOverrideForDevice(AudioPulseDevice device)
        {
            try
            {
                string key = BuildDeviceOverrideKey(device);
                int value;
                if (!string.IsNullOrWhiteSpace(key) && _channelOverrideByDeviceKey.TryGetValue(key, out value))
                {
                    return NormalizeChannelOverride(value);
                }
            }
            catch
            {
            }

            return 0;
        }

        /// <summary>
        /// Only 2, 4, 6 and 8 count as overrides. Every other value, 0 included, maps to 0, which
        /// the rest of the code treats as Auto.
        /// </summary>
        private static int NormalizeChannelOverride(int value)
        {
            switch (value)
            {
                case 2:
                case 4:
                case 6:
                case 8:
                    return value;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Builds the override dictionary key as "BackendId|DeviceKey", falling back to the trimmed
        /// Name when DeviceKey is blank. Example: backend "WinMM", empty key and name "Speakers"
        /// give "WinMM|Speakers". A blank backend still yields "|key", and it is blank only when
        /// both key and name are empty.
        /// </summary>
        private static string BuildDeviceOverrideKey(AudioPulseDevice device)
        {
            try
            {
                if (device == null)
                {
                    return string.Empty;
                }

                string backend = (device.BackendId ?? string.Empty).Trim();
                string key = (device.DeviceKey ?? string.Empty).Trim();
                if (key.Length == 0)
                {
                    key = (device.Name ?? string.Empty).Trim();
                }

                if (key.Length == 0)
                {
                    return string.Empty;
                }

                return backend + "|" + key;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Fills the override combo with Auto (tag 0) and 2, 4, 6, 8 (int tags) and selects Auto.
        /// _rebuildingChannelOverrideUi is raised throughout and reset in finally.
        /// </summary>
        private void InitializeChannelOverrideChoices()
        {
            try
            {
                if (ChannelCountOverrideCombo == null)
                {
                    return;
                }

                _rebuildingChannelOverrideUi = true;
                ChannelCountOverrideCombo.Items.Clear();
                AddChannelOverrideChoice("Auto", 0);
                AddChannelOverrideChoice("2 ch", 2);
                AddChannelOverrideChoice("4 ch", 4);
                AddChannelOverrideChoice("6 ch", 6);
                AddChannelOverrideChoice("8 ch", 8);
                ChannelCountOverrideCombo.SelectedIndex = 0;
            }
            catch
            {
            }
            finally
            {
                _rebuildingChannelOverrideUi = false;
            }
        }

        private void AddChannelOverrideChoice(string label, int channels)
        {
            try
            {
                if (ChannelCountOverrideCombo == null)
                {
                    return;
                }

                ComboBoxItem item = new ComboBoxItem();
                item.Content = label;
                item.Tag = channels;
                ChannelCountOverrideCombo.Items.Add(item);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads the override from the selected item's Tag. An int Tag is normalized directly and
        /// any other Tag is parsed from its string. No item, an unparseable tag or an exception all
        /// return 0 (Auto).
        /// </summary>
        private int ReadSelectedChannelOverride()
        {
            try
            {
                ComboBoxItem item = ChannelCountOverrideCombo != null ? ChannelCountOverrideCombo.SelectedItem as ComboBoxItem : null;
                if (item == null)
                {
                    return 0;
                }

                if (item.Tag is int)
                {
                    return NormalizeChannelOverride((int)item.Tag);
                }

                int parsed;
                if (int.TryParse((item.Tag ?? string.Empty).ToString(), out parsed))
                {
                    return NormalizeChannelOverride(parsed);
                }
            }
            catch
            {
            }

            return 0;
        }

        /// <summary>
        /// Moves the override combo to the entry matching the selected device's stored override. No
        /// device means an empty key, which gives 0 and matches the Auto item, since tag 0
        /// normalizes to 0.
        /// </summary>
        private void ApplySelectedDeviceChannelOverrideUi()
        {
            try
            {
                if (ChannelCountOverrideCombo == null)
                {
                    return;
                }

                AudioPulseDevice device = AudioDeviceCombo != null ? AudioDeviceCombo.SelectedItem as AudioPulseDevice : null;
                int value = GetChannelOverrideForDevice(device);
                // The flag is raised only around the selection change and is cleared in finally on
                // every path, including the early return inside the loop.
                _rebuildingChannelOverrideUi = true;
                for (int i = 0; i < ChannelCountOverrideCombo.Items.Count; i++)
                {
                    ComboBoxItem item = ChannelCountOverrideCombo.Items[i] as ComboBoxItem;
                    if (item == null)
                    {
                        continue;
                    }

                    int tagValue = 0;
                    if (item.Tag is int)
                    {
                        tagValue = (int)item.Tag;
                    }

                    if (NormalizeChannelOverride(tagValue) == value)
                    {
                        ChannelCountOverrideCombo.SelectedIndex = i;
                        return;
                    }
                }

                // Reached only when no item's tag matches, for example when the combo holds no
                // ComboBoxItem entries.
                ChannelCountOverrideCombo.SelectedIndex = 0; // Auto
            }
            catch
            {
            }
            finally
            {
                _rebuildingChannelOverrideUi = false;
            }
        }

        /// <summary>
        /// Returns the device as it should be played, with its channel count replaced by the
        /// override. It returns the same instance when there is no override or the override equals
        /// the reported count. Example: a 2-channel device with a 6ch override becomes a new device
        /// with 6 channels and every other field copied.
        /// </summary>
        private AudioPulseDevice BuildPlaybackDeviceWithEffectiveChannels(AudioPulseDevice device)
        {
            try
            {
                if (device == null)
                {
                    return null;
                }

                int overrideChannels = GetChannelOverrideForDevice(device);
                if (overrideChannels <= 0 || overrideChannels == device.Channels)
                {
                    return device;
                }

                return new AudioPulseDevice(
                    device.BackendId,
                    device.BackendDisplayName,
                    device.DeviceKey,
                    device.Name,
                    overrideChannels,
                    device.LegacyDevice);
            }
            catch
            {
                return device;
            }
        }

        /// <summary>
        /// Looks in the current device list for a "WASAPI.Shared" device whose normalized name
        /// equals the source's. It returns a copy of that device with the requested channel count,
        /// or null when there is no match, no name or a non-positive count.
        /// </summary>
        private AudioPulseDevice FindWasapiRouteForOverride(AudioPulseDevice source, int channels)
        {
            try
            {
                if (source == null || channels <= 0)
                {
                    return null;
                }

                string sourceName = NormalizeDeviceMatchKey(source.Name ?? string.Empty);
                if (sourceName.Length == 0)
                {
                    return null;
                }

                foreach (AudioPulseDevice candidate in _audioDevices ?? new List<AudioPulseDevice>())
                {
                    if (candidate == null || !string.Equals(candidate.BackendId, "WASAPI.Shared", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (string.Equals(NormalizeDeviceMatchKey(candidate.Name ?? string.Empty), sourceName, StringComparison.OrdinalIgnoreCase))
                    {
                        return new AudioPulseDevice(
                            candidate.BackendId,
                            candidate.BackendDisplayName,
                            candidate.DeviceKey,
                            candidate.Name,
                            channels,
                            candidate.LegacyDevice);
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// True only for BackendId "WinMM", compared case-insensitively.
        /// </summary>
        private static bool IsLegacyFallbackRoute(AudioPulseDevice device)
        {
            try
            {
                return device != null && string.Equals(device.BackendId, "WinMM", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Serializes one override as Base64(UTF-8 key) + ":" + channels. The Base64 alphabet has
        /// no colon, so TryLoadChannelOverrideState can split on the last ':' even when the key
        /// itself contains colons. An invalid channel count or a blank key gives an empty string.
        /// </summary>
        private static string BuildChannelOverrideStateValue(string key, int channels)
        {
            try
            {
                int normalized = NormalizeChannelOverride(channels);
                if (string.IsNullOrWhiteSpace(key) || normalized <= 0)
                {
                    return string.Empty;
                }

                return Convert.ToBase64String(Encoding.UTF8.GetBytes(key)) + ":" +
                    normalized.ToString(CultureInfo.InvariantCulture);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Parses one saved override and stores it, overwriting any existing entry for the same
        /// key. The separator must have at least one character on each side. Bad Base64 throws and
        /// is swallowed, and a count outside 2, 4, 6 and 8 is discarded.
        /// </summary>
        private void TryLoadChannelOverrideState(string value)
        {
            try
            {
                string text = (value ?? string.Empty).Trim();
                int separator = text.LastIndexOf(':');
                if (separator <= 0 || separator >= text.Length - 1)
                {
                    return;
                }

                string base64 = text.Substring(0, separator);
                string number = text.Substring(separator + 1);
                string key = Encoding.UTF8.GetString(Convert.FromBase64String(base64));
                int channels;
                if (!int.TryParse(number, out channels))
                {
                    return;
                }

                channels = NormalizeChannelOverride(channels);
                if (!string.IsNullOrWhiteSpace(key) && channels > 0)
                {
                    _channelOverrideByDeviceKey[key] = channels;
                }
            }
            catch
            {
            }
        }

        private AudioPulseTarget GetSelectedPulseTarget()
        {
            return _manualPulseTarget ?? AudioPulseTarget.All;
        }

        /// <summary>
        /// Records the target and selects the combo item with the same ChannelNumber. A null target
        /// becomes All. When no item matches, the combo selection is left as it was while
        /// _manualPulseTarget still changes.
        /// </summary>
        private void SelectPulseTarget(AudioPulseTarget target)
        {
            if (target == null)
            {
                target = AudioPulseTarget.All;
            }

            _manualPulseTarget = target;
            if (AudioChannelCombo == null)
            {
                return;
            }

            for (int i = 0; i < AudioChannelCombo.Items.Count; i++)
            {
                AudioPulseTarget item = AudioChannelCombo.Items[i] as AudioPulseTarget;
                if (item != null && item.ChannelNumber == target.ChannelNumber)
                {
                    AudioChannelCombo.SelectedIndex = i;
                    break;
                }
            }
        }

        /// <summary>
        /// Starts the guided loop after two checks: zones must be selected and an output device
        /// chosen. Draft entries already made for this device name are removed first, so a restart
        /// does not leave stale channels. Guided state is then reset and one target per channel is
        /// built (All is not included). The loop starts at index 0 and pulses that channel
        /// immediately.
        /// </summary>
        private void StartGuidedMappingFlow()
        {
            try
            {
                if (SetupMappingPanel != null)
                {
                    SetupMappingPanel.SetGuidedOptionsExpanded(true);
                }

                if (_installedZoneIds.Count <= 0)
                {
                    MappingStatusText.Text = "Select your installed shakers first, then start mapping.";
                    return;
                }

                AudioPulseDevice selectedDevice = AudioDeviceCombo.SelectedItem as AudioPulseDevice;
                if (selectedDevice == null)
                {
                    AudioStatusText.Text = "Select an output device before starting mapping.";
                    return;
                }

                if (SelectedDeviceHasAnyDraftMappings(selectedDevice.Name))
                {
                    RemoveDraftMappingsForDevice(selectedDevice.Name);
                    MappingStatusText.Text = "Restarting mapping for " + selectedDevice.Name + ". Existing entries for this output device were cleared.";
                }

                // The channel-to-zone and mapped-zone collections are cleared on each start.
                // Results for a previous device survive only through the draft mappings.
                _guidedTargets.Clear();
                _guidedChannelToZone.Clear();
                _guidedMappedZoneIds.Clear();
                _guidedAwaitingSameChannelDecision = false;
                SetGuidedDecisionOverlayVisible(false);
                _lastProofDescriptor = null;
                _lastConfirmedMapping = string.Empty;

                int channelCount = GetSelectedDeviceChannelCount();
                for (int ch = 1; ch <= channelCount; ch++)
                {
                    _guidedTargets.Add(AudioPulseTarget.ForChannel(ch));
                }

                if (_guidedTargets.Count <= 0)
                {
                    MappingStatusText.Text = "No output device channels available for mapping.";
                    return;
                }

                // The active flag and index must be set before pulsing, because
                // PulseCurrentGuidedTarget reads the current target through _guidedTargetIndex.
                _guidedMappingActive = true;
                _guidedTargetIndex = 0;
                PulseCurrentGuidedTarget();
            }
            catch (Exception ex)
            {
                MappingStatusText.Text = "Mapping failed to start: " + ex.Message;
            }
        }

        /// <summary>
        /// Ends the guided loop. The repeat timer is stopped first, so no further pulse fires after
        /// the flags are reset. The targets are cleared and the index set to -1, but captured
        /// channel-to-zone results are kept. With keepStatus true the current prompt text is left
        /// in place.
        /// </summary>
        private void StopGuidedMapping(bool keepStatus)
        {
            try
            {
                StopGuidedPulseRepeatTimer();
                _guidedMappingActive = false;
                _guidedAwaitingSameChannelDecision = false;
                _guidedTargetIndex = -1;
                _guidedTargets.Clear();
                SetGuidedDecisionOverlayVisible(false);
                RefreshRigActionDockState();

                if (!keepStatus && MappingPromptText != null)
                {
                    RefreshMappingProofUi();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the target at the current index, or null when the index is out of range. It is
        /// null after StopGuidedMapping sets the index to -1.
        /// </summary>
        private AudioPulseTarget GetCurrentGuidedTarget()
        {
            try
            {
                if (_guidedTargetIndex < 0 || _guidedTargetIndex >= _guidedTargets.Count)
                {
                    return null;
                }
                return _guidedTargets[_guidedTargetIndex];
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Pulses the current channel once and then repeats it. Any previous timer and the pending
        /// same-channel decision are cleared first. If the first pulse fails, it returns without
        /// starting the timer or changing the buttons. On success it updates the prompt, keeps
        /// Confirm disabled until a zone is clicked, and starts the repeat timer.
        /// </summary>
        private void PulseCurrentGuidedTarget()
        {
            try
            {
                StopGuidedPulseRepeatTimer();
                _guidedAwaitingSameChannelDecision = false;
                SetGuidedDecisionOverlayVisible(false);

                if (!FireCurrentGuidedTargetPulse())
                {
                    return;
                }

                AudioPulseTarget target = GetCurrentGuidedTarget();
                MappingPromptText.Text = (target != null ? target.DisplayName : "Current channel") + " is pulsing repeatedly. Click the shaker you felt, or press Esc / Nothing felt to move on.";
                MappingStatusText.Text = BuildGuidedProgressText();

                if (MappingConfirmButton != null)
                {
                    MappingConfirmButton.IsEnabled = false;
                }
                if (MappingRepeatButton != null)
                {
                    MappingRepeatButton.IsEnabled = true;
                }
                if (MappingClearButton != null)
                {
                    MappingClearButton.IsEnabled = true;
                }

                StartGuidedPulseRepeatTimer();
            }
            catch (Exception ex)
            {
                MappingStatusText.Text = "Mapping pulse failed: " + ex.Message;
            }
        }

        /// <summary>
        /// Fires one pulse on the current guided channel and returns whether it succeeded. A null
        /// target means the loop ran past its last channel, so the flow is completed instead. The
        /// target is selected in the UI first so the channel controls show what is pulsing.
        /// </summary>
        private bool FireCurrentGuidedTargetPulse()
        {
            try
            {
                AudioPulseTarget target = GetCurrentGuidedTarget();
                if (target == null)
                {
                    CompleteGuidedMappingFlow("No mapping channel is selected.");
                    return false;
                }

                SelectPulseTarget(target);
                return FireAudioProofPulse("mapping " + target.DisplayName, target);
            }
            catch (Exception ex)
            {
                MappingStatusText.Text = "Mapping pulse failed: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Records the zone the user clicked for the channel now pulsing. Nothing happens unless
        /// guided mapping is active. The timer is stopped before anything else so the pulse stops
        /// while the user decides. An empty descriptor leaves the flow on the same channel with the
        /// pulse stopped.
        /// </summary>
        private void CaptureGuidedMappingZone(RigSetupZoneDescriptor descriptor)
        {
            try
            {
                if (!_guidedMappingActive)
                {
                    return;
                }

                StopGuidedPulseRepeatTimer();

                if (descriptor == null || string.IsNullOrWhiteSpace(descriptor.ZoneId))
                {
                    MappingStatusText.Text = "Mapping: click one of the selected shaker zones.";
                    return;
                }

                AudioPulseTarget target = GetCurrentGuidedTarget();
                if (target == null)
                {
                    CompleteGuidedMappingFlow("Mapping has no active channel.");
                    return;
                }

                // A second capture on the same channel overwrites that channel's zone here, while
                // _guidedMappedZoneIds keeps both zones. Example: Ch2 captured as zone A and then
                // as zone B maps Ch2 to B, and both A and B are counted as mapped.
                _guidedChannelToZone[target.ChannelNumber] = descriptor.ZoneId;
                _guidedMappedZoneIds.Add(descriptor.ZoneId);
                _lastProofDescriptor = descriptor;
                _lastProofTarget = target;
                AudioPulseDevice selectedDevice = AudioDeviceCombo.SelectedItem as AudioPulseDevice;
                _lastProofDeviceName = selectedDevice != null ? selectedDevice.Name : string.Empty;
                _lastConfirmedMapping = BuildMappingSummary(descriptor, target, _lastProofDeviceName);
                // The draft entry is keyed by zone id, so capturing the same zone again replaces
                // its earlier summary.
                AddOrUpdateDraftMapping(descriptor.ZoneId, _lastConfirmedMapping);
                // The flow then waits for the same-channel decision rather than moving to the next
                // channel.
                _guidedAwaitingSameChannelDecision = true;
                ApplySameChannelDecisionState(true);

                MappingPromptText.Text = "Captured " + RigSetupMappingCsv.FormatZoneDisplayName(descriptor.ZoneId) + " on " + (string.IsNullOrWhiteSpace(_lastProofDeviceName) ? "selected output device" : _lastProofDeviceName) + ", " + target.DisplayName + ". Did anything else move on this same pulse?";
                MappingStatusText.Text = BuildGuidedProgressText();

                if (MappingRepeatButton != null)
                {
                    MappingRepeatButton.IsEnabled = true;
                }
                if (MappingClearButton != null)
                {
                    MappingClearButton.IsEnabled = true;
                }
                if (FinishMappingButton != null)
                {
                    // Finish is enabled once at least one installed zone has a mapping.
                    FinishMappingButton.IsEnabled = CountMappedInstalledZones() > 0;
                }
            }
            catch (Exception ex)
            {
                MappingStatusText.Text = "Mapping failed: " + ex.Message;
            }
        }

        /// <summary>
        /// Pauses guided mapping so the user can pick another output device. keepStatus is true so
        /// the prompt set below is not overwritten. Draft mappings for the previous device stay in
        /// place, and the next Start mapping clears only entries for the newly selected device
        /// name.
        /// </summary>
        private void AddOutputDeviceForGuidedMapping()
        {
            try
            {
                StopGuidedMapping(true);
                SetGuidedDecisionOverlayVisible(false);

                MappingPromptText.Text = "Select another output device above, then press Start mapping to continue the remaining shakers.";
                MappingStatusText.Text = BuildGuidedProgressText();
                AudioStatusText.Text = "Choose the next output device used by your shaker amp, then start mapping again.";

                if (AudioDeviceCombo != null)
                {
                    AudioDeviceCombo.Focus();
                    AudioDeviceCombo.IsDropDownOpen = true;
                }
            }
            catch (Exception ex)
            {
                MappingStatusText.Text = "Output device selection step failed: " + ex.Message;
            }
        }
    }
}
