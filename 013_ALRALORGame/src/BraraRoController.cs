/*
 * Picks a relativistic view context for the main camera and for the Gate window, and turns it into
 * sky materials, bound frames and world tint. Each LateUpdate, StepMainCamera takes the context
 * from one of three places: a Gate handoff frame confirmed by the window, a prediction through the
 * latched Gate pair, or the ship's own velocity. When the template and tables exist, it builds an
 * ephemeral speed material and puts it on a Skybox component it owns on the main camera. The Gate
 * window runs the same steps through PrepareWindowFrame. CommitWindowFrame and
 * ConfirmWindowHandoff then pass the window's frame to the main camera, which adopts it on the
 * swap. Doppler profiles are cached per recipe in a bounded list, and velocity, speed of light,
 * camera and clocks are delegates that the editor and test hooks replace.
 */
using System;
using ALRALOR.Input;
using ALRALOR.Network;
using ALRALOR.Physics;
using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Relativity;
using UnityEngine;
using V7 = ALRALOR.Game.SkyV7;

namespace ALRALOR.Game
{
    /// <summary>
    /// Эксплуатирует новый профиль неба на скорости. Отвечает только за
    /// состояние и маршрутизацию контекста: строит эфемерные материалы,
    /// присоединяет главной камере её материал и подаёт контексты
    /// основному и окольному окну.
    /// </summary>
    [DefaultExecutionOrder(20)]
    [DisallowMultipleComponent]
    public sealed class BraraRoController : MonoBehaviour
    {
        /// <summary>
        /// Soft cap on cached Doppler profiles; once the list reaches it, GetProfile tries to evict
        /// one unprotected entry before adding another.
        /// </summary>
        private const int ProfileLimit = 8;

        [Tooltip("Сетевой bootstrap — c′ сектора. Если null — Awake ищет в сцене.")]
        [SerializeField] private NetworkBootstrap bootstrap;

        [Tooltip("Контроллер неба (тот же GO) — какой набор сектора сейчас показан.")]
        [SerializeField] private SectorSkyboxController skyboxController;

        [Tooltip("Окно Ворот (тот же GO) — Ворота латча для " +
                 "предсказанного контекста во время раннего свопа.")]
        [SerializeField] private GateWindowManager gateWindowManager;

        [Tooltip("Шаблон материала неба на скорости (Sky_Speed_Skybox.mat, " +
                 "шейдер ALRALOR/SkyV5/BraraRobox). Ссылка держит шейдер в сборке. " +
                 "null — небо на скорости выключено.")]
        [SerializeField] private Material braraRoTemplate;

        [Tooltip("Таблицы неба на скорости (BraraRoTables.bytes). null — " +
                 "небо на скорости выключено.")]
        [SerializeField] private TextAsset braraRoTables;

        [Tooltip("Шейдер цвета объектов мира на скорости " +
                 "(Hidden/ALRALOR/SpeedWorldTint). Ссылка держит шейдер в сборке. " +
                 "null — объекты мира на скорости не перекрашиваются.")]
        [SerializeField] private Shader worldTintShader;

        /// <summary>
        /// mainSource feeds the main camera and its star and planet rigs, windowSource feeds the
        /// Gate window; each carries a bound frame and a current context.
        /// </summary>
        private readonly BraraRoViewContextSource mainSource =
            new BraraRoViewContextSource();
        private readonly BraraRoViewContextSource windowSource =
            new BraraRoViewContextSource();
        /// <summary>
        /// Each slot holds the ephemeral material built for its view; the main slot can take over
        /// the window slot's material through TryAdoptFrom.
        /// </summary>
        private readonly BraraRoMaterialSlot mainSlot =
            new BraraRoMaterialSlot();
        private readonly SpeedWorldTint worldTint = new SpeedWorldTint();
        private readonly SpeedWorldTint windowTint = new SpeedWorldTint();
        /// <summary>
        /// Master switch for world tint, changed only by SetWorldTintForEditor and set back to true
        /// by ReleaseForEditor.
        /// </summary>
        private bool worldTintEnabled = true;
        private readonly BraraRoMaterialSlot windowSlot =
            new BraraRoMaterialSlot();
        /// <summary>
        /// Handoff chain: windowShown is the last committed window frame, confirmedHandoff the
        /// frame the main camera should take next, consumedHandoff the one already taken.
        /// </summary>
        private BraraRoFrame windowShown;
        private BraraRoFrame confirmedHandoff;
        private BraraRoFrame consumedHandoff;
        /// <summary>
        /// Set displayed at the moment of confirmation; StepMainCamera uses it to expire a
        /// confirmation once the display moves on.
        /// </summary>
        private SectorSkySet handoffSource;
        /// <summary>
        /// Recipe whose profile construction last threw; GetProfile returns null for an equal
        /// recipe instead of retrying and warning every frame.
        /// </summary>
        private DopplerRecipe failedProfile;
        private V7.SkyV7DopplerProbe dopplerProbe;
        /// <summary>
        /// Latch state from the previous step, needed to see both latch edges and the rising edge
        /// that adopts windowShown.
        /// </summary>
        private bool wasLatched;
        /// <summary>
        /// True after a step that placed the rigs at speed, so exactly one more placement follows
        /// the return to rest.
        /// </summary>
        private bool placedAtSpeedLastFrame;
        private Material mainBoundMaterial;
        /// <summary>
        /// Skybox component this controller added itself; the only Skybox it ever enables, disables
        /// or gives a material.
        /// </summary>
        private Skybox ownedSkybox;
        /// <summary>
        /// One-shot flags so each kind of warning is logged once per component.
        /// </summary>
        private bool warnedForeignSkybox;
        private bool warnedAssets;
        private bool warnedMaterial;
        /// <summary>
        /// tablesTexture caches the texture built from the tables asset; tablesOverride, set only
        /// by the test hook, replaces it when present.
        /// </summary>
        private Texture2D tablesTexture;
        private Texture2D tablesOverride;
        private PilotInputController localShipPilot;
        /// <summary>
        /// Earliest frame for the next scene search for the pilot, throttling
        /// FindFirstObjectByType.
        /// </summary>
        private int nextPilotSearchFrame;
        /// <summary>
        /// Injected inputs; Awake fills only those still null, while the editor and test hooks
        /// overwrite them.
        /// </summary>
        private Func<Vector2?> shipVelocityProvider;
        private Func<float> speedOfLightProvider;
        private Func<Camera> mainCameraProvider;
        private Func<long> frameClock;
        private Func<double> sessionClock;

