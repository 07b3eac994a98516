using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;
using Vector4 = UnityEngine.Vector4;
using Quaternion = UnityEngine.Quaternion;
using Mathf = UnityEngine.Mathf;

namespace ALRALOR.Game {
    /// <summary>
    /// Геометрия планеты v4 без объектов Unity: размер квада, положение, вращение, освещённость и кольцо.
    /// </summary>
    public static class CelestialPlanetMath {
        /// <summary>
        /// The angle limit is 0.6 rad; tan(0.6) is about 0.684, so the disk spans at most about
        /// 1.37 × distance.
        /// </summary>
        private const float MaxAngularRadiusRad = 0.6f;
        /// <summary>
        /// A 5 % pad around the furthest ring or moon edge, so the edge pixels are not clipped by
        /// the quad.
        /// </summary>
        public const float ExtentMargin = 1.05f;
        /// <summary>
        /// A squared-length threshold below which the projected pole is treated as parallel to the
        /// view ray.
        /// </summary>
        private const float DegenerateUp = 1e-06f;

        /// <summary>
        /// Полный диаметр диска на расстоянии distance; угол ограничен шестью десятыми радиана,
        /// как в v4, чтобы планета не закрывала экран при близком расстоянии.
        /// </summary>
        public static float DiskWorldDiameter(float angularRadiusRad, float distance) {
            // Non-finite or non-positive input gives 0, which produces a zero-size quad instead of
            // a NaN scale.
            if (!IsFinite(angularRadiusRad) || !IsFinite(distance) || angularRadiusRad <= 0f || distance <= 0f) return 0f;
            // Example: radius 0.1 rad at distance 100 gives 2·100·tan(0.1), about 20.07.
            return 2f * distance * Mathf.Tan(Mathf.Min(angularRadiusRad, MaxAngularRadiusRad));
        }

        /// <summary>Доля стороны квада под кольцо и спутники, с запасом ExtentMargin; без этих полей — сам запас.</summary>
        public static float QuadExtent(bool hasRing, float ringOuterRadius, Vector4[] moons) {
            float extent = 1f;
            // Ring radius and moon reach are measured in planet radii, so the disk itself
            // contributes 1.
            if (hasRing && IsFinite(ringOuterRadius)) extent = Mathf.Max(extent, ringOuterRadius);
            if (moons != null) {
                foreach (Vector4 moon in moons) {
                    // A moon reaches its offset length plus its radius. Example: offset (1.5, 2)
                    // with radius 0.5 gives 3.0; a negative radius counts as 0.
                    float reach = new Vector2(moon.x, moon.y).magnitude + Mathf.Max(0f, moon.z);
                    if (IsFinite(reach)) extent = Mathf.Max(extent, reach);
                }
            }
            return extent * ExtentMargin;
        }

        /// <summary>
        /// Размер квада в локальных координатах вида v4: диаметр диска, умноженный на долю стороны
        /// (не меньше единицы), чтобы орбиты спутников и кольцо не обрезались о рамку.
        /// </summary>
        public static Vector3 QuadScale(float angularRadiusRad, float distance, float quadExtent) {
            // The factor is never below 1, so a bad extent cannot shrink the quad below the disk.
            float side = DiskWorldDiameter(angularRadiusRad, distance) * Mathf.Max(1f, quadExtent);
            return new Vector3(side, side, 1f);
        }

        /// <summary>
        /// Дальний угол квада от камеры с учётом поворота квада к лучу:
        /// он не ближе расстояния до центра, поэтому по нему строят дальнюю плоскость отсечения.
        /// </summary>
        public static float FarthestCornerDistance(float angularRadiusRad, float distance, float quadExtent) {
            float halfSide = QuadScale(angularRadiusRad, distance, quadExtent).x * 0.5f;
            // The quad faces the ray, so its corner lies half-side·√2 off the axis. Example:
            // distance 100 and side 20 give √(10000 + 200), about 101.
            return Mathf.Sqrt(distance * distance + 2f * halfSide * halfSide);
        }

        /// <summary>Центр квада на луче: камера плюс единичный луч, умноженный на расстояние.</summary>
        public static Vector3 ComputePosition(Vector3 cameraPosition, Vector3 worldDirection, float distance) {
            // A zero or non-finite direction falls back to +Z, so the position stays finite.
            return cameraPosition + SafeDirection(worldDirection) * distance;
        }

