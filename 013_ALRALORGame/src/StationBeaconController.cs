using System.Collections.Generic;
using ALRALOR.Network;
using ALRALOR.Network.Docking;
using ALRALOR.Network.Session;
using ALRALOR.Network.World;
using UnityEngine;

namespace ALRALOR.Game
{
    /// <summary>
    /// Station-beacon proximity light — "press this when you're in the dock zone."
    ///
    /// Passive observer driven by the network bootstrap. It reads this station's snapshot
    /// from the <see cref="RenderSnapshotStore"/> and classifies the local ship's distance
    /// and speed with <see cref="DockingProximityModel"/>, using zone hysteresis on the
    /// last-applied level. It then tints the beacon renderers with a traffic-light colour
    /// that pulses between a dim and a bright level:
    ///   * DockReady → green;
    ///   * DockRange / CommZoneNear → amber;
    ///   * otherwise → neutral idle colour.
    /// When the ship is docked at (or being towed into) this station, the beacon shows a
    /// steady green.
    /// Thresholds come from the station snapshot. The dev defaults are only the fallback
    /// when the server did not send a value. Never transmits, never claims a dock.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class StationBeaconController : MonoBehaviour
    {
        /// <summary>Shader every auto-created beacon marker MUST resolve to.</summary>
        public const string PerimeterShaderName = "Universal Render Pipeline/Unlit";

        /// <summary>
        /// Entity ids at or above this base belong to stations; the station id is the difference,
        /// so 0xF0000005 gives station 5. A station id of 0 is treated as "no station" throughout.
        /// </summary>
        private const uint StationEntityIdBase = 0xF0000000u;

        [Header("References")]
        [Tooltip("Сетевой bootstrap — источник трекера близости. Если null — Awake ищет в сцене.")]
        [SerializeField] private NetworkBootstrap bootstrap;
        [Tooltip("Опциональный кастомный Renderer маяка (красится вместо авто-кольца). Если null — Awake создаёт кольцо периметр-маркеров. Оператор может назначить свой меш из префаба.")]
        [SerializeField] private Renderer beaconRenderer;
        [Tooltip("Вертикальное смещение кольца от плоскости станции (метры). 0 = в плоскости.")]
        [SerializeField] private float perimeterHeightOffset_m;

        [Header("Светофор (Brand Bible §2, синхронно с кнопкой §4.3)")]
        [SerializeField] private Color greenColor = new Color(0.478f, 0.667f, 0.322f);
        [SerializeField] private Color amberColor = new Color(1.000f, 0.667f, 0.200f);
        [SerializeField] private Color warnColor = new Color(0.824f, 0.231f, 0.173f);

        [Tooltip("Нейтральный цвет маяка вдали / вне докинг-зоны (станция «здесь», но UI ещё нет).")]
        [SerializeField] private Color idleColor = new Color(0.5f, 0.55f, 0.6f);

        [Header("Пульс")]
        [Tooltip("Период пульса, с. Мягкий approach-маяк (не тревожная частая мигалка).")]
        [SerializeField] private float pulsePeriodS = 1.8f;
        [Tooltip("Минимальная яркость (дно пульса, множитель цвета).")]
        [Range(0f, 1f)]
        [SerializeField] private float minBrightness = 0.35f;
        [Tooltip("Максимальная яркость (пик пульса, множитель цвета).")]
        [Range(0f, 1f)]
        [SerializeField] private float maxBrightness = 1f;

        [Header("Периметр-кольцо (если beaconRenderer не назначен)")]
        [Tooltip("Радиус кольца маркеров вокруг станции (метры). Обозначает РЕАЛЬНУЮ зону стыковки: зеркалит серверный StationConfig.DockRadius_m (≈500 — где разрешается стыковка), чтобы корабль был ВНУТРИ периметра при DockReady (смоук оператора 2026-07-04: кольцо 150 м выглядело меньше зоны). Client-side (сервер радиус не шлёт → зеркалим значением; авторитетная передача dock_radius по proto — U2-z756; баланс размера зоны vs визуала станции — U2-fs0a). Оператор тюнит на живой сборке.")]
        [SerializeField] private float perimeterRadius_m = 500f;
        [Tooltip("Число маркеров в кольце. Больше = плотнее периметр, дороже. 24 — читаемое кольцо на 500 м.")]
        [Range(4, 48)]
        [SerializeField] private int perimeterMarkerCount = 24;
        [Tooltip("Масштаб одного маркера-сферы (метры). Виден на подлёте; far-видимость — слой Landmark.")]
        [SerializeField] private float perimeterMarkerScale = 15f;

        [Header("Пороги зон — dev-default (fallback до server-authoritative, U2-ju3s)")]
        [Tooltip("Client-side FALLBACK для commRadius/speedThreshold (как у кнопки) — используется ТОЛЬКО когда сервер не прислал значение (standalone/нет станции/непозитив). Сервер шлёт пороги в StationSnapshot (теги 10/11, #512); в combined читаем из снапшота. dockRadius (тег 7) тоже серверный, здесь его НЕТ. Не хардкод в логике.")]
        [SerializeField] private float devCommRadiusM = 5000f;
        [SerializeField] private float devSpeedThresholdMps = 5f;
        [Tooltip("Гистерезис границ зон (client-side визуальное сглаживание, НЕ gameplay-порог, синхронно с кнопкой): вход по радиусу/порогу, выход по радиусу/порогу × множитель — гасит дребезг цвета маяка на точной границе. 1 = выключен. Тюнится оператором.")]
        [SerializeField] private float zoneHysteresisFactor = 1.1f;

        private readonly List<Renderer> renderers = new List<Renderer>();
        // One shared sphere mesh for every marker of every beacon; each marker owns its
        // material, and the proximity colour goes through the MaterialPropertyBlock.
        private static Mesh markerSphereMesh;
        private uint stationId;
        private DockingProximityLevel lastLevel;
        private MaterialPropertyBlock propertyBlock;
        private readonly List<Material> ownedMaterials = new List<Material>();
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");

        private void Awake()
        {
            // The serialized reference wins; the scene lookup only fills it in when nothing was
            // assigned.
            if (bootstrap == null)
            {
                bootstrap = UnityEngine.Object.FindFirstObjectByType<NetworkBootstrap>();
            }

            NetworkEntityView view = GetComponent<NetworkEntityView>();
            // Ids below the base leave stationId at 0, so the beacon stays idle and never shows
            // the docked green.
            if (view != null && view.EntityId >= StationEntityIdBase)
            {
                stationId = view.EntityId - StationEntityIdBase;
            }

            // Operator-assignable beacon renderer: if set, tint it instead of building
            // the auto ring.
            if (beaconRenderer != null)
            {
                // A custom renderer replaces the auto ring completely. No markers or owned
                // materials are created, so OnDestroy has nothing of its own to free.
                renderers.Add(beaconRenderer);
                return;
            }
            CreatePerimeterRing();
        }

        private void OnDestroy()
        {
            // Only our own materials; the shared marker-sphere mesh is NOT destroyed.
            foreach (Material material in ownedMaterials)
            {
                if (material != null)
                {
                    // These materials were created per marker in CreatePerimeterRing and belong to
                    // this component. Destroying them here keeps them from leaking once the beacon
                    // goes away.
                    Destroy(material);
                }
            }

            ownedMaterials.Clear();
        }

        private void Update()
        {
            // With no renderers there is nothing to tint, so the level is not evaluated either,
            // and lastLevel keeps its previous value.
            if (renderers.Count == 0)
            {
                return;
            }

            // Docked at (or being towed into) this station: steady green, no pulsing cue.
            PlayerSessionStore session = bootstrap != null ? bootstrap.PlayerSession : null;
            // The stationId != 0 check keeps a StationIdOrZero of 0 ("no station") from matching a
            // beacon that never resolved its own id.
            if (session != null
                && (session.LocationState == LocationState.Docked || session.LocationState == LocationState.Docking)
                && session.StationIdOrZero == stationId
                && stationId != 0)
            {
                // maxBrightness-scaled like every other state.
                Color idleDocked = greenColor * maxBrightness;
                // Multiplying by the brightness scales alpha too, so alpha is reset to opaque here
                // as well.
                idleDocked.a = 1f;
                ApplyColor(idleDocked);
                return;
            }

            // This also advances lastLevel, which carries the hysteresis state into the next
            // frame.
            DockingProximityLevel level = ComputeLevel();

            // The level colour pulses between minBrightness and maxBrightness.
            Color levelColor = LevelColor(level);

            // The pulse runs on unscaled time, so the beacon keeps pulsing while time scale is 0
            // (for example when paused).
            float phase = StationBeaconVisual.Pulse01(Time.unscaledTimeAsDouble, pulsePeriodS);
            // With minBrightness 0.35 and maxBrightness 1, a phase of 0.5 gives brightness 0.675.
            float brightness = Mathf.Lerp(minBrightness, maxBrightness, phase);
            Color colorOut = levelColor * brightness;
            // Pin alpha opaque so a transparent material can never fade the beacon.
            colorOut.a = 1f;
            ApplyColor(colorOut);
        }

        private DockingProximityLevel ComputeLevel()
        {
            // Every early exit resets lastLevel to OutDockZone. Once data returns, hysteresis
            // starts again from the outermost level rather than from a stale zone.
            if (bootstrap == null || !bootstrap.HasLocalShipState || stationId == 0)
            {
                lastLevel = DockingProximityLevel.Far;
                return DockingProximityLevel.Far;
            }

            RenderSnapshotStore store = bootstrap.RenderStore;
            if (store == null)
            {
                lastLevel = DockingProximityLevel.Far;
                return DockingProximityLevel.Far;
            }

            Vector2 stationPosition = default;
            float dockRadius = 0f;
            float commRadius = 0f;
            float speedThreshold = 0f;
            bool stationFound = false;
            // This is a linear scan for this station's entry. The first entry with a matching id
            // is used.
            foreach (StationSnapshot entry in store.PeekStationSnapshots())
            {
                if (entry.Id != stationId)
                {
                    continue;
                }
                stationPosition = entry.Position;
                // The dock radius is used exactly as sent. Only the comm radius and the speed
                // threshold get a dev fallback.
                dockRadius = entry.DockRadiusM;
                commRadius = entry.CommunicationZoneRadiusM;
                speedThreshold = entry.DockSpeedThresholdMps;
                stationFound = true;
                break;
            }

            if (!stationFound)
            {
                lastLevel = DockingProximityLevel.Far;
                return DockingProximityLevel.Far;
            }

            // Server-sent thresholds; the dev defaults only when the server sent none.
            float resolvedComm = DockingThresholdResolver.Resolve(commRadius, devCommRadiusM);
            float resolvedSpeed = DockingThresholdResolver.Resolve(speedThreshold, devSpeedThresholdMps);
            // Distance is measured in the plane between the ship's plane position and the station
            // position. perimeterHeightOffset_m has no effect on it.
            float distance = (bootstrap.LocalShipPlanePosition - stationPosition).magnitude;

            // The previous level and the hysteresis factor let a zone be exited only past its
            // radius or threshold times the factor. With a factor of 1.1, a 500 m zone entered at
            // 500 m is left only beyond 550 m.
            lastLevel = DockingProximityModel.Evaluate(
                distance,
                bootstrap.LocalShipSpeedMps,
                resolvedComm,
                dockRadius,
                resolvedSpeed,
                lastLevel,
                zoneHysteresisFactor);
            return lastLevel;
        }

        private Color LevelColor(DockingProximityLevel level)
        {
            switch (level)
            {
                // SlowDown and Approach share amber, and only Ready turns green. The
                // beacon therefore tells "close" apart from "ready" but not one near zone from the
                // other.
                case DockingProximityLevel.Ready:
                    return greenColor;
                case DockingProximityLevel.SlowDown:
                case DockingProximityLevel.Approach:
                    return amberColor;
                case DockingProximityLevel.Far:
                default:
                    return idleColor;
            }
        }

        private void ApplyColor(Color c)
        {
            // The property block is created lazily once and reused for every renderer and frame to
            // avoid a per-frame allocation.
            if (propertyBlock == null)
            {
                propertyBlock = new MaterialPropertyBlock();
            }

            for (int i = 0; i < renderers.Count; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null)
                {
                    continue;
                }
                // Reading the current block first keeps any other per-renderer properties, and
                // only the three colour ids are overwritten.
                renderer.GetPropertyBlock(propertyBlock);
                // _BaseColor (URP), _Color (legacy) and _EmissionColor are all set, so
                // every shader keeps the proximity cue.
                propertyBlock.SetColor(BaseColorId, c);
                propertyBlock.SetColor(ColorId, c);
                propertyBlock.SetColor(EmissionColorId, c);
                // A property block tints per renderer without changing the shared material asset,
                // so other users of that material are unaffected.
                renderer.SetPropertyBlock(propertyBlock);
            }
        }

