/*
 * Computes placement, size, orientation and shader inputs for a star drawn as one flat quad in the
 * sky, and holds the component that builds and drives that quad. CelestialStarRig owns a runtime
 * material and a child quad. Configure pushes a CelestialStarParameters preset into the material
 * and scales the quad. LateUpdate calls PlaceFor every frame to move the rig a fixed distance from
 * the tracked camera along the star direction. The static CelestialStarMath functions do the
 * arithmetic: quad extent from corona, halo and companion, pulling the star in so its glow stays
 * inside the far plane, and quad scale at that distance. When a view context yields a
 * speed-corrected pose, PlaceFor uses its direction, angular radius and tint instead of the rest
 * pose, and restores rest scale and tint when it falls back.
 */
using System;
using UnityEngine;

namespace ALRALOR.Game
{
    /// <summary>
    /// Чистая математика светила. Размещение: мировое направление (при необходимости повёрнутое вместе
    /// со скайбоксом, <see cref="RotateWithSkybox" />) и фиксированная дистанция внутри дальней плоскости
    /// камеры. Размер диска задаётся угловым радиусом. Цвет фотосферы берётся из данных.
    /// </summary>
    public static class CelestialStarMath
    {
        /// <summary>
        /// Upper bound on the angular radius passed to Tan. At 0.5 rad the disk diameter is about 2
        /// × tan(0.5) ≈ 1.09 times the distance, and the bound keeps Tan well away from its pole at
        /// π/2.
        /// </summary>
        private const float MaxAngularRadiusRad = 0.5f;
        /// <summary>
        /// Above this |dot(forward, up)| the direction lies within about 2.6 degrees of vertical,
        /// and ComputeRotation switches to a different up vector.
        /// </summary>
        private const float VerticalDotThreshold = 0.999f;

        /// <summary>Порог bloom сцены: центр диска светила должен быть ярче него.</summary>
        public const float SceneBloomThreshold = 1.1f;

        /// <summary>Мировой диаметр диска на заданной дистанции, м; угловой радиус ограничен 0,5 рад.</summary>
        public static float DiskWorldDiameter(float angularRadiusRad, float distance)
        {
            // Non-finite, zero or negative inputs give a zero diameter, so a bad preset collapses
            // the quad to nothing instead of producing NaN scales.
            if (!IsFinite(angularRadiusRad) || !IsFinite(distance) || angularRadiusRad <= 0f || distance <= 0f)
            {
                return 0f;
            }
            var clampedRadius = Mathf.Min(angularRadiusRad, MaxAngularRadiusRad);
            // Chord of the view cone. With the default 0.012 rad at 400000 m the diameter is 2 ×
            // 400000 × tan(0.012) ≈ 9600 m.
            return 2f * distance * Mathf.Tan(clampedRadius);
        }

        /// <summary>
        /// Множитель размера квада поверх диска: наибольший из радиусов короны и ореола и, при наличии
        /// спутника, его дальний край. <paramref name="companionOffset" /> — смещение спутника в радиусах диска.
        /// </summary>
        public static float QuadExtent(
            float coronaOuterRadius,
            float haloRadius,
            bool hasCompanion,
            Vector2 companionOffset,
            float companionRadius)
        {
            // Each radius is floored at one disk radius, and a non-finite value falls back to 1,
            // so the quad is never smaller than the disk itself.
            var corona = IsFinite(coronaOuterRadius) ? Mathf.Max(1f, coronaOuterRadius) : 1f;
            var halo = IsFinite(haloRadius) ? Mathf.Max(1f, haloRadius) : 1f;
            // With the default corona 3 and halo 10, the extent is 10.
            var extent = Mathf.Max(corona, halo);
            if (hasCompanion && IsFinite(companionRadius) && companionRadius > 0f)
            {
                // Reach is the length of the companion's offset plus its radius multiplied by the
                // extent found so far. For example, offset (2.4, 0.9) has length ≈ 2.56; with
                // radius 0.22 and extent 10 the reach is ≈ 4.76, so the extent stays 10.
                var reach = companionOffset.magnitude + companionRadius * extent;
                // A non-finite reach, such as one from an infinite offset, is ignored, and the
                // corona/halo extent is kept.
                if (IsFinite(reach))
                {
                    extent = Mathf.Max(extent, reach);
                }
            }
            return extent;
        }

        /// <summary>Edge intensity contribution used by tests: the disk is dimmer at the limb.</summary>
        public static float DiskEdgeIntensity(float brightness, float limbDarkening)
        {
            // Negative brightness counts as zero and darkening is clamped to 0…1. Brightness 6
            // with darkening 0.85 gives 6 × 0.15 = 0.9 at the limb, below SceneBloomThreshold.
            return Mathf.Max(0f, brightness) * (1f - Mathf.Clamp01(limbDarkening));
        }

