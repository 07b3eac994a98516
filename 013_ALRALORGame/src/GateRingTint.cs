using System;
using System.Collections.Generic;
using UnityEngine;

namespace ALRALOR.Game
{
    /// <summary>
    /// The light rings of a jump gate: renderers named "...Ring..." (or using a "...Ring..."
    /// material) carry the semaphore colour as emission over a fixed albedo.
    /// </summary>
    public static class GateRingTint
    {
        public static readonly Color DefaultRingAlbedoColor = new Color(0.16f, 0.17f, 0.19f, 1f);

        private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly HashSet<string> prefabRingNames = new HashSet<string>(StringComparer.Ordinal);
        private static bool warnedNoRings;

        /// <summary>
        /// Learns the ring renderers of the gate prefab once, so instances are recognised by the
        /// same names; a prefab without rings is reported once.
        /// </summary>
        public static void WarmUp(GameObject gatePrefab)
        {
            if (gatePrefab == null) return;
            foreach (var renderer in gatePrefab.GetComponentsInChildren<Renderer>(true))
                if (NamedRing(renderer)) prefabRingNames.Add(renderer.gameObject.name);
            if (prefabRingNames.Count == 0 && !warnedNoRings)
            {
                warnedNoRings = true;
                Debug.LogWarning("[GateRingTint] the jump gate prefab has no ring renderers; gate lights stay unpainted.", gatePrefab);
            }
        }

        public static bool IsRingRenderer(Renderer renderer)
            => renderer != null && (prefabRingNames.Contains(renderer.gameObject.name) || NamedRing(renderer));

        public static void PaintRing(Renderer renderer, MaterialPropertyBlock block, Color lit, Color albedo)
        {
            if (renderer == null || block == null) return;
            renderer.GetPropertyBlock(block);
            block.SetColor(EmissionColorId, lit);
            block.SetColor(BaseColorId, albedo);
            renderer.SetPropertyBlock(block);
        }

        private static bool NamedRing(Renderer renderer)
        {
            if (renderer.gameObject.name.IndexOf("Ring", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            foreach (var material in renderer.sharedMaterials)
                if (material != null && material.name.IndexOf("Ring", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }
    }
}
