/*
 * Turns one powertrain sample per call into a PowertrainClutchFrame of normalized values and
 * confidence weights. RPM and clutch are cleaned to [0,1] and compared with the values kept from
 * the previous call. From that comparison it derives clutch press, release and motion, gear change
 * and direction, and an estimated slip when none is reported. The last-value fields are shared
 * between calls, so samples must arrive in order from one source. Reset clears them so the next
 * call starts with no deltas.
 */
using EVLEREN.Core.Math;
using EVLEREN.Core.Models;

namespace EVLEREN.Core.Codec
{
    public sealed class PowertrainClutchNormalizer
    {
        private bool _initialized;
        private double _lastClutch;
        private double _lastRpmNorm;
        private int _lastGear;

        public PowertrainClutchFrame Normalize(in PowertrainInputs input)
        {
            var rpmNorm = CodecMath.Clamp01(Safe(input.RpmNorm));
            var clutch = CodecMath.Clamp01(Safe(input.Clutch));
            var gear = input.Gear;

            // Seeding from the current sample makes every delta zero on the first call after
            // construction or Reset.
            if (!_initialized)
            {
                _lastClutch = clutch;
                _lastRpmNorm = rpmNorm;
                _lastGear = gear;
                _initialized = true;
            }

            var clutchDelta = clutch - _lastClutch;
            var rpmDelta = rpmNorm - _lastRpmNorm;
            var gearChanged = gear != _lastGear;

            // A change of 0.005 per call gives 0.4, and 0.0125 or more saturates at 1. Press keeps
            // only rises, release only falls, and motion both.
            var clutchPress = CodecMath.Clamp01(System.Math.Max(0, clutchDelta) * 80.0);
            var clutchRelease = CodecMath.Clamp01(System.Math.Max(0, -clutchDelta) * 80.0);
            var clutchMotion = CodecMath.Clamp01(System.Math.Abs(clutchDelta) * 80.0);

            // 1.0 when flagged known, 0.75 for an unflagged nonzero gear, and 0.35 for an
            // unflagged gear 0.
            var gearKnown = input.GearKnown ? 1.0 : gear != 0 ? 0.75 : 0.35;
            var gearDirection = 0.0;
            if (gearChanged)
            {
                if (gear > _lastGear)
                {
                    gearDirection = 1.0;
                }
                else if (gear < _lastGear)
                {
                    gearDirection = -1.0;
                }
            }

            var clutchSlip = 0.0;
            var clutchSlipConfidence = 0.0;
            if (input.ClutchSlipKnown)
            {
                clutchSlip = NormalizeLevel(input.ClutchSlipLevel);
                clutchSlipConfidence = 0.85;
            }
            else
            {
                // engagedMid peaks at 1 for clutch 0.5 and is 0 at 0 or 1. Example: clutch 0.5 and
                // an RPM change of 0.01 give rpmMotion 0.55, slip 0.3025 and confidence 0.28.
                var engagedMid = 1.0 - System.Math.Abs((2.0 * clutch) - 1.0);
                var rpmMotion = CodecMath.Clamp01(System.Math.Abs(rpmDelta) * 55.0);
                clutchSlip = CodecMath.Clamp01((engagedMid * rpmMotion) * 0.55);
                clutchSlipConfidence = clutchSlip > 0.001 ? 0.28 : 0.0;
            }

            var clutchOverheated = input.ClutchOverheatedKnown ? NormalizeLevel(input.ClutchOverheatedLevel) : 0.0;
            var rpmConfidence = input.RpmKnown ? 0.9 : rpmNorm > 0.02 ? 0.55 : 0.0;
            var clutchConfidence = input.ClutchKnown ? 0.9 : clutchMotion > 0.001 || clutch > 0.001 ? 0.45 : 0.0;
            var drivetrainTransition = CodecMath.Clamp01((clutchMotion * 0.55) + (gearChanged ? 0.45 : 0.0) + (clutchSlip * 0.35));
            // The weights add to 1.0. With all four sources known the result is 0.27 + 0.315 + 0.2
            // + 0.1275 = 0.9125.
            var sourceConfidence = CodecMath.Clamp01((rpmConfidence * 0.30) + (clutchConfidence * 0.35) + (gearKnown * 0.20) + (clutchSlipConfidence * 0.15));

            // Stored only after the deltas, so each call compares with the previous sample.
            _lastClutch = clutch;
            _lastRpmNorm = rpmNorm;
            _lastGear = gear;

            return new PowertrainClutchFrame
            {
                RpmNorm = rpmNorm,
                RpmConfidence = rpmConfidence,
                Clutch = clutch,
                ClutchConfidence = clutchConfidence,
                ClutchMotion = clutchMotion,
                ClutchPress = clutchPress,
                ClutchRelease = clutchRelease,
                Gear = gear,
                GearKnown = gearKnown,
                GearChanged = gearChanged ? 1.0 : 0.0,
                GearDirection = gearDirection,
                ClutchSlip = clutchSlip,
                ClutchSlipConfidence = clutchSlipConfidence,
                ClutchOverheated = clutchOverheated,
                ClutchOverheatedKnown = input.ClutchOverheatedKnown ? 1.0 : 0.0,
                DrivetrainTransition = drivetrainTransition,
                SourceConfidence = sourceConfidence
            };
        }

        public void Reset()
        {
            _initialized = false;
            _lastClutch = 0.0;
            _lastRpmNorm = 0.0;
            _lastGear = 0;
        }

        /// <summary>
        /// Picks the scale by magnitude after taking the absolute value. Up to 1.5 the value is
        /// clamped as is, up to 150 it is divided by 100 (75 gives 0.75), up to 1500 it is divided
        /// by 1000, and larger values give 1.
        /// </summary>
        private static double NormalizeLevel(double value)
        {
            value = System.Math.Abs(Safe(value));
            if (value <= 1.5)
            {
                return CodecMath.Clamp01(value);
            }

            if (value <= 150.0)
            {
                return CodecMath.Clamp01(value / 100.0);
            }

            if (value <= 1500.0)
            {
                return CodecMath.Clamp01(value / 1000.0);
            }

            return 1.0;
        }

        /// <summary>
        /// NaN and infinities become 0 before any clamping.
        /// </summary>
        private static double Safe(double value)
        {
            return double.IsNaN(value) || double.IsInfinity(value) ? 0.0 : value;
        }
    }
}