        /// <summary>Расстояние от камеры до самой дальней точки ореола, м.</summary>
        public static float GlowReachDistance(float angularRadiusRad, float distance, float glowRadiusInDiskRadii)
        {
            // Half the diameter is the disk radius in metres. Scaling it by the glow size in disk
            // radii, floored at 1, gives the glow's world radius.
            var diskRadius = DiskWorldDiameter(angularRadiusRad, distance) * 0.5f * Mathf.Max(1f, glowRadiusInDiskRadii);
            // Distance to the glow rim, measured at right angles to the view direction. Defaults
            // give a rim radius of ≈ 4800 × 10 = 48000 m and a reach of √(400000² + 48000²) ≈
            // 402870 m.
            return Mathf.Sqrt(distance * distance + diskRadius * diskRadius);
        }

        /// <summary>
        /// Дистанция, при которой ореол не выходит за дальнюю плоскость камеры. Если ореол помещается
        /// (или плоскость неизвестна) — дистанция без изменений.
        /// </summary>
        public static float PlacementDistance(float angularRadiusRad, float distance, float glowRadiusInDiskRadii, float farPlane)
        {
            // An unknown or invalid far plane, or an invalid distance, leaves the distance as is.
            // The infinite default farPlane of PlaceFor therefore never pulls the star in.
            if (!IsFinite(farPlane) || farPlane <= 0f || !IsFinite(distance) || distance <= 0f)
            {
                return distance;
            }
            var reach = GlowReachDistance(angularRadiusRad, distance, glowRadiusInDiskRadii);
            // The glow radius grows linearly with distance, so scaling the distance by
            // farPlane/reach puts the rim exactly on the far plane. With reach ≈ 402870 m and a
            // 300000 m far plane, 400000 becomes ≈ 297860 m.
            return !IsFinite(reach) || !(reach > farPlane) ? distance : distance * (farPlane / reach);
        }

        /// <summary>
        /// Радиация = цвет × яркость; <paramref name="maxRadiance" /> > 0 накладывает колпак по наибольшему
        /// каналу одним масштабом на все три канала (оттенок сохраняется).
        /// </summary>
        public static Color CappedRadiance(Color color, float brightness, float maxRadiance)
        {
            // Alpha is forced to 1 whatever the input colour's alpha is.
            var radiance = new Color(color.r * brightness, color.g * brightness, color.b * brightness, 1f);
            var peak = Mathf.Max(radiance.r, Mathf.Max(radiance.g, radiance.b));
            // The cap applies only when maxRadiance is positive and the brightest channel exceeds
            // it. For example, (1, 0.86, 0.68) × 6 = (6, 5.16, 4.08) with cap 1 is scaled by 1/6
            // back to (1, 0.86, 0.68), so the ratios between channels are unchanged.
            if (maxRadiance > 0f && peak > maxRadiance)
            {
                var scale = maxRadiance / peak;
                radiance = new Color(radiance.r * scale, radiance.g * scale, radiance.b * scale, 1f);
            }
            return radiance;
        }

        /// <summary>Число октав грануляции: нечисло или ≤ 0 — три; иначе округление в пределах 1…3.</summary>
        public static float ClampOctaves(float octaves)
        {
            // NaN, infinity, zero and negative values all map to the full three octaves, not to
            // the lower clamp.
            if (!IsFinite(octaves) || octaves <= 0f)
            {
                return 3f;
            }
            // Rounds first, then clamps: 2.4 gives 2; 0.3 rounds to 0 and is raised to 1; 7 gives
            // 3.
            return Mathf.Clamp(Mathf.Round(octaves), 1f, 3f);
        }

        /// <summary>Поворачивает направление вокруг оси Y на угол вращения скайбокса, градусы.</summary>
        public static Vector3 RotateWithSkybox(Vector3 direction, float skyboxRotationDeg)
        {
            // Rotation in the XZ plane only. Y is unchanged, so the elevation above the horizon is
            // kept. For example, (1, 0, 0) rotated by 90 degrees becomes (0, 0, 1).
            var thetaRad = skyboxRotationDeg * Mathf.Deg2Rad;
            var cosTheta = Mathf.Cos(thetaRad);
            var sinTheta = Mathf.Sin(thetaRad);
            return new Vector3(
                cosTheta * direction.x - sinTheta * direction.z,
                direction.y,
                sinTheta * direction.x + cosTheta * direction.z);
        }

        /// <summary>Квад-скейл: диаметр диска × extent — ореол и корона должны попадать в квад.</summary>
        public static Vector3 QuadScale(float angularRadiusRad, float distance, float quadExtent)
        {
            // The mesh is one unit wide, so the scale equals the world size of everything drawn:
            // disk diameter times the extent floored at 1. Defaults give 9600 × 10 = 96000 m. Z
            // stays 1 because the quad is flat.
            var diameter = DiskWorldDiameter(angularRadiusRad, distance) * Mathf.Max(1f, quadExtent);
            return new Vector3(diameter, diameter, 1f);
        }

