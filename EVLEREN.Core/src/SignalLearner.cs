using System;

namespace EVLEREN.Core
{
    /// <summary>
    /// Stateful signal normaliser with a learned level and a learned delta.
    /// Uses MathUtil.Clamp01 and MathUtil.Smooth internally.
    /// </summary>
    public struct SignalLearner
    {
        /// <summary>
        /// Zero-initialised when default-constructed, so a learner used without Reset starts from a
        /// base of 0.
        /// </summary>
        private double _base;
        /// <summary>
        /// _min starts at the initial value rather than 0, and deltas are never negative. For a
        /// positive initial value, _min drops to the first delta on the first call.
        /// </summary>
        private double _min;
        private double _max;
        private double _rangeTracker;
        private double _prev;

        /// <summary>Initialise (or reset) the learner to a neutral state.</summary>
        public void Reset(double initial = 0.0)
        {
            _base = initial;
            _min = initial;
            _max = 0.0;
            _rangeTracker = 0.0;
            _prev = initial;
        }

        /// <summary>
        /// Slowly tracks the resting-level baseline. Call once per frame before GetNorm.
        /// </summary>
        public void UpdateBase(double value, double alpha)
        {
            _base = MathUtil.Smooth(_base, value, alpha);
        }

        /// <summary>Current resting-level baseline.</summary>
        public double Base { get { return _base; } }

        /// <summary>
        /// Returns a 0..1 normalised value above the baseline.
        /// floor prevents range collapse on perfectly still signals.
        /// </summary>
        public double GetNorm(double value, double floor = 0.00001, double rangeAlpha = 0.02)
        {
            double delta = System.Math.Max(0.0, value - _base);

            if (delta < _min) _min = delta;
            if (delta > _max) _max = delta;

            double currentRange = System.Math.Max(floor, _max - _min);
            // Range is smoothed so a single spike widens the divisor gradually; _min and _max
            // themselves never contract, so the range only grows until Reset.
            _rangeTracker = MathUtil.Smooth(_rangeTracker, currentRange, rangeAlpha);
            double stableRange = System.Math.Max(floor, _rangeTracker);

            return MathUtil.Clamp01(delta / stableRange);
        }

        /// <summary>
        /// Returns a 0..1 normalised value of the frame-to-frame change in value.
        /// Shares the min / max / tracker state with GetNorm.
        /// </summary>
        public double GetDeltaNorm(double value, double floor = 0.00001, double rangeAlpha = 0.03)
        {
            // Because _min and _max are shared with GetNorm, mixing both calls on one instance
            // blends level and change extremes into one range.
            double delta = System.Math.Abs(value - _prev);
            _prev = value;

            if (delta < _min) _min = delta;
            if (delta > _max) _max = delta;

            double currentRange = System.Math.Max(floor, _max - _min);
            _rangeTracker = MathUtil.Smooth(_rangeTracker, currentRange, rangeAlpha);
            double stableRange = System.Math.Max(floor, _rangeTracker);

            return MathUtil.Clamp01(delta / stableRange);
        }
    }
}
