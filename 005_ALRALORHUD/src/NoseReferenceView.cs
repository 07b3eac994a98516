/*
 * Draws a forward reference marker on its own overlay canvas: a diamond and an arrow, each drawn
 * as an outline under a fill. Each LateUpdate, the predictor's visual rotation is projected
 * through the main camera, and the result is clamped inside the viewport and safe area. The marker
 * then shows the diamond on screen, or the arrow rotated toward the point when it sits at the
 * edge. projectionSide carries projection state from frame to frame. SpawnIfAbsent creates one
 * persistent instance, and OnDestroy frees the palette only if Awake created it.
 */
using ALRALOR.Physics;
using UnityEngine;
using UnityEngine.UI;

namespace ALRALOR.HUD
{
    /// <summary>
    /// Forward reference shown during manual camera look: a small diamond sits on the
    /// predicted nose. When the nose course direction is outside the view (behind the
    /// camera, beyond the viewport's half-extent, or beyond the projection's hard clip)
    /// the diamond is hidden and a right-pointing arrow takes its place, clamped to the
    /// safe-area edge and rotated to point toward the true off-screen location.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(20)]
    public sealed class NoseReferenceView : MonoBehaviour
    {
        [SerializeField] private PilotInputController pilot;
        [SerializeField] private HudPalette palette;
        [SerializeField, Min(1f)] private float sizePx = 20f;
        [SerializeField, Min(0.1f)] private float thicknessPx = 2f;
        [SerializeField, Min(0f)] private float outlineExtraPx = 2f;

        private RectTransform root;
        private HudWedgeGraphic diamond;
        private HudWedgeGraphic diamondOutline;
        private HudWedgeGraphic arrow;
        private HudWedgeGraphic arrowOutline;
        /// <summary>
        /// True only when Awake had to create the palette with CreateInstance, so OnDestroy never
        /// destroys a serialized or Resources-loaded asset.
        /// </summary>
        private bool ownsPalette;
        /// <summary>
        /// Passed by ref to ProjectWorldAzimuth so its value persists between frames; it is reset
        /// to 0 whenever the view is gated off or the camera or its pixel rect changes.
        /// </summary>
        private int projectionSide;
        private Camera projectionCamera;
        /// <summary>
        /// Cached pixel rect of projectionCamera, compared each frame to detect a viewport change.
        /// </summary>
        private Rect projectionRect;

        internal static void SpawnIfAbsent()
        {
            // Any existing instance suppresses creation, so repeated calls yield at most one
            // spawned object.
            if (FindFirstObjectByType<NoseReferenceView>() != null)
            {
                return;
            }

            new GameObject("NoseReference").AddComponent<NoseReferenceView>();
        }

        private void Awake()
        {
            if (Application.isPlaying)
            {
                DontDestroyOnLoad(gameObject);
            }

            if (palette == null)
            {
                // Fallback order: serialized reference, then a Resources asset named HudPalette,
                // then a fresh default instance.
                palette = Resources.Load<HudPalette>("HudPalette");
            }

            if (palette == null)
            {
                palette = ScriptableObject.CreateInstance<HudPalette>();
                ownsPalette = true;
            }

            var canvasObject = new GameObject("NoseReferenceCanvas", typeof(RectTransform));
            canvasObject.transform.SetParent(transform, false);
            var canvas = canvasObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Among overlay canvases, higher sorting orders draw on top of lower ones.
            canvas.sortingOrder = 195;
            var scaler = canvasObject.AddComponent<CanvasScaler>();
            HudCanvasScaling.Apply(scaler);

            root = new GameObject("NoseReferenceRoot", typeof(RectTransform)).transform as RectTransform;
            root.SetParent(canvasObject.transform, false);
            // Bottom-left anchors on an overlay canvas let root.position be set directly in screen
            // pixels in LateUpdate.
            root.anchorMin = root.anchorMax = Vector2.zero;
            root.sizeDelta = Vector2.zero;

            // 45°-rotated square outline filling the sizePx box: one quad per edge, spanning
            // the outer corners and the matching corners inset by the stroke thickness.
            float halfBox = sizePx * 0.5f;
            // A stroke of perpendicular thickness t on a 45° edge moves each vertex √2·t along its
            // axis; with sizePx 20 and thickness 2, halfBox is 10 and innerBox is about 7.17.
            // Clamping to 0 keeps thick strokes from pushing inner corners past the center.
            float innerBox = Mathf.Max(0f, halfBox - thicknessPx * Mathf.Sqrt(2f));
            var boxCorner = new[]
            {
                Vector2.up * halfBox, Vector2.right * halfBox, Vector2.down * halfBox, Vector2.left * halfBox
            };
                var diamondSegments = new Vector2[4][];
                for (int edge = 0; edge < 4; edge++)
                {
                    // Wraps 3 back to 0 so the last edge joins the left corner to the top one,
                    // closing the outline.
                    int next = (edge + 1) % 4;
                    diamondSegments[edge] = new[]
                    {
                        boxCorner[edge], boxCorner[next],
                        boxCorner[next].normalized * innerBox, boxCorner[edge].normalized * innerBox
                    };
                }

                // Right-pointing arrowhead: two legs run from the base corners to the apex;
                // the whole root is rotated toward the off-screen direction.
                var baseHalfLength = halfBox * 0.5f;
                // With halfBox 10, the base corners land at (-5, ±5) and the apex at (5, 0), so an
                // unrotated arrow points along +x.
                var apexX = halfBox * 0.5f;
                var topBase = new Vector2(-baseHalfLength, -baseHalfLength);
                var bottomBase = new Vector2(-baseHalfLength, baseHalfLength);
                var apex = new Vector2(apexX, 0f);
                var arrowSegments = new[]
                {
                    HudWedgeGeometry.Wedge(topBase, apex, thicknessPx, thicknessPx),
                    HudWedgeGeometry.Wedge(bottomBase, apex, thicknessPx, thicknessPx)
                };

            // The outline is created before its fill so the later sibling is drawn over it; the
            // outline passes half of outlineExtraPx where the fill passes 0.
            diamondOutline = HudWedgeGraphic.Create(root, "NoseDiamondOutline", Vector2.zero,
                palette.Outline, outlineExtraPx * 0.5f, diamondSegments);
            diamond = HudWedgeGraphic.Create(root, "NoseDiamond", Vector2.zero, palette.AmberDim, 0f, diamondSegments);
            arrowOutline = HudWedgeGraphic.Create(root, "NoseEdgeOutline", Vector2.zero,
                palette.Outline, outlineExtraPx * 0.5f, arrowSegments);
            arrow = HudWedgeGraphic.Create(root, "NoseEdge", Vector2.zero, palette.AmberDim, 0f, arrowSegments);
            // Both shapes start hidden until a frame produces a valid projection.
            Show(false, false);
        }