        /// <summary>Позиция светила: от камеры по мировому направлению на заданную дистанцию.</summary>
        public static Vector3 ComputePosition(Vector3 cameraPosition, Vector3 worldDirection, float distance)
        {
            return SkyAnchorMath.ComputeBodyPosition(cameraPosition, worldDirection, distance, 0f, 0f);
        }

        /// <summary>Поворот квада вдоль направления на светило.</summary>
        public static Quaternion ComputeRotation(Vector3 worldDirection)
        {
            // A near-zero direction falls back to +Z, the same fallback the WorldDirection
            // property uses.
            var forward = worldDirection.sqrMagnitude > Mathf.Epsilon ? worldDirection.normalized : Vector3.forward;
            // Другая ось up при почти вертикальном направлении.
            var up = Mathf.Abs(Vector3.Dot(forward, Vector3.up)) > VerticalDotThreshold ? Vector3.forward : Vector3.up;
            // LookRotation points the quad's local +Z along forward. The mesh normals face local
            // -Z, back toward the camera.
            return Quaternion.LookRotation(forward, up);
        }
        /// <summary>
        /// Поверхность есть только у гиганта с ненулевой силой: карта, если она задана, иначе процедурная
        /// грануляция; в остальных случаях поверхности нет.
        /// </summary>
        public static CelestialStarSurfaceMode ResolveSurfaceMode(CelestialStarKind kind, bool hasSurfaceMap, float surfaceStrength)
        {
            // The negated comparison also rejects a NaN strength. Kinds other than Giant get no
            // surface even with a map and a positive strength.
            if (kind != CelestialStarKind.Giant || !(surfaceStrength > 0f))
            {
                return CelestialStarSurfaceMode.None;
            }
            return hasSurfaceMap ? CelestialStarSurfaceMode.Map : CelestialStarSurfaceMode.Procedural;
        }

        /// <summary>
        /// Used by the guards above to reject NaN and ±infinity before any arithmetic.
        /// </summary>
        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }

    /// <summary>
    /// Визуальный пресет светила: направление, размер, цвета из данных, корона, ореол, поверхность и спутник.
    /// </summary>
    [Serializable]
    public struct CelestialStarParameters
    {
        /// <summary>Значение колпака яркости, начиная с которого колпака нет.</summary>
        public const float NoRadianceCap = 1000f;

