/*
 * Keeps the visual under this transform in step with the local player's hull, as reported by the
 * NetworkBootstrap resolver. Refresh runs in Awake and in every LateUpdate. It hides all visuals
 * when the prefab table, the local entity or the hull is missing, and swaps visuals when the hull
 * changes: the "strizh" hull shows sputnikVisual, and any other hull gets a prefab instantiated
 * from EntityPrefabTable. After a swap it rebinds effects and the window mask, and it publishes
 * the visual's size to the follow camera once per camera. TryGetMotionGridOffset measures how far
 * below the body the visual can reach, and caches the result per sector and hull.
 */
using ALRALOR.Network;
using ALRALOR.Network.World;
using ALRALOR.Physics;
using UnityEngine;

namespace ALRALOR.Game
{
    /// <summary>
    /// Binds the local ship's visual child to the local player's hull.
    /// Presentation never replaces the authoritative root; it only swaps a visual prefab
    /// and publishes the camera visual envelope once per binding.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ShipVisualBinding : MonoBehaviour
    {
        [SerializeField] private EntityPrefabTable presentation;
        [SerializeField] private Transform sputnikVisual;
        [SerializeField] private NetworkBootstrap networkBootstrap;
        [SerializeField] private CameraFollow followCamera;

        private GameObject extraVisual;
        private string currentHull;
        // Camera to which the visual envelope was published.
        private CameraFollow envelopeCamera;
        /// <summary>
        /// Cache key for gridOffset; clearing gridHull forces the next TryGetMotionGridOffset call
        /// to measure again.
        /// </summary>
        private int gridSector;
        private string gridHull;
        private float gridOffset;
        // Camera that actually follows this ship (envelope source), null until the envelope is published.
        public CameraFollow BoundCamera => envelopeCamera;
        // Camera pivot the binding is bound to: the parent of the binding root itself.
        public Transform CameraPivot => transform.parent;

        // True once the visual child (sputnikVisual or the extra visual) is bound to `hull`, is active,
        // has a renderer and its envelope has been published to a camera.
        public bool IsReadyFor(string hull)
        {
            // An instantiated prefab takes precedence over sputnikVisual, the same choice Refresh
            // makes.
            Transform visual = extraVisual != null ? extraVisual.transform : sputnikVisual;

            return currentHull == hull &&
                   envelopeCamera != null &&
                   visual != null &&
                   visual.gameObject.activeInHierarchy &&
                   visual.GetComponentInChildren<Renderer>() != null;
        }

        internal bool TryGetMotionGridOffset(string hull, int sector, out float offset)
        {
            offset = 0f;
            Transform visual = extraVisual != null ? extraVisual.transform : sputnikVisual;
            if (currentHull != hull || visual == null || !visual.gameObject.activeInHierarchy)
            {
                return false;
            }

            // Measures only when the sector or hull differs from the cached pair. A failed
            // measurement leaves the key unchanged, so the next call tries again.
            if (gridSector != sector || gridHull != hull)
            {
                if (!TryMeasureMotionGridOffset(visual, hull, out gridOffset))
                {
                    return false;
                }

                gridSector = sector;
                gridHull = hull;
            }

            offset = gridOffset;
            return true;
        }

        internal bool TryMeasureMotionGridOffset(Transform visual, string hull, out float offset)
        {
            MeshBanking banking = GetComponent<MeshBanking>();
            var tilt = banking != null ? banking.TiltLimitsDegrees : Vector2.zero;
            // TiltLimitsDegrees.x and .y are clamped to 0–90 degrees and turned into sines;
            // without MeshBanking both sines are 0 and tilt adds no drop.
            float sine = Mathf.Sin(Mathf.Clamp(Mathf.Abs(tilt.x), 0f, 90f) * Mathf.Deg2Rad);
            float cameraSine = Mathf.Sin(Mathf.Clamp(Mathf.Abs(tilt.y), 0f, 90f) * Mathf.Deg2Rad);
            float minY = float.PositiveInfinity;
            foreach (Renderer renderer in OwnShipWindowMaskSelection.CollectSources(visual, null))
            {
                // Maps the renderer's mesh space into this transform's local space.
                Matrix4x4 toBody = transform.worldToLocalMatrix * renderer.localToWorldMatrix;
                Bounds bounds = renderer.GetComponent<MeshFilter>().sharedMesh.bounds;
                // The three low bits of i pick min or max on x, y and z, covering all 8 corners of
                // the mesh bounds.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 point = new(
                        (i & 1) == 0 ? bounds.min.x : bounds.max.x,
                        (i & 2) == 0 ? bounds.min.y : bounds.max.y,
                        (i & 4) == 0 ? bounds.min.z : bounds.max.z);
                    point = Vector3.Scale(toBody.MultiplyPoint3x4(point), transform.localScale);
                    // A corner above the body counts as 0, and the x and z terms add how far it
                    // can drop when tilted to the limits. Example: corner (2, 1, 0) with a 30°
                    // tilt.x gives 0 - 2·0.5 = -1.
                    float shipLocalY = Mathf.Min(0f, point.y)
                        - Mathf.Abs(point.x) * sine
                        - Mathf.Abs(point.z) * cameraSine;
                    minY = Mathf.Min(minY, transform.localPosition.y + shipLocalY);
                }
            }

