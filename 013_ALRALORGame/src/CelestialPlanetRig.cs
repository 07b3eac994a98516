/*
 * Builds and drives one camera-following quad that draws a sky-filling planet disk with a runtime
 * material. Configure stores the parameters and lazily creates the material and child quad through
 * EnsureBuilt. It then checks the parameters with IsRenderable, pushes every surface, ring, storm,
 * moon, crater and spot value into the material, and sizes the quad from angular radius, distance
 * and the outer extent of ring or moons. Each LateUpdate, PlaceFor puts the rig at a fixed
 * distance from the tracked camera along the planet direction. While the view-context source
 * reports motion, position, quad scale and Doppler tint come from CelestialSpeedMath instead, and
 * the rest look is restored once motion stops. Release destroys the owned material and quad.
 */
using UnityEngine;

namespace ALRALOR.Game
{
    /// <summary>
    /// Параметры рисования диска планеты, заливающего небо (§ 25.5 презентации): направление на неё, её
    /// видимый размер и кольцо Сатурна. Подготовка сектора может заменить набор кольца.
    /// </summary>
    [System.Serializable]
    public struct CelestialPlanetParameters
    {
        /// <summary>
        /// A vector whose squared length is at or below Mathf.Epsilon fails IsRenderable. PlaceFor
        /// uses this direction both for the rest position and as the rest input to the speed pose.
        /// </summary>
        [Tooltip("Мировое направление ОТ камеры НА планету (нормализуется).")]
        public Vector3 Direction;

        /// <summary>
        /// Must be positive and finite for IsRenderable; NaN also fails, because the check is
        /// written as !(value &gt; 0).
        /// </summary>
        [Tooltip("Угловой радиус диска планеты, радианы.")]
        public float AngularRadiusRad;

        /// <summary>
        /// Combined with Direction in ComputeRotation and ToLocal to form the planet's own basis; a
        /// near-zero axis fails IsRenderable.
        /// </summary>
        [Tooltip("Ось планеты (мировая): её проекция на небо — «вверх» диска (полосы v4 идут поперёк).")]
        public Vector3 PoleAxis;

        /// <summary>Кольцо Сатурна (0.27.14): отсутствует → в шейдере тени нет, набор кольца не трогается.</summary>
        public bool HasRing;
        /// <summary>
        /// Read only when HasRing is true, both for validation and for material upload. Its
        /// OuterRadius also feeds CurrentExtent, which receives HasRing alongside it.
        /// </summary>
        public CelestialPlanetRing Ring;

        /// <summary>
        /// ApplyToMaterial normalizes this and converts it into the planet's local basis, so the
        /// lit side does not depend on where the camera looks.
        /// </summary>
        [Tooltip("Мировое направление на главное светило сектора: освещённая сторона — к нему.")]
        public Vector3 LightDirection;

        /// <summary>
        /// Passed only to CelestialSpeedMath from PlaceFor.
        /// </summary>
        [Tooltip("Температура главного светила сектора, K: планета и спутники светят его отражённым светом, поэтому на скорости их цвет и яркость меняются по ней (0.27.12, модель G2a). В покое не используется.")]
        public float LightTemperatureKelvin;

        /// <summary>
        /// When false, IsRenderable fails on its first check and Configure hides the quad.
        /// </summary>
        public bool HasShading;
        public CelestialPlanetShading Shading;

        /// <summary>
        /// Holds ring values but HasRing is false, so they are ignored. HasShading is also false,
        /// so these defaults alone fail IsRenderable with the missing-shading message until
        /// Configure receives real shading.
        /// </summary>
        public static CelestialPlanetParameters Default => new CelestialPlanetParameters
        {
            Direction = new Vector3(-0.912f, -0.154f, -0.38f),
            AngularRadiusRad = 0.05f,
            PoleAxis = Vector3.up,
            HasRing = false,
            Ring = new CelestialPlanetRing
            {
                InnerRadius = 1.5f,
                OuterRadius = 2.5f,
                Normal = Vector3.up,
                Opacity = 0.9f,
            },
            LightDirection = new Vector3(0.45f, 0.2f, 0.87f),
            LightTemperatureKelvin = 5800f,
            HasShading = false
        };

