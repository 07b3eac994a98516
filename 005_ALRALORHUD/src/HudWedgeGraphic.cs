/*
 * A uGUI graphic that draws one or more polygons as a single mesh in its colour. SetShapes stores
 * copies and marks the geometry dirty. EnsureGeometry later offsets each shape by the outline
 * distance, triangulates it and caches both, and OnPopulateMesh and DrawnPolygons read those
 * caches. Create gives it a zero-size RectTransform with anchor and pivot at the same point, so
 * polygon coordinates are local offsets from that point.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ALRALOR.HUD
{
    /// <summary>
    /// One authored weapon-view cluster: filled wedge/chevron shape(s), each grown
    /// outward by a configured outline distance and drawn in the graphic's colour.
    /// </summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class HudWedgeGraphic : MaskableGraphic
    {
        /// <summary>
        /// Cloned inputs; only polygons with at least three points are kept.
        /// </summary>
        private readonly List<Vector2[]> shapes = new List<Vector2[]>();
        /// <summary>
        /// Kept index-aligned with shapes and trianglesCache, and cleared and rebuilt together.
        /// </summary>
        private readonly List<Vector2[]> drawnCache = new List<Vector2[]>();
        private readonly List<int[]> trianglesCache = new List<int[]>();
        private float outlineDistance;
        /// <summary>
        /// Starts true so the first mesh build or DrawnPolygons call builds the caches.
        /// </summary>
        private bool geometryDirty = true;
        private int geometryBuildCount;
        private int drawnCopyCount;

        public static HudWedgeGraphic Create(
            Transform parent, string name, Vector2 anchor, Color tint, float outline,
            params Vector2[][] polygons)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = anchor;
            rect.anchorMax = anchor;
            rect.pivot = anchor;
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = Vector2.zero;
            var wedge = go.AddComponent<HudWedgeGraphic>();
            // The graphic does not take part in UI pointer raycasts.
            wedge.raycastTarget = false;
            wedge.color = tint;
            wedge.SetShapes(outline, polygons);
            return wedge;
        }

        /// <summary>Read-only access to the authored shape inputs.</summary>
        public IReadOnlyList<Vector2[]> Shapes => shapes;

        public float OutlineDistance => outlineDistance;

        /// <summary>
        /// Null or short polygons are dropped, and a negative outline is clamped to 0, which means
        /// no offset. SetVerticesDirty makes uGUI rebuild the mesh.
        /// </summary>
        public void SetShapes(float outline, params Vector2[][] polygons)
        {
            shapes.Clear();
            foreach (Vector2[] polygon in polygons)
            {
                if (polygon != null && polygon.Length >= 3) shapes.Add((Vector2[])polygon.Clone());
            }

            outlineDistance = Mathf.Max(0.0f, outline);
            geometryDirty = true;
            SetVerticesDirty();
        }

        /// <summary>
        /// Sets the graphic colour and the canvas renderer alpha (clamped to 0..1,
        /// NaN treated as 0).
        /// </summary>
        public void SetTint(Color baseColor, float alpha)
        {
            color = baseColor;
            // This alpha is separate from color.a; Opacity multiplies the two.
            canvasRenderer.SetAlpha(float.IsNaN(alpha) ? 0.0f : Mathf.Clamp01(alpha));
        }

        /// <summary>Effective opacity the vertex-colour shader renders with.</summary>
        public float Opacity => color.a * canvasRenderer.GetAlpha();

        /// <summary>
        /// Copies of the drawn polygons, one per shape, as offset with
        /// <see cref="HudWedgeGeometry.Offset"/>.
        /// </summary>
        public List<Vector2[]> DrawnPolygons()
        {
            // Returns clones, so callers cannot change the cache. With no outline, the cache holds
            // the stored shape arrays themselves.
            EnsureGeometry();
            drawnCopyCount++;
            var result = new List<Vector2[]>(drawnCache.Count);
            foreach (Vector2[] polygon in drawnCache) result.Add((Vector2[])polygon.Clone());
            return result;
        }

        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            EnsureGeometry();
            // Every vertex gets this colour and a zero UV.
            Color32 fill = color;
            for (int shape = 0; shape < drawnCache.Count; shape++)
            {
                Vector2[] polygon = drawnCache[shape];
                int[] triangles = trianglesCache[shape];
                // Triangle indices are local to each polygon, so they are shifted by the count of
                // vertices already in the mesh.
                int first = mesh.currentVertCount;
                for (int index = 0; index < polygon.Length; index++)
                {
                    mesh.AddVert(polygon[index], fill, (Vector4)Vector2.zero);
                }

                // Only complete index triples are emitted.
                for (int triangle = 0; triangle + 2 < triangles.Length; triangle += 3)
                {
                    mesh.AddTriangle(first + triangles[triangle],
                        first + triangles[triangle + 1], first + triangles[triangle + 2]);
                }
            }
        }

        private void EnsureGeometry()
        {
            if (!geometryDirty) return;
            // Cleared before building, so later calls reuse the caches until SetShapes marks them
            // dirty again.
            geometryDirty = false;
            geometryBuildCount++;
            drawnCache.Clear();
            trianglesCache.Clear();
            foreach (Vector2[] polygon in shapes)
            {
                // With no outline, the stored shape array is used directly instead of offset.
                Vector2[] drawn = outlineDistance > 0.0f
                    ? HudWedgeGeometry.Offset(polygon, outlineDistance)
                    : polygon;
                drawnCache.Add(drawn);
                trianglesCache.Add(HudWedgeGeometry.Triangulate(drawn).ToArray());
            }
        }

        /// <summary>Number of drawn-geometry rebuilds, for tests.</summary>
        internal int Internal_GeometryBuildCount => geometryBuildCount;

        /// <summary>Number of <see cref="DrawnPolygons"/> copies, for tests.</summary>
        internal int Internal_DrawnCopyCount => drawnCopyCount;

        internal void Internal_PopulateMesh(VertexHelper mesh) => OnPopulateMesh(mesh);
    }
}
