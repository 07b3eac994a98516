/*
 * Makes the ship's opaque meshes show up in the gate window mask. Each selected renderer gets a
 * child "marker" renderer that reuses its mesh with the marker shader. Enabling schedules a
 * Rebuild for the next Update. Rebuild clears old state, asks OwnShipWindowMaskSelection for
 * enabled opaque mesh renderers that are not markers, and creates one marker per source. Each
 * marker uses a cached material whose _Cull matches the source material's cull mode. Markers are
 * then appended to every LOD level that lists their source, with the earlier LOD arrays kept in
 * lodBindings; disabling or destroying calls Clear.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace ALRALOR.Game
{
    [DisallowMultipleComponent]
    public sealed partial class OwnShipWindowMask : MonoBehaviour
    {
        /// <summary>Имя объекта маркера.</summary>
        public const string MarkerObjectName = "OwnShipWindowMask_Marker";

        /// <summary>
        /// When unassigned, Rebuild creates no markers and logs a warning once per component.
        /// </summary>
        [Tooltip("Шейдер метчика (U2/OwnShipWindowMask). Сериализованная ссылка держит шейдер в сборке, включая " +
                 "WebGL. null — метки нет, окно ведёт себя как до U2-jvl1.")]
        [SerializeField] private Shader markerShader;

        /// <summary>
        /// Pairs each selected source renderer with the marker created under it.
        /// </summary>
        private readonly List<(Renderer source, MeshRenderer marker)> markers = new List<(Renderer, MeshRenderer)>();
        /// <summary>
        /// Each entry pairs a modified LODGroup with the LOD array read before any markers were
        /// added.
        /// </summary>
        private readonly List<(LODGroup group, LOD[] original)> lodBindings = new List<(LODGroup, LOD[])>();
        /// <summary>
        /// At most one material per cull mode, shared by all markers.
        /// </summary>
        private readonly Dictionary<CullMode, Material> materials = new Dictionary<CullMode, Material>();
        private bool warnedNoShader;
        private bool rebuildPending;

        /// <summary>
        /// Rebuild is deferred to Update instead of running here, so it happens after enabling
        /// completes.
        /// </summary>
        private void OnEnable()
        {
            rebuildPending = true;
        }

        private void Update()
        {
            if (!rebuildPending) return;
            rebuildPending = false;
            Rebuild();
        }

        /// <summary>
        /// Drops a pending rebuild, so a quick enable and disable never builds markers after the
        /// component is off.
        /// </summary>
        private void OnDisable()
        {
            rebuildPending = false;
            Clear();
        }

        private void OnDestroy()
        {
            Clear();
        }

        public void Rebuild()
        {
            // Clearing first keeps repeated Rebuild calls from stacking duplicate markers.
            Clear();
            if (markerShader == null)
            {
                if (!warnedNoShader)
                {
                    warnedNoShader = true;
                    Debug.LogWarning($"[{nameof(OwnShipWindowMask)}] markerShader is not assigned - the own ship is not masked from the gate window (behaviour as before U2-jvl1).", this);
                }
                return;
            }

            // Selection already skips existing markers, so markers created here are not picked up
            // again as sources.
            foreach (Renderer source in OwnShipWindowMaskSelection.CollectSources(transform, markerShader))
                markers.Add((source, CreateMarker(source)));

            BindMarkersToLodGroups();
        }

        private MeshRenderer CreateMarker(Renderer source)
        {
            // Matches the source's layer, so camera culling masks treat the marker like the mesh
            // it covers.
            var go = new GameObject(MarkerObjectName) { layer = source.gameObject.layer };
            // With worldPositionStays false, the marker keeps an identity local transform and sits
            // exactly on the source.
            go.transform.SetParent(source.transform, false);

            // sharedMesh, не mesh: вершин не трогаем, инстанс меша не создаём.
            var markerFilter = go.AddComponent<MeshFilter>();
            // CollectSources admits only renderers with a MeshFilter and a shared mesh, so this
            // lookup is non-null for selected sources.
            markerFilter.sharedMesh = source.GetComponent<MeshFilter>().sharedMesh;

            var marker = go.AddComponent<MeshRenderer>();

            // One marker material per source slot keeps submesh indices aligned; a null source
            // material resolves to Back culling.
            Material[] source_materials = source.sharedMaterials;
            var materials = new Material[source_materials.Length];
            for (int i = 0; i < source_materials.Length; i++)
                materials[i] = MaterialFor(OwnShipWindowMaskSelection.ResolveCull(source_materials[i]));

            marker.sharedMaterials = materials;

            marker.shadowCastingMode = ShadowCastingMode.Off;
            marker.receiveShadows = false;
            marker.lightProbeUsage = LightProbeUsage.Off;
            marker.reflectionProbeUsage = ReflectionProbeUsage.Off;
            // Camera-only motion vectors avoid per-object motion work for the markers.
            marker.motionVectorGenerationMode = MotionVectorGenerationMode.Camera;

            return marker;
        }

        private Material MaterialFor(CullMode cull)
        {
            // The null check recreates a cached material that has since been destroyed.
            if (materials.TryGetValue(cull, out Material material) && material != null) return material;

            material = new Material(markerShader)
            {
                name = $"{nameof(OwnShipWindowMask)}_{cull}"
            };
            // Writes the cull mode as a float into _Cull, so each cached material culls like the
            // sources it serves.
            material.SetFloat(OwnShipWindowMaskSelection.CullProperty, (float)cull);
            materials[cull] = material;
            return material;
        }

        private void BindMarkersToLodGroups()
        {
            if (markers.Count == 0) return;

            foreach (LODGroup group in GetComponentsInChildren<LODGroup>(true))
            {
                // The first array is never modified, so it preserves the LOD layout from before
                // markers were added; the second gets the extended renderer lists.
                LOD[] filter = group.GetLODs();
                LOD[] original = group.GetLODs();

                bool any = false;
                for (int i = 0; i < original.Length; i++)
                {
                    Renderer[] renderers = filter[i].renderers;
                    if (renderers == null) continue;

                    List<Renderer> extended = null;
                    foreach (var pair in markers)
                    {
                        // A marker joins a LOD level only if its source is in that level. For
                        // example, a source in LOD0 and LOD1 puts its marker in both.
                        if (System.Array.IndexOf(renderers, pair.source) < 0) continue;
                        extended ??= new List<Renderer>(renderers);
                        extended.Add(pair.marker);
                    }

                    // Levels that contain no marked source keep their original renderer array.
                    if (extended == null) continue;

                    original[i].renderers = extended.ToArray();
                    any = true;
                }

                if (!any) continue;

                // Groups are written back and recorded only when at least one level changed.
                group.SetLODs(original);
                lodBindings.Add((group, filter));
            }
        }

        /// <summary>
        /// Destroy is deferred and works only in play mode, so DestroyImmediate is used in the
        /// editor.
        /// </summary>
        private static void Release(Object obj)
        {
            if (Application.isPlaying) Destroy(obj);
            else DestroyImmediate(obj);
        }

        internal void Internal_SetMarkerShaderForTests(Shader shader)
        {
            markerShader = shader;
        }

        internal Shader Internal_MarkerShaderForTests => markerShader;

        internal IReadOnlyList<(Renderer source, MeshRenderer marker)> Internal_MarkersForTests => markers;
    }

    /// <summary>
    /// Pure selection rules for the mask. They are static, so they run apart from any component.
    /// </summary>
    public static class OwnShipWindowMaskSelection
    {
        /// <summary>
        /// Queues up to 2500 count as opaque, covering Unity's geometry and alpha-test ranges.
        /// </summary>
        public const int LastOpaqueQueue = 2500;

        public const string CullProperty = "_Cull";

        /// <summary>
        /// A null material is given this queue so that it fails IsOpaqueQueue, and the renderer is
        /// not marked.
        /// </summary>
        public const int MissingMaterialQueue = int.MaxValue;

        public static bool IsOpaqueQueue(int renderQueue) => renderQueue <= LastOpaqueQueue;

        /// <summary>
        /// Marks only enabled mesh renderers that have a mesh, are not markers, and have at least
        /// one material, all of them opaque. For example, queues {2000, 2450} pass, but {2000,
        /// 3000} or an empty list do not.
        /// </summary>
        public static bool ShouldMark(bool isMeshRenderer, bool isEnabled, bool hasMesh,
            bool isMarker, IReadOnlyList<int> materialQueues)
        {
            if (!isMeshRenderer || !isEnabled || !hasMesh || isMarker) return false;
            if (materialQueues == null || materialQueues.Count == 0) return false;

            for (int i = 0; i < materialQueues.Count; i++)
            {
                if (!IsOpaqueQueue(materialQueues[i])) return false;
            }

            return true;
        }

        /// <summary>
        /// Off and Front are kept as they are; anything else, including a missing property, becomes
        /// Back. For example, 0.9 rounds to 1 (Front), while 7 falls back to Back.
        /// </summary>
        public static CullMode ResolveCull(bool hasCullProperty, float cullValue)
        {
            if (!hasCullProperty) return CullMode.Back;

            int value = Mathf.RoundToInt(cullValue);
            return value == (int)CullMode.Off || value == (int)CullMode.Front
                ? (CullMode)value
                : CullMode.Back;
        }

        public static CullMode ResolveCull(Material material)
        {
            if (material == null || !material.HasProperty(CullProperty)) return CullMode.Back;
            return ResolveCull(true, material.GetFloat(CullProperty));
        }

        /// <summary>
        /// Recognises a marker by its object name or by any material using the marker shader, so
        /// markers are never marked again.
        /// </summary>
        public static bool IsMarker(Renderer renderer, Shader markerShader)
        {
            if (renderer.gameObject.name == OwnShipWindowMask.MarkerObjectName) return true;
            if (markerShader == null) return false;

            foreach (Material material in renderer.sharedMaterials)
            {
                if (material != null && material.shader == markerShader) return true;
            }

            return false;
        }

        public static List<Renderer> CollectSources(Transform root, Shader markerShader)
        {
            var result = new List<Renderer>();
            if (root == null) return result;

            var queues = new List<int>();
            // Includes inactive children, so markers are also prepared for parts that are
            // currently hidden.
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                bool isMeshRenderer = renderer is MeshRenderer;
                bool hasMesh = false;
                if (isMeshRenderer)
                {
                    var filter = renderer.GetComponent<MeshFilter>();
                    hasMesh = filter != null && filter.sharedMesh != null;
                }

                // A single queue list is reused for every renderer to avoid an allocation per
                // renderer.
                queues.Clear();
                foreach (Material material in renderer.sharedMaterials)
                    queues.Add(material != null ? material.renderQueue : MissingMaterialQueue);

                if (!ShouldMark(isMeshRenderer, renderer.enabled, hasMesh,
                        IsMarker(renderer, markerShader), queues))
                    continue;

                result.Add(renderer);
            }

            return result;
        }
    }
}
