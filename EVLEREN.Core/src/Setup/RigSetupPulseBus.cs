/*
 * Holds one timed test pulse at a time and reports its state to output lanes. Queue overwrites
 * every stored field under the lock, stamping a start time and an end time from DurationSeconds.
 * Readers work out the envelope from the current UTC time at each call, using RigSetupPulseShape
 * with the attack and hold fractions. The numeric and text lane getters dispatch on OutputId to
 * these readers. The private methods ending in Unsafe take no lock themselves and are called here
 * only from inside lock(_lock). Most failures are caught and return 0, an empty string or a
 * default text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace EVLEREN.Core.Setup
{
    using Math = System.Math;

    public sealed class RigSetupPulseBus
    {
        /// <summary>
        /// Read by Queue to fix the end time, so changing it later does not stretch or cut a pulse
        /// already running. Values below 0.001 are treated as 1 ms.
        /// </summary>
        public double DurationSeconds { get; set; }
        /// <summary>
        /// Both fractions are read again on every envelope evaluation, so changing them reshapes a
        /// pulse that is already running.
        /// </summary>
        public double AttackFraction { get; set; }
        public double HoldFraction { get; set; }

        private readonly object _lock = new object();
        /// <summary>
        /// MinValue means no pulse has ever been queued, and GetEnvelopeUnsafe returns 0 in that
        /// case.
        /// </summary>
        private DateTime _startUtc = DateTime.MinValue;
        private DateTime _endUtc = DateTime.MinValue;
        /// <summary>
        /// A non-empty id is what lets GetStatusUnsafe report "Completed" rather than "Idle" once
        /// the end time has passed.
        /// </summary>
        private string _requestId = string.Empty;
        private string _zoneId = string.Empty;
        private string _displayName = string.Empty;
        private string _family = string.Empty;
        private string _routeKey = string.Empty;
        private string _targetsCsv = string.Empty;
        private string _origin = string.Empty;
        private string _requester = string.Empty;
        /// <summary>
        /// Only Queue writes "Active" here. After expiry the reported status comes from the clock,
        /// not from this field.
        /// </summary>
        private string _status = "Idle";
        /// <summary>
        /// Compares case-insensitively so that GetZoneOutput matches zone ids whatever their case.
        /// Queue replaces the whole set rather than changing it in place.
        /// </summary>
        private HashSet<string> _targetIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public RigSetupPulseBus()
        {
            DurationSeconds = RigSetupPulseShape.DefaultDurationSeconds;
            AttackFraction = RigSetupPulseShape.DefaultAttackFraction;
            HoldFraction = RigSetupPulseShape.DefaultHoldFraction;
        }

        public string Queue(RigTestPulseRequest request, string acceptedRequestId)
        {
            try
            {
                // A rejection returns before the lock, so the previous pulse's state stays as it
                // was.
                if (request == null || string.IsNullOrWhiteSpace(request.ZoneId))
                    return "Pulse bus rejected: no RigZone";

                // Trims and drops duplicates case-insensitively, keeping the first spelling. For
                // example, [" A ", "a", null, "B"] becomes ["A", "B"].
                List<string> targets = NormalizeTargets(request.TargetZoneIds);
                // With no usable targets, the pulse's own zone becomes its only target.
                if (targets.Count == 0)
                    targets.Add(request.ZoneId);
                // A group zone is added at the end if it is missing. For example, targets ["B",
                // "C"] with zone "G" give "B,C,G". A non-group zone with explicit targets is left
                // out of the list.
                if (request.IsGroup && !ContainsIgnoreCase(targets, request.ZoneId))
                    targets.Add(request.ZoneId);

                // The same timestamp serves both the generated id and _startUtc, so a generated id
                // encodes the pulse start to the millisecond.
                DateTime now = DateTime.UtcNow;
                lock (_lock)
                {
                    _requestId = string.IsNullOrWhiteSpace(acceptedRequestId)
                        ? "RigPulse-" + now.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture)
                        : acceptedRequestId;
                    _zoneId = request.ZoneId;
                    _displayName = request.DisplayName ?? string.Empty;
                    _family = request.Family ?? string.Empty;
                    _routeKey = request.RouteKey ?? string.Empty;
                    _targetsCsv = string.Join(",", targets.ToArray());
                    _origin = request.Origin ?? string.Empty;
                    _requester = string.IsNullOrWhiteSpace(request.Requester) ? "PluginUI" : request.Requester;
                    _status = "Active";
                    _startUtc = now;
                    // For example, DurationSeconds 0.5 sets the end 500 ms after the start, while
                    // 0 or a negative value gives 1 ms.
                    _endUtc = now.AddSeconds(Math.Max(0.001, DurationSeconds));
                    _targetIds = new HashSet<string>(targets, StringComparer.OrdinalIgnoreCase);
                }

                return "Pulse bus: active";
            }
            catch (Exception ex)
            {
                return "Pulse bus rejected: " + ex.Message;
            }
        }

        public RigSetupPulseSnapshot GetSnapshot()
        {
            lock (_lock)
            {
                // All fields are copied during one hold of the lock, so a concurrent Queue cannot
                // mix two pulses into one snapshot.
                return new RigSetupPulseSnapshot(
                    _requestId,
                    _zoneId,
                    _displayName,
                    _family,
                    _routeKey,
                    _targetsCsv,
                    _origin,
                    _requester,
                    GetStatusUnsafe(),
                    GetEnvelopeUnsafe(DateTime.UtcNow));
            }
        }

        public double GetEnvelope()
        {
            lock (_lock)
            {
                return GetEnvelopeUnsafe(DateTime.UtcNow);
            }
        }

        /// <summary>
        /// The master output is the envelope itself, with no extra scaling.
        /// </summary>
        public double GetMasterOutput()
        {
            return GetEnvelope();
        }

        public int GetActiveTargetCount()
        {
            lock (_lock)
            {
                // Targets are reported only while the envelope is positive. After expiry this
                // returns 0 even though _targetIds still holds the last targets.
                if (GetEnvelopeUnsafe(DateTime.UtcNow) <= 0.0)
                    return 0;
                return _targetIds == null ? 0 : _targetIds.Count;
            }
        }

        public string GetActiveTargetsCsv()
        {
            lock (_lock)
            {
                if (GetEnvelopeUnsafe(DateTime.UtcNow) <= 0.0)
                    return string.Empty;
                return _targetsCsv ?? string.Empty;
            }
        }

        public double GetActive()
        {
            // The 0.0001 threshold treats a near-zero envelope tail as inactive, so this lane is
            // strictly 0 or 1.
            return GetEnvelope() > 0.0001 ? 1.0 : 0.0;
        }

        public double GetZoneOutput(string zoneId)
        {
            try
            {
                // The id is trimmed here, but case is not changed. Both comparisons below ignore
                // case.
                zoneId = (zoneId ?? string.Empty).Trim();
                if (zoneId.Length == 0)
                    return 0.0;

                lock (_lock)
                {
                    double env = GetEnvelopeUnsafe(DateTime.UtcNow);
                    if (env <= 0.0)
                        return 0.0;

                    // The primary zone gets the envelope even when it is not in the target set, as
                    // with a non-group request that has explicit targets.
                    if (string.Equals(_zoneId, zoneId, StringComparison.OrdinalIgnoreCase))
                        return env;
                    if (_targetIds != null && _targetIds.Contains(zoneId))
                        return env;
                }
            }
            catch
            {
            }

            return 0.0;
        }

        public double GetNumericOutput(RigSetupPulseOutputLane lane)
        {
            try
            {
                // Text lanes return 0 here, and any id not listed below also falls through to 0.
                if (lane == null || !lane.IsNumeric)
                    return 0.0;

                string id = lane.OutputId ?? string.Empty;
                if (string.Equals(id, "Active", StringComparison.OrdinalIgnoreCase))
                    return GetActive();
                if (string.Equals(id, "Envelope", StringComparison.OrdinalIgnoreCase))
                    return GetEnvelope();
                if (string.Equals(id, "Master", StringComparison.OrdinalIgnoreCase))
                    return GetMasterOutput();
                if (string.Equals(id, "TargetCount", StringComparison.OrdinalIgnoreCase))
                    return GetActiveTargetCount();
                if (string.Equals(id, "DurationMs", StringComparison.OrdinalIgnoreCase))
                    return GetDurationMilliseconds();
                if (string.Equals(id, "Zone", StringComparison.OrdinalIgnoreCase))
                    return GetZoneOutput(lane.ZoneId);
            }
            catch
            {
            }

            return 0.0;
        }

        public string GetTextOutput(RigSetupPulseOutputLane lane)
        {
            try
            {
                if (lane == null || lane.IsNumeric)
                    return string.Empty;

                string id = lane.OutputId ?? string.Empty;
                // One snapshot serves every snapshot-based field in this call. "ActiveTargets" is
                // read separately and turns empty after expiry, while "Targets" keeps the last
                // list.
                RigSetupPulseSnapshot snapshot = GetSnapshot();
                if (string.Equals(id, "Status", StringComparison.OrdinalIgnoreCase))
                    return snapshot.Status;
                if (string.Equals(id, "RequestId", StringComparison.OrdinalIgnoreCase))
                    return snapshot.RequestId;
                if (string.Equals(id, "ZoneId", StringComparison.OrdinalIgnoreCase))
                    return snapshot.ZoneId;
                if (string.Equals(id, "DisplayName", StringComparison.OrdinalIgnoreCase))
                    return snapshot.DisplayName;
                if (string.Equals(id, "Family", StringComparison.OrdinalIgnoreCase))
                    return snapshot.Family;
                if (string.Equals(id, "RouteKey", StringComparison.OrdinalIgnoreCase))
                    return snapshot.RouteKey;
                if (string.Equals(id, "Targets", StringComparison.OrdinalIgnoreCase))
                    return snapshot.TargetsCsv;
                if (string.Equals(id, "ActiveTargets", StringComparison.OrdinalIgnoreCase))
                    return GetActiveTargetsCsv();
                if (string.Equals(id, "ZoneProperty", StringComparison.OrdinalIgnoreCase))
                    return RigSetupPulseOutputManifest.BuildZoneExportPropertyName(snapshot.ZoneId);
                if (string.Equals(id, "TargetProperties", StringComparison.OrdinalIgnoreCase))
                    return RigSetupPulseOutputManifest.BuildTargetPropertiesCsv(snapshot.TargetsCsv);
                // The stored CSV is split back into an array. The group flag comes from the zone
                // catalog lookup, not from the request's IsGroup.
                if (string.Equals(id, "RoutingPreview", StringComparison.OrdinalIgnoreCase))
                    return RigSetupPulseOutputManifest.BuildRoutingPreview(snapshot.ZoneId, SplitCsv(snapshot.TargetsCsv), RigSetupZoneCatalog.GetDescriptorOrDefault(snapshot.ZoneId).IsGroup);
                if (string.Equals(id, "Profile", StringComparison.OrdinalIgnoreCase))
                    return GetPulseProfileText();
            }
            catch
            {
            }

            return string.Empty;
        }

        public double GetDurationMilliseconds()
        {
            try
            {
                // This reflects the current DurationSeconds property, which can differ from the
                // length of a pulse queued before it changed.
                return Math.Max(0.001, DurationSeconds) * 1000.0;
            }
            catch
            {
            }

            return 0.0;
        }

        public string GetPulseProfileText()
        {
            try
            {
                // For example, DurationSeconds 0.25 gives "Route-proof one-shot: 250 ms,
                // attack/hold/decay".
                return "Route-proof one-shot: " + ((int)Math.Round(GetDurationMilliseconds())).ToString(CultureInfo.InvariantCulture) + " ms, attack/hold/decay";
            }
            catch
            {
            }

            return "Route-proof one-shot";
        }

        private string GetStatusUnsafe()
        {
            try
            {
                // The status is "Active" only before the end time. After that it is "Completed" if
                // any pulse was ever queued, otherwise "Idle".
                if (_endUtc > DateTime.MinValue && DateTime.UtcNow < _endUtc)
                    return string.IsNullOrWhiteSpace(_status) ? "Active" : _status;
                if (!string.IsNullOrWhiteSpace(_requestId))
                    return "Completed";
                return "Idle";
            }
            catch
            {
            }

            return "Idle";
        }

        private double GetEnvelopeUnsafe(DateTime now)
        {
            try
            {
                DateTime start = _startUtc;
                DateTime end = _endUtc;
                // Returns 0 before any pulse, at or after the end, and when the end is not after
                // the start.
                if (start == DateTime.MinValue || end <= start || now >= end)
                    return 0.0;
                // A clock reading at or before the start, such as a clock that moved backwards,
                // yields full output rather than a negative progress value.
                if (now <= start)
                    return 1.0;

                // For example, with start at 0 s, end at 0.5 s and now at 0.125 s, progress is
                // 0.25, which goes to Evaluate.
                double duration = Math.Max(0.001, (end - start).TotalSeconds);
                double progress = Clamp01((now - start).TotalSeconds / duration);
                return RigSetupPulseShape.Evaluate(progress, AttackFraction, HoldFraction);
            }
            catch
            {
            }

            return 0.0;
        }

        private static string[] SplitCsv(string csv)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(csv))
                    return new string[0];
                // Empty entries are removed, then each item is trimmed and deduplicated
                // case-insensitively in the same way as NormalizeTargets.
                string[] raw = csv.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                List<string> output = new List<string>();
                foreach (string item in raw)
                {
                    string norm = (item ?? string.Empty).Trim();
                    if (norm.Length > 0 && !ContainsIgnoreCase(output, norm))
                        output.Add(norm);
                }
                return output.ToArray();
            }
            catch
            {
            }

            return new string[0];
        }

        private static List<string> NormalizeTargets(string[] targetZoneIds)
        {
            List<string> output = new List<string>();
            if (targetZoneIds == null)
                return output;

            foreach (string raw in targetZoneIds)
            {
                string zoneId = (raw ?? string.Empty).Trim();
                if (zoneId.Length > 0 && !ContainsIgnoreCase(output, zoneId))
                    output.Add(zoneId);
            }

            return output;
        }

        /// <summary>
        /// A linear scan, so building a list of n unique items costs about n squared comparisons.
        /// </summary>
        private static bool ContainsIgnoreCase(List<string> list, string value)
        {
            if (list == null)
                return false;
            foreach (string item in list)
            {
                if (string.Equals(item, value, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        private static double Clamp01(double value)
        {
            // A NaN or infinite progress value maps to 0, the start of the pulse shape.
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
