/*
 * A fixed catalog of rig zone ids and the descriptors, display names and family labels derived
 * from them. OrderedZoneIds is the single source of ids. A case-insensitive set built from it
 * answers membership, and four side-group ids have hand-built descriptors that list their
 * children. Every other known id gets a new leaf descriptor on each lookup. The text helpers work
 * only on the id string, and most of them catch exceptions and return empty or the input.
 */
using System;
using System.Collections.Generic;

namespace EVLEREN.Core.Setup
{
    public sealed class RigSetupZoneDescriptor
    {
        /// <summary>
        /// Display name and family are derived from the id through the catalog helpers, which trim
        /// the id themselves.
        /// </summary>
        public RigSetupZoneDescriptor(string zoneId, bool isGroup, params string[] children)
            : this(zoneId, RigSetupZoneCatalog.BuildDisplayName(zoneId), RigSetupZoneCatalog.InferFamily(zoneId), isGroup, children)
        {
        }

        public RigSetupZoneDescriptor(string zoneId, string displayName, string family, bool isGroup, params string[] children)
        {
            ZoneId = (zoneId ?? string.Empty).Trim();
            // A blank display name falls back to the trimmed id.
            DisplayName = string.IsNullOrWhiteSpace(displayName) ? ZoneId : displayName;
            Family = string.IsNullOrWhiteSpace(family) ? "General" : family;
            IsGroup = isGroup;
            // The passed array instance is stored as is, so changes to it by the caller show up in
            // Children.
            Children = children ?? new string[0];
        }

        public string ZoneId { get; private set; }

        public string DisplayName { get; private set; }

        public string Family { get; private set; }

        public bool IsGroup { get; private set; }

        public string[] Children { get; private set; }

        public string RouteKey
        {
            // Recomputed on every read. It matches the "RigZone:" form that RigTestPulseRequest
            // builds for a blank route key.
            get { return string.IsNullOrWhiteSpace(ZoneId) ? string.Empty : "RigZone:" + ZoneId; }
        }
    }

    public static class RigSetupZoneCatalog
    {
        /// <summary>
        /// This order drives the order of zone lanes in the output manifest.
        /// </summary>
        private static readonly string[] OrderedZoneIds = new string[]
        {
            "PedalPlate",
            "ClutchPedal",
            "BrakePedal",
            "ThrottlePedal",
            "ShifterHandbrake",
            "SeatBottom.Center",
            "SeatBottom.Side.Left",
            "SeatBottom.Side.Right",
            "SeatBottom.FL",
            "SeatBottom.FR",
            "SeatBottom.RL",
            "SeatBottom.RR",
            "Backrest.Side.Left",
            "Backrest.Side.Right",
            "Backrest.Center",
            "Backrest.Bottom.Left",
            "Backrest.Bottom.Right",
            "Backrest.Center.Left",
            "Backrest.Center.Right",
            "Backrest.Top.Left",
            "Backrest.Top.Right",
            "4Corner.FL",
            "4Corner.FR",
            "4Corner.RL",
            "4Corner.RR"
        };