        /// <summary>
        /// Поворот квада: ось +Z смотрит вдоль луча, верх — проекция оси полюса на плоскость луча;
        /// при полюсе почти вдоль луча берётся запасной верх.
        /// </summary>
        public static Quaternion ComputeRotation(Vector3 worldDirection, Vector3 pole) {
            Vector3 forward = SafeDirection(worldDirection);
            // A non-finite pole is treated as zero, which forces the fallback up vector below.
            Vector3 up = Vector3.ProjectOnPlane(IsFinite(pole) ? pole : Vector3.zero, forward);
            if (up.sqrMagnitude <= DegenerateUp) {
                // World up is used unless the ray is within about 2.6° of vertical (|dot| >
                // 0.999); then world forward is used so the projection is not degenerate.
                up = Vector3.ProjectOnPlane(Mathf.Abs(Vector3.Dot(forward, Vector3.up)) > 0.999f ? Vector3.forward : Vector3.up, forward);
            }
            return Quaternion.LookRotation(forward, up.normalized);
        }

        /// <summary>
        /// Координаты точки мира в системе диска: оси вправо, вверх (к северу) и к камере.
        /// </summary>
        public static Vector3 ToLocal(Vector3 world, Vector3 planetDirection, Vector3 pole) {
            Quaternion rotation = ComputeRotation(planetDirection, pole);
            Vector3 right = rotation * Vector3.right;
            Vector3 up = rotation * Vector3.up;
            // The quad's +Z points away from the camera, so the third axis is flipped to point
            // toward the viewer.
            Vector3 towardCamera = -(rotation * Vector3.forward);
            return new Vector3(Vector3.Dot(world, right), Vector3.Dot(world, up), Vector3.Dot(world, towardCamera));
        }

        /// <summary>
        /// Доля освещённой стороны по углу между лучом на тело и лучом на источник света: (1 − cos)/2,
        /// не площадь круга.
        /// </summary>
        public static float IlluminatedFraction(Vector3 planetDirection, Vector3 lightDirection) {
            // Example: light straight behind the planet (dot −1) gives 1, fully lit; the same
            // direction (dot 1) gives 0.
            return (1f - Vector3.Dot(SafeDirection(planetDirection), SafeDirection(lightDirection))) * 0.5f;
        }

        /// <summary>
        /// Угол наклона кольца из нормали в локальных координатах: atan2 от z и y, где знак y
        /// приводится к плюсу; при почти нулевых y и z наклон равен нулю.
        /// </summary>
        public static float RingTiltRad(Vector3 ringNormalLocal) {
            // When both y and z are near zero, y is forced to 1 so atan2 returns 0 instead of an
            // undefined angle.
            float y = Mathf.Abs(ringNormalLocal.y) > DegenerateUp || Mathf.Abs(ringNormalLocal.z) > DegenerateUp ? ringNormalLocal.y : 1f;
            float sign = y < 0f ? -1f : 1f;
            // Flipping both signs keeps the tilt within −π/2 to π/2, so n and −n give the same
            // tilt.
            return Mathf.Atan2(ringNormalLocal.z * sign, y * sign);
        }

        /// <summary>
        /// Точка восстановленной плоскости кольца:
        /// (p.x; p.y; (-nx·p.x - ny·p.y)/nz).
        /// False, когда компонента z нормали почти нулевая и плоскость видна с ребра.
        /// </summary>
        public static bool RingPlanePoint(Vector2 p, Vector3 normalLocal, out Vector3 point) {
            point = Vector3.zero;
            // When the normal is nearly perpendicular to the view axis, z would blow up, so the
            // caller gets false.
            if (Mathf.Abs(normalLocal.z) < 0.0001f) return false;
            float z = -(normalLocal.x * p.x + normalLocal.y * p.y) / normalLocal.z;
            point = new Vector3(p.x, p.y, z);
            return true;
        }

        /// <summary>
        /// Сторона полудиска, закрашиваемая близким слоем кольца: y·cos(t)/sin(t) меньше нуля в локальных координатах.
        /// </summary>
        public static bool ShaderDrawsNearHalf(Vector2 p, float tiltRad) {
            float sin = Mathf.Sin(tiltRad);
            // Sin is clamped away from zero with its sign kept, so the division stays finite and
            // the sign test still works; sin of exactly 0 counts as positive.
            float safeSin = Mathf.Abs(sin) > 0.0001f ? sin : sin < 0f ? -0.0001f : 0.0001f;
            return p.y * Mathf.Cos(tiltRad) / safeSin < 0f;
        }

        private static Vector3 SafeDirection(Vector3 v) {
            // The negated comparison also sends NaN lengths to the fallback.
            if (!(v.sqrMagnitude > Mathf.Epsilon) || !IsFinite(v)) return Vector3.forward;
            return v.normalized;
        }

        private static bool IsFinite(Vector3 v) => IsFinite(v.x) && IsFinite(v.y) && IsFinite(v.z);

        private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }

