using UnityEngine;

namespace ALRALOR.Input
{
    /// <summary>
    /// Чистый жест orbit-drag (план §14.2.8, v3.1).
    ///
    /// Жизненный цикл: <see cref="Begin"/> → (опционально <see cref="Pause"/>/<see cref="Resume"/>) × <see cref="Move"/> → <see cref="End"/>.
    /// Между <see cref="Begin"/> и порогом <see cref="Dragging"/> == false.
    /// </summary>
    public sealed class TouchCameraOrbitGesture
    {
        private readonly float threshold;
        private readonly float yawSpeed;
        private readonly float pitchSpeed;

        private Vector2 last;
        private Vector2 pending;

        public TouchCameraOrbitGesture(float threshold, float yawSpeed, float pitchSpeed)
        {
            this.threshold = threshold;
            this.yawSpeed = yawSpeed;
            this.pitchSpeed = pitchSpeed;
        }

        /// <summary>Жест открыт <see cref="Begin"/>-ом. <see cref="End"/> закрывает.</summary>
        public bool Active { get; private set; }

        /// <summary>True, когда порог пройден (<c>|position − Anchor| ≥ threshold</c>).</summary>
        public bool Dragging { get; private set; }

        /// <summary>Позиция пальца в момент <see cref="Begin"/> и точка отсчета порога.</summary>
        public Vector2 Anchor { get; private set; }

        /// <summary>Начать жест в <paramref name="position"/>. Non-finite позиция игнорируется.</summary>
        public void Begin(Vector2 position)
        {
            if (!Finite(position)) return;
            Active = true;
            Dragging = false;
            Paused = false;
            Anchor = position;
            last = position;
            pending = Vector2.zero;
        }

        /// <summary>Жест приостановлен: позиции не накапливаются до <see cref="Resume"/>.</summary>
        public bool Paused { get; private set; }

        /// <summary>Приостановить — только активный жест, и накопленное приращение сбрасывается.</summary>
        public void Pause()
        {
            if (!Active) return;
            Paused = true;
            pending = Vector2.zero;
        }

        /// <summary>
        /// Возобновить. Якоря пересобираются по <paramref name="position"/>:
        /// перемещение за время паузы не даёт рывка.
        /// </summary>
        public void Resume(Vector2 position)
        {
            // Resume works only after Pause on an open gesture. Resetting the anchor means the
            // threshold must be crossed again before look input resumes.
            if (!Active || !Paused || !Finite(position)) return;
            Paused = false;
            Anchor = position;
            last = position;
            pending = Vector2.zero;
        }

        /// <summary>
        /// Записать позицию. По достижении порога начинается накопление;
        /// до порога позиции молча игнорируются. Non-finite <paramref name="position"/> игнорируется.
        /// Позиции игнорируются, когда жест не открыт или приостановлен.
        /// </summary>
        public void Move(Vector2 position)
        {
            if (!Active || Paused || !Finite(position)) return;

            if (!Dragging)
            {
                // The threshold is measured from the anchor, not from the previous sample. Once it
                // is crossed, last is set to the current position so the distance moved to reach
                // the threshold is not emitted as a jump.
                if ((position - Anchor).magnitude < threshold) return;
                Dragging = true;
                last = position;
                return;
            }

            // Deltas accumulate until ConsumeLook, so several Move calls per frame add up.
            pending += position - last;
            last = position;
        }

        /// <summary>
        /// Снять накопленную дельту после <see cref="Move"/>, умноженную на скорости;
        /// ось Y инвертируется.
        /// </summary>
        public Vector2 ConsumeLook()
        {
            Vector2 p = pending;
            pending = Vector2.zero;
            // Screen Y grows upward, so dragging up gives a negative pitch.
            return new Vector2(p.x * yawSpeed, -p.y * pitchSpeed);
        }

        /// <summary>Закрыть жест, сбросить все состояния.</summary>
        public void End()
        {
            Active = false;
            Dragging = false;
            Paused = false;
            pending = Vector2.zero;
        }

        private static bool Finite(Vector2 v)
            => !float.IsNaN(v.x) && !float.IsInfinity(v.x) && !float.IsNaN(v.y) && !float.IsInfinity(v.y);
    }
}
