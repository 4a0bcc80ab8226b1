using System.Collections.Generic;
using System.Threading.Tasks;

namespace EVLEREN.SetupAssistant.Audio
{
    /// <summary>
    /// One audio route (WASAPI shared, WinMM) that lists output devices and plays route-proof
    /// pulses on them.
    /// </summary>
    public interface IAudioPulseBackend
    {
        string Id { get; }

        string DisplayName { get; }

        IList<AudioPulseDevice> EnumerateDevices();

        Task PlayRouteProofPulseAsync(AudioPulseDevice device, double strength, AudioPulseTarget target);

        Task PlayRouteProofSequenceAsync(AudioPulseDevice device, double strength, AudioPulseTarget target, double[] frequenciesHz, double[] durationsSeconds, double[] gapsSeconds);
    }
}