        /// <summary>
        /// Кадр окна, подготовленный последним PrepareWindowFrame; ждёт
        /// подтверждения CommitWindowFrame.
        /// </summary>
        public BraraRoFrame PendingWindowFrame { get; private set; }

        /// <summary>
        /// Profile cache matched by recipe through Matches, in insertion order; profiles are
        /// disposed in OnDestroy and in the test release.
        /// </summary>
        private readonly System.Collections.Generic.List<V7.SkyV7Doppler>
            profiles = new System.Collections.Generic.List<V7.SkyV7Doppler>();

        /// <summary>
        /// Кадровый источник контекста неба для звёздного ранца главной
        /// камеры.
        /// </summary>
        public ICelestialViewContextSource MainViewContext => mainSource;

        /// <summary>
        /// Кадровый источник контекста неба окольного окна.
        /// </summary>
        public ICelestialViewContextSource WindowViewContext => windowSource;

        /// <summary>
        /// Присоединённый главной камере экземпляр материала неба на скорости
        /// (null — покой).
        /// </summary>
        public Material MainCameraSpeedMaterial => mainBoundMaterial;

        /// <summary>
        /// Окрашивание объектов мира главной камеры на скорости.
        /// </summary>
        public SpeedWorldTint WorldTint => worldTint;

        /// <summary>
        /// Окрашивание объектов мира в кадре предсказанного для Ворот окна.
        /// </summary>
        public SpeedWorldTint WindowWorldTint => windowTint;

        /// <summary>
        /// Эфемерный материал, выбранный для окольного окна в последнем
        /// кадре.
        /// </summary>
        public Material WindowSpeedMaterial => windowSlot.Material;

        /// <summary>
        /// Missing references come from the scene (bootstrap) or from the same GameObject (sky
        /// controller, window manager).
        /// </summary>
        private void Awake()
        {
            if (bootstrap == null)
                bootstrap = FindFirstObjectByType<NetworkBootstrap>();
            if (skyboxController == null)
                skyboxController = GetComponent<SectorSkyboxController>();
            if (gateWindowManager == null)
                gateWindowManager = GetComponent<GateWindowManager>();

            // Defaults are installed only for providers still null, so providers set before Awake
            // survive it.
            if (shipVelocityProvider == null)
                shipVelocityProvider = ResolveShipVelocity;
            // Without a bootstrap the speed of light is 0, and CurrentCPrime passes that 0 to
            // ResolveCPrime.
            if (speedOfLightProvider == null)
                speedOfLightProvider = () =>
                    bootstrap != null ? bootstrap.CurrentSpeedOfLightMps : 0f;
            if (mainCameraProvider == null)
                mainCameraProvider = () => Camera.main;
            if (frameClock == null)
                frameClock = () => Time.frameCount;
            if (sessionClock == null)
                sessionClock = () => Time.realtimeSinceStartupAsDouble;
            // Warmups and the SessionReset subscription happen only in play mode; the rigs are
            // wired in every mode.
            if (Application.isPlaying)
            {
                // Building the default profile early means it is cached from the start, and
                // IndexOfEvictable never drops a recipe with id default.
                GetProfile(DopplerRecipe.Default);
                worldTint.WarmGenerated();
                windowTint.WarmGenerated();
                V7.SkyV7DopplerWarmup.Prepare();
                // Сброс сессии забывает кадры передачи через Ворота.
                // Отписка в OnDestroy исключает висячий вызов.
                if (bootstrap != null)
                    bootstrap.SessionReset += ResetHandoff;
            }
            WireWorldRigs();
        }

        private void Update()
        {
            // Controls are polled in Update, before LateUpdate records the frame; sector id falls
            // back to 0 without a bootstrap.
            dopplerProbe?.PollControls(mainCameraProvider(),
                bootstrap != null ? bootstrap.CurrentSectorId : 0,
                shipVelocityProvider);
        }

        private void LateUpdate()
        {
            // Runs in LateUpdate so it reads camera and ship after this frame's Update movement.
            StepMainCamera();
        }

        /// <summary>
        /// Отключение компонента возвращает главную камеру в покой.
        /// </summary>
        private void OnDisable()
        {
            ReturnToRest();
        }

