/*
 * Defines the output lanes a setup pulse exports and builds the property-name strings that route a
 * pulse to rig zones. RigSetupPulseSnapshot holds one pulse's state, with nulls turned into empty
 * strings and Active and TargetCount derived once. The static manifest yields a fixed list of
 * metadata lanes followed by one numeric lane per catalog zone. Its builders check zone ids
 * against RigSetupZoneCatalog before adding the prefix. The builders catch exceptions and return
 * an empty string, so callers read empty as nothing to show.
 */
using System;
using System.Collections.Generic;

namespace EVLEREN.Core.Setup
{
    public sealed class RigSetupPulseSnapshot
    {
        public RigSetupPulseSnapshot(string requestId, string zoneId, string displayName, string family, string routeKey, string targetsCsv, string origin, string requester, string status, double envelope)
        {
            RequestId = requestId ?? string.Empty;
            ZoneId = zoneId ?? string.Empty;
            DisplayName = displayName ?? string.Empty;
            Family = family ?? string.Empty;
            RouteKey = routeKey ?? string.Empty;
            TargetsCsv = targetsCsv ?? string.Empty;
            Origin = origin ?? string.Empty;
            Requester = requester ?? string.Empty;
            Status = status ?? string.Empty;
            Envelope = envelope;
            // An envelope at or below 0.0001 counts as inactive, so a near-zero release tail does
            // not keep the pulse active.
            Active = envelope > 0.0001;
            // Counted from the already null-replaced TargetsCsv, so a null CSV gives 0.
            TargetCount = CountCsvTargets(TargetsCsv);
        }

        public string RequestId { get; private set; }

        public string ZoneId { get; private set; }

        public string DisplayName { get; private set; }

        public string Family { get; private set; }

        public string RouteKey { get; private set; }

        public string TargetsCsv { get; private set; }

        public string Origin { get; private set; }

        public string Requester { get; private set; }

        public string Status { get; private set; }

        public double Envelope { get; private set; }

        public bool Active { get; private set; }

        public int TargetCount { get; private set; }

        private static int CountCsvTargets(string csv)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(csv))
                {
                    return 0;
                }

                // Empty entries are dropped by the split and whitespace-only ones by the loop, so
                // "A, ,B,," counts 2. Duplicates are not merged, so "A,A" also counts 2.
                string[] parts = csv.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                int count = 0;
                foreach (string part in parts)
                {
                    if (!string.IsNullOrWhiteSpace(part))
                    {
                        count++;
                    }
                }

