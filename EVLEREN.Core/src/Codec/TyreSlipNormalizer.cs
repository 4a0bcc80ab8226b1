using EVLEREN.Core.Models;

namespace EVLEREN.Core.Codec
{
    /// <summary>
    /// Turns the reported tyre slip (per wheel and per axle) into a semantic slip per axle in 0..1,
    /// cross-checked against the slip that the wheel speeds prove, with the confidence and quality
    /// of the source it came from.
    /// </summary>
    public sealed class TyreSlipNormalizer
    {
        /// <summary>
        /// Source codes: 1 reported slip cross-checked with wheel speeds, 2 reported slip only, 3 wheel
        /// speeds only, 0 nothing. A reported slip that the wheel speeds do not back on a straight is
        /// suspect and is pulled toward the proven slip.
        /// </summary>
        public TyreSlipFrame Normalize(in TelemetryFrame t)
        {
            var frame = new TyreSlipFrame
            {
                SlipFL = MathUtil.Clamp01(t.SlipFL),
                SlipFR = MathUtil.Clamp01(t.SlipFR),
                SlipRL = MathUtil.Clamp01(t.SlipRL),
                SlipRR = MathUtil.Clamp01(t.SlipRR),
            };
            frame.RawFront = Max3(frame.SlipFL, frame.SlipFR, MathUtil.Clamp01(t.SlipFrontIntensity));
            frame.RawRear = Max3(frame.SlipRL, frame.SlipRR, MathUtil.Clamp01(t.SlipRearIntensity));

            double carKmh = Safe(t.SpeedKmh);
            bool wheelsKnown = carKmh >= 5.0
                && (Safe(t.WheelSpeedFLKmh) > 0.1 || Safe(t.WheelSpeedFRKmh) > 0.1
                    || Safe(t.WheelSpeedRLKmh) > 0.1 || Safe(t.WheelSpeedRRKmh) > 0.1);

            double frontProof = wheelsKnown ? System.Math.Max(WheelSlip(t.WheelSpeedFLKmh, carKmh), WheelSlip(t.WheelSpeedFRKmh, carKmh)) : 0.0;
            double rearProof = wheelsKnown ? System.Math.Max(WheelSlip(t.WheelSpeedRLKmh, carKmh), WheelSlip(t.WheelSpeedRRKmh, carKmh)) : 0.0;

            // Wheel speeds prove only longitudinal slip, so the cross-check holds only while the car
            // runs straight; in a corner a reported slip above the proof is lateral slip.
            double straight = 1.0 - MathUtil.Clamp01(System.Math.Abs(Safe(t.Steer)) / 0.08);
            Axle(frame.RawFront, frontProof, wheelsKnown, straight,
                out frame.SlipFront, out frame.FrontConfidence, out frame.FrontSourceKind,
                out frame.FrontSourceQuality, out frame.FrontSuspect);
            Axle(frame.RawRear, rearProof, wheelsKnown, straight,
                out frame.SlipRear, out frame.RearConfidence, out frame.RearSourceKind,
                out frame.RearSourceQuality, out frame.RearSuspect);
            frame.FrontProof = frontProof;
            frame.RearProof = rearProof;
            return frame;
        }

        public void WriteDebug(in TelemetryFrame t, ref CodecFrame output)
        {
            TyreSlipFrame frame = Normalize(in t);

            output.TyreSlipDebugFL = frame.SlipFL;
            output.TyreSlipDebugFR = frame.SlipFR;
            output.TyreSlipDebugRL = frame.SlipRL;
            output.TyreSlipDebugRR = frame.SlipRR;
            output.TyreSlipDebugFront = frame.SlipFront;
            output.TyreSlipDebugRear = frame.SlipRear;
            output.TyreSlipDebugFrontConfidence = frame.FrontConfidence;
            output.TyreSlipDebugRearConfidence = frame.RearConfidence;
            output.TyreSlipDebugFrontSource = frame.FrontSourceKind;
            output.TyreSlipDebugRearSource = frame.RearSourceKind;
            output.TyreSlipDebugFrontRaw = frame.RawFront;
            output.TyreSlipDebugRearRaw = frame.RawRear;
            output.TyreSlipDebugFrontSourceQuality = frame.FrontSourceQuality;
            output.TyreSlipDebugRearSourceQuality = frame.RearSourceQuality;
            output.TyreSlipDebugFrontProof = frame.FrontProof;
            output.TyreSlipDebugRearProof = frame.RearProof;
            output.TyreSlipDebugFrontSuspect = frame.FrontSuspect;
            output.TyreSlipDebugRearSuspect = frame.RearSuspect;
        }

        private static void Axle(
            double raw,
            double proof,
            bool wheelsKnown,
            double straight,
            out double slip,
            out double confidence,
            out double sourceKind,
            out double sourceQuality,
            out double suspect)
        {
            bool reported = raw > 0.0;
            suspect = 0.0;
            if (reported && wheelsKnown)
            {
                // Running straight, a reported slip more than 0.25 above the proven one becomes fully
                // suspect at 0.75.
                suspect = MathUtil.Clamp01((raw - proof - 0.25) / 0.5) * straight;
                slip = raw + (proof - raw) * suspect;
                confidence = 1.0 - 0.6 * suspect;
                sourceKind = 1.0;
                sourceQuality = confidence;
            }
            else if (reported)
            {
                slip = raw;
                confidence = 0.55;
                sourceKind = 2.0;
                sourceQuality = 0.55;
            }
            else if (wheelsKnown)
            {
                slip = proof;
                confidence = 0.7;
                sourceKind = 3.0;
                sourceQuality = 0.7;
            }
            else
            {
                slip = 0.0;
                confidence = 0.0;
                sourceKind = 0.0;
                sourceQuality = 0.0;
            }
        }

        private static double WheelSlip(double wheelKmh, double carKmh)
        {
            return MathUtil.ComputeSlipFromWheel(System.Math.Abs(Safe(wheelKmh)) / 3.6, carKmh / 3.6);
        }

        private static double Max3(double a, double b, double c) => System.Math.Max(a, System.Math.Max(b, c));

        private static double Safe(double value) => double.IsNaN(value) || double.IsInfinity(value) ? 0.0 : value;
    }
}
