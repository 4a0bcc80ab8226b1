/*
 * Accepts or rejects a test-pulse request and gives it an id. No pulse is driven here; the result
 * only reports acceptance and a status text. A request without a zone id is rejected. Otherwise a
 * caller-supplied id is kept, or one is generated from the UTC time and a per-instance sequence
 * counter.
 */
using System;
using System.Globalization;

namespace EVLEREN.Core.Setup
{
    public sealed class RigTestPulseBridgeResult
    {
        private RigTestPulseBridgeResult(bool accepted, string requestId, string status)
        {
            Accepted = accepted;
            RequestId = requestId ?? string.Empty;
            Status = status ?? string.Empty;
        }

        public bool Accepted { get; private set; }

        public string RequestId { get; private set; }

        public string Status { get; private set; }

        public static RigTestPulseBridgeResult AcceptedResult(string requestId, string status)
        {
            return new RigTestPulseBridgeResult(true, requestId, status);
        }

        public static RigTestPulseBridgeResult RejectedResult(string status)
        {
            return new RigTestPulseBridgeResult(false, string.Empty, status);
        }
    }

    public sealed class RigTestPulseBridge
    {
        /// <summary>
        /// Counts accepted submissions on this bridge instance, including those that keep a
        /// caller-supplied id.
        /// </summary>
        private long _sequence;

        public RigTestPulseBridgeResult Submit(RigTestPulseRequest request)
        {
            try
            {
                if (request == null || string.IsNullOrWhiteSpace(request.ZoneId))
                {
                    return RigTestPulseBridgeResult.RejectedResult("No RigZone target");
                }

                _sequence++;
                // The generated id is a 14-digit yyyyMMddHHmmss UTC stamp followed by the sequence
                // padded to at least three digits. Sequence 7 gives the suffix "-007" and 1234
                // gives "-1234", so two requests in the same second still differ.
                string requestId = string.IsNullOrWhiteSpace(request.RequestId)
                    ? "RigPulse-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + "-" + _sequence.ToString("000", CultureInfo.InvariantCulture)
                    : request.RequestId;

                return RigTestPulseBridgeResult.AcceptedResult(requestId, "Queued semantic test-pulse request");
            }
            catch (Exception ex)
            {
                // The exception message becomes the rejection status.
                return RigTestPulseBridgeResult.RejectedResult(ex.Message);
            }
        }
    }
}