        /// <summary>
        /// Возврат в покой: контексты сброшены, скайбокс, если это наш,
        /// отключён и его материал отвязан, материалы освобождены, миры в
        /// покое. Идемпотентен; вызывается при отключении и уничтожении
        /// компонента.
        /// </summary>
        private void ReturnToRest()
        {
            // The main source is unbound and the handoff chain cleared before the skybox is
            // touched; ownedSkybox keeps its reference, so BindMainCamera can enable it again
            // later.
            BraraRoViewContexts.Bind(mainSource, null);
            ResetHandoff();
            if (ownedSkybox != null)
            {
                ownedSkybox.enabled = false;
                ownedSkybox.material = null;
            }
            mainBoundMaterial = null;
            mainSource.CurrentViewContext = null;
            mainSlot.Release();
            worldTint.Release();
            ReleaseWindowResources();
        }

        /// <summary>
        /// Освобождает ресурсы конкретного окольного окна без остановки
        /// общего LateUpdate.
        /// </summary>
        public void ReleaseWindowResources()
        {
            // EndWindowFrame unbinds only when a window frame is bound; the pending frame, window
            // material and window tint are cleared regardless.
            EndWindowFrame();
            windowSource.CurrentViewContext = null;
            PendingWindowFrame = null;
            windowSlot.Release();
            windowTint.Release();
        }

        private void OnDestroy()
        {
            // Rest comes first, then the probe and profiles are disposed; removing the
            // SessionReset handler stops a later reset from calling this destroyed component.
            ReturnToRest();
            dopplerProbe?.Dispose();
            if (bootstrap != null)
                bootstrap.SessionReset -= ResetHandoff;
            foreach (var profile in profiles) profile.Dispose();
            profiles.Clear();
        }

        /// <summary>
        /// Ставит звёздному и планетному ранцам источник контекста главной
        /// камеры.
        /// </summary>
        private void WireWorldRigs()
        {
            // Rigs that exist are pointed at mainSource, which is what lets PlaceWorldRigs move
            // them later.
            if (skyboxController == null) return;
            if (skyboxController.StarRig != null)
                skyboxController.StarRig.SetViewContextSource(mainSource);
            if (skyboxController.PlanetRig != null)
                skyboxController.PlanetRig.SetViewContextSource(mainSource);
        }

        // ---------- окольное окно (GateWindowManager) ----------

        /// <summary>
        /// Готовит кадр окна Ворот: контекст неба соседа, материал неба на
        /// скорости и окраску объектов окна. Возвращает материал, который
        /// показывает окно. Вызывается из GateWindowManager.LateUpdate.
        /// </summary>
        // sourceGateRotationDeg/twinGateRotationDeg — поворот вокруг вертикали
        // ворот в кадре текущего сектора и кадре соседа (GateWindowManager);
        // контекст окна считается через эту пару Ворот. Не конечное значение —
        // контекст окна не строится.
        public Material PrepareWindowFrame(SectorSkySet destinationSet,
            Material restSkybox, float sourceGateRotationDeg,
            float twinGateRotationDeg, in BraraRoAperture aperture)
        {
            // Short form without a window camera: zero position, layer 0 and gate ids 0.
            return PrepareWindowFrame(destinationSet, restSkybox,
                sourceGateRotationDeg, twinGateRotationDeg, aperture,
                null, Vector3.zero, 0);
        }

        public Material PrepareWindowFrame(SectorSkySet destinationSet,
            Material restSkybox, float sourceGateRotationDeg,
            float twinGateRotationDeg, in BraraRoAperture aperture,
            Camera windowCamera, Vector3 windowCameraPosition,
            int windowLayer, uint sourceGateId = 0,
            int destinationGateId = 0)
        {
            // A disabled controller gives the window its rest skybox and releases every window
            // resource, leaving nothing bound.
            if (!enabled)
            {
                ReleaseWindowResources();
                return restSkybox;
            }
            // Any binding left from the previous window frame is removed first, so each call
            // starts from an unbound window source.
            EndWindowFrame();
            // The speed sky is offered only while the window shows this set's own rest skybox; a
            // mismatch yields no context and no frame.
            bool hasSky = destinationSet != null &&
                          destinationSet.Skybox == restSkybox;
            // Sets with their own Doppler recipe take the generated path and keep the rest skybox;
            // sets with BraraRo data need template and tables for a material.
            bool hasGeneratedSky = hasSky && destinationSet.Doppler != null;
            bool speedReady = hasSky && destinationSet.BraraRo != null &&
                              TryGetAssets(out var template, out var tables);
            // On the generated path the prediction also needs the destination's stored c′,
            // otherwise the context is null.
            var context = hasGeneratedSky || speedReady
                ? PredictedContext(destinationSet.SectorId,
                    sourceGateRotationDeg, twinGateRotationDeg,
                    hasGeneratedSky)
                : null;
            // The frame is built whenever the sky matches, even with a null context, so the
            // pending frame still names the set for a handoff.
            var frame = hasSky
                ? MakeFrame(windowCamera, destinationSet, context,
                    sourceGateId, destinationGateId)
                : null;
            PendingWindowFrame = frame;
            // Generated path: the frame is bound, the context is published only while the frame
            // moves, and the generated tint uses the neighbour star's temperature.
            if (hasGeneratedSky)
            {
                BraraRoViewContexts.Bind(windowSource, frame);
                windowSource.CurrentViewContext =
                    frame.IsMoving ? context : null;
                if (frame.ColorEnabled && worldTintEnabled)
                    windowTint.ApplyGenerated(frame, windowCamera,
                        NeighborLightTemperature(destinationSet),
                        windowCameraPosition, windowLayer);
                else
                    windowTint.Deactivate();
                return restSkybox;
            }
            var shownMaterial = restSkybox;
            // Material path, only for a context with positive beta; a failed build nulls the
            // context, so everything below treats the window as at rest.
            if (context != null && context.Beta > 0)
            {
                var material = ResolveMaterial(windowSlot, destinationSet);
                if (material == null) context = null;
                else
                {
                    BraraRoViewContexts.ApplyToMaterial(material, context);
                    // The aperture is written after the context so both end up on the same
                    // material instance.
                    aperture.ApplyTo(material);
                    shownMaterial = material;
                }
            }
            windowSource.CurrentViewContext = context;
            // If the context changed after the frame was built, the pending frame is rebuilt, so a
            // handoff carries the context the window really showed.
            if (frame != null && frame.Context != context)
                PendingWindowFrame = MakeFrame(windowCamera, destinationSet,
                    context, sourceGateId, destinationGateId);
            // The tables reach the tint only with a live context, and the shader only while tint
            // is enabled.
            windowTint.Apply(worldTintEnabled ? worldTintShader : null,
                context != null ? tablesTexture : null, windowCamera, context,
                NeighborLightTemperature(destinationSet),
                windowCameraPosition, windowLayer);
            return shownMaterial;
        }

