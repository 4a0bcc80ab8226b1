/*
 * Writes JSON by hand into a StringBuilder. Every field helper takes a ref bool that records
 * whether a comma is needed, and each nested object keeps its own flag. Missing sub-objects are
 * replaced by fresh defaults, so every cue yields the full attention, modalities, data and
 * provenance structure. Only label, pattern, channel, the text block and trace_id can be omitted.
 * Numbers are clamped and NaN-cleaned, and all formatting uses the invariant culture. Missing
 * timestamps fall back to the current clock, which is read separately for "id" and "ts".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace EVLEREN.Core.Mcp4h
{
    using Math = System.Math;

    /// <summary>
    /// Converts EVLEREN cue envelopes to the public common cue JSON contract.
    /// This assembly intentionally has no Unity, Unreal, UDP, Direct-Input, UI, file, or network dependencies.
    /// </summary>
    public static class Mcp4hCueJsonSerializer
    {
        public static string SerializeCue(Mcp4hCueEnvelope cue)
        {
            if (cue == null)
            {
                // A null cue serialises as the JSON literal null rather than an empty object.
                return "null";
            }

            var sb = new StringBuilder(1024);
            AppendCue(sb, cue);
            return sb.ToString();
        }

        /// <summary>
        /// A null sequence gives "[]". Null entries are skipped without leaving stray commas,
        /// because the comma is written only after a cue has been appended.
        /// </summary>
        public static string SerializeCueArray(IEnumerable<Mcp4hCueEnvelope> cues)
        {
            var sb = new StringBuilder(4096);
            sb.Append('[');
            var first = true;

            if (cues != null)
            {
                foreach (var cue in cues)
                {
                    if (cue == null)
                    {
                        continue;
                    }

                    if (!first)
                    {
                        sb.Append(',');
                    }

                    AppendCue(sb, cue);
                    first = false;
                }
            }

            sb.Append(']');
            return sb.ToString();
        }

        /// <summary>
        /// Fields are written in a fixed order. Each helper flips `first` after its name is
        /// written, so only the first field goes without a leading comma.
        /// </summary>
        private static void AppendCue(StringBuilder sb, Mcp4hCueEnvelope cue)
        {
            var first = true;
            sb.Append('{');
            AppendString(sb, "id", ResolveId(cue), ref first);
            AppendString(sb, "ts", ResolveTimestamp(cue.TimestampUnixMs), ref first);
            AppendString(sb, "type", ResolveType(cue), ref first);
            AppendOptionalString(sb, "label", cue.Label, ref first);
            AppendString(sb, "severity", ResolveSeverity(cue), ref first);
            AppendInt(sb, "priority", ClampInt(cue.Priority, 0, 100), ref first);
            AppendNumber(sb, "confidence", Clamp01(cue.Confidence), ref first);
            AppendAttention(sb, cue, ref first);
            AppendModalities(sb, cue, ref first);
            AppendData(sb, cue, ref first);
            AppendProvenance(sb, cue, ref first);
            sb.Append('}');
        }

        private static void AppendAttention(StringBuilder sb, Mcp4hCueEnvelope cue, ref bool first)
        {
            var attention = cue.Attention ?? new Mcp4hCueAttention();
            var merge = attention.Merge ?? new Mcp4hCueMerge();
            var behavior = cue.Behavior ?? new Mcp4hCueBehavior();
            // A positive attention value wins over the behavior value. For example, attention
            // cooldown 0 with behavior cooldown 250 gives 250.
            var cooldown = attention.CooldownMs > 0 ? attention.CooldownMs : behavior.CooldownMs;
            var dedupe = attention.DedupeWindowMs > 0 ? attention.DedupeWindowMs : behavior.DedupeWindowMs;
            var key = string.IsNullOrWhiteSpace(merge.Key) ? ResolveMergeKey(cue) : merge.Key;
            // The strategy is taken from the merge block if set, else from behavior. Either way it
            // passes through the whitelist, and unknown text becomes "max".
            var strategy = string.IsNullOrWhiteSpace(merge.Strategy) ? ResolveMergeStrategy(behavior.MergeStrategy) : ResolveMergeStrategy(merge.Strategy);
            // Without an explicit window, the larger of dedupe and cooldown is used. For example,
            // dedupe 300 with cooldown 150 gives window_ms 300.
            var window = merge.WindowMs > 0 ? merge.WindowMs : Math.Max(dedupe, cooldown);

            AppendName(sb, "attention", ref first);
            sb.Append('{');
            var childFirst = true;
            // Negative settings are written as 0.
            AppendInt(sb, "cooldown_ms", Math.Max(0, cooldown), ref childFirst);
            AppendInt(sb, "dedupe_window_ms", Math.Max(0, dedupe), ref childFirst);
            AppendName(sb, "merge", ref childFirst);
            sb.Append('{');
            var mergeFirst = true;
            AppendString(sb, "key", key, ref mergeFirst);
            AppendString(sb, "strategy", strategy, ref mergeFirst);
            AppendInt(sb, "window_ms", Math.Max(0, window), ref mergeFirst);
            sb.Append('}');
            sb.Append('}');
        }

        private static void AppendModalities(StringBuilder sb, Mcp4hCueEnvelope cue, ref bool first)
        {
            // Each missing nested block is replaced with a fresh default, so the haptic object is
            // always written even when the cue has no modalities.
            var modalities = cue.Modalities ?? Mcp4hCueModalities.HapticOnly();
            var paramsBlock = modalities.Params ?? new Mcp4hCueModalityParams();
            var haptic = paramsBlock.Haptic ?? new Mcp4hHapticParams();
            var text = paramsBlock.Text ?? new Mcp4hTextParams();

            AppendName(sb, "modalities", ref first);
            sb.Append('{');
            var childFirst = true;
            AppendStringArray(sb, "preferred", EnsureModalities(modalities.Preferred), ref childFirst);
            AppendStringArray(sb, "allowed", EnsureModalities(modalities.Allowed), ref childFirst);
            AppendName(sb, "params", ref childFirst);
            sb.Append('{');
            var paramsFirst = true;

            AppendName(sb, "haptic", ref paramsFirst);
            sb.Append('{');
            var hapticFirst = true;
            // The pattern falls back to Intent and the channel to Target. Each is omitted only
            // when both candidates are blank.
            AppendOptionalString(sb, "pattern", haptic.Pattern ?? cue.Intent, ref hapticFirst);
            // A haptic intensity of 0 or below falls back to the cue's Value, and the result is
            // clamped to 0..1.
            AppendNumber(sb, "intensity", Clamp01(haptic.Intensity > 0.0 ? haptic.Intensity : cue.Value), ref hapticFirst);
            AppendInt(sb, "duration_ms", Math.Max(0, haptic.DurationMs), ref hapticFirst);
            AppendOptionalString(sb, "channel", haptic.Channel ?? cue.Target, ref hapticFirst);
            sb.Append('}');

            // The label stands in for blank short text. The text object is written only when short
            // text, long text or a style is present; otherwise "params" holds only "haptic".
            var shortText = string.IsNullOrWhiteSpace(text.Short) ? cue.Label : text.Short;
            if (!string.IsNullOrWhiteSpace(shortText) || !string.IsNullOrWhiteSpace(text.Long) || !string.IsNullOrWhiteSpace(text.Style))
            {
                AppendName(sb, "text", ref paramsFirst);
                sb.Append('{');
                var textFirst = true;
                AppendOptionalString(sb, "short", shortText, ref textFirst);
                AppendOptionalString(sb, "long", text.Long, ref textFirst);
                // ResolveTextStyle never returns blank, so every written text object carries a
                // style.
                AppendOptionalString(sb, "style", ResolveTextStyle(text.Style, cue), ref textFirst);
                sb.Append('}');
            }

            sb.Append('}');
            sb.Append('}');
        }

        private static void AppendData(StringBuilder sb, Mcp4hCueEnvelope cue, ref bool first)
        {
            var data = cue.Data ?? new Mcp4hCueData();
            AppendName(sb, "data", ref first);
            sb.Append('{');
            var childFirst = true;
            // Each data field prefers the Data block and falls back to the cue. The domain
            // defaults to "sim_haptics".
            AppendString(sb, "domain", string.IsNullOrWhiteSpace(data.Domain) ? "sim_haptics" : data.Domain, ref childFirst);
            AppendString(sb, "lane", string.IsNullOrWhiteSpace(data.Lane) ? cue.Lane : data.Lane, ref childFirst);
            AppendString(sb, "target", string.IsNullOrWhiteSpace(data.Target) ? cue.Target : data.Target, ref childFirst);
            AppendString(sb, "intent", string.IsNullOrWhiteSpace(data.Intent) ? cue.Intent : data.Intent, ref childFirst);
            // Because of the strictly positive check, a Data value of 0 cannot override a positive
            // cue Value.
            AppendNumber(sb, "value", Clamp01(data.Value > 0.0 ? data.Value : cue.Value), ref childFirst);
            AppendNumber(sb, "severity", Clamp01(data.Severity > 0.0 ? data.Severity : cue.Severity), ref childFirst);
            sb.Append('}');
        }

        private static void AppendProvenance(StringBuilder sb, Mcp4hCueEnvelope cue, ref bool first)
        {
            var provenance = cue.Provenance ?? new Mcp4hCueProvenance();
            AppendName(sb, "provenance", ref first);
            sb.Append('{');
            var childFirst = true;
            // The source falls back to the cue's Source, then to "evleren.core". The model
            // defaults to "EVLEREN.Core".
            AppendString(sb, "source", string.IsNullOrWhiteSpace(provenance.Source) ? ResolveSource(cue) : provenance.Source, ref childFirst);
            AppendString(sb, "model", string.IsNullOrWhiteSpace(provenance.Model) ? "EVLEREN.Core" : provenance.Model, ref childFirst);
            // trace_id falls back to CueId and is omitted when both are blank.
            AppendOptionalString(sb, "trace_id", string.IsNullOrWhiteSpace(provenance.TraceId) ? cue.CueId : provenance.TraceId, ref childFirst);
            sb.Append('}');
        }

        /// <summary>
        /// Joins a base id and a timestamp with "@". For example, CueId "brake" with timestamp
        /// 12345 gives "brake@12345". Without a CueId, ResolveType supplies the base.
        /// </summary>
        private static string ResolveId(Mcp4hCueEnvelope cue)
        {
            var baseId = !string.IsNullOrWhiteSpace(cue.CueId) ? cue.CueId : ResolveType(cue);
            var timestamp = cue.TimestampUnixMs > 0 ? cue.TimestampUnixMs : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            return baseId + "@" + timestamp.ToString(CultureInfo.InvariantCulture);
        }

        private static string ResolveType(Mcp4hCueEnvelope cue)
        {
            if (!string.IsNullOrWhiteSpace(cue.Type))
            {
                return cue.Type;
            }

            if (!string.IsNullOrWhiteSpace(cue.CueId))
            {
                return cue.CueId;
            }

            return "evleren.cue.generic";
        }

        /// <summary>
        /// Round-trip "o" format of the UTC time. It ends in "Z" with seven fractional digits.
        /// </summary>
        private static string ResolveTimestamp(long timestampUnixMs)
        {
            var ts = timestampUnixMs > 0 ? timestampUnixMs : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            return DateTimeOffset.FromUnixTimeMilliseconds(ts).UtcDateTime.ToString("o", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// An explicit level is accepted only if it matches one of the four exact lowercase words.
        /// Otherwise the level is derived from the clamped numeric Severity and the raw priority.
        /// For example, priority 0 with Severity 0.7 gives "warning".
        /// </summary>
        private static string ResolveSeverity(Mcp4hCueEnvelope cue)
        {
            var explicitSeverity = cue.SeverityLevel;
            if (explicitSeverity == "info" ||
                explicitSeverity == "notice" ||
                explicitSeverity == "warning" ||
                explicitSeverity == "critical")
            {
                return explicitSeverity;
            }

            var severity = Clamp01(cue.Severity);
            if (cue.Priority >= 85 || severity >= 0.86)
            {
                return "critical";
            }
            if (cue.Priority >= 70 || severity >= 0.62)
            {
                return "warning";
            }
            if (cue.Priority >= 45 || severity >= 0.30)
            {
                return "notice";
            }

            return "info";
        }

        private static string ResolveSource(Mcp4hCueEnvelope cue)
        {
            if (!string.IsNullOrWhiteSpace(cue.Source))
            {
                return cue.Source;
            }

            return "evleren.core";
        }

        /// <summary>
        /// A blank lane becomes "cue" and a blank target becomes "all", so a cue with neither gives
        /// "cue.all".
        /// </summary>
        private static string ResolveMergeKey(Mcp4hCueEnvelope cue)
        {
            var lane = string.IsNullOrWhiteSpace(cue.Lane) ? "cue" : cue.Lane;
            var target = string.IsNullOrWhiteSpace(cue.Target) ? "all" : cue.Target;
            return lane + "." + target;
        }

        private static string ResolveMergeStrategy(string value)
        {
            if (value == "replace" ||
                value == "max" ||
                value == "sum" ||
                value == "avg" ||
                value == "latest")
            {
                return value;
            }

            return "max";
        }

        /// <summary>
        /// Only three styles pass through unchanged. Anything else becomes "urgent" for critical
        /// cues and "neutral" otherwise.
        /// </summary>
        private static string ResolveTextStyle(string style, Mcp4hCueEnvelope cue)
        {
            if (style == "neutral" || style == "calm" || style == "urgent")
            {
                return style;
            }

            return ResolveSeverity(cue) == "critical" ? "urgent" : "neutral";
        }

        /// <summary>
        /// A null or empty list becomes a single "haptic" entry. AppendStringArray adds the same
        /// default when every entry is blank.
        /// </summary>
        private static string[] EnsureModalities(string[] values)
        {
            if (values == null || values.Length == 0)
            {
                return new[] { "haptic" };
            }

            return values;
        }

        /// <summary>
        /// Writes a comma only when the flag says an earlier field exists in the same object, then
        /// the quoted name and a colon.
        /// </summary>
        private static void AppendName(StringBuilder sb, string name, ref bool first)
        {
            if (!first)
            {
                sb.Append(',');
            }

            AppendQuoted(sb, name);
            sb.Append(':');
            first = false;
        }

        private static void AppendString(StringBuilder sb, string name, string value, ref bool first)
        {
            AppendName(sb, name, ref first);
            AppendQuoted(sb, value ?? string.Empty);
        }

        /// <summary>
        /// Blank values skip both name and value, so `first` stays unchanged and comma placement is
        /// unaffected.
        /// </summary>
        private static void AppendOptionalString(StringBuilder sb, string name, string value, ref bool first)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            AppendString(sb, name, value, ref first);
        }

        private static void AppendInt(StringBuilder sb, string name, int value, ref bool first)
        {
            AppendName(sb, name, ref first);
            sb.Append(value.ToString(CultureInfo.InvariantCulture));
        }

        private static void AppendNumber(StringBuilder sb, string name, double value, ref bool first)
        {
            AppendName(sb, name, ref first);
            // Writes up to six decimals, drops trailing zeros and never uses an exponent. For
            // example, 0.5 gives "0.5", 1.0 gives "1" and 0.0000004 gives "0".
            sb.Append(CleanNumber(value).ToString("0.######", CultureInfo.InvariantCulture));
        }

        private static void AppendStringArray(StringBuilder sb, string name, string[] values, ref bool first)
        {
            AppendName(sb, name, ref first);
            sb.Append('[');
            var childFirst = true;
            if (values != null)
            {
                for (var i = 0; i < values.Length; i++)
                {
                    var item = values[i];
                    if (string.IsNullOrWhiteSpace(item))
                    {
                        continue;
                    }

                    if (!childFirst)
                    {
                        sb.Append(',');
                    }

                    AppendQuoted(sb, item);
                    childFirst = false;
                }
            }

            // No non-blank entry was written, so a default "haptic" keeps the array non-empty.
            if (childFirst)
            {
                AppendQuoted(sb, "haptic");
            }

            sb.Append(']');
        }

        private static void AppendQuoted(StringBuilder sb, string value)
        {
            sb.Append('"');
            AppendEscaped(sb, value ?? string.Empty);
            sb.Append('"');
        }

        public static void AppendEscaped(StringBuilder sb, string value)
        {
            for (var i = 0; i < value.Length; i++)
            {
                var c = value[i];
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 32)
                        {
                            sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            sb.Append(c);
                        }

                        break;
                }
            }
        }

        /// <summary>
        /// NaN and infinities have no JSON form, so they are written as 0.
        /// </summary>
        private static double CleanNumber(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                return 0.0;
            }

            return value;
        }

        /// <summary>
        /// Cleans the value first, so NaN and infinities end up as 0 rather than leaking into the
        /// output.
        /// </summary>
        private static double Clamp01(double value)
        {
            value = CleanNumber(value);
            if (value <= 0.0)
            {
                return 0.0;
            }
            if (value >= 1.0)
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
    }
}