        private void LateUpdate()
        {
            if (pilot == null)
            {
                // Retried every frame while unset, so a controller that appears later is picked
                // up.
                pilot = FindFirstObjectByType<PilotInputController>();
            }

            var predictor = pilot != null ? pilot.Predictor : null;
            var camera = Camera.main;
            // If any gate fails, both shapes are hidden and the projection state is cleared for a
            // fresh start.
            if (pilot == null || !pilot.ManualCameraLookActive || pilot.FlightControlsLocked ||
                pilot.OverlayOwnsInput || pilot.VirtualCursorActive || pilot.IsStunned ||
                predictor == null || !predictor.IsInitialized || camera == null)
            {
                projectionSide = 0;
                Show(false, false);
                return;
            }

            if (!ReferenceEquals(projectionCamera, camera) || projectionRect != camera.pixelRect)
            {
                projectionCamera = camera;
                projectionRect = camera.pixelRect;
                projectionSide = 0;
            }

            var projection = Input.CoursePointerMath.ProjectWorldAzimuth(
                camera,
                predictor.GetVisualState().Rotation,
                ref projectionSide,
                1f);
            // An invalid projection hides the marker but keeps projectionSide.
            if (!projection.Valid)
            {
                Show(false, false);
                return;
            }

            var viewport = camera.pixelRect;
            var safeArea = Screen.safeArea;
            // Half the box plus the outline allowance, in canvas units, is scaled to pixels; for
            // example, (10 + 2) × 1.5 gives an 18 px inset from each usable edge.
            var box = sizePx * 0.5f + outlineExtraPx;
            var scale = HudPointerLayout.CanvasScale(Screen.width, Screen.height);
            var minX = Mathf.Max(viewport.xMin, safeArea.xMin) + box * scale;
            var maxX = Mathf.Min(viewport.xMax, safeArea.xMax) - box * scale;
            var minY = Mathf.Max(viewport.yMin, safeArea.yMin) + box * scale;
            var maxY = Mathf.Min(viewport.yMax, safeArea.yMax) - box * scale;
            // An inset larger than the usable area leaves no room to place the marker, so it is
            // hidden.
            if (minX >= maxX || minY >= maxY)
            {
                Show(false, false);
                return;
            }

            var screen = projection.ScreenPosition;
            var clamped = new Vector2(Mathf.Clamp(screen.x, minX, maxX), Mathf.Clamp(screen.y, minY, maxY));
            // The arrow is used when the projection reports an edge itself or when clamping moved
            // the point.
            var atEdge = projection.AtEdge || clamped != screen;
            root.position = new Vector3(clamped.x, clamped.y, 0f);
            // The angle comes from the unclamped point relative to the viewport center; a point
            // straight above gives direction (0, +y), so Atan2 returns 90° and the arrow points
            // up.
            var direction = screen - viewport.center;
            root.localRotation = atEdge
                ? Quaternion.Euler(0f, 0f, Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg)
                : Quaternion.identity;
            Show(true, atEdge);
        }

        private void Show(bool visible, bool atEdge)
        {
            if (diamond == null)
            {
                return;
            }

            // While visible, exactly one of the diamond or the arrow pair is enabled.
            diamond.enabled = diamondOutline.enabled = visible && !atEdge;
            arrow.enabled = arrowOutline.enabled = visible && atEdge;
        }

        private void OnDestroy()
        {
            if (!ownsPalette || palette == null)
            {
                return;
            }

            // Destroy is deferred and works only in play mode, so edit mode needs
            // DestroyImmediate.
            if (Application.isPlaying)
            {
                Destroy(palette);
            }
            else
            {
                DestroyImmediate(palette);
            }
        }
    }
}
