/*
 * Keeps a gas-giant body placed relative to a camera and prepares that body once before placing
 * it. LateUpdate and EnsurePlanetProcessedNow both look up the camera and body, each from a
 * serialized reference or else from a cached lookup. The first time the body is active in the
 * hierarchy, the inspector settings go to PlanetProcessing.Apply, and the sphere diameter it
 * returns is stored. Every later positioning call passes that diameter, with the camera position,
 * direction, distance and offset, to SkyAnchorMath. OnEnable clears the caches and the processed
 * flag, so re-enabling the component repeats the lookup and the processing.
 */
using UnityEngine;

namespace ALRALOR.Game
{
    /// <summary>
    /// Пин газового гиганта (Юпитер/Сатурн) в фиксированном направлении от камеры с вертикальным сдвигом.
    ///
    /// Из-за follow (нет параллакса) дистанция не влияет на вид — только scale задаёт
    /// угловой размер. Поэтому дистанцию держим УМЕРЕННОЙ (~280 км), чтобы far clip оставался
    /// малым и depth-буфер не давал артефактов прозрачности.
    ///
    /// Скрипт:
    ///  - один раз обрабатывает тело гиганта (приглушение, тени, скрытие камней кольца и атмосферы),
    ///  - каждый кадр размещает root=camera+worldDirection*distance+Vector3.up*dy, dy=verticalOffsetInDiameters*D,
    ///    где D — диаметр центральной сферы, замеренный при обработке.
    ///
    /// Размер/сдвиг — exposed параметры (distance, verticalOffsetInDiameters).
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class GasGiantSky : MonoBehaviour
    {
        [Tooltip("Имя GameObject тела для поиска, если ссылка body не задана.")]
        [SerializeField] private string bodyName = "MVP0_Background_Planet";

        [Tooltip("Тело газового гиганта (корневой transform prefab-инстанса). Если null — ищется по имени bodyName. Unity fake-null: проверяем явным == null.")]
        [SerializeField] private Transform body;

        [Tooltip("Камера, за позицией которой следует гигант. Если null — берётся Camera.main. Unity fake-null: проверяем явным == null.")]
        [SerializeField] private Camera trackedCamera;

        [Tooltip("Мировое направление ОТ камеры НА гигант (нормализуется в рантайме). Фаза освещения: чтобы к камере была повёрнута освещённая (дневная) сторона, гигант ставится ПРОТИВ солнца (sunWorldDirection ~0.45,0.20,0.87) — иначе виден тонкий ночной серп. Текущее: влево, ниже эклиптики, угол к солнцу ~123° → ~77% освещённой стороны (яркий gibbous).")]
        [SerializeField] private Vector3 worldDirection = new Vector3(-0.6f, -0.28f, -0.25f);

        [Tooltip("Дистанция размещения гиганта от камеры, метры. ВАЖНО: из-за follow (нет параллакса) дистанция НЕ влияет на вид — только scale/distance задаёт угловой размер. Держим дистанцию умеренной (280 км), чтобы far clip оставался малым (450000) и depth-буфер не давал артефактов прозрачности (на 1000 км + far clip 1.6 млн планета просвечивала). Контракт «кольцо вне 100 км поля» считается по РЕАЛЬНОЙ near-edge, с двумя поправками: (1) XZ-проекция worldDirection ~0.918 (XZ-дистанция центра = 0.918*D); (2) vertical offset гасит вниз-компоненту dir и уменьшает евклидову дистанцию центра. Замер: кольцо 3.8x планеты; scale 3400 → кольцо радиус ~136 км. При D=280 км: XZ near-край ~122 км, Euclidean ~125 км (ВНЕ 100 км поля и за станциями ~103 км), far-край ~396 км в пределах cull 420000 / far clip 450000, сфера ~35 км. Масштаб = весь объект целиком (шар+кольца) пропорционально. Это потолок размера для single-camera при 250 км; крупнее — нужен отдельный background-render.")]
        [SerializeField] private float distance = 280000f;

        [Header("Яркость (низкое альбедо газового гиганта)")]
        [Tooltip("Приглушать планету, чтобы она не конкурировала со звездой. Газовые гиганты (Юпитер/Сатурн) имеют низкое альбедо. Реализовано через MaterialPropertyBlock — vendor-материал не модифицируется.")]
        [SerializeField] private bool dimPlanet = true;

        [Tooltip("Множитель _BaseColor для сферы планеты и атмосферы (умножается на текстуру-альбедо). Белый (1,1,1) = без изменений; ~0.5 = вдвое темнее. Лёгкий тёплый сдвиг даёт десатурацию.")]
        [SerializeField] private Color planetTint = new Color(0.50f, 0.47f, 0.43f, 1f);

        [Tooltip("Имена дочерних рендереров, к которым применяется приглушение (сфера и атмосферная оболочка). Кольца НЕ приглушаются.")]
        [SerializeField] private string[] dimRendererNames = { "Planet", "Atmosphere" };

        [Header("Вертикальный сдвиг")]
        [Tooltip("Поднять гигант по мировой оси Y на N диаметров центральной сферы. 1 = на один диаметр вверх. Диаметр замеряется из bounds рендерера сферы в рантайме, поэтому сдвиг держится при любом scale.")]
        [SerializeField] private float verticalOffsetInDiameters = 1f;

        [Tooltip("Имя рендерера центральной сферы — по его bounds замеряется диаметр для вертикального сдвига.")]
        [SerializeField] private string sphereRendererName = "Planet";

        [Header("Тени фона")]
        [Tooltip("Отключить приём/отбрасывание реалтайм-теней у рендереров гиганта. Кольцо (радиус ~136 км) много больше URP shadow distance (2000 м), поэтому дальние астероиды кольца попадают за границу shadow distance и затеняются по плоскости, перпендикулярной взгляду камеры. Далёкому фону реалтайм-тени не нужны, а поднимать shadow distance до 136 км нельзя — убьёт качество теней геймплея.")]
        [SerializeField] private bool disablePlanetShadows = true;

        [Header("Производительность")]
        [Tooltip("Скрыть отдельные астероиды кольца (рендереры с именем, начинающимся на 'Asteroid'). У ассета их ~2200 без GPU instancing — на крупном масштабе это просаживает FPS и корабль дёргается в движении. Полосы-кольца (High Quality Planet Rings) остаются. Runtime-тоггл, ассет не трогаем.")]
        [SerializeField] private bool hideRingAsteroids = true;

        [Tooltip("Префикс имени рендереров камней кольца для скрытия.")]
        [SerializeField] private string ringAsteroidPrefix = "Asteroid";

        [Header("Диагностика мельтешания (WebGL, дальний задник)")]
        [Tooltip("Скрыть атмосферную оболочку планеты (голубой лимб). Выбор аэстетический: лимб признан лишним для cassette-futurism задника. Поверхностное мельтешание сферы (z-fight со скайбоксом на 280 км) лечится отдельно — подъёмом near clip камеры в CameraFollow, а не оболочкой.")]
        [SerializeField] private bool hideAtmosphere = true;

        [Tooltip("Имя рендерера атмосферной оболочки для скрытия.")]
        [SerializeField] private string atmosphereRendererName = "Atmosphere";

        /// <summary>
        /// Cache for the Camera.main fallback; it is only consulted when trackedCamera is null.
        /// </summary>
        private Camera resolvedCamera;
        private Transform resolvedBody;
        /// <summary>
        /// Set only after Apply has run; while the body is inactive it stays false, so processing
        /// is retried on the next call.
        /// </summary>
        private bool processed;
        /// <summary>
        /// Zero until processing succeeds. LateUpdate still positions the body while processing is
        /// pending, passing 0 as the diameter.
        /// </summary>
        private float sphereDiameter;

        /// <summary>
        /// Read-only views of the anchor settings, so other code can reproduce the same placement.
        /// </summary>
        public Vector3 AnchorWorldDirection => worldDirection;
        public float AnchorDistanceM => distance;
        public float AnchorVerticalOffsetInDiameters => verticalOffsetInDiameters;
        public string AnchorSphereRendererName => sphereRendererName;

        public Transform ResolveBodyTransform()
        {
            // Uses the same lookup as LateUpdate, so calling it may run GameObject.Find and fill
            // the cache.
            return ResolveBody();
        }

        /// <summary>
        /// Processes and places the body immediately instead of waiting for LateUpdate. Unlike
        /// LateUpdate, it checks the body before the camera.
        /// </summary>
        public void EnsurePlanetProcessedNow()
        {
            Transform bodyRoot = ResolveBody();
            if (bodyRoot == null)
            {
                return;
            }

            EnsurePlanetProcessed(bodyRoot);
            // Positions the body only when processing has actually happened, so sphereDiameter
            // holds a measured value rather than 0.
            if (processed)
            {
                Camera cam = ResolveCamera();
                if (cam != null)
                {
                    PositionBodyForCamera(bodyRoot, cam);
                }
            }
        }

        /// <summary>
        /// Clears state so each enable starts over: a destroyed or swapped body or camera is looked
        /// up again, and processing runs again on the next call.
        /// </summary>
        private void OnEnable()
        {
            resolvedCamera = null;
            resolvedBody = null;
            processed = false;
            sphereDiameter = 0f;
        }

        /// <summary>
        /// LateUpdate runs after every Update in the frame, so a camera moved during Update is
        /// followed from its final position. Skipping this method leaves the body where it was last
        /// placed.
        /// </summary>
        private void LateUpdate()
        {
            Camera cam = ResolveCamera();
            if (cam == null)
            {
                return;
            }

            Transform bodyRoot = ResolveBody();
            if (bodyRoot == null)
            {
                return;
            }

            EnsurePlanetProcessed(bodyRoot);
            // Processing comes first so that, on the frame it succeeds, the new diameter is
            // already used for the vertical offset.
            PositionBodyForCamera(bodyRoot, cam);
        }

        private void PositionBodyForCamera(Transform bodyRoot, Camera cam)
        {
            // Only the world position is written, and it is written on every call; the body's
            // rotation and scale are not changed here.
            bodyRoot.position = SkyAnchorMath.ComputeBodyPosition(
                cam.transform.position,
                worldDirection,
                distance,
                sphereDiameter,
                verticalOffsetInDiameters);
        }

        private void EnsurePlanetProcessed(Transform bodyRoot)
        {
            if (processed)
            {
                return;
            }

            // An inactive body is left unprocessed and processed stays false, so the attempt
            // repeats once the body becomes active.
            if (!bodyRoot.gameObject.activeInHierarchy)
            {
                return;
            }

            PlanetProcessingParams parameters = BuildProcessingParams();
            // `in` passes the parameter struct by read-only reference. The return value is the
            // only source of sphereDiameter.
            sphereDiameter = PlanetProcessing.Apply(bodyRoot.gameObject, in parameters);
            processed = true;
        }

        /// <summary>
        /// These values are captured once, at processing time, so later changes to the dimming,
        /// shadow or hiding fields have no effect until the next enable. Direction, distance and
        /// vertical offset, by contrast, are read on every positioning call.
        /// </summary>
        private PlanetProcessingParams BuildProcessingParams()
        {
            return new PlanetProcessingParams
            {
                DimPlanet = dimPlanet,
                PlanetTint = planetTint,
                DimRendererNames = dimRendererNames,
                DisablePlanetShadows = disablePlanetShadows,
                HideRingAsteroids = hideRingAsteroids,
                RingAsteroidPrefix = ringAsteroidPrefix,
                HideAtmosphere = hideAtmosphere,
                AtmosphereRendererName = atmosphereRendererName,
                SphereRendererName = sphereRendererName
            };
        }

        /// <summary>
        /// Test hooks that reach private state without going through a frame update.
        /// </summary>
        internal void Internal_EnsurePlanetProcessedForTests(Transform bodyRoot)
        {
            EnsurePlanetProcessed(bodyRoot);
        }

        internal bool Internal_ProcessedForTests => processed;

        internal float Internal_SphereDiameterForTests => sphereDiameter;

        internal void Internal_SetTrackedCameraForTests(Camera cam)
        {
            trackedCamera = cam;
        }

        private Camera ResolveCamera()
        {
            // An assigned trackedCamera wins on every call, so setting it at runtime, for example
            // through the test hook, takes effect immediately.
            if (trackedCamera != null)
            {
                return trackedCamera;
            }

            // Unity's overloaded == also treats a destroyed camera as null, so a new main camera
            // is picked up after the old one is destroyed.
            if (resolvedCamera == null)
            {
                resolvedCamera = Camera.main;
            }

            return resolvedCamera;
        }

        private Transform ResolveBody()
        {
            if (body != null)
            {
                return body;
            }

            // An empty bodyName skips the search, and the method then returns null. A failed
            // search leaves the cache null, so GameObject.Find runs again on every call until an
            // active object with that name exists.
            if (resolvedBody == null && !string.IsNullOrEmpty(bodyName))
            {
                GameObject bodyObject = GameObject.Find(bodyName);
                if (bodyObject != null)
                {
                    resolvedBody = bodyObject.transform;
                }
            }

            return resolvedBody;
        }
    }
}
