/*
 * Each LateUpdate, the nearest eligible working gate is chosen and a preparation episode is run
 * for it. StepSky moves the episode's phase forward (AwaitingSky, AwaitingFrame, AckInFlight,
 * Acknowledged, Released) and handles plain-sky admission. StepLatch swaps the main sky while the
 * ship is inside the gap behind the gate plane. Render draws the preview through the twin gate and
 * sends the ack on the first shown frame. Close tears all of this down and is called whenever the
 * gate is lost, the sector changes or the session resets. The preview world's built ids are what
 * the seamless-eligibility callback tests against.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using ALRALOR.Game.Fields;
using ALRALOR.Network;
using ALRALOR.Network.World;
using ALRALOR.Shared.Physics;
using UnityEngine;

namespace ALRALOR.Game
{
    /// <summary>
    /// The gate window, on the sky object beside SectorSkyboxController and BraraRoController.
    /// When the own ship enters a working jump gate's zone (the server warms the gate for it, or
    /// the ship is within twice the gate's activation range), an episode of gate
    /// preparation starts: the destination sky is requested, a preview camera looks through the
    /// portal into the destination sector (its sky through BraraRo's window frame, its statics and
    /// plasma river on the preview layer), and once the window shows the destination the server is
    /// told (GatePreviewAck). While the ship passes the gate plane the main sky swaps early (latch)
    /// and swaps back if the ship turns round before the migration. A sky that cannot be ready in
    /// time is admitted as a plain sky (GatePlainSkyExit). The seamless sector transition is
    /// allowed only for the gate this window fully previewed.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(30)]
    public sealed class GateWindowManager : MonoBehaviour, ISeamlessEligibilityDiagnosticSource
    {
        /// <summary>
        /// Render turns this into a layer index; if the layer is undefined it is -1, and
        /// EnsurePreviewWorld then builds nothing.
        /// </summary>
        public const string PreviewLayerName = RenderLayers.GatePreview;
        public const string PlainSkyMessage = "Gate open — the destination sky is not ready, passing with a plain sky";

        /// <summary>Raised once per episode when a gate opens on a plain sky (the HUD's event strip shows it).</summary>
        public static event Action<string> PlainSkyGateOpened;

        /// <summary>
        /// Empty references are filled by Bind: the sky and BraraRo controllers from this object,
        /// the bootstrap by a scene search.
        /// </summary>
        [SerializeField] private NetworkBootstrap networkBootstrap;
        [SerializeField] private SectorSkyboxController skyboxController;
        [SerializeField] private BraraRoController braraRo;
        [Tooltip("World height of the sector plane (as WorldEntityRenderer.planeY).")]
        [SerializeField] private float planeY;

        /// <summary>
        /// Idle when no episode runs; phase checks such as &gt;= AwaitingFrame depend on the phases
        /// being declared in their progression order.
        /// </summary>
        private GatePreparationState preparation;
        /// <summary>
        /// Only incremented, never reset, so each Open gets a new episode number for tokens and
        /// logs.
        /// </summary>
        private int episode;
        /// <summary>
        /// Refreshed each frame while unlatched; frozen while latched so the pass completes against
        /// the same gate.
        /// </summary>
        private JumpGateSnapshot gate;
        private GateTwinData twin;
        private bool hasTwin;
        /// <summary>
        /// True only after a preview frame has been committed; HideWindow clears it.
        /// </summary>
        private bool visible;
        private bool latched;
        private GateWindowMode mode;
        private SeamlessWindowState seamless;
        private GatePlainSkyExitState plainExit;
        /// <summary>
        /// NaN while the gate is not warming; otherwise the Time.time its warm-up was first seen.
        /// </summary>
        private float yellowSince = float.NaN;
        /// <summary>
        /// Pending GatePreviewAck send; dropped by Close, so a late result from an old episode is
        /// ignored.
        /// </summary>
        private Task<bool> ack;

        private GatePreviewCamera previewCamera;
        private GatePreviewRiver previewRiver;
        private GameObject previewWorld;
        /// <summary>
        /// Set only when the preview world is built and cleared by Close; IsSeamlessEligible
        /// compares the transition against these.
        /// </summary>
        private uint builtGateId;
        private int builtDestSectorId;
        /// <summary>
        /// The bootstrap whose events are hooked, so Bind hooks once and OnDisable unhooks that
        /// same instance.
        /// </summary>
        private NetworkBootstrap subscribed;

        public GatePreparationState Preparation => preparation;
        /// <summary>The window keeps the destination's sky cell while it shows it or is latched to it.</summary>
        public bool HoldsSkyDestination => preparation.IsActive && (visible || latched);
        public bool SkyTransitionActive => latched;
        public bool SkyWindowVisible => visible;
        public GateWindowMode Mode => mode;

        private void OnEnable()
        {
            Bind();
        }

        private void OnDisable()
        {
            // Closing first restores any latched sky before the events are unhooked.
            Close();
            if (subscribed != null)
            {
                subscribed.UnregisterSeamlessEligibilityProvider(IsSeamlessEligible);
                subscribed.SectorChanged -= OnSectorChanged;
                subscribed.SessionReset -= OnSessionReset;
                subscribed = null;
            }
        }

        private void OnDestroy()
        {
            if (previewCamera != null) Destroy(previewCamera.gameObject);
            if (previewWorld != null) Destroy(previewWorld);
        }

        /// <summary>
        /// Also called every LateUpdate, so a bootstrap that appears after OnEnable is still picked
        /// up; returns early once hooked.
        /// </summary>
        private void Bind()
        {
            if (skyboxController == null) skyboxController = GetComponent<SectorSkyboxController>();
            if (braraRo == null) braraRo = GetComponent<BraraRoController>();
            if (networkBootstrap == null) networkBootstrap = FindFirstObjectByType<NetworkBootstrap>();
            if (networkBootstrap == null || subscribed == networkBootstrap) return;
            subscribed = networkBootstrap;
            subscribed.RegisterSeamlessEligibilityProvider(IsSeamlessEligible);
            subscribed.SectorChanged += OnSectorChanged;
            subscribed.SessionReset += OnSessionReset;
        }

        private void OnSectorChanged(int sector)
        {
            // The migration has arrived: the destination sky is now the established one, so the
            // latch ends without a swap back.
            latched = false;
            Close();
        }

        private void OnSessionReset()
        {
            // No migration took place, so the latched destination sky is swapped back before
            // closing.
            if (latched && skyboxController != null) skyboxController.RestoreLatchedSkybox();
            latched = false;
            Close();
        }

        private void LateUpdate()
        {
            Bind();
            var store = networkBootstrap != null ? networkBootstrap.RenderStore : null;
            // Without a store, the local ship's state or a sky controller, nothing can be judged
            // and any open episode is closed.
            if (store == null || !networkBootstrap.HasLocalShipState || skyboxController == null)
            {
                Close();
                return;
            }
            Vector2 ship = networkBootstrap.LocalShipPlanePosition;
            // While latched, gate selection is skipped, so the gate being passed stays chosen even
            // if it leaves range or another gate is nearer.
            JumpGateSnapshot chosen = gate;
            if (!latched && !TryChooseGate(store, ship, out chosen))
            {
                Close();
                return;
            }
            // A different gate or a changed destination starts a new episode; the same gate only
            // gets its snapshot refreshed.
            if (!latched && (!preparation.IsActive || chosen.Id != preparation.GateId ||
                             chosen.DestinationSectorId != preparation.DestSectorId))
                Open(chosen);
            else if (!latched)
                gate = chosen;
            // Recomputed every frame from the cached destination preview; without a twin, Render
            // hides the window.
            hasTwin = GateTwinResolver.TryResolve(gate, networkBootstrap.SectorPreviews, out twin);

            // Order matters: StepSky advances the phase that StepLatch and Render test, and Render
            // runs after StepLatch so a latch set this frame hides the window at once.
            StepSky();
            StepLatch(ship);
            Render();
            // Handed the outcome of this frame's render; IsSeamlessEligible reads it later.
            seamless = SectorTransitionPolicy.TrackWindowFrame(seamless, preparation.IsActive, mode,
                gate.Id, preparation.DestSectorId, visible);
        }

        /// <summary>
        /// Takes only active, operational gates with a destination. A gate the server is warming
        /// (readiness not Cold) qualifies at any distance; otherwise it must be within twice its
        /// activation range. For example, with a 500 m range a cold gate at 900 m qualifies and one
        /// at 1100 m does not. The nearest wins, and on an equal distance the later candidate
        /// replaces the earlier.
        /// </summary>
        private bool TryChooseGate(RenderSnapshotStore store, Vector2 ship, out JumpGateSnapshot chosen)
        {
            chosen = default;
            float best = float.PositiveInfinity;
            bool found = false;
            foreach (JumpGateSnapshot candidate in store.PeekJumpGates())
            {
                if (!candidate.IsActive || candidate.Condition != ALRALOR.Shared.Config.GateCondition.operational ||
                    candidate.DestinationSectorId <= 0) continue;
                float distance = (candidate.Position - ship).magnitude;
                bool warming = networkBootstrap.GateReadiness != null &&
                               networkBootstrap.GateReadiness.Get((int)candidate.Id) != GateReadinessState.Cold;
                if (!warming && distance > 2f * candidate.ActivationRangeM) continue;
                if (distance > best) continue;
                best = distance;
                chosen = candidate;
                found = true;
            }
            return found;
        }

        private void Open(JumpGateSnapshot chosen)
        {
            // Closing first releases the previous episode's latch, plain-sky admission and preview
            // world before the new state is set.
            Close();
            gate = chosen;
            preparation = new GatePreparationState
            {
                Phase = GatePreparationPhase.AwaitingSky,
                GateId = chosen.Id,
                DestSectorId = chosen.DestinationSectorId,
                DestJumpPointId = chosen.DestinationJumpPointId,
                Episode = ++episode,
            };
            // The plain-sky exit and the warm-up timer start fresh for each episode.
            plainExit = default;
            yellowSince = float.NaN;
            // The destination sky is requested at once; StepSky then waits until it is ready.
            skyboxController.RequestSectorSky(preparation.DestSectorId);
            Debug.Log(string.Create(CultureInfo.InvariantCulture,
                $"[GateWindow] open gate={gate.Id} destination={preparation.DestSectorId}:{preparation.DestJumpPointId} episode={preparation.Episode}"), this);
        }

        private void Close()
        {
            // Nothing to tear down, so repeated Close calls each frame cost nothing.
            if (!preparation.IsActive && !visible && previewWorld == null) return;
            if (latched && skyboxController != null) skyboxController.RestoreLatchedSkybox();
            latched = false;
            // Withdraws any plain-sky admission granted to this episode.
            if (preparation.IsActive && skyboxController != null) skyboxController.RevokePlainSky(preparation);
            preparation = GatePreparationState.Idle;
            HideWindow();
            mode = GateWindowMode.Off;
            seamless = SeamlessWindowState.None;
            ack = null;
            // The river component is released but kept for reuse; the preview camera is kept too,
            // and only OnDestroy destroys them.
            if (previewRiver != null) previewRiver.Release();
            if (previewWorld != null) Destroy(previewWorld);
            previewWorld = null;
            builtGateId = 0;
            builtDestSectorId = 0;
        }

        private void HideWindow()
        {
            // BraraRo's frame is ended only if one was shown.
            if (visible && braraRo != null)
            {
                braraRo.EndWindowFrame();
                braraRo.ClearPublishedWindowFrame();
            }
            visible = false;
        }

        /// <summary>Destination sky: wait for it, or admit a plain sky once the gate has waited long enough.</summary>
        private void StepSky()
        {
            int destination = preparation.DestSectorId;
            var readiness = networkBootstrap.GateReadiness != null
                ? networkBootstrap.GateReadiness.Get((int)gate.Id) : GateReadinessState.Cold;
            // Scaled time, the same clock yellowSince is measured on.
            float now = Time.time;
            // The gate's semaphore is yellow from the start of its warm-up.
            if (readiness == GateReadinessState.Warming) { if (float.IsNaN(yellowSince)) yellowSince = now; }
            else if (readiness == GateReadinessState.Cold) yellowSince = float.NaN;

            bool fullReady = skyboxController.IsFullSkyReady(destination);
            // Runs only when the sky controller says the plain-sky exit applies; arrived means the
            // server has started warming the gate.
            if (skyboxController.PlainSkyExitApplies)
            {
                bool arrived = readiness != GateReadinessState.Cold;
                plainExit = GatePlainSkyExit.Step(plainExit, preparation, now, yellowSince, fullReady,
                    skyboxController.IsPlainSkyAdmitted(preparation), skyboxController.IsSkyBuildFailed(destination),
                    arrived, out bool admit, out bool notify);
                if (admit) skyboxController.AdmitPlainSky(preparation);
                // The step reports notify, so each raise comes from the plain-sky exit state.
                if (notify) PlainSkyGateOpened?.Invoke(PlainSkyMessage);
            }
            // The window may start drawing once the full destination sky or an admitted plain sky
            // is available.
            if (preparation.Phase == GatePreparationPhase.AwaitingSky &&
                (skyboxController.IsSkyReady(destination) || skyboxController.IsPlainSkyAdmitted(preparation)))
                preparation.Phase = GatePreparationPhase.AwaitingFrame;
            // A faulted or cancelled send counts as refused, the same as a false result.
            if (preparation.Phase == GatePreparationPhase.AckInFlight && ack != null && ack.IsCompleted)
            {
                // A refused send goes back to waiting for a frame, so the next shown frame retries.
                preparation.Phase = ack.Status == TaskStatus.RanToCompletion && ack.Result
                    ? GatePreparationPhase.Acknowledged : GatePreparationPhase.AwaitingFrame;
                // Sticky within the episode: a later retry cannot clear it.
                preparation.ServerReadySeen |= preparation.Phase == GatePreparationPhase.Acknowledged;
                ack = null;
                Debug.Log(string.Create(CultureInfo.InvariantCulture,
                    $"[GateWindow] ack gate={gate.Id} destination={preparation.DestSectorId} phase={preparation.Phase}"), this);
            }
            // Released only once the ack is accepted and the server also reports the gate Ready.
            if (preparation.Phase == GatePreparationPhase.Acknowledged && readiness == GateReadinessState.Ready)
                preparation.Phase = GatePreparationPhase.Released;
        }

        /// <summary>Early sky swap while the ship is through the gate plane, and back if it returns.</summary>
        private void StepLatch(Vector2 ship)
        {
            // depth is the signed distance along the front normal, and lateral the distance along
            // the gate line. At rotation 0 the normal is (1,0); with the gate at (0,0), the ship
            // at (-10,5) and a 40 m gap (halfGap 20), depth is -10 and lateral is 5, which puts
            // the ship inside the latch zone.
            float depth = Vector2.Dot(ship - gate.Position, FrontNormal(gate.RotationDeg));
            float lateral = Mathf.Abs(Vector2.Dot(ship - gate.Position, LineDirection(gate.RotationDeg)));
            float halfGap = GateGeometry.GapWidth_m(gate.Caliber) * 0.5f;
            if (!latched)
            {
                // Ships enter against the front normal: behind the plane, inside the gap, with the
                // destination sky ready.
                if (depth < 0f && depth > -halfGap && lateral <= halfGap && GateSkyLatchModel.IsCaliberSupported(gate) &&
                    preparation.Phase >= GatePreparationPhase.AwaitingFrame &&
                    skyboxController.TryApplyLatchedSkybox(preparation.DestSectorId))
                {
                    latched = true;
                    // The pending window frame becomes the main view's frame as the sky swaps.
                    if (braraRo != null) braraRo.ConfirmWindowHandoff(braraRo.PendingWindowFrame);
                }
            }
            else if (depth >= 0f)
            {
                // Only crossing back to the front side undoes the latch; drifting sideways out of
                // the gap does not.
                skyboxController.RestoreLatchedSkybox();
                latched = false;
            }
        }

        private void Render()
        {
            var main = Camera.main;
            // Any missing piece hides the window; an active episode still reports SkyboxOnly.
            if (latched || !hasTwin || main == null || preparation.Phase < GatePreparationPhase.AwaitingFrame ||
                !skyboxController.TryGetSectorSet(preparation.DestSectorId, out var destinationSet))
            {
                HideWindow();
                mode = preparation.IsActive ? GateWindowMode.SkyboxOnly : GateWindowMode.Off;
                return;
            }
            // The window looks from where the main camera would stand if carried through the gate.
            if (!PreviewCameraPose.TryCompute(main.transform.position, main.transform.rotation, gate.Position,
                    gate.RotationDeg, twin.PlanePosition, twin.RotationDeg, 0f, out var position, out var rotation))
            {
                HideWindow();
                return;
            }
            int layer = LayerMask.NameToLayer(PreviewLayerName);
            // Created lazily once and reused across episodes.
            if (previewCamera == null) previewCamera = GatePreviewCamera.Create(transform, layer);
            EnsurePreviewWorld(layer);

            Vector3 twinCenter = PlaneMapping.PlanePositionToWorld(twin.PlanePosition, planeY);
            Vector3 twinNormal = PlaneDirectionToWorld(FrontNormal(twin.RotationDeg));
            // The disc radius comes from the source gate's calibre, the same half-gap used by the
            // latch and the main-view aperture.
            float radius = GateGeometry.GapWidth_m(gate.Caliber) * 0.5f;
            // OnlyInside keeps the destination sky to the twin's disc, matching the SkipInside
            // aperture the main view uses around the source gate.
            var aperture = new BraraRoAperture(BraraRoApertureMode.OnlyInside, twinCenter, twinNormal, radius);
            Material rest = destinationSet.Skybox;
            // Without BraraRo, the destination's skybox material is shown unchanged.
            Material shown = braraRo != null
                ? braraRo.PrepareWindowFrame(destinationSet, rest, gate.RotationDeg, twin.RotationDeg, aperture,
                    previewCamera.Camera, position, layer, gate.Id, preparation.DestJumpPointId)
                : rest;
            previewCamera.SetSkybox(shown);
            PresentRiver();
            // The portal keeps what lies beyond the twin gate: the side its front normal leaves.
            var result = previewCamera.RenderPortalPose(main, position, rotation, twinCenter, -twinNormal);
            if (result != PreviewRenderResult.Rendered)
            {
                HideWindow();
                return;
            }
            // The texture is published before BraraRo commits the frame that uses it.
            previewCamera.PublishRenderedTexture();
            braraRo?.CommitWindowFrame();
            visible = true;
            // FullPreview only when the destination statics were built; otherwise the window shows
            // sky alone.
            mode = previewWorld != null ? GateWindowMode.FullPreview : GateWindowMode.SkyboxOnly;
            // Sent only from AwaitingFrame, so once per wait; after a refusal StepSky returns to
            // AwaitingFrame and the next shown frame sends again.
            if (preparation.Phase == GatePreparationPhase.AwaitingFrame && networkBootstrap.Transport != null)
            {
                ack = networkBootstrap.Transport.SendGatePreviewAck((int)gate.Id, preparation.DestSectorId);
                preparation.Phase = GatePreparationPhase.AckInFlight;
                Debug.Log(string.Create(CultureInfo.InvariantCulture,
                    $"[GateWindow] preview gate={gate.Id} destination={preparation.DestSectorId} mode={mode} episode={preparation.Episode}: ack sent"), this);
            }
        }

        /// <summary>The destination's statics, on the preview layer where the preview camera sees them.</summary>
        private void EnsurePreviewWorld(int layer)
        {
            // Built at most once per episode; Close destroys it, and a -1 layer means it is never
            // built.
            if (previewWorld != null || layer < 0) return;
            var previews = networkBootstrap.SectorPreviews;
            var renderer = FindFirstObjectByType<WorldEntityRenderer>();
            if (previews == null || renderer == null || renderer.PrefabTable == null ||
                !previews.TryGetForGate(preparation.DestSectorId, out var entry) || entry.Config == null)
                return;
            previewWorld = new GameObject("GatePreviewWorld");
            previewWorld.transform.SetParent(transform, false);
            // Specs whose prefab does not resolve are skipped, so the preview can hold fewer
            // statics than the config lists.
            foreach (var spec in PreviewWorldComposer.Compose(entry.Config, preparation.DestJumpPointId, out _))
            {
                var prefab = renderer.PrefabTable.Resolve(new EntityPrefabKey(spec.Kind, spec.SizeM, 0, null, spec.VisualProfile));
                if (prefab == null) continue;
                var instance = Instantiate(prefab, previewWorld.transform);
                instance.transform.SetPositionAndRotation(PlaneMapping.PlanePositionToWorld(spec.PlanePosition, planeY),
                    PlaneMapping.YawToWorldRotation(spec.RotationDeg * Mathf.Deg2Rad));
                RenderLayers.SetRecursively(instance, layer);
                // Gates in the preview are tinted lit, since no semaphore controller drives them
                // there.
                if (spec.Kind == RemoteEntityKind.JumpGate) PreviewGateTint.ApplyLitTint(instance);
            }
            // Recorded only after a build, so seamless eligibility refers to the gate and
            // destination actually previewed.
            builtGateId = gate.Id;
            builtDestSectorId = preparation.DestSectorId;
        }

        private void PresentRiver()
        {
            var token = networkBootstrap.PreviewEnvironmentToken(gate.Id, preparation.DestSectorId,
                preparation.DestJumpPointId, preparation.Episode);
            // If any step fails, the river is released for this frame and tried again on the next.
            if (token == null || !networkBootstrap.IsPreviewEnvironmentReady(token) ||
                !networkBootstrap.SectorPreviews.TryPrepareEnvironment(token, out var prepared) ||
                !networkBootstrap.TryGetEnvironmentPresentationFrame(out _, out ulong tick, out double fraction))
            {
                if (previewRiver != null) previewRiver.Release();
                return;
            }
            if (previewRiver == null)
            {
                // The holder is made once and lives under this object; the river itself is
                // released between episodes.
                var holder = new GameObject("F3_PreviewRing");
                holder.transform.SetParent(transform, false);
                previewRiver = holder.AddComponent<GatePreviewRiver>();
            }
            previewRiver.Present(prepared, tick, fraction, previewCamera.Camera);
        }

        public bool TryGetLatchGatePair(out float sourceDeg, out float twinDeg)
        {
            sourceDeg = twinDeg = float.NaN;
            // Only meaningful during a latch with a known twin; both angles are NaN otherwise.
            if (!latched || !hasTwin) return false;
            sourceDeg = gate.RotationDeg;
            twinDeg = twin.RotationDeg;
            return true;
        }

        /// <summary>While the window shows, the main sky leaves the portal disc to it.</summary>
        public bool TryGetMainViewAperture(out BraraRoAperture aperture)
        {
            // The disc sits on the source gate, the counterpart of the twin-side disc drawn in the
            // preview.
            aperture = BraraRoAperture.None;
            if (!visible || !TryGetVisibleDiscPlane(out var center, out var normal)) return false;
            aperture = new BraraRoAperture(BraraRoApertureMode.SkipInside, center, normal,
                GateGeometry.GapWidth_m(gate.Caliber) * 0.5f);
            return true;
        }

        /// <summary>The plane of the portal disc the window shows, in world space.</summary>
        public bool TryGetVisibleDiscPlane(out Vector3 point, out Vector3 normal)
        {
            // Uses the source gate's pose, not the twin's.
            point = normal = default;
            if (!visible) return false;
            point = PlaneMapping.PlanePositionToWorld(gate.Position, planeY);
            normal = PlaneDirectionToWorld(FrontNormal(gate.RotationDeg));
            return true;
        }

        /// <summary>Seamless only through the gate this window fully previewed, into its destination.</summary>
        private bool IsSeamlessEligible(int toSectorId, int jumpPointId)
            => SectorTransitionPolicy.IsSeamlessEligible(seamless, previewWorld != null, builtGateId,
                builtDestSectorId, toSectorId, jumpPointId);

        /// <summary>
        /// opacity is 1 while the window is visible, 0 otherwise.
        /// </summary>
        public string CaptureSeamlessEligibilityDiagnostic()
            => string.Create(CultureInfo.InvariantCulture,
                $"windowHasTarget={seamless.HasTarget} windowGateId={seamless.GateId} windowDestSectorId={seamless.DestSectorId} " +
                $"previewRootExists={previewWorld != null} previewRootActiveSelf={(previewWorld != null && previewWorld.activeSelf)} " +
                $"builtGateId={builtGateId} builtDestSectorId={builtDestSectorId} windowMode={mode} opacity={(visible ? 1 : 0)}");

        /// <summary>
        /// Rotation 0 gives (1,0) and 90 gives (0,1).
        /// </summary>
        private static Vector2 FrontNormal(float rotationDeg)
        {
            float r = rotationDeg * Mathf.Deg2Rad;
            return new Vector2(Mathf.Cos(r), Mathf.Sin(r));
        }

        /// <summary>
        /// The front normal turned by +90°, so it runs along the gate line; at rotation 0 it is
        /// (0,1).
        /// </summary>
        private static Vector2 LineDirection(float rotationDeg)
        {
            float r = rotationDeg * Mathf.Deg2Rad;
            return new Vector2(-Mathf.Sin(r), Mathf.Cos(r));
        }

        /// <summary>
        /// Maps a plane direction through the point mapping at height 0 and normalises it, giving a
        /// unit world vector.
        /// </summary>
        private static Vector3 PlaneDirectionToWorld(Vector2 direction)
            => PlaneMapping.PlanePositionToWorld(direction, 0f).normalized;
    }
}