        /// <summary>Состояние планеты позволяет нарисовать полный объект без опоры на встроенный режим сцены.</summary>
        public bool IsRenderable(out string error)
        {
            // Checks run in order (shading present, shading valid, geometry, ring), and the first
            // failure decides the error text.
            if (!HasShading)
            {
                error = "planet shading parameters are missing";
                return false;
            }

            if (!Shading.IsValid(out error))
            {
                // The inner reason from Shading.IsValid is kept after the prefix.
                error = "planet shading is invalid: " + error;
                return false;
            }

            // !(x > 0f) rejects zero, negatives and NaN at once; infinity needs its own test
            // because it passes the comparison.
            if (!(AngularRadiusRad > 0f) || float.IsInfinity(AngularRadiusRad) ||
                Direction.sqrMagnitude <= Mathf.Epsilon ||
                PoleAxis.sqrMagnitude <= Mathf.Epsilon || LightDirection.sqrMagnitude <= Mathf.Epsilon)
            {
                error = "planet direction, pole, light or angular radius is invalid";
                return false;
            }

            if (HasRing)
            {
                // Outer radius must be strictly above inner, inner strictly positive, normal
                // non-zero and GapCount within 0..4. Example: inner 1.5 and outer 2.5 pass, while
                // inner = outer = 2 fails.
                if (!(Ring.OuterRadius > Ring.InnerRadius) || !(Ring.InnerRadius > 0f) ||
                    !(Ring.Normal.sqrMagnitude > Mathf.Epsilon) || Ring.GapCount < 0 ||
                    Ring.GapCount > 4)
                {
                    error = "ring radii, normal or gaps are invalid";
                    return false;
                }
            }

            // On success error is set to an empty string, so the out value is assigned on every
            // path.
            error = string.Empty;
            return true;
        }
    }

