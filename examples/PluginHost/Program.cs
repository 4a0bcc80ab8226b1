/*
 * Runs the EVLEREN plugin once outside a real host, for a quick look at its output. The manager is
 * seeded with the current game and an rpm before Init. Five telemetry frames then pass through
 * DataUpdate, where the car slows and switches from throttle to brake. Finally a fixed list of
 * published properties is read back and End is called. The calls keep the plugin's order: Init,
 * then the frames, then End.
 */
using System;
using EVLEREN;
using GameReaderCommon;
using SimHub.Plugins;

namespace PluginHost
{
    /// <summary>
    /// The host's part for the EVLEREN plugin: create it, start it, feed it a few telemetry frames
    /// of a running game, print some of the properties it publishes, and end it.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// These are read back only after the frames have run. A name the plugin never published
        /// reads as null and prints as an empty value.
        /// </summary>
        private static readonly string[] PrintedProperties =
        {
            "EVLEREN.System.ActiveGame",
            "EVLEREN.Engine.Throttle",
            "EVLEREN.Engine.FrontIntensity",
            "EVLEREN.BrakeFeel.FrontIntensity",
            "EVLEREN.Tyres.FL.Intensity",
            "EVLEREN.RoadFeel.FrontIntensity",
        };

        /// <summary>
        /// WPF needs a single-threaded apartment, and the plugin's assembly builds WPF controls.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            var manager = new PluginManager();
            // These values are set before Init, so the plugin can already see a game and an rpm
            // while it starts.
            manager.SetPropertyValue("DataCorePlugin.CurrentGame", "AssettoCorsa");
            manager.SetPropertyValue("DataCorePlugin.GameData.Rpms", 6500.0);

            var plugin = new EVLERENPlugin();
            plugin.Init(manager);

            // Over the five frames, speed falls 120, 110, 100, 90, 80. Frames 0 to 2 carry
            // throttle 0.8 with no brake, and frames 3 and 4 carry brake 0.9 with no throttle.
            for (int frame = 0; frame < 5; frame++)
            {
                var data = new GameData
                {
                    GameRunning = true,
                    NewData = new StatusData
                    {
                        MaxRpm = 8000,
                        SpeedKmh = 120 - frame * 10,
                        Throttle = frame < 3 ? 0.8 : 0.0,
                        Brake = frame < 3 ? 0.0 : 0.9,
                        TyreTemperatureFrontLeft = 82,
                        TyreTemperatureFrontRight = 83,
                        TyreTemperatureRearLeft = 85,
                        TyreTemperatureRearRight = 86,
                        Gear = "4",
                    },
                };
                // The frame goes by ref, matching the host's DataUpdate signature.
                plugin.DataUpdate(manager, ref data);
            }

            foreach (string name in PrintedProperties)
                Console.WriteLine(name + " = " + manager.GetPropertyValue(name));

            // End is called last, after all reads, so the printed values come from the live
            // plugin.
            plugin.End(manager);
        }
    }
}
