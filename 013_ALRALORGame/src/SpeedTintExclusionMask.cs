/*
 * Creates marker copies of a gate's ring meshes, each drawn with a supplied marker shader.
 * AttachToGateRings gathers the qualifying ring renderers under a gate, reuses or adds this
 * component, and calls Build. Build first clears the previous markers and materials, then adds one
 * child marker per usable ring. Materials are cached per cull mode and shared by every marker of
 * one component. Clear, also run from OnDestroy, destroys the markers and the cached materials,
 * deferred in play mode and immediate in edit mode.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace ALRALOR.Game
{
    /// <summary>
    /// Маркерные копии колец (объяснение — в SpeedTintExclusionMask.shader):
    /// тот же меш и позиция/поворот/масштаб, слой — как у исходного кольца.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class SpeedTintExclusionMask : MonoBehaviour
    {
        /// <summary>
        /// Markers are parented under the ring renderers, so a later scan of the gate also finds
        /// them; this name is how they are excluded.
        /// </summary>
        public const string MarkerObjectName = "SpeedTintExclusionMask_Marker";
        public const string ShaderName = "U2/SpeedTintExclusionMask";

        /// <summary>
        /// Each entry pairs a ring renderer with the marker built for it; every marker listed here
        /// is destroyed by Clear.
        /// </summary>
        private readonly List<(Renderer source, MeshRenderer marker)> markers = new List<(Renderer, MeshRenderer)>();
        /// <summary>
        /// One material per cull mode, shared by all markers of this component; three rings whose
        /// materials all cull Back use a single material.
        /// </summary>
        private readonly Dictionary<CullMode, Material> materials = new Dictionary<CullMode, Material>();
        /// <summary>
        /// Static, so the missing-shader warning is logged once for all instances, not once per
        /// gate.
        /// </summary>
        private static bool warnedNoShader;

        public IReadOnlyList<(Renderer source, MeshRenderer marker)> Markers => markers;

        /// <summary>Кольца Ворот берутся ТОЛЬКО через GateRingTint.IsRingRenderer.</summary>
        public static SpeedTintExclusionMask AttachToGateRings(GameObject gate, Shader shader)
        {
            // A null gate returns null without logging anything.
            if (gate == null)
            {
                return null;
            }

            if (shader == null)
            {
                if (!warnedNoShader)
                {
                    warnedNoShader = true;
                    Debug.LogWarning("[SpeedTintExclusionMask] шейдер метки огней Ворот не назначен "
                        + "(EntityPrefabTable) — огни на скорости перекрасятся вместе с миром. "
                        + "Дальнейшие случаи подавлены.", gate);
                }
                return null;
            }

            // Passing true includes inactive children, so rings on disabled objects also get
            // markers.
            var rings = new List<Renderer>();
            foreach (var renderer in gate.GetComponentsInChildren<Renderer>(true))
            {
                // A renderer qualifies only if it is a MeshRenderer, is not itself a marker, is
                // accepted by GateRingTint.IsRingRenderer and has a MeshFilter with a mesh.
                if (renderer is MeshRenderer
                    && renderer.gameObject.name != MarkerObjectName
                    && GateRingTint.IsRingRenderer(renderer)
                    && renderer.GetComponent<MeshFilter>() != null
                    && renderer.GetComponent<MeshFilter>().sharedMesh != null)
                {
                    rings.Add(renderer);
                }
            }

            // With no rings found, null is returned and any existing component on the gate is left
            // untouched, markers included.
            if (rings.Count == 0)
            {
                return null;
            }

            // An existing component is reused, so repeated calls rebuild the markers instead of
            // stacking components.
            var mask = gate.GetComponent<SpeedTintExclusionMask>();
            if (mask == null)
            {
                mask = gate.AddComponent<SpeedTintExclusionMask>();
            }
            mask.Build(shader, rings);
            return mask;
        }

        public void Build(Shader shader, IReadOnlyList<Renderer> sources)
        {
            // Clearing happens before the argument check, so a call with a null shader or list
            // still removes all previous markers.
            Clear();
            if (shader == null || sources == null)
            {
                return;
            }

            foreach (var source in sources)
            {
                // Null or meshless sources are skipped with no entry, so Markers can be shorter
                // than the input list.
                if (source == null)
                {
                    continue;
                }
                var filter = source.GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null)
                {
                    continue;
                }
                markers.Add((source, CreateMarker(source, filter.sharedMesh, shader)));
            }
        }

        public void Clear()
        {
            foreach (var marker in markers)
            {
                // A marker destroyed elsewhere compares equal to null under Unity's rules and is
                // skipped.
                if (marker.marker == null)
                {
                    continue;
                }
                // In play mode Destroy takes effect only at the end of the frame, so the renderer
                // is switched off at once to keep it out of the current frame.
                marker.marker.enabled = false;
                Release(marker.marker.gameObject);
            }
            markers.Clear();

            foreach (var material in materials.Values)
            {
                if (material != null)
                {
                    Release(material);
                }
            }
            materials.Clear();
        }

        /// <summary>
        /// Markers live under the ring objects, not under this component, so removing only this
        /// component would otherwise leave them behind.
        /// </summary>
        private void OnDestroy()
        {
            Clear();
        }

        /// <summary>Маркер = потомок кольца, чтобы трансформация совпадала тождественно.</summary>
        private MeshRenderer CreateMarker(Renderer source, Mesh mesh, Shader shader)
        {
            // Copying the ring's layer puts the marker in the same camera culling masks as the
            // ring.
            var marker = new GameObject(MarkerObjectName) { layer = source.gameObject.layer };
            // worldPositionStays false leaves an identity local transform, so the marker follows
            // every move, turn and scale of the ring.
            marker.transform.SetParent(source.transform, false);
            marker.AddComponent<MeshFilter>().sharedMesh = mesh;

            var renderer = marker.AddComponent<MeshRenderer>();
            // Cull к граням КОЛЬЦА вовнутрь — иначе замаскируется ещё межколечный свет.
            var materialsOut = new Material[source.sharedMaterials.Length];
            for (var i = 0; i < materialsOut.Length; i++)
            {
                materialsOut[i] = MaterialFor(shader, OwnShipWindowMaskSelection.ResolveCull(source.sharedMaterials[i]));
            }
            renderer.sharedMaterials = materialsOut;
            // Shadows and probes are off, so the marker adds nothing to lighting or shadows.
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = LightProbeUsage.Off;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            renderer.motionVectorGenerationMode = MotionVectorGenerationMode.Camera;
            return renderer;
        }

        private Material MaterialFor(Shader shader, CullMode cull)
        {
            // The null check also catches a cached material that was destroyed elsewhere, which is
            // then replaced.
            if (materials.TryGetValue(cull, out var existing) && existing != null)
            {
                return existing;
            }
            // HideAndDontSave keeps the material out of the hierarchy and out of saved data; it is
            // destroyed only by Clear.
            var material = new Material(shader)
            {
                name = "SpeedTintExclusionMask_" + cull,
                hideFlags = HideFlags.HideAndDontSave,
            };
            // The cull mode is passed to the shader's _Cull property as its numeric enum value.
            material.SetFloat("_Cull", (float)cull);
            materials[cull] = material;
            return material;
        }

        private static void Release(Object obj)
        {
            // Destroy is deferred and works only in play mode; in edit mode DestroyImmediate is
            // used instead.
            if (Application.isPlaying)
            {
                Destroy(obj);
            }
            else
            {
                DestroyImmediate(obj);
            }
        }
    }
}
