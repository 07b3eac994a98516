using System.Collections.Generic;

namespace ALRALOR.Tuner
{
    /// <summary>
    /// Перемешанный плэйлист с anti-repeat окном: следующий случайный трек НЕ равен текущему
    /// и не попадает в последние Window — одна и та же музыка не повторяется, пока не прозвучат
    /// остальные. Перебор — без отказов и перезапусков.
    /// </summary>
    public sealed class TrackRotation
    {
        public TrackRotation(int trackCount, IRandomSource rng)
            : this(trackCount, DefaultWindow, rng)
        {
        }

        public TrackRotation(int trackCount, int antiRepeatWindow, IRandomSource rng)
        {
            count = trackCount < 0 ? 0 : trackCount;
            this.rng = rng;

            // Окно не должно съедать весь пул — иначе кандидатов не останется (пул 1 — крутить нечего).
            int max = count > 0 ? count - 1 : 0;
            window = antiRepeatWindow < 0 ? 0 : antiRepeatWindow;
            if (window > max)
            {
                window = max;
            }

            Current = -1;
        }

        /// <summary>Предел анти-повтора по умолчанию.</summary>
        public const int DefaultWindow = 8;

        /// <summary>Текущий трек (индекс в пуле); -1 — пул пуст.</summary>
        public int Current { get; private set; }

        /// <summary>Предел неповтора (после вытеснения — до Window+1 треков).</summary>
        public int Window => window;

        public int Next()
        {
            if (count <= 0)
            {
                Current = -1;
                return -1;
            }

            // A single track repeats itself and never touches the queue or rng.
            if (count == 1)
            {
                Current = 0;
                return 0;
            }

            // recent never exceeds window, which is below count, so candidates is at least 1;
            // rng.Range is expected to return values in [0, candidates).
            int candidates = count - recent.Count; // последние Window исключены
            int ordinal = rng.Range(candidates);
            int track = MapAllowedIndex(ordinal);
            // The queue may briefly hold window+1 entries before the trim, which is why the Window
            // summary speaks of Window+1.
            recent.Enqueue(track);
            // A window of 0 empties the queue at once, so any track, including the current one,
            // may repeat.
            if (recent.Count > window)
            {
                recent.Dequeue();
            }

            Current = track;
            return track;
        }

        private int MapAllowedIndex(int allowedOrdinal)
        {
            int passed = 0;
            // Linear scan mapping the n-th non-recent index; Contains is also linear, so cost
            // grows with count times window.
            for (int i = 0; i < count; i++)
            {
                if (recent.Contains(i))
                {
                    continue; // недавний (в т.ч. текущий) — не в кандидаты
                }

                if (passed == allowedOrdinal)
                {
                    return i;
                }

                passed++;
            }

            // Недостижимо при корректных входах (ordinal из [0, count-recent)) — подстраховка.
            return count - 1;
        }

        private readonly int count;
        private readonly int window;
        private readonly IRandomSource rng;
        private readonly Queue<int> recent = new Queue<int>();
    }
}