        /// <summary>
        /// Выключает окраску объектов мира окна.
        /// </summary>
        public void DeactivateWindowWorldTint()
        {
            windowTint.Deactivate();
        }

        private static double NeighborLightTemperature(SectorSkySet set)
        {
            // NaN when the set or its objects are missing; the tint receives that as the light
            // temperature.
            return set == null || set.Objects == null
                ? double.NaN
                : set.Objects.Star.TemperatureKelvin;
        }

        /// <summary>
        /// Подтверждает последний подготовленный кадр окна как показанный.
        /// </summary>
        public void CommitWindowFrame() => CommitWindowFrame(PendingWindowFrame);

        /// <summary>
        /// Подтверждает показанный кадр окна.
        /// </summary>
        public void CommitWindowFrame(BraraRoFrame frame)
        {
            // Only stores the frame; StepMainCamera adopts it on the rising latch edge when its
            // set is the displayed set.
            windowShown = frame;
        }

        public void ClearPublishedWindowFrame()
        {
            // Dropping the committed frame keeps a later latch edge from adopting it.
            windowShown = null;
        }

        public void ConfirmWindowHandoff(BraraRoFrame frame)
        {
            // Null and the frame already consumed are ignored, so one handoff cannot be taken
            // twice.
            if (frame == null || frame == consumedHandoff) return;
            confirmedHandoff = frame;
            // The set displayed now is remembered; the confirmation stays pending until the
            // display moves off this set or reaches the frame's sector.
            handoffSource = skyboxController != null
                ? skyboxController.DisplayedSet
                : null;
        }

        /// <summary>
        /// Снимает привязку контекста и окраску окна, если кадр окна был
        /// привязан.
        /// </summary>
        public void EndWindowFrame()
        {
            // Acts only while a window frame is bound, so repeated calls after the first do
            // nothing.
            if (windowSource.Frame != null)
            {
                BraraRoViewContexts.Bind(windowSource, null);
                windowSource.CurrentViewContext = null;
                windowTint.Deactivate();
            }
        }

        private void ResetHandoff()
        {
            // Also the SessionReset handler; a held bench is released before the handoff chain is
            // cleared.
            if (V7.SkyV7DopplerBench.Holding)
                V7.SkyV7DopplerBench.Release();
            windowShown = null;
            confirmedHandoff = null;
            consumedHandoff = null;
            handoffSource = null;
        }

        // ---------- главное окно ----------