        /// <summary>
        /// WorldDirection and ComputeRotation normalise this value and fall back to +Z when its
        /// length is near zero. PlaceFor passes it on as stored.
        /// </summary>
        [Tooltip("Мировое направление ОТ камеры НА светило (нормализуется). То же направление получает основной свет сцены (SectorKeyLightApplier).")]
        public Vector3 Direction;
        /// <summary>
        /// Half-angle of the disk. Values above 0.5 rad are clamped in DiskWorldDiameter, and
        /// non-positive values give a zero-size quad.
        /// </summary>
        [Tooltip("Угловой радиус диска, радианы.")]
        public float AngularRadiusRad;
        [Tooltip("Цвет фотосферы, линейный RGB (из данных; клиент не пересчитывает по температуре).")]
        public Color PhotosphereColorLinear;
        /// <summary>
        /// With the default 6 the centre is far above SceneBloomThreshold 1.1, while the limb at 6
        /// × (1 − 0.85) = 0.9 stays below it.
        /// </summary>
        [Tooltip("HDR-яркость центра диска: выше порога bloom центр выгорает в белое и светится, край (× (1 − потемнение)) и корона остаются цвета звезды.")]
        public float Brightness;
        /// <summary>
        /// PlaceFor passes this to CelestialSpeedMath; ApplyToMaterial does not send it to the
        /// shader.
        /// </summary>
        [Tooltip("Температура, K. В покое в рендер не входит (цвет — из данных); на скорости по ней считается множитель цвета и яркости G2a (0.27.12, CelestialSpeedMath).")]
        public float TemperatureKelvin;
        /// <summary>
        /// Only CelestialStarKind.Giant can get a surface; see ResolveSurfaceMode.
        /// </summary>
        public CelestialStarKind Kind;
        [Tooltip("Сила потемнения к краю диска, 0…1 (линейный закон).")]
        public float LimbDarkening;
        [Tooltip("Яркость короны у края диска, 0…1 (не выше края потемневшего диска).")]
        public float CoronaIntensity;
        [Tooltip("Внешний радиус короны в радиусах диска (> 1).")]
        public float CoronaOuterRadius;
        [Tooltip("Ореол: яркость у края диска (линейная, в долях цвета звезды). Ловится bloom сцены.")]
        public float HaloIntensity;
        [Tooltip("Внешний радиус ореола в радиусах диска (> 1).")]
        public float HaloRadius;
        /// <summary>
        /// ApplyToMaterial sends NoRadianceCap when this is zero or negative.
        /// </summary>
        [Tooltip("Колпак яркости диска и короны по наибольшему каналу, с сохранением оттенка. ≥ 1000 — без колпака. Около 1 — гигант не выгорает в жёлтое или белое.")]
        public float MaxRadiance;
        [Tooltip("Белое ядро: добавка белого в центре диска поверх колпака (0 — нет).")]
        public float CoreWhite;
        [Tooltip("Неровность короны, 0…1: мягкие доли без лучей.")]
        public float CoronaIrregularity;
        [Tooltip("Контраст зернистости (шум по зерну), 0…0,5; 0,25 — прежний.")]
        public float GranulationContrast;
        [Tooltip("Светлые факелы (шум по зерну), 0…1.")]
        public float FaculaeAmount;
        /// <summary>
        /// Bound only when ResolveSurfaceMode picks Map; otherwise the material gets a null
        /// texture.
        /// </summary>
        [Tooltip("Малая карта поверхности гиганта (R — относительная яркость). null — шум по зерну.")]
        public Texture2D SurfaceMap;
        [Tooltip("Сила поверхности гиганта, 0…1. 0 — поверхности нет.")]
        public float SurfaceStrength;
        [Tooltip("Частота грануляции (без карты): ячеек на радиус диска; шум — в 3D по сфере.")]
        public float SurfaceScale;
        [Tooltip("Число пятен в шуме поверхности (без карты), 0…1: ниже порог — больше и крупнее пятна.")]
        public float SpotAmount;
        [Tooltip("Размер пятен (без карты): ячеек шума пятен на радиус диска; меньше — пятна крупнее.")]
        public float SpotScale;
        /// <summary>
        /// Sent through ClampOctaves, so NaN, zero or negative values become 3.
        /// </summary>
        [Tooltip("Октавы грануляции 1…3 (в браузере не больше двух — ограничение шейдера).")]
        public float SurfaceOctaves;
        [Tooltip("Темнота межгранульных прожилок, 0…1 (0,7 — вид голубого гиганта; 0 — без прожилок).")]
        public float LaneStrength;
        [Tooltip("Огромные конвективные ячейки красного гиганта: ячеек шума на радиус диска (≈1,2–2 — 3–8 ячеек на видимом диске).")]
        public float CellScale;
        [Tooltip("Контраст конвективных ячеек, 0…0,5 (0 — нет). Мягкие светлые и тёмные области вместо пятен.")]
        public float CellContrast;
        [Tooltip("Зерно вида поверхности: один сид — один вид (STATIC_BY_SEED).")]
        public float Seed;
        /// <summary>
        /// Switches the companion keyword, and lets the companion widen the quad extent in
        /// QuadExtent.
        /// </summary>
        [Tooltip("Есть ли малый спутник (двойная звезда). Свет он не даёт — основной свет один.")]
        public bool HasCompanion;
        [Tooltip("Смещение спутника в плоскости диска, в радиусах главного диска (x — вправо, y — вверх).")]
        public Vector2 CompanionOffset;
        [Tooltip("Радиус спутника в радиусах главного диска.")]
        public float CompanionRadius;
        [Tooltip("Цвет спутника, линейный RGB.")]
        public Color CompanionColorLinear;
        [Tooltip("Множитель яркости спутника.")]
        public float CompanionBrightness;

        /// <summary>
        /// Builds a new value on each access. ApplyToMaterial also reads SpotScale and CellScale
        /// from it as fallbacks for non-positive preset values.
        /// </summary>
        public static CelestialStarParameters Default
        {
            get
            {
                return new CelestialStarParameters
                {
                    Direction = new Vector3(0.45f, 0.2f, 0.87f),
                    AngularRadiusRad = 0.012f,
                    PhotosphereColorLinear = new Color(1f, 0.86f, 0.68f),
                    Brightness = 6f,
                    TemperatureKelvin = 5800f,
                    Kind = CelestialStarKind.MainSequence,
                    LimbDarkening = 0.85f,
                    CoronaIntensity = 0.3f,
                    CoronaOuterRadius = 3f,
                    HaloIntensity = 0.5f,
                    HaloRadius = 10f,
                    MaxRadiance = NoRadianceCap,
                    CoreWhite = 0f,
                    CoronaIrregularity = 0f,
                    GranulationContrast = 0.25f,
                    FaculaeAmount = 0f,
                    SurfaceMap = null,
                    SurfaceStrength = 0f,
                    SurfaceScale = 6f,
                    SpotAmount = 0f,
                    SpotScale = 2f,
                    SurfaceOctaves = 3f,
                    LaneStrength = 0.7f,
                    CellScale = 1.5f,
                    CellContrast = 0f,
                    Seed = 0f,
                    HasCompanion = false,
                    CompanionOffset = new Vector2(2.4f, 0.9f),
                    CompanionRadius = 0.22f,
                    CompanionColorLinear = new Color(0.78f, 0.86f, 1f),
                    CompanionBrightness = 1.6f
                };
            }
        }
    }

