/*
 * Fades two outline renderers in and out by how tall the LODGroup appears on screen. Each
 * LateUpdate takes Camera.main and measures the group's world diameter and its distance from the
 * camera. It turns these into a fraction of screen height and scales that by lodBias. Visibility
 * maps the fraction to one value per renderer, and each value is written to _OutlineVisibility
 * through a shared MaterialPropertyBlock. Renderer 0 follows the LOD0 curve and renderer 1 follows
 * the LOD1 curve. Disabling the component, or having no camera, writes zero to both.
 */
using System;
using UnityEngine;

namespace ALRALOR.Art.Ships
{
    /// <summary>
    /// Плавно проявляет два рендерера обводки по экранной высоте LODGroup,
    /// вычисленной с учётом FOV камеры и QualitySettings.lodBias.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class SputnikOutlineLodFade : MonoBehaviour
    {
        [SerializeField] private LODGroup lodGroup;
        [SerializeField] private Renderer[] outlineRenderers = Array.Empty<Renderer>();

        private static readonly int OutlineVisibility = Shader.PropertyToID("_OutlineVisibility");
        private MaterialPropertyBlock block;

        public void Configure(LODGroup group, Renderer[] renderers)
        {
            lodGroup = group;
            outlineRenderers = renderers ?? Array.Empty<Renderer>();
        }

        private void OnEnable() { ApplyForCamera(Camera.main); }
        private void LateUpdate() { ApplyForCamera(Camera.main); }

        private void OnDisable()
        {
            ApplyVisibility(0f, 0f);
        }

        public void ApplyForCamera(Camera camera)
        {
            // Exactly two renderers are needed because index 0 and index 1 map to the LOD0 and
            // LOD1 curves. With any other count nothing is written, and the renderers keep their
            // previous values.
            if (lodGroup == null || outlineRenderers == null || outlineRenderers.Length != 2) return;
            if (camera == null) { ApplyVisibility(0f, 0f); return; }

            Vector3 worldScale = lodGroup.transform.lossyScale;
            float diameter = lodGroup.size * Mathf.Max(
                Mathf.Abs(worldScale.x), Mathf.Abs(worldScale.y), Mathf.Abs(worldScale.z));
            Vector3 worldCenter = lodGroup.transform.TransformPoint(lodGroup.localReferencePoint);
            // Clamping the distance at 0.001 keeps the perspective division finite when the camera
            // sits on the reference point.
            float distance = Mathf.Max(Vector3.Distance(camera.transform.position, worldCenter), 0.001f);

            // In perspective, m11 is the cotangent of half the vertical FOV, so the result is the
            // fraction of screen height. Example: at a 60° FOV m11 ≈ 1.732, and a 10 m diameter at
            // 50 m gives 10·1.732/100 ≈ 0.173.
            float height = camera.orthographic
                ? diameter / (2f * camera.orthographicSize)
                : diameter * Mathf.Abs(camera.projectionMatrix.m11) / (2f * distance);
            // A larger lodBias inflates the height, so the outlines switch at greater distances.
            height *= QualitySettings.lodBias;

            ApplyVisibility(Visibility(height, 0), Visibility(height, 1));
        }

        private void ApplyVisibility(float lod0, float lod1)
        {
            if (outlineRenderers == null || outlineRenderers.Length != 2) return;
            // One block is reused for both renderers; SetVisibility reads each renderer's current
            // block first so its other properties survive.
            block ??= new MaterialPropertyBlock();
            SetVisibility(outlineRenderers[0], lod0);
            SetVisibility(outlineRenderers[1], lod1);
        }

        private void SetVisibility(Renderer target, float value)
        {
            if (target == null) return;
            target.GetPropertyBlock(block);
            block.SetFloat(OutlineVisibility, value);
            target.SetPropertyBlock(block);
        }

        /// <summary>
        /// Видимость обводки уровня lod по относительной экранной высоте: LOD0 проявляется между 0.35 и 0.48,
        /// LOD1 проявляется между 0.10 и 0.15 и гаснет между 0.26 и 0.35; остальные уровни не видны.
        /// </summary>
        public static float Visibility(float height, int lod)
        {
            // InverseLerp clamps to 0..1, so heights below low give 0 and heights above high give
            // 1, with a smoothstep ease in between.
            float Smooth(float low, float high) => Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(low, high, height));
            switch (lod)
            {
                case 0: return Smooth(0.35f, 0.48f);
                // At height 0.173 this gives 1·(1−0) = 1, while LOD0 gives 0. At 0.30, t = 0.444
                // and smoothstep ≈ 0.417, so LOD1 ≈ 0.583.
                case 1: return Smooth(0.10f, 0.15f) * (1f - Smooth(0.26f, 0.35f));
                default: return 0f;
            }
        }
    }
}
