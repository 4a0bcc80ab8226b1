// Stand-in for the host program's game data (GameReaderCommon): only the fields that the EVLEREN
// plugin reads. The host fills them for every telemetry frame.
namespace GameReaderCommon
{
    public class GameData
    {
        public bool GameRunning { get; set; }

        public StatusData NewData { get; set; }
    }

    public class StatusData
    {
        public double MaxRpm { get; set; }

        public double SpeedKmh { get; set; }

        public double Throttle { get; set; }

        public double Brake { get; set; }

        public double TyreTemperatureFrontLeft { get; set; }

        public double TyreTemperatureFrontRight { get; set; }

        public double TyreTemperatureRearLeft { get; set; }

        public double TyreTemperatureRearRight { get; set; }

        public string Gear { get; set; }
    }
}