        /// <summary>
        /// Builds the default beacon: a ring of sphere markers around the station at
        /// <c>perimeterRadius_m</c>, raised by <c>perimeterHeightOffset_m</c>. The markers
        /// go on the "Landmark" layer when it exists. Each marker uses the shared unit
        /// sphere mesh, scaled to <c>perimeterMarkerScale</c>, with its own material of
        /// <see cref="PerimeterShaderName"/> (kept in ownedMaterials).
        /// </summary>
        private void CreatePerimeterRing()
        {
            GameObject ring = new GameObject("StationBeaconRing");
            ring.transform.SetParent(transform, false);
            ring.transform.localPosition = Vector3.zero;
            ring.transform.localRotation = Quaternion.identity;

            // NameToLayer returns -1 when the "Landmark" layer is missing. The markers then keep
            // the default layer.
            int beaconLayer = LayerMask.NameToLayer("Landmark");

            // Shader.Find only finds shaders included in the build, which is why a missing shader
            // is reported and not silently ignored.
            Shader sphereShader = Shader.Find(PerimeterShaderName);
            if (sphereShader == null)
            {
                // Loud, not silent: without the shader the markers have no material.
                Debug.LogError(
                    $"[{nameof(StationBeaconController)}] shader '{PerimeterShaderName}' is not in the build " +
                    "(GraphicsSettings → Always Included Shaders) — beacon ring markers have no material.",
                    this);
            }

            // The ring never has fewer than 4 markers, even when the serialized count is set lower
            // than the Range attribute allows.
            int count = Mathf.Max(4, perimeterMarkerCount);
            for (int m = 0; m < count; m++)
            {
                // Markers are evenly spaced: with 24 markers the step is 15 degrees, and the first
                // marker sits on the local +X axis.
                float angle = (2f * Mathf.PI * m) / count;
                Vector3 position = new Vector3(
                    Mathf.Cos(angle) * perimeterRadius_m,
                    perimeterHeightOffset_m,
                    Mathf.Sin(angle) * perimeterRadius_m);

                GameObject marker = new GameObject(
                    "BeaconMarker" + m, typeof(MeshFilter), typeof(MeshRenderer));

                // Shared unit sphere mesh — one Mesh instance for every marker.
                marker.GetComponent<MeshFilter>().sharedMesh = MarkerSphereMesh();

                // Setting the parent with worldPositionStays false lets the local position and
                // scale below be taken relative to the ring.
                marker.transform.SetParent(ring.transform, false);
                marker.transform.localPosition = position;
                // The shared mesh has a diameter of 1, so this scale is the marker diameter in
                // metres. A scale of 15 gives a 15 m sphere.
                marker.transform.localScale = Vector3.one * perimeterMarkerScale;
                if (beaconLayer >= 0)
                {
                    RenderLayers.SetRecursively(marker, beaconLayer);
                }

                Renderer markerRenderer = marker.GetComponent<Renderer>();
                // Without the shader the marker renderer keeps no material, but it is still added
                // below so ApplyColor continues to address it.
                if (sphereShader != null)
                {
                    Material material = new Material(sphereShader);
                    ownedMaterials.Add(material);
                    markerRenderer.sharedMaterial = material;
                }

                renderers.Add(markerRenderer);
            }
        }

