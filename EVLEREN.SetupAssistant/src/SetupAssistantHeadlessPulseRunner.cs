/*
 * Plays a test vibration on one mapped zone from command-line arguments, without the window. Run
 * reads the zone from the arguments and finds the newest mapping CSV in the local application data
 * folder. It looks up that zone's device and channel and resolves an audio device and backend
 * through AudioPulseBackendRegistry. It then plays either one route-proof pulse or a tone sequence
 * built from three parallel arrays. Every outcome in Run goes through WriteStatus, which logs the
 * message, overwrites a status file and returns a numeric exit code. The helpers catch their own
 * exceptions and return empty text, zero, null or a fallback, leaving Run to pick the exit code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using EVLEREN.Core.Setup;
using EVLEREN.SetupAssistant.Audio;

namespace EVLEREN.SetupAssistant
{
    internal static class SetupAssistantHeadlessPulseRunner
    {
        /// <summary>
        /// One matched CSV row; RouteText is the readable form that appears in status messages.
        /// </summary>
        private sealed class MappingRoute
        {
            public string DeviceName;
            public int Channel;
            public string ZoneId;
            public string RouteText;
        }

        /// <summary>
        /// Tone frequencies in hertz, paired by index with the durations below; both arrays have 22
        /// entries.
        /// </summary>
        private static readonly double[] BelgianAnthemFrequenciesHz = new double[] {
            38.83, 30.33, 33.16, 38.83, 44.50, 50.16, 53.00, 50.16, 53.00, 64.33, 38.83, 50.16,
            44.50, 38.83, 50.16, 53.00, 58.66, 58.66, 53.00, 50.16, 53.00, 64.33
        };

        private static readonly double[] BelgianAnthemDurationsSeconds = new double[] {
            0.235, 0.471, 0.235, 0.706, 0.471, 0.235, 0.471, 0.235, 0.471, 0.235, 0.904, 0.235,
            0.235, 0.596, 0.471, 0.235, 1.346, 0.706, 0.471, 0.235, 0.706, 0.949
        };

        /// <summary>
        /// Used only as the fallback in GetBelgianAnthemGapSeconds when an index falls outside the
        /// gaps array.
        /// </summary>
        private const double BelgianAnthemGapSeconds = 0.12;

        /// <summary>
        /// 21 entries, one fewer than the 22 tones.
        /// </summary>
        private static readonly double[] BelgianAnthemGapsSeconds = new double[] {
            0.025, 0.025, 0.025, 0.025, 0.025, 0.025, 0.025, 0.025, 0.025, 0.025, 0.037, 0.025,
            0.025, 0.110, 0.025, 0.025, 0.066, 0.025, 0.025, 0.025, 0.025
        };

        /// <summary>
        /// True when any of the five accepted keys carries a non-blank value; a key given with no
        /// value does not count.
        /// </summary>
        public static bool IsHeadlessPulseRequest(string[] args)
        {
            try
            {
                return !string.IsNullOrWhiteSpace(GetArgValue(args, "--pulse-map-zone"))
                    || !string.IsNullOrWhiteSpace(GetArgValue(args, "/pulse-map-zone"))
                    || !string.IsNullOrWhiteSpace(GetArgValue(args, "--anthem-map-zone"))
                    || !string.IsNullOrWhiteSpace(GetArgValue(args, "/anthem-map-zone"))
                    || !string.IsNullOrWhiteSpace(GetArgValue(args, "--zone"));
            }
            catch
            {
                return false;
            }
        }

        public static int Run(string[] args, Action<string> log)
        {
            try
            {
                // Anthem mode is chosen when either anthem key has a value; otherwise the pulse
                // keys are read, and "--zone" is the last fallback in both modes.
                bool anthem = !string.IsNullOrWhiteSpace(GetArgValue(args, "--anthem-map-zone"))
                    || !string.IsNullOrWhiteSpace(GetArgValue(args, "/anthem-map-zone"));
                string zoneText = anthem
                    ? GetArgValue(args, "--anthem-map-zone")
                    : GetArgValue(args, "--pulse-map-zone");
                if (string.IsNullOrWhiteSpace(zoneText))
                {
                    zoneText = anthem
                        ? GetArgValue(args, "/anthem-map-zone")
                        : GetArgValue(args, "/pulse-map-zone");
                }
                if (string.IsNullOrWhiteSpace(zoneText))
                {
                    zoneText = GetArgValue(args, "--zone");
                }
                // Normalized before the blank check and the lookup, because TryLoadRoute compares
                // normalized zone ids.
                zoneText = RigSetupMappingCsv.NormalizeZoneId(zoneText);
                // Default strength is 1.0 for the anthem and 0.5 for a single pulse; a supplied
                // value is clamped by ParseStrength.
                double strength = ParseStrength(GetArgValue(args, "--strength"), anthem ? 1.0 : 0.5);

                if (string.IsNullOrWhiteSpace(zoneText))
                {
                    return WriteStatus(log, 2, "Headless pulse rejected: no zone supplied.");
                }

                string csvPath = GetLatestCompletedMappingCsvPath();
                if (string.IsNullOrWhiteSpace(csvPath) || !File.Exists(csvPath))
                {
                    return WriteStatus(log, 3, "Headless pulse rejected: no completed Setup Assistant mapping CSV found.");
                }

                MappingRoute route;
                if (!TryLoadRoute(csvPath, zoneText, out route) || route == null)
                {
                    return WriteStatus(log, 4, "Headless pulse rejected: no saved route found for " + zoneText + ".");
                }

                AudioPulseBackendRegistry registry = new AudioPulseBackendRegistry();
                AudioPulseDevice device = FindDevice(registry.EnumerateDevices(), route.DeviceName);
                if (device == null)
                {
                    return WriteStatus(log, 5, "Headless pulse rejected: mapped output device not found: " + route.DeviceName + ".");
                }

                IAudioPulseBackend backend = registry.FindBackend(device.BackendId);
                if (backend == null)
                {
                    return WriteStatus(log, 6, "Headless pulse rejected: audio backend not available for " + device.BackendDisplayName + ".");
                }

                // Channel 0 comes from "All", a blank cell or an unparseable cell, and targets the
                // whole device.
                AudioPulseTarget target = route.Channel <= 0
                    ? AudioPulseTarget.All
                    : AudioPulseTarget.ForChannel(route.Channel);

                if (anthem)
                {
                    Task anthemTask = PlayBelgianAnthemHintAsync(backend, device, strength, target) ?? Task.FromResult<int>(0);
                    // The sequence gets 28 seconds and a single pulse 6. Wait throws if the task
                    // faulted, and the outer catch then returns exit code 10.
                    if (!anthemTask.Wait(TimeSpan.FromSeconds(28.0)))
                    {
                        return WriteStatus(log, 7, "Headless anthem pulse timed out: " + route.RouteText + ".");
                    }

                    return WriteStatus(log, 0, "Headless anthem pulse sent: " + route.RouteText + ".");
                }

                // A null task from the backend is replaced by a completed one, so Wait returns at
                // once and reports success.
                Task task = backend.PlayRouteProofPulseAsync(device, strength, target) ?? Task.FromResult<int>(0);
                if (!task.Wait(TimeSpan.FromSeconds(6.0)))
                {
                    return WriteStatus(log, 7, "Headless pulse timed out: " + route.RouteText + ".");
                }

                return WriteStatus(log, 0, "Headless pulse sent: " + route.RouteText + ".");
            }
            catch (Exception ex)
            {
                // Exit codes: 0 sent, 2 no zone, 3 no CSV, 4 no route, 5 no device, 6 no backend,
                // 7 timeout, 10 exception.
                return WriteStatus(log, 10, "Headless pulse failed: " + ex.Message);
            }
        }

        /// <summary>
        /// A null target falls back to All, and a null task to a completed one.
        /// </summary>
        private static Task PlayBelgianAnthemHintAsync(IAudioPulseBackend backend, AudioPulseDevice device, double strength, AudioPulseTarget target)
        {
            return backend.PlayRouteProofSequenceAsync(
                device,
                strength,
                target ?? AudioPulseTarget.All,
                BelgianAnthemFrequenciesHz,
                BelgianAnthemDurationsSeconds,
                BelgianAnthemGapsSeconds) ?? Task.FromResult<int>(0);
        }

        /// <summary>
        /// Negative gaps are clamped to 0; an out-of-range index such as 21 or -1 returns the 0.12
        /// s constant.
        /// </summary>
        private static double GetBelgianAnthemGapSeconds(int index)
        {
            try
            {
                if (BelgianAnthemGapsSeconds != null && index >= 0 && index < BelgianAnthemGapsSeconds.Length)
                {
                    return Math.Max(0.0, BelgianAnthemGapsSeconds[index]);
                }
            }
            catch
            {
                // Timing data should never block route proof.
            }

            return Math.Max(0.0, BelgianAnthemGapSeconds);
        }

        /// <summary>
        /// Returns exitCode even if logging or the file write fails.
        /// </summary>
        private static int WriteStatus(Action<string> log, int exitCode, string message)
        {
            try
            {
                if (log != null)
                {
                    log(message);
                }

                string folder = GetSetupAssistantFolderPath();
                Directory.CreateDirectory(folder);
                // WriteAllText replaces the file, so it holds only the latest status line, stamped
                // in round-trip ("O") UTC format.
                File.WriteAllText(Path.Combine(folder, "plugin-pulse-status.txt"), DateTime.UtcNow.ToString("O") + "  " + message + Environment.NewLine);
            }
            catch
            {
                // Logging must never hide the real exit code.
            }

            return exitCode;
        }

        /// <summary>
        /// Expects column 1 to be the device, column 2 the channel and column 3 the zone.
        /// </summary>
        private static bool TryLoadRoute(string csvPath, string targetZone, out MappingRoute route)
        {
            route = null;

            try
            {
                string[] lines = File.ReadAllLines(csvPath);
                // Starts at 1 to skip the header row.
                for (int index = 1; index < lines.Length; index++)
                {
                    List<string> cells = RigSetupMappingCsv.ParseCsvLine(lines[index]);
                    if (cells.Count < 4)
                    {
                        continue;
                    }

                    string zoneId = RigSetupMappingCsv.NormalizeZoneId(cells[3]);
                    if (!string.Equals(zoneId, targetZone, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    string deviceName = (cells[1] ?? string.Empty).Trim();
                    int channel = ParseChannel(cells[2]);
                    // The first row whose zone matches decides the result; if its device is blank,
                    // later rows are not checked.
                    if (string.IsNullOrWhiteSpace(deviceName))
                    {
                        return false;
                    }

                    route = new MappingRoute();
                    route.DeviceName = deviceName;
                    route.Channel = channel;
                    route.ZoneId = zoneId;
                    // For example, device "USB Audio" and channel cell "Ch 3" give "USB Audio > Ch
                    // 3 > " followed by the zone id.
                    route.RouteText = deviceName + " > " + (channel <= 0 ? "All" : "Ch " + channel.ToString(CultureInfo.InvariantCulture)) + " > " + zoneId;
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Tries an exact case-insensitive name match across the whole list before any partial
        /// match, so an exact match wins over an earlier partial one.
        /// </summary>
        private static AudioPulseDevice FindDevice(IList<AudioPulseDevice> devices, string deviceName)
        {
            try
            {
                string target = (deviceName ?? string.Empty).Trim();
                if (target.Length == 0 || devices == null)
                {
                    return null;
                }

                foreach (AudioPulseDevice device in devices)
                {
                    if (device != null && string.Equals(device.Name, target, StringComparison.OrdinalIgnoreCase))
                    {
                        return device;
                    }
                }

                // Partial match in either direction, taking the first in list order: target
                // "Speakers (USB Audio)" matches a device named "USB Audio".
                foreach (AudioPulseDevice device in devices)
                {
                    if (device == null || string.IsNullOrWhiteSpace(device.Name))
                    {
                        continue;
                    }

                    if (target.IndexOf(device.Name, StringComparison.OrdinalIgnoreCase) >= 0
                        || device.Name.IndexOf(target, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return device;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// "Ch 3" and "Ch3" both give 3; "All", blank, zero, negative or non-numeric text gives 0.
        /// </summary>
        private static int ParseChannel(string text)
        {
            try
            {
                string value = (text ?? string.Empty).Trim();
                if (value.Length == 0 || string.Equals(value, "All", StringComparison.OrdinalIgnoreCase))
                {
                    return 0;
                }

                if (value.StartsWith("Ch ", StringComparison.OrdinalIgnoreCase))
                {
                    value = value.Substring(3).Trim();
                }

                if (value.StartsWith("Ch", StringComparison.OrdinalIgnoreCase))
                {
                    value = value.Substring(2).Trim();
                }

                int parsed;
                if (int.TryParse(value, out parsed) && parsed > 0)
                {
                    return parsed;
                }
            }
            catch
            {
            }

            return 0;
        }

        /// <summary>
        /// Clamps a parsed value to 0.1 through 1.0, so "2" gives 1.0 and "0.05" gives 0.1; text
        /// that does not parse returns the fallback unclamped.
        /// </summary>
        private static double ParseStrength(string text, double fallback)
        {
            try
            {
                double parsed;
                if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
                {
                    if (parsed < 0.1) parsed = 0.1;
                    if (parsed > 1.0) parsed = 1.0;
                    return parsed;
                }
            }
            catch
            {
            }

            return fallback;
        }

        /// <summary>
        /// Accepts "key value" or "key=value", ignoring case; the first matching argument wins, and
        /// a key given as the last argument yields empty text.
        /// </summary>
        private static string GetArgValue(string[] args, string key)
        {
            try
            {
                if (args == null || string.IsNullOrWhiteSpace(key))
                {
                    return string.Empty;
                }

                for (int i = 0; i < args.Length; i++)
                {
                    string arg = args[i] ?? string.Empty;
                    if (string.Equals(arg, key, StringComparison.OrdinalIgnoreCase))
                    {
                        return i + 1 < args.Length ? (args[i + 1] ?? string.Empty) : string.Empty;
                    }

                    string prefix = key + "=";
                    if (arg.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    {
                        return arg.Substring(prefix.Length);
                    }
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Resolves to EVLEREN\SetupAssistant under local application data, or "." if the path
        /// cannot be built.
        /// </summary>
        private static string GetSetupAssistantFolderPath()
        {
            try
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EVLEREN", "SetupAssistant");
            }
            catch
            {
                return ".";
            }
        }

        /// <summary>
        /// Returns the newest file matching "MCP4SHSAmap*.csv", or empty text if the folder or any
        /// match is missing.
        /// </summary>
        private static string GetLatestCompletedMappingCsvPath()
        {
            try
            {
                string folder = GetSetupAssistantFolderPath();
                if (!Directory.Exists(folder))
                {
                    return string.Empty;
                }

                string[] files = Directory.GetFiles(folder, "MCP4SHSAmap*.csv");
                Array.Sort(files, delegate(string first, string second)
                {
                    try
                    {
                        // Comparing second to first sorts in descending order, so the most
                        // recently written file comes first.
                        return File.GetLastWriteTimeUtc(second).CompareTo(File.GetLastWriteTimeUtc(first));
                    }
                    catch
                    {
                        // If a write time cannot be read, the pair is ordered by name in
                        // descending order instead.
                        return string.Compare(second, first, StringComparison.OrdinalIgnoreCase);
                    }
                });

                return files.Length > 0 ? files[0] : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

    }
}
