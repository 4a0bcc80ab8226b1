/*
 * An immutable description of a test pulse aimed at one rig zone or a group of zones, built from a
 * catalog descriptor or from raw fields. The constructor trims the zone id and fills a blank
 * display name, family, route key and requester with defaults. It also de-duplicates the child
 * targets case-insensitively and stamps the UTC creation time. TargetZoneIds decides what a pulse
 * drives: the children for a group that has them, otherwise the zone itself.
 */
using System;
using System.Collections.Generic;

namespace EVLEREN.Core.Setup
{
    public sealed class RigTestPulseRequest
    {
        /// <summary>
        /// A null descriptor yields an empty zone and no children. RequestId is left empty, so
        /// RigTestPulseBridge generates one.
        /// </summary>
        public RigTestPulseRequest(RigSetupZoneDescriptor descriptor, string origin, string requester)
            : this(
                requestId: string.Empty,
                zoneId: descriptor == null ? string.Empty : descriptor.ZoneId,
                displayName: descriptor == null ? string.Empty : descriptor.DisplayName,
                family: descriptor == null ? string.Empty : descriptor.Family,
                routeKey: descriptor == null ? string.Empty : descriptor.RouteKey,
                isGroup: descriptor != null && descriptor.IsGroup,
                targetZoneIds: descriptor == null ? new string[0] : descriptor.Children,
                origin: origin,
                requester: requester)
        {
        }

        public RigTestPulseRequest(string requestId, string zoneId, string displayName, string family, string routeKey, bool isGroup, string[] targetZoneIds, string origin, string requester)
        {
            RequestId = requestId ?? string.Empty;
            ZoneId = (zoneId ?? string.Empty).Trim();
            DisplayName = string.IsNullOrWhiteSpace(displayName) ? ZoneId : displayName;
            // A blank family is inferred from the trimmed id, so "SeatBottom.FL" gets
            // "SeatBottom".
            Family = string.IsNullOrWhiteSpace(family) ? RigSetupZoneCatalog.InferFamily(ZoneId) : family;
            // A blank route key becomes "RigZone:<id>", matching the descriptor RouteKey format.
            // With an empty id, a null route key becomes empty.
            RouteKey = string.IsNullOrWhiteSpace(routeKey) && ZoneId.Length > 0
                ? "RigZone:" + ZoneId
                : routeKey ?? string.Empty;
            IsGroup = isGroup;
            Children = NormalizeTargets(targetZoneIds);
            Origin = origin ?? string.Empty;
            // A blank requester defaults to "PluginUI".
            Requester = string.IsNullOrWhiteSpace(requester) ? "PluginUI" : requester;
            RequestedUtc = DateTime.UtcNow;
        }

        public DateTime RequestedUtc { get; private set; }

        public string RequestId { get; private set; }

        public string ZoneId { get; private set; }

        public string DisplayName { get; private set; }

        public string Family { get; private set; }

        public string RouteKey { get; private set; }

        public bool IsGroup { get; private set; }

        public string[] Children { get; private set; }

        public string Origin { get; private set; }

        public string Requester { get; private set; }

        public string[] TargetZoneIds
        {
            get
            {
                // Children count only for groups. A non-group request with children still targets
                // just its own zone, and a group with no children falls back to its own zone.
                if (IsGroup && Children != null && Children.Length > 0)
                {
                    return Children;
                }

                // A new array is built each call, but the Children branch above returns the stored
                // array itself.
                return string.IsNullOrWhiteSpace(ZoneId) ? new string[0] : new[] { ZoneId };
            }
        }

        public string Preview
        {
            // For example "Group: SeatBottom.Side.Left [SeatBottom]" or "Target: BrakePedal
            // [Pedals]".
            get { return string.IsNullOrWhiteSpace(ZoneId) ? string.Empty : (IsGroup ? "Group" : "Target") + ": " + ZoneId + " [" + Family + "]"; }
        }

        private static string[] NormalizeTargets(string[] targets)
        {
            try
            {
                if (targets == null || targets.Length == 0)
                {
                    return new string[0];
                }

                List<string> normalized = new List<string>();
                foreach (string target in targets)
                {
                    // Trimmed, blank entries are dropped and later case-insensitive duplicates are
                    // skipped, so [" FL", "fl", null, "RL"] becomes ["FL", "RL"], keeping the
                    // first spelling.
                    string value = (target ?? string.Empty).Trim();
                    if (value.Length == 0)
                    {
                        continue;
                    }

                    bool seen = false;
                    foreach (string existing in normalized)
                    {
                        if (string.Equals(existing, value, StringComparison.OrdinalIgnoreCase))
                        {
                            seen = true;
                            break;
                        }
                    }

                    if (!seen)
                    {
                        normalized.Add(value);
                    }
                }

                return normalized.ToArray();
            }
            catch { }

            return new string[0];
        }
    }
}
