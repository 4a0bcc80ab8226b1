/*
 * Two behaviour-free data holders for the older codec path. The first carries one frame of vehicle
 * input: speed, rpm, pedals, steering, four wheel speeds and loads, front and rear suspension, a
 * game id and a time step. The second carries one double per output channel.
 */
namespace EVLEREN.Core.Legacy
{
    public sealed class LegacyTelemetryFrame
    {
        public double SpeedKmh { get; set; }
        public double Rpm { get; set; }
        public double Throttle { get; set; }
        public double Brake { get; set; }
        public double Handbrake { get; set; }
        public double Clutch { get; set; }
        public double Steer { get; set; }
        public double WheelSpeedFL { get; set; }
        public double WheelSpeedFR { get; set; }
        public double WheelSpeedRL { get; set; }
        public double WheelSpeedRR { get; set; }
        public double LoadFL { get; set; }
        public double LoadFR { get; set; }
        public double LoadRL { get; set; }
        public double LoadRR { get; set; }
        public double SuspFront { get; set; }
        public double SuspRear { get; set; }
        /// <summary>
        /// Starts as an empty string, so a new frame never holds a null id unless a caller assigns
        /// one.
        /// </summary>
        public string GameId { get; set; } = "";
        public double Dt { get; set; } = 0.016;
    }

    /// <summary>
    /// Every channel starts at 0.0, so a new frame carries no output until a caller sets each
    /// channel.
    /// </summary>
    public sealed class LegacyCodecFrame
    {
        public double EngineTyres { get; set; }
        public double BrakeFeel { get; set; }
        public double AbsLock { get; set; }
        public double Tc { get; set; }
        public double RoadFront { get; set; }
        public double RoadRear { get; set; }
        public double ScrubFront { get; set; }
        public double ScrubRear { get; set; }
        public double SuspVibFront { get; set; }
        public double SuspVibRear { get; set; }
        public double SuspImpactFront { get; set; }
        public double SuspImpactRear { get; set; }
        public double Engine { get; set; }
        public double Drivetrain { get; set; }
        public double Shift { get; set; }
        public double ClutchFree { get; set; }
    }
}
