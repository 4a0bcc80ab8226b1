/*
 * Lists WASAPI shared-mode playback devices as AudioPulseDevice entries and plays test pulses or
 * sequences on them through static WasapiPulsePlayer methods run on the thread pool. The shorter
 * pulse overloads chain into the five-argument one, filling in 45 Hz and 0.75 seconds. Each device
 * keeps its WaveOutDeviceInfo as LegacyDevice, and its EndpointId later selects where the pulse
 * plays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EVLEREN.SetupAssistant.Audio;

namespace EVLEREN.SetupAssistant.Audio
{
    public sealed class WasapiSharedPulseBackend : IAudioPulseBackend
    {
        /// <summary>
        /// The registry compares against this exact text to attach WASAPI diagnostics.
        /// </summary>
        public string Id { get { return "WASAPI.Shared"; } }
        public string DisplayName { get { return "WASAPI / WDM"; } }
        public bool IsAdvanced { get { return false; } }

        public IList<AudioPulseDevice> EnumerateDevices()
        {
            var result = new List<AudioPulseDevice>();
            foreach (var device in WasapiPulsePlayer.GetDevices())
            {
                // EndpointId becomes the DeviceKey shown in summaries, and the source record is
                // kept for playback.
                result.Add(new AudioPulseDevice(Id, DisplayName, device.EndpointId, device.Name, device.Channels, device));
            }
            return result;
        }

        public Task PlayRouteProofPulseAsync(AudioPulseDevice device, double strength, AudioPulseTarget target)
        {
            return PlayRouteProofPulseAsync(device, strength, target, 45d);
        }

        public Task PlayRouteProofPulseAsync(AudioPulseDevice device, double strength, AudioPulseTarget target, double frequencyHz)
        {
            return PlayRouteProofPulseAsync(device, strength, target, frequencyHz, 0.75);
        }

        public Task PlayRouteProofPulseAsync(AudioPulseDevice device, double strength, AudioPulseTarget target, double frequencyHz, double durationSeconds)
        {
            // The work runs inside Task.Run, so a missing device or any player exception faults
            // the returned task instead of throwing to the caller.
            return Task.Run(delegate()
            {
                var legacyDevice = device == null ? null : device.LegacyDevice;
                if (legacyDevice == null) throw new InvalidOperationException("Missing WASAPI device.");
                // A null target means all channels; the device's channel count, at least 2 after
                // AudioPulseDevice's cleanup, goes to the player.
                WasapiPulsePlayer.PlayPulse(legacyDevice.EndpointId, strength, (target ?? AudioPulseTarget.All).ToWaveOutTarget(), device == null ? 0 : device.Channels, frequencyHz, durationSeconds);
            });
        }

        public Task PlayRouteProofSequenceAsync(AudioPulseDevice device, double strength, AudioPulseTarget target, double[] frequenciesHz, double[] durationsSeconds, double[] gapsSeconds)
        {
            return Task.Run(delegate()
            {
                var legacyDevice = device == null ? null : device.LegacyDevice;
                if (legacyDevice == null) throw new InvalidOperationException("Missing WASAPI device.");
                // The three arrays are passed through unchanged; how their lengths line up is left
                // to WasapiPulsePlayer.PlaySequence.
                WasapiPulsePlayer.PlaySequence(legacyDevice.EndpointId, strength, (target ?? AudioPulseTarget.All).ToWaveOutTarget(), device == null ? 0 : device.Channels, frequenciesHz, durationsSeconds, gapsSeconds);
            });
        }
    }
}
