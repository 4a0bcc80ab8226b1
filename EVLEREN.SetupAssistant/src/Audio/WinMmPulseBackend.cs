/*
 * Lists WinMM output devices as AudioPulseDevice entries and passes pulse playback to a single
 * WaveOutPulsePlayer owned by this backend. Unlike the WASAPI backend, these methods call the
 * player's async methods directly instead of wrapping them in Task.Run, so checks on a null device
 * are left to the player.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace EVLEREN.SetupAssistant.Audio
{
    public sealed class WinMmPulseBackend : IAudioPulseBackend
    {
        /// <summary>
        /// One player per backend instance serves every pulse and sequence request this backend
        /// receives.
        /// </summary>
        private readonly WaveOutPulsePlayer _player = new WaveOutPulsePlayer();

        public string Id { get { return "WinMM"; } }
        public string DisplayName { get { return "WinMM fallback"; } }
        public bool IsAdvanced { get { return true; } }

        public IList<AudioPulseDevice> EnumerateDevices()
        {
            var result = new List<AudioPulseDevice>();
            foreach (var device in WaveOutPulsePlayer.GetWinMmDevicesOnly())
            {
                // Skips null entries and entries that count as WASAPI, so this list holds only
                // WinMM-tagged devices.
                if (device == null || device.IsWasapi) continue;
                // The DeviceKey is the numeric id as text; for example, device 3 gives "3" and -1
                // gives "-1".
                result.Add(new AudioPulseDevice(Id, DisplayName, device.DeviceId.ToString(), device.Name, device.Channels, device));
            }
            return result;
        }

        public Task PlayRouteProofPulseAsync(AudioPulseDevice device, double strength, AudioPulseTarget target)
        {
            // Uses the same defaults as the WASAPI backend, 45 Hz and then 0.75 seconds, through
            // the overload chain.
            return PlayRouteProofPulseAsync(device, strength, target, 45d);
        }

        public Task PlayRouteProofPulseAsync(AudioPulseDevice device, double strength, AudioPulseTarget target, double frequencyHz)
        {
            return PlayRouteProofPulseAsync(device, strength, target, frequencyHz, 0.75);
        }

        public Task PlayRouteProofPulseAsync(AudioPulseDevice device, double strength, AudioPulseTarget target, double frequencyHz, double durationSeconds)
        {
            var legacyDevice = device == null ? null : device.LegacyDevice;
            // A null device passes a null legacy device and 0 channels; a null target becomes all
            // channels.
            return _player.PlayRouteProofPulseAsync(legacyDevice, strength, (target ?? AudioPulseTarget.All).ToWaveOutTarget(), device == null ? 0 : device.Channels, frequencyHz, durationSeconds);
        }

        public Task PlayRouteProofSequenceAsync(AudioPulseDevice device, double strength, AudioPulseTarget target, double[] frequenciesHz, double[] durationsSeconds, double[] gapsSeconds)
        {
            var legacyDevice = device == null ? null : device.LegacyDevice;
            return _player.PlayRouteProofSequenceAsync(legacyDevice, strength, (target ?? AudioPulseTarget.All).ToWaveOutTarget(), device == null ? 0 : device.Channels, frequenciesHz, durationsSeconds, gapsSeconds);
        }
    }
}