    /// <summary>Компонент, рисующий светило квадом с шейдером по пресету и ставящий его за камерой.</summary>
    [DisallowMultipleComponent]
    public sealed class CelestialStarRig : MonoBehaviour
    {
        /// <summary>Имя объекта квада светила.</summary>
        public const string QuadObjectName = "CelestialStar_Quad";

        public const string ShaderName = "ALRALOR/Sky/CelestialStar";

        /// <summary>Ключевые слова шейдера светила: карта поверхности, процедурная поверхность, спутник.</summary>
        public const string KeywordSurfaceMap = "_U2STAR_SURFACE_MAP";
        public const string KeywordSurfaceProcedural = "_U2STAR_SURFACE_PROCEDURAL";
        public const string KeywordCompanion = "_U2STAR_COMPANION";

        [Tooltip("Шейдер светила (ALRALOR/Sky/CelestialStar). Сериализованная ссылка держит шейдер в сборке, включая WebGL. null — светило не рисуется (предупреждение в журнал).")]
        [SerializeField]
        private Shader starShader;
        [Tooltip("Дистанция от камеры, м: дальше планеты-задника (280 км), ближе дальней плоскости камеры (450 км) и дальности слоя SkyBodies (420 км).")]
        [SerializeField]
        private float distance = 400000f;
        [SerializeField]
        private CelestialStarParameters parameters = CelestialStarParameters.Default;
        [Tooltip("Камера, за позицией которой следует светило. null — Camera.main.")]
        [SerializeField]
        private Camera trackedCamera;

        /// <summary>
        /// Cache of Camera.main. OnEnable and ConfigureForEditor clear it so a new main camera is
        /// picked up.
        /// </summary>
        private Camera resolvedCamera;
        private GameObject quad;
        private Material material;
        /// <summary>
        /// Keeps the missing-shader warning to a single log entry until ConfigureForEditor resets
        /// the flag.
        /// </summary>
        private bool warnedNoShader;
        private ICelestialViewContextSource viewContextSource;
        /// <summary>
        /// True while the last PlaceFor used a speed-corrected pose. It tells the rest branch that
        /// scale and tint must be restored.
        /// </summary>
        private bool speedApplied;
        /// <summary>
        /// Distance the quad was last scaled for. When the rest placement distance differs from it,
        /// PlaceFor rescales.
        /// </summary>
        private float scaledDistance;
        /// <summary>
        /// Static and shared by all rigs; Release does not destroy it.
        /// </summary>
        private static Mesh sharedQuadMesh;

        /// <summary>
        /// Property IDs are resolved once per type rather than passing names on every Set call.
        /// </summary>
        private static readonly int PhotosphereColorId = Shader.PropertyToID("_PhotosphereColor");
        private static readonly int BrightnessId = Shader.PropertyToID("_Brightness");
        private static readonly int LimbDarkeningId = Shader.PropertyToID("_LimbDarkening");
        private static readonly int CoronaIntensityId = Shader.PropertyToID("_CoronaIntensity");
        private static readonly int CoronaOuterRadiusId = Shader.PropertyToID("_CoronaOuterRadius");
        private static readonly int HaloIntensityId = Shader.PropertyToID("_HaloIntensity");
        private static readonly int HaloRadiusId = Shader.PropertyToID("_HaloRadius");
        private static readonly int MaxRadianceId = Shader.PropertyToID("_MaxRadiance");
        private static readonly int CoreWhiteId = Shader.PropertyToID("_CoreWhite");
        private static readonly int CoronaIrregularityId = Shader.PropertyToID("_CoronaIrregularity");
        private static readonly int GranulationContrastId = Shader.PropertyToID("_GranulationContrast");
        private static readonly int FaculaeAmountId = Shader.PropertyToID("_FaculaeAmount");
        private static readonly int QuadExtentId = Shader.PropertyToID("_QuadExtent");
        private static readonly int SurfaceMapId = Shader.PropertyToID("_SurfaceMap");
        private static readonly int SurfaceStrengthId = Shader.PropertyToID("_SurfaceStrength");
        private static readonly int SurfaceScaleId = Shader.PropertyToID("_SurfaceScale");
        private static readonly int SpotAmountId = Shader.PropertyToID("_SpotAmount");
        private static readonly int SpotScaleId = Shader.PropertyToID("_SpotScale");
        private static readonly int SurfaceOctavesId = Shader.PropertyToID("_SurfaceOctaves");
        private static readonly int LaneStrengthId = Shader.PropertyToID("_LaneStrength");
        private static readonly int CellScaleId = Shader.PropertyToID("_CellScale");
        private static readonly int CellContrastId = Shader.PropertyToID("_CellContrast");
        private static readonly int SeedId = Shader.PropertyToID("_Seed");
        private static readonly int CompanionOffsetId = Shader.PropertyToID("_CompanionOffset");
        private static readonly int CompanionRadiusId = Shader.PropertyToID("_CompanionRadius");
        private static readonly int CompanionColorId = Shader.PropertyToID("_CompanionColor");
        private static readonly int CompanionBrightnessId = Shader.PropertyToID("_CompanionBrightness");
        private static readonly int DopplerTintId = Shader.PropertyToID("_DopplerTint");

