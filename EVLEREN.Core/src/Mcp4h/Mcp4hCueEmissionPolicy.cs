/*
 * Throttles cue envelopes per key, deciding whether each one should be forwarded. A key comes from
 * the cue's type, id, merge key or lane.target.intent. Each cue's value is clamped to 0..1, and
 * the cue is dropped if the value is under a per-key floor. The first cue seen for a key always
 * passes. Later cues pass when a heartbeat is due, when the value moved enough after a minimum
 * interval, when the severity changed, or when the priority rose. State is recorded only when a
 * cue is emitted, so timing and change checks always compare against the last emitted cue, not the
 * last one offered.
 */
using System;
using System.Collections.Generic;

namespace EVLEREN.Core.Mcp4h
{
    using Math = System.Math;

    public sealed class Mcp4hCueEmissionPolicy
    {
        /// <summary>
        /// Forgets every key, so the next cue for any key is treated as a first sighting and
        /// passes.
        /// </summary>
        public void Reset()
        {
            _states.Clear();
        }

        public bool ShouldEmit(Mcp4hCueEnvelope cue)
        {
            if (cue == null)
            {
                return false;
            }

            var key = ResolveKey(cue);
            if (string.IsNullOrWhiteSpace(key))
            {
                return false;
            }

            // NaN or infinite values become 0, and every floor in MinimumValueFor is above 0, so
            // such cues are always dropped here.
            var value = Clamp01(ResolveValue(cue));
            if (value < MinimumValueFor(key, cue))
            {
                return false;
            }

            var timestamp = ResolveTimestampUnixMs(cue);
            // Any non-blank explicit severity string is kept as given. Otherwise severity is
            // derived from the clamped value and the raw, unclamped priority.
            var severityLevel = string.IsNullOrWhiteSpace(cue.SeverityLevel) ? SeverityFor(value, cue.Priority) : cue.SeverityLevel;
            var priority = ClampInt(cue.Priority, 0, 100);

            CueState state;
            if (!_states.TryGetValue(key, out state))
            {
                // The first cue for a key is stored and emitted without any interval check.
                _states[key] = new CueState(timestamp, value, severityLevel, priority);
                return true;
            }

            var elapsed = timestamp - state.TimestampUnixMs;
            // An out-of-order timestamp counts as zero elapsed time. With zero elapsed, none of
            // the four conditions below can hold, because every threshold needs at least 40 ms, so
            // the cue is suppressed.
            if (elapsed < 0)
            {
                elapsed = 0;
            }

            var minimumInterval = MinimumIntervalMsFor(key, cue);
            var changeThreshold = ChangeThresholdFor(key, cue);
            var severityChanged = !string.Equals(state.SeverityLevel, severityLevel, StringComparison.Ordinal);
            var valueChanged = Math.Abs(value - state.Value) >= changeThreshold;
            // A heartbeat is due after twice the minimum interval, with a floor of 600 ms. For a
            // 200 ms interval that is 600 ms, and for the 500 ms mixer interval it is 1000 ms.
            var heartbeatDue = elapsed >= Math.Max(minimumInterval * 2, 600);
            // Only a rise in priority counts here; a lower priority never forces emission on its
            // own.
            var importantPriorityChange = priority > state.Priority && elapsed >= 50;
            var shouldEmit = false;

            // The conditions are checked in order and any single one is enough. A severity change
            // needs half the interval, at least 40 ms. A priority rise needs 50 ms.
            if (heartbeatDue)
            {
                shouldEmit = true;
            }
            else if (elapsed >= minimumInterval && valueChanged)
            {
                shouldEmit = true;
            }
            else if (severityChanged && elapsed >= Math.Max(40, minimumInterval / 2))
            {
                shouldEmit = true;
            }
            else if (importantPriorityChange)
            {
                shouldEmit = true;
            }

            if (shouldEmit)
            {
                // Suppressed cues do not refresh the state. Because of this, slow drift
                // accumulates against the last emitted value until it crosses the change
                // threshold.
                _states[key] = new CueState(timestamp, value, severityLevel, priority);
            }

            return shouldEmit;
        }

        /// <summary>
        /// Lookup order is Type, then CueId, then merge key. The last fallback joins lane, target
        /// and intent, and null parts become empty text, giving "..", which is not blank and so
        /// still forms a key.
        /// </summary>
        private static string ResolveKey(Mcp4hCueEnvelope cue)
        {
            if (!string.IsNullOrWhiteSpace(cue.Type))
            {
                return cue.Type;
            }

            if (!string.IsNullOrWhiteSpace(cue.CueId))
            {
                return cue.CueId;
            }

            if (cue.Attention != null && cue.Attention.Merge != null && !string.IsNullOrWhiteSpace(cue.Attention.Merge.Key))
            {
                return cue.Attention.Merge.Key;
            }

            return cue.Lane + "." + cue.Target + "." + cue.Intent;
        }

        /// <summary>
        /// A source is used only when it is strictly positive, so a zero or negative Data value
        /// falls through to the haptic intensity and then to the cue's own Value.
        /// </summary>
        private static double ResolveValue(Mcp4hCueEnvelope cue)
        {
            if (cue.Data != null && cue.Data.Value > 0.0)
            {
                return cue.Data.Value;
            }

            if (cue.Modalities != null &&
                cue.Modalities.Params != null &&
                cue.Modalities.Params.Haptic != null &&
                cue.Modalities.Params.Haptic.Intensity > 0.0)
            {
                return cue.Modalities.Params.Haptic.Intensity;
            }

            return cue.Value;
        }