        private void StepMainCamera()
        {
            // Order of the step: choose the context, build the material, bind frame and context,
            // attach the skybox, place the rigs, tint the world.
            var shown = skyboxController != null
                ? skyboxController.DisplayedSet
                : null;
            bool latched = skyboxController != null &&
                           skyboxController.IsLatchSwapActive;
            // Небо на скорости работает, только пока показан скайбокс
            // этого набора.
            bool visible = shown != null &&
                           RenderSettings.skybox == shown.Skybox;
            // followsShip selects the generated Doppler path, hasSpeedAssets the material path;
            // both need the displayed set's skybox to be active.
            bool followsShip = visible && shown.Doppler != null;
            bool hasSpeedAssets = visible && shown.BraraRo != null &&
                                  TryGetAssets(out _, out _);
            var camera = mainCameraProvider != null
                ? mainCameraProvider()
                : null;
            // While the bench holds, the camera is handed to it before any context is chosen.
            if (V7.SkyV7DopplerBench.Holding)
                V7.SkyV7DopplerBench.ApplyCamera(camera);
            BraraRoFrame confirmedFrame = null;
            if (confirmedHandoff != null && shown != null)
            {
                // Example: confirmed for sector 5 while set A is displayed. The confirmation waits
                // while A stays; once another set appears it resolves, and it is used only if that
                // set is the frame's own set.
                if (confirmedHandoff.Set.SectorId == shown.SectorId ||
                    handoffSource != shown)
                {
                    if (confirmedHandoff.Set == shown)
                        confirmedFrame = confirmedHandoff;
                    confirmedHandoff = null;
                    handoffSource = null;
                }
            }
            // Fallback on the first latched step: a committed window frame for the displayed set
            // is adopted, so the main view continues what the window showed.
            if (confirmedFrame == null && latched && !wasLatched &&
                windowShown?.Set == shown)
                confirmedFrame = windowShown;
            RelativisticViewContext context = null;
            if (followsShip || hasSpeedAssets)
            {
                if (confirmedFrame != null)
                {
                    // Подтверждённый кадр передачи через Ворота: главная
                    // камера берёт его контекст и ресурсы окна.
                    context = confirmedFrame.Context;
                    // Marking it consumed makes ConfirmWindowHandoff ignore this same frame later.
                    consumedHandoff = confirmedFrame;
                    if (hasSpeedAssets)
                        mainSlot.TryAdoptFrom(windowSlot, shown);
                }
                else
                {
                    // Во время раннего латч‑свопа главная камера уже
                    // показывает сектор за Воротами, но снапшот корабля
                    // принадлежит старому сектору. Пока Ворота латчат,
                    // берём предсказанный контекст из пары Ворот.
                    // Вне латча снапшот актуален.
                    float sourceDeg, twinDeg;
                    // Outside the latch, or when the window manager reports no latch pair, the
                    // ship's own snapshot is used instead of a prediction.
                    if (latched && gateWindowManager != null &&
                        gateWindowManager.TryGetLatchGatePair(
                            out sourceDeg, out twinDeg))
                    {
                        context = PredictedContext(shown.SectorId,
                            sourceDeg, twinDeg, followsShip);
                    }
                    else
                    {
                        // A c′ stored for the sector is preferred; the current network value is
                        // used only when none is known.
                        var cPrime = DescribedCPrime(shown.SectorId);
                        context = ShipContext(shown.SectorId,
                            cPrime ?? CurrentCPrime());
                    }
                }
            }
            // latchEdge is true on entering and on leaving the latch; wasLatched is updated only
            // after the rising-edge check above has used it.
            bool latchEdge = latched != wasLatched;
            wasLatched = latched;
            Material speed = null;
            // Only positive beta counts as speed; a context with zero beta leaves the material
            // unbuilt and the camera at rest.
            bool speedCarriesSpeed = context != null && context.Beta > 0;
            if (hasSpeedAssets && speedCarriesSpeed)
            {
                // Adoption is tried again here for the non-handoff paths; the slot then reuses or
                // builds the material for this set.
                mainSlot.TryAdoptFrom(windowSlot, shown);
                speed = ResolveMaterial(mainSlot, shown);
                if (speed == null)
                    context = null; // отказ сбора — главная камера в покое
                else
                {
                    BraraRoViewContexts.ApplyToMaterial(speed, context);
                    // While latched the aperture is empty, so the whole sky gets the speed
                    // material.
                    MainCameraAperture(latched).ApplyTo(speed);
                }
            }
            // A frame exists only on the generated path: a confirmed frame retargeted to the
            // current camera, otherwise a new one.
            var cameraFrame = !followsShip
                ? null
                : confirmedFrame?.ForCamera(camera) ??
                  MakeFrame(camera, shown, context);
            // Minimal-presentation sets are recorded as not following the ship.
            if (dopplerProbe != null && camera != null)
                dopplerProbe.Record(camera, context, shown?.SectorId ?? 0,
                    followsShip && !shown.IsMinimalPresentation, cameraFrame);
            BraraRoViewContexts.Bind(mainSource, cameraFrame);
            // On the generated path the context is published only while the frame moves; otherwise
            // it is published as is, which is null at rest.
            mainSource.CurrentViewContext = followsShip && !cameraFrame.IsMoving
                ? null
                : context;
            // A null speed material disables the owned skybox, handing the camera back to the rest
            // sky.
            BindMainCamera(camera, speed);
            // Rigs are placed with the published context, not the raw one, so a non-moving
            // generated frame counts as rest.
            PlaceWorldRigs(camera, mainSource.CurrentViewContext, latchEdge);
            // The generated path tints from the frame at the camera position on layer 0; the
            // material path tints from the context and tables.
            if (followsShip)
            {
                if (cameraFrame.ColorEnabled && worldTintEnabled &&
                    camera != null)
                    worldTint.ApplyGenerated(cameraFrame, camera,
                        WorldLightTemperature(shown), camera.transform.position,
                        0);
                else
                    worldTint.Deactivate();
            }
            else
                worldTint.Apply(worldTintEnabled ? worldTintShader : null,
                    context != null ? tablesTexture : null, camera, context,
                    WorldLightTemperature(shown));
        }

        private BraraRoFrame MakeFrame(Camera camera, SectorSkySet set,
            RelativisticViewContext context, uint sourceGateId = 0,
            int destinationGateId = 0)
        {
            // Only sets with a Doppler recipe get a profile; the effect mode comes from the probe,
            // and is Full when there is none.
            var profile = set.Doppler == null
                ? null
                : GetProfile(set.Doppler);
            return new BraraRoFrame(camera, set, context, profile,
                dopplerProbe?.Mode ?? BraraRoEffectMode.Full,
                sourceGateId, destinationGateId);
        }

