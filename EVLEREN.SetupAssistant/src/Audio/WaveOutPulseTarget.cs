/*
 * Names the output channel a WaveOut pulse goes to; any number of 0 or less means all channels and
 * gives the one shared All instance.
 */
namespace EVLEREN.SetupAssistant.Audio
{
    public sealed class WaveOutPulseTarget
    {
        private WaveOutPulseTarget(int channelNumber, string displayName)
        {
            ChannelNumber = channelNumber;
            DisplayName = displayName ?? string.Empty;
        }

        public static readonly WaveOutPulseTarget All = new WaveOutPulseTarget(0, "all channels");

        public int ChannelNumber { get; private set; }
        public string DisplayName { get; private set; }
        public bool IsAll { get { return ChannelNumber <= 0; } }
        /// <summary>
        /// Numbers of 0 or less collapse to All, so ChannelNumber is never negative.
        /// </summary>
        public static WaveOutPulseTarget ForChannel(int channelNumber) { return channelNumber <= 0 ? All : new WaveOutPulseTarget(channelNumber, "channel " + channelNumber); }
        public override string ToString() { return IsAll ? "All channels" : "Channel " + ChannelNumber; }
    }
}
