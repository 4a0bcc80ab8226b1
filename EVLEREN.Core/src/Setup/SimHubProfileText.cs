/*
 * Parses a ShakeIt MapsStore string into SimHubMapEntry records, and turns spatialization and
 * effect keys into readable text. It also flags profile effects that belong to setup or test
 * pulses. Each method catches its own exceptions and returns an empty or pass-through result
 * instead of throwing.
 */
using System;
using System.Collections.Generic;

namespace EVLEREN.Core.Setup
{
    /// <summary>
    /// One channel entry of a SimHub ShakeIt MapsStore string.
    /// </summary>
    public sealed class SimHubMapEntry
    {
        /// <summary>
        /// Parsed from the first field; entries whose first field is not an integer are dropped.
        /// </summary>
        public int ChannelIndex;
        /// <summary>
        /// True only for 1 or true, in any case; every other text, false included, is false.
        /// </summary>
        public bool Enabled;
        /// <summary>
        /// 0 when the third field is not an integer.
        /// </summary>
        public int Level;
        /// <summary>
        /// The fourth field, trimmed, or empty when there are only three.
        /// </summary>
        public string Label;
    }

    /// <summary>
    /// Reading SimHub sound output profiles: channel maps and readable effect names.
    /// </summary>
    public static class SimHubProfileText
    {
        /// <summary>
        /// Entries are separated by | and fields by ;, and fields beyond the fourth are ignored.
        /// Example: 0;1;80;Seat|x;1;2|3;false;abc gives channel 0 enabled at level 80 labelled
        /// Seat, skips x, and gives channel 3 disabled at level 0 with an empty label.
        /// </summary>
        public static List<SimHubMapEntry> ParseSimHubMapsStore(string mapsStore)
        {
            var entries = new List<SimHubMapEntry>();
            try
            {
                if (string.IsNullOrWhiteSpace(mapsStore))
                {
                    return entries;
                }

                string[] items = mapsStore.Split('|');
                foreach (string itemRaw in items)
                {
                    string item = itemRaw ?? string.Empty;
                    string[] parts = item.Split(';');
                    // Entries with fewer than three fields, such as empty ones from a trailing |,
                    // are skipped.
                    if (parts.Length < 3)
                    {
                        continue;
                    }

                    int channelIndex;
                    if (!int.TryParse(parts[0].Trim(), out channelIndex))
                    {
                        continue;
                    }

                    int level;
                    if (!int.TryParse(parts[2].Trim(), out level))
                    {
                        level = 0;
                    }

                    string enabled = parts[1].Trim();
                    entries.Add(new SimHubMapEntry
                    {
                        ChannelIndex = channelIndex,
                        Enabled = string.Equals(enabled, "1", StringComparison.OrdinalIgnoreCase) ||
                                  string.Equals(enabled, "true", StringComparison.OrdinalIgnoreCase),
                        Level = level,
                        Label = parts.Length > 3 ? parts[3].Trim() : string.Empty
                    });
                }
            }
            catch
            {
            }
            return entries;
        }

        /// <summary>
        /// Underscores and hyphens become spaces, and a space goes between a lower-case and an
        /// upper-case letter. Example: rear_leftChannel gives rear left Channel. Runs of spaces are
        /// not collapsed.
        /// </summary>
        public static string HumanizeSimHubSpatialization(string spatializationKey)
        {
            try
            {
                string computed = (spatializationKey ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(computed))
                {
                    // A null or blank key reads as Default.
                    return "Default";
                }

                computed = computed.Replace("_", " ").Replace("-", " ").Trim();
                computed = System.Text.RegularExpressions.Regex.Replace(computed, "(?<=[a-z])(?=[A-Z])", " ").Trim();
                return computed;
            }
            catch
            {
                return spatializationKey ?? string.Empty;
            }
        }

        /// <summary>
        /// Key and name are joined with a space and lower-cased, so a phrase can match across the
        /// join: key setup with name assistant matches.
        /// </summary>
        public static bool IsIgnoredSimHubProfileEffect(string effectKey, string effectName)
        {
            try
            {
                string text = ((effectKey ?? string.Empty) + " " +
                               (effectName ?? string.Empty)).ToLowerInvariant();

                if (text.Contains("setup assistant")) return true;
                if (text.Contains("setup-assistant")) return true;
                if (text.Contains("setupassistant")) return true;
                if (text.Contains("evleren setup")) return true;
                if (text.Contains("test pulse")) return true;
                if (text.Contains("test-pulse")) return true;
                if (text.Contains("testpulse")) return true;

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Strips the first matching leading wrapper only, removes Container anywhere, then splits
        /// camel case. Example: ShakeItBassShakerRoadTextureContainer gives Road Texture.
        /// ShakeItBassShaker is checked before ShakeIt so the longer wrapper wins.
        /// </summary>
        public static string HumanizeSimHubEffectName(string effectKey)
        {
            try
            {
                string computed = (effectKey ?? string.Empty).Trim();
                string[] wrappers = new string[]
                {
                    "CustomEffectContainer",
                    "Localized",
                    "ShakeItBassShaker",
                    "ShakeIt"
                };
                foreach (var wrapper in wrappers)
                {
                    if (computed.StartsWith(wrapper, StringComparison.OrdinalIgnoreCase))
                    {
                        computed = computed.Substring(wrapper.Length).Trim();
                        break;
                    }
                }
                // The longer token is removed first so that no tail of it is left behind after
                // Container goes.
                computed = computed.Replace("Containerdgh", string.Empty).Replace("Container", string.Empty).Trim();
                computed = System.Text.RegularExpressions.Regex.Replace(computed, "(?<=[a-z])(?=[A-Z])", " ").Trim();
                if (string.IsNullOrWhiteSpace(computed))
                {
                    // If stripping leaves nothing, the original key is returned rather than an
                    // empty name.
                    return effectKey ?? string.Empty;
                }

                return computed;
            }
            catch
            {
                return effectKey ?? string.Empty;
            }
        }
    }
}
