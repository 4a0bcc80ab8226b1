/*
 * ParseCsvLine splits one CSV line into fields. NormalizeZoneId maps a zone id read from that CSV
 * onto the canonical spelling from FormatZoneDisplayName, after a check against
 * RigSetupZoneCatalog and an alias rewrite. Every method catches its own exceptions and returns a
 * fallback instead of throwing.
 */
using System;
using System.Collections.Generic;

namespace EVLEREN.Core.Setup
{
    /// <summary>
    /// The Setup Assistant's mapping CSV as both programs read it: its line splitting and the zone
    /// ids written in it.
    /// </summary>
    public static class RigSetupMappingCsv
    {
        /// <summary>
        /// Quotes group text and are not kept. Inside quotes, a doubled quote gives one literal
        /// quote and a comma stays in the field. Example: a,"b,""c""",d gives a, b,"c" and d. An
        /// unclosed quote runs to the end of the line.
        /// </summary>
        public static List<string> ParseCsvLine(string line)
        {
            List<string> values = new List<string>();
            try
            {
                string current = string.Empty;
                bool inQuotes = false;

                for (int i = 0; i < (line ?? string.Empty).Length; i++)
                {
                    char ch = line[i];
                    if (ch == '"')
                    {
                        if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                        {
                            current += "\"";
                            i++;
                        }
                        else
                        {
                            inQuotes = !inQuotes;
                        }
                    }
                    else if (ch == ',' && !inQuotes)
                    {
                        values.Add(current);
                        current = string.Empty;
                    }
                    else
                    {
                        current += ch.ToString();
                    }
                }

                // The last field is always added, so n unquoted commas give n + 1 values, and a
                // null or empty line gives one empty string.
                values.Add(current);
            }
            catch
            {
            }

            // If an exception occurs, the fields gathered before it are returned.
            return values;
        }

        /// <summary>
        /// Trims, then returns the canonical display form; an empty or null id gives an empty
        /// string.
        /// </summary>
        public static string NormalizeZoneId(string zoneId)
        {
            try
            {
                string value = (zoneId ?? string.Empty).Trim();
                if (value.Length == 0)
                {
                    return string.Empty;
                }

                // Headless pulses must never create a new zone. Saved CSV
                // labels are normally canonical already, but keep a tiny
                // backward-compatible alias normalization for old Backrest.N
                // labels.
                if (RigSetupZoneCatalog.IsKnownZoneId(value))
                {
                    return FormatZoneDisplayName(value);
                }

                // Old Backrest.N labels are rewritten to the BackRest. prefix before formatting.
                if (value.StartsWith("Backrest.", StringComparison.OrdinalIgnoreCase))
                {
                    value = "BackRest." + value.Substring("Backrest.".Length);
                }

                RigSetupZoneCatalog.IsKnownZoneId(value);
                return FormatZoneDisplayName(value);
            }
            catch
            {
                // If anything throws, the trimmed input is returned unchanged.
                return (zoneId ?? string.Empty).Trim();
            }
        }

        /// <summary>
        /// Prefixes and fixed names are matched case-insensitively and rewritten in canonical
        /// casing. Suffixes are kept as written, except after 4Corner., which is upper-cased.
        /// Examples: backrest.Left gives BackRest.Left, and 4corner.fl gives 4Corner.FL.
        /// Unrecognised ids come back trimmed.
        /// </summary>
        public static string FormatZoneDisplayName(string zoneId)
        {
            try
            {
                string value = (zoneId ?? string.Empty).Trim();
                if (value.Length == 0)
                {
                    return string.Empty;
                }

                if (value.StartsWith("Backrest.", StringComparison.OrdinalIgnoreCase))
                {
                    return "BackRest." + value.Substring("Backrest.".Length);
                }

                if (value.StartsWith("SeatBottom.", StringComparison.OrdinalIgnoreCase))
                {
                    return "SeatBottom." + value.Substring("SeatBottom.".Length);
                }

                if (value.Equals("PedalPlate", StringComparison.OrdinalIgnoreCase)) return "PedalPlate";
                if (value.Equals("BrakePedal", StringComparison.OrdinalIgnoreCase)) return "BrakePedal";
                if (value.Equals("ThrottlePedal", StringComparison.OrdinalIgnoreCase)) return "ThrottlePedal";
                if (value.Equals("ClutchPedal", StringComparison.OrdinalIgnoreCase)) return "ClutchPedal";
                if (value.Equals("ShifterHandbrake", StringComparison.OrdinalIgnoreCase)) return "ShifterHandbrake";

                if (value.StartsWith("4Corner.", StringComparison.OrdinalIgnoreCase))
                {
                    return "4Corner." + value.Substring("4Corner.".Length).ToUpperInvariant();
                }

                return value;
            }
            catch
            {
                return (zoneId ?? string.Empty).Trim();
            }
        }
    }
}