        public CelestialStarParameters Parameters { get { return parameters; } }
        public float DistanceM { get { return distance; } }
        public Shader StarShader { get { return starShader; } }

        public Vector3 WorldDirection
        {
            get
            {
                return parameters.Direction.sqrMagnitude > Mathf.Epsilon
                    ? parameters.Direction.normalized
                    : Vector3.forward;
            }
        }

        public GameObject Quad { get { return quad; } }

        /// <summary>Рендерер квада светила.</summary>
        internal Renderer QuadRenderer { get; private set; }

        public ICelestialViewContextSource ViewContextSource { get { return viewContextSource; } }

        /// <summary>Источник контекста вида для поправки светила на скорость.</summary>
        public void SetViewContextSource(ICelestialViewContextSource source)
        {
            viewContextSource = source;
        }

        /// <summary>
        /// Clears the camera cache and reapplies the serialized preset, building the quad and
        /// material the first time a shader is available.
        /// </summary>
        private void OnEnable()
        {
            resolvedCamera = null;
            Configure(parameters);
        }

        private void LateUpdate()
        {
            // Without a camera the star is not moved and stays where it was last placed.
            var cam = ResolveCamera();
            if (cam == null)
            {
                return;
            }
            // LateUpdate runs after every Update, so camera moves made in Update are already
            // applied when the star follows.
            PlaceFor(cam.transform.position, cam.farClipPlane);
        }

        private void OnDestroy()
        {
            Release();
        }

        /// <summary>
        /// Применяет пресет: при необходимости строит квад и материал, затем обновляет свойства материала
        /// и масштаб квада.
        /// </summary>
        public void Configure(CelestialStarParameters value)
        {
            // Stored before the build check, so a preset given while the shader is missing is kept
            // and applied on a later Configure or OnEnable.
            parameters = value;
            if (!EnsureBuilt())
            {
                return;
            }
            ApplyToMaterial();
            // Scale for the rest pose at the base distance. PlaceFor rescales if it later places
            // the star at another distance or under a speed pose.
            quad.transform.localScale = CelestialStarMath.QuadScale(parameters.AngularRadiusRad, distance, CurrentQuadExtent());
            scaledDistance = distance;
        }

        /// <summary>
        /// Ставит светило на этот кадр. Если контекст вида даёт позу с поправкой на скорость — используются
        /// её направление, поворот, угловой радиус и оттенок; иначе — поза покоя. <paramref name="farPlane" /> —
        /// дальняя плоскость камеры; по умолчанию без ограничения.
        /// </summary>
        public void PlaceFor(Vector3 cameraPosition, float farPlane = float.PositiveInfinity)
        {
            // The rest rotation is computed every frame and handed to the speed resolver as its
            // starting point.
            var restRotation = CelestialStarMath.ComputeRotation(parameters.Direction);
            if (CelestialSpeedMath.TryResolveForView(
                viewContextSource,
                parameters.Direction,
                restRotation,
                parameters.AngularRadiusRad,
                parameters.TemperatureKelvin,
                out var pose))
            {
                // The far-plane pull-in uses the speed-corrected angular radius, since a larger
                // apparent disk makes a larger glow.
                var placeDistance = PlacementDistance(pose.AngularRadiusRad, farPlane);
                transform.SetPositionAndRotation(
                    CelestialStarMath.ComputePosition(cameraPosition, pose.Direction, placeDistance),
                    pose.Rotation);
                ApplySpeedLook(pose.AngularRadiusRad, pose.Tint, placeDistance);
                speedApplied = true;
                return;
            }
            var restDistance = PlacementDistance(parameters.AngularRadiusRad, farPlane);
            transform.SetPositionAndRotation(
                CelestialStarMath.ComputePosition(cameraPosition, parameters.Direction, restDistance),
                restRotation);
            // Rescales and resets the tint to RestTint only when leaving a speed pose or when the
            // pull-in distance changed, for example after the far plane moved. Otherwise the scale
            // from Configure stands.
            if (speedApplied || restDistance != scaledDistance)
            {
                ApplySpeedLook(parameters.AngularRadiusRad, CelestialSpeedMath.RestTint, restDistance);
                speedApplied = false;
            }
        }

        /// <summary>
        /// Passes the full quad extent as the glow size, so the far-plane test covers corona and
        /// companion as well as the halo.
        /// </summary>
        private float PlacementDistance(float angularRadiusRad, float farPlane)
        {
            return CelestialStarMath.PlacementDistance(
                angularRadiusRad,
                distance,
                CurrentQuadExtent(),
                farPlane);
        }