        /// <summary>
        /// The one shared unit-diameter (radius 0.5), lat/long-tessellated sphere mesh.
        /// Built once per process.
        /// </summary>
        private static Mesh MarkerSphereMesh()
        {
            // The mesh is static and cached for the whole process. It is shared by every beacon
            // instance and is never destroyed here.
            if (markerSphereMesh != null)
            {
                return markerSphereMesh;
            }

            const int rings = 16;     // latitude bands
            const int segments = 24;  // longitude wedges
            var vertices = new List<Vector3>((rings + 1) * (segments + 1));
            var normals = new List<Vector3>(vertices.Capacity);
            var uvs = new List<Vector2>(vertices.Capacity);
            // Each latitude row repeats its first vertex at s == segments, so U runs fully from 0
            // to 1 across the seam. That gives (16+1)*(24+1) = 425 vertices.
            for (int r = 0; r <= rings; r++)
            {
                float phi = Mathf.PI * r / rings;                 // 0 (top) → π (bottom)
                float cphi = Mathf.Cos(phi);
                float sphi = Mathf.Sin(phi);
                for (int s = 0; s <= segments; s++)
                {
                    float theta = 2f * Mathf.PI * s / segments;
                    Vector3 unit = new Vector3(
                        sphi * Mathf.Cos(theta), cphi, sphi * Mathf.Sin(theta));
                    normals.Add(unit);
                    vertices.Add(unit * 0.5f);                    // radius 0.5 unit sphere
                    uvs.Add(new Vector2(s / (float)segments, 1f - r / (float)rings));
                }
            }

            // The capacity is an upper bound. The pole rows skip one triangle per quad, leaving
            // 16*24*2 - 2*24 = 720 triangles.
            var triangles = new List<int>(rings * segments * 6);
            for (int r = 0; r < rings; r++)
            {
                for (int s = 0; s < segments; s++)
                {
                    int a0 = r * (segments + 1) + s;
                    // b0 is the vertex directly below a0 in the next latitude row, since each row
                    // holds segments + 1 vertices.
                    int b0 = a0 + segments + 1;
                    // At the poles one triangle of each quad is degenerate and skipped.
                    if (r != 0)
                    {
                        triangles.Add(a0); triangles.Add(a0 + 1); triangles.Add(b0);
                    }
                    if (r != rings - 1)
                    {
                        triangles.Add(a0 + 1); triangles.Add(b0 + 1); triangles.Add(b0);
                    }
                }
            }

            markerSphereMesh = new Mesh { name = "StationBeaconMarkerSphere" };
            markerSphereMesh.SetVertices(vertices);
            markerSphereMesh.SetNormals(normals);
            markerSphereMesh.SetUVs(0, uvs);
            markerSphereMesh.SetTriangles(triangles, 0);
            // Normals are set explicitly from the unit directions, so only the bounds need
            // recalculating.
            markerSphereMesh.RecalculateBounds();
            return markerSphereMesh;
        }
    }
}