        private V7.SkyV7Doppler GetProfile(DopplerRecipe recipe)
        {
            // Linear search through at most about ProfileLimit entries; a match is returned
            // without touching the failure state.
            foreach (var profile in profiles)
                if (profile.Matches(recipe)) return profile;
            // At the cap one unprotected profile is disposed and removed; if all are protected
            // none is dropped, and the new one is still added.
            if (profiles.Count >= ProfileLimit)
            {
                int drop = IndexOfEvictable();
                if (drop >= 0)
                {
                    profiles[drop].Dispose();
                    profiles.RemoveAt(drop);
                }
            }
            // An equal recipe that failed before returns null without a new attempt or warning;
            // another recipe failing replaces it.
            if (failedProfile == recipe) return null;
            try
            {
                var profile = new V7.SkyV7Doppler(recipe);
                profiles.Add(profile);
                return profile;
            }
            catch (Exception exception)
            {
                failedProfile = recipe;
                Debug.LogWarning($"[SkyDoppler] Не удалось подготовить профиль " +
                    $"{recipe.Id}/{recipe.Version}: {exception.Message}", this);
                return null;
            }
        }

        private int IndexOfEvictable()
        {
            // Scan in insertion order, so the oldest unprotected profile goes first; -1 when every
            // entry is protected.
            for (int i = 0; i < profiles.Count; i++)
            {
                var profile = profiles[i];
                // The default recipe and any curve still referenced by a live, shown, confirmed or
                // pending frame are kept, because disposing them would break those frames.
                if (profile.Recipe.Id == "default") continue;
                if (profile == mainSource.Frame?.Curve) continue;
                if (profile == windowSource.Frame?.Curve) continue;
                if (profile == windowShown?.Curve) continue;
                if (profile == confirmedHandoff?.Curve) continue;
                if (profile == PendingWindowFrame?.Curve) continue;
                return i;
            }
            return -1;
        }

        internal void WarmProfile(DopplerRecipe recipe, SectorObjects objects)
        {
            // Builds the profile and its reflected light curve ahead of use, with 6500 K standing
            // in for the star temperature when no objects are given.
            GetProfile(recipe)?.ReflectedLightCurve(objects != null
                ? objects.Star.TemperatureKelvin
                : 6500f);
        }

        /// <summary>
        /// c′ сектора из хранилища рецептов неба; null — не известен.
        /// </summary>
        private double? DescribedCPrime(int sector)
        {
            // Zero and negative stored values count as unknown, just like a missing store or
            // sector.
            var host = V7.SkyRecipeStoreHost.Current;
            return host != null && host.Store.TryGetCPrime(sector, out float cPrime) && cPrime > 0
                ? cPrime
                : (double?)null;
        }

        /// <summary>
        /// Апертура окна Ворот для материала главной камеры; во время латча
        /// и без окна — пустая.
        /// </summary>
        private BraraRoAperture MainCameraAperture(bool latched)
        {
            // The window's main-view aperture applies only outside the latch; otherwise the
            // aperture is None.
            if (!latched && gateWindowManager != null &&
                gateWindowManager.TryGetMainViewAperture(out var aperture))
                return aperture;
            return BraraRoAperture.None;
        }

        /// <summary>
        /// Температура звезды показанного набора, иначе — звёздного ранца.
        /// </summary>
        private double WorldLightTemperature(SectorSkySet shown)
        {
            if (shown != null && shown.Objects != null)
                return shown.Objects.Star.TemperatureKelvin;
            var star = skyboxController != null
                ? skyboxController.StarRig
                : null;
            // NaN when neither the set's objects nor a star rig are available.
            return star != null
                ? star.Parameters.TemperatureKelvin
                : double.NaN;
        }

        /// <summary>
        /// Контекст главной камеры по скорости корабля.
        /// </summary>
        private RelativisticViewContext ShipContext(int sectorId,
            double? cPrime = null)
        {
            // No velocity from the provider, through the bench, means no context, which leaves the
            // main camera at rest.
            var velocity = V7.SkyV7DopplerBench.VisualVelocity(
                shipVelocityProvider?.Invoke());
            if (!velocity.HasValue) return null;
            var worldVelocity =
                BraraRoViewContexts.PlaneVelocityToWorld(velocity.Value);
            // Labelled "main-camera", with false where PredictedContext passes true.
            return BraraRoViewContexts.Create(worldVelocity,
                cPrime ?? CurrentCPrime(), sectorId,
                BraraRoViewContexts.CurrentProfile, SessionSeconds(), Frame(),
                "main-camera", false);
        }

        /// <summary>
        /// Контекст сектора за Воротами: скорость корабля, перенесённая
        /// через пару Ворот. Для набора с собственным Доплером нужен
        /// известный c′ сектора.
        /// </summary>
        private RelativisticViewContext PredictedContext(int destinationSectorId,
            float sourceDeg, float twinDeg, bool generated)
        {
            var velocity = V7.SkyV7DopplerBench.VisualVelocity(
                shipVelocityProvider?.Invoke());
            if (!velocity.HasValue) return null;
            // Non-finite gate angles mean no usable Gate pair, so no prediction is made.
            if (!float.IsFinite(sourceDeg) || !float.IsFinite(twinDeg))
                return null;
            var described = DescribedCPrime(destinationSectorId);
            // A generated set without a stored c′ gets no prediction; the network value may belong
            // to the old sector.
            if (generated && !described.HasValue) return null;
            double cPrime = described ?? CurrentCPrime();
            var predicted = BraraRoViewContexts.PredictThroughGatePair(
                velocity.Value, sourceDeg, twinDeg, cPrime);
            return BraraRoViewContexts.Create(
                BraraRoViewContexts.PlaneVelocityToWorld(predicted), cPrime,
                destinationSectorId, BraraRoViewContexts.CurrentProfile,
                SessionSeconds(), Frame(), "gate-window", true);
        }

