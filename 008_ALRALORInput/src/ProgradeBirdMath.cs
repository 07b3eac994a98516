using System;

namespace ALRALOR.Input
{
    /// <summary>
    /// Состояние маркера направления движения (U2-M4-P03): ниже порога скорости или при невалидных
    /// координатах маркер скрыт (<see cref="Valid"/> = false).
    /// </summary>
    public readonly struct ProgradeState
    {
        /// <summary>true — маркер виден; false — скрыт.</summary>
        public readonly bool Valid;
        /// <summary>Азимут <c>atan2(velY, velX)</c>, рад.</summary>
        public readonly float AzimuthRad;
        /// <summary>Модуль скорости в плоскости, м/с.</summary>
        public readonly float SpeedMps;

        public ProgradeState(bool valid, float azimuthRad, float speedMps)
        {
            Valid = valid;
            AzimuthRad = azimuthRad;
            SpeedMps = speedMps;
        }

        /// <summary>Скрытое состояние маркера.</summary>
        public static ProgradeState Hidden => new ProgradeState(false, 0f, 0f);
    }

    /// <summary>
    /// Чистая математика маркера направления движения и продольной тяги.
    /// Невалидные входы не бросают исключений, а дают нейтральный результат.
    /// </summary>
    public static class ProgradeBirdMath
    {
        /// <summary>
        /// Состояние маркера по вектору скорости; ниже <paramref name="vMin"/> или при нулевой
        /// скорости — скрыт.
        /// </summary>
        public static ProgradeState Resolve(float velX, float velY, float vMin)
        {
            if (!IsFinite(velX) || !IsFinite(velY) || !IsFinite(vMin)) return ProgradeState.Hidden;
            // The squares are computed in double so that large float components do not overflow to
            // infinity before the square root.
            float speed = (float)Math.Sqrt((double)velX * velX + (double)velY * velY);
            float threshold = vMin > 0f ? vMin : 0f;
            // speed <= 0 hides the marker even when vMin is 0 or negative, because atan2(0, 0) has
            // no meaningful direction. A negative vMin is treated as 0.
            if (speed < threshold || speed <= 0f) return ProgradeState.Hidden;
            float psi = (float)Math.Atan2(velY, velX);
            return new ProgradeState(true, psi, speed);
        }

        /// <summary>Тяга, ограниченная диапазоном [-1, 1]; не число → 0.</summary>
        public static float WingFlex(float thrust)
        {
            if (!IsFinite(thrust)) return 0f;
            return Clamp(thrust, -1f, 1f);
        }

        /// <summary>Проекция скорости на направление <paramref name="headingRad"/>.</summary>
        public static float LongitudinalVelocity(float velX, float velY, float headingRad)
        {
            if (!IsFinite(velX) || !IsFinite(velY) || !IsFinite(headingRad)) return 0f;
            float cos = (float)Math.Cos(headingRad), sin = (float)Math.Sin(headingRad);
            return velX * cos + velY * sin;
        }

        /// <summary>
        /// Продольная тяга: сырая тяга плюс тормозная составляющая против продольной скорости,
        /// ограниченная диапазоном [-1, 1].
        /// </summary>
        public static float LongitudinalThrust(float rawThrust, bool brakeActive, float vLong, float vLongDeadzoneMps)
        {
            float thrust = IsFinite(rawThrust) ? rawThrust : 0f;
            float brake = brakeActive ? BrakeThrust(vLong, vLongDeadzoneMps) : 0f;
            // Braking is added to the raw thrust and then clamped. Example: thrust 0.6 plus brake
            // -1 while moving forward gives -0.4.
            return WingFlex(thrust + brake);
        }

