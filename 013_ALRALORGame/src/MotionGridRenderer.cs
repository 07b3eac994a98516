/*
 * Draws a flat motion grid around the player's ship camera while in flight, as a runtime quad with
 * two copies of a custom shader's material. Awake or Start loads the grid profile: from disk on
 * desktop, or by web request on WebGL. The effective on/off choice is a static client override or
 * else the profile default. It is pushed to the network bootstrap as a "grid requested" flag. Each
 * LateUpdate, while that flag is set and flight conditions hold, the current ship motion and the
 * camera's applied sector become a grid frame. That frame is drawn in front of, behind, or on both
 * sides of any visible gate plane.
 */
using System;
using System.IO;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;
using ALRALOR.Input;
using ALRALOR.Network;
using ALRALOR.Network.Personal;
using ALRALOR.Network.Session;
using ALRALOR.UI;

namespace ALRALOR.Game
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Camera), typeof(CameraFollow))]
    [DefaultExecutionOrder(100)]
    public sealed class MotionGridRenderer : MonoBehaviour
    {
        /// <summary>
        /// Shader property IDs are resolved once per type, so WriteProperties and Draw set values
        /// by integer ID instead of hashing names every frame.
        /// </summary>
        static readonly int GridShapeId = Shader.PropertyToID("_GridShape");
        static readonly int GridStepsId = Shader.PropertyToID("_GridSteps");
        static readonly int GridStyleId = Shader.PropertyToID("_GridStyle");
        static readonly int LineColorId = Shader.PropertyToID("_LineColor");
        static readonly int GridFadeId = Shader.PropertyToID("_GridFade");
        static readonly int CameraOffsetId = Shader.PropertyToID("_CameraOffset");
        static readonly int GateSideId = Shader.PropertyToID("_GateSide");

        [SerializeField] private Shader shader;

        /// <summary>
        /// Holds a default profile until loading replaces it; on WebGL it stays this default when
        /// the JSON file returns 404.
        /// </summary>
        private MotionGridProfile profile = new MotionGridProfile();
        /// <summary>
        /// Stays false only on WebGL between Awake and the end of the request in Start; while
        /// false, UpdateCollectionRequest never asks for the grid.
        /// </summary>
        private bool profileReady = true;
        /// <summary>
        /// Static, so one toggle applies to every renderer instance and survives scene loads; null
        /// means "follow profile.StartEnabled".
        /// </summary>
        private static bool? clientChoice;
        private Camera mainCamera;
        private CameraFollow follow;
        private GateWindowManager gates;
        private NetworkBootstrap network;
        private ShipVisualBinding binding;
        /// <summary>
        /// Ship root whose ShipVisualBinding is cached in binding, so the child search runs only
        /// when the rendered ship root changes.
        /// </summary>
        private Transform boundRoot;
        private Mesh quad;
        /// <summary>
        /// Rear uses queue 2999 and front uses 3001, so they draw just before and just after the
        /// default transparent queue of 3000.
        /// </summary>
        private Material rearMaterial;
        private Material frontMaterial;
        /// <summary>
        /// Shared by every Draw call; _GateSide is rewritten right before each draw.
        /// </summary>
        private MaterialPropertyBlock properties;

        /// <summary>
        /// Raised only on the WebGL path, after the downloaded or default profile is in place and
        /// the request flag has been re-evaluated.
        /// </summary>
        internal event Action ProfileLoaded;

        /// <summary>
        /// Clears the static choice at subsystem registration, so a play session started without a
        /// domain reload does not inherit the last session's toggle.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetClientChoice()
        {
            clientChoice = null;
        }

        private void Awake()
        {
            mainCamera = GetComponent<Camera>();
            follow = GetComponent<CameraFollow>();
            network = FindFirstObjectByType<NetworkBootstrap>();
            gates = FindFirstObjectByType<GateWindowManager>();
            // On WebGL, streaming assets are reachable only over a web request, so loading is
            // deferred to Start.
            profileReady = Application.platform != RuntimePlatform.WebGLPlayer;
            if (profileReady)
            {
                var userSettingsRoot = Path.Combine(Application.persistentDataPath, "UserSettings");
                profile = MotionGridProfile.LoadFromDisk(Application.streamingAssetsPath, userSettingsRoot);
            }
        }

        /// <summary>
        /// Runs as a coroutine; it does nothing on platforms where Awake already loaded the
        /// profile.
        /// </summary>
        private IEnumerator Start()
        {
            if (!profileReady)
            {
                var url = Application.streamingAssetsPath.TrimEnd('/') + "/MotionGrid.json";
                using var request = UnityWebRequest.Get(url);
                // Gives up after 5 seconds, which lands in the non-success branch and falls back
                // to defaults.
                request.timeout = 5;
                request.SetRequestHeader("Cache-Control", "no-cache");
                UnityWebRequestAsyncOperation operation = null;
                // If SendWebRequest throws, operation stays null, so neither the yield nor the
                // result checks run, and the defaults set in the catch are kept.
                try { operation = request.SendWebRequest(); }
                catch (InvalidOperationException error) { profile = MotionGridProfile.UseDefaults(error.Message); }
                if (operation != null) yield return operation;
                // Success parses the JSON, or falls back to defaults inside FromJsonOrDefaults.
                // Any failure other than 404 replaces the profile with defaults carrying the error
                // text. A 404 keeps the field's initial profile.
                if (operation != null && request.result == UnityWebRequest.Result.Success)
                    profile = MotionGridProfile.FromJsonOrDefaults(request.downloadHandler.text);
                else if (operation != null && request.responseCode != 404L)
                    profile = MotionGridProfile.UseDefaults(request.error);
                profileReady = true;
                // Must run before ProfileLoaded, because the OnEnable call happened while
                // profileReady was false and had requested nothing.
                UpdateCollectionRequest();
                ProfileLoaded?.Invoke();
            }
        }

        /// <summary>
        /// Null means the grid cannot be offered right now. Otherwise it is the effective state:
        /// with clientChoice null and StartEnabled true, it reads true.
        /// </summary>
        internal bool? MenuState => CanUseInFlight ? clientChoice ?? profile.StartEnabled : null;

        /// <summary>
        /// Requires an active component, a shader, a session whose location is known, and the
        /// flight conditions checked by FlightAllowsGrid.
        /// </summary>
        private bool CanUseInFlight => isActiveAndEnabled &&
                                       shader != null &&
                                       network != null &&
                                       network.PlayerSession is { HasKnownLocationState: true } &&
                                       FlightAllowsGrid(
                                           network.PlayerSession?.LocationState,
                                           network.HasLocalShipState,
                                           network.FleetPreparation.HasOverlay,
                                           GameLaunchCoordinator.ResolveOwner()?.IsLaunchInProgress == true);

        /// <summary>
        /// True only when in flight with a local ship, no fleet preparation overlay and no launch
        /// in progress; a null location fails the first test.
        /// </summary>
        internal static bool FlightAllowsGrid(
            LocationState? location,
            bool hasShip,
            bool hasPreparationOverlay,
            bool launchInProgress)
        {
            return location == LocationState.InFlight &&
                   hasShip &&
                   !hasPreparationOverlay &&
                   !launchInProgress;
        }

        /// <summary>
        /// Returns false when the grid is unavailable, leaving the stored choice unchanged.
        /// Otherwise it stores the inverse of the effective state, so a profile default of true
        /// becomes an explicit false.
        /// </summary>
        internal bool TryToggle()
        {
            if (!MenuState.HasValue) return false;
            clientChoice = !MenuState.Value;
            UpdateCollectionRequest();
            return true;
        }

        private void OnEnable()
        {
            UpdateCollectionRequest();
        }

        private void OnDisable()
        {
            SetCollectionRequested(false);
        }

        /// <summary>
        /// Unlike MenuState, this does not check flight conditions; the request can stay on outside
        /// flight, and LateUpdate then skips drawing.
        /// </summary>
        private void UpdateCollectionRequest()
        {
            bool requested = profileReady && isActiveAndEnabled && shader != null &&
                             (clientChoice ?? profile.StartEnabled);
            SetCollectionRequested(requested);
        }

        private void SetCollectionRequested(bool requested)
        {
            if (network != null) network.SetMotionGridRequested(requested);
            // When the grid is no longer requested, the follow camera's applied sector is
            // invalidated, so a later SubmitFlightFrame cannot match a sector applied before the
            // request was dropped.
            if (!requested && follow != null) follow.InvalidateAppliedFlightSector();
        }

        private void LateUpdate()
        {
            if (network == null || !network.MotionGridRequested) return;
            // Draws only for the game camera this component sits on, and only while it is
            // Camera.main, so scene-view and secondary cameras get no grid.
            if (mainCamera == null || mainCamera.cameraType != CameraType.Game || mainCamera != ResolveMainCamera() || !CanUseInFlight)
                return;

            SubmitFlightFrame();
        }

        private Camera ResolveMainCamera()
        {
            return Camera.main;
        }

        private void SubmitFlightFrame()
        {
            var motion = default(NetworkBootstrap.RenderedShipMotion);
            if (!network.TryReadRenderedShipMotion(out motion)) return;
            if (boundRoot != motion.Root)
            {
                boundRoot = motion.Root;
                // The binding may be null if the new root has no ShipVisualBinding; the next check
                // then skips the frame.
                binding = boundRoot.GetComponentInChildren<ShipVisualBinding>();
            }
            if (binding == null || binding.CameraPivot == null) return;

            int sector = follow.GetAppliedFlightSector(binding.CameraPivot);
            // Sector 0 means the camera has no applied sector. A mismatch with the motion's sector
            // means the camera and the ship state disagree, so nothing is drawn until they match
            // and an offset epoch is available.
            if (sector == 0 || sector != motion.SectorId ||
                !binding.TryGetMotionGridOffset(motion.HullId, motion.SectorId, out var epoch)) return;

            Vector3 center = binding.CameraPivot.position;
            // Sector-space position of the camera pivot: the ship's sector position plus the
            // pivot's world offset from the anchor, projected onto the plane.
            Vector2 sectorPosition = motion.SectorPosition +
                PlaneMapping.WorldPositionToPlane(center - motion.Anchor.position);
            // Skips drawing when the frame cannot be built or would be invisible. The !(x > 0f)
            // form also rejects NaN intensity or alpha.
            if (!MotionGridFrame.TryCreate(profile, motion.SectorId, sector, sectorPosition,
                    center, motion.Velocity, epoch, out var frame) ||
                frame.Radius <= 0f || frame.SpeedOpacity <= 0f ||
                !(profile.Intensity > 0f) || !(profile.BaseAlpha > 0f)) return;
            Submit(frame);
        }

        private void Submit(MotionGridFrame frame)
        {
            // Mesh, materials and property block are created lazily on the first drawn frame and
            // reused afterwards; OnDestroy releases them.
            if (quad == null)
            {
                quad = CreateQuad();
                rearMaterial = new Material(shader) { renderQueue = 2999 };
                frontMaterial = new Material(shader) { renderQueue = 3001 };
                properties = new MaterialPropertyBlock();
            }

            var camera = mainCamera;
            // Ratio of scaled to physical pixel width; Max(1, …) avoids dividing by zero. For
            // example, 960 / 1920 gives 0.5, so 2 logical pixels become 1 line pixel.
            float renderScale = camera.scaledPixelWidth / (float)Mathf.Max(1, camera.pixelWidth);
            float cssLinePixels = WindowLogicalPixels.Current * renderScale;
            WriteProperties(properties, profile, frame, cssLinePixels, camera.transform.position);
            // The unit quad spans -1..1 on X and Z, so scaling by Radius gives a square of
            // half-width Radius centred on the frame.
            var matrix = Matrix4x4.TRS(frame.Center, Quaternion.identity, new Vector3(frame.Radius, 1f, frame.Radius));
            if (gates == null || !gates.TryGetVisibleDiscPlane(out var pointOnPlane, out var normal))
            {
                Draw(rearMaterial, matrix, Vector4.zero);
                return;
            }
            // Flips the normal toward the camera, so positive distances mean "camera side of the
            // gate".
            if (Vector3.Dot(camera.transform.position - pointOnPlane, normal) < 0f)
                normal = -normal;
            float distanceToPlane = Vector3.Dot(frame.Center - pointOnPlane, normal);
            float horizontalNormalLength = new Vector2(normal.x, normal.z).magnitude;
            // How far the horizontal quad reaches along the normal. For example, a normal of
            // (1,0,0) and a radius of 10 give 10; a vertical normal gives 0.
            float radialExtent = frame.Radius * horizontalNormalLength;
            // The whole grid is on the camera side, so it draws once with the front material. For
            // example, a distance of 12 against an extent of 10.
            if (distanceToPlane >= radialExtent)
            {
                Draw(frontMaterial, matrix, Vector4.zero);
                return;
            }
            // The whole grid is behind the plane, so it draws once with the rear material.
            if (distanceToPlane <= -radialExtent)
            {
                Draw(rearMaterial, matrix, Vector4.zero);
                return;
            }

            // The grid straddles the plane, so it is drawn twice. Both passes get the plane's
            // horizontal normal and distance, with side -1 for rear and +1 for front.
            Draw(rearMaterial, matrix, new Vector4(normal.x, normal.z, distanceToPlane, -1f));
            Draw(frontMaterial, matrix, new Vector4(normal.x, normal.z, distanceToPlane, 1f));
        }

        /// <summary>
        /// Builds four vertices on the y = 0 plane and two triangles that share the 0–2 diagonal.
        /// It sets no normals or UVs.
        /// </summary>
        internal static Mesh CreateQuad()
        {
            var mesh = new Mesh { name = "MotionGrid" };
            mesh.vertices = new[]
            {
                new Vector3(-1f, 0f, -1f),
                new Vector3(-1f, 0f, 1f),
                new Vector3(1f, 0f, 1f),
                new Vector3(1f, 0f, -1f)
            };
            mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Packs profile style and per-frame geometry into the shader's vector properties. The
        /// pixelsPerPoint value is the line-pixel scale computed in Submit.
        /// </summary>
        internal static void WriteProperties(
            MaterialPropertyBlock properties,
            MotionGridProfile profile,
            MotionGridFrame frame,
            float pixelsPerPoint,
            Vector3 cameraPosition)
        {
            properties.SetVector(GridShapeId, new Vector4(frame.PhaseXZ.x, frame.PhaseXZ.y,
                frame.Radius, profile.EdgeFadeStart));
            properties.SetVector(GridStepsId, new Vector4(frame.FineStep, frame.CoarseStep,
                frame.Transition, frame.SpeedOpacity));
            properties.SetVector(GridStyleId, new Vector4(profile.LineWidthPixels, pixelsPerPoint,
                profile.BaseAlpha, profile.Intensity));
            properties.SetColor(LineColorId, profile.LineColor);
            properties.SetVector(GridFadeId, new Vector4(profile.HorizonFadeDegrees.x,
                profile.HorizonFadeDegrees.y, profile.SpacingFadePixels.x,
                profile.SpacingFadePixels.y));
            // Camera position relative to the grid centre, since the quad's own transform has no
            // rotation.
            properties.SetVector(CameraOffsetId, cameraPosition - frame.Center);
        }

        private void Draw(Material material, Matrix4x4 matrix, Vector4 gateSide)
        {
            properties.SetVector(GateSideId, gateSide);
            // Draws on this object's layer for the main camera only, with shadows and light probes
            // off.
            Graphics.DrawMesh(quad, matrix, material, gameObject.layer, mainCamera, 0,
                properties, UnityEngine.Rendering.ShadowCastingMode.Off, false,
                null, UnityEngine.Rendering.LightProbeUsage.Off, null);
        }

        private void OnDestroy()
        {
            if (quad != null) Destroy(quad);
            if (rearMaterial != null) Destroy(rearMaterial);
            if (frontMaterial != null) Destroy(frontMaterial);
        }
    }
}