        /// <summary>Масштаб квада и доплеровский оттенок для позы, поставленной в <see cref="PlaceFor" />.</summary>
        private void ApplySpeedLook(float angularRadiusRad, Vector4 tint, float placeDistance)
        {
            // Does nothing until EnsureBuilt has succeeded; the caller still updates speedApplied.
            if (quad == null || material == null)
            {
                return;
            }
            quad.transform.localScale = CelestialStarMath.QuadScale(angularRadiusRad, placeDistance, CurrentQuadExtent());
            scaledDistance = placeDistance;
            material.SetVector(DopplerTintId, tint);
        }

        /// <summary>
        /// Настройка инструментом сцены: пресет НЕ перезаписывает и квад НЕ создаёт — это сделает
        /// компонент по сохранённой ссылке на шейдер.
        /// </summary>
        public void ConfigureForEditor(Shader shader, Camera camera, float placeDistance)
        {
            starShader = shader;
            trackedCamera = camera;
            distance = placeDistance;
            // Clearing the cache and the warning flag lets the camera lookup and the
            // missing-shader warning run again under the new settings.
            resolvedCamera = null;
            warnedNoShader = false;

            // An existing quad is rescaled at once for the new distance; the material keeps its
            // current values.
            if (quad != null)
            {
                quad.transform.localScale = CelestialStarMath.QuadScale(parameters.AngularRadiusRad, distance, CurrentQuadExtent());
                scaledDistance = distance;
            }
        }

        public void Release()
        {
            // Only the material and quad owned by this rig are destroyed; the shared mesh is left.
            DestroyOwned(material);
            DestroyOwned(quad);
            material = null;
            quad = null;
            QuadRenderer = null;
        }

        /// <summary>Множитель квада поверх диска: корона, ореол и спутник текущего пресета.</summary>
        private float CurrentQuadExtent()
        {
            return CelestialStarMath.QuadExtent(
                parameters.CoronaOuterRadius,
                parameters.HaloRadius,
                parameters.HasCompanion,
                parameters.CompanionOffset,
                parameters.CompanionRadius);
        }

        private bool EnsureBuilt()
        {
            // Rebuilds when either the material or the quad is missing.
            if (material != null && quad != null)
            {
                return true;
            }
            // Returns false with nothing built, so Configure skips the material and scale steps.
            if (starShader == null)
            {
                if (!warnedNoShader)
                {
                    warnedNoShader = true;
                    Debug.LogWarning("[CelestialStarRig] starShader не назначен — светило не рисуется.", this);
                }
                return false;
            }
            // DontSave keeps the runtime material and quad out of saved scenes.
            material = new Material(starShader)
            {
                name = "CelestialStar (runtime)",
                hideFlags = HideFlags.DontSave
            };
            quad = new GameObject(QuadObjectName) { hideFlags = HideFlags.DontSave };
            // Parented without keeping world position, so the quad sits at the rig's origin and
            // follows the position and rotation PlaceFor sets on the rig.
            quad.transform.SetParent(transform, false);
            quad.AddComponent<MeshFilter>().sharedMesh = QuadMesh();
            var renderer = quad.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            QuadRenderer = renderer;
            // The sky quad casts and receives no shadows, uses no probes and writes no motion
            // vectors.
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            renderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            // Called after the quad has become a child of this object, whose hierarchy is passed
            // in.
            RenderLayers.SetSkyBodyHierarchy(gameObject);
            return true;
        }

