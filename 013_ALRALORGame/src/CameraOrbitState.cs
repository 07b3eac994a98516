using UnityEngine;

namespace ALRALOR.Game
{
    /// <summary>Чистый state free-look орбиты камеры: нормализует yaw в [-180,180], clamp pitch в [min,max], возврат в chase через exp-затухание при отпускании ПКМ. Без зависимости от Time/Input — wrapper делает Time.deltaTime и читает mouse.delta.</summary>
    public sealed class CameraOrbitState
    {
        readonly float pitchMin;
        readonly float pitchMax;
        readonly float distanceMin;
        readonly float distanceMax;
        readonly float returnTau;

        const float ChaseSnapEpsilonDeg = 0.001f;
        const float FullCircleDeg = 360f;

        public float Yaw { get; private set; }
        public float Pitch { get; private set; }
        public float Distance { get; private set; }
        public bool IsOrbiting => !Mathf.Approximately(Yaw, 0f) || !Mathf.Approximately(Pitch, 0f);

        public CameraOrbitState(
            float pitchMin,
            float pitchMax,
            float distanceMin,
            float distanceMax,
            float returnTau,
            float initialDistance = 1f)
        {
            // Non-finite settings fall back to neutral values; a NaN limit would poison every
            // clamp after it.
            this.pitchMin = IsFinite(pitchMin) ? pitchMin : 0f;
            this.pitchMax = IsFinite(pitchMax) ? pitchMax : 0f;
            this.distanceMin = IsFinite(distanceMin) ? distanceMin : 1f;
            this.distanceMax = IsFinite(distanceMax) ? distanceMax : 1f;
            this.returnTau = IsFinite(returnTau) ? Mathf.Max(0.0001f, returnTau) : 0.0001f;
            Yaw = 0f;
            Pitch = 0f;
            float safeInitial = IsFinite(initialDistance) ? initialDistance : 1f;
            Distance = Mathf.Clamp(safeInitial, this.distanceMin, this.distanceMax);
        }

        public void ApplyLook(float yawDelta, float pitchDelta)
        {
            if (!IsFinite(yawDelta) || !IsFinite(pitchDelta)) return;
            // Yaw wraps, so 190 becomes -170; pitch clamps instead and cannot flip over a pole.
            Yaw = NormalizeAngle(Yaw + yawDelta);
            Pitch = Mathf.Clamp(Pitch + pitchDelta, pitchMin, pitchMax);
        }

        /// <summary>
        /// Перепозиционирование из ручного free-look НАПРЯМУЮ в chase-ракурс — без
        /// ReturnToChase-затухания.
        /// </summary>
        public void ResetAngles()
        {
            Yaw = 0f;
            Pitch = 0f;
        }

        static float NormalizeAngle(float angleDeg) =>
            Mathf.Repeat(angleDeg + 180f, FullCircleDeg) - 180f;

        public void ApplyZoom(float scrollDelta)
        {
            if (!IsFinite(scrollDelta)) return;
            // Колесо от себя (положительный дельта) — приближение (уменьшить дистанцию).
            Distance = Mathf.Clamp(Distance - scrollDelta, distanceMin, distanceMax);
        }

        public void ReturnToChase(float dt)
        {
            if (!IsFinite(dt) || dt <= 0f) return;
            // Example: dt 0.016 and tau 0.2 give k ≈ 0.077, so about 7.7% of the angle goes away
            // each frame.
            float k = 1f - Mathf.Exp(-dt / returnTau);
            Yaw = Mathf.Lerp(Yaw, 0f, k);
            Pitch = Mathf.Lerp(Pitch, 0f, k);
            // Snap когда близко: иначе бесконечно малые ошибки затухания оставляют Yaw ≈ 1e-5°, что
            // триггерит IsOrbiting и продолжает пересчитывать LookAt каждый кадр вместо чистого chase.
            if (Mathf.Abs(Yaw) < ChaseSnapEpsilonDeg && Mathf.Abs(Pitch) < ChaseSnapEpsilonDeg)
            {
                Yaw = 0f;
                Pitch = 0f;
            }
        }

        static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
