/*
 * Editor asset holding the settings for building a planet preview clone: the source prefab, the
 * instance scale, and switches for how renderers are dimmed, hidden and stripped of shadows.
 * ToProcessingParams copies the processing settings into a runtime PlanetProcessingParams value.
 * The prefab and scale are read separately through their own properties.
 */
using UnityEngine;

namespace ALRALOR.Game
{
    [CreateAssetMenu(fileName = "PlanetBackdropProfile",
        menuName = "U2/Planet Backdrop Profile")]
    public sealed class PlanetBackdropProfile : ScriptableObject
    {
        /// <summary>
        /// Read through VendorPrefab; ToProcessingParams does not carry it, so the clone builder
        /// takes it separately.
        /// </summary>
        [Header("Тело")]
        [Tooltip("Vendor-префаб планеты (Planet 1.prefab). Клон превью строится " +
                 "ИЗ него под неактивным staging-root: сначала санитизация " +
                 "физики (~2200 Rigidbody+Collider), затем localScale и обработка.")]
        [SerializeField] private GameObject vendorPrefab;

        public GameObject VendorPrefab => vendorPrefab;

        /// <summary>
        /// The default of 3400 applies to new assets; the clone has to match the scene instance's
        /// scale to keep the same apparent size.
        /// </summary>
        [Tooltip("Масштаб инстанса тела (в сцене планета отскейлена " +
                 "override'ом инстанса; голый префаб root scale = 1). Клон превью " +
                 "должен повторить тот же угловой размер.")]
        [SerializeField] private float scale = 3400f;

        public float Scale => scale;

        [Header("Обработка (vendor-safe, через MaterialPropertyBlock)")]
        [Tooltip("Приглушать сферу+атмосферу (низкое альбедо газового гиганта).")]
        [SerializeField] private bool dimPlanet = true;

        /// <summary>
        /// Multiplied into _BaseColor only when dimPlanet is set, and only on renderers named in
        /// dimRendererNames.
        /// </summary>
        [Tooltip("Множитель _BaseColor для приглушаемых рендереров.")]
        [SerializeField] private Color planetTint = new Color(0.5f, 0.47f, 0.43f, 1f);

        /// <summary>
        /// Matched by renderer name, so renaming objects in the prefab silently removes them from
        /// dimming.
        /// </summary>
        [Tooltip("Имена рендереров, к которым применяется приглушение.")]
        [SerializeField] private string[] dimRendererNames = { "Planet", "Atmosphere" };

        [Tooltip("Отключить приём/отбрасывание реалтайм-теней у рендереров.")]
        [SerializeField] private bool disablePlanetShadows = true;

        [Tooltip("Скрыть отдельные астероиды кольца (~2200) по префиксу имени.")]
        [SerializeField] private bool hideRingAsteroids = true;

        /// <summary>
        /// A name prefix rather than an exact name, so every ring rock whose name starts with it is
        /// hidden.
        /// </summary>
        [Tooltip("Префикс имени рендереров камней кольца для скрытия.")]
        [SerializeField] private string ringAsteroidPrefix = "Asteroid";

        [Tooltip("Скрыть атмосферную оболочку планеты (голубой лимб).")]
        [SerializeField] private bool hideAtmosphere = true;

        [Tooltip("Имя рендерера атмосферной оболочки для скрытия.")]
        [SerializeField] private string atmosphereRendererName = "Atmosphere";

        /// <summary>
        /// Also exposed through SphereRendererName, so callers can find the sphere for the diameter
        /// measurement without building the params.
        /// </summary>
        [Tooltip("Имя рендерера центральной сферы — по его bounds замер диаметра.")]
        [SerializeField] private string sphereRendererName = "Planet";

        public string SphereRendererName => sphereRendererName;

        /// <summary>
        /// Рантайм-представление настройки обработки.
        /// </summary>
        public PlanetProcessingParams ToProcessingParams()
        {
            // DimRendererNames is passed as the same array reference, so editing the returned
            // array also edits this asset's list.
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
        /// Lets tests set the prefab and scale without the serializer; the processing switches keep
        /// their defaults.
        /// </summary>
        internal void Internal_ConfigureForTests(GameObject prefab, float instanceScale)
        {
            vendorPrefab = prefab;
            scale = instanceScale;
        }
    }
}