    /// <summary>
    /// v0.27.2: диск планеты, заливающий небо. Квадрат больше дальней плоскости, рисуется первым из SkyBodies
    /// (предшественник в NormalsAudit: CanvasCelestialPlanet). За позицией камеры следуют и слой, и квадрат —
    /// бесконечность без ложного параллакса.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class CelestialPlanetRig : MonoBehaviour
    {
        public const string QuadObjectName = "CelestialPlanet_Quad";
        public const string ShaderName = "U2/Sky/CelestialPlanet";
        /// <summary>
        /// SelectQualityVariant always leaves exactly one of these two keywords enabled.
        /// </summary>
        public const string KeywordLow = "SKY_PLANET_LOW";
        public const string KeywordHigh = "SKY_PLANET_HIGH";
        /// <summary>
        /// In metres; used as the placement radius and as an input to QuadScale.
        /// </summary>
        public const float DefaultDistance = 300000f;

        [Tooltip("Дистанция от камеры, м: ближе светила, угол квадрата — ближе дальней плоскости и дальности слоя SkyBodies.")]
        [SerializeField] private float distance = DefaultDistance;
        [SerializeField] private CelestialPlanetParameters parameters = CelestialPlanetParameters.Default;

        [Tooltip("Шейдер планеты (U2/Sky/CelestialPlanet). null — планета не рисуется (предупреждение в журнал).")]
        [SerializeField] private Shader planetShader;

        [Tooltip("Камера, за позицией которой следует планета. null — Camera.main.")]
        [SerializeField] private Camera trackedCamera;

        /// <summary>
        /// Caches Camera.main. OnEnable and ConfigureForEditor clear it so a different main camera
        /// can be picked up.
        /// </summary>
        private Camera resolvedCamera;
        private GameObject quad;
        private Material material;
        /// <summary>
        /// Limits the missing-shader warning to one log; ConfigureForEditor clears it so a new
        /// assignment can warn again.
        /// </summary>
        private bool warnedNoShader;

        /// <summary>
        /// Until SetQuality is called, Quality follows DefaultQuality for the current platform.
        /// </summary>
        private bool hasQualityOverride;
        private CelestialPlanetQuality qualityOverride;

        private ICelestialViewContextSource viewContextSource;
        /// <summary>
        /// True while the last PlaceFor used the moving pose, so the rest scale and tint are
        /// written back once when motion stops rather than every frame.
        /// </summary>
        private bool speedApplied;

        public CelestialPlanetParameters Parameters => parameters;
        public float DistanceM => distance;
        public Shader PlanetShader => planetShader;
        public GameObject Quad => quad;
        /// <summary>
        /// Null before EnsureBuilt succeeds and again after Release.
        /// </summary>
        internal Renderer QuadRenderer { get; private set; }

        /// <summary>
        /// Empty after a successful Configure; otherwise holds the missing-shader text or the
        /// IsRenderable message.
        /// </summary>
        public string NotRenderableReason { get; private set; } = string.Empty;

        /// <summary>
        /// ApplyToMaterial indexes SurfaceColors 0..3 directly, so shading must supply at least
        /// four colors.
        /// </summary>
        private static readonly int[] SurfaceColorIds = new[]
        {
            Shader.PropertyToID("_SurfaceColor0"), Shader.PropertyToID("_SurfaceColor1"),
            Shader.PropertyToID("_SurfaceColor2"), Shader.PropertyToID("_SurfaceColor3")
        };

        private static readonly int LocalLightDirectionId = Shader.PropertyToID("_LocalLightDirection");
        private static readonly int AmbientLightId = Shader.PropertyToID("_AmbientLight");
        private static readonly int LimbDarkeningId = Shader.PropertyToID("_LimbDarkening");
        private static readonly int RingColorId = Shader.PropertyToID("_RingColor");
        private static readonly int PlanetToOuterScaleId = Shader.PropertyToID("_PlanetToOuterScale");
        private static readonly int RingInnerRadiusId = Shader.PropertyToID("_RingInnerRadius");
        private static readonly int RingOuterRadiusId = Shader.PropertyToID("_RingOuterRadius");
        private static readonly int RingTiltRadId = Shader.PropertyToID("_RingTiltRad");
        private static readonly int RingOpacityId = Shader.PropertyToID("_RingOpacity");
        private static readonly int SurfaceSeedBytesId = Shader.PropertyToID("_SurfaceSeedBytes");
        private static readonly int BandParametersId = Shader.PropertyToID("_BandParameters");
        private static readonly int MaterialParametersId = Shader.PropertyToID("_MaterialParameters");
        private static readonly int StormCountId = Shader.PropertyToID("_StormCount");
        /// <summary>
        /// The length of three caps how many storms are uploaded.
        /// </summary>
        private static readonly int[] StormIds =
        {
            Shader.PropertyToID("_Storm0"), Shader.PropertyToID("_Storm1"), Shader.PropertyToID("_Storm2")
        };
        private static readonly int[] StormRotationIds =
        {
            Shader.PropertyToID("_StormRotation0"), Shader.PropertyToID("_StormRotation1"), Shader.PropertyToID("_StormRotation2")
        };
        private static readonly int RingDensityProfileId = Shader.PropertyToID("_RingDensityProfile");
        private static readonly int RingMaterialProfileId = Shader.PropertyToID("_RingMaterialProfile");
        private static readonly int RingMaterialParametersId = Shader.PropertyToID("_RingMaterialParameters");
        private static readonly int RingGapCountId = Shader.PropertyToID("_RingGapCount");
        private static readonly int RingGapCentersId = Shader.PropertyToID("_RingGapCenters");
        private static readonly int RingGapWidthsId = Shader.PropertyToID("_RingGapWidths");
        private static readonly int MoonCountId = Shader.PropertyToID("_MoonCount");
        /// <summary>
        /// The length of two caps how many moons are uploaded.
        /// </summary>
        private static readonly int[] MoonIds =
        {
            Shader.PropertyToID("_Moon0"), Shader.PropertyToID("_Moon1")
        };
        private static readonly int[] MoonColorIds =
        {
            Shader.PropertyToID("_MoonColor0"), Shader.PropertyToID("_MoonColor1")
        };
        private static readonly int CraterCountId = Shader.PropertyToID("_CraterCount");
        /// <summary>
        /// Twelve crater slots, but only three depth and three ejecta vectors, because each Vector4
        /// packs four crater values (3 × 4 = 12).
        /// </summary>
        private static readonly int[] CraterIds = BuildIds("_Crater", 12);
        private static readonly int[] CraterDepthIds = BuildIds("_CraterDepth", 3);
        private static readonly int[] CraterEjectaIds = BuildIds("_CraterEjecta", 3);
        private static readonly int RockyLookId = Shader.PropertyToID("_RockyLook");
        private static readonly int SpotCenterId = Shader.PropertyToID("_SpotCenter");
        private static readonly int SpotShapeId = Shader.PropertyToID("_SpotShape");
        private static readonly int SpotColorId = Shader.PropertyToID("_SpotColor");
        private static readonly int SpotWakeId = Shader.PropertyToID("_SpotWake");
        private static readonly int DopplerTintId = Shader.PropertyToID("_DopplerTint");

        /// <summary>
        /// Static, so every rig reuses one mesh, created on first use by QuadMesh.
        /// </summary>
        private static Mesh sharedQuadMesh;

        /// <summary>
        /// Источник инерциальных данных скорости для модели G3a на протяжении позы и материала. Задаётся из
        /// SkyBodiesRig вместе с настройкой включения; в покое планета никогда не меняет позу и тон.
        /// </summary>
        public ICelestialViewContextSource ViewContextSource => viewContextSource;

        /// <summary>
        /// Only stores the source; it takes effect on the next PlaceFor.
        /// </summary>
        public void SetViewContextSource(ICelestialViewContextSource source)
        {
            viewContextSource = source;
        }

        /// <summary>v0.27.3: тумблер PC Ultra. Не задан — дефолт платформы.</summary>
        public CelestialPlanetQuality Quality => hasQualityOverride ? qualityOverride : DefaultQuality();

        /// <summary>Дефолт платформы (0.27.12): WebGL — Low, остальное — High.</summary>
        public static CelestialPlanetQuality DefaultQuality()
        {
            return Application.platform == RuntimePlatform.WebGLPlayer ? CelestialPlanetQuality.Low : CelestialPlanetQuality.High;
        }

        /// <summary>
        /// Re-runs Configure with the stored parameters, so the material and quad are rebuilt after
        /// Release or refreshed after re-enable.
        /// </summary>
        private void OnEnable()
        {
            resolvedCamera = null;
            Configure(parameters);
        }

        private void LateUpdate()
        {
            // With no camera the rig is not moved this frame and keeps its last position.
            Camera cam = ResolveCamera();
            if (cam != null)
            {
                PlaceFor(cam.transform.position);
            }
        }

        private void OnDestroy()
        {
            Release();
        }

        /// <summary>Применить параметры планеты: собирает объект при необходимости, обновляет материал и квадрат.</summary>
        public void Configure(CelestialPlanetParameters value)
        {
            // Stored before building, so parameters given while the shader is missing are used by
            // the next Configure from OnEnable.
            parameters = value;
            // Fails only when no shader is assigned; EnsureBuilt has already set
            // NotRenderableReason in that case.
            if (!EnsureBuilt())
            {
                return;
            }

            if (!parameters.IsRenderable(out string error))
            {
                NotRenderableReason = error;
                // Deactivated rather than destroyed; an inactive quad also makes PlaceFor skip the
                // speed pose.
                quad.SetActive(false);
                return;
            }

            NotRenderableReason = string.Empty;
            ApplyToMaterial();
            quad.SetActive(true);
            // CurrentExtent enlarges the quad so a ring or moons beyond the disk still fit on it.
            quad.transform.localScale =
                CelestialPlanetMath.QuadScale(parameters.AngularRadiusRad, distance, CurrentExtent());
            // Rotation is set right away; position waits for the next PlaceFor.
            PlaceRotation();
        }

        /// <summary>Переключить качество и перевыбрать высокую либо облегчённую ветку материала.</summary>
        public void SetQuality(CelestialPlanetQuality value)
        {
            // The override persists. If the material is not built yet, ApplyToMaterial applies it
            // later through Quality.
            hasQualityOverride = true;
            qualityOverride = value;
            if (material != null)
            {
                SelectQualityVariant(material, value);
            }
        }

        /// <summary>Поставить диск за камеру: позиция следует ей, вращение — локальному базису планеты (не зависит от камеры).</summary>
        public void PlaceFor(Vector3 cameraPosition)
        {
            // The rest rotation is also passed in so the speed math can take the planet's up axis
            // from it.
            Quaternion restRotation = CelestialPlanetMath.ComputeRotation(parameters.Direction, parameters.PoleAxis);
            // The moving pose is used only when the quad exists and is active and
            // TryResolveForView returns true, i.e. a moving context plus valid direction and
            // radius.
            if (quad != null && quad.activeSelf
                                && CelestialSpeedMath.TryResolveForView(viewContextSource, parameters.Direction, restRotation,
                                    parameters.AngularRadiusRad, parameters.LightTemperatureKelvin, out CelestialSpeedPose pose))
            {
                // Position follows the transformed direction, so the disk shifts on the sky with
                // speed while the distance stays the same.
                transform.position = CelestialPlanetMath.ComputePosition(cameraPosition, pose.Direction, distance);
                transform.rotation = pose.Rotation;
                ApplySpeedLook(pose.AngularRadiusRad, pose.Tint);
                speedApplied = true;
                return;
            }

            transform.position = CelestialPlanetMath.ComputePosition(cameraPosition, parameters.Direction, distance);
            transform.rotation = restRotation;
            if (speedApplied)
            {
                // Restores the rest angular size and unit tint once, then clears the flag.
                ApplySpeedLook(parameters.AngularRadiusRad, CelestialSpeedMath.RestTint);
                speedApplied = false;
            }
        }

        /// <summary>Скорость не меняет модель и базисные оси диска: меняются только угловой размер квадрата и тон.</summary>
        private void ApplySpeedLook(float angularRadiusRad, Vector4 tint)
        {
            // Does nothing before EnsureBuilt has created the material and quad.
            if (quad == null || material == null)
            {
                return;
            }

            // The same extent is reused; only the angular radius and tint differ between rest and
            // moving looks.
            quad.transform.localScale = CelestialPlanetMath.QuadScale(angularRadiusRad, distance, CurrentExtent());
            material.SetVector(DopplerTintId, tint);
        }

        /// <summary>Назначает шейдер, камеру и дистанцию до Configure; квадрат считается в режиме authoring.</summary>
        public void ConfigureForEditor(Shader shader, Camera camera, float placeDistance)
        {
            // Does not call Configure. An existing quad is only rescaled for the new distance; the
            // material and parameters are left as they were.
            planetShader = shader;
            trackedCamera = camera;
            distance = placeDistance;
            resolvedCamera = null;
            warnedNoShader = false;
            if (quad != null)
            {
                quad.transform.localScale =
                    CelestialPlanetMath.QuadScale(parameters.AngularRadiusRad, distance, CurrentExtent());
            }
        }

        /// <summary>Удаляет материал и квадрат, собранные в play-time или режиме authoring (02-508).</summary>
        public void Release()
        {
            // References are nulled so the next EnsureBuilt creates fresh objects; the shared
            // static mesh is kept.
            DestroyOwned(material);
            DestroyOwned(quad);
            material = null;
            quad = null;
            QuadRenderer = null;
        }

        /// <summary>Повернуть диск по локальному базису планеты.</summary>
        private void PlaceRotation()
        {
            transform.rotation = CelestialPlanetMath.ComputeRotation(parameters.Direction, parameters.PoleAxis);
        }

        /// <summary>Внешний край квадрата в долях радиуса диска: 1 — кольца и спутника нет, иначе тот, что дальше.</summary>
        private float CurrentExtent()
        {
            return CelestialPlanetMath.QuadExtent(parameters.HasRing, parameters.Ring.OuterRadius, parameters.Shading.Moons);
        }

        private bool EnsureBuilt()
        {
            // An existing build is reused, so repeated Configure calls only update values.
            if (material != null && quad != null)
            {
                return true;
            }

            if (planetShader == null)
            {
                if (!warnedNoShader)
                {
                    warnedNoShader = true;
                    Debug.LogWarning("[CelestialPlanetRig] planetShader не назначен — планета не рисуется.", this);
                }

                NotRenderableReason = "planet shader is missing";
                return false;
            }

            // DontSave keeps the runtime material and quad out of saved scenes.
            material = new Material(planetShader) { name = "CelestialPlanet (runtime)", hideFlags = HideFlags.DontSave };

            quad = new GameObject(QuadObjectName) { hideFlags = HideFlags.DontSave };
            // worldPositionStays is false, so the quad sits at the rig's origin and inherits its
            // pose; only its local scale is set later.
            quad.transform.SetParent(transform, false);
            quad.AddComponent<MeshFilter>().sharedMesh = QuadMesh();
            MeshRenderer renderer = quad.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            QuadRenderer = renderer;
            // The quad travels with the camera every frame, so shadows, probes and per-object
            // motion vectors are all switched off.
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            renderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            RenderLayers.SetSkyBodyHierarchy(gameObject);
            return true;
        }

        private static void SelectQualityVariant(Material target, CelestialPlanetQuality value)
        {
            // Any value other than High selects the Low keyword.
            if (value == CelestialPlanetQuality.High)
            {
                target.DisableKeyword(KeywordLow);
                target.EnableKeyword(KeywordHigh);
                return;
            }

            target.DisableKeyword(KeywordHigh);
            target.EnableKeyword(KeywordLow);
        }

        private void ApplyToMaterial()
        {
            CelestialPlanetParameters p = parameters;
            CelestialPlanetShading s = p.Shading;
            for (int i = 0; i < SurfaceColorIds.Length; i++)
            {
                // NonNegative zeroes negative channels but leaves values above 1 unchanged.
                material.SetColor(SurfaceColorIds[i], NonNegative(s.SurfaceColors[i]));
            }

            // Fallback for a zero vector, although IsRenderable already rejects that case before
            // this runs.
            Vector3 light = p.LightDirection.sqrMagnitude > Mathf.Epsilon ? p.LightDirection.normalized : Vector3.forward;
            // Converted into the planet basis built from Direction and PoleAxis, matching the
            // rotation set on the rig.
            material.SetVector(LocalLightDirectionId, (Vector4)CelestialPlanetMath.ToLocal(light, p.Direction, p.PoleAxis));
            // Ambient is held to 0..0.25 and limb darkening to 0..1.
            material.SetFloat(AmbientLightId, Mathf.Clamp(s.AmbientLight, 0f, 0.25f));
            material.SetFloat(LimbDarkeningId, Mathf.Clamp01(s.LimbDarkening));
            material.SetFloat(PlanetToOuterScaleId, CurrentExtent());
            ApplyRing(p);

            material.SetVector(SurfaceSeedBytesId, s.SeedBytes);
            // Frequency is clamped to 0..64, warp to 0..4 and contrast to 0..1; w stays 0.
            material.SetVector(BandParametersId, new Vector4(
                Mathf.Clamp(s.BandFrequency, 0f, 64f),
                Mathf.Clamp(s.BandWarp, 0f, 4f),
                Mathf.Clamp01(s.BandContrast), 0f));
            // ShaderClass is clamped to 0..3, and InsideLimb goes in w.
            material.SetVector(MaterialParametersId, new Vector4(
                Mathf.Clamp(s.ShaderClass, 0f, 3f),
                0f, 0f, Mathf.Clamp01(s.InsideLimb)));
            // Count is min(Storms.Length, 3). Example: five storms upload three; one storm leaves
            // slots 1 and 2 zeroed with rotation (1,0,0,0). StormRotations must be as long as the
            // uploaded count.
            int storms = Mathf.Min(s.Storms.Length, StormIds.Length);
            material.SetFloat(StormCountId, storms);
            for (int i = 0; i < StormIds.Length; i++)
            {
                Vector4 storm = i < storms ? s.Storms[i] : Vector4.zero;
                material.SetVector(StormIds[i], new Vector4(
                    storm.x, storm.y, Mathf.Max(0f, storm.z), Mathf.Clamp01(storm.w)));
                material.SetVector(StormRotationIds[i], i < storms ? s.StormRotations[i] : new Vector4(1f, 0f, 0f, 0f));
            }

            // Up to two moons. Unused slots get zero vectors and Color.clear, so values from an
            // earlier Configure never remain.
            int moons = Mathf.Min(s.Moons.Length, MoonIds.Length);
            material.SetFloat(MoonCountId, moons);
            for (int i = 0; i < MoonIds.Length; i++)
            {
                Vector4 moon = i < moons ? s.Moons[i] : Vector4.zero;
                material.SetVector(MoonIds[i], new Vector4(
                    moon.x, moon.y, Mathf.Max(0f, moon.z), Mathf.Clamp01(moon.w)));
                material.SetColor(MoonColorIds[i], i < moons ? NonNegative(s.MoonColors[i]) : Color.clear);
            }

            // Up to twelve craters; unused slots get (0,0,1,0) and zero depth and ejecta.
            int craters = Mathf.Min(s.Craters.Length, CraterIds.Length);
            material.SetFloat(CraterCountId, craters);
            var craterDepth = new Vector4[CraterDepthIds.Length];
            var craterEjecta = new Vector4[CraterEjectaIds.Length];
            for (int i = 0; i < CraterIds.Length; i++)
            {
                material.SetVector(CraterIds[i], i < craters ? s.Craters[i] : new Vector4(0f, 0f, 1f, 0f));
                // Crater i lands in vector i / 4, component i % 4. Example: crater 9 goes to
                // vector 2, component 1.
                craterDepth[i / 4][i % 4] = i < craters ? s.CraterDepths[i] : 0f;
                craterEjecta[i / 4][i % 4] = i < craters ? Mathf.Clamp01(s.CraterEjecta[i]) : 0f;
            }

            for (int i = 0; i < CraterDepthIds.Length; i++)
            {
                material.SetVector(CraterDepthIds[i], craterDepth[i]);
                material.SetVector(CraterEjectaIds[i], craterEjecta[i]);
            }

            material.SetFloat(RockyLookId, Mathf.Clamp01(s.RockyLook));
            // With a spot, the center is normalized; otherwise a fixed placeholder direction is
            // sent and w = 0 marks the spot as absent.
            Vector3 spot = s.HasSpot ? s.SpotCenter.normalized
                : new Vector3(0f, -0.37f, 0.93f);
            material.SetVector(SpotCenterId, new Vector4(spot.x, spot.y, spot.z, s.HasSpot ? 1f : 0f));
            // Semi-major axis is at least 0.001, elongation at least 1, contrast within 0..1;
            // swirl phase is passed through.
            material.SetVector(SpotShapeId, new Vector4(Mathf.Max(
                0.001f, s.SpotSemiMajor), Mathf.Max(
                    1f, s.SpotElongation),
                    Mathf.Clamp01(s.SpotContrast), s.SpotSwirlPhase));
            material.SetColor(SpotColorId, NonNegative(s.HasSpot ? s.SpotColor : Color.black));
            material.SetFloat(SpotWakeId, s.HasSpot ? Mathf.Max(0f, s.SpotWake) : 0f);
            // Re-applied on each Configure, so the override, or the platform default, always wins
            // over whatever the material held before.
            SelectQualityVariant(material, Quality);
        }

        /// <summary>Кольцо заходит на квадрат, а тени в экранном пространстве (§ 25.5.3). Без кольца значения игнорируются.</summary>
        private void ApplyRing(CelestialPlanetParameters p)
        {
            // Without a ring, every ring property is still written: opacity 0, gap count 0 and
            // both radii 1, so no earlier ring values remain.
            if (!p.HasRing)
            {
                material.SetColor(RingColorId, new Color(0.37f, 0.34f, 0.29f, 0.94f));
                material.SetFloat(RingInnerRadiusId, 1f);
                material.SetFloat(RingOuterRadiusId, 1f);
                material.SetFloat(RingTiltRadId, 0f);
                material.SetFloat(RingOpacityId, 0f);
                material.SetFloat(RingDensityProfileId, 0f);
                material.SetFloat(RingMaterialProfileId, 3f);
                material.SetVector(RingMaterialParametersId, Vector4.zero);
                material.SetFloat(RingGapCountId, 0f);
                material.SetVector(RingGapCentersId, Vector4.zero);
                material.SetVector(RingGapWidthsId, Vector4.zero);
                return;
            }

            CelestialPlanetRing ring = p.Ring;
            // The normal is moved into the planet's local basis before the tilt angle is derived
            // from it.
            Vector3 normal = CelestialPlanetMath.ToLocal(ring.Normal.normalized, p.Direction, p.PoleAxis);
            material.SetColor(RingColorId, NonNegative(ring.Color));
            material.SetFloat(RingInnerRadiusId, Mathf.Max(0f, ring.InnerRadius));
            // Outer radius is never written below inner, even though IsRenderable already requires
            // outer > inner.
            material.SetFloat(RingOuterRadiusId, Mathf.Max(ring.InnerRadius, ring.OuterRadius));
            material.SetFloat(RingTiltRadId, CelestialPlanetMath.RingTiltRad(normal));
            material.SetFloat(RingOpacityId, Mathf.Clamp01(ring.Opacity));
            material.SetFloat(RingDensityProfileId, Mathf.Clamp(ring.DensityProfile, 0f, 3f));
            material.SetFloat(RingMaterialProfileId, Mathf.Clamp(ring.MaterialProfile, 0f, 3f));
            material.SetVector(RingMaterialParametersId, new Vector4(Mathf.Clamp01(ring.ZoneDensity), 0f, 0f, 0f));
            // Clamped again to 0..4, the same range IsRenderable enforces.
            material.SetFloat(RingGapCountId, Mathf.Clamp(ring.GapCount, 0, 4));
            material.SetVector(RingGapCentersId, ring.GapCenters);
            material.SetVector(RingGapWidthsId, ring.GapWidths);
        }

        private Camera ResolveCamera()
        {
            // An explicitly assigned camera always takes priority over the Camera.main fallback.
            if (trackedCamera != null)
            {
                return trackedCamera;
            }

            // Фолбэк для единственной камеры на сцене (PlanetTestScene). Камеры split-screen регистрируют
            // следящие компоненты явно, иначе их слои путались бы между собой.
            if (resolvedCamera == null)
            {
                // While Camera.main returns null, the cache stays null and the lookup repeats on
                // every frame.
                resolvedCamera = Camera.main;
            }

            return resolvedCamera;
        }

        private static Color NonNegative(Color c)
        {
            // Alpha is clamped too; there is no upper bound, so HDR values pass through.
            return new Color(Mathf.Max(0f, c.r), Mathf.Max(0f, c.g), Mathf.Max(0f, c.b), Mathf.Max(0f, c.a));
        }

        /// <summary>
        /// Example: prefix "_Crater" with count 12 yields IDs for "_Crater0" through "_Crater11".
        /// </summary>
        private static int[] BuildIds(string prefix, int count)
        {
            var ids = new int[count];
            for (int i = 0; i < count; i++)
            {
                ids[i] = Shader.PropertyToID(prefix + i);
            }

            return ids;
        }

        private static void DestroyOwned(Object owned)
        {
            if (owned == null)
            {
                return;
            }

            // Play mode uses deferred Destroy; edit mode needs DestroyImmediate for the object to
            // be removed at once.
            if (Application.isPlaying)
            {
                Destroy(owned);
            }
            else
            {
                DestroyImmediate(owned);
            }
        }

        /// <summary>Глобальный квадрат одной нормали: DontSave-объект не задерживается общим экземпляром Editor-режима.</summary>
        private static Mesh QuadMesh()
        {
            // Built lazily; if the shared mesh has been destroyed, the Unity null check fails and
            // a new one is created.
            if (sharedQuadMesh != null)
            {
                return sharedQuadMesh;
            }

            // A 1×1 quad centered at the origin in the XY plane with normals facing −Z; the quad's
            // localScale sets its real size.
            var mesh = new Mesh
            {
                name = "CelestialPlanetQuad",
                hideFlags = HideFlags.DontSave,
                vertices = new[]
                {
                    new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                    new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f)
                },
                uv = new[]
                {
                    new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f)
                },
                normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back },
                triangles = new[] { 0, 3, 1, 3, 0, 2 }
            };
            sharedQuadMesh = mesh;
            // Bounds are recalculated after the vertices are set so culling sees the full quad.
            sharedQuadMesh.RecalculateBounds();
            return sharedQuadMesh;
        }
    }
}
