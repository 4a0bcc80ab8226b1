/*
 * Renders a list of notes into one interleaved 32-bit float buffer and plays it through a
 * shared-mode WASAPI stream opened by endpoint ID. GetDevices lists active render endpoints with
 * their mix-format channel counts and the IDs that PlaySequence later opens. PlaySequence fits the
 * target channel to the endpoint, has BuildSequence render the samples, then blocks until playback
 * stops or times out. PlayPulse is the one-note case.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using EVLEREN.Core.Setup;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace EVLEREN.SetupAssistant.Audio
{
    /// <summary>
    /// WASAPI shared-mode output through NAudio: lists the active render endpoints and plays pulse
    /// tones, shaped by the rig setup pulse envelope, on one channel or all of them. Playback blocks
    /// the calling worker thread until the tone has played.
    /// </summary>
    public static class WasapiPulsePlayer
    {
        /// <summary>
        /// Buffer latency handed to WasapiOut, which runs event-driven because of the true
        /// argument.
        /// </summary>
        private const int LatencyMilliseconds = 100;

        public static string LastDeviceEnumerationDiagnostic { get; private set; }

        /// <summary>
        /// Exceptions are caught here: a failure keeps the endpoints found so far and records the
        /// reason in LastDeviceEnumerationDiagnostic, which a success also sets. The index counts
        /// active endpoints in enumeration order, so it can shift when devices change.
        /// </summary>
        public static IList<WaveOutDeviceInfo> GetDevices()
        {
            var list = new List<WaveOutDeviceInfo>();
            try
            {
                using (var enumerator = new MMDeviceEnumerator())
                {
                    int index = 0;
                    foreach (MMDevice device in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
                    {
                        // Two channels is the fallback when the mix format cannot be read, so one
                        // endpoint does not end the listing.
                        int channels = 2;
                        try { channels = device.AudioClient.MixFormat.Channels; }
                        catch { }
                        list.Add(new WaveOutDeviceInfo(index++, device.FriendlyName, channels, "WASAPI", device.ID));
                    }
                }

                LastDeviceEnumerationDiagnostic = "WASAPI: " + list.Count + " active render endpoint(s).";
            }
            catch (Exception ex)
            {
                LastDeviceEnumerationDiagnostic = "WASAPI enumeration failed: " + ex.Message;
            }

            return list;
        }

        public static void PlayPulse(string endpointId, double strength, WaveOutPulseTarget target, int channels, double frequencyHz, double durationSeconds)
        {
            PlaySequence(endpointId, strength, target, channels, new[] { frequencyHz }, new[] { durationSeconds }, new double[0]);
        }

        /// <summary>
        /// Each note is shaped like a single pulse; the gaps between notes are silent. The stream uses
        /// the endpoint's mix format, so a channel override beyond it plays on every channel.
        /// </summary>
        public static void PlaySequence(string endpointId, double strength, WaveOutPulseTarget target, int channels, double[] frequenciesHz, double[] durationsSeconds, double[] gapsSeconds)
        {
            using (var enumerator = new MMDeviceEnumerator())
            using (MMDevice device = enumerator.GetDevice(endpointId))
            {
                WaveFormat mix = device.AudioClient.MixFormat;
                int outputChannels = Math.Max(1, mix.Channels);
                // Target 0, which a null target also gives, means every channel.
                int targetChannel = target == null ? 0 : target.ChannelNumber;
                // A target past the mix channel count, or past a positive channels override, also
                // falls back to 0: target 4 on a stereo endpoint plays on both channels.
                if (targetChannel > outputChannels || (channels > 0 && targetChannel > channels))
                    targetChannel = 0;

                var format = WaveFormat.CreateIeeeFloatWaveFormat(mix.SampleRate, outputChannels);
                byte[] pcm = BuildSequence(format, strength, targetChannel, frequenciesHz, durationsSeconds, gapsSeconds, out double totalSeconds);
                using (var stream = new RawSourceWaveStream(pcm, 0, pcm.Length, format))
                using (var output = new WasapiOut(device, AudioClientShareMode.Shared, true, LatencyMilliseconds))
                using (var done = new ManualResetEventSlim(false))
                {
                    // The wait is capped at the sequence length plus 2 seconds, so a stop event
                    // that never comes cannot block the worker forever.
                    output.PlaybackStopped += (s, e) => done.Set();
                    output.Init(stream);
                    output.Play();
                    done.Wait(TimeSpan.FromSeconds(totalSeconds + 2.0));
                    output.Stop();
                }
            }
        }

        private static byte[] BuildSequence(WaveFormat format, double strength, int targetChannel, double[] frequenciesHz, double[] durationsSeconds, double[] gapsSeconds, out double totalSeconds)
        {
            // A strength of 0 or less, or NaN, means full strength; any other value is clamped to
            // 0..1 and scaled by 0.72, so 0.5 gives amplitude 0.36.
            double amplitude = 0.72 * Math.Max(0.0, Math.Min(1.0, strength <= 0 || double.IsNaN(strength) ? 1.0 : strength));
            // Only notes covered by both arrays play; a null array gives an empty buffer and
            // totalSeconds 0.
            int notes = Math.Min(frequenciesHz == null ? 0 : frequenciesHz.Length, durationsSeconds == null ? 0 : durationsSeconds.Length);
            var samples = new List<float>();
            for (int note = 0; note < notes; note++)
            {
                double frequency = frequenciesHz[note] > 0 ? frequenciesHz[note] : RigSetupPulseShape.DefaultFrequencyHz;
                // The duration is clamped to 0.05..10 s: 0.3 s at 48000 Hz is 14400 frames.
                int count = Math.Max(1, (int)Math.Round(format.SampleRate * Math.Max(0.05, Math.Min(10.0, durationsSeconds[note]))));
                for (int i = 0; i < count; i++)
                {
                    // The envelope runs from position 0 at the first frame to 1 at the last, and
                    // each note's sine restarts at phase 0.
                    double envelope = RigSetupPulseShape.Evaluate((double)i / Math.Max(1, count - 1));
                    float value = (float)(Math.Sin(2.0 * Math.PI * frequency * i / format.SampleRate) * envelope * amplitude);
                    for (int ch = 1; ch <= format.Channels; ch++)
                        samples.Add(targetChannel <= 0 || targetChannel == ch ? value : 0f);
                }

                // Gaps are clamped to 0..5 s, count as 0 when missing, and are written only
                // between notes: 0.12 s at 48000 Hz stereo adds 11520 zero floats.
                double gap = gapsSeconds != null && note < gapsSeconds.Length ? Math.Max(0.0, Math.Min(5.0, gapsSeconds[note])) : 0.0;
                if (note < notes - 1)
                    samples.AddRange(new float[(int)Math.Round(format.SampleRate * gap) * format.Channels]);
            }

            // Frames divided by the sample rate, gaps included; this sets the length of the
            // playback wait.
            totalSeconds = samples.Count / (double)(format.SampleRate * format.Channels);
            var bytes = new byte[samples.Count * sizeof(float)];
            Buffer.BlockCopy(samples.ToArray(), 0, bytes, 0, bytes.Length);
            return bytes;
        }
    }
}
