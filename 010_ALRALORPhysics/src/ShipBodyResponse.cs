/*
 * Turns flight acceleration samples and yaw input into smoothed pitch and roll angles for the ship
 * body. Evaluate clears its filters whenever the mode or generation changes. It returns default
 * unless the mode is Acceleration, and it computes at most once per frame. Accelerations are
 * normalized against nominal values and then smoothed with SmoothDamp. LongitudinalFilterAdvanced
 * is raised only when time actually advanced.
 */
using System;
using UnityEngine;
using ALRALOR.Physics.Prediction;

namespace ALRALOR.Physics
{
    public sealed class ShipBodyResponseSelection
    {
        internal static readonly ShipBodyResponseSelection Player = new ShipBodyResponseSelection(
            ShipBodyResponseMode.Acceleration);
        public ShipBodyResponseMode Mode { get; private set; }
        internal long Revision { get; private set; }
        public event Action<ShipBodyResponseMode> Changed;
        internal ShipBodyResponseSelection(ShipBodyResponseMode mode) { Mode = mode; }
        internal bool TrySelectForTests(ShipBodyResponseMode mode)
        {
            // The shared Player instance and unchanged modes are rejected, and so is any mode
            // other than Current, Acceleration or Off. A successful change bumps Revision before
            // Changed fires.
            if (this == Player || mode == Mode || (mode != ShipBodyResponseMode.Current
                && mode != ShipBodyResponseMode.Acceleration && mode != ShipBodyResponseMode.Off))
                return false;
            Mode = mode; ++Revision; Changed?.Invoke(mode); return true;
        }
    }
    public readonly struct ShipBodyResponseFrame
    {
        public readonly float WingCoefficient;
        public readonly float PitchDegrees;
        public readonly float RollDegrees;
        public readonly long Calculation;
        public readonly long Step;
        internal ShipBodyResponseFrame(float wingCoefficient, float rollDegrees,
            long calculation, long step)
        {
            WingCoefficient = wingCoefficient;
            // Pitch follows the smoothed forward coefficient, so a coefficient of 0.5 gives -1.5
            // degrees.
            PitchDegrees = -3f * wingCoefficient;
            RollDegrees = rollDegrees;
            Calculation = calculation;
            Step = step;
        }
    }
    internal sealed class ShipBodyResponse
    {
        internal const float PitchLimit = 3f;
        internal const float RollLimit = 15f;
        private const float SmoothTimeS = 0.3f;
        internal static event Action<int, ShipBodyResponseFrame> LongitudinalFilterAdvanced;
        private long generation; private ShipBodyResponseMode mode;
        private int lastFrame; private bool hasFrame;
        private long calculation;
        private float forward, forwardVelocity, roll, rollVelocity;
        private ShipBodyResponseFrame result;
        public void Reset()
        { hasFrame = false; forward = forwardVelocity = roll = rollVelocity = 0f; result = default; }
        public ShipBodyResponseFrame Evaluate(int frame, double nowS,
            float deltaS, float tickIntervalS, long currentGeneration,
            FlightAccelerationSample? sample, float yaw, ShipBodyResponseMode currentMode)
        {
            if (mode != currentMode || generation != currentGeneration)
                { Reset(); mode = currentMode; generation = currentGeneration; }
            if (mode != ShipBodyResponseMode.Acceleration) return default;
            // A repeated call in the same frame returns the cached frame without advancing the
            // filters or the calculation counter.
            if (hasFrame && lastFrame == frame) return result;
            float a = 0f, lateral = 0f; long step = 0;
            // A sample counts only if it belongs to the current generation and is fresh. With a
            // 0.05 s tick, a sample completed at 10.0 s is used until just before 10.15 s.
            // Otherwise both targets stay 0, the filters decay toward rest and step is 0.
            if (sample is FlightAccelerationSample s && s.Generation == generation
                && nowS >= s.CompletedAtS && nowS < s.CompletedAtS + 3.0 * tickIntervalS)
            {
                a = Normalize(s.ForwardMps2, s.ForwardMps2 >= 0f ? s.ForwardNominalMps2 : s.ReverseNominalMps2);
                lateral = Normalize(s.RightMps2, s.RightNominalMps2);
                step = s.Step;
            }
            // Yaw 1 with lateral 1 gives 0.7 + 0.3 = 1.0, which is 15 degrees. Yaw 0.5 with
            // lateral 0 gives 0.35, which is 5.25 degrees.
            float targetRoll = RollLimit * Mathf.Clamp(0.7f * yaw + SmoothTimeS * lateral, -1f, 1f);
            lastFrame = frame; hasFrame = true;
            // A non-positive delta leaves forward and roll unchanged but still produces a new
            // calculation number.
            if (deltaS > 0f)
            {
                forward = Mathf.SmoothDamp(forward, a, ref forwardVelocity,
                    SmoothTimeS, float.PositiveInfinity, deltaS);
                roll = Mathf.SmoothDamp(roll, targetRoll, ref rollVelocity,
                    SmoothTimeS, float.PositiveInfinity, deltaS);
            }
            result = new ShipBodyResponseFrame(forward, roll, ++calculation, step);
            if (deltaS > 0f) LongitudinalFilterAdvanced?.Invoke(frame, result);
            return result;
        }
        /// <summary>
        /// A nominal of 10 turns 5 into 0.5 and clamps 30 to 1. A zero, negative or non-finite
        /// nominal yields 0.
        /// </summary>
        private static float Normalize(float measurement, float nominal) =>
            float.IsFinite(nominal) && nominal > 0f ? Mathf.Clamp(measurement / nominal, -1f, 1f) : 0f;
    }
}