        private double CurrentCPrime()
        {
            // A missing provider becomes 0, and ResolveCPrime turns that value into c′.
            return BraraRoViewContexts.ResolveCPrime(
                speedOfLightProvider != null ? speedOfLightProvider() : 0f);
        }

        private long Frame()
        {
            // Without a clock the frame number is 0, as in the editor configuration.
            return frameClock != null ? frameClock() : 0L;
        }

        private double SessionSeconds()
        {
            // Without a clock session time is 0; the editor and test hooks fix it at 0.
            return sessionClock != null ? sessionClock() : 0d;
        }

        /// <summary>
        /// Собирает эфемерный материал набора; при отказе (нет шаблона или
        /// таблиц, ошибка сбора) возвращает null.
        /// </summary>
        private Material ResolveMaterial(BraraRoMaterialSlot slot,
            SectorSkySet set)
        {
            // Only ArgumentException from the slot is turned into rest; any other exception
            // propagates to the caller. The warning is logged once for all sectors.
            if (!TryGetAssets(out var template, out var tables)) return null;
            try
            {
                return slot.Resolve(set, template, tables);
            }
            catch (ArgumentException exception)
            {
                if (!warnedMaterial)
                {
                    warnedMaterial = true;
                    Debug.LogWarning(
                        $"[BraraRoController] материал неба на скорости " +
                        $"сектора {set.SectorId} не собран: " +
                        $"{exception.Message} — " +
                        "небо и светила на скорости в покое.", this);
                }
                return null;
            }
        }

        private bool TryGetAssets(out Material template, out Texture2D tables)
        {
            template = braraRoTemplate;
            // The override wins on every call; otherwise the texture is built from the asset once
            // and cached in tablesTexture.
            if (tablesOverride != null)
                tablesTexture = tablesOverride;
            else if (tablesTexture == null && braraRoTables != null)
                tablesTexture = BraraRoTables.Get(braraRoTables);
            tables = tablesTexture;
            if (template != null && tables != null)
                return true;
            // Missing template or tables are reported once; later calls just return false.
            if (!warnedAssets)
            {
                warnedAssets = true;
                Debug.LogWarning("[BraraRoController] шаблон или таблицы неба " +
                    "на скорости не назначены — небо и светила на скорости в " +
                    "покое.", this);
            }
            return false;
        }

        // ---------- присоединение материала главной камере ----------

        /// <summary>
        /// Ставит главной камере собственный компонент Skybox с материалом
        /// неба на скорости; чужой Skybox не трогает; без материала
        /// собственный компонент выключается.
        /// </summary>
        private void BindMainCamera(Camera camera, Material speed)
        {
            // Cleared first so MainCameraSpeedMaterial is null on every path that does not finish
            // with a bound material.
            mainBoundMaterial = null;
            // If the camera changed or is gone, the owned component is disabled and forgotten but
            // not destroyed; it stays on the old camera.
            if (ownedSkybox != null &&
                (camera == null ||
                 ownedSkybox.gameObject != camera.gameObject))
            {
                // Камера сменилась — компонент отключается и забывается.
                ownedSkybox.enabled = false;
                ownedSkybox = null;
            }
            if (speed == null || camera == null)
            {
                if (ownedSkybox != null && ownedSkybox.enabled)
                    ownedSkybox.enabled = false;
                return;
            }
            if (ownedSkybox == null)
            {
                // A Skybox this controller did not add is never replaced or changed. A single
                // warning is logged and the brararo is skipped.
                if (camera.GetComponent<Skybox>() != null)
                {
                    if (!warnedForeignSkybox)
                    {
                        warnedForeignSkybox = true;
                        Debug.LogWarning("[BraraRoController] у главной камеры " +
                            "уже есть чужой компонент Skybox — небо на скорости " +
                            "не ставится.", this);
                    }
                    return;
                }
                // Added once per camera and reused; later steps only change material and enabled
                // state when they differ.
                ownedSkybox = camera.gameObject.AddComponent<Skybox>();
            }
            if (ownedSkybox.material != speed)
                ownedSkybox.material = speed;
            if (!ownedSkybox.enabled)
                ownedSkybox.enabled = true;
            mainBoundMaterial = speed;
        }

        /// <summary>
        /// Ставит звёздный и планетный ранцы у главной камеры, пока контекст
        /// на скорости, в первый кадр после неё и на краю латча. Ставятся
        /// только ранцы, чей источник контекста — главная камера.
        /// </summary>
        private void PlaceWorldRigs(Camera camera, RelativisticViewContext context,
            bool latchEdge)
        {
            bool relativistic = context != null && context.Beta > 0;
            // Example: an at-speed step places the rigs and sets the flag; the next rest step
            // places once more and clears it; further rest steps skip unless the latch edge fires.
            if (camera == null || (!relativistic && !placedAtSpeedLastFrame &&
                                   !latchEdge))
                return;
            // Set before the controller check, so the flag still advances when there is no
            // controller.
            placedAtSpeedLastFrame = relativistic;
            if (skyboxController == null) return;
            var origin = camera.transform.position;
            var star = skyboxController.StarRig;
            // Only enabled, active rigs fed by mainSource are moved; the star rig also gets the
            // camera's far clip plane.
            if (star != null && star.enabled && star.gameObject.activeInHierarchy &&
                star.ViewContextSource == mainSource)
                star.PlaceFor(origin, camera.farClipPlane);
            var planet = skyboxController.PlanetRig;
            if (planet != null && planet.enabled && planet.gameObject.activeInHierarchy &&
                planet.ViewContextSource == mainSource)
                planet.PlaceFor(origin);
        }