    /// <summary>
    /// Оболочка вычислений: те же числа, что выдаёт генератор, — параметры шедера v5.
    /// </summary>
    [System.Serializable]
    public struct CelestialPlanetShading {
        /// <summary>
        /// These caps match the array sizes in the shader's form; IsValid rejects anything longer.
        /// </summary>
        public const int MaxStorms = 3;
        public const int MaxMoons = 2;
        public const int MaxCraters = 12;

        [UnityEngine.Tooltip("Класс материала v4: 0 GasGiant, 1 CloudIce, 2 HazyMethane, 3 RockyDust.")]
        public float ShaderClass;
        [UnityEngine.Tooltip("Реакция материала у края внутри диска (MaterialParameters.w v4).")]
        public float InsideLimb;
        public Vector4 SeedBytes;
        [UnityEngine.Tooltip("Четыре цвета поверхности — значения для Material.SetColor (как v4).")]
        public UnityEngine.Color[] SurfaceColors;
        public float BandFrequency;
        public float BandWarp;
        public float BandContrast;
        public float AmbientLight;
        public float LimbDarkening;
        [UnityEngine.Tooltip("Вихри: (центр x, центр y, радиус, сила) и поворот (cos, sin, 0, 0).")]
        public Vector4[] Storms;
        public Vector4[] StormRotations;
        [UnityEngine.Tooltip("Спутники: (смещение x, смещение y, радиус в радиусах планеты, фаза) и цвет для SetColor.")]
        public Vector4[] Moons;
        public UnityEngine.Color[] MoonColors;
        [UnityEngine.Tooltip("Кратеры: (центр xyz в системе диска, радиус по хорде), глубина и светлый выброс (0…1).")]
        public Vector4[] Craters;
        public float[] CraterDepths;
        public float[] CraterEjecta;
        [UnityEngine.Tooltip("Вид каменистого тела: 0 — v4, 1 — лунный (только RockyDust).")]
        public float RockyLook;

        // Большое пятно газового гиганта v4; HasSpot = false — обычная планета.
        [UnityEngine.Tooltip("Большое пятно газового гиганта: центр в системе диска, полуось, вытянутость, сила, закрутка, след, цвет для SetColor.")]
        public bool HasSpot;
        public string SpotStyle;
        public Vector3 SpotCenter;
        public float SpotSemiMajor;
        public float SpotElongation;
        public float SpotContrast;
        public float SpotSwirlPhase;
        public float SpotWake;
        public UnityEngine.Color SpotColor;

        /// <summary>
        /// Проверка формы: цвета, класс материала, конечность чисел, ровность массивов, пределы и пятно.
        /// </summary>
        public bool IsValid(out string error) {
            error = string.Empty;
            // The checks run in order and stop at the first failure, so only one error is
            // reported.
            if (SurfaceColors == null || SurfaceColors.Length != 4) error = "four surface colours are missing";
            else if (!Finite(ShaderClass) || ShaderClass < 0f || ShaderClass > 3f) error = "material class is outside 0..3";
            else if (!Finite(InsideLimb, BandFrequency, BandWarp, BandContrast, AmbientLight, LimbDarkening) || !Finite(SeedBytes)) error = "shading numbers are not finite";
            else if (Storms == null || StormRotations == null || Storms.Length > MaxStorms || StormRotations.Length != Storms.Length) error = "storms are inconsistent";
            else if (Moons == null || MoonColors == null || Moons.Length > MaxMoons || MoonColors.Length != Moons.Length) error = "moons are inconsistent";
            else if (Craters == null || CraterDepths == null || CraterEjecta == null || Craters.Length > MaxCraters || CraterDepths.Length != Craters.Length || CraterEjecta.Length != Craters.Length) error = "craters are inconsistent";
            else if (!Finite(RockyLook) || RockyLook < 0f || RockyLook > 1f) error = "rocky look is outside 0..1";
            else if (HasSpot && (!Finite(SpotSemiMajor, SpotElongation, SpotContrast, SpotSwirlPhase, SpotWake)
                || !Finite(SpotCenter.x, SpotCenter.y, SpotCenter.z) || SpotCenter.sqrMagnitude <= 1e-06f
                || SpotSemiMajor <= 0f || SpotElongation < 1f)) error = "great spot is invalid";
            else {
                // Each element is checked here because the count checks above never look at the
                // contents; a later failure overwrites the message of an earlier one.
                foreach (Vector4 storm in Storms) if (!Finite(storm)) error = "a storm is not finite";
                foreach (Vector4 moon in Moons) if (!Finite(moon)) error = "a moon is not finite";
                foreach (Vector4 crater in Craters) if (!Finite(crater)) error = "a crater is not finite";
            }
            return error.Length == 0;
        }

        private static bool Finite(params float[] values) { foreach (float v in values) if (float.IsNaN(v) || float.IsInfinity(v)) return false; return true; }
        private static bool Finite(Vector4 v) => Finite(v.x, v.y, v.z, v.w);
    }
}
