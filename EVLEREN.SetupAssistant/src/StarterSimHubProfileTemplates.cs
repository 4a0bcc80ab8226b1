/*
 * Generates the JSON text of two starter SimHub channel profiles from fixed effect tables. Each
 * public getter passes a profile name and its table to Build. Build writes every effect once for
 * each of the nine spatializations, and Entry encodes each effect's front and rear levels into a
 * MapsStore string. The text is assembled by hand with a StringBuilder, so brace nesting and comma
 * placement are handled explicitly.
 */
using System.Text;

namespace EVLEREN.SetupAssistant
{
    /// <summary>
    /// The two starter SimHub channel profiles the Setup Assistant personalises. Every MapsStore has
    /// two entries: entry 0 is the level for the front (or pedal) channels, entry 1 the level for the
    /// rear (or seat and backrest) channels. Corner and left/right spatializations are pruned when
    /// the rig has no such shakers.
    /// </summary>
    internal static class StarterSimHubProfileTemplates
    {
        /// <summary>
        /// Array order sets the key order in the output. Names starting with Front or Rear feed
        /// only that side's entry, while All, Left and Right feed both.
        /// </summary>
        private static readonly string[] Spatializations = { "All", "Front", "Rear", "FrontLeft", "FrontRight", "RearLeft", "RearRight", "Left", "Right" };

        // Effect, front level, rear level (0 = off).
        private static readonly object[][] FrontRearEffects =
        {
            new object[] { "ABS/Lock", 100, 0 },
            new object[] { "Brake Feel", 100, 0 },
            new object[] { "Chassis Load", 80, 80 },
            new object[] { "Drivetrain", 0, 100 },
            new object[] { "Engine", 60, 100 },
            new object[] { "Engine & Tyres", 0, 100 },
            new object[] { "Gearbox - Shifts", 60, 100 },
            new object[] { "Road Feel", 100, 100 },
            new object[] { "Suspension Impacts", 100, 100 },
            new object[] { "Suspension Vibrations", 100, 100 },
            new object[] { "TC", 0, 100 },
            new object[] { "Tyre Scrub", 100, 60 },
        };

        /// <summary>
        /// Same row layout as FrontRearEffects. Build unboxes the levels with an int cast, so each
        /// level must be an int literal; a value such as 60.0 would box a double and make the cast
        /// throw InvalidCastException.
        /// </summary>
        private static readonly object[][] PedalBackrestEffects =
        {
            new object[] { "ABS/Lock", 100, 0 },
            new object[] { "Brake Feel", 100, 0 },
            new object[] { "Clutch Engagement", 100, 60 },
            new object[] { "Drivetrain", 0, 100 },
            new object[] { "Engine", 40, 100 },
            new object[] { "Gearbox - Shifts", 0, 100 },
            new object[] { "Road Feel", 60, 100 },
            new object[] { "Suspension Impacts", 40, 100 },
            new object[] { "Tyre Scrub", 60, 40 },
        };

        public static string GetFrontRearTemplate()
        {
            return Build("EVLEREN front/rear starter", FrontRearEffects);
        }

        public static string GetPedalBackrestTemplate()
        {
            return Build("EVLEREN pedal/backrest starter", PedalBackrestEffects);
        }

        /// <summary>
        /// Walks effects in table order and writes one object per effect, holding one MapsStore per
        /// spatialization. Every effect therefore carries all nine spatialization keys, with zeroed
        /// sides disabled rather than left out.
        /// </summary>
        private static string Build(string name, object[][] effects)
        {
            var sb = new StringBuilder();
            sb.AppendLine("{");
            sb.AppendLine("  \"ChannelSettings\": {");
            sb.AppendLine("    \"Name\": \"" + name + "\",");
            sb.AppendLine("    \"InstanceId\": \"00000000-0000-0000-0000-000000000000\",");
            sb.AppendLine("    \"IsEnabled\": true,");
            sb.AppendLine("    \"AudioMode\": 3,");
            sb.AppendLine("    \"OutputId\": \"\",");
            sb.AppendLine("    \"EffectToChannelsMapStore\": {");
            for (int i = 0; i < effects.Length; i++)
            {
                int front = (int)effects[i][1];
                int rear = (int)effects[i][2];
                sb.AppendLine("      \"" + effects[i][0] + "\": {");
                for (int s = 0; s < Spatializations.Length; s++)
                {
                    string spatialization = Spatializations[s];
                    // A spatialization outside a side gets level 0 for that side, which Entry
                    // writes as a disabled entry.
                    bool frontSide = spatialization == "All" || spatialization.StartsWith("Front") || spatialization == "Left" || spatialization == "Right";
                    bool rearSide = spatialization == "All" || spatialization.StartsWith("Rear") || spatialization == "Left" || spatialization == "Right";
                    // Engine in FrontRearEffects has front 60 and rear 100. For "Front" this gives
                    // "0;1;60|1;0;100". For "Rear" it gives "0;0;100|1;1;100".
                    string mapsStore = Entry(0, frontSide ? front : 0) + "|" + Entry(1, rearSide ? rear : 0);
                    sb.Append("        \"" + spatialization + "\": { \"MapsStore\": \"" + mapsStore + "\" }");
                    // Every item except the last gets a trailing comma so the hand-written JSON
                    // stays valid. The same rule is applied to effects below.
                    sb.AppendLine(s == Spatializations.Length - 1 ? string.Empty : ",");
                }

                sb.Append("      }");
                sb.AppendLine(i == effects.Length - 1 ? string.Empty : ",");
            }

            sb.AppendLine("    }");
            sb.AppendLine("  }");
            sb.AppendLine("}");
            return sb.ToString();
        }

        /// <summary>
        /// Produces "index;enabled;level". A positive level gives "1" and that level, for example
        /// Entry(0, 80) is "0;1;80". Zero or a negative level gives "0" with a placeholder level of
        /// 100, for example Entry(1, 0) is "1;0;100".
        /// </summary>
        private static string Entry(int index, int level)
        {
            return index + ";" + (level > 0 ? "1" : "0") + ";" + (level > 0 ? level : 100);
        }
    }
}