                return count;
            }
            catch { }
            return 0;
        }
    }

    /// <summary>
    /// Metadata lanes have a unique OutputId each. All zone lanes share the OutputId "Zone" and
    /// differ by ExportPropertyName and ZoneId.
    /// </summary>
    public sealed class RigSetupPulseOutputLane
    {
        public RigSetupPulseOutputLane(string exportPropertyName, string outputId, string displayName, string family, string routeKey, string zoneId, bool isNumeric, bool isZoneLane)
        {
            ExportPropertyName = exportPropertyName ?? string.Empty;
            OutputId = outputId ?? string.Empty;
            DisplayName = displayName ?? string.Empty;
            // A blank family falls back to "SetupPulse", unlike the other strings, which fall back
            // to empty.
            Family = string.IsNullOrWhiteSpace(family) ? "SetupPulse" : family;
            RouteKey = routeKey ?? string.Empty;
            ZoneId = zoneId ?? string.Empty;
            IsNumeric = isNumeric;
            IsZoneLane = isZoneLane;
        }

        public string ExportPropertyName { get; private set; }

        public string OutputId { get; private set; }

        public string DisplayName { get; private set; }

        public string Family { get; private set; }

        public string RouteKey { get; private set; }

        public string ZoneId { get; private set; }

        public bool IsNumeric { get; private set; }

        public bool IsZoneLane { get; private set; }
    }

    public static class RigSetupPulseOutputManifest
    {
        /// <summary>
        /// The prefix is concatenated directly with output ids and zone ids to form export property
        /// names, for example "EVLEREN.SetupPulse.Envelope".
        /// </summary>
        public const string Prefix = "EVLEREN.SetupPulse.";
        public const string OutputActive = "Active";
        public const string OutputEnvelope = "Envelope";
        public const string OutputMaster = "Master";
        public const string OutputTargetCount = "TargetCount";
        public const string OutputDurationMs = "DurationMs";
        public const string OutputStatus = "Status";
        public const string OutputRequestId = "RequestId";
        public const string OutputZoneId = "ZoneId";
        public const string OutputDisplayName = "DisplayName";
        public const string OutputFamily = "Family";
        public const string OutputRouteKey = "RouteKey";
        public const string OutputTargets = "Targets";
        public const string OutputActiveTargets = "ActiveTargets";
        public const string OutputZoneProperty = "ZoneProperty";
        public const string OutputTargetProperties = "TargetProperties";
        public const string OutputRoutingPreview = "RoutingPreview";
        public const string OutputProfile = "Profile";
        public const string OutputZone = "Zone";

        /// <summary>
        /// The array order fixes the order in which GetAllLanes yields these 17 lanes. Numeric and
        /// Text give each lane the route key "SetupPulse:&lt;id&gt;" and an empty ZoneId.
        /// </summary>
        private static readonly RigSetupPulseOutputLane[] MetadataLanes = new[]
        {
            Numeric(OutputActive, "Setup pulse active", "State"),
            Numeric(OutputEnvelope, "Setup pulse envelope", "State"),
            Numeric(OutputMaster, "Setup pulse master", "State"),
            Numeric(OutputTargetCount, "Setup pulse target count", "State"),
            Numeric(OutputDurationMs, "Setup pulse duration ms", "State"),
            Text(OutputStatus, "Setup pulse status", "State"),
            Text(OutputRequestId, "Setup pulse request ID", "State"),
            Text(OutputZoneId, "Setup pulse zone ID", "State"),
            Text(OutputDisplayName, "Setup pulse display name", "State"),
            Text(OutputFamily, "Setup pulse family", "State"),
            Text(OutputRouteKey, "Setup pulse route key", "State"),
            Text(OutputTargets, "Setup pulse targets", "State"),
            Text(OutputActiveTargets, "Setup pulse active targets", "State"),
            Text(OutputZoneProperty, "Setup pulse zone property", "Routing"),
            Text(OutputTargetProperties, "Setup pulse target properties", "Routing"),
            Text(OutputRoutingPreview, "Setup pulse routing preview", "Routing"),
            Text(OutputProfile, "Setup pulse profile", "Routing")
        };

        /// <summary>
        /// This is a lazy iterator. Each enumeration builds new zone lane objects, emitting the 17
        /// metadata lanes and then one lane for each of the 25 catalog ids in catalog order, group
        /// ids included. Family and RouteKey for zone lanes come from the zone descriptor rather
        /// than the manifest.
        /// </summary>
        public static IEnumerable<RigSetupPulseOutputLane> GetAllLanes()
        {
            foreach (RigSetupPulseOutputLane lane in MetadataLanes)
            {
                yield return lane;
            }

            // Zone lanes all share OutputId "Zone" and are told apart by ExportPropertyName, for
            // example "EVLEREN.SetupPulse.BrakePedal".
            foreach (string zoneId in RigSetupZoneCatalog.GetAllZoneIds())
            {
                RigSetupZoneDescriptor descriptor;
                // Ids whose lookup fails are skipped rather than emitted with empty fields.
                if (!RigSetupZoneCatalog.TryGetDescriptor(zoneId, out descriptor) || descriptor == null)
                {
                    continue;
                }

                yield return new RigSetupPulseOutputLane(
                    Prefix + descriptor.ZoneId,
                    OutputZone,
                    descriptor.DisplayName,
                    descriptor.Family,
                    descriptor.RouteKey,
                    descriptor.ZoneId,
                    isNumeric: true,
                    isZoneLane: true);
            }
        }

        public static IEnumerable<RigSetupPulseOutputLane> GetZoneLanes()
        {
            // Enumerates the whole lane list, including rebuilding every zone lane, and keeps only
            // the zone lanes.
            foreach (RigSetupPulseOutputLane lane in GetAllLanes())
            {
                if (lane != null && lane.IsZoneLane)
                {
                    yield return lane;
                }
            }
        }

        public static string BuildZoneExportPropertyName(string zoneId)
        {
            try
            {
                // The trimmed input is used as given after the case-insensitive membership check.
                // For example, " brakepedal " yields "EVLEREN.SetupPulse.brakepedal" in the
                // caller's casing, not the catalog's.
                string normalized = (zoneId ?? string.Empty).Trim();
                if (normalized.Length == 0)
                {
                    return string.Empty;
                }

                if (!RigSetupZoneCatalog.IsKnownZoneId(normalized))
                {
                    return string.Empty;
                }

                return Prefix + normalized;
            }
            catch { }

            return string.Empty;
        }

        public static string BuildTargetPropertiesCsv(string targetsCsv)
        {
            // Splits and trims the CSV lazily, then uses the sequence overload.
            return BuildTargetPropertiesCsv(SplitCsv(targetsCsv));
        }

        public static string BuildTargetPropertiesCsv(IEnumerable<string> zoneIds)
        {
            try
            {
                List<string> properties = new List<string>();
                if (zoneIds != null)
                {
                    foreach (string zoneId in zoneIds)
                    {
                        string propertyName = BuildZoneExportPropertyName(zoneId);
                        // Unknown or blank ids are dropped silently. Duplicates are compared
                        // case-insensitively on the full property name, so
                        // "BrakePedal,brakepedal,Foo" yields only "EVLEREN.SetupPulse.BrakePedal".
                        if (propertyName.Length > 0 && !ContainsIgnoreCase(properties, propertyName))
                        {
                            properties.Add(propertyName);
                        }
                    }
                }

                return string.Join(",", properties.ToArray());
            }
            catch { }

            return string.Empty;
        }

        public static string BuildTargetPropertiesPreview(IEnumerable<string> zoneIds)
        {
            try
            {
                string value = BuildTargetPropertiesCsv(zoneIds);
                // The same list is shown with " + " separators instead of commas.
                return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Replace(",", " + ");
            }
            catch { }

            return string.Empty;
        }

        public static string BuildRoutingPreview(string zoneId, string[] targetZoneIds, bool isGroup)
        {
            try
            {
                string normalizedZoneId = (zoneId ?? string.Empty).Trim();
                if (normalizedZoneId.Length == 0)
                {
                    return string.Empty;
                }

                List<string> targets = new List<string>();
                if (targetZoneIds != null)
                {
                    foreach (string target in targetZoneIds)
                    {
                        string normalizedTarget = (target ?? string.Empty).Trim();
                        // Explicit targets are trimmed and de-duplicated case-insensitively,
                        // keeping the first spelling.
                        if (normalizedTarget.Length > 0 && !ContainsIgnoreCase(targets, normalizedTarget))
                        {
                            targets.Add(normalizedTarget);
                        }
                    }
                }

                RigSetupZoneDescriptor descriptor;
                // Group children are used only when the caller supplied no usable targets. For
                // example, "SeatBottom.Side.Left" with no targets takes SeatBottom.FL and
                // SeatBottom.RL.
                if (targets.Count == 0 && RigSetupZoneCatalog.TryGetDescriptor(normalizedZoneId, out descriptor) && descriptor != null && descriptor.IsGroup && descriptor.Children != null)
                {
                    foreach (string child in descriptor.Children)
                    {
                        string normalizedChild = (child ?? string.Empty).Trim();
                        if (normalizedChild.Length > 0 && !ContainsIgnoreCase(targets, normalizedChild))
                        {
                            targets.Add(normalizedChild);
                        }
                    }
                }

                // Two or more targets, or isGroup, produce the plural form, such as "Properties:
                // EVLEREN.SetupPulse.SeatBottom.FL + EVLEREN.SetupPulse.SeatBottom.RL". If every
                // target is unknown, the preview is empty and control falls through to the
                // single-property form.
                if (isGroup || targets.Count > 1)
                {
                    string targetPreview = BuildTargetPropertiesPreview(targets);
                    if (!string.IsNullOrWhiteSpace(targetPreview))
                    {
                        return "Properties: " + targetPreview;
                    }
                }

                // With zero or one target, the name comes from zoneId itself and the target is not
                // used. So zone "PedalPlate" with target "BrakePedal" gives "Property:
                // EVLEREN.SetupPulse.PedalPlate", and an unknown zone gives empty.
                string propertyName = BuildZoneExportPropertyName(normalizedZoneId);
                if (!string.IsNullOrWhiteSpace(propertyName))
                {
                    return "Property: " + propertyName;
                }
            }
            catch { }

            return string.Empty;
        }

        private static IEnumerable<string> SplitCsv(string csv)
        {
            if (string.IsNullOrWhiteSpace(csv))
            {
                yield break;
            }

            // Entries are trimmed and those left empty are skipped, so " A , ,B" yields "A" and
            // "B".
            string[] parts = csv.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string part in parts)
            {
                string value = (part ?? string.Empty).Trim();
                if (value.Length > 0)
                {
                    yield return value;
                }
            }
        }

        private static bool ContainsIgnoreCase(List<string> list, string value)
        {
            // A blank value is reported as absent, so callers never de-duplicate on blanks.
            if (list == null || string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            // A linear scan; the lists here hold at most a handful of targets.
            foreach (string existing in list)
            {
                if (string.Equals(existing, value, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        private static RigSetupPulseOutputLane Numeric(string outputId, string displayName, string family)
        {
            return new RigSetupPulseOutputLane(Prefix + outputId, outputId, displayName, family, "SetupPulse:" + outputId, string.Empty, isNumeric: true, isZoneLane: false);
        }

        private static RigSetupPulseOutputLane Text(string outputId, string displayName, string family)
        {
            return new RigSetupPulseOutputLane(Prefix + outputId, outputId, displayName, family, "SetupPulse:" + outputId, string.Empty, isNumeric: false, isZoneLane: false);
        }
    }
}