        private void ApplyToMaterial()
        {
            var p = parameters;
            // Most values are clamped here to the ranges the tooltips give; SurfaceScale and Seed
            // pass through unchanged.
            material.SetVector(PhotosphereColorId, ToVector(p.PhotosphereColorLinear));
            material.SetFloat(BrightnessId, Mathf.Max(0f, p.Brightness));
            material.SetFloat(LimbDarkeningId, Mathf.Clamp01(p.LimbDarkening));
            material.SetFloat(CoronaIntensityId, Mathf.Clamp01(p.CoronaIntensity));
            material.SetFloat(CoronaOuterRadiusId, Mathf.Max(1f, p.CoronaOuterRadius));
            material.SetFloat(HaloIntensityId, Mathf.Max(0f, p.HaloIntensity));
            material.SetFloat(HaloRadiusId, Mathf.Max(1f, p.HaloRadius));
            material.SetFloat(MaxRadianceId, p.MaxRadiance > 0f ? p.MaxRadiance : CelestialStarParameters.NoRadianceCap);
            material.SetFloat(CoreWhiteId, Mathf.Max(0f, p.CoreWhite));
            material.SetFloat(CoronaIrregularityId, Mathf.Clamp01(p.CoronaIrregularity));
            material.SetFloat(GranulationContrastId, Mathf.Clamp(p.GranulationContrast, 0f, 0.5f));
            material.SetFloat(FaculaeAmountId, Mathf.Clamp01(p.FaculaeAmount));
            // The same extent that sizes the quad in Configure.
            material.SetFloat(QuadExtentId, CurrentQuadExtent());
            material.SetFloat(SurfaceStrengthId, Mathf.Clamp01(p.SurfaceStrength));
            material.SetFloat(SurfaceScaleId, p.SurfaceScale);
            material.SetFloat(SpotAmountId, Mathf.Clamp01(p.SpotAmount));
            // A non-positive spot scale falls back to the default preset's 2; a non-positive cell
            // scale below falls back to 1.5.
            material.SetFloat(SpotScaleId, p.SpotScale > 0f ? p.SpotScale : CelestialStarParameters.Default.SpotScale);
            material.SetFloat(SurfaceOctavesId, CelestialStarMath.ClampOctaves(p.SurfaceOctaves));
            material.SetFloat(LaneStrengthId, Mathf.Clamp01(p.LaneStrength));
            material.SetFloat(CellScaleId, p.CellScale > 0f ? p.CellScale : CelestialStarParameters.Default.CellScale);
            material.SetFloat(CellContrastId, Mathf.Clamp(p.CellContrast, 0f, 0.5f));
            material.SetFloat(SeedId, p.Seed);
            material.SetVector(CompanionOffsetId, new Vector4(p.CompanionOffset.x, p.CompanionOffset.y, 0f, 0f));
            material.SetFloat(CompanionRadiusId, Mathf.Max(0f, p.CompanionRadius));
            material.SetVector(CompanionColorId, ToVector(p.CompanionColorLinear));
            material.SetFloat(CompanionBrightnessId, Mathf.Max(0f, p.CompanionBrightness));
            // Map binds the texture and enables only its keyword. Procedural enables only its
            // keyword. None disables both keywords and unbinds the texture.
            var mode = CelestialStarMath.ResolveSurfaceMode(p.Kind, p.SurfaceMap != null, p.SurfaceStrength);
            material.SetTexture(SurfaceMapId, mode == CelestialStarSurfaceMode.Map ? p.SurfaceMap : null);
            SetKeyword(material, KeywordSurfaceMap, mode == CelestialStarSurfaceMode.Map);
            SetKeyword(material, KeywordSurfaceProcedural, mode == CelestialStarSurfaceMode.Procedural);
            SetKeyword(material, KeywordCompanion, p.HasCompanion);
        }

        private Camera ResolveCamera()
        {
            // An explicit camera always takes precedence and is not cached. Camera.main is looked
            // up only while the cache is empty or its camera has been destroyed.
            if (trackedCamera != null)
            {
                return trackedCamera;
            }
            if (resolvedCamera == null)
            {
                resolvedCamera = Camera.main;
            }
            return resolvedCamera;
        }

        private static void SetKeyword(Material target, string keyword, bool enabled)
        {
            if (enabled)
            {
                target.EnableKeyword(keyword);
            }
            else
            {
                target.DisableKeyword(keyword);
            }
        }

        private static Vector4 ToVector(Color linear)
        {
            // The colour's alpha is replaced by 0.
            return new Vector4(linear.r, linear.g, linear.b, 0f);
        }

        private static void DestroyOwned(UnityEngine.Object owned)
        {
            if (owned == null)
            {
                return;
            }
            // Destroy is deferred and meant for play mode; in edit mode DestroyImmediate is needed
            // instead.
            if (Application.isPlaying)
            {
                Destroy(owned);
            }
            else
            {
                DestroyImmediate(owned);
            }
        }

        /// <summary>Общий меш квада для всех экземпляров.</summary>
        private static Mesh QuadMesh()
        {
            // Built once while the static field holds a live mesh, then reused by every rig.
            if (sharedQuadMesh != null)
            {
                return sharedQuadMesh;
            }
            // Triangles (0,3,1) and (3,0,2) wind clockwise when seen from -Z, the side the normals
            // face. A camera looking along the quad's +Z therefore sees the front face.
            sharedQuadMesh = new Mesh
            {
                name = "CelestialStarQuad",
                hideFlags = HideFlags.DontSave,
                vertices = new[]
                {
                    new Vector3(-0.5f, -0.5f, 0f),
                    new Vector3(0.5f, -0.5f, 0f),
                    new Vector3(-0.5f, 0.5f, 0f),
                    new Vector3(0.5f, 0.5f, 0f)
                },
                uv = new[]
                {
                    new Vector2(0f, 0f),
                    new Vector2(1f, 0f),
                    new Vector2(0f, 1f),
                    new Vector2(1f, 1f)
                },
                normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back },
                triangles = new[] { 0, 3, 1, 3, 0, 2 }
            };
            // Bounds cover the flat unit square; the quad transform scales them to world size.
            sharedQuadMesh.RecalculateBounds();
            return sharedQuadMesh;
        }
    }
}
