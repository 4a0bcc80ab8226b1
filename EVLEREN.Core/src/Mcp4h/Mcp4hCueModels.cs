/*
 * Defines the data shapes of an MCP4H cue envelope and its nested behavior, attention, merge,
 * modality, provenance and data parts. Constructors fill in defaults so a new envelope has no null
 * nested objects and already carries protocol, version, domain, modality and source values.
 * Mcp4hCueMapper.AddCue then overwrites most of these fields for each cue.
 */
namespace EVLEREN.Core.Mcp4h
{
    public sealed class Mcp4hCueEnvelope
    {
        public string Protocol { get; set; }
        public string Version { get; set; }
        public string CueId { get; set; }
        public string Domain { get; set; }
        public string Source { get; set; }
        public string Lane { get; set; }
        public string Target { get; set; }
        public string Modality { get; set; }
        public string Intent { get; set; }
        public double Value { get; set; }
        public double Severity { get; set; }
        public double Confidence { get; set; }
        public int Priority { get; set; }
        public long TimestampUnixMs { get; set; }

        public Mcp4hCueBehavior Behavior { get; set; }
        public string Type { get; set; }
        public string Label { get; set; }
        public string SeverityLevel { get; set; }
        public Mcp4hCueAttention Attention { get; set; }
        public Mcp4hCueModalities Modalities { get; set; }
        public Mcp4hCueProvenance Provenance { get; set; }
        public Mcp4hCueData Data { get; set; }

        /// <summary>
        /// These defaults cover the fields AddCue never sets, namely Protocol, Version, Domain and
        /// Modality; AddCue always replaces SeverityLevel "info" and the nested objects.
        /// </summary>
        public Mcp4hCueEnvelope()
        {
            Protocol = "MCP4H";
            Version = "mcp4h/0.1.1";
            Domain = "sim_haptics";
            Modality = "haptic";
            Source = "evleren.core";
            Confidence = 1.0;
            SeverityLevel = "info";
            Behavior = new Mcp4hCueBehavior();
            Attention = new Mcp4hCueAttention();
            Modalities = Mcp4hCueModalities.HapticOnly();
            Provenance = new Mcp4hCueProvenance();
            Data = new Mcp4hCueData();
        }
    }

    public sealed class Mcp4hCueBehavior
    {
        public int CooldownMs { get; set; }
        public int DedupeWindowMs { get; set; }
        public string MergeStrategy { get; set; }
        public bool AllowEscalation { get; set; }
        public string QuietPolicy { get; set; }

        /// <summary>
        /// The defaults keep the dedupe window at twice the cooldown, the same 2x rule AddCue
        /// applies.
        /// </summary>
        public Mcp4hCueBehavior()
        {
            CooldownMs = 40;
            DedupeWindowMs = 80;
            MergeStrategy = "max";
            AllowEscalation = true;
            QuietPolicy = "respect_user";
        }
    }

    public sealed class Mcp4hCueAttention
    {
        public int CooldownMs { get; set; }
        public int DedupeWindowMs { get; set; }
        public Mcp4hCueMerge Merge { get; set; }

        public Mcp4hCueAttention()
        {
            CooldownMs = 40;
            DedupeWindowMs = 80;
            Merge = new Mcp4hCueMerge();
        }
    }

    public sealed class Mcp4hCueMerge
    {
        public string Key { get; set; }
        public string Strategy { get; set; }
        public int WindowMs { get; set; }

        public Mcp4hCueMerge()
        {
            // Every envelope left at this default shares the same single merge key; AddCue
            // replaces it with lane.target.
            Key = "evleren.global";
            Strategy = "max";
            WindowMs = 80;
        }
    }

    public sealed class Mcp4hCueModalities
    {
        public string[] Preferred { get; set; }
        public string[] Allowed { get; set; }
        public Mcp4hCueModalityParams Params { get; set; }

        /// <summary>
        /// Creates new arrays and params on each call, so no two envelopes share a Params object
        /// and AddCue can write haptic and text fields in place.
        /// </summary>
        public static Mcp4hCueModalities HapticOnly()
        {
            return new Mcp4hCueModalities
            {
                Preferred = new[] { "haptic" },
                Allowed = new[] { "haptic" },
                Params = new Mcp4hCueModalityParams()
            };
        }
    }

    public sealed class Mcp4hCueModalityParams
    {
        public Mcp4hHapticParams Haptic { get; set; }
        public Mcp4hTextParams Text { get; set; }

        public Mcp4hCueModalityParams()
        {
            Haptic = new Mcp4hHapticParams();
            Text = new Mcp4hTextParams();
        }
    }

    /// <summary>
    /// Has no constructor, so Pattern and Channel start as null and Intensity and DurationMs as 0
    /// until AddCue fills them.
    /// </summary>
    public sealed class Mcp4hHapticParams
    {
        public string Pattern { get; set; }
        public double Intensity { get; set; }
        public int DurationMs { get; set; }
        public string Channel { get; set; }
    }

    public sealed class Mcp4hTextParams
    {
        public string Short { get; set; }
        public string Long { get; set; }
        public string Style { get; set; }
    }

    public sealed class Mcp4hCueProvenance
    {
        public string Source { get; set; }
        public string Model { get; set; }
        public string TraceId { get; set; }

        /// <summary>
        /// TraceId starts as null; AddCue sets it to the cue id.
        /// </summary>
        public Mcp4hCueProvenance()
        {
            Source = "evleren.core";
            Model = "EVLEREN.Core";
        }
    }

    /// <summary>
    /// Repeats lane, target, intent, value and severity from the envelope; each field stays null or
    /// 0 unless set.
    /// </summary>
    public sealed class Mcp4hCueData
    {
        public string Domain { get; set; }
        public string Lane { get; set; }
        public string Target { get; set; }
        public string Intent { get; set; }
        public double Value { get; set; }
        public double Severity { get; set; }
    }
}
