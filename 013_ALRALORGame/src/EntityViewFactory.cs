using UnityEngine;
using ALRALOR.Network.World;

namespace ALRALOR.Game
{
    // Фабрика GameObject для приходящей сущности. Сервер шлёт kind числом; здесь оно становится префабом.
    // Префаб резолвит EntityPrefabTable по EntityPrefabKey; пустая таблица или отсутствующий префаб
    // дают безопасный пустой вид, не ломающий кадр.
    // Астероиды резолвятся через бакет радиуса и масштабируются по натуральному радиусу меша.
    public sealed class EntityViewFactory : IEntityViewFactory
    {
        private const string NetRootName = "Net_Root";
        private const string VisualPivotName = "Visual_Pivot";
        private const string MeshContainerName = "Mesh_Container";

        private readonly EntityPrefabTable _prefabTable;
        private readonly Transform _parent;
        private readonly float _planeY;

        public EntityViewFactory(EntityPrefabTable prefabTable, Transform parent, float planeY)
        {
            _prefabTable = prefabTable;
            _parent = parent;
            _planeY = planeY;
        }

        /// <summary>
        /// Прогревает кеш масок колец врат по префабу врат из таблицы; безопасно no-op без таблицы.
        /// </summary>
        public void WarmUpGateRingMasks()
        {
            if (_prefabTable == null) return;
            GateRingTint.WarmUp(_prefabTable.JumpGatePrefab);
        }

        public IEntityView Create(uint entityId, RemoteEntityKind kind, EntityPrefabKey key)
        {
            if (_prefabTable == null)
            {
                Debug.LogWarning(
                    "[EntityViewFactory] EntityPrefabTable не назначена — " +
                    $"GameObject для сущности {entityId} (kind={kind}) не создан.");
                // Returning an empty view instead of null gives the caller an object for every id,
                // so per-entity updates do not need null checks.
                return new EmptyEntityView(entityId);
            }

            GameObject instance;
            if (kind == RemoteEntityKind.Asteroid)
            {
                instance = _prefabTable.ResolveAsteroid(AsteroidPrefabBucket.FromRadius(key.RadiusM));
            }
            else
            {
                instance = _prefabTable.Resolve(key);
            }
            if (instance == null)
            {
                return new EmptyEntityView(entityId);
            }

            // Виды GameObject — клоны префаба, а не ссылки на ассет-префаб.
            GameObject view = Object.Instantiate(instance);
            view.name = $"NetEntity_{kind}_{entityId}";

            // Натуральный радиус меша астероида измеряется до перестройки иерархии.
            float naturalRadius = (kind == RemoteEntityKind.Asteroid)
                ? MeasureNaturalRadius(view)
                : 0f;

            // The container is null when the prefab already carries NetworkEntityView, and it is
            // passed to BindMeshContainer as is.
            NetworkEntityView net = EnsureHierarchy(view, out Transform meshContainer);
            // PlaneY and the mesh container are set before Bind.
            net.PlaneY = _planeY;
            net.BindMeshContainer(meshContainer);
            net.Bind(entityId);

            if (kind == RemoteEntityKind.Asteroid)
            {
                // With no renderer the natural radius is 0, and that value goes straight to
                // AsteroidViewScale.Compute.
                net.SetVisualScale(AsteroidViewScale.Compute(naturalRadius, key.RadiusM));
            }

            // Эти виды рендерятся на слое Landmark.
            switch (kind)
            {
                case RemoteEntityKind.Station:
                case RemoteEntityKind.InactiveShip:
                case RemoteEntityKind.JumpGate:
                    // An unknown layer name returns -1, so the layer change is skipped rather than
                    // applying an invalid layer.
                    int landmarkLayer = LayerMask.NameToLayer("Landmark");
                    if (landmarkLayer >= 0)
                        RenderLayers.SetRecursively(net.gameObject, landmarkLayer);
                    break;
            }

            // The GetComponent checks stop prefabs that already carry these controllers from
            // getting duplicates.
            if (kind == RemoteEntityKind.Station && net.gameObject.GetComponent<StationBeaconController>() == null)
                net.gameObject.AddComponent<StationBeaconController>();

            if (kind == RemoteEntityKind.JumpGate && net.gameObject.GetComponent<GateSemaphoreController>() == null)
            {
                var controller = net.gameObject.AddComponent<GateSemaphoreController>();
                controller.Configure(_prefabTable.GateWreckedPulseProfile);
            }

            // Маска исключения speed-tint на кольцах врат; идемпотентно при повторном спавне.
            if (kind == RemoteEntityKind.JumpGate &&
                net.gameObject.GetComponent<SpeedTintExclusionMask>() == null)
            {
                SpeedTintExclusionMask.AttachToGateRings(
                    net.gameObject,
                    _prefabTable.SpeedTintExclusionShader);
            }

            // Дымка врат: host-компонент на корне.
            if (kind == RemoteEntityKind.JumpGate &&
                net.gameObject.GetComponent<GateHazeController>() == null)
            {
                var haze = net.gameObject.AddComponent<GateHazeController>();
                haze.Configure(_prefabTable.GateHazePrefab);
            }

            // worldPositionStays is false, so the local transform is kept under the parent and not
            // recomputed from world space.
            if (_parent != null)
                net.transform.SetParent(_parent, false);

            return net;
        }

