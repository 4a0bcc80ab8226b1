/*
 * Holds one output device as the player code sees it: numeric id, name, channel count, backend tag
 * and endpoint id, with blank or invalid input replaced by defaults.
 */
namespace EVLEREN.SetupAssistant.Audio
{
    public sealed class WaveOutDeviceInfo
    {
        /// <summary>
        /// Devices built with three arguments are tagged "WinMM" and get an empty endpoint id.
        /// </summary>
        public WaveOutDeviceInfo(int deviceId, string name, int channels)
            : this(deviceId, name, channels, "WinMM", null)
        {
        }

        public WaveOutDeviceInfo(int deviceId, string name, int channels, string backend, string endpointId)
        {
            DeviceId = deviceId;
            Name = name ?? string.Empty;
            Channels = channels <= 0 ? 2 : channels;
            Backend = string.IsNullOrWhiteSpace(backend) ? "WinMM" : backend;
            EndpointId = endpointId ?? string.Empty;
        }

        public int DeviceId { get; private set; }
        public string Name { get; private set; }
        public int Channels { get; private set; }
        public string Backend { get; private set; }
        public string EndpointId { get; private set; }
        /// <summary>
        /// Needs the exact, case-sensitive tag "WASAPI" and a non-blank endpoint id; a tag such as
        /// "wasapi" is not counted.
        /// </summary>
        public bool IsWasapi { get { return Backend == "WASAPI" && !string.IsNullOrWhiteSpace(EndpointId); } }

        public override string ToString()
        {
            var suffix = Channels + "ch";
            // A negative id on a non-WASAPI device is labeled "(default / Nch)" instead of showing
            // the backend tag.
            if (DeviceId < 0 && !IsWasapi) return Name + " (default / " + suffix + ")";
            return Name + " (" + Backend + " / " + suffix + ")";
        }
    }
}
