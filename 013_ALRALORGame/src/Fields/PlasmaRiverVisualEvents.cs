/*
 * Schedules 48 recurring visual events on an 80-unit cycle. Each slot's start and duration come
 * from a seeded integer hash, so the same slot, seed and time always give the same state. Evaluate
 * turns elapsed time into a normalized phase and shapes height, opacity and break with smoothstep
 * curves.
 */
using System;

namespace ALRALOR.Game.Fields
{
    /// <summary>Canonical event state retained as the actual R9 renderer truth.</summary>
    public readonly struct PlasmaEventState
    {
        /// <summary>
        /// Phase runs from 0 to 1 over the event's duration and holds at 1 afterwards.
        /// </summary>
        public float Phase { get; init; }
        public float Height { get; init; }
        public float Opacity { get; init; }
        public float Break { get; init; }
    }

    /// <summary>Pure canonical lifecycle schedule for visual-truth tests.</summary>
    public static class PlasmaRiverVisualEvents
    {
        public const int SlotCount = 48;
        public const double Period = 80.0;
        /// <summary>
        /// Returns a value in [0, 1) with 24-bit resolution: the hash is masked to 2^24-1 and
        /// divided by 2^24.
        /// </summary>
        public static float Random(int slot, int seed, int salt)
        {
            const uint SlotMultiplier = 747_796_405u, SaltMultiplier = 2_891_336_453u,
                HashMultiplier = 2_246_822_519u, StateWrapMask = 16_777_215u;
            const int SlotBias = 1, HighWordShift = 16, SplitMixShift = 13;
            const float StateWrapDivisor = 16_777_216f;
            // The slot is offset by 1, so slot 0 still perturbs the seed; the uint multiplications
            // wrap on overflow.
            int value = seed ^ (int)((uint)(slot + SlotBias) * SlotMultiplier)
                ^ (int)((uint)salt * SaltMultiplier);
            uint hash = ((uint)value ^ ((uint)value >> HighWordShift)) * HashMultiplier;
            return (((hash ^ (hash >> SplitMixShift)) & StateWrapMask) / StateWrapDivisor);
        }

        public static double Start(int slot, int seed)
        {
            // Start lies in [0, 80).
            return Random(slot, seed, 1) * Period;
        }

        public static double Duration(int slot, int seed)
        {
            const float DurationStart = 18f, DurationRange = 10f;
            // Duration lies in [18, 28), so it is always shorter than the period.
            return DurationStart + Random(slot, seed, 2) * DurationRange;
        }

        private static float Smooth(float a, float b, float x)
        {
            // Smoothstep with clamping; a must differ from b.
            float y = Math.Max(0f, Math.Min(1f, (x - a) / (b - a)));
            return y * y * (3f - 2f * y);
        }

        public static void ValidateTime(double time)
        {
            if (double.IsNaN(time) || double.IsInfinity(time) || time < 0d)
                throw new ArgumentException("Expected finite nonnegative explicit visual time", nameof(time));
        }

        public static PlasmaEventState Evaluate(double time, int slot, int seed)
        {
            ValidateTime(time);
            if (slot < 0 || slot >= SlotCount) throw new ArgumentOutOfRangeException(nameof(slot));
            // Adding Period before the second modulo keeps age nonnegative; time 10 and start 70
            // give (10 - 70 + 80) % 80 = 20.
            double age = (time % Period - Start(slot, seed) + Period) % Period;
            float duration = (float)Duration(slot, seed);
            // Age 20 with duration 25 gives phase 0.8.
            float phase = (float)Math.Min(1.0, age / duration);
            const float BreakStart = 0.62f;
            const float BreakEnd = 0.93f;
            const float RetractionDepth = 0.2f;
            const float RecondenseStart = 0.72f;
            // Height rises until phase 0.5, then drops by up to 20% from 0.72, ending at 0.8;
            // opacity fades in by 0.12 and reaches 0 at 1.
            return new PlasmaEventState
            {
                Phase = phase,
                Height = Smooth(0f, 0.5f, phase)
                    * (1f - RetractionDepth
                        * Smooth(RecondenseStart, 1f, phase)),
                Opacity = Smooth(0f, 0.12f, phase) * (1f - Smooth(0.7f, 1f, phase)),
                Break = Smooth(BreakStart, BreakEnd, phase),
            };
        }
    }
}