        public void Destroy(IEntityView view)
        {
            // The null check after the type test uses Unity's overloaded comparison, which also
            // catches views whose objects are already destroyed.
            if (view is NetworkEntityView net && net != null)
            {
                // Object.Destroy is only allowed in play mode, so edit-mode callers need
                // DestroyImmediate.
                if (Application.isPlaying)
                    Object.Destroy(net.gameObject);
                else
                    Object.DestroyImmediate(net.gameObject);
            }
        }

        /// <summary>
        /// Если у клона уже есть <see cref="NetworkEntityView"/>, он используется как есть (контейнера нет).
        /// Иначе строится иерархия Net_Root → Visual_Pivot → Mesh_Container → клон, и вид вешается на корень.
        /// </summary>
        private static NetworkEntityView EnsureHierarchy(GameObject instance, out Transform meshContainer)
        {
            // Prefabs that already have the view component keep their own layout and skip asteroid
            // mesh-container binding.
            var existing = instance.GetComponent<NetworkEntityView>();
            if (existing != null)
            {
                meshContainer = null;
                return existing;
            }

            var netRoot = new GameObject(NetRootName);
            var pivot = new GameObject(VisualPivotName);
            var container = new GameObject(MeshContainerName);

            pivot.transform.SetParent(netRoot.transform, false);
            container.transform.SetParent(pivot.transform, false);
            // Children are attached with local poses preserved, so the clone keeps its
            // prefab-relative transform inside the container.
            instance.transform.SetParent(container.transform, false);

            meshContainer = container.transform;
            return netRoot.AddComponent<NetworkEntityView>();
        }

        /// <summary>
        /// Натуральный радиус: общий bounds всех Renderer'ов; радиус = половина наибольшей стороны.
        /// </summary>
        private static float MeasureNaturalRadius(GameObject instance)
        {
            // Including inactive renderers makes the bounds the same whether or not parts are
            // disabled in the prefab.
            Renderer[] renderers = instance.GetComponentsInChildren<Renderer>(true);
            if (renderers.Length == 0)
            {
                Debug.LogWarning(
                    $"[EntityViewFactory] У префаба астероида '{instance.name}' нет ни одного Renderer — " +
                    "натуральный радиус неизвестен.");
                return 0f;
            }

            Bounds b = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++)
                b.Encapsulate(renderers[i].bounds);

            Vector3 size = b.size;
            // The result is half the largest extent. A 4×2×3 bounds gives a radius of 2.
            return Mathf.Max(size.x, Mathf.Max(size.y, size.z)) * 0.5f;
        }

        // Пустой вид для случая, когда префаб не нашёлся: все операции — no-op.
        private sealed class EmptyEntityView : IEntityView
        {
            public EmptyEntityView(uint entityId) => EntityId = entityId;
            public uint EntityId { get; }
            public void ApplyState(Vector2 position, float rotation) { }

            public void SetActive(bool active) { }
        }
    }
}
