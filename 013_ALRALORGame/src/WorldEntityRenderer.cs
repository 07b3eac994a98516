/*
 * Each frame, builds a list of the views the world should show and hands it whole to a
 * WorldEntityViewSet, which spawns them through an EntityViewFactory. Remote entities come from
 * the bootstrap's kind registry, with positions from the remote smoother sampled at a render time
 * set back by the adaptive buffer delay. Each entity's last fresh state is cached, so an entity
 * with no sample this frame stays at its cached pose. Asteroids, stations, the platform,
 * decorations and jump gates come from the render store. Session resets and sector changes clear
 * both the views and the cache. Start also wires the F3 ring presentation to the flight camera.
 */
using System.Collections.Generic;
using UnityEngine;
using ALRALOR.Network;
using ALRALOR.Game.Fields;
using ALRALOR.Network.World;

namespace ALRALOR.Game
{
    /// <summary>
    /// Тонкий рендер сетевых объектов мира: оркестрирует компонуемый <see cref="WorldEntityViewSet"/>
    /// поверх уже сглаженного интерполятором <see cref="RemoteEntityState"/>, удерживая последнее известное
    /// состояние сущности, пока для неё нет свежего сэмпла.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class WorldEntityRenderer : MonoBehaviour
    {
        /// <summary>
        /// Both references are checked in OnEnable; if either is missing the component disables
        /// itself, and Update then relies on that rather than re-checking networkBootstrap.
        /// </summary>
        [Header("Зависимости")]
        [Tooltip("Сетевой bootstrap — источник реестра типов, сглаживателя и резолвера локальной сущности.")]
        [SerializeField] private NetworkBootstrap networkBootstrap;
        [Tooltip("Таблица соответствия тип сущности → вендорный префаб.")]
        [SerializeField] private EntityPrefabTable prefabTable;

        [Header("Параметры")]
        [Tooltip("Вертикальная координата плоскости мира (Unity Y), прокидывается в каждый заспавненный view.")]
        [SerializeField] private float planeY;

        /// <summary>
        /// Created lazily in OnEnable and kept across disable/enable cycles; the view set owns the
        /// spawned views and is cleared, not recreated, on disable.
        /// </summary>
        private WorldEntityViewSet _viewSet;
        private EntityViewFactory _factory;
        /// <summary>Стартовый viewId станции — секция стабильных serverEntityId статических объектов.</summary>
        public const uint StationViewIdBase = 0xF0000000;
        /// <summary>ViewId платформы — отдельная секция от станций.</summary>
        public const uint PlatformViewIdBase = 0xF1000000;
        /// <summary>Стартовый viewId декораций — отдельная секция от станций и платформы.</summary>
        private const uint DecorationViewIdBase = 4060086272u; // 0xF2000000
        /// <summary>Стартовый viewId джамп-гейтов — отдельная секция от декораций.</summary>
        public const uint JumpGateViewIdBase = 0xF3000000;
        /// <summary>
        /// These flags record whether the handlers are currently attached, so OnDisable followed by
        /// OnDestroy unsubscribes only once and OnEnable can attach them again.
        /// </summary>
        private bool _sessionResetSubscribed;
        private bool _sectorChangedSubscribed;

        /// <summary>Таблица префабов — экспортируется для F3RingPresentation.</summary>
        public EntityPrefabTable PrefabTable => prefabTable;

        /// <summary>
        /// Runs once, after the first OnEnable; it only sets up the F3 ring presentation and does
        /// not affect entity rendering.
        /// </summary>
        private void Start()
        {
            if (networkBootstrap == null) return;

            // Resolve flight camera: CameraFollow on a child of a scene root.
            Camera flightCam = null;
            // Scans every root object of this scene for a CameraFollow in its hierarchy; a
            // CameraFollow whose object has no Camera is skipped and the search continues.
            foreach (var go in gameObject.scene.GetRootGameObjects())
            {
                var cf = go.GetComponentInChildren<CameraFollow>();
                if (cf == null) continue;
                flightCam = cf.GetComponent<Camera>();
                if (flightCam != null) break;
            }

            if (flightCam == null)
            {
                Debug.LogError("[WorldEntityRenderer] Не найдена камера полёта CameraFollow для F3.", this);
                return;
            }

            var assets = F3RingVisualAssets.Load();
            // Reuses an existing F3RingPresentation on the bootstrap's object, adding one only
            // when none is there, so repeated scene setups do not stack components.
            var f3View = networkBootstrap.GetComponent<F3RingPresentation>();
            if (f3View == null)
                f3View = networkBootstrap.gameObject.AddComponent<F3RingPresentation>();
            f3View.Initialize(networkBootstrap, assets, flightCam);
        }

        /// <summary>
        /// Runs on every enable, so the handlers are attached again after each OnDisable; the
        /// factory and view set are built only the first time.
        /// </summary>
        private void OnEnable()
        {
            if (networkBootstrap == null)
            {
                Debug.LogError("[WorldEntityRenderer] NetworkBootstrap не назначен в Inspector. Рендер сетевых объектов отключён.", this);
                enabled = false;
                return;
            }

            if (prefabTable == null)
            {
                Debug.LogError("[WorldEntityRenderer] EntityPrefabTable не назначена в Inspector. Рендер сетевых объектов отключён.", this);
                enabled = false;
                return;
            }

            _factory ??= new EntityViewFactory(prefabTable, transform, planeY);
            _viewSet ??= new WorldEntityViewSet(_factory);
            // Called on every enable, not just when the factory is first created.
            _factory.WarmUpGateRingMasks();
            networkBootstrap.SessionReset += OnSessionReset;
            _sessionResetSubscribed = true;
            networkBootstrap.SectorChanged += OnSectorChanged;
            _sectorChangedSubscribed = true;
        }

        // Снимает подписки и убирает заспавненные view при деактивации рендерера.
        private void OnDisable()
        {
            if (_sessionResetSubscribed && networkBootstrap != null)
            {
                networkBootstrap.SessionReset -= OnSessionReset;
                _sessionResetSubscribed = false;
            }
            if (_sectorChangedSubscribed && networkBootstrap != null)
            {
                networkBootstrap.SectorChanged -= OnSectorChanged;
                _sectorChangedSubscribed = false;
            }
            _viewSet?.Clear();
        }

        /// <summary>
        /// Same teardown as OnDisable; the flags make it a no-op when OnDisable already ran.
        /// </summary>
        private void OnDestroy()
        {
            if (_sessionResetSubscribed && networkBootstrap != null)
            {
                networkBootstrap.SessionReset -= OnSessionReset;
                _sessionResetSubscribed = false;
            }
            if (_sectorChangedSubscribed && networkBootstrap != null)
            {
                networkBootstrap.SectorChanged -= OnSectorChanged;
                _sectorChangedSubscribed = false;
            }
            _viewSet?.Clear();
        }

        /// <summary>
        /// Reused every frame: cleared at the start of Update, refilled, then passed to Apply,
        /// avoiding a new list allocation per frame.
        /// </summary>
        private readonly List<DesiredEntityView> _desired = new();
        /// <summary>
        /// Last fresh state per remote entity id. Written only when a smoothed sample exists,
        /// pruned when the id leaves the kind registry, and cleared on session reset or sector
        /// change.
        /// </summary>
        private readonly Dictionary<uint, (Vector2 position, float rotation, string hullId)> _lastEntityState = new();
        private readonly List<uint> _staleCacheIds = new();

        /// <summary>
        /// Returns early until the registry, smoother and view set all exist; the resolver may
        /// still be null, in which case no entity is treated as local.
        /// </summary>
        private void Update()
        {
            var kinds = networkBootstrap.EntityKinds;
            var smoother = networkBootstrap.RemoteSmoother;
            var resolver = networkBootstrap.Resolver;
            if (kinds == null || smoother == null || _viewSet == null) return;

            var renderTimeMs = ComputeRenderTimeMs();
            var localEntityId = resolver?.LocalEntityId; // null до WELCOME; локальная сущность здесь не рендерится

            _desired.Clear();
            foreach (var kv in kinds.Entries)
            {
                var entityId = kv.Key;
                if (localEntityId.HasValue && entityId == localEntityId.Value) continue;
                var kind = kv.Value;
                // Сущности неизвестного типа пропускаются.
                if (kind == RemoteEntityKind.Unknown) continue;

                // Sampling at the delayed render time lets the smoother interpolate between
                // received states instead of extrapolating past the newest one.
                var hasSampled = smoother.TryGetSmoothedState(entityId, renderTimeMs, out var state);
                var hasFallback = _lastEntityState.TryGetValue(entityId, out var fallback);
                // The action decides which pose to use: a fresh sample also refreshes the cache, a
                // cached pose holds the entity in place, and any other action drops the entity
                // from this frame.
                var action = EntityHoldResolver.Resolve(hasSampled, hasFallback);
                Vector2 position;
                float rotation;
                string hullId;
                switch (action)
                {
                    case EntityHoldAction.PresentWithFresh:
                        position = state.Position;
                        rotation = state.Rotation;
                        hullId = state.HullId;
                        _lastEntityState[entityId] = (position, rotation, hullId);
                        break;
                    case EntityHoldAction.PresentWithCached:
                        (position, rotation, hullId) = fallback;
                        break;
                    default:
                        continue; // никогда не видели + нет сэмпла — нечего ставить
                }

                // Ship-like entities are keyed by kind and hull id only; radius and the second
                // field are zero here, unlike asteroids.
                var prefabKey = new EntityPrefabKey(kind, 0f, 0, hullId);
                _desired.Add(new DesiredEntityView(entityId, kind, prefabKey, position, rotation));
            }

            // Pruning runs after the loop, so an entity removed from the registry loses its cached
            // pose in the same frame it stops being drawn.
            PruneEntityCache(kinds);

            // Объекты из снимка рендер-хранилища: астероиды, станции, платформа, декорации и джамп-гейты.
            var rstore = networkBootstrap.RenderStore;
            if (rstore != null)
            {
                var asteroids = rstore.GetAsteroids(renderTimeMs, Vector2.zero, null);
                for (int i = 0; i < asteroids.Count; i++)
                {
                    var a = asteroids[i];
                    // Asteroids use their server entity id directly as the view id, their radius
                    // in the prefab key, and their rotation as given, with no degree conversion.
                    var prefabKey = new EntityPrefabKey(RemoteEntityKind.Asteroid, a.Radius, 0);
                    _desired.Add(new DesiredEntityView(a.EntityId, RemoteEntityKind.Asteroid, prefabKey, a.Position, a.Rotation));
                }
                foreach (var s in rstore.PeekStationSnapshots())
                {
                    var prefabKey = new EntityPrefabKey(RemoteEntityKind.Station);
                    // Static objects carry rotation in degrees and are converted to radians. Each
                    // kind adds its own base to its id: station 5 becomes 0xF0000005 and jump gate
                    // 5 becomes 0xF3000005, so equal ids of different kinds do not share a view.
                    var stationViewId = StationViewIdBase + s.Id;
                    var rot = s.RotationDeg * Mathf.Deg2Rad;
                    _desired.Add(new DesiredEntityView(stationViewId, RemoteEntityKind.Station, prefabKey, s.Position, rot));
                }
                var platform = rstore.PeekPlatform();
                if (platform.HasValue)
                {
                    var p = platform.Value;
                    var prefabKey = new EntityPrefabKey(RemoteEntityKind.AbandonedPlatform);
                    // The store exposes at most one platform, so it uses the section base itself
                    // with no id added.
                    var platformViewId = PlatformViewIdBase;
                    var rot = p.RotationDeg * Mathf.Deg2Rad;
                    _desired.Add(new DesiredEntityView(platformViewId, RemoteEntityKind.AbandonedPlatform, prefabKey, p.Position, rot));
                }
                // Декорации: префаб выбирается по visual_profile, viewId — в собственной секции.
                foreach (var d in rstore.PeekDecorations())
                {
                    // Decorations of the same kind can map to different prefabs through their
                    // visual profile.
                    var prefabKey = new EntityPrefabKey(RemoteEntityKind.CargoDecoration, VisualProfile: d.VisualProfile);
                    var decorationViewId = DecorationViewIdBase + d.Id;
                    var rot = d.RotationDeg * Mathf.Deg2Rad;
                    _desired.Add(new DesiredEntityView(decorationViewId, RemoteEntityKind.CargoDecoration, prefabKey, d.Position, rot));
                }
                // Джамп-гейты: viewId в собственной секции, отдельной от декораций.
                foreach (var g in rstore.PeekJumpGates())
                {
                    var prefabKey = new EntityPrefabKey(RemoteEntityKind.JumpGate);
                    var jumpGateViewId = JumpGateViewIdBase + g.Id;
                    var rot = g.RotationDeg * Mathf.Deg2Rad;
                    _desired.Add(new DesiredEntityView(jumpGateViewId, RemoteEntityKind.JumpGate, prefabKey, g.Position, rot));
                }
            }

            // The full desired set for this frame is passed in one call; anything left out of the
            // list is not part of this frame's request.
            _viewSet.Apply(_desired);
        }

        // Сброс сессии: убирает все view и кэш последнего известного состояния.
        private void OnSessionReset()
        {
            _viewSet?.Clear();
            _lastEntityState.Clear();
        }

        /// <summary>
        /// Handled exactly like a session reset; the new sector id is not used.
        /// </summary>
        private void OnSectorChanged(int newSectorId)
        {
            _viewSet?.Clear();
            _lastEntityState.Clear();
        }

        // Удаляет из кэша последнего известного состояния сущности, которых больше нет в реестре типов.
        private void PruneEntityCache(EntityKindRegistry kinds)
        {
            // Exits early on an empty cache, so frames with no remote entities skip the scan.
            if (_lastEntityState.Count == 0) return;

            // Stale ids are collected first and removed afterwards because removing from a
            // Dictionary while enumerating it throws InvalidOperationException.
            _staleCacheIds.Clear();
            foreach (var kv in _lastEntityState)
            {
                if (!kinds.TryGet(kv.Key, out _)) _staleCacheIds.Add(kv.Key);
            }
            for (int i = 0; i < _staleCacheIds.Count; i++)
                _lastEntityState.Remove(_staleCacheIds[i]);
        }

        /// <summary>
        /// Wall-clock Unix milliseconds in UTC minus the current buffer; for example, with now =
        /// 1,000,000 ms and a 100 ms buffer the render time is 999,900 ms.
        /// </summary>
        private double ComputeRenderTimeMs()
        {
            // Render-time = now - BufferMs of the adaptive render buffer (100 ms when it is absent).
            double now = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var adaptiveBuffer = networkBootstrap.AdaptiveBuffer;
            float bufferMs = adaptiveBuffer?.CurrentBufferMs ?? 100f;
            return now - bufferMs;
        }
    }
}
