/*
 * Synthesizes short tone pulses or multi-note tone sequences as 16-bit PCM and plays them through
 * the legacy waveOut API, handing WASAPI devices to WasapiPulsePlayer instead. The public async
 * methods pick a device id and a channel count, then run the blocking PlayPulse or PlaySequence on
 * a thread-pool task. Each of those builds the whole buffer in memory first, then opens the device
 * through OpenWaveOut, prepares and writes a single header, and polls that header until the driver
 * marks it done or a deadline passes. Cleanup always runs in the order reset, unprepare, close,
 * free, and each step swallows its own failure.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using EVLEREN.Core.Setup;

namespace EVLEREN.SetupAssistant.Audio
{
    /// <summary>
    /// Small waveOut player for rig setup tone generation.
    /// </summary>
    public sealed class WaveOutPulsePlayer
    {
        /// <summary>
        /// Format tags for a plain PCM header and for the extensible header used when there are
        /// more than two channels.
        /// </summary>
        private const ushort WaveFormatPcm = 0x0001;
        private const ushort WaveFormatExtensible = 0xFFFE;
        /// <summary>
        /// Device id that asks waveOut for the system default output; it is also used whenever no
        /// device is given.
        /// </summary>
        private const int WaveMapper = -1;
        /// <summary>
        /// Flag bit the driver sets in WAVEHDR.dwFlags once it has finished with the buffer; the
        /// playback loops poll for it.
        /// </summary>
        private const uint WhdrDone = 0x00000001;

        /// <summary>
        /// Pack 2 keeps this struct at 18 bytes (2+2+4+4+2+2+2), so inside WAVEFORMATEXTENSIBLE the
        /// extension fields start right after cbSize, with no padding.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        private struct WAVEFORMATEX
        {
            public ushort wFormatTag;
            public ushort nChannels;
            public uint nSamplesPerSec;
            public uint nAvgBytesPerSec;
            public ushort nBlockAlign;
            public ushort wBitsPerSample;
            public ushort cbSize;
        }

        /// <summary>
        /// The base format plus 22 extension bytes (2 valid bits, 4 channel mask, 16 subformat
        /// Guid); cbSize in OpenWaveOut must state that 22.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        private struct WAVEFORMATEXTENSIBLE
        {
            public WAVEFORMATEX Format;
            public ushort ValidBitsPerSample;
            public uint ChannelMask;
            public Guid SubFormat;
        }

        /// <summary>
        /// Subformat Guid placed in the extensible header to mark the samples as integer PCM.
        /// </summary>
        private static readonly Guid PcmSubFormat = new Guid("00000001-0000-0010-8000-00aa00389b71");

        /// <summary>
        /// Buffer header shared with the driver; it lives in unmanaged memory so the driver can
        /// update dwFlags while the player reads it back.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WAVEHDR
        {
            public IntPtr lpData;
            public uint dwBufferLength;
            public uint dwBytesRecorded;
            public IntPtr dwUser;
            public uint dwFlags;
            public uint dwLoops;
            public IntPtr lpNext;
            public IntPtr reserved;
        }

        /// <summary>
        /// Filled by waveOutGetDevCaps; only szPname and wChannels are read here.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct WAVEOUTCAPS
        {
            public ushort wMid;
            public ushort wPid;
            public uint vDriverVersion;
            /// <summary>
            /// Fixed 32-character inline name buffer, marshalled in the same character set as the
            /// waveOutGetDevCaps import.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string szPname;
            public uint dwFormats;
            public ushort wChannels;
            public ushort wReserved1;
            public uint dwSupport;
        }

        [DllImport("winmm.dll")]
        private static extern int waveOutGetNumDevs();

        [DllImport("winmm.dll", CharSet = CharSet.Auto)]
        private static extern int waveOutGetDevCaps(IntPtr uDeviceID, out WAVEOUTCAPS pwoc, uint cbwoc);

        [DllImport("winmm.dll")]
        private static extern int waveOutOpen(out IntPtr hWaveOut, int uDeviceID, ref WAVEFORMATEX lpFormat, IntPtr dwCallback, IntPtr dwInstance, uint dwFlags);

        /// <summary>
        /// Same native entry point, but it takes a raw pointer, so the larger extensible struct can
        /// be passed where the ref overload would only marshal the 18-byte base.
        /// </summary>
        [DllImport("winmm.dll", EntryPoint = "waveOutOpen")]
        private static extern int waveOutOpenPtr(out IntPtr hWaveOut, int uDeviceID, IntPtr lpFormat, IntPtr dwCallback, IntPtr dwInstance, uint dwFlags);

        [DllImport("winmm.dll")]
        private static extern int waveOutPrepareHeader(IntPtr hWaveOut, IntPtr lpWaveOutHdr, uint uSize);

        [DllImport("winmm.dll")]
        private static extern int waveOutWrite(IntPtr hWaveOut, IntPtr lpWaveOutHdr, uint uSize);

        [DllImport("winmm.dll")]
        private static extern int waveOutReset(IntPtr hWaveOut);

        [DllImport("winmm.dll")]
        private static extern int waveOutUnprepareHeader(IntPtr hWaveOut, IntPtr lpWaveOutHdr, uint uSize);

        [DllImport("winmm.dll")]
        private static extern int waveOutClose(IntPtr hWaveOut);

        /// <summary>
        /// Returns WASAPI endpoints first, then the WinMM list; if WASAPI enumeration throws, the
        /// result simply holds the WinMM entries.
        /// </summary>
        public static IList<WaveOutDeviceInfo> GetDevices()
        {
            var list = new List<WaveOutDeviceInfo>();
            try
            {
                // Each device is added as it is enumerated, so the list keeps any endpoints
                // yielded before an exception.
                foreach (var device in WasapiPulsePlayer.GetDevices())
                    list.Add(device);
            }
            catch { }

            foreach (var device in GetWinMmDevicesOnly())
                list.Add(device);

            return list;
        }

        /// <summary>
        /// The default-output entry is added before any native call, so the list has at least one
        /// element even when enumeration fails.
        /// </summary>
        public static IList<WaveOutDeviceInfo> GetWinMmDevicesOnly()
        {
            var list = new List<WaveOutDeviceInfo>();
            list.Add(new WaveOutDeviceInfo(WaveMapper, "Windows default output", 2, "WinMM", null));

            try
            {
                var count = waveOutGetNumDevs();
                for (var i = 0; i < count; i++)
                {
                    WAVEOUTCAPS caps;
                    // Devices whose capability query returns nonzero are skipped, so the WinMM ids
                    // in the list can have gaps; each entry keeps its own index as its id.
                    if (waveOutGetDevCaps(new IntPtr(i), out caps, (uint)Marshal.SizeOf(typeof(WAVEOUTCAPS))) == 0)
                    {
                        // A blank product name falls back to a generated label, for example
                        // "Output 3" for index 3.
                        var name = string.IsNullOrWhiteSpace(caps.szPname) ? "Output " + i.ToString() : caps.szPname.Trim();
                        // A device reporting zero channels is treated as stereo.
                        var channels = caps.wChannels > 0 ? caps.wChannels : 2;
                        list.Add(new WaveOutDeviceInfo(i, name, channels, "WinMM", null));
                    }
                }
            }
            catch { }

            return list;
        }

        /// <summary>
        /// The overloads below fill in their defaults one at a time: the All target, no channel
        /// override (0), 45 Hz, and 0.75 seconds.
        /// </summary>
        public Task PlayRouteProofPulseAsync(WaveOutDeviceInfo device, double strength)
        {
            return PlayRouteProofPulseAsync(device, strength, WaveOutPulseTarget.All);
        }

        public Task PlayRouteProofPulseAsync(WaveOutDeviceInfo device, double strength, WaveOutPulseTarget target)
        {
            return PlayRouteProofPulseAsync(device, strength, target, 0);
        }

        public Task PlayRouteProofPulseAsync(WaveOutDeviceInfo device, double strength, WaveOutPulseTarget target, int channelsOverride)
        {
            return PlayRouteProofPulseAsync(device, strength, target, channelsOverride, 45);
        }

        public Task PlayRouteProofPulseAsync(WaveOutDeviceInfo device, double strength, WaveOutPulseTarget target, int channelsOverride, double frequencyHz)
        {
            return PlayRouteProofPulseAsync(device, strength, target, channelsOverride, frequencyHz, 0.75);
        }

        /// <summary>
        /// Picks the backend and channel count, then returns a task that runs the blocking player;
        /// errors from the player surface through the returned task.
        /// </summary>
        public Task PlayRouteProofPulseAsync(WaveOutDeviceInfo device, double strength, WaveOutPulseTarget target, int channelsOverride, double frequencyHz, double durationSeconds)
        {
            target = target ?? WaveOutPulseTarget.All;
            // An override of 0 or less means none; any positive override is clamped to 1..16, so
            // 20 becomes 16.
            var effectiveChannels = channelsOverride > 0 ? Math.Max(1, Math.Min(16, channelsOverride)) : 0;
            // WASAPI devices get the clamped override unchanged, including 0 when no override was
            // given.
            if (device != null && device.IsWasapi)
                return Task.Run(() => WasapiPulsePlayer.PlayPulse(device.EndpointId, strength, target, effectiveChannels, frequencyHz, durationSeconds));

            var id = device == null ? WaveMapper : device.DeviceId;
            // With no override, a null device plays as stereo and a device's own count is clamped
            // to 1..16, so a count of 0 becomes 1.
            var channels = effectiveChannels > 0 ? effectiveChannels : (device == null ? 2 : Math.Max(1, Math.Min(16, device.Channels)));
            return Task.Run(() => PlayPulse(id, channels, strength, target, frequencyHz, durationSeconds));
        }

        /// <summary>
        /// Runs synchronously on the calling thread until playback finishes or the deadline passes;
        /// the four locals track what has to be released in the finally block.
        /// </summary>
        private static void PlayPulse(int deviceId, int channels, double strength, WaveOutPulseTarget target, double frequencyHz, double durationSeconds)
        {
            IntPtr hWaveOut = IntPtr.Zero;
            IntPtr dataPtr = IntPtr.Zero;
            IntPtr headerPtr = IntPtr.Zero;
            var prepared = false;

            try
            {
                const int sampleRate = 44100;
                channels = Math.Max(1, Math.Min(16, channels));
                const int bits = 16;
                var blockAlign = (ushort)(channels * (bits / 8));
                var safeDurationSeconds = SanitizePulseDuration(durationSeconds);
                // For example, 0.75 seconds gives round(44100 × 0.75) = 33075 frames, and with 2
                // channels (4 bytes each) the buffer is 132300 bytes.
                var sampleCount = Math.Max(1, (int)Math.Round(sampleRate * safeDurationSeconds));
                var pcm = new byte[sampleCount * blockAlign];
                // A strength of zero or less plays at full level; other values are clamped to 0..1
                // and scaled, so 0.5 gives 0.36 of full scale. NaN or infinity goes through
                // Clamp01 to 0 and gives silence.
                var amplitude = 0.72 * Clamp01(strength <= 0 ? 1.0 : strength);
                var safeFrequency = SanitizePulseFrequency(frequencyHz);
                // The target channel is 1-based; 0 means every channel, and a number beyond the
                // open channel count also falls back to every channel.
                var targetChannel = target == null ? 0 : target.ChannelNumber;
                if (targetChannel > channels)
                    targetChannel = 0;

                for (var i = 0; i < sampleCount; i++)
                {
                    var t = i / (double)sampleRate;
                    var angle = 2.0 * Math.PI * safeFrequency * t;
                    // The envelope position runs from 0 at the first frame to 1 at the last;
                    // Math.Max avoids dividing by zero when there is only one frame.
                    var envelope = RigSetupPulseShape.Evaluate((double)i / Math.Max(1, sampleCount - 1));
                    var value = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, Math.Sin(angle) * envelope * amplitude * short.MaxValue));
                    var frameBase = i * blockAlign;
                    for (var ch = 0; ch < channels; ch++)
                    {
                        // Untargeted channels receive zero samples, so the tone is heard only on
                        // the chosen output.
                        var sample = targetChannel <= 0 || targetChannel == ch + 1 ? value : (short)0;
                        var offset = frameBase + (ch * 2);
                        // The samples are interleaved little-endian 16-bit: the low byte first,
                        // then the high byte.
                        pcm[offset] = (byte)(sample & 0xFF);
                        pcm[offset + 1] = (byte)((sample >> 8) & 0xFF);
                    }
                }

                // The PCM data is copied to unmanaged memory, because the driver reads it
                // asynchronously after waveOutWrite returns.
                dataPtr = Marshal.AllocHGlobal(pcm.Length);
                Marshal.Copy(pcm, 0, dataPtr, pcm.Length);

                var openResult = OpenWaveOut(out hWaveOut, deviceId, channels, sampleRate, bits, blockAlign);
                if (openResult != 0)
                    throw new InvalidOperationException("waveOutOpen failed: " + openResult.ToString(CultureInfo.InvariantCulture) + " (" + channels.ToString(CultureInfo.InvariantCulture) + "ch" + (channels > 2 ? " WAVEFORMATEXTENSIBLE" : String.Empty) + ").");

                var header = new WAVEHDR
                {
                    lpData = dataPtr,
                    dwBufferLength = (uint)pcm.Length,
                    dwBytesRecorded = 0,
                    dwUser = IntPtr.Zero,
                    dwFlags = 0,
                    dwLoops = 0,
                    lpNext = IntPtr.Zero,
                    reserved = IntPtr.Zero
                };
                // The header is marshalled once; later reads only pull dwFlags back out of this
                // unmanaged copy.
                headerPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WAVEHDR)));
                Marshal.StructureToPtr(header, headerPtr, false);

                var prepare = waveOutPrepareHeader(hWaveOut, headerPtr, (uint)Marshal.SizeOf(typeof(WAVEHDR)));
                if (prepare != 0)
                    throw new InvalidOperationException("waveOutPrepareHeader failed: " + prepare);

                // This is set before the write, so the finally block still unprepares the header
                // if waveOutWrite fails.
                prepared = true;
                var write = waveOutWrite(hWaveOut, headerPtr, (uint)Marshal.SizeOf(typeof(WAVEHDR)));
                if (write != 0)
                    throw new InvalidOperationException("waveOutWrite failed: " + write);

                // The extra 1.5 seconds past the tone length puts a bound on the wait if the
                // driver never sets the done flag; after that, cleanup's reset stops playback.
                var deadline = DateTime.UtcNow.AddSeconds(safeDurationSeconds + 1.5);
                while (DateTime.UtcNow < deadline)
                {
                    var flags = ((WAVEHDR)Marshal.PtrToStructure(headerPtr, typeof(WAVEHDR))).dwFlags;
                    if ((flags & WhdrDone) != 0)
                        break;
                    Thread.Sleep(10);
                }
            }
            finally
            {
                // The reset stops playback and hands the buffer back, which has to happen before
                // the header can be unprepared.
                try { if (hWaveOut != IntPtr.Zero && prepared) waveOutReset(hWaveOut); } catch { }

                try
                {
                    // Unprepare only happens when prepare succeeded; if prepare failed, the device
                    // is just closed.
                    if (hWaveOut != IntPtr.Zero && prepared && headerPtr != IntPtr.Zero)
                        waveOutUnprepareHeader(hWaveOut, headerPtr, (uint)Marshal.SizeOf(typeof(WAVEHDR)));
                }
                catch { }

                // The close comes before either buffer is freed, so the driver no longer holds the
                // device when that memory is released.
                try { if (hWaveOut != IntPtr.Zero) waveOutClose(hWaveOut); } catch { }
                try { if (headerPtr != IntPtr.Zero) Marshal.FreeHGlobal(headerPtr); } catch { }
                try { if (dataPtr != IntPtr.Zero) Marshal.FreeHGlobal(dataPtr); } catch { }
            }
        }

        /// <summary>
        /// Same dispatch as the single-pulse method, but it forwards the three arrays describing
        /// the notes.
        /// </summary>
        public Task PlayRouteProofSequenceAsync(WaveOutDeviceInfo device, double strength, WaveOutPulseTarget target, int channelsOverride, double[] frequenciesHz, double[] durationsSeconds, double[] gapsSeconds)
        {
            target = target ?? WaveOutPulseTarget.All;
            var effectiveChannels = channelsOverride > 0 ? Math.Max(1, Math.Min(16, channelsOverride)) : 0;
            if (device != null && device.IsWasapi)
                return Task.Run(() => WasapiPulsePlayer.PlaySequence(device.EndpointId, strength, target, effectiveChannels, frequenciesHz, durationsSeconds, gapsSeconds));

            var id = device == null ? WaveMapper : device.DeviceId;
            var channels = effectiveChannels > 0 ? effectiveChannels : (device == null ? 2 : Math.Max(1, Math.Min(16, device.Channels)));
            return Task.Run(() => PlaySequence(id, channels, strength, target, frequenciesHz, durationsSeconds, gapsSeconds));
        }

        /// <summary>
        /// Same lifecycle as PlayPulse. The difference is that the buffer covers the whole sequence
        /// and each frame looks up which note, if any, is sounding at its time.
        /// </summary>
        private static void PlaySequence(int deviceId, int channels, double strength, WaveOutPulseTarget target, double[] frequenciesHz, double[] durationsSeconds, double[] gapsSeconds)
        {
            IntPtr hWaveOut = IntPtr.Zero;
            IntPtr dataPtr = IntPtr.Zero;
            IntPtr headerPtr = IntPtr.Zero;
            var prepared = false;

            try
            {
                const int sampleRate = 44100;
                channels = Math.Max(1, Math.Min(16, channels));
                const int bits = 16;
                var blockAlign = (ushort)(channels * (bits / 8));
                // The buffer length comes from the sanitized sequence total, so it matches the
                // timeline that TryGetSequenceTone walks.
                var totalDurationSeconds = SanitizeSequenceTotalSeconds(frequenciesHz, durationsSeconds, gapsSeconds);
                var sampleCount = Math.Max(1, (int)Math.Round(sampleRate * totalDurationSeconds));
                var pcm = new byte[sampleCount * blockAlign];
                // Same strength handling as the single pulse, but on a higher scale, so 0.5 gives
                // 0.44 of full scale.
                var amplitude = 0.88 * Clamp01(strength <= 0 ? 1.0 : strength);
                var targetChannel = target == null ? 0 : target.ChannelNumber;
                if (targetChannel > channels)
                    targetChannel = 0;

                for (var i = 0; i < sampleCount; i++)
                {
                    double safeFrequency;
                    double progress;
                    double noteTimeSeconds;
                    // Each frame rescans the notes from the start, so the cost grows with frames ×
                    // notes. Frames that fall in a gap, or past the last note, stay silent.
                    var hasTone = TryGetSequenceTone(i / (double)sampleRate, frequenciesHz, durationsSeconds, gapsSeconds, out safeFrequency, out progress, out noteTimeSeconds);
                    short value = 0;
                    if (hasTone)
                    {
                        // The phase uses time since the note began, so each note starts its sine
                        // at zero, and its envelope runs over that note alone.
                        var angle = 2.0 * Math.PI * safeFrequency * noteTimeSeconds;
                        var envelope = RigSetupPulseShape.Evaluate(progress);
                        value = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, Math.Sin(angle) * envelope * amplitude * short.MaxValue));
                    }

                    var frameBase = i * blockAlign;
                    for (var ch = 0; ch < channels; ch++)
                    {
                        var sample = targetChannel <= 0 || targetChannel == ch + 1 ? value : (short)0;
                        var offset = frameBase + (ch * 2);
                        pcm[offset] = (byte)(sample & 0xFF);
                        pcm[offset + 1] = (byte)((sample >> 8) & 0xFF);
                    }
                }

                dataPtr = Marshal.AllocHGlobal(pcm.Length);
                Marshal.Copy(pcm, 0, dataPtr, pcm.Length);

                var openResult = OpenWaveOut(out hWaveOut, deviceId, channels, sampleRate, bits, blockAlign);
                if (openResult != 0)
                    throw new InvalidOperationException("waveOutOpen failed: " + openResult.ToString(CultureInfo.InvariantCulture) + " (" + channels.ToString(CultureInfo.InvariantCulture) + "ch" + (channels > 2 ? " WAVEFORMATEXTENSIBLE" : String.Empty) + ").");

                var header = new WAVEHDR
                {
                    lpData = dataPtr,
                    dwBufferLength = (uint)pcm.Length,
                    dwBytesRecorded = 0,
                    dwUser = IntPtr.Zero,
                    dwFlags = 0,
                    dwLoops = 0,
                    lpNext = IntPtr.Zero,
                    reserved = IntPtr.Zero
                };
                headerPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WAVEHDR)));
                Marshal.StructureToPtr(header, headerPtr, false);

                var prepare = waveOutPrepareHeader(hWaveOut, headerPtr, (uint)Marshal.SizeOf(typeof(WAVEHDR)));
                if (prepare != 0)
                    throw new InvalidOperationException("waveOutPrepareHeader failed: " + prepare);

                prepared = true;
                var write = waveOutWrite(hWaveOut, headerPtr, (uint)Marshal.SizeOf(typeof(WAVEHDR)));
                if (write != 0)
                    throw new InvalidOperationException("waveOutWrite failed: " + write);

                // The wait allows 2 seconds beyond the full sequence length.
                var deadline = DateTime.UtcNow.AddSeconds(totalDurationSeconds + 2.0);
                while (DateTime.UtcNow < deadline)
                {
                    var flags = ((WAVEHDR)Marshal.PtrToStructure(headerPtr, typeof(WAVEHDR))).dwFlags;
                    if ((flags & WhdrDone) != 0)
                        break;
                    Thread.Sleep(10);
                }
            }
            finally
            {
                // Cleanup is identical to PlayPulse: reset, unprepare, close, then free.
                try { if (hWaveOut != IntPtr.Zero && prepared) waveOutReset(hWaveOut); } catch { }

                try
                {
                    if (hWaveOut != IntPtr.Zero && prepared && headerPtr != IntPtr.Zero)
                        waveOutUnprepareHeader(hWaveOut, headerPtr, (uint)Marshal.SizeOf(typeof(WAVEHDR)));
                }
                catch { }

                try { if (hWaveOut != IntPtr.Zero) waveOutClose(hWaveOut); } catch { }
                try { if (headerPtr != IntPtr.Zero) Marshal.FreeHGlobal(headerPtr); } catch { }
                try { if (dataPtr != IntPtr.Zero) Marshal.FreeHGlobal(dataPtr); } catch { }
            }
        }

        /// <summary>
        /// Walks the same timeline as SanitizeSequenceTotalSeconds: notes laid end to end, with a
        /// gap after each note except the last. With durations [0.5, 0.5] and gaps [0.25], note 0
        /// covers 0–0.5 s, silence covers 0.5–0.75 s, and note 1 covers 0.75–1.25 s.
        /// </summary>
        private static bool TryGetSequenceTone(double elapsedSeconds, double[] frequenciesHz, double[] durationsSeconds, double[] gapsSeconds, out double frequencyHz, out double progress, out double noteTimeSeconds)
        {
            frequencyHz = 45;
            progress = 0;
            noteTimeSeconds = 0;
            if (frequenciesHz == null || durationsSeconds == null)
                return false;

            // Only as many notes as both arrays hold are used; extra entries in the longer array
            // are ignored.
            var count = Math.Min(frequenciesHz.Length, durationsSeconds.Length);
            double cursor = 0;
            for (var i = 0; i < count; i++)
            {
                var duration = SanitizePulseDuration(durationsSeconds[i]);
                // Each interval is half-open, so a time exactly on a boundary belongs to the next
                // segment.
                if (elapsedSeconds >= cursor && elapsedSeconds < cursor + duration)
                {
                    frequencyHz = SanitizePulseFrequency(frequenciesHz[i]);
                    noteTimeSeconds = elapsedSeconds - cursor;
                    // Progress is the fraction of the note already played, clamped to 0..1, and
                    // drives the envelope.
                    progress = duration <= 0 ? 1.0 : Math.Max(0.0, Math.Min(1.0, noteTimeSeconds / duration));
                    return true;
                }

                cursor += duration;
                // No gap is counted after the last note; a missing gap entry counts as 0.
                if (i < count - 1)
                    cursor += SanitizeSequenceGap(GetSequenceGapSeconds(gapsSeconds, i));
            }

            return false;
        }

        /// <summary>
        /// Adds up the sanitized durations and gaps, then clamps the total to 0.25..30 seconds. An
        /// empty sequence therefore gives 0.25 s of silence, and notes beyond 30 s are cut off.
        /// </summary>
        private static double SanitizeSequenceTotalSeconds(double[] frequenciesHz, double[] durationsSeconds, double[] gapsSeconds)
        {
            // With a null array, a 0.75 s buffer is built, but TryGetSequenceTone returns false
            // for every frame, so it plays silence.
            if (frequenciesHz == null || durationsSeconds == null)
                return 0.75;

            var count = Math.Min(frequenciesHz.Length, durationsSeconds.Length);
            double total = 0;
            for (var i = 0; i < count; i++)
            {
                total += SanitizePulseDuration(durationsSeconds[i]);
                if (i < count - 1)
                    total += SanitizeSequenceGap(GetSequenceGapSeconds(gapsSeconds, i));
            }

            return Math.Max(0.25, Math.Min(30.0, total));
        }

        /// <summary>
        /// A null array or an index out of range yields a gap of 0.
        /// </summary>
        private static double GetSequenceGapSeconds(double[] gapsSeconds, int index)
        {
            try
            {
                if (gapsSeconds != null && index >= 0 && index < gapsSeconds.Length)
                    return gapsSeconds[index];
            }
            catch { }

            return 0;
        }

        /// <summary>
        /// NaN or infinity becomes no gap; other values are clamped to 0..2 seconds.
        /// </summary>
        private static double SanitizeSequenceGap(double gapSeconds)
        {
            if (double.IsNaN(gapSeconds) || double.IsInfinity(gapSeconds))
                return 0;
            return Math.Max(0.0, Math.Min(2.0, gapSeconds));
        }

        /// <summary>
        /// For more than two channels it first tries an extensible header with a speaker mask; if
        /// that open fails, it retries with a plain PCM header with the same channel count. It
        /// returns the native result code, where 0 means success.
        /// </summary>
        private static int OpenWaveOut(out IntPtr waveOut, int deviceId, int channels, int sampleRate, int bits, ushort blockAlign)
        {
            waveOut = IntPtr.Zero;
            if (channels > 2)
            {
                IntPtr extPtr = IntPtr.Zero;
                try
                {
                    // For example, 6 channels at 16 bits gives blockAlign 12 and 44100 × 12 =
                    // 529200 average bytes per second.
                    var ext = new WAVEFORMATEXTENSIBLE
                    {
                        Format = new WAVEFORMATEX
                        {
                            wFormatTag = WaveFormatExtensible,
                            nChannels = (ushort)channels,
                            nSamplesPerSec = (uint)sampleRate,
                            nAvgBytesPerSec = (uint)(sampleRate * blockAlign),
                            nBlockAlign = blockAlign,
                            wBitsPerSample = (ushort)bits,
                            cbSize = 22
                        },
                        ValidBitsPerSample = (ushort)bits,
                        ChannelMask = GetSpeakerMask(channels),
                        SubFormat = PcmSubFormat
                    };
                    extPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WAVEFORMATEXTENSIBLE)));
                    Marshal.StructureToPtr(ext, extPtr, false);
                    var extResult = waveOutOpenPtr(out waveOut, deviceId, extPtr, IntPtr.Zero, IntPtr.Zero, 0);
                    if (extResult == 0)
                        return 0;
                }
                finally
                {
                    // The extensible format block is freed whether the open succeeded or not.
                    if (extPtr != IntPtr.Zero)
                        Marshal.FreeHGlobal(extPtr);
                }
            }

            // Reached for one or two channels, or when the extensible open returned an error.
            var format = new WAVEFORMATEX
            {
                wFormatTag = WaveFormatPcm,
                nChannels = (ushort)channels,
                nSamplesPerSec = (uint)sampleRate,
                wBitsPerSample = (ushort)bits,
                nBlockAlign = blockAlign,
                nAvgBytesPerSec = (uint)(sampleRate * blockAlign),
                cbSize = 0
            };
            return waveOutOpen(out waveOut, deviceId, ref format, IntPtr.Zero, IntPtr.Zero, 0);
        }

        /// <summary>
        /// Channel counts 3, 5, 7 and any count above 8 have no listed layout.
        /// </summary>
        private static uint GetSpeakerMask(int channels)
        {
            switch (channels)
            {
                case 1: return 0x0004; // FC
                case 2: return 0x0003; // FL+FR
                case 4: return 0x0033; // FL+FR+BL+BR
                case 6: return 0x003F; // 5.1
                case 8: return 0x063F; // 7.1
                default: return 0u;
            }
        }

        /// <summary>
        /// NaN or infinity falls back to 0.75 s; other values are clamped to 0.12..3 seconds, so
        /// 0.05 becomes 0.12.
        /// </summary>
        private static double SanitizePulseDuration(double durationSeconds)
        {
            if (double.IsNaN(durationSeconds) || double.IsInfinity(durationSeconds))
                return 0.75;
            return Math.Max(0.12, Math.Min(3.00, durationSeconds));
        }

        /// <summary>
        /// Limits tones to the 25–75 Hz band, so a request for 100 Hz plays at 75 Hz. NaN or
        /// infinity uses the default frequency from RigSetupPulseShape.
        /// </summary>
        private static double SanitizePulseFrequency(double frequencyHz)
        {
            if (double.IsNaN(frequencyHz) || double.IsInfinity(frequencyHz))
                return RigSetupPulseShape.DefaultFrequencyHz;
            if (frequencyHz < 25.0)
                return 25.0;
            if (frequencyHz > 75.0)
                return 75.0;
            return frequencyHz;
        }

        /// <summary>
        /// NaN and infinity (positive or negative) map to 0, not to a clamped end, so such a
        /// strength produces silence.
        /// </summary>
        private static double Clamp01(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
                return 0.0;
            if (value < 0.0)
                return 0.0;
            if (value > 1.0)
                return 1.0;
            return value;
        }
    }
}
