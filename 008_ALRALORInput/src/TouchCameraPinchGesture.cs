using UnityEngine;

namespace ALRALOR.Input
{
    /// <summary>
    /// Чистый жест pinch-zoom (план §14.2.8, v3.1).
    ///
    /// Переход «один палец → два» не приводит к скачку (гейт Pinching); дрожь двух
    /// пальцев глушится порогом от стартового расстояния.
    ///
    /// Знак: <c>distance/lastDistance − 1</c>, разведение пальцев → положительное приращение.
    /// </summary>
    public sealed class TouchCameraPinchGesture
    {
        /// <summary>Нижняя граница расстояния между пальцами — ниже жест не активируется.</summary>
        private const float MinDistance = 0.001f;

        private readonly float threshold;
        private readonly float sensitivity;

        private float startDistance;
        private float lastDistance;
        private float pending;

        public TouchCameraPinchGesture(float threshold, float sensitivity)
        {
            this.threshold = threshold;
            this.sensitivity = sensitivity;
        }

        /// <summary>Жест открыт <see cref="Begin"/>-ом. <see cref="End"/> закрывает.</summary>
        public bool Active { get; private set; }

        /// <summary>True, когда порог пройден (<c>|current − start| ≥ threshold</c>).</summary>
        public bool Pinching { get; private set; }

        /// <summary>Открыть жест. Вырожденное расстояние (≤ MinDistance) — тихий skip.</summary>
        public void Begin(Vector2 first, Vector2 second)
        {
            if (!Finite(first) || !Finite(second)) return;
            float d = (first - second).magnitude;
            // The negated comparison also rejects a NaN distance.
            if (!(d > MinDistance)) return;
            Active = true;
            Pinching = false;
            startDistance = d;
            lastDistance = d;
            pending = 0f;
        }

        /// <summary>
        /// Записать позицию двух пальцев. По достижении порога начинается накопление;
        /// до порога позиции игнорируются без побочных эффектов. Non-finite или вырожденное расстояние — игнор.
        /// </summary>
        public void Move(Vector2 first, Vector2 second)
        {
            if (!Active || !Finite(first) || !Finite(second)) return;
            float d = (first - second).magnitude;
            if (!(d > MinDistance)) return;

            if (!Pinching)
            {
                // The threshold is in absolute distance units from the start distance. Once it is
                // crossed, the baseline resets to the current distance so the approach does not
                // produce a jump.
                if (Mathf.Abs(d - startDistance) < threshold) return;
                Pinching = true;
                lastDistance = d;
                return;
            }

            // Relative ratios are summed. Going from 100 to 110 adds 0.1, and then from 110 to 121
            // adds another 0.1.
            pending += d / lastDistance - 1f;
            lastDistance = d;
        }

        /// <summary>Снять накопленное приращение pinch, умноженное на sensitivity.</summary>
        public float ConsumeZoom()
        {
            float delta = pending * sensitivity;
            pending = 0f;
            return delta;
        }

        /// <summary>Закрыть жест, сбросить все состояния.</summary>
        public void End()
        {
            Active = false;
            Pinching = false;
            pending = 0f;
        }

        private static bool Finite(Vector2 v)
            => !float.IsNaN(v.x) && !float.IsInfinity(v.x) && !float.IsNaN(v.y) && !float.IsInfinity(v.y);
    }
}