        /// <summary>
        /// Тормозная тяга: −1 при движении вперёд, +1 при движении назад, 0 внутри мёртвой зоны.
        /// </summary>
        static float BrakeThrust(float vLong, float deadzoneMps)
        {
            if (!IsFinite(vLong)) return 0f;
            float dz = IsFinite(deadzoneMps) && deadzoneMps > 0f ? deadzoneMps : 0f;
            // The deadzone comparison is strict. With a deadzone of 0.2, vLong = 0.2 gives 0 and
            // vLong = 0.21 gives -1. A non-finite or non-positive deadzone counts as 0.
            if (vLong > dz) return -1f;
            if (vLong < -dz) return 1f;
            return 0f;
        }

        /// <summary>Угол визуального крена: активность рыскания в [-1, 1], умноженная на максимум.</summary>
        public static float RollAngleDeg(float visualYawActivity, float maxRollDeg)
        {
            if (!IsFinite(visualYawActivity) || !IsFinite(maxRollDeg)) return 0f;
            return Clamp(visualYawActivity, -1f, 1f) * maxRollDeg;
        }

        /// <summary>Валиден ли курс.</summary>
        public static bool IsHeadingValid(float headingRad)
        {
            return IsFinite(headingRad);
        }

        /// <summary>Нужно ли скрыть маркер немедленно — при невалидном курсе или скорости.</summary>
        public static bool ShouldHideImmediately(float headingRad, float velX, float velY)
        {
            return !IsFinite(headingRad) || !IsFinite(velX) || !IsFinite(velY);
        }

        /// <summary>Знаковая разница азимута и курса, приведённая к [-π, π].</summary>
        public static float SignedDeltaToNose(float psiV, float headingRad)
        {
            if (!IsFinite(psiV) || !IsFinite(headingRad)) return 0f;
            return WrapPi(psiV - headingRad);
        }

        /// <summary>
        /// Гистерезис ретроградного движения: |Δψ| &gt; enterRad — вход;
        /// при уже ретроградном — остаётся, пока |Δψ| &gt; exitRad.
        /// </summary>
        public static bool IsRetrograde(float psiV, float headingRad, float enterRad, float exitRad, bool wasRetro)
        {
            if (!IsFinite(psiV) || !IsFinite(headingRad) || !IsFinite(enterRad) || !IsFinite(exitRad)) return false;
            float delta = Math.Abs(WrapPi(psiV - headingRad));
            // Leaving the retrograde state uses exitRad. Setting exitRad below enterRad creates
            // the hysteresis band; with equal values there is none.
            return wasRetro ? delta > exitRad : delta > enterRad;
        }

        /// <summary>Противоположный азимут (ψ + π), приведённый к [-π, π].</summary>
        public static float ReverseAzimuth(float psiV)
        {
            if (!IsFinite(psiV)) return 0f;
            return WrapPi(psiV + (float)Math.PI);
        }

        /// <summary>
        /// Видимость по скорости: 0 до <paramref name="hideSpeed"/>, 1 от <paramref name="showSpeed"/>,
        /// линейно между ними.
        /// </summary>
        public static float SpeedVisibility(float speed, float hideSpeed, float showSpeed)
        {
            if (!IsFinite(speed) || !IsFinite(hideSpeed) || !IsFinite(showSpeed)) return 0f;
            if (speed <= hideSpeed) return 0f;
            float span = showSpeed - hideSpeed;
            // A span that is degenerate or inverted (show <= hide + 0.0001) turns the fade into a
            // hard step at hideSpeed.
            if (span <= 0.0001f) return 1f;
            if (speed >= showSpeed) return 1f;
            return (speed - hideSpeed) / span;
        }

        static bool IsFinite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);

        static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;

        static float WrapPi(float a)
        {
            // The C# % operator keeps the sign of the dividend, so the result lies in (-2π, 2π)
            // and is then folded once. Example: 3π/2 becomes -π/2.
            float x = a % (float)(2 * Math.PI);
            if (x > (float)Math.PI) x -= (float)(2 * Math.PI);
            else if (x < -(float)Math.PI) x += (float)(2 * Math.PI);
            return x;
        }
    }
}
