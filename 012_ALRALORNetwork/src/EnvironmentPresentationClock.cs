using System;

namespace ALRALOR.Network
{
    /// <summary>
    /// Presentation time of the environment (fields, sky) as a world tick plus a fraction in
    /// [0, 1). The target is the last applied snapshot tick advanced by that snapshot's age; the
    /// clock runs on the monotonic time between samples, eases toward the target and never goes
    /// back. A resume (or the first sample) re-anchors it on the target.
    /// </summary>
    public sealed class EnvironmentPresentationClock
    {
        public const ulong MaxTick = 0xFFFF_FFFF_FFFEul;
        // Farther than this from the target (in steps) the clock jumps instead of easing.
        private const double SnapSteps = 3d;
        // Share of the remaining error closed per sample.
        private const double Correction = 0.1d;

        private bool anchored;
        private ulong lastTick;
        private double lastFraction;
        private double lastMonotonicSeconds;

        public void Sample(ulong sourceTick, double stepDurationSeconds, double ageSeconds,
            double monotonicSeconds, out ulong tick, out double fraction, bool resume)
        {
            if (sourceTick > MaxTick) throw new ArgumentOutOfRangeException(nameof(sourceTick));
            double step = double.IsNaN(stepDurationSeconds) || double.IsInfinity(stepDurationSeconds) ||
                          stepDurationSeconds <= 0d ? 0d : stepDurationSeconds;
            double age = double.IsNaN(ageSeconds) || double.IsInfinity(ageSeconds) ? 0d : Math.Max(0d, ageSeconds);
            // Positions are in steps relative to sourceTick.
            double target = step > 0d ? age / step : 0d;
            double position;
            if (!anchored || resume || step <= 0d)
            {
                position = target;
            }
            else
            {
                double elapsed = Math.Max(0d, monotonicSeconds - lastMonotonicSeconds);
                double last = (lastTick >= sourceTick
                        ? (double)(lastTick - sourceTick)
                        : -(double)(sourceTick - lastTick)) + lastFraction;
                double predicted = last + elapsed / step;
                position = Math.Abs(target - predicted) > SnapSteps
                    ? target
                    : predicted + (target - predicted) * Correction;
                // Monotone unless re-anchored by a resume.
                if (position < last) position = last;
            }
            if (position < 0d && sourceTick == 0) position = 0d;

            double whole = Math.Floor(position);
            long offset = (long)whole;
            ulong value = offset >= 0
                ? (MaxTick - sourceTick < (ulong)offset ? MaxTick : sourceTick + (ulong)offset)
                : ((ulong)(-offset) > sourceTick ? 0ul : sourceTick - (ulong)(-offset));
            double rest = value == MaxTick ? 0d : position - whole;
            if (rest < 0d || rest >= 1d || double.IsNaN(rest)) rest = 0d;

            tick = value;
            fraction = rest;
            anchored = true;
            lastTick = value;
            lastFraction = rest;
            lastMonotonicSeconds = monotonicSeconds;
        }

        public void Reset()
        {
            anchored = false;
            lastTick = 0;
            lastFraction = 0d;
            lastMonotonicSeconds = 0d;
        }
    }
}