        /// <summary>
        /// Membership ignores case, but callers that echo the id back keep their own casing.
        /// </summary>
        private static readonly HashSet<string> KnownZoneIds = new HashSet<string>(OrderedZoneIds, StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Each key must also be in OrderedZoneIds, because TryGetDescriptor checks membership
        /// before it looks here. Children are listed front to back for the seat and bottom to top
        /// for the backrest.
        /// </summary>
        private static readonly Dictionary<string, RigSetupZoneDescriptor> GroupDescriptors = new Dictionary<string, RigSetupZoneDescriptor>(StringComparer.OrdinalIgnoreCase)
        {
            { "SeatBottom.Side.Left", new RigSetupZoneDescriptor("SeatBottom.Side.Left", true, "SeatBottom.FL", "SeatBottom.RL") },
            { "SeatBottom.Side.Right", new RigSetupZoneDescriptor("SeatBottom.Side.Right", true, "SeatBottom.FR", "SeatBottom.RR") },
            { "Backrest.Side.Left", new RigSetupZoneDescriptor("Backrest.Side.Left", true, "Backrest.Bottom.Left", "Backrest.Center.Left", "Backrest.Top.Left") },
            { "Backrest.Side.Right", new RigSetupZoneDescriptor("Backrest.Side.Right", true, "Backrest.Bottom.Right", "Backrest.Center.Right", "Backrest.Top.Right") }
        };

        public static IEnumerable<string> GetAllZoneIds()
        {
            foreach (string zoneId in OrderedZoneIds)
            {
                yield return zoneId;
            }
        }

        public static bool IsKnownZoneId(string zoneId)
        {
            // Trims before the lookup, so " BrakePedal " counts as known.
            return !string.IsNullOrWhiteSpace(zoneId) && KnownZoneIds.Contains(zoneId.Trim());
        }

        public static bool TryGetDescriptor(string zoneId, out RigSetupZoneDescriptor descriptor)
        {
            descriptor = null;

            try
            {
                string normalizedZoneId = (zoneId ?? string.Empty).Trim();
                if (normalizedZoneId.Length == 0 || !IsKnownZoneId(normalizedZoneId))
                {
                    return false;
                }

                // Group ids return the shared static descriptor instance.
                if (GroupDescriptors.TryGetValue(normalizedZoneId, out descriptor) && descriptor != null)
                {
                    return true;
                }

                // Leaf descriptors are not cached, so each lookup returns a new object.
                descriptor = new RigSetupZoneDescriptor(normalizedZoneId, isGroup: false, children: Array.Empty<string>());
                return true;
            }
            catch
            {
                descriptor = null;
                return false;
            }
        }

        public static RigSetupZoneDescriptor GetDescriptorOrDefault(string zoneId)
        {
            RigSetupZoneDescriptor descriptor;
            if (TryGetDescriptor(zoneId, out descriptor))
            {
                return descriptor;
            }

            // The fallback has an empty id, empty display name and route key, and family
            // "General", so callers always get a non-null descriptor.
            return new RigSetupZoneDescriptor(string.Empty, isGroup: false, children: Array.Empty<string>());
        }

        public static string InferFamily(string zoneId)
        {
            try
            {
                string value = (zoneId ?? string.Empty).Trim();
                // Prefix checks come first. "PedalPlate" needs its own test because it does not
                // end in "Pedal", while "ClutchPedal" does. Anything unmatched is "General".
                if (value.StartsWith("SeatBottom.", StringComparison.OrdinalIgnoreCase)) return "SeatBottom";
                if (value.StartsWith("Backrest.", StringComparison.OrdinalIgnoreCase)) return "Backrest";
                if (value.StartsWith("4Corner.", StringComparison.OrdinalIgnoreCase)) return "4Corner";
                if (value.EndsWith("Pedal", StringComparison.OrdinalIgnoreCase) || value.Equals("PedalPlate", StringComparison.OrdinalIgnoreCase)) return "Pedals";
                if (value.Equals("ShifterHandbrake", StringComparison.OrdinalIgnoreCase)) return "Controls";
            }
            catch { }

            return "General";
        }

        public static string BuildDisplayName(string zoneId)
        {
            try
            {
                string value = (zoneId ?? string.Empty).Trim();
                if (value.Length == 0) return string.Empty;

                // Replace is case-sensitive, so "SeatBottom.Side.Left" becomes "Seat bottom Side
                // Left" and "4Corner.FL" becomes "4-corner FL", while "seatbottom.fl" only loses
                // its dot and becomes "seatbottom fl".
                return value
                    .Replace("4Corner.", "4-corner ")
                    .Replace("SeatBottom.", "Seat bottom ")
                    .Replace("Backrest.", "Backrest ")
                    .Replace("PedalPlate", "Pedal plate")
                    .Replace("ClutchPedal", "Clutch pedal")
                    .Replace("BrakePedal", "Brake pedal")
                    .Replace("ThrottlePedal", "Throttle pedal")
                    .Replace("ShifterHandbrake", "Shifter / handbrake")
                    .Replace(".", " ");
            }
            catch { }

            return zoneId ?? string.Empty;
        }

        public static string ResolveParentSideGroupId(string zoneId)
        {
            try
            {
                string value = (zoneId ?? string.Empty).Trim();
                // These mappings mirror the children lists in GroupDescriptors. Centre,
                // corner-frame, pedal and group ids have no parent and return empty.
                if (value.Equals("SeatBottom.FL", StringComparison.OrdinalIgnoreCase) ||
                    value.Equals("SeatBottom.RL", StringComparison.OrdinalIgnoreCase))
                {
                    return "SeatBottom.Side.Left";
                }

                if (value.Equals("SeatBottom.FR", StringComparison.OrdinalIgnoreCase) ||
                    value.Equals("SeatBottom.RR", StringComparison.OrdinalIgnoreCase))
                {
                    return "SeatBottom.Side.Right";
                }

                if (value.Equals("Backrest.Bottom.Left", StringComparison.OrdinalIgnoreCase) ||
                    value.Equals("Backrest.Center.Left", StringComparison.OrdinalIgnoreCase) ||
                    value.Equals("Backrest.Top.Left", StringComparison.OrdinalIgnoreCase))
                {
                    return "Backrest.Side.Left";
                }

                if (value.Equals("Backrest.Bottom.Right", StringComparison.OrdinalIgnoreCase) ||
                    value.Equals("Backrest.Center.Right", StringComparison.OrdinalIgnoreCase) ||
                    value.Equals("Backrest.Top.Right", StringComparison.OrdinalIgnoreCase))
                {
                    return "Backrest.Side.Right";
                }
            }
            catch { }

            return string.Empty;
        }

        public static string BuildParentGroupText(string zoneId)
        {
            try
            {
                string parentSideGroupId = ResolveParentSideGroupId(zoneId);
                if (string.IsNullOrWhiteSpace(parentSideGroupId))
                {
                    return string.Empty;
                }

                RigSetupZoneDescriptor parentDescriptor;
                if (!TryGetDescriptor(parentSideGroupId, out parentDescriptor) || parentDescriptor == null)
                {
                    return string.Empty;
                }

                // For "SeatBottom.FL" the result is "Group: SeatBottom.Side.Left → FL + RL".
                string preview = BuildChildrenPreview(parentDescriptor);
                return string.IsNullOrWhiteSpace(preview)
                    ? "Group: " + parentSideGroupId
                    : "Group: " + parentSideGroupId + " → " + preview;
            }
            catch { }

            return string.Empty;
        }

        public static string BuildChildrenPreview(RigSetupZoneDescriptor descriptor)
        {
            try
            {
                if (descriptor == null || descriptor.Children == null || descriptor.Children.Length == 0)
                {
                    return string.Empty;
                }

                List<string> shortNames = new List<string>();
                foreach (string childZoneId in descriptor.Children)
                {
                    if (string.IsNullOrWhiteSpace(childZoneId))
                    {
                        continue;
                    }

                    // Children are shown by short name, and blank entries are skipped.
                    string shortName = GetShortName(childZoneId);
                    if (!string.IsNullOrWhiteSpace(shortName))
                    {
                        shortNames.Add(shortName);
                    }
                }

                return shortNames.Count == 0 ? string.Empty : string.Join(" + ", shortNames.ToArray());
            }
            catch { }

            return string.Empty;
        }

        public static string GetShortName(string zoneId)
        {
            try
            {
                string value = (zoneId ?? string.Empty).Trim();
                if (value.Length == 0) return string.Empty;
                // Strips the family prefix and keeps the rest in the caller's casing, so
                // "Backrest.Bottom.Left" becomes "Bottom.Left". Other ids, such as pedals, come
                // back whole.
                if (value.StartsWith("SeatBottom.", StringComparison.OrdinalIgnoreCase)) return value.Substring("SeatBottom.".Length);
                if (value.StartsWith("Backrest.", StringComparison.OrdinalIgnoreCase)) return value.Substring("Backrest.".Length);
                if (value.StartsWith("4Corner.", StringComparison.OrdinalIgnoreCase)) return value.Substring("4Corner.".Length);
                return value;
            }
            catch { }

            return zoneId ?? string.Empty;
        }
    }
}
