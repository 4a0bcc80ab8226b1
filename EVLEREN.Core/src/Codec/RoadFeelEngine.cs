/*
 * Turns one frame of telemetry into front and rear road-feel levels that are smoothed across
 * frames. Step cleans each input and derives speed gates from the base-tone and full-tone speeds.
 * It mixes motion, suspension, slip, tyre and surface values into a raw accent per axle and lifts
 * that to a speed-driven floor. It then boosts and reshapes the accent and blends it into the
 * caller's RoadFeelState. That state carries the previous result, so each stream needs its own
 * state, passed in frame order.
 */
using System;
using EVLEREN.Core.Math;
using EVLEREN.Core.Models;

namespace EVLEREN.Core.Codec
{
    public sealed class RoadFeelEngine
    {
        public RoadFeelOutputs Step(in RoadFeelInputs input, ref RoadFeelState state)
        {
            var speed = Clean(input.SpeedKmh);
            var baseTone = Clean(input.BaseToneSpeedKmh);
            var fullTone = Clean(input.FullToneSpeedKmh);
            if (baseTone < 0.0) baseTone = 0.0;
            // A negative base tone becomes 0, and the full tone is kept at least 1 km/h above it
            // so speedPhase has a non-empty range; base 30 and full 20 make full 31.
            if (fullTone < baseTone + 1.0) fullTone = baseTone + 1.0;

            var lowSpeedGate = CodecMath.NormalizeRange(speed, 1.0, System.Math.Max(2.0, baseTone));
            var speedPhase = CodecMath.NormalizeRange(speed, baseTone, fullTone);
            var speedBed = System.Math.Pow(speedPhase, 0.82);

            var heave = System.Math.Abs(Clean(input.MotionHeave));
            var sway = System.Math.Abs(Clean(input.MotionSway));
            var surge = System.Math.Abs(Clean(input.MotionSurge));
            var rawMotion = CodecMath.Clamp01(heave * 1.50 + sway * 1.10 + surge * 0.90);
            var suspFront = CodecMath.Clamp01(Clean(input.SuspensionVibrationFront));
            var suspRear = CodecMath.Clamp01(Clean(input.SuspensionVibrationRear));
            // The 0.38 power lifts small slip strongly before scaling to at most 0.22; a slip of
            // 0.1 already gives about 0.092.
            var slipFrontGrain = System.Math.Pow(CodecMath.Clamp01(Clean(input.SlipFrontIntensity)), 0.38) * 0.22;
            var slipRearGrain = System.Math.Pow(CodecMath.Clamp01(Clean(input.SlipRearIntensity)), 0.38) * 0.22;

            var tyreFront = 0.35 + 0.65 * CodecMath.Clamp01(Clean(input.TyreFront));
            var tyreRear = 0.35 + 0.65 * CodecMath.Clamp01(Clean(input.TyreRear));
            var surfaceLevel = CodecMath.Clamp01(CodecMath.Clamp01(Clean(input.SurfaceGrain)) * 0.70 +
                                                 CodecMath.Clamp01(Clean(input.SurfaceHarshness)) * 0.30);

            var speedShape = 0.30 + 0.70 * (0.35 * lowSpeedGate + 0.65 * speedBed);
            var rawAccentFront = (rawMotion * 0.90 + suspFront * 0.90 + slipFrontGrain) * (speedShape * tyreFront);
            var rawAccentRear = (rawMotion * 0.90 + suspRear * 0.90 + slipRearGrain) * (speedShape * tyreRear);
            var surfaceMul = 0.85 + surfaceLevel * 0.5;
            rawAccentFront *= surfaceMul;
            rawAccentRear *= surfaceMul;

            // This floor lets a moving car be felt with no motion input: at full speed phase it
            // reaches 0.80 times the gate, plus up to 0.08 from surface.
            var speedBedVisibility = lowSpeedGate * (0.06 + 0.74 * speedBed);
            speedBedVisibility += surfaceLevel * 0.08 * lowSpeedGate;
            speedBedVisibility = CodecMath.Clamp01(speedBedVisibility);

            rawAccentFront = System.Math.Max(rawAccentFront, speedBedVisibility);
            rawAccentRear = System.Math.Max(rawAccentRear, speedBedVisibility);

            // The 1.55 gain comes after the floor, so the floor is boosted too.
            rawAccentFront *= 1.55;
            rawAccentRear *= 1.55;
            rawAccentFront = CodecMath.Clamp01(rawAccentFront);
            rawAccentRear = CodecMath.Clamp01(rawAccentRear);

            var shapedAccentFront = rawAccentFront;
            var shapedAccentRear = rawAccentRear;
            // The exponent falls from 0.90 to 0.70 as surface level rises, lifting mid values
            // more; 0.25 becomes about 0.29 at 0.90.
            var shape = 0.90 - surfaceLevel * 0.20;
            if (shapedAccentFront > 0.0) shapedAccentFront = System.Math.Pow(shapedAccentFront, shape);
            if (shapedAccentRear > 0.0) shapedAccentRear = System.Math.Pow(shapedAccentRear, shape);

            var minAudibleBed = 0.045 * lowSpeedGate;
            if (speed >= baseTone && shapedAccentFront < minAudibleBed) shapedAccentFront = minAudibleBed;
            if (speed >= baseTone && shapedAccentRear < minAudibleBed) shapedAccentRear = minAudibleBed;

            // Smooth combines the stored value with the new target, so Step's result depends on
            // earlier calls with the same state.
            state.Front = CodecMath.Smooth(state.Front, shapedAccentFront, 0.45);
            state.Rear = CodecMath.Smooth(state.Rear, shapedAccentRear, 0.45);

            if (state.Front < 0.001) state.Front = 0.0;
            if (state.Rear < 0.001) state.Rear = 0.0;
            state.Front = CodecMath.Clamp01(state.Front);
            state.Rear = CodecMath.Clamp01(state.Rear);

            return new RoadFeelOutputs
            {
                Front = state.Front,
                Rear = state.Rear,
                SpeedPhase = speedPhase,
                MovementGate = lowSpeedGate,
            };
        }

        /// <summary>
        /// NaN and infinite readings become 0 so a single bad value does not enter the smoothed
        /// state.
        /// </summary>
        private static double Clean(double v)
        {
            if (double.IsNaN(v) || double.IsInfinity(v)) return 0.0;
            return v;
        }
    }
}
