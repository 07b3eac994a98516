/*
 * Holds render-layer names and helpers that move objects onto the sky-body layer and let a camera
 * draw it.
 */
using UnityEngine;

namespace ALRALOR.Game
{
    public static class RenderLayers
    {
        public const string Landmark = "Landmark";
        public const string GatePreview = "GatePreview";
        public const string SkyBodies = "SkyBodies";

        internal static void SetSkyBodyHierarchy(GameObject root)
        {
            // NameToLayer returns −1 for an undefined layer, so both sky-body helpers do nothing
            // when the project lacks that layer.
            int layer = LayerMask.NameToLayer(SkyBodies);
            if (layer >= 0) SetRecursively(root, layer);
        }

        public static void IncludeSkyBodies(Camera camera, float[] distances, float distance)
        {
            int layer = LayerMask.NameToLayer(SkyBodies);
            if (layer < 0) return;
            camera.cullingMask |= 1 << layer;
            // distances is indexed by layer number and must be long enough to hold that index.
            distances[layer] = distance;
        }

        public static void SetRecursively(GameObject root, int layer)
        {
            root.layer = layer;
            var t = root.transform;
            for (int i = 0; i < t.childCount; i++)
                SetRecursively(t.GetChild(i).gameObject, layer);
        }
    }
}
