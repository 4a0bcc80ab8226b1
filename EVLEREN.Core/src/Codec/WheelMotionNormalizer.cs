using EVLEREN.Core.Models;

namespace EVLEREN.Core.Codec
{
    /// <summary>
    /// Turns the per-wheel speeds (km/h) into axle speeds and a front/rear wheel lag in 0..1: how far
    /// the axle turns slower than the car, 0 rolling freely and 1 fully stopped. Angular speeds carry
    /// no unit and are not used here.
    /// </summary>
    public sealed class WheelMotionNormalizer
    {
        private bool _wheelSpeedsSeen;

        /// <summary>
        /// Source codes: 1 both wheels of the axle turn, 2 one or both stand still while another
        /// wheel of the car turns, 0 no wheel speed at all. Lag is only available with wheel speeds
        /// and with the car above 1 km/h.
        /// </summary>
        public WheelMotionFrame Normalize(in TelemetryFrame t)
        {
            double speed = TyreStackEngine.SanitiseWheelSpeedKmh(t.SpeedKmh);
            var frame = new WheelMotionFrame
            {
                WheelSpeedFLKmh = TyreStackEngine.SanitiseWheelSpeedKmh(t.WheelSpeedFLKmh),
                WheelSpeedFRKmh = TyreStackEngine.SanitiseWheelSpeedKmh(t.WheelSpeedFRKmh),
                WheelSpeedRLKmh = TyreStackEngine.SanitiseWheelSpeedKmh(t.WheelSpeedRLKmh),
                WheelSpeedRRKmh = TyreStackEngine.SanitiseWheelSpeedKmh(t.WheelSpeedRRKmh),
            };

            // Wheel speeds count as reported once any wheel turns; from then on a wheel at 0 is a
            // stopped wheel, not a missing one, until the car comes to a standstill.
            if (speed <= 1.0)
                _wheelSpeedsSeen = false;
            _wheelSpeedsSeen |= frame.WheelSpeedFLKmh > 0.1 || frame.WheelSpeedFRKmh > 0.1
                || frame.WheelSpeedRLKmh > 0.1 || frame.WheelSpeedRRKmh > 0.1;
            bool reported = _wheelSpeedsSeen;
            frame.FrontSourceKind = SourceKind(reported, frame.WheelSpeedFLKmh, frame.WheelSpeedFRKmh);
            frame.RearSourceKind = SourceKind(reported, frame.WheelSpeedRLKmh, frame.WheelSpeedRRKmh);
            // The slower wheel sets the axle speed, so a lock on one side counts.
            frame.FrontAxleSpeedKmh = System.Math.Min(frame.WheelSpeedFLKmh, frame.WheelSpeedFRKmh);
            frame.RearAxleSpeedKmh = System.Math.Min(frame.WheelSpeedRLKmh, frame.WheelSpeedRRKmh);

            frame.FrontAvailable = reported && speed > 1.0;
            frame.RearAvailable = reported && speed > 1.0;
            frame.FrontWheelLag = frame.FrontAvailable ? Lag(frame.FrontAxleSpeedKmh, speed) : 0.0;
            frame.RearWheelLag = frame.RearAvailable ? Lag(frame.RearAxleSpeedKmh, speed) : 0.0;
            frame.FrontConfidence = frame.FrontAvailable ? Confidence(frame.FrontSourceKind) : 0.0;
            frame.RearConfidence = frame.RearAvailable ? Confidence(frame.RearSourceKind) : 0.0;
            return frame;
        }

        private static int SourceKind(bool reported, double aKmh, double bKmh)
        {
            if (!reported)
                return 0;
            return aKmh > 0.1 && bKmh > 0.1 ? 1 : 2;
        }

        /// <summary>
        /// Below 5 km/h the car speed is held at 5 so a crawl does not read as a lock.
        /// </summary>
        private static double Lag(double axleKmh, double carKmh)
        {
            return MathUtil.Clamp01((carKmh - axleKmh) / System.Math.Max(carKmh, 5.0));
        }

        private static double Confidence(int sourceKind)
        {
            return sourceKind == 1 ? 1.0 : 0.6;
        }
    }
}