        private static long ResolveTimestampUnixMs(Mcp4hCueEnvelope cue)
        {
            return cue.TimestampUnixMs > 0 ? cue.TimestampUnixMs : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// Tokens are tested as case-insensitive substrings and the first match wins. For example,
        /// a key containing both "abs_lock" and "mixer" gets 0.025, not 0.120. Unmatched keys get
        /// 0.050.
        /// </summary>
        private static double MinimumValueFor(string key, Mcp4hCueEnvelope cue)
        {
            if (Contains(key, "abs_lock"))
            {
                return 0.025;
            }

            if (Contains(key, "gearshift") || Contains(key, "gear_grind") || Contains(key, "rev_limiter"))
            {
                return 0.040;
            }

            if (Contains(key, "suspension.impact"))
            {
                return 0.100;
            }

            if (Contains(key, "brake.texture"))
            {
                return 0.040;
            }

            if (Contains(key, "roadfeel"))
            {
                return 0.080;
            }

            if (Contains(key, "suspension.vibration"))
            {
                return 0.080;
            }

            if (Contains(key, "tyre.scrub"))
            {
                return 0.080;
            }

            if (Contains(key, "engine_tyres"))
            {
                return 0.060;
            }

            if (Contains(key, "mixer"))
            {
                return 0.120;
            }

            return 0.050;
        }

        /// <summary>
        /// Each family has a floor, and a larger cooldown taken from the cue overrides it. For
        /// example, a "roadfeel" key with a 450 ms cooldown gets 450 ms, which puts its heartbeat
        /// at 900 ms.
        /// </summary>
        private static int MinimumIntervalMsFor(string key, Mcp4hCueEnvelope cue)
        {
            if (Contains(key, "gearshift") ||
                Contains(key, "gear_grind") ||
                Contains(key, "abs_lock") ||
                Contains(key, "suspension.impact") ||
                Contains(key, "rev_limiter"))
            {
                return Math.Max(90, ResolveCooldownMs(cue));
            }

            if (Contains(key, "mixer"))
            {
                return Math.Max(500, ResolveCooldownMs(cue));
            }

            if (Contains(key, "roadfeel") || Contains(key, "suspension.vibration"))
            {
                return Math.Max(300, ResolveCooldownMs(cue));
            }

            return Math.Max(200, ResolveCooldownMs(cue));
        }

        /// <summary>
        /// This is the minimum absolute value change, on the 0..1 scale, needed to count as
        /// changed. Unmatched keys need 0.080.
        /// </summary>
        private static double ChangeThresholdFor(string key, Mcp4hCueEnvelope cue)
        {
            if (Contains(key, "gearshift") ||
                Contains(key, "gear_grind") ||
                Contains(key, "abs_lock") ||
                Contains(key, "suspension.impact"))
            {
                return 0.050;
            }

            if (Contains(key, "mixer"))
            {
                return 0.160;
            }

            return 0.080;
        }

        /// <summary>
        /// Returns the larger of the two cooldowns. Because the result starts at 0, negative or
        /// missing cooldowns yield 0.
        /// </summary>
        private static int ResolveCooldownMs(Mcp4hCueEnvelope cue)
        {
            var cooldown = 0;
            if (cue.Attention != null && cue.Attention.CooldownMs > 0)
            {
                cooldown = cue.Attention.CooldownMs;
            }

            if (cue.Behavior != null && cue.Behavior.CooldownMs > cooldown)
            {
                cooldown = cue.Behavior.CooldownMs;
            }

            return cooldown;
        }

        /// <summary>
        /// Returns false for a null value; otherwise it does a case-insensitive substring test.
        /// </summary>
        private static bool Contains(string value, string token)
        {
            return value != null && value.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Unlike CodecMath.Clamp01, this version maps NaN and infinities to 0 instead of passing
        /// NaN through.
        /// </summary>
        private static double Clamp01(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                return 0.0;
            }
            if (value < 0.0)
            {
                return 0.0;
            }
            if (value > 1.0)
            {
                return 1.0;
            }

            return value;
        }

        private static int ClampInt(int value, int min, int max)
        {
            if (value < min)
            {
                return min;
            }
            if (value > max)
            {
                return max;
            }

            return value;
        }

        /// <summary>
        /// Either the priority or the value alone can raise the level. For example, priority 50
        /// with value 0.1 gives "notice", and priority 0 with value 0.9 gives "critical".
        /// </summary>
        private static string SeverityFor(double value, int priority)
        {
            if (priority >= 85 || value >= 0.86)
            {
                return "critical";
            }
            if (priority >= 70 || value >= 0.62)
            {
                return "warning";
            }
            if (priority >= 45 || value >= 0.30)
            {
                return "notice";
            }

            return "info";
        }

        /// <summary>
        /// Keys are compared ordinally, so keys differing only in case are tracked as separate
        /// entries, even though the token matching above ignores case.
        /// </summary>
        private readonly Dictionary<string, CueState> _states =
            new Dictionary<string, CueState>(StringComparer.Ordinal);

        /// <summary>
        /// A snapshot of the last emitted cue for one key. A null severity is stored as an empty
        /// string.
        /// </summary>
        private sealed class CueState
        {
            public readonly long TimestampUnixMs;
            public readonly double Value;
            public readonly string SeverityLevel;
            public readonly int Priority;

            public CueState(long timestampUnixMs, double value, string severityLevel, int priority)
            {
                TimestampUnixMs = timestampUnixMs;
                Value = value;
                SeverityLevel = severityLevel ?? string.Empty;
                Priority = priority;
            }
        }
    }
}
