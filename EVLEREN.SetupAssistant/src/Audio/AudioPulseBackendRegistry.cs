/*
 * Gathers playback devices from a fixed list of two pulse backends, WASAPI shared first and WinMM
 * second, into one flat list, and defines the device and channel-target values the backends pass
 * around. EnumerateDevices asks each backend in order, catches each backend's failure so the next
 * one still runs, and collects diagnostic text into LastEnumerationDiagnostics, which every call
 * replaces. AudioPulseDevice cleans up its constructor input and builds display text from it.
 * AudioPulseTarget turns a channel number into either the shared All target or one channel, then
 * converts it to the WaveOut target type that the players take.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EVLEREN.SetupAssistant.Audio;

namespace EVLEREN.SetupAssistant.Audio
{
    public sealed class AudioPulseBackendRegistry
    {
        private readonly IList<IAudioPulseBackend> _backends;

        public AudioPulseBackendRegistry()
        {
            // The list order is the result order, so WASAPI devices always come before WinMM
            // devices.
            _backends = new List<IAudioPulseBackend>
            {
                new WasapiSharedPulseBackend(),
                new WinMmPulseBackend()
            };
        }

        /// <summary>
        /// Returns the live list, so adding or removing backends here changes what FindBackend and
        /// EnumerateDevices see.
        /// </summary>
        public IList<IAudioPulseBackend> Backends { get { return _backends; } }
        /// <summary>
        /// Null until the first EnumerateDevices call; afterwards an empty string when nothing was
        /// reported.
        /// </summary>
        public string LastEnumerationDiagnostics { get; private set; }

        public IAudioPulseBackend FindBackend(string backendId)
        {
            if (string.IsNullOrWhiteSpace(backendId)) return null;
            // Matches ignoring case; if two backends share an id, the first in list order wins;
            // null when none match.
            return _backends.FirstOrDefault(b => string.Equals(b.Id, backendId, StringComparison.OrdinalIgnoreCase));
        }

        public IList<AudioPulseDevice> EnumerateDevices()
        {
            var result = new List<AudioPulseDevice>();
            var diagnostics = new List<string>();
            foreach (var backend in _backends)
            {
                // A throwing backend becomes a "DisplayName failed: ExceptionType: message" entry.
                // Devices it added before throwing stay in the result, because they are added one
                // at a time.
                try
                {
                    var beforeCount = result.Count;
                    foreach (var device in backend.EnumerateDevices()) result.Add(device);
                    // Only the backend whose id is the literal "WASAPI.Shared" gets extra
                    // diagnostics, so this string must match WasapiSharedPulseBackend.Id. The
                    // static diagnostic is read right after that backend's enumeration.
                    if (string.Equals(backend.Id, "WASAPI.Shared", StringComparison.OrdinalIgnoreCase))
                    {
                        var wasapiDiagnostic = WasapiPulsePlayer.LastDeviceEnumerationDiagnostic;
                        if (!string.IsNullOrWhiteSpace(wasapiDiagnostic)) diagnostics.Add(wasapiDiagnostic);
                        // Compares against the count taken before this backend ran; for example, 0
                        // before and still 0 after adds the zero-devices note.
                        if (result.Count == beforeCount) diagnostics.Add("WASAPI/WDM backend returned zero devices.");
                    }
                }
                catch (Exception ex) { diagnostics.Add((backend == null ? "Audio backend" : backend.DisplayName) + " failed: " + ex.GetType().Name + ": " + ex.Message); }
            }
            // Drops blank entries and exact duplicates, then joins with single spaces; a WASAPI
            // diagnostic "X" plus the zero-device note gives "X WASAPI/WDM backend returned zero
            // devices."
            LastEnumerationDiagnostics = string.Join(" ", diagnostics.Where(d => !string.IsNullOrWhiteSpace(d)).Distinct().ToArray());
            return result;
        }
    }

    public sealed class AudioPulseDevice
    {
        /// <summary>
        /// A blank backendId becomes "Unknown", a blank display name falls back to BackendId, a
        /// null key or name becomes empty, and channels of 0 or less become 2. legacyDevice is
        /// stored as given and may be null.
        /// </summary>
        public AudioPulseDevice(string backendId, string backendDisplayName, string deviceKey, string name, int channels, WaveOutDeviceInfo legacyDevice)
        {
            BackendId = string.IsNullOrWhiteSpace(backendId) ? "Unknown" : backendId;
            BackendDisplayName = string.IsNullOrWhiteSpace(backendDisplayName) ? BackendId : backendDisplayName;
            DeviceKey = deviceKey ?? string.Empty;
            Name = name ?? string.Empty;
            Channels = channels <= 0 ? 2 : channels;
            LegacyDevice = legacyDevice;
        }

        public string BackendId { get; private set; }
        public string BackendDisplayName { get; private set; }
        public string DeviceKey { get; private set; }
        public string Name { get; private set; }
        public int Channels { get; private set; }
        /// <summary>
        /// The only property settable after construction; changing it changes both DisplayLabel and
        /// DeviceSummary.
        /// </summary>
        public bool IsMapped { get; set; }
        /// <summary>
        /// The backend-specific device record that the backends read again when they play a pulse.
        /// </summary>
        internal WaveOutDeviceInfo LegacyDevice { get; private set; }
        public string DisplayLabel
        {
            get
            {
                // For example, "Speakers" on "WASAPI / WDM" with 8 channels gives "Speakers
                // (WASAPI / WDM / 8ch)", plus " ::: mapped" when IsMapped is set.
                var label = Name + " (" + BackendDisplayName + " / " + Channels + "ch)";
                return IsMapped ? label + " ::: mapped" : label;
            }
        }

        public string DeviceSummary
        {
            get
            {
                var key = (DeviceKey ?? string.Empty).Trim();
                // Keys longer than 120 characters keep 117 and gain "...", so the result is
                // exactly 120.
                if (key.Length > 120) key = key.Substring(0, 117) + "...";
                string note;
                // The note is chosen by a case-insensitive backend id; any other id gets no note
                // and no trailing blank lines.
                if (string.Equals(BackendId, "WASAPI.Shared", StringComparison.OrdinalIgnoreCase)) note = "Recommended route for multichannel mapping/pulses.";
                else if (string.Equals(BackendId, "WinMM", StringComparison.OrdinalIgnoreCase)) note = "Legacy fallback route. Good for stereo; may not pulse Ch3+ on multichannel amps.";
                else note = string.Empty;
                return DisplayLabel + Environment.NewLine + Environment.NewLine +
                       "Name: " + (Name ?? string.Empty).Trim() + Environment.NewLine +
                       "Backend: " + (BackendDisplayName ?? string.Empty).Trim() + Environment.NewLine +
                       "Detected channels: " + Channels + " ch" + Environment.NewLine +
                       "Mapped in Setup Assistant: " + (IsMapped ? "yes" : "no") + Environment.NewLine +
                       "Device ID: " + (string.IsNullOrWhiteSpace(key) ? "n/a" : key) +
                       (string.IsNullOrWhiteSpace(note) ? string.Empty : Environment.NewLine + Environment.NewLine + note);
            }
        }

        public override string ToString() { return DisplayLabel; }
    }

    public sealed class AudioPulseTarget
    {
        private AudioPulseTarget(int channelNumber, string displayName)
        {
            ChannelNumber = channelNumber;
            DisplayName = displayName ?? string.Empty;
        }

        public static readonly AudioPulseTarget All = new AudioPulseTarget(0, "all channels");

        public int ChannelNumber { get; private set; }
        public string DisplayName { get; private set; }
        public bool IsAll { get { return ChannelNumber <= 0; } }
        /// <summary>
        /// Zero or negative numbers return the shared All instance, so ForChannel(-3).ChannelNumber
        /// is 0; each positive number creates a new instance.
        /// </summary>
        public static AudioPulseTarget ForChannel(int channelNumber) { return channelNumber <= 0 ? All : new AudioPulseTarget(channelNumber, "channel " + channelNumber); }
        /// <summary>
        /// Carries the same channel number across, keeping all-channels and single-channel meaning
        /// the same for the players.
        /// </summary>
        internal WaveOutPulseTarget ToWaveOutTarget() { return IsAll ? WaveOutPulseTarget.All : WaveOutPulseTarget.ForChannel(ChannelNumber); }
        public override string ToString() { return IsAll ? "All channels" : "Channel " + ChannelNumber; }
    }
}
