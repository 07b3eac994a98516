/*
 * Paints the ring renderers of a gate instance, inactive children included, with the semaphore's
 * default lit colour and the default ring albedo; a null instance, or one without rings, is left
 * untouched.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ALRALOR.Game
{
    public static class PreviewGateTint
    {
        public static readonly Color LitColor = GateSemaphoreController.DefaultLitColor;

        public static void ApplyLitTint(GameObject instance)
        {
            if (instance == null)
                return;

            var rings = new List<Renderer>();
            foreach (var renderer in instance.GetComponentsInChildren<Renderer>(true))
            {
                if (GateRingTint.IsRingRenderer(renderer))
                    rings.Add(renderer);
            }

            if (rings.Count == 0)
                return;

            // One property block is shared by every paint call.
            var block = new MaterialPropertyBlock();
            for (int i = 0; i < rings.Count; i++)
                GateRingTint.PaintRing(rings[i], block, LitColor,
                                       GateRingTint.DefaultRingAlbedoColor);
        }
    }
}
