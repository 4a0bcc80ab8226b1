/*
 * Declares the nested data types that the MainWindow partial class works with: a window snapshot,
 * a device/channel/shaker route, license display state, and the result of analysing a SimHub
 * profile together with its matrix rows. SimHubProfileAnalysisResult holds lists of
 * SimHubProfileMatrixRow and PhysicalMapRoute and offers lookups and counts over them. Those
 * lookups catch their own exceptions and return an empty list, an empty dictionary or zero, so
 * rendering a report from a partly odd profile keeps going.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace EVLEREN.SetupAssistant
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Snapshot of one window: handle, title, class name, process name, visibility, whether it
        /// has an owner, and an integer Score; strings start empty rather than null.
        /// </summary>
        private sealed class SimHubWindowCandidate
        {
            public IntPtr Handle;
            public string Title = string.Empty;
            public string ClassName = string.Empty;
            public string ProcessName = string.Empty;
            public bool Visible;
            public bool HasOwner;
            public int Score;
        }

        /// <summary>
        /// One device, channel and shaker triple; Channel is the key that PhysicalRoutesByChannel
        /// groups on.
        /// </summary>
        private sealed class PhysicalMapRoute
        {
            public string Device;
            public int Channel;
            public string Shaker;
        }

        /// <summary>
        /// Plain license display state; a new instance reads as unlicensed with empty texts.
        /// </summary>
        private sealed class RoutingDesignerLicenseState
        {
            public bool IsLicensed;
            public string EditionName = string.Empty;
            public string StatusText = string.Empty;
            public string DetailText = string.Empty;
        }

        /// <summary>
        /// Collected results of analysing one profile; IsEnabled is kept as text, not a bool. The
        /// collections start non-null, but they are public fields that can be replaced with null,
        /// which the helper methods below guard against.
        /// </summary>
        private sealed class SimHubProfileAnalysisResult
        {
            public string ProfilePath = string.Empty;
            public string ProfileFileName = string.Empty;
            public string ProfileName = string.Empty;
            public string TargetDeviceName = string.Empty;
            public string OutputId = string.Empty;
            public string AudioMode = string.Empty;
            public string IsEnabled = string.Empty;
            public string MappingCsvPath = string.Empty;
            public string MappingCsvName = string.Empty;
            public Dictionary<int, string> ChannelLabels = new Dictionary<int, string>();
            public Dictionary<int, List<string>> RoutesByChannel = new Dictionary<int, List<string>>();
            public List<SimHubProfileMatrixRow> RoutingRows = new List<SimHubProfileMatrixRow>();
            public List<PhysicalMapRoute> PhysicalRoutes = new List<PhysicalMapRoute>();
            public List<string> Problems = new List<string>();
            public List<string> Warnings = new List<string>();
            public List<string> OkMessages = new List<string>();
            public List<string> InfoMessages = new List<string>();
            public string ReportText = string.Empty;

            /// <summary>
            /// Returns the stored list instance itself, so a caller that adds to it changes this
            /// result; a missing channel or a null list yields a new empty list.
            /// </summary>
            public List<string> ActiveRoutesForChannel(int channel)
            {
                try
                {
                    List<string> routes;
                    if (RoutesByChannel != null && RoutesByChannel.TryGetValue(channel, out routes) && routes != null)
                    {
                        return routes;
                    }
                }
                catch
                {
                    // Report rendering should never fail because a saved profile contained an odd value.
                }

                return new List<string>();
            }

            /// <summary>
            /// Builds a new grouping on every call, keeping list order and skipping null entries.
            /// For example, routes on channels 1, 2, 1 give {1: [first, third], 2: [second]}. If an
            /// exception occurs, the groups built so far are returned.
            /// </summary>
            public Dictionary<int, List<PhysicalMapRoute>> PhysicalRoutesByChannel()
            {
                Dictionary<int, List<PhysicalMapRoute>> result = new Dictionary<int, List<PhysicalMapRoute>>();

                try
                {
                    foreach (PhysicalMapRoute route in PhysicalRoutes ?? new List<PhysicalMapRoute>())
                    {
                        if (route == null)
                        {
                            continue;
                        }

                        if (!result.ContainsKey(route.Channel))
                        {
                            result[route.Channel] = new List<PhysicalMapRoute>();
                        }

                        result[route.Channel].Add(route);
                    }
                }
                catch
                {
                    // Report rendering should never fail because a saved profile contained an odd value.
                }

                return result;
            }

            /// <summary>
            /// Regroups the whole PhysicalRoutes list on each call, so calling this in a loop over
            /// channels repeats that work each time.
            /// </summary>
            public List<PhysicalMapRoute> PhysicalRoutesForChannel(int channel)
            {
                List<PhysicalMapRoute> routes;
                if (PhysicalRoutesByChannel().TryGetValue(channel, out routes) && routes != null)
                {
                    return routes;
                }

                return new List<PhysicalMapRoute>();
            }

            /// <summary>
            /// Counts channels that have at least one route; a null RoutesByChannel throws inside
            /// the try and gives 0.
            /// </summary>
            public int ActiveChannelCount()
            {
                try
                {
                    return RoutesByChannel.Values.Count(v => v != null && v.Count > 0);
                }
                catch
                {
                    return 0;
                }
            }

            /// <summary>
            /// Keys of 0 or below are left out, so routes on channels 0, 1, 1 and 3 count as 2
            /// mapped channels.
            /// </summary>
            public int MappedChannelCount()
            {
                try
                {
                    return PhysicalRoutesByChannel().Keys.Count(k => k > 0);
                }
                catch
                {
                    return 0;
                }
            }

            /// <summary>
            /// Shaker names are trimmed and compared case-insensitively, so " Front L" and "front
            /// l" count once; blank names are ignored.
            /// </summary>
            public int MappedShakerCount()
            {
                try
                {
                    return PhysicalRoutes
                        .Where(r => r != null && !string.IsNullOrWhiteSpace(r.Shaker))
                        .Select(r => r.Shaker.Trim())
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .Count();
                }
                catch
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// One effect/spatialization row with a level per channel number.
        /// </summary>
        private sealed class SimHubProfileMatrixRow
        {
            public string Effect = string.Empty;
            public string Spatialization = string.Empty;
            public Dictionary<int, int> ChannelLevels = new Dictionary<int, int>();
            /// <summary>
            /// Position in this array gives the sort rank for a spatialization.
            /// </summary>
            private static readonly string[] SpatializationOrder = { "Default", "All", "Front", "Rear", "Front Left", "Front Right", "Rear Left", "Rear Right", "Left", "Right" };

            /// <summary>
            /// Rows of one effect group together; within it the spatializations keep the order of
            /// a profile (whole car, axles, corners, sides), unknown ones last.
            /// </summary>
            public string EffectGroup => Effect;

            public int SortOrder
            {
                get
                {
                    // Matching ignores case, so "rear left" ranks 6; an unknown value such as
                    // "Center" gets Length (10), after every known entry.
                    int index = Array.FindIndex(SpatializationOrder, s => string.Equals(s, Spatialization, StringComparison.OrdinalIgnoreCase));
                    return index < 0 ? SpatializationOrder.Length : index;
                }
            }

            /// <summary>
            /// Only levels above zero count, so a row whose levels are all 0 or negative has no
            /// channel data.
            /// </summary>
            public bool HasChannelData => ChannelLevels != null && ChannelLevels.Values.Any(level => level > 0);

            public bool HasChannel(int channel) => LevelForChannel(channel) > 0;

            /// <summary>
            /// A missing channel or a null dictionary gives 0, the same as a channel with no level.
            /// </summary>
            public int LevelForChannel(int channel)
            {
                try
                {
                    int level;
                    if (ChannelLevels != null && ChannelLevels.TryGetValue(channel, out level))
                    {
                        return level;
                    }
                }
                catch
                {
                    // Level lookup should never break the fixed-width SimHub preview.
                }

                return 0;
            }
        }

        /// <summary>
        /// Matches the signature of the Win32 EnumWindows callback, where returning true continues
        /// the enumeration.
        /// </summary>
        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        /// <summary>
        /// Value type, so a default entry is disabled with gain 0.
        /// </summary>
        private struct StarterMapEntry
        {
            public bool Enabled;
            public int Gain;
        }

        /// <summary>
        /// Default value has both flags false.
        /// </summary>
        private struct StarterSpatializationCapabilities
        {
            public bool HasFourCorner;
            public bool HasLeftRight;
        }
    }
}