        private Vector2? ResolveShipVelocity()
        {
            // With no pilot, a scene search runs at most once per 30 frames: a miss at frame 100
            // sets the next search to 130, and frames 101 to 129 return null at once.
            if (localShipPilot == null)
            {
                // Поиск пилота в сцене — не чаще раза в 30 кадров.
                if (Time.frameCount < nextPilotSearchFrame) return null;
                nextPilotSearchFrame = Time.frameCount + 30;
                localShipPilot = FindFirstObjectByType<PilotInputController>();
                if (localShipPilot == null) return null;
            }
            var predictor = localShipPilot.Predictor;
            // An uninitialised predictor counts as no velocity, which leaves the contexts null.
            if (predictor == null || !predictor.IsInitialized) return null;
            return predictor.GetVisualState().Velocity;
        }

        /// <summary>
        /// Связывание для редактора: скорость корабля, скорость света и
        /// главную камеру подают внешние провайдеры.
        /// </summary>
        public void ConfigureForEditor(Func<Vector2?> shipVelocity,
            Func<float> speedOfLight, Func<Camera> mainCamera)
        {
            // Same reference lookup as Awake, then the external providers replace whatever Awake
            // installed.
            if (skyboxController == null)
                skyboxController = GetComponent<SectorSkyboxController>();
            if (gateWindowManager == null)
                gateWindowManager = GetComponent<GateWindowManager>();
            shipVelocityProvider = shipVelocity;
            speedOfLightProvider = speedOfLight;
            mainCameraProvider = mainCamera;
            // Frame and session clocks are fixed at 0 in the editor.
            frameClock = () => 0;
            sessionClock = () => 0;
            WireWorldRigs();
        }

        /// <summary>
        /// Редакционный шаг: то же обновление главной камеры, что в игровом
        /// контуре.
        /// </summary>
        public void StepForEditor()
        {
            // Uses whatever providers ConfigureForEditor installed.
            StepMainCamera();
        }

        /// <summary>
        /// Возврат в покой для редактора: скайбокс отключён (не отвязан),
        /// материалы и окраска миров освобождены.
        /// </summary>
        public void ReleaseForEditor()
        {
            // Unlike ReturnToRest, the owned skybox keeps its material and the contexts and
            // handoff chain stay as they are; tint is switched back on.
            if (ownedSkybox != null)
                ownedSkybox.enabled = false;
            mainSlot.Release();
            windowSlot.Release();
            mainBoundMaterial = null;
            worldTint.Release();
            windowTint.Release();
            worldTintEnabled = true;
        }

        /// <summary>
        /// Включает или выключает окраску объектов мира для редактора.
        /// </summary>
        public void SetWorldTintForEditor(bool enabled)
        {
            // Takes effect on the next step or window preparation, where the tint shader is passed
            // only while enabled.
            worldTintEnabled = enabled;
        }

        // ---------- проверочная часть: не вызывается в игре ----------

        /// <summary>
        /// Полное проверочное связывание: контроллер неба, окно, шаблон
        /// материала, таблицы, провайдеры скорости корабля, скорости света
        /// и главной камеры.
        /// </summary>
        internal void Internal_ConfigureForTests(SectorSkyboxController controller,
            GateWindowManager window, Material template, Texture2D tables,
            Func<Vector2?> shipVelocity, Func<float> speedOfLight,
            Func<Camera> mainCamera)
        {
            // Tables go to tablesOverride and the cached texture is cleared, so the next
            // TryGetAssets takes the override; the frame clock is fixed at 1.
            skyboxController = controller;
            gateWindowManager = window;
            braraRoTemplate = template;
            tablesOverride = tables;
            tablesTexture = null;
            shipVelocityProvider = shipVelocity;
            speedOfLightProvider = speedOfLight;
            mainCameraProvider = mainCamera;
            frameClock = () => 1;
            sessionClock = () => 0;
            WireWorldRigs();
        }

        /// <summary>
        /// Проверочный шаг: то же обновление главной камеры, что в игровом
        /// контуре.
        /// </summary>
        internal void Internal_StepMainCameraForTests() => StepMainCamera();

        /// <summary>
        /// Возврат в покой без уничтожения объекта: скайбокс отвязан,
        /// профили и материалы освобождены.
        /// </summary>
        internal void Internal_ReleaseForTests()
        {
            // ReturnToRest plus disposal of every cached profile; the releases that follow repeat
            // work ReturnToRest already did.
            ReturnToRest();
            foreach (var profile in profiles) profile.Dispose();
            profiles.Clear();
            mainSlot.Release();
            windowSlot.Release();
            mainBoundMaterial = null;
            worldTint.Release();
            windowTint.Release();
        }

        /// <summary>
        /// Проверочная подмена шейдера окраски объектов мира.
        /// </summary>
        internal void Internal_SetWorldTintShaderForTests(Shader shader)
        {
            // The next tint application uses this shader while tint is enabled.
            worldTintShader = shader;
        }

        /// <summary>
        /// Проверочный доступ к присоединённому главной камере скайбоксу:
        /// по идентичности и статусу включения видно, кто владеет камерой.
        /// </summary>
        internal Skybox Internal_OwnedSkyboxForTests => ownedSkybox;

        /// <summary>
        /// Контекст подтверждённого показанного кадра окна.
        /// </summary>
        internal RelativisticViewContext Internal_WindowShownContextForTests =>
            windowShown?.Context;
    }
}