            // The offset sits 0.25 below the lowest corner, and for "strizh" it is never above -8.
            offset = minY - 0.25f;
            if (hull == "strizh")
            {
                offset = Mathf.Min(-8f, offset);
            }

            // False when no renderer contributed a corner, which leaves minY infinite.
            return !float.IsInfinity(minY) && !float.IsNaN(minY);
        }

        private void Awake()
        {
            Refresh();
        }

        private void LateUpdate()
        {
            Refresh();
        }

        public void Refresh()
        {
            // The bootstrap is looked up once when unassigned and then kept.
            if (networkBootstrap == null)
            { networkBootstrap = Object.FindFirstObjectByType<NetworkBootstrap>(); }
            LocalEntityResolver activeResolver = networkBootstrap?.Resolver;
            string localHull = activeResolver?.HullId;

            if (sputnikVisual == null)
            {
                return;
            }

            // A null resolver also lands here, because localHull is then null.
            if (presentation == null ||
                (activeResolver != null && activeResolver.LocalEntityId == 0) ||
                string.IsNullOrEmpty(localHull))
            {
                sputnikVisual.gameObject.SetActive(false);
                if (extraVisual != null)
                {
                    extraVisual.SetActive(false);
                }

                // Clearing currentHull makes any later valid hull rebuild its visual, even the
                // same hull as before.
                currentHull = null;
                gridHull = null;
                envelopeCamera = null;
                return;
            }

            if (currentHull != localHull)
            {
                GameObject extra = localHull == "strizh"
                    ? null
                    : presentation.Resolve(new EntityPrefabKey(RemoteEntityKind.OtherShip, 0f, 0, localHull, null));
                // A hull other than "strizh" with no prefab returns before the current visual is
                // touched, so the swap is retried next LateUpdate.
                if (localHull != "strizh" && extra == null)
                {
                    return;
                }

                if (extraVisual != null)
                {
                    extraVisual.SetActive(false);
                    // Destroy applies in play mode; edit-mode code must use DestroyImmediate.
                    if (Application.isPlaying) { Destroy(extraVisual); }
                    else { DestroyImmediate(extraVisual); }

                    extraVisual = null;
                }

                sputnikVisual.gameObject.SetActive(localHull == "strizh");
                if (extra != null)
                {
                    // With worldPositionStays false, the prefab keeps its own local pose under
                    // this transform.
                    extraVisual = Instantiate(extra, transform, false);
                }

                currentHull = localHull;
                // Both caches are cleared so the grid offset is remeasured and the envelope is
                // republished for the new visual.
                gridHull = null;
                envelopeCamera = null;
                Transform visualSource = extraVisual != null ? extraVisual.transform : sputnikVisual;
                PonyPlayerEffectsDriver effects = GetComponent<PonyPlayerEffectsDriver>();
                if (effects != null)
                { effects.Rebind(visualSource.GetComponentInChildren<PonyIlluminationController>(true)); }
                GetComponent<OwnShipWindowMask>()?.Rebuild();
            }

            if (followCamera == null)
            {
                followCamera = Object.FindFirstObjectByType<CameraFollow>();
            }

            // Publishes once per camera; a different camera found later triggers a republish.
            if (followCamera == null || envelopeCamera == followCamera)
            {
                return;
            }

            Renderer[] renderers = (extraVisual != null ? extraVisual.transform : sputnikVisual)
                .GetComponentsInChildren<Renderer>();
            // With no renderers yet, envelopeCamera stays null, so the attempt repeats next frame
            // and IsReadyFor stays false.
            if (renderers.Length > 0)
            {
                Bounds bounds = renderers[0].bounds;
                foreach (Renderer r in renderers) bounds.Encapsulate(r.bounds);
                // The envelope size is the half-diagonal of the world-space box enclosing every
                // renderer, and the pivot passed is transform.parent, the same as CameraPivot.
                followCamera.SetShipEnvelope(transform.parent, bounds.extents.magnitude);
                envelopeCamera = followCamera;
            }
        }

    }
}
