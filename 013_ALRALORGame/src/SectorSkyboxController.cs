using System;
using System.Collections.Generic;
using ALRALOR.Game.SkyV7;
using ALRALOR.Network;
using ALRALOR.Network.World;
using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V7.Contracts;
using ALRALOR.Shared.Sky.V7.Delivery;
using ALRALOR.Shared.Sky.V7.Runtime;
using UnityEngine;
using UnityEngine.Rendering;

namespace ALRALOR.Game
{
    /// <summary>
    /// Скайбокс окружения локального сектора — реакция на событие переключения.
    ///
    /// Подписывается на <see cref="NetworkBootstrap.SectorEstablished"/>: на каждое
    /// подтверждённое переключение выбирает пресет неба выбранного сектора.
    /// </summary>
    public sealed class SectorSkyboxController : MonoBehaviour, IGatePlainSkySource
    {
        /// <summary>
        /// Set once per enable by InitializeNativePreview and cleared by StopNativePreview. It
        /// gates the native tick, the debug label, the render callback and the native branch of
        /// V7PresentationEnabled.
        /// </summary>
        private bool nativePreviewEnabled;
        /// <summary>
        /// The concrete native access that currently holds this controller's pin-release callback.
        /// It is kept apart from nativePreviewAccess so the callback can be unregistered from the
        /// same object it was registered on, even after the bound access changes.
        /// </summary>
        private SkyV7NativePreparedViewAccess<RenderTexture> nativeEvictionAccess;
        /// <summary>
        /// Cached delegate for TryReleaseUnusedNativeCellPin. The same instance must be used for
        /// register and unregister, because a newly created delegate would not match the registered
        /// one.
        /// </summary>
        private Func<int, bool> nativeUnusedCellPinRelease;
        /// <summary>
        /// Last access bound by BindNativePreviewAccess; TryGetNativeSectorSet reads cells through
        /// it. It can be an interface implementation of another type, in which case
        /// nativeEvictionAccess stays null.
        /// </summary>
        private ISkyV7PreparedViewAccess<SkyPreparedKey, RenderTexture> nativePreviewAccess;
        /// <summary>
        /// When set, its result replaces the host's screen star data in TryGetNativeSectorSet. Its
        /// presence also makes ReadDoppler return DopplerRecipe.Default instead of null when there
        /// is no host.
        /// </summary>
        private Func<int, float[]> nativeScreenStarDataForTests;
        /// <summary>
        /// Sector most recently reported as displayed to the trial session; 0 means none. It is
        /// reset on a new entry generation and on release, so the next rendered frame reports the
        /// sector again.
        /// </summary>
        private int nativeAwaitRenderedSector;
        private SkyV8TrialSession nativePreviewSession;
        /// <summary>
        /// Real time at which the current sector shown in the debug label first appeared;
        /// NativeWorkSeconds counts elapsed work from it until a Ready build record exists.
        /// </summary>
        private double nativeCurrentObservedAt;
        private double nativeNeighborObservedAt;
        /// <summary>
        /// Throttle for the debug progress label: it is rebuilt only once real time passes this
        /// value, which is then pushed 0.25 s ahead.
        /// </summary>
        private double nextNativeLabelAt;
        /// <summary>
        /// Last current and destination sectors seen by the label; a change restarts the matching
        /// observed-at timestamp.
        /// </summary>
        private int nativeObservedCurrent;
        private int nativeObservedNeighbor;
        private bool webGlPreviewEnabled;
        private ISkyV7PreparedViewAccess<SkyPreparedKey, SkyV7WebGlCellTextures> webGlPreviewAccess;
        /// <summary>
        /// The same access as webGlPreviewAccess when it is the concrete WebGL type. It is needed
        /// to subscribe to Invalidated and to read IsNeighbourPresentation.
        /// </summary>
        private SkyV7WebGlPreparedViewAccess webGlInvalidationAccess;
        private Func<int, float[]> webGlScreenStarDataForTests;
        /// <summary>
        /// Found lazily by WebGlPreparationOwnsSector and then reused; the search repeats on each
        /// call while no window is found.
        /// </summary>
        private GateWindowManager webGlGateWindow;
        /// <summary>
        /// Dedup table for ReportWebGlNeighbourFrame. Key is (event, view, cell index); value is
        /// (context generation, cell generation, GPU generation, gate) of the last logged frame.
        /// </summary>
        private Dictionary<(string, string, int), (int, int, long, uint)> webGlReportedFrames;

        /// <summary>
        /// Source of the SectorEstablished, migration-mode and session-reset events and of
        /// RenderStore.CurrentSectorId, which most V7 paths treat as the active sector; null leaves
        /// events unwired.
        /// </summary>
        [SerializeField] private NetworkBootstrap networkBootstrap;

        /// <summary>Табличная доставка небес (ADR-0011).</summary>
        [SerializeField] private SectorSkyDeliveryTable deliveryTable;

        /// <summary>
        /// Конфигурация доставки небес. Пустое поле работает сразу: при первом обращении
        /// создаётся конфигурация по умолчанию.
        /// </summary>
        [SerializeField] private SkyStreamingConfig streamingConfig;

        /// <summary>
        /// Checked by many paths: when true, a set is ready only with sector objects read from the
        /// catalog or map, and a set whose objects belong to another sector is not treated as
        /// applied.
        /// </summary>
        [Tooltip("Готовность неба требует данных сектора (светило и свет). Ставит построитель сцены.")]
        [SerializeField] private bool requireSectorObjects;

        [Tooltip("Светило мира (CelestialStarRig): меняется вместе с небом — при установке сектора " +
                 "и при раннем свопе латча, откатывается вместе с ним. null — светила нет.")]
        [SerializeField] private CelestialStarRig starRig;

        [Tooltip("Планета мира (CelestialPlanetRig): меняется вместе с небом и светилом — тем же " +
                 "путём и в тот же момент; у сектора без планеты в данных скрыта. null — планеты нет.")]
        [SerializeField] private CelestialPlanetRig planetRig;

        /// <summary>Сектор, небо которого ставится, если небо входа не дождались.</summary>
        public const int FallbackSectorId = 1;

        /// <summary>
        /// Set only by EnsureDelivery or by the test hook through AttachDelivery. When null, every
        /// delivery branch is skipped and skies come from the map or the V7 presentation.
        /// </summary>
        private SectorSkyDelivery delivery;
        private PlayerPathSkyObserver skyPathObserver;
        /// <summary>
        /// Nonzero while world entry waits for this sector's delivered sky. TickSkyDelivery zeroes
        /// it on timeout, while awaitingSectorId stays set, so a late delivery is still applied.
        /// </summary>
        private int holdSectorId;
        private float holdRemainingSec;
        /// <summary>
        /// Sector whose delivery completion OnDeliveredSkyReady turns into an installed sky;
        /// awaitingMode is the transition used if the hold is still active then.
        /// </summary>
        private int awaitingSectorId;
        private SectorTransitionMode awaitingMode;
        /// <summary>
        /// False until the first SectorEstablished of a session. Until then the V6 hold waits for
        /// the first sector, and TryApply*Skybox may not trigger the establish path.
        /// </summary>
        private bool sectorEstablishedThisSession;
        /// <summary>
        /// Sector whose neighbours are prefetched once its gate list is known; 0 means no scan.
        /// earlyScanRemainingSec bounds the wait.
        /// </summary>
        private int earlyScanSectorId;
        private float earlyScanRemainingSec;
        private Func<int, IReadOnlyList<int>> neighborProvider;
        /// <summary>
        /// Cached delegate so the same instance is registered with and unregistered from
        /// NetworkBootstrap.
        /// </summary>
        private Func<bool> worldEntryHoldProvider;
        private Func<string> plainSkyHintProvider;
        /// <summary>
        /// Host and entry generation (initialV7Generation) whose initial entry is being timed.
        /// initialV7TimedOut counts only while both still match the current host.
        /// </summary>
        private SkyRecipeStoreHost initialV7Host;
        private float initialV7TimeoutSec;
        private bool initialV7TimedOut;
        /// <summary>
        /// Shared minimal sky used when no per-sector minimal view can be built. minimalSet and
        /// minimalCatalog describe what it was last built from.
        /// </summary>
        private SkyV7MinimalSky minimalSky;
        private SectorSkySet minimalSet;
        private float[] minimalCatalog;
        /// <summary>
        /// Default config created by ResolveStreamingConfig when no asset is assigned; OnDestroy
        /// destroys it.
        /// </summary>
        private SkyStreamingConfig ownedStreamingConfig;
        private const float V7InitialEntryTimeoutSec = 60f;
        /// <summary>
        /// Guards NetworkBootstrap subscriptions, so OnEnable does not subscribe twice and
        /// OnDisable does not unsubscribe what was never added.
        /// </summary>
        private bool wired;
        /// <summary>
        /// Consumed by exactly one OnSectorEstablished and then reset to HardCut, so a mode decided
        /// for one migration does not leak into the next.
        /// </summary>
        private SectorTransitionMode pendingTransitionMode;
        /// <summary>
        /// Latch-swap source state: the world material, displayed set and sector before the first
        /// early swap. The star and planet fields hold the rig parameters to restore;
        /// hasLatchedStar tells whether they were captured.
        /// </summary>
        private Material latchedSourceSkybox;
        private int latchedSourceSectorId;
        private bool hasLatchSource;
        private CelestialStarParameters latchedSourceStar;
        private bool hasLatchedStar;
        private CelestialPlanetParameters latchedSourcePlanet;
        private bool latchedSourcePlanetShown;
        /// <summary>
        /// Test override; ObjectsReader falls back to SectorObjectsReaders.Default when this is
        /// null.
        /// </summary>
        private ISectorObjectsReader objectsReaderOverride;
        /// <summary>
        /// Last set committed by ApplyEstablishedSkybox. displayedSetValue is what the world shows,
        /// which differs during a latch swap. latchedSourceDisplayedSet is the set shown before the
        /// swap.
        /// </summary>
        private SectorSkySet establishedSet;
        private SectorSkySet displayedSetValue;
        private SectorSkySet latchedSourceDisplayedSet;
        /// <summary>
        /// Last hint text sent to the menu, used to suppress duplicate notifications.
        /// </summary>
        private string lastNotifiedPlainSkyHint;
        private ISectorBraraRoSource braraRoSource;
        /// <summary>
        /// Gate preparation episode allowed to show the minimal sky for its destination; default
        /// means no admission.
        /// </summary>
        private GatePreparationState plainAdmission;

        private void InitializeNativePreview()
        {
            // The first five arguments are constant, so the only input that varies between runs is
            // the named environment variable.
            nativePreviewEnabled = SkyV7MeasurePolicy.NativePreviewAllowed(
                true,
                false,
                false,
                false,
                false,
                Environment.GetEnvironmentVariable("U2_SKY_V8_NATIVE_VIEW"));
            if (!nativePreviewEnabled) return;
            // The session may be null, both when no host exists and when the host has none; every
            // later use is null-conditional.
            nativePreviewSession = SkyRecipeStoreHost.Current?.NativeTrialSession;
            // Subscribed here and removed in StopNativePreview; OnDisable calls StopNativePreview,
            // so each enable adds exactly one subscription.
            RenderPipelineManager.endCameraRendering += NativePreviewRendered;
            if (nativePreviewSession != null)
                Debug.Log("[SkyV8Trial] session file=" + nativePreviewSession.Path);
        }

        /// <summary>
        /// Per-frame native step: reads the host's published preview and applies it, then reports
        /// neighbour readiness and in debug builds rebuilds the progress label.
        /// </summary>
        private void TickNativePreview()
        {
            if (!nativePreviewEnabled) return;
            var mode = SkyRecipeStoreHost.Current;
            if (mode == null || !mode.TryReadNativePreview(networkBootstrap,
                    out SkyV7NativePreparedViewAccess<RenderTexture> access, out var prepared,
                    out int sector, out float saturation, out var gpuCoverage))
            {
                // With no published preview, a still-retained full sky is kept on screen.
                // Otherwise every native view is released, which drops the world sky to the
                // minimal presentation through DetachReleasedV7Presentation.
                if (!RetainClientSkyPresentation()) ReleaseNativeSkybox();
                return;
            }
            nativePreviewSession = mode.NativeTrialSession;
            nativePreviewSession?.ObserveCoverage(gpuCoverage);
            // A new initial-entry generation is a new entry, so the displayed sector is forgotten
            // and the next rendered frame reports it again.
            if (nativeObservedEntryGeneration != mode.InitialEntryGeneration)
            {
                nativeObservedEntryGeneration = mode.InitialEntryGeneration;
                nativeAwaitRenderedSector = 0;
            }
            if (access != null)
            {
                // The result is ignored. The call already binds the access, records the
                // saturation, builds or refreshes the view and may run the establish path for the
                // current sector.
                TryApplyNativeSkybox(true, access, sector, saturation);
                nativePreviewSession?.ObserveBuilds(prepared.Stats, mode.NativePreviewInputSource);
                int pendingNeighbor = nativePreviewSession?.PendingNeighbor ?? 0;
                // A pending neighbour is reported ready only when its cell is complete and its
                // resource is still alive; a partial or evicted cell waits for a later frame.
                if (pendingNeighbor > 0 &&
                    access.TryReadReady(pendingNeighbor, out var readyNeighbor) &&
                    readyNeighbor != null &&
                    readyNeighbor.Parts == SkyV7ViewParts.Complete &&
                    access.IsResourceAlive(readyNeighbor))
                {
                    nativePreviewSession?.NeighborReady(pendingNeighbor);
                }
            }
            // The label exists only in debug builds. The 0.25 s throttle is renewed only when a
            // policy is present, so a missing policy is retried on the next frame.
            if (!Debug.isDebugBuild ||
                Time.realtimeSinceStartupAsDouble < nextNativeLabelAt) return;
            if (prepared?.Policy == null) return;
            nextNativeLabelAt = Time.realtimeSinceStartupAsDouble + 0.25;
            int currentSector = prepared.Policy.Current.Sector;
            int destinationSector = prepared.Policy.Destination.Sector;
            // The observed-at time restarts only when the sector changes, so the elapsed figure
            // measures how long the same sector has been current or the same destination pending.
            if (nativeObservedCurrent != currentSector)
            {
                nativeObservedCurrent = currentSector;
                nativeCurrentObservedAt = Time.realtimeSinceStartupAsDouble;
            }
            if (nativeObservedNeighbor != destinationSector)
            {
                nativeObservedNeighbor = destinationSector;
                nativeNeighborObservedAt = Time.realtimeSinceStartupAsDouble;
            }
            // Example: current sector 3 at 100% with a Ready record of 0.4 + 1.1 + 2.0 s shows
            // 3.5s; a destination at 40% seen 1.2 s ago shows 1.2s.
            double currentWork = NativeWorkSeconds(prepared, currentSector,
                prepared.CurrentProgress, nativeCurrentObservedAt);
            double neighborWork = NativeWorkSeconds(prepared, destinationSector,
                prepared.DestinationProgress, nativeNeighborObservedAt);
            nativeProgressLine = $"Небо: текущее {currentSector} — " +
                $"{prepared.CurrentProgress:P0} ({currentWork:F1}с) | сосед {destinationSector} — " +
                $"{prepared.DestinationProgress:P0} ({neighborWork:F1}с)";
        }

        /// <summary>
        /// Work time for a sector. At full progress it sums the newest Ready build record's cell
        /// wait, engine wait and build time. Otherwise, or when no Ready record exists, it is real
        /// time since the sector was first observed, never below zero.
        /// </summary>
        private static double NativeWorkSeconds(SkyPreparedStore prepared, int sector,
            double progress, double since)
        {
            if (progress >= 1.0)
            {
                // Scanning from the last record finds the most recent Ready build when the sector
                // was rebuilt.
                for (int i = prepared.Stats.RecordCount - 1; i >= 0; i--)
                {
                    var record = prepared.Stats.Record(i);
                    if (record.Sector == sector && record.Outcome == SkyBuildOutcome.Ready)
                        return record.CellWaitSec + record.EngineWaitSec + record.BuildSec;
                }
            }
            return Math.Max(0.0, Time.realtimeSinceStartupAsDouble - since);
        }

        private void OnGUI()
        {
            // Drawn as a single label strip 36 px above the bottom edge with a 12 px margin each
            // side.
            if (Debug.isDebugBuild && nativePreviewEnabled && !string.IsNullOrEmpty(nativeProgressLine))
                GUI.Label(new Rect(12, Screen.height - 36, Screen.width - 24, 24), nativeProgressLine);
        }

        /// <summary>
        /// Entry point for a published native cell: binds the access, stores the saturation and
        /// builds the sector set. True means a full set now exists for the sector, not that it is
        /// shown.
        /// </summary>
        internal bool TryApplyNativeSkybox(
            bool enabled,
            ISkyV7PreparedViewAccess<SkyPreparedKey, RenderTexture> access,
            int sector,
            float saturation)
        {
            if (!enabled || access == null) return false;
            BindNativePreviewAccess(access);
            // Stored before the set lookup because TryGetNativeSectorSet reads the saturation from
            // this table first.
            nativeSaturations[sector] = saturation;
            if (!TryReadNativeBaseObjects(sector, out var objects) ||
                !TryGetNativeSectorSet(sector, objects, out _))
            {
                return false;
            }
            // If the confirmed current sector exists but its full sky is not installed, such as
            // when the minimal sky was shown first, the establish path runs again to install it.
            // During a latch swap this is skipped, because the gate transition owns the sky.
            if (nativePreviewEnabled && sectorEstablishedThisSession &&
                !hasLatchSource &&
                networkBootstrap?.RenderStore?.CurrentSectorId == sector &&
                !IsSectorPresentationApplied(sector))
            {
                OnSectorEstablished(sector);
            }
            return true;
        }

        /// <summary>
        /// Without the requireSectorObjects rule the set is built with null objects; with it, the
        /// sector's entry in the Resources catalog must be readable.
        /// </summary>
        private bool TryReadNativeBaseObjects(int sector, out SectorObjects objects)
        {
            objects = null;
            return !requireSectorObjects || TryReadCatalogObjects(sector, out objects);
        }

        /// <summary>
        /// Builds or reuses the full native set for a sector. The cell must be ready, complete,
        /// confirmed by the recipe store for this key and alive, and it must lie inside the view
        /// array. A new view pins the cell, creates a material over its cube with screen stars and
        /// records both in nativeSectorViews under the cell index.
        /// </summary>
        private bool TryGetNativeSectorSet(int sector, SectorObjects objects, out SectorSkySet set)
        {
            set = null;
            var mode = SkyRecipeStoreHost.Current;
            // With HideNativeNeighborSets on, only the current sector gets a full native set;
            // neighbours fall through to the minimal rules in TryGetSectorSet.
            if (mode != null && sector != networkBootstrap?.RenderStore?.CurrentSectorId &&
                mode.HideNativeNeighborSets)
                return false;
            var access = nativePreviewAccess;
            if (access == null)
            {
                // Publisher state, if present, is the only thing a receiver can
                // show. Do not substitute the legacy in-proc prepared store.
                if (mode == null || !mode.TryReadNativePreview(networkBootstrap,
                        out SkyV7NativePreparedViewAccess<RenderTexture> initialAccess,
                        out _, out _, out _, out _))
                {
                    return false;
                }
                access = initialAccess;
                BindNativePreviewAccess(initialAccess);
            }
            if (access == null) return false;
            // Pruning first frees slots whose views are no longer used, so a new cell can take a
            // slot its previous occupant left.
            PruneNativeSectorViews();
            if (!access.TryReadReady(sector, out var cell) || cell == null ||
                cell.Cell < 0 || cell.Cell >= nativeSectorViews.Length ||
                cell.Parts != SkyV7ViewParts.Complete ||
                mode != null && !mode.Store.Resolve(sector).Confirms(cell.Key) ||
                !access.IsResourceAlive(cell))
            {
                return false;
            }

            // The same key and cell generation with a live resource means the existing material
            // still samples the right cube and can be reused.
            var existing = nativeSectorViews[cell.Cell];
            if (existing != null && existing.Cell.Key == cell.Key &&
                existing.Cell.CellGeneration == cell.CellGeneration &&
                access.IsResourceAlive(existing.Cell))
            {
                // Only the objects reference changed, so a new set shares the material, the stars
                // and the Doppler recipe. Without requireSectorObjects, objects is always null and
                // this never fires.
                if (!ReferenceEquals(existing.Set.Objects, objects))
                {
                    existing.Set = new SectorSkySet(sector, existing.Set.Skybox,
                        objects, null, existing.Set.ScreenStars, false, existing.Set.Doppler);
                }
                set = existing.Set;
                return true;
            }
            // Another view still holds this slot because pruning kept it in use or alive. The new
            // cell waits rather than evicting a sky that may be on screen.
            if (nativeSectorViews[cell.Cell] != null) return false;

            // Saturation comes from the last TryApplyNativeSkybox call and otherwise from the
            // host; without either no view is built.
            if (!nativeSaturations.TryGetValue(sector, out var saturation) &&
                (mode == null || !mode.TryReadNativeSaturation(sector, out saturation)))
                return false;

            var shader = Shader.Find("Skybox/U2/SkyV8NativePreview");
            if (shader == null || !shader.isSupported) return false;
            var screenShader = Resources.Load<Shader>("SkyV7ScreenStars");
            if (screenShader == null || !screenShader.isSupported) return false;
            // Attenuation is read only from accesses that implement ISkyV7NativeStarAttenuation;
            // any other access yields no view.
            var starAttenuation = (access as ISkyV7NativeStarAttenuation<RenderTexture>)?.ReadStarAttenuation(cell.Cell);
            if (starAttenuation == null)
                return false;
            var screenStarData = nativeScreenStarDataForTests?.Invoke(sector);
            if (screenStarData == null &&
                (mode == null || !mode.TryReadScreenStarData(sector, out screenStarData)))
                return false;
            // Star data is a flat array of 8 floats per star; any other length is rejected before
            // a pin is taken.
            if (screenStarData.Length % 8 != 0)
                return false;
            // The pin keeps the cell's resource alive for as long as the view exists. From here on
            // every early return releases it in the finally block.
            if (!access.TryRetain(cell, out var pin) || pin == null) return false;
            Material material = null;
            SkyV7ScreenStars stars = null;
            var registered = false;
            try
            {
                material = new Material(shader)
                {
                    name = "Native sky v8 sector " + sector,
                };
                material.SetTexture("_NativeCube", cell.Resource);
                material.SetFloat("_Saturation", saturation);
                stars = new SkyV7ScreenStars(screenStarData, starAttenuation, true);
                material.EnableKeyword("SKY_SCREEN_STARS_A");
                stars.Register(material);
                // The resource can die while the material is being set up; the check is repeated
                // so a dead cube is never registered.
                if (!access.IsResourceAlive(cell)) return false;
                set = new SectorSkySet(sector, material, objects, null, stars, false,
                    ReadDoppler(sector, objects, cell.Key.Input.Value));
                // Ownership of the material, the stars and the pin passes to this entry, and
                // registered stops the finally block from disposing them.
                nativeSectorViews[cell.Cell] = new NativeSectorView
                {
                    Cell = cell,
                    Set = set,
                    Pin = pin,
                };
                registered = true;
                return true;
            }
            finally
            {
                // Any failure after the pin, including an exception, disposes the stars, destroys
                // the material and releases the pin, in that order.
                if (!registered)
                {
                    stars?.Dispose();
                    DestroyNativeMaterial(material);
                    pin.Dispose();
                }
            }
        }

        /// <summary>
        /// Frees views that are neither displayed nor the latch source, whose resource the access
        /// no longer reports alive, and that no world sky or gate preview camera samples.
        /// </summary>
        private void PruneNativeSectorViews()
        {
            for (int i = 0; i < nativeSectorViews.Length; i++)
            {
                var entry = nativeSectorViews[i];
                if (entry == null || ReferenceEquals(entry.Set, displayedSet) ||
                    ReferenceEquals(entry.Set, latchedSourceDisplayedSet)) continue;
                // A view whose resource is still alive is kept here even if unused; the access
                // reclaims those through TryReleaseUnusedNativeCellPin.
                if (nativePreviewAccess != null && nativePreviewAccess.IsResourceAlive(entry.Cell))
                    continue;
                if (NativeSectorViewInUse(entry)) continue;
                // The slot is cleared before disposal so a throwing Dispose cannot leave a
                // half-released entry in the array.
                nativeSectorViews[i] = null;
                try
                {
                    entry.Set.ScreenStars?.Dispose();
                    entry.Pin.Dispose();
                }
                finally
                {
                    // Destroying the material in finally means it goes even if disposing the stars
                    // or the pin throws.
                    DestroyNativeMaterial(entry.Set.Skybox);
                }
            }
        }

        /// <summary>
        /// Always rebinds nativePreviewAccess. The pin-release callback moves only when the
        /// concrete access object changes, so rebinding the same access each frame does no work.
        /// </summary>
        private void BindNativePreviewAccess(ISkyV7PreparedViewAccess<SkyPreparedKey, RenderTexture> access)
        {
            nativePreviewAccess = access;
            var nativeAccess = access as SkyV7NativePreparedViewAccess<RenderTexture>;
            if (ReferenceEquals(nativeEvictionAccess, nativeAccess)) return;

            if (nativeEvictionAccess != null)
                nativeEvictionAccess.UnregisterUnusedCellPinRelease(nativeUnusedCellPinRelease);
            nativeEvictionAccess = nativeAccess;
            if (nativeAccess == null) return;
            nativeUnusedCellPinRelease ??= TryReleaseUnusedNativeCellPin;
            // The view array only grows, to the access's cell capacity, keeping existing entries;
            // a capacity of 6 with 2 slots resizes to 6.
            if (nativeSectorViews.Length < nativeAccess.CellCapacity)
                Array.Resize(ref nativeSectorViews, nativeAccess.CellCapacity);
            nativeAccess.RegisterUnusedCellPinRelease(nativeUnusedCellPinRelease);
        }

        /// <summary>
        /// Releases the pin of a native cell whose view no presentation uses any more.
        /// </summary>
        internal bool TryReleaseUnusedNativeCellPin(int cell)
        {
            if (cell < 0 || cell >= nativeSectorViews.Length) return false;
            var entry = nativeSectorViews[cell];
            if (entry == null) return true;
            if (NativeSectorViewInUse(entry)) return false;
            nativeSectorViews[cell] = null;
            try
            {
                entry.Set.ScreenStars?.Dispose();
                entry.Pin.Dispose();
            }
            finally
            {
                DestroyNativeMaterial(entry.Set.Skybox);
            }
            return true;
        }

        /// <summary>
        /// A view is in use when it is displayed or the latch source, when the world skybox may
        /// sample its cell, or when any gate preview camera, active or inactive, may sample it.
        /// </summary>
        private bool NativeSectorViewInUse(NativeSectorView entry)
        {
            if (ReferenceEquals(entry.Set, displayedSet) ||
                ReferenceEquals(entry.Set, latchedSourceDisplayedSet) ||
                MaterialMayUseNativeCell(RenderSettings.skybox, entry))
                return true;
            var cameras = FindObjectsByType<GatePreviewCamera>(
                FindObjectsInactive.Include, FindObjectsSortMode.None);
            for (int i = 0; i < cameras.Length; i++)
            {
                var camera = cameras[i];
                if (camera != null &&
                    MaterialMayUseNativeCell(camera.SkyboxMaterial, entry))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Minimal-sky materials never count. Otherwise a material counts when it is this view's
        /// material, when it has no _NativeCube property, or when its cube is this cell's texture.
        /// </summary>
        private bool MaterialMayUseNativeCell(Material material, NativeSectorView entry)
        {
            // Shader names are not a retention decision; compare retained identity
            // or the native cube this exact cell published.
            return material != null && !IsMinimalSkyMaterial(material) &&
                (ReferenceEquals(material, entry.Set.Skybox) ||
                 !material.HasProperty("_NativeCube") ||
                 ReferenceEquals(material.GetTexture("_NativeCube"), entry.Cell.Resource));
        }

        // The main camera drawing the displayed native sky proves that the
        // sector has reached the user-visible presentation.
        private void NativePreviewRendered(
            ScriptableRenderContext context, Camera camera)
        {
            // Only the main game camera in one specific active scene, with a displayed set, is
            // considered.
            if (!nativePreviewEnabled || camera != Camera.main ||
                camera.cameraType != CameraType.Game ||
                UnityEngine.SceneManagement.SceneManager.GetActiveScene().name != "Sandbox_MVP0" ||
                displayedSet == null)
                return;
            for (int i = 0; i < nativeSectorViews.Length; i++)
            {
                var entry = nativeSectorViews[i];
                // The displayed set must also be the one whose material is the world skybox, so a
                // swapped but not yet drawn sky is not reported.
                if (entry == null || !ReferenceEquals(displayedSet, entry.Set) ||
                    !ReferenceEquals(RenderSettings.skybox, entry.Set.Skybox)) continue;
                // Each sector is reported as displayed once until nativeAwaitRenderedSector is
                // reset.
                if (nativeAwaitRenderedSector != entry.Set.SectorId)
                {
                    nativePreviewSession?.Displayed(entry.Set.SectorId);
                    nativeAwaitRenderedSector = entry.Set.SectorId;
                }
                return;
            }
        }

        /// <summary>
        /// Tells the trial session which sky the world uses at confirmation: the last native view
        /// whose material is the world skybox, or not-native.
        /// </summary>
        private void RecordNativePreviewSector(int sector)
        {
            if (!nativePreviewEnabled) return;
            string skybox = "not-native";
            for (int i = 0; i < nativeSectorViews.Length; i++)
            {
                var entry = nativeSectorViews[i];
                if (entry != null && ReferenceEquals(RenderSettings.skybox, entry.Set.Skybox))
                    skybox = "native sector " + entry.Set.SectorId;
            }
            nativePreviewSession?.Sector(sector, skybox);
        }

        /// <summary>
        /// Drops every native view. The world sky, the latch and the cameras are first moved off
        /// any material or cube these views own; then the eviction callback is removed and every
        /// slot disposed.
        /// </summary>
        private void ReleaseNativeSkybox()
        {
            // Matches a material that is a view's own material or whose _NativeCube is a view's
            // cell texture.
            bool usesReleasedCell(Material material)
            {
                if (material == null) return false;
                foreach (var candidate in nativeSectorViews)
                    if (candidate != null && (ReferenceEquals(material, candidate.Set.Skybox) ||
                                              material.HasProperty("_NativeCube") &&
                                              ReferenceEquals(material.GetTexture("_NativeCube"), candidate.Cell.Resource)))
                        return true;
                return false;
            }
            // Detaching must come first, while the views still exist for the predicate to match,
            // and before their materials are destroyed.
            DetachReleasedV7Presentation(usesReleasedCell);
            if (nativeEvictionAccess != null)
                nativeEvictionAccess.UnregisterUnusedCellPinRelease(nativeUnusedCellPinRelease);
            nativeEvictionAccess = null;
            for (int i = 0; i < nativeSectorViews.Length; i++)
            {
                var entry = nativeSectorViews[i];
                nativeSectorViews[i] = null;
                if (entry == null) continue;
                try
                {
                    entry.Set.ScreenStars?.Dispose();
                    entry.Pin.Dispose();
                }
                finally
                {
                    DestroyNativeMaterial(entry.Set.Skybox);
                }
            }
            // Clearing the access makes the next TryGetNativeSectorSet rediscover it from the
            // host. Clearing saturations drops values recorded for the old cells.
            nativePreviewAccess = null;
            nativeSaturations.Clear();
            nativeAwaitRenderedSector = 0;
        }

        private void StopNativePreview()
        {
            // The render callback is removed before the views are released so it cannot look at
            // views being torn down.
            RenderPipelineManager.endCameraRendering -= NativePreviewRendered;
            nativePreviewSession?.Flush();
            ReleaseNativeSkybox();
            nativePreviewEnabled = false;
        }

        /// <summary>
        /// Destroy is deferred and is used in play mode; DestroyImmediate covers edit-mode calls
        /// where Destroy is not allowed.
        /// </summary>
        private static void DestroyNativeMaterial(Material material)
        {
            if (material == null) return;
            if (Application.isPlaying) Destroy(material);
            else DestroyImmediate(material);
        }

        /// <summary>
        /// True when either preview is on, or when the host's launch guard demands the minimal sky
        /// even with both previews off.
        /// </summary>
        private bool V7PresentationEnabled =>
            nativePreviewEnabled || webGlPreviewEnabled ||
            (SkyRecipeStoreHost.Current?.LaunchGuardMinimalOnly ?? false);
        /// <summary>
        /// The recipe store's context generation, or -1 without a host; cached minimal views and
        /// latch sources compare against it.
        /// </summary>
        private int V7PresentationGeneration => SkyRecipeStoreHost.Current?.Store.ContextGeneration ?? -1;

        /// <summary>
        /// Whether a set with this material is still backed by live data. The shared minimal set
        /// needs an unchanged context generation. A per-sector minimal set also needs the same
        /// cached entry and the same catalog array from the host. A full set needs a retained WebGL
        /// view or a pinned, alive native view with the same material.
        /// </summary>
        private bool IsRetainedV7Presentation(SectorSkySet set, Material material)
        {
            if (set == null || material == null || !ReferenceEquals(set.Skybox, material))
                return false;
            if (set.IsMinimalPresentation)
            {
                if (ReferenceEquals(set, minimalSet))
                    return minimalContextGeneration == V7PresentationGeneration;
                // A per-sector minimal view is retained only while its generation
                // and catalog still match the current store.
                var mode = SkyRecipeStoreHost.Current;
                return minimalSectorViews.TryGetValue(set.SectorId, out var cached) &&
                    ReferenceEquals(cached.Set, set) &&
                    cached.Generation == V7PresentationGeneration &&
                    mode != null &&
                    mode.TryReadScreenStarData(set.SectorId, out var catalog) &&
                    ReferenceEquals(catalog, cached.Catalog);
            }
            // A WebGL view counts only if IsRetainedWebGlSectorView also holds, which in neighbour
            // mode rechecks the recipe state.
            foreach (var candidate in webGlSectorViews)
                if (candidate != null && ReferenceEquals(candidate.Set.Skybox, set.Skybox) &&
                    IsRetainedWebGlSectorView(candidate))
                    return true;
            foreach (var candidate in nativeSectorViews)
                if (candidate != null && ReferenceEquals(candidate.Set.Skybox, set.Skybox) &&
                    candidate.Pin != null && nativePreviewAccess != null &&
                    nativePreviewAccess.IsResourceAlive(candidate.Cell))
                    return true;
            return false;
        }

        /// <summary>
        /// The latch source can be restored only when it was a set for the same sector whose
        /// material is still retained.
        /// </summary>
        private bool CanRestoreV7Source()
        {
            return latchedSourceDisplayedSet != null &&
                   latchedSourceDisplayedSet.SectorId == latchedSourceSectorId &&
                   IsRetainedV7Presentation(latchedSourceDisplayedSet, latchedSourceSkybox);
        }

        /// <summary>
        /// Re-installs the displayed full sky when it is still retained, optionally only for a
        /// given sector, where 0 accepts any. False when it is minimal or no longer backed, so the
        /// caller picks another sky.
        /// </summary>
        private bool RetainClientSkyPresentation(int confirmedSector = 0)
        {
            var set = displayedSet;
            if (set == null || set.IsMinimalPresentation ||
                confirmedSector > 0 && set.SectorId != confirmedSector ||
                !IsRetainedV7Presentation(set, set.Skybox))
                return false;
            // Keep a still-retained full sky instead of replacing it with the
            // minimal one.
            SetWorldSkybox(set.Skybox);
            return true;
        }

        private void ClearV7LatchSource()
        {
            // The displayed set and rig parameters are not touched. Clearing hasLatchedStar means
            // a later RestoreLatchedSkybox will not restore the captured star and planet.
            hasLatchSource = false;
            latchedSourceSkybox = null;
            latchedSourceDisplayedSet = null;
            latchedSourceSectorId = 0;
            latchedSourceContextGeneration = -1;
            hasLatchedStar = false;
        }

        /// <summary>
        /// The world sky is always set. The main camera's Skybox component and screen-star binding
        /// are touched only under the V7 presentation.
        /// </summary>
        private void SetWorldSkybox(Material material)
        {
            RenderSettings.skybox = material;
            // The main camera's Skybox component would override the world sky,
            // so it is cleared while the V7 presentation is active.
            if (!V7PresentationEnabled) return;
            var camera = Camera.main;
            var skybox = camera != null ? camera.GetComponent<Skybox>() : null;
            if (skybox != null) skybox.material = null;
            SkyV7ScreenStars.BindForSkybox(camera, material);
        }

        /// <summary>
        /// A scene change can bring cameras or render settings that no longer show the V7 sky, so
        /// the presentation is reasserted.
        /// </summary>
        private void OnActiveSkySceneChanged(
            UnityEngine.SceneManagement.Scene previous,
            UnityEngine.SceneManagement.Scene next)
        {
            EnsureV7WorldPresentation();
        }

        // A live V7 presentation holds exactly one concrete shared sky at a time.
        private void EnsureV7WorldPresentation()
        {
            if (!V7PresentationEnabled) return;
            if (hasLatchSource)
            {
                // The lookup is made for its side effect: a full set now available replaces the
                // minimal one through PromoteMinimalSectorPresentation.
                if (displayedSet?.IsMinimalPresentation ?? false)
                    TryGetSectorSet(displayedSet.SectorId, out _);
                if (IsRetainedV7Presentation(displayedSet, displayedSet?.Skybox))
                    SetWorldSkybox(displayedSet.Skybox);
                else RestoreLatchedSkybox();
                return;
            }
            if (SkyRecipeStoreHost.Current?.LaunchGuardMinimalOnly ?? false)
            {
                ApplyMinimalSkyPresentation(networkBootstrap?.RenderStore?.CurrentSectorId ?? 0);
                return;
            }
            int sector = networkBootstrap?.RenderStore?.CurrentSectorId ?? 0;
            var mode = SkyRecipeStoreHost.Current;
            bool aborted = mode != null && mode.IsInitialWorldEntryAborted(networkBootstrap);
            // Sector 0 means no current sector yet, so no full sky is looked up.
            if (!aborted && sector > 0 && TryGetSectorSet(sector, out var established) &&
                !established.IsMinimalPresentation)
            {
                // The full path is skipped when the set is already established and installed, so a
                // sky that is already correct only gets the cheap SetWorldSkybox.
                if (!IsSectorPresentationApplied(sector))
                    ApplyEstablishedSkybox(
                        sector, established.Skybox, SectorTransitionMode.HardCut,
                        established);
                else SetWorldSkybox(established.Skybox);
                return;
            }
            // After the first confirmation a retained sky must belong to the current sector;
            // before it any retained sky is accepted.
            if (!RetainClientSkyPresentation(
                    sectorEstablishedThisSession ? sector : 0))
                ApplyMinimalSkyPresentation(sector);
        }

        private void OnV7CameraRendering(ScriptableRenderContext context, Camera camera)
        {
            // A presentation assertion only: the main camera and gate preview
            // cameras re-check the world sky before drawing.
            if (!V7PresentationEnabled || camera == null) return;
            var preview = camera.GetComponent<GatePreviewCamera>();
            if (camera == Camera.main || preview != null)
                EnsureV7WorldPresentation();
            var skybox = camera.GetComponent<Skybox>();
            if (preview == null || skybox == null || skybox.material == null) return;
            // A preview camera whose Skybox holds a material no longer backed by a live V7 view is
            // cleared instead of drawing a stale or destroyed sky.
            if (IsLiveV7ViewMaterial(skybox.material)) return;
            preview.SetSkybox(null);
        }

        /// <summary>
        /// Whether a material belongs to any retained minimal, WebGL or native view; the WebGL and
        /// native checks also accept a material that samples a view's cube.
        /// </summary>
        private bool IsLiveV7ViewMaterial(Material material)
        {
            if (material == null) return false;
            foreach (var cached in minimalSectorViews.Values)
                if (ReferenceEquals(cached.Set.Skybox, material) &&
                    IsRetainedV7Presentation(cached.Set, material))
                    return true;
            foreach (var candidate in webGlSectorViews)
                if (candidate != null && MaterialMayUseWebGlCell(material, candidate) &&
                    IsRetainedV7Presentation(candidate.Set, candidate.Set.Skybox))
                    return true;
            foreach (var candidate in nativeSectorViews)
                if (candidate != null &&
                    (ReferenceEquals(candidate.Set.Skybox, material) ||
                     material.HasProperty("_NativeCube") &&
                     ReferenceEquals(material.GetTexture("_NativeCube"), candidate.Cell.Resource)) &&
                    IsRetainedV7Presentation(candidate.Set, candidate.Set.Skybox))
                    return true;
            return false;
        }

        private bool IsMinimalSkyMaterial(Material material)
        {
            if (material == null) return false;
            if (minimalSky != null && ReferenceEquals(minimalSky.Skybox, material)) return true;
            foreach (var cached in minimalSectorViews.Values)
                if (ReferenceEquals(cached.Set.Skybox, material)) return true;
            return false;
        }

        /// <summary>
        /// Replaces a per-sector minimal presentation with the full set once. PromotedTo makes a
        /// second call a no-op until the minimal view is reused and the marker cleared.
        /// </summary>
        private void PromoteMinimalSectorPresentation(int sector, SectorSkySet full)
        {
            if (full == null || full.IsMinimalPresentation ||
                !minimalSectorViews.TryGetValue(sector, out var cached)) return;
            if (ReferenceEquals(cached.PromotedTo, full)) return;
            // Only during a latch are displayedSet and the rigs switched here; outside a latch the
            // established path installs the full sky.
            if (hasLatchSource && ReferenceEquals(displayedSet, cached.Set))
            {
                displayedSet = full;
                SetWorldSkybox(full.Skybox);
                ApplyStar(full);
                ApplyPlanet(full);
            }
            if (hasLatchSource && ReferenceEquals(latchedSourceDisplayedSet, cached.Set))
            {
                latchedSourceDisplayedSet = full;
                latchedSourceSkybox = full.Skybox;
                // The established set is swapped only together with the latch source it shadows.
                if (ReferenceEquals(establishedSet, cached.Set)) establishedSet = full;
            }
            // Preview cameras keep their own Skybox materials; promotion must
            // move them to the full sky too.
            var cameras = FindObjectsByType<Camera>(
                FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (var camera in cameras)
            {
                var skybox = camera.GetComponent<Skybox>();
                if (skybox == null || !ReferenceEquals(skybox.material, cached.Set.Skybox))
                    continue;
                var preview = camera.GetComponent<GatePreviewCamera>();
                if (preview != null) preview.SetSkybox(full.Skybox);
                else
                {
                    skybox.material = full.Skybox;
                    SkyV7ScreenStars.BindForSkybox(camera, full.Skybox);
                }
            }
            cached.PromotedTo = full;
        }

        /// <summary>
        /// Disposes cached minimal skies no longer needed. Kept are keepSector, the displayed,
        /// established and latch-source sets, the destination of an active WebGL gate preparation
        /// and any material held by a camera's Skybox.
        /// </summary>
        private void PruneMinimalSectorViews(int keepSector)
        {
            var cameras = FindObjectsByType<Camera>(
                FindObjectsInactive.Include, FindObjectsSortMode.None);
            // Sectors are collected first and removed afterwards, because a Dictionary cannot be
            // modified while it is enumerated.
            List<int> stale = new List<int>();
            foreach (var pair in minimalSectorViews)
            {
                var cached = pair.Value;
                if (pair.Key == keepSector || ReferenceEquals(cached.Set, displayedSet) ||
                    ReferenceEquals(cached.Set, establishedSet) ||
                    ReferenceEquals(cached.Set, latchedSourceDisplayedSet) ||
                    WebGlPreparationOwnsSector(pair.Key))
                    continue;
                bool retainedByCamera = false;
                foreach (var camera in cameras)
                {
                    var skybox = camera.GetComponent<Skybox>();
                    if (skybox != null && ReferenceEquals(skybox.material, cached.Set.Skybox))
                    {
                        retainedByCamera = true;
                        break;
                    }
                }
                if (!retainedByCamera) stale.Add(pair.Key);
            }
            foreach (int sector in stale)
            {
                minimalSectorViews[sector].Sky.Dispose();
                minimalSectorViews.Remove(sector);
            }
        }

        /// <summary>
        /// Moves every user of materials matched by usesResource off them: the latch source, the
        /// established set and camera overrides. If the world sky was among them, or the world sky
        /// is no longer retained under V7, the minimal sky for the current sector is installed.
        /// </summary>
        private void DetachReleasedV7Presentation(Func<Material, bool> usesResource)
        {
            bool displayedReleased = usesResource(RenderSettings.skybox) ||
                usesResource(displayedSet?.Skybox);
            if (usesResource(latchedSourceSkybox)) ClearV7LatchSource();
            if (usesResource(establishedSet?.Skybox)) establishedSet = null;
            DetachV7CameraOverrides(usesResource);

            if (displayedReleased ||
                V7PresentationEnabled &&
                !IsRetainedV7Presentation(displayedSet, RenderSettings.skybox))
            {
                ClearV7LatchSource();
                ApplyMinimalSkyPresentation(networkBootstrap?.RenderStore?.CurrentSectorId ?? 0);
            }
        }

        /// <summary>
        /// Clears each camera Skybox whose material matches. Gate preview cameras are cleared
        /// through SetSkybox(null); others get a null material and their star binding is dropped.
        /// </summary>
        private static void DetachV7CameraOverrides(Func<Material, bool> usesResource)
        {
            var cameras = FindObjectsByType<Camera>(
                FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (var camera in cameras)
            {
                var skybox = camera.GetComponent<Skybox>();
                if (skybox == null || !usesResource(skybox.material)) continue;
                var preview = camera.GetComponent<GatePreviewCamera>();
                if (preview != null) preview.SetSkybox(null);
                else
                {
                    skybox.material = null;
                    SkyV7ScreenStars.BindForSkybox(camera, null);
                }
            }
        }

        /// <summary>
        /// True only when both webgl and requested are true.
        /// </summary>
        internal static bool WebGlPreviewAllowed(
            bool webgl, bool development, bool requested)
        {
            return webgl && requested;
        }

        /// <summary>
        /// With the flag always false here, the WebGL paths run only when a caller sets the flag
        /// through Internal_SetWebGlPreviewForTests.
        /// </summary>
        private void InitializeWebGlPreview()
        {
            // The WebGL preview is switched off.
            webGlPreviewEnabled = false;
        }

        /// <summary>
        /// Per-frame WebGL step: apply the host's published view, then free unused cells. Without a
        /// published view a retained sky is kept, and otherwise the whole WebGL sky is released.
        /// </summary>
        private void TickWebGlPreview()
        {
            if (!webGlPreviewEnabled) return;
            var mode = SkyRecipeStoreHost.Current;
            if (mode == null || !mode.TryReadWebGlPreview(networkBootstrap,
                    out var access, out int sector, out float saturation) || access == null)
            {
                if (!RetainClientSkyPresentation()) ReleaseWebGlSkybox();
                return;
            }
            TryApplyWebGlSkybox(true, access, sector, saturation);
            PruneWebGlSectorViews();
        }

        /// <summary>
        /// WebGL counterpart of TryApplyNativeSkybox, with the same saturation recording and the
        /// same establish trigger for a current sector whose full sky is not yet installed.
        /// </summary>
        internal bool TryApplyWebGlSkybox(
            bool enabled,
            ISkyV7PreparedViewAccess<SkyPreparedKey, SkyV7WebGlCellTextures> access,
            int sector,
            float saturation)
        {
            if (!enabled || access == null) return false;
            BindWebGlPreviewAccess(access);
            webGlSaturations[sector] = saturation;
            if (!TryReadWebGlBaseObjects(sector, out var objects) ||
                !TryGetWebGlSectorSet(sector, objects, out _))
            {
                return false;
            }
            if (webGlPreviewEnabled && sectorEstablishedThisSession &&
                !hasLatchSource &&
                networkBootstrap?.RenderStore?.CurrentSectorId == sector &&
                !IsSectorPresentationApplied(sector))
            {
                OnSectorEstablished(sector);
            }
            return true;
        }

        private bool TryReadWebGlBaseObjects(int sector, out SectorObjects objects)
        {
            objects = null;
            return !requireSectorObjects || TryReadCatalogObjects(sector, out objects);
        }

        /// <summary>
        /// Builds or reuses the full WebGL set for a sector from a ready, complete, confirmed and
        /// alive cell. Unlike the native path, neighbours are never hidden, reuse also requires the
        /// same sector and GPU generation, and an unused occupant of the slot is evicted.
        /// </summary>
        private bool TryGetWebGlSectorSet(int sector, SectorObjects objects, out SectorSkySet set)
        {
            set = null;
            var access = webGlPreviewAccess;
            if (access == null)
            {
                // Browser publisher state is the only admissible discovery path.
                var mode = SkyRecipeStoreHost.Current;
                if (mode == null || !mode.TryReadWebGlPreview(networkBootstrap,
                        out SkyV7WebGlPreparedViewAccess initialAccess, out _, out _) ||
                    initialAccess == null)
                {
                    return false;
                }
                access = initialAccess;
                BindWebGlPreviewAccess(initialAccess);
            }
            // Despite its name this is the host; its Store confirms the cell key for the sector.
            var store = SkyRecipeStoreHost.Current;
            if (!access.TryReadReady(sector, out var cell) || cell == null ||
                cell.Cell < 0 || cell.Cell >= webGlSectorViews.Length ||
                cell.Parts != SkyV7ViewParts.Complete ||
                store != null && !store.Store.Resolve(sector).Confirms(cell.Key) ||
                !access.IsResourceAlive(cell))
                return false;
            var existing = webGlSectorViews[cell.Cell];
            // A change in GPU generation means the textures were re-uploaded, so the view is
            // rebuilt even when key and cell generation match.
            if (existing != null && existing.Set.SectorId == sector &&
                existing.Cell.Key == cell.Key &&
                existing.Cell.CellGeneration == cell.CellGeneration &&
                existing.Cell.GpuGeneration == cell.GpuGeneration &&
                access.IsResourceAlive(existing.Cell))
            {
                if (!ReferenceEquals(existing.Set.Objects, objects))
                {
                    existing.Set = new SectorSkySet(sector, existing.Set.Skybox,
                        objects, null, existing.Set.ScreenStars, false, existing.Set.Doppler);
                }
                set = existing.Set;
                return true;
            }
            // An occupant still in use blocks the new cell; an unused one is released, which also
            // detaches it from cameras and the world sky.
            if (webGlSectorViews[cell.Cell] != null)
            {
                if (WebGlSectorViewInUse(webGlSectorViews[cell.Cell])) return false;
                ReleaseWebGlSectorView(cell.Cell);
            }
            if (!webGlSaturations.TryGetValue(sector, out var saturation) &&
                (store == null || !store.TryReadNativeSaturation(sector, out saturation)))
                return false;

            var shader = Resources.Load<Shader>("SkyV7WebGlView");
            // The pin is taken only after the shader loads; every later failure releases it in the
            // finally block.
            if (shader == null || !access.TryRetain(cell, out var pin) || pin == null) return false;
            Material material = null;
            SkyV7ScreenStars stars = null;
            bool registered = false;
            try
            {
                material = new Material(shader)
                {
                    name = "WebGL sky v7 sector " + sector,
                };
                material.SetTexture("_NativeCube", cell.Resource.Background);
                // Without an attenuation lookup texture the view shows only the background cube,
                // and stars stays null.
                if (cell.Resource.AttenuationLut != null)
                {
                    var starData = webGlScreenStarDataForTests?.Invoke(sector);
                    if (starData == null &&
                        (store == null || !store.TryReadScreenStarData(sector, out starData)))
                        return false;
                    // Example: 800 floats are 100 stars and match a lookup texture of 100 stars;
                    // 804 floats fail the multiple-of-8 check, and 808 floats fail against 100.
                    if (starData.Length % 8 != 0 ||
                        starData.Length / 8 != cell.Resource.StarCount)
                    {
                        // A star catalogue that does not match the cell's lookup
                        // texture is a hold, never a background-only view.
                        if (webGlInvalidationAccess?.IsNeighbourPresentation == true &&
                            store != null)
                            ReportWebGlNeighbourFrame("presentation-catalog-mismatch",
                                "cell", sector, cell, store.Store.ContextGeneration,
                                detail: $" floats={starData.Length} lutStars=" +
                                        cell.Resource.StarCount);
                        return false;
                    }
                    stars = new SkyV7ScreenStars(starData, cell.Resource.AttenuationLut,
                        cell.Resource.DrawStars);
                    material.EnableKeyword("SKY_SCREEN_STARS_A");
                    stars.Register(material);
                }
                material.SetFloat("_Saturation", saturation);
                if (!access.IsResourceAlive(cell)) return false;
                set = new SectorSkySet(sector, material, objects, null, stars, false,
                    ReadDoppler(sector, objects, cell.Key.Input.Value));
                webGlSectorViews[cell.Cell] = new WebGlSectorView
                {
                    Cell = cell,
                    Set = set,
                    Pin = pin,
                };
                // In neighbour-presentation mode a newly ready view is logged once per distinct
                // frame tuple.
                if (webGlInvalidationAccess?.IsNeighbourPresentation == true && store != null)
                    ReportWebGlNeighbourFrame(
                        "presentation-ready", "cell", sector, cell, store.Store.ContextGeneration);
                registered = true;
                return true;
            }
            finally
            {
                // Any failure after the pin disposes the stars, destroys the material and releases
                // the pin.
                if (!registered)
                {
                    stars?.Dispose();
                    DestroyWebGlMaterial(material);
                    pin.Dispose();
                }
            }
        }

        /// <summary>
        /// Moves the Invalidated subscription from the old concrete access to the new one. Binding
        /// null removes it, and rebinding the same access does nothing.
        /// </summary>
        private void BindWebGlPreviewAccess(ISkyV7PreparedViewAccess<SkyPreparedKey, SkyV7WebGlCellTextures> access)
        {
            if (ReferenceEquals(webGlPreviewAccess, access)) return;
            if (webGlInvalidationAccess != null)
                webGlInvalidationAccess.Invalidated -= OnWebGlPreviewInvalidated;
            webGlPreviewAccess = access;
            webGlInvalidationAccess = access as SkyV7WebGlPreparedViewAccess;
            if (webGlInvalidationAccess != null)
                webGlInvalidationAccess.Invalidated += OnWebGlPreviewInvalidated;
        }

        private void OnWebGlPreviewInvalidated()
        {
            // An invalidated access must leave no stale cell sampled.
            ReleaseWebGlSkybox();
        }

        /// <summary>
        /// Offers every slot for release. One dead resource releases the whole WebGL sky, and the
        /// remaining calls then find empty slots.
        /// </summary>
        private void PruneWebGlSectorViews()
        {
            for (int i = 0; i < webGlSectorViews.Length; i++)
                TryReleaseUnusedWebGlCellPin(i);
        }

        /// <summary>
        /// Releases the pin of a WebGL cell that no camera, source state or gate
        /// preparation uses. A cell whose resource is no longer alive releases the
        /// whole WebGL sky.
        /// </summary>
        internal bool TryReleaseUnusedWebGlCellPin(int cell)
        {
            if (cell < 0 || cell >= webGlSectorViews.Length) return false;
            var entry = webGlSectorViews[cell];
            if (entry == null) return true;
            if (webGlPreviewAccess == null || !webGlPreviewAccess.IsResourceAlive(entry.Cell))
            {
                ReleaseWebGlSkybox();
                return true;
            }
            // False keeps the pin; the view is still shown, latched, prepared or sampled by a
            // camera.
            if (WebGlSectorViewInUse(entry)) return false;
            ReleaseWebGlSectorView(cell);
            return true;
        }

        /// <summary>
        /// A gate window keeps a cell while it is visible or while its sky transition runs.
        /// </summary>
        internal static bool WebGlWindowOwnsCell(bool windowVisible, bool transitionActive) =>
            windowVisible || transitionActive;

        /// <summary>
        /// A view is in use while it is the current sector's ready cell under the same key and
        /// generation, while it is displayed or the latch source, while the world sky may sample
        /// it, or while an active gate preparation targets its sector. A gate preview camera
        /// sampling it also counts, unless the camera's window is neither visible nor
        /// transitioning.
        /// </summary>
        private bool WebGlSectorViewInUse(WebGlSectorView entry)
        {
            var store = networkBootstrap?.RenderStore;
            if (store?.CurrentSectorId == entry.Set.SectorId && webGlPreviewAccess != null &&
                webGlPreviewAccess.TryReadReady(entry.Set.SectorId, out var current) && current != null &&
                current.Cell == entry.Cell.Cell && current.Key == entry.Cell.Key &&
                current.CellGeneration == entry.Cell.CellGeneration)
                return true;
            if (ReferenceEquals(entry.Set, displayedSet) ||
                ReferenceEquals(entry.Set, latchedSourceDisplayedSet) ||
                MaterialMayUseWebGlCell(RenderSettings.skybox, entry) ||
                WebGlPreparationOwnsSector(entry.Set.SectorId))
                return true;
            var cameras = FindObjectsByType<GatePreviewCamera>(
                FindObjectsInactive.Include, FindObjectsSortMode.None);
            for (int i = 0; i < cameras.Length; i++)
            {
                var camera = cameras[i];
                if (camera == null || !MaterialMayUseWebGlCell(camera.SkyboxMaterial, entry))
                    continue;
                // Only a visible or transitioning gate window keeps a cell in use.
                var window = camera.GetComponentInParent<GateWindowManager>(true);
                // A preview camera with no GateWindowManager above it always keeps the cell.
                if (window == null ||
                    WebGlWindowOwnsCell(window.SkyWindowVisible, window.SkyTransitionActive))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// True while the scene's gate window runs a preparation whose destination is this sector.
        /// </summary>
        private bool WebGlPreparationOwnsSector(int sector)
        {
            if (webGlGateWindow == null)
                webGlGateWindow = FindFirstObjectByType<GateWindowManager>(FindObjectsInactive.Include);
            return webGlGateWindow != null && webGlGateWindow.Preparation.IsActive &&
                webGlGateWindow.Preparation.DestSectorId == sector;
        }

        /// <summary>
        /// A material counts when it is the view's own material or samples the view's background
        /// cube; a material without _NativeCube never counts, unlike the native check.
        /// </summary>
        private static bool MaterialMayUseWebGlCell(Material material, WebGlSectorView entry)
        {
            if (material == null) return false;
            if (ReferenceEquals(material, entry.Set.Skybox)) return true;
            // Ownership is decided by the cell's cubemap, not by shader names.
            return material.HasProperty("_NativeCube") &&
                ReferenceEquals(material.GetTexture("_NativeCube"), entry.Cell.Resource.Background);
        }

        /// <summary>
        /// A view is retained while it holds a pin and its resource is alive. In
        /// neighbour-presentation mode the recipe store must also resolve the sector to a state
        /// other than NoSky or NotConfirmed, with no binding or one whose input hash matches the
        /// cell key.
        /// </summary>
        private bool IsRetainedWebGlSectorView(WebGlSectorView entry)
        {
            if (entry.Pin == null || webGlPreviewAccess == null ||
                !webGlPreviewAccess.IsResourceAlive(entry.Cell)) return false;
            if (webGlInvalidationAccess?.IsNeighbourPresentation != true) return true;
            var status = SkyRecipeStoreHost.Current?.Store.Resolve(entry.Set.SectorId);
            return status != null && status.State != SkyV7RecipeState.NoSky &&
                status.State != SkyV7RecipeState.NotConfirmed &&
                (status.Binding == null || status.Binding.InputHash == entry.Cell.Key.Input);
        }

        /// <summary>
        /// Detaches users of the view, clears the slot, then disposes the stars and destroys the
        /// material. The pin is released in finally, so the cell is freed even if disposal throws.
        /// </summary>
        private void ReleaseWebGlSectorView(int cell)
        {
            var entry = webGlSectorViews[cell];
            if (entry == null) return;
            DetachReleasedV7Presentation(material => MaterialMayUseWebGlCell(material, entry));
            webGlSectorViews[cell] = null;
            try
            {
                entry.Set.ScreenStars?.Dispose();
                DestroyWebGlMaterial(entry.Set.Skybox);
            }
            finally
            {
                entry.Pin.Dispose();
            }
        }

        /// <summary>
        /// Detaches everything that samples any WebGL view before unbinding the access, releasing
        /// each slot and dropping recorded saturations.
        /// </summary>
        private void ReleaseWebGlSkybox()
        {
            DetachReleasedV7Presentation(material =>
            {
                foreach (var candidate in webGlSectorViews)
                    if (candidate != null && MaterialMayUseWebGlCell(material, candidate)) return true;
                return false;
            });
            BindWebGlPreviewAccess(null);
            for (int i = 0; i < webGlSectorViews.Length; i++) ReleaseWebGlSectorView(i);
            webGlSaturations.Clear();
        }

        private void StopWebGlPreview()
        {
            ReleaseWebGlSkybox();
            // Clearing the dedup table lets the next session log the same frames again.
            webGlReportedFrames?.Clear();
            webGlPreviewEnabled = false;
        }

        /// <summary>
        /// Logs a WebGL neighbour event unless the same (event, view, cell) key was last logged
        /// with the same (context, cell generation, GPU generation, gate). A GPU generation moving
        /// from 3 to 4 logs again; an identical repeat does not.
        /// </summary>
        private void ReportWebGlNeighbourFrame(string name, string view, int sector,
            SkyV7ReadyCell<SkyPreparedKey, SkyV7WebGlCellTextures> cell, int context, uint gate = 0, string detail = "")
        {
            webGlReportedFrames ??= new Dictionary<(string, string, int),
                (int, int, long, uint)>();
            var key = (name, view, cell.Cell);
            var frame = (context, cell.CellGeneration, cell.GpuGeneration, gate);
            if (webGlReportedFrames.TryGetValue(key, out var previous) &&
                previous == frame) return;
            webGlReportedFrames[key] = frame;
            // Invariant culture keeps the decimal separator of the t= field stable regardless of
            // the device locale.
            Debug.Log(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"[SkyV7] t={Time.unscaledTimeAsDouble:F3} platform=WebGl mode=ON event={name} view={view} " +
                $"sector={sector} cell={cell.Cell} generation={cell.CellGeneration} " +
                $"gpuGeneration={cell.GpuGeneration} hash={cell.Key.Input.Value} context={context} gate={gate} " +
                $"frame={Time.frameCount}{detail}"), this);
        }

        private static void DestroyWebGlMaterial(Material material)
        {
            if (material == null) return;
            if (Application.isPlaying) Destroy(material);
            else DestroyImmediate(material);
        }

        /// <summary>
        /// Hooks that release the WebGL sky, force the preview flag or supply star data for the
        /// WebGL path.
        /// </summary>
        internal void Internal_ReleaseWebGlSkyboxForTests() => ReleaseWebGlSkybox();
        internal void Internal_SetWebGlPreviewForTests(bool enabled) => webGlPreviewEnabled = enabled;
        internal void Internal_SetWebGlScreenStarDataForTests(Func<int, float[]> factory) =>
            webGlScreenStarDataForTests = factory;

        /// <summary>
        /// The 60 s limit for the initial V7 entry wait.
        /// </summary>
        internal static float V7EntryHoldTimeoutSec => V7InitialEntryTimeoutSec;

        // ---- Небо при входе -------------------------------------------------

        /// <summary>Небо сектора назначения доставлено и установлено (<see cref="int"/> — sectorId).</summary>
        public event Action<int> SectorSkyReady;

        /// <summary>Окончен конечный автомат входа в мир, неважно чем.</summary>
        public event Action EntryHoldEnded;

        /// <summary>Ждёт ли вход в мир доставки неба сектора.</summary>
        public bool IsEntryHoldActive => holdSectorId != 0;

        /// <summary>Держит ли небо вход в мир в текущем кадре.</summary>
        public bool IsWorldEntryHeld()
        {
            // Under the launch guard the entry is never held and the minimal sky is kept up to
            // date, except during a latch, which the gate transition owns.
            if (SkyRecipeStoreHost.Current?.LaunchGuardMinimalOnly ?? false)
            {
                if (!hasLatchSource)
                    ApplyMinimalSkyPresentation(
                        networkBootstrap?.RenderStore?.CurrentSectorId ?? 0);
                return false;
            }
            bool wasTimedOut = initialV7TimedOut;
            bool v6Held = IsV6WorldEntryHeld();
            var mode = SkyRecipeStoreHost.Current;
            bool browserProofActive = mode != null && mode.ConsumeWebGlEntryProgress(networkBootstrap);
            bool heldDetected = mode != null && mode.IsInitialWorldEntryHeld(networkBootstrap);
            bool abortedFromHost = mode != null && mode.IsInitialWorldEntryAborted(networkBootstrap);
            // Tracking restarts when the host reports a held entry, or an aborted one while a
            // preview is on or this host is already tracked, and the host or its entry generation
            // changed. The timeout clock then starts from the current entry clock.
            if (heldDetected || abortedFromHost && (nativePreviewEnabled ||
                webGlPreviewEnabled || initialV7Host == mode))
            {
                if (initialV7Host != mode || initialV7Generation != mode.InitialEntryGeneration)
                {
                    initialV7Host = mode;
                    initialV7Generation = mode.InitialEntryGeneration;
                    initialV7StartedAt = entryClock();
                    initialV7TimeoutSec = V7InitialEntryTimeoutSec;
                    initialV7TimedOut = false;
                    // Creating or fetching the default config here makes sure the owned config
                    // exists once a V7 entry starts timing.
                    if (delivery == null) ResolveStreamingConfig();
                }
            }
            bool v7Current = mode != null && initialV7Host == mode &&
                initialV7Generation == mode.InitialEntryGeneration;
            if (v7Current)
            {
                // Progress reported by the host renews the entry clock.
                if (browserProofActive || heldDetected && mode.ConsumeDemoProgress())
                    initialV7StartedAt = entryClock();
                // When the entry is not held and the host uses WebGL neighbour presentation, the
                // timer does not run.
                if ((heldDetected || !mode.UsesWebGlNeighbourPresentation) &&
                    entryClock() - initialV7StartedAt >= initialV7TimeoutSec)
                {
                    initialV7TimedOut = true;
                    if (heldDetected)
                    {
                        mode.ReleaseInitialWorldEntryOnTimeout(networkBootstrap);
                        // Both flags are re-read because the host's release can change them within
                        // this frame.
                        heldDetected = mode.IsInitialWorldEntryHeld(networkBootstrap);
                        abortedFromHost = mode.IsInitialWorldEntryAborted(
                            networkBootstrap);
                    }
                }
            }
            if (v7Current)
            {
                var recipeStore = mode.Store;
                int frameSector = networkBootstrap?.RenderStore?.CurrentSectorId ?? 0;
                var status = recipeStore.Resolve(frameSector);
                // True whenever the current sector's recipe is in any state other than Confirmed.
                bool noUnresolvedV7Presentation = status.State !=
                    SkyV7RecipeState.Confirmed;
                // Every frame applies one resolved owner: a late full sky
                // retires the minimal one as soon as it is confirmed.
                if ((abortedFromHost || initialV7TimedOut ||
                     noUnresolvedV7Presentation ||
                     (displayedSet?.IsMinimalPresentation ?? false)))
                {
                    ApplyV7EntryTimeoutPresentation();
                }
            }
            // Only a change of the timed-out flag republishes the hint; the minimal-versus-full
            // switch is handled by the displayedSet setter.
            if (wasTimedOut != initialV7TimedOut) NotifyPlainSkyHintChanged();
            // && binds before ||. Example: V6 held, V7 current and timed out, host not holding
            // gives false; the host still holding gives true regardless of the rest.
            return v6Held && !(v7Current && initialV7TimedOut) || heldDetected;
        }

        /// <summary>
        /// The explicit delivery hold always holds. Otherwise, with delivery and before the first
        /// confirmation, entry is held until the delivery's EntryWaitTimeoutSec has passed since
        /// the first call. Without delivery it never holds.
        /// </summary>
        private bool IsV6WorldEntryHeld()
        {
            if (IsEntryHoldActive) return true;
            if (delivery == null || sectorEstablishedThisSession) return false;
            // До подтверждения первого сектора вход ждёт не дольше таймаута доставки.
            float now = entryClock();
            if (firstSectorWaitStartedAt < 0f) firstSectorWaitStartedAt = now;
            bool holdingForFirstSector = now - firstSectorWaitStartedAt <
                delivery.EntryWaitTimeoutSec;
            return holdingForFirstSector;
        }

        // A change between minimal and full presentation republishes the hint.
        private SectorSkySet displayedSet
        {
            get => displayedSetValue;
            // A switch between minimal and full forces a notification, even when the hint text
            // happens to be unchanged.
            set
            {
                var previous = displayedSetValue;
                bool wasMinimal = previous?.IsMinimalPresentation ?? false;
                displayedSetValue = value;
                if (wasMinimal != (value?.IsMinimalPresentation ?? false))
                    NotifyPlainSkyHintChanged(true);
            }
        }

        /// <summary>
        /// Reads PlainSkyHint and notifies the menu only when the text changed, unless forced.
        /// </summary>
        private void NotifyPlainSkyHintChanged(bool force = false)
        {
            string current = PlainSkyHint;
            if (!force && string.Equals(
                    current, lastNotifiedPlainSkyHint, StringComparison.Ordinal))
                return;
            lastNotifiedPlainSkyHint = current;
            ALRALOR.UI.Menu.MenuRootPresenter.NotifyPlainSkyHintChanged();
        }

        private void OnPlainSkyCauseChanged()
        {
            // The cause may change while the same minimal sky is displayed.
            NotifyPlainSkyHintChanged();
        }

        /// <summary>Установлен набор неба сектора.</summary>
        public event Action<SectorSkySet> EstablishedSetApplied;

        /// <summary>Табличный набор неба, установленного последним; null пока неба нет.</summary>
        public SectorSkySet EstablishedSet => establishedSet;

        /// <summary>Набор неба, показанного сейчас.</summary>
        public SectorSkySet DisplayedSet => displayedSet;

        /// <summary>
        /// На латч-небе ли кадр прямо сейчас: небо назначения уже показано, а сервер
        /// переход ещё не подтвердил.
        /// </summary>
        public bool IsLatchSwapActive => hasLatchSource;

        /// <summary>
        /// Источник неба на скорости — назначается композиционным корнем.
        /// Смена сбрасывает уже созданные наборы.
        /// </summary>
        public void SetBraraRoSource(ISectorBraraRoSource source)
        {
            braraRoSource = source;
            // Cached map sets carry brararo data from the old source, so they are dropped.
            mapSets.Clear();
        }

        /// <summary>
        /// Светило мира, если назначено: меняется вместе со скайбоксом — при установке
        /// сектора и при раннем свопе латча, откатывается вместе с ним. null — светила нет
        /// (тест или минимальная сцена).
        /// </summary>
        public CelestialStarRig StarRig => starRig;

        /// <summary>Планета мира, если назначена; null — планеты нет (тест, минимальная сцена).</summary>
        public CelestialPlanetRig PlanetRig => planetRig;

        /// <summary>Требует ли готовность неба данных сектора.</summary>
        public bool RequiresSectorObjects => requireSectorObjects;

        /// <summary>
        /// The test override wins; the default reader is used otherwise and may be null.
        /// </summary>
        private ISectorObjectsReader ObjectsReader => objectsReaderOverride ?? SectorObjectsReaders.Default;

        public bool TryGetSkybox(int sectorId, out Material skybox) =>
            TryGetSkybox(sectorId, out skybox, null);

        internal bool TryGetGateSkybox(in JumpGateSnapshot gate, out Material skybox)
        {
            return TryGetSkybox(gate.DestinationSectorId, out skybox, gate);
        }

        /// <summary>
        /// Source priority: the V7 sets when the presentation is on, the sector set when objects
        /// are required, a delivered material, and finally the serialized map.
        /// </summary>
        private bool TryGetSkybox(int sectorId, out Material skybox,
            JumpGateSnapshot? gate)
        {
            if (V7PresentationEnabled)
            {
                bool ready = TryGetSectorSet(sectorId, out var v7Set, gate);
                skybox = ready ? v7Set.Skybox : null;
                return ready;
            }
            if (requireSectorObjects)
            {
                bool ready = TryGetSectorSet(sectorId, out var set);
                skybox = ready ? set.Skybox : null;
                return ready;
            }
            // A delivered sector uses only the delivery; it does not fall back to the map when the
            // bundle is not ready.
            if (delivery != null && delivery.IsDelivered(sectorId))
                return delivery.TryGetReadyMaterial(sectorId, out skybox);
            if (skyboxMap == null)
            {
                skybox = null;
                return false;
            }
            return skyboxMap.TryGet(sectorId, out skybox);
        }

        public bool IsSkyReady(int sectorId)
        {
            return TryGetSkybox(sectorId, out var skybox) && skybox != null;
        }

        public bool TryGetSectorSet(int sectorId, out SectorSkySet set)
        {
            return TryGetSectorSet(sectorId, out set, null);
        }

        /// <summary>
        /// Under V7, a full WebGL set (when that preview is on) or a full native set is tried first
        /// unless the launch guard is on or the entry was aborted. A found full set also promotes a
        /// matching minimal view. Otherwise a minimal set is returned only where
        /// MinimalSectorSetAllowed permits.
        /// </summary>
        internal bool TryGetSectorSet(int sectorId, out SectorSkySet set, JumpGateSnapshot? gate)
        {
            if (V7PresentationEnabled)
            {
                set = null;
                var store = SkyRecipeStoreHost.Current;
                // A missing host still lets full sets be tried; only the launch guard or an
                // aborted entry skips them.
                if (store == null || (!store.LaunchGuardMinimalOnly &&
                    !store.IsInitialWorldEntryAborted(networkBootstrap)))
                {
                    SectorObjects publishedObjects;
                    bool wasFull = webGlPreviewEnabled
                        ? TryReadWebGlBaseObjects(sectorId, out publishedObjects) &&
                          TryGetWebGlSectorSet(sectorId, publishedObjects, out set)
                        : nativePreviewEnabled &&
                          TryReadNativeBaseObjects(sectorId, out publishedObjects) &&
                          TryGetNativeSectorSet(sectorId, publishedObjects, out set);
                    if (wasFull)
                    {
                        PromoteMinimalSectorPresentation(sectorId, set);
                        return true;
                    }
                }
                return MinimalSectorSetAllowed(sectorId, gate) &&
                       TryGetMinimalSectorSet(sectorId, out set);
            }
            return TryGetBaseSectorSet(sectorId, out set);
        }

        /// <summary>
        /// Order: no host forbids; launch guard or a proven unsupported backend allows any sector.
        /// An admitted gate episode allows its destination. Otherwise only the current sector may
        /// be minimal, and only once CanUseMinimalSectorSky holds.
        /// </summary>
        private bool MinimalSectorSetAllowed(int sectorId, JumpGateSnapshot? gate)
        {
            var store = SkyRecipeStoreHost.Current;
            if (store == null) return false;
            if (store.LaunchGuardMinimalOnly || BackendProvenUnsupported(store)) return true;
            // Without a gate, matching the admitted destination sector is enough; with a gate, its
            // id and destination jump point must also match.
            if (plainAdmission.IsActive && plainAdmission.DestSectorId == sectorId &&
                (!gate.HasValue ||
                 gate.Value.Id == plainAdmission.GateId &&
                 gate.Value.DestinationJumpPointId == plainAdmission.DestJumpPointId))
            {
                return true;
            }
            if (sectorId != networkBootstrap?.RenderStore?.CurrentSectorId)
            {
                // Minimal presentation is only for the current sector.
                return false;
            }
            return CanUseMinimalSectorSky();
        }

        /// <summary>
        /// True only for an aborted entry with one of the two backend-unsupported reasons.
        /// </summary>
        private bool BackendProvenUnsupported(SkyRecipeStoreHost host) =>
            host.IsInitialWorldEntryAborted(networkBootstrap) &&
            (host.InitialEntryAbortReason == "backend-unsupported" ||
             host.InitialEntryAbortReason == "native-backend-unsupported");

        public bool PlainSkyExitApplies => V7PresentationEnabled;
        public bool IsFullSkyReady(int sectorId) =>
            TryGetSectorSet(sectorId, out var set) && !set.IsMinimalPresentation;

        /// <summary>
        /// Both episodes must be active and agree on episode, gate, destination sector and
        /// destination jump point.
        /// </summary>
        public bool IsPlainSkyAdmitted(GatePreparationState episode)
        {
            return plainAdmission.IsActive && episode.IsActive &&
                   plainAdmission.Episode == episode.Episode &&
                   plainAdmission.GateId == episode.GateId &&
                   plainAdmission.DestSectorId == episode.DestSectorId &&
                   plainAdmission.DestJumpPointId == episode.DestJumpPointId;
        }
        public bool IsSkyBuildFailed(int sectorId) => SkyRecipeStoreHost.Current?.IsSectorSkyFailed(sectorId) ?? false;
        public void AdmitPlainSky(GatePreparationState episode)
        {
            // Inactive episodes and those without a positive destination sector are ignored; a new
            // admission replaces the old one.
            if (episode.IsActive && episode.DestSectorId > 0) plainAdmission = episode;
        }
        public void RevokePlainSky(GatePreparationState episode)
        {
            // Only the exact admitted episode can revoke, so a stale episode cannot cancel a newer
            // admission.
            if (IsPlainSkyAdmitted(episode)) plainAdmission = default;
        }
        // Queried by the built-in launch overlay without passing the presenter.
        public string PlainSkyHint
        {
            get
            {
                // A hint exists only while a minimal sky is displayed and a host is present.
                if (displayedSet?.IsMinimalPresentation != true) return null;
                var host = SkyRecipeStoreHost.Current;
                if (host == null) return null;
                // A timeout counts only for the host and entry generation that produced it.
                bool timedOut = initialV7TimedOut && initialV7Host == host &&
                    initialV7Generation == host.InitialEntryGeneration;
                string text = SkyV7PlainSkyHint.Resolve(
                    host.LaunchGuardCause, host.LaunchGuardBlockedUntilUtc,
                    host.InitialEntryAbortReason, timedOut).Text;
                // Empty resolved text is reported as no hint.
                return text.Length > 0 ? text : null;
            }
        }

        private bool CanUseMinimalSectorSky()
        {
            // Minimal sky is allowed only when the guard demands it, the entry
            // was aborted, or the entry wait timed out.
            var mode = SkyRecipeStoreHost.Current;
            return mode != null && (mode.LaunchGuardMinimalOnly ||
                   mode.IsInitialWorldEntryAborted(networkBootstrap) ||
                   (initialV7TimedOut && initialV7Host == mode &&
                   initialV7Generation == mode.InitialEntryGeneration));
        }

        /// <summary>
        /// Without a host the recipe is null, or Default when a test star data hook is set. With a
        /// host it is null when the presentation input cannot be read or its catalog input differs
        /// from expectedInput; otherwise it is the input's Doppler or Default.
        /// </summary>
        private DopplerRecipe ReadDoppler(int sector, SectorObjects objects,
            string expectedInput = null)
        {
            var recipe = SkyRecipeStoreHost.Current;
            if (recipe == null)
                return nativeScreenStarDataForTests == null &&
                       webGlScreenStarDataForTests == null
                    ? null : DopplerRecipe.Default;
            if (!SkyV7CpuStarCatalog.TryReadPresentationInput(recipe.Store.Core,
                    sector, out var input, out var catalogInput) ||
                expectedInput != null && catalogInput.Value != expectedInput)
                return null;
            var result = input.Doppler ?? DopplerRecipe.Default;
            // Warm the brararo profile ahead of first use.
            if (Application.isPlaying &&
                TryGetComponent(out BraraRoController braraRo))
                braraRo.WarmProfile(result, objects);
            return result;
        }

        /// <summary>
        /// Builds or reuses the per-sector minimal set. It needs a positive sector, screen star
        /// data, a saturation and non-null catalog objects. A cached view is reused while the
        /// context generation, the catalog array and the objects reference are unchanged.
        /// </summary>
        private bool TryGetMinimalSectorSet(int sectorId, out SectorSkySet set)
        {
            set = null;
            if (sectorId <= 0) return false;
            var recipe = SkyRecipeStoreHost.Current;
            if (recipe == null || !recipe.TryReadScreenStarData(sectorId,
                    out var catalog) || !recipe.TryReadNativeSaturation(
                        sectorId, out float saturation))
                return false;
            if (!TryReadCatalogObjects(sectorId, out var objects) ||
                objects == null) return false;
            int generation = recipe.Store.ContextGeneration;
            if (minimalSectorViews.TryGetValue(sectorId, out var cached) &&
                cached.Generation == generation &&
                ReferenceEquals(cached.Catalog, catalog) &&
                ReferenceEquals(cached.Set.Objects, objects))
            {
                // Clearing the marker lets a later full set promote this view again.
                cached.PromotedTo = null;
                set = cached.Set;
                return true;
            }
            var minimum = new SkyV7MinimalSky();
            try
            {
                minimum.SetCatalog(catalog, saturation);
                set = new SectorSkySet(sectorId, minimum.Skybox, objects, null,
                    minimum.ScreenStars, true, ReadDoppler(sectorId, objects));
                minimalSectorViews[sectorId] = new MinimalSectorView
                {
                    Sky = minimum,
                    Set = set,
                    Catalog = catalog,
                    Generation = generation,
                };
            }
            catch
            {
                minimum.Dispose();
                throw;
            }
            // The replaced cached view is retired: cameras, latch, displayed and established sets
            // and the world sky are moved off its material before it is disposed.
            if (cached != null)
            {
                DetachV7CameraOverrides(material =>
                    ReferenceEquals(material, cached.Set.Skybox));
                if (ReferenceEquals(latchedSourceDisplayedSet, cached.Set))
                    ClearV7LatchSource();
                if (ReferenceEquals(displayedSet, cached.Set)) displayedSet = null;
                if (ReferenceEquals(establishedSet, cached.Set)) establishedSet = null;
                if (ReferenceEquals(RenderSettings.skybox, cached.Set.Skybox))
                    RenderSettings.skybox = null;
                cached.Sky.Dispose();
            }
            // Other sectors' minimal views that nothing uses are freed; this sector's new view is
            // kept.
            PruneMinimalSectorViews(sectorId);
            return true;
        }

        private bool TryGetBaseSectorSet(int sectorId, out SectorSkySet set)
        {
            set = null;
            // Доставленный набор важнее карты.
            if (delivery != null && delivery.IsDelivered(sectorId))
            {
                // A delivered sector whose set is not ready is not ready at all; the map is not
                // consulted.
                if (!delivery.TryGetReadySet(sectorId, out var delivered) || delivered == null)
                    return false;
                if (requireSectorObjects && delivered.Objects == null) return false;
                set = delivered;
                return true;
            }

            if (skyboxMap == null || !skyboxMap.TryGet(sectorId, out var skybox) || skybox == null)
                return false;
            // The cached set is valid only while the map still returns the same material for the
            // sector.
            if (mapSets.TryGetValue(sectorId, out var cached) && ReferenceEquals(cached.Skybox, skybox))
            {
                set = cached;
                return true;
            }
            SectorObjects objects = null;
            if (requireSectorObjects && !TryReadMapObjects(sectorId, out objects)) return false;
            if (!TryReadBraraRo(sectorId, out var braraRo)) return false;
            set = new SectorSkySet(sectorId, skybox, objects, braraRo);
            mapSets[sectorId] = set;
            return true;
        }

        private bool TryReadBraraRo(int sectorId, out SectorBraraRoData braraRo)
        {
            braraRo = null;
            if (braraRoSource != null)
            {
                // With a brararo source the set is always ready. The source's data is used only
                // when it belongs to this sector; otherwise there is no brararo.
                if (braraRoSource.TryGet(sectorId, out var direct)
                    && direct != null && direct.SectorId == sectorId) braraRo = direct;
                return true;
            }
            // A map that declares no brararo for the sector counts as ready without one.
            if (skyboxMap == null || !skyboxMap.TryGetBraraRo(
                sectorId, out var file, out var textures)) return true;
            // A declared entry without a file passes null text to the reader.
            if (SectorBraraRoReader.TryRead(sectorId, file != null ? file.text : null,
                textures, out var read, out var reason) && read != null)
            {
                braraRo = read;
                return true;
            }
            // A declared brararo that cannot be read blocks the set. The warning is logged once
            // per sector.
            if (reportedBraraRoFailures.Add(sectorId))
                Debug.LogWarning($"[SectorSkyboxController] набор сектора {sectorId} не готов: небо на скорости заявлено, но не " +
                                 $"читается: {reason}.", this);
            return false;
        }

        /// <summary>
        /// Reads the sector's objects from the map's data file. Failure reasons are checked in
        /// order: no data, no reader, then a read failure or data for another sector. Each sector
        /// is warned about once.
        /// </summary>
        private bool TryReadMapObjects(int sectorId, out SectorObjects objects)
        {
            objects = null;
            string reason;
            var reader = ObjectsReader;
            if (!skyboxMap.TryGetObjectsData(sectorId, out var file))
                reason = "no sector objects data assigned in SectorSkyboxMap";
            else if (reader == null)
                reason = "sector objects reader is not connected (SectorObjectsReaders.Default)";
            else if (!reader.TryRead(sectorId, file.text, out objects, out reason)
                     || objects == null || objects.SectorId != sectorId)
            {
                objects = null;
                if (string.IsNullOrEmpty(reason)) reason = "objects data belongs to another sector";
            }
            else
                return true;

            // HashSet.Add returns false for a sector already reported. The set is shared with
            // catalog reads, so one warning per sector covers both.
            if (reportedObjectsFailures.Add(sectorId))
                Debug.LogWarning($"[SectorSkyboxController] набор сектора {sectorId} не готов: {reason}.", this);
            return false;
        }

        /// <summary>
        /// Reads objects from the SectorObjectsCatalog asset in Resources, which is loaded on each
        /// call. A missing asset keeps the default reason; failures are warned once per sector
        /// through the same set as map reads.
        /// </summary>
        private bool TryReadCatalogObjects(int sectorId, out SectorObjects objects)
        {
            objects = null;
            string reason = "нет независимого каталога SectorObjectsCatalog в Resources";
            var catalog = Resources.Load<SectorObjectsCatalog>("SectorObjectsCatalog");
            if (catalog != null && catalog.TryRead(sectorId, ObjectsReader,
                    out objects, out reason))
                return true;
            if (reportedObjectsFailures.Add(sectorId))
                Debug.LogWarning($"[SectorSkyboxController] данные тел сектора {sectorId} не готовы: {reason}.", this);
            return false;
        }

        // ---- Светило мира ----

        private void ApplyStar(SectorSkySet set)
        {
            // The rig is reactivated when needed, since a minimal sky without objects may have
            // hidden it.
            if (starRig == null || set == null || set.Objects == null) return;
            if (!starRig.gameObject.activeSelf) starRig.gameObject.SetActive(true);
            starRig.Configure(set.Objects.Star);
        }

        private void ApplyPlanet(SectorSkySet set)
        {
            if (planetRig == null || set == null || set.Objects == null) return;
            ShowPlanet(set.Objects.HasPlanet, set.Objects.Planet);
        }

        /// <summary>
        /// Hidden planets are only deactivated; their last parameters stay on the rig until it is
        /// shown again.
        /// </summary>
        private void ShowPlanet(bool show, CelestialPlanetParameters planet)
        {
            if (!show)
            {
                if (planetRig.gameObject.activeSelf) planetRig.gameObject.SetActive(false);
                return;
            }
            if (!planetRig.gameObject.activeSelf) planetRig.gameObject.SetActive(true);
            planetRig.Configure(planet);
        }

        /// <summary>
        /// Попросить небо сектора назначения (ADR-0011). Готовность наступает не сразу,
        /// а по <see cref="SectorSkyReady"/>.
        /// </summary>
        public bool RequestSectorSky(int sectorId)
        {
            // Under V7 nothing is requested; the answer is the current readiness.
            if (V7PresentationEnabled) return IsSkyReady(sectorId);
            // Sectors that the delivery does not handle are reported as served at once, without
            // checking readiness.
            if (delivery == null || !delivery.IsDelivered(sectorId))
                return true;
            delivery.RequestLoad(sectorId);
            return IsSkyReady(sectorId);
        }

        /// <summary>Снять просьбу, полученную на <see cref="RequestSectorSky"/>.</summary>
        public void ReleaseSectorSky(int sectorId)
        {
            delivery?.ReleaseRequest(sectorId);
        }

        /// <summary>
        /// Аренда бандла неба сектора: пока она жива, бандл не выгружают.
        /// </summary>
        public IDisposable AcquireSectorSkyLease(int sectorId)
        {
            // Null without a delivery; callers get no lease to dispose.
            return delivery?.AcquireLease(sectorId);
        }

        /// <summary>
        /// Причина, по которой набор неба сектора не поднять, — для объяснимого отказа.
        /// Пусто, когда небо готово.
        /// </summary>
        public string GetSectorSkyLoadError(int sectorId)
        {
            // Delivered sectors report the delivery's last error; others report empty when ready
            // and a fixed message otherwise.
            return delivery != null && delivery.IsDelivered(sectorId)
                ? delivery.GetLastError(sectorId)
                : IsSkyReady(sectorId)
                    ? string.Empty
                    : "Нет данных окружения выбранного сектора.";
        }

        /// <summary>
        /// Whether the full (non-minimal) set of this sector is the one currently
        /// installed in RenderSettings.
        /// </summary>
        public bool IsSectorPresentationApplied(int sectorId)
        {
            return EstablishedSet != null &&
                   !EstablishedSet.IsMinimalPresentation &&
                   TryGetSectorSet(sectorId, out var exact) &&
                   EstablishedSet.SectorId == sectorId &&
                   ReferenceEquals(EstablishedSet, exact) &&
                   ReferenceEquals(RenderSettings.skybox, exact.Skybox) &&
                   (!requireSectorObjects || exact.Objects?.SectorId == sectorId);
        }

        /// <summary>Whether the exact sector sky and its catalog are installed.</summary>
        public bool IsSectorViewApplied(int sectorId)
        {
            return EstablishedSet != null &&
                   TryGetSectorSet(sectorId, out var exact) &&
                   EstablishedSet.SectorId == sectorId &&
                   ReferenceEquals(EstablishedSet, exact) &&
                   ReferenceEquals(RenderSettings.skybox, exact.Skybox) &&
                   (!requireSectorObjects || exact.Objects?.SectorId == sectorId);
        }

        /// <summary>
        /// Записать в журнал, каким небом рисуется сектор. Журнал дедуплицирует по месту,
        /// сектору и материалу, чтобы цикл не стал шумом.
        /// </summary>
        public void ReportSkyIdentity(int sectorId, Material skybox, string where)
        {
            // Sectors without an identity key are not logged.
            if (SectorSkyIdentity.SectorKey(sectorId).Length == 0) return;
            if (!reportedSkyIdentity.TryGetValue(where, out var bySector))
                reportedSkyIdentity[where] = bySector =
                    new Dictionary<int, Material>();
            // Each (where, sector) pair logs again only when the material reference changes.
            if (bySector.TryGetValue(sectorId, out var previous) &&
                ReferenceEquals(previous, skybox)) return;
            bySector[sectorId] = skybox;
            // Preview materials are logged by their cube texture; the generated-sky check below
            // does not apply to them.
            if ((nativePreviewEnabled || webGlPreviewEnabled) && skybox != null &&
                skybox.HasProperty("_NativeCube"))
            {
                var nativeCube = skybox.GetTexture("_NativeCube");
                Debug.Log($"[SectorSky] {where}, сектор {sectorId}: native material " +
                    $"'{skybox.name}' id={skybox.GetInstanceID()} cube='{(nativeCube != null ? nativeCube.name : "<нет текстуры>")}' " +
                    $"id={(nativeCube != null ? nativeCube.GetInstanceID() : 0)}", this);
                return;
            }
            var texture = SectorSkyIdentity.TextureOf(skybox);
            string textureName = texture == null ? string.Empty : texture.name;
            string message = SectorSkyIdentity.Describe(sectorId, where, textureName);
            // A texture that is not the generated sky of this sector is logged as a warning.
            if (SectorSkyIdentity.IsGeneratedSkyOf(sectorId, textureName)) Debug.Log(message, this);
            else Debug.LogWarning(message, this);
        }

        // ---- Жизненный цикл: трансляция событий во владельца доставки ----

        private SkyStreamingConfig ResolveStreamingConfig()
        {
            // The assigned asset wins; otherwise one default config is created on first use and
            // owned until OnDestroy.
            if (streamingConfig != null) return streamingConfig;
            if (ownedStreamingConfig == null)
                ownedStreamingConfig = SkyStreamingConfig.CreateDefault();
            return ownedStreamingConfig;
        }

        /// <summary>
        /// A delivery is created at most once, only without previews, with a table assigned and in
        /// the WebGL player. The objects reader is passed only when objects are required.
        /// </summary>
        private void EnsureDelivery()
        {
            if (webGlPreviewEnabled || nativePreviewEnabled) return;
            if (delivery != null || deliveryTable == null) return;
            // Доставка бандлов небес заводится только в WebGL-плеере.
            if (Application.platform != RuntimePlatform.WebGLPlayer) return;
            var sourceConfig = ResolveStreamingConfig();
            var loader = new UnityWebRequestSkyBundleLoader(Application.streamingAssetsPath);
            AttachDelivery(new SectorSkyDelivery(
                deliveryTable, loader, sourceConfig,
                requireSectorObjects ? ObjectsReader : null));
        }

        /// <summary>
        /// Moves the SkyReady subscription to the new delivery. The path observer is created once
        /// and reattached, and InUseProbe stops the delivery from unloading a material still on
        /// screen or held as latch source.
        /// </summary>
        private void AttachDelivery(SectorSkyDelivery value)
        {
            if (delivery != null) delivery.SkyReady -= OnDeliveredSkyReady;
            delivery = value;
            if (delivery == null) return;
            if (skyPathObserver == null)
                skyPathObserver = new PlayerPathSkyObserver(PlayerPathJournal.Shared);
            skyPathObserver.Attach(delivery);
            delivery.InUseProbe = IsMaterialOnScreen;
            delivery.SkyReady += OnDeliveredSkyReady;
        }

        /// <summary>
        /// The latch source counts as on screen because RestoreLatchedSkybox may put it back.
        /// </summary>
        private bool IsMaterialOnScreen(Material material)
        {
            return ReferenceEquals(RenderSettings.skybox, material) ||
                   ReferenceEquals(latchedSourceSkybox, material);
        }

        /// <summary>
        /// Every delivered sector raises SectorSkyReady; only the awaited one installs a sky. The
        /// transition mode is the awaited one while the hold is active, and Seamless after the hold
        /// timed out, because the fallback already cut hard.
        /// </summary>
        private void OnDeliveredSkyReady(int sectorId)
        {
            SectorSkyReady?.Invoke(sectorId);
            if (awaitingSectorId != sectorId) return;

            bool wasHeld = IsEntryHoldActive;
            var mode = wasHeld ? awaitingMode : SectorTransitionMode.Seamless;
            // The wait is cleared before installing so that reentrant calls do not see a stale
            // hold.
            ClearEntryWait();

            if (TryGetSkybox(sectorId, out var skybox) && skybox != null)
            {
                ReportSkyIdentity(sectorId, skybox, "вход в сектор");
                ApplyEstablishedSkybox(sectorId, skybox, mode);
            }
            if (wasHeld) EntryHoldEnded?.Invoke();
        }

        private void BeginEntryWait(int sectorId, SectorTransitionMode mode)
        {
            holdSectorId = sectorId;
            awaitingSectorId = sectorId;
            awaitingMode = mode;
            // Without a delivery the timeout is 0, so the next tick ends the hold and installs the
            // fallback sky.
            holdRemainingSec = delivery != null ? delivery.EntryWaitTimeoutSec : 0f;
        }

        private void ClearEntryWait()
        {
            holdSectorId = 0;
            awaitingSectorId = 0;
        }

        /// <summary>
        /// Example: a 5 s timeout ticked at 0.016 s per frame ends the hold on the 313th tick,
        /// since 5 / 0.016 = 312.5.
        /// </summary>
        private void TickSkyDelivery(float deltaSec)
        {
            delivery?.Tick(deltaSec);
            AdvanceEarlyScan(deltaSec);
            if (holdSectorId == 0) return;
            holdRemainingSec -= deltaSec;
            if (holdRemainingSec > 0f) return;
            holdSectorId = 0;
            // The fallback sky is installed before EntryHoldEnded so listeners see a sky.
            ApplyFallbackSky();
            EntryHoldEnded?.Invoke();
        }

        /// <summary>
        /// Окно раннего поиска соседей сектора: как только ворота сектора известны,
        /// их небеса запрашиваются заранее.
        /// </summary>
        private void BeginEarlyScan(int sectorId)
        {
            // Any running scan is cancelled; a window of 0 or less disables scanning.
            earlyScanSectorId = 0;
            if (delivery == null || delivery.EarlyLoadScanWindowSec <= 0f) return;
            earlyScanSectorId = sectorId;
            earlyScanRemainingSec = delivery.EarlyLoadScanWindowSec;
        }

        /// <summary>
        /// Prefetches the scan sector's neighbours as soon as they are known and then stops. If
        /// they stay unknown, the window counts down and the scan is dropped.
        /// </summary>
        private void AdvanceEarlyScan(float deltaSec)
        {
            if (earlyScanSectorId == 0 || delivery == null) return;
            var neighbors = ResolveNeighbors(earlyScanSectorId);
            // An empty list is not null, so it also ends the scan with an empty prefetch.
            if (neighbors != null)
            {
                delivery.RequestPrefetch(neighbors);
                earlyScanSectorId = 0;
                return;
            }
            earlyScanRemainingSec -= deltaSec;
            if (earlyScanRemainingSec <= 0f) earlyScanSectorId = 0;
        }

        /// <summary>
        /// The test provider wins. Otherwise neighbours are known only when the render store's
        /// current sector and gate set both belong to this sector; until then null.
        /// </summary>
        private IReadOnlyList<int> ResolveNeighbors(int sectorId)
        {
            if (neighborProvider != null) return neighborProvider(sectorId);

            var store = networkBootstrap != null ? networkBootstrap.RenderStore : null;
            if (store == null || store.CurrentSectorId != sectorId ||
                store.JumpGateSetSectorId != sectorId)
                return null;

            // Example: from sector 1 with gates to 2, 3, 2 and 0, the result is [2, 3]; zero, self
            // and duplicate destinations are skipped.
            var sectors = new List<int>();
            foreach (var gate in store.PeekJumpGates())
            {
                int destination = gate.DestinationSectorId;
                if (destination == 0 || destination == sectorId ||
                    sectors.Contains(destination))
                    continue;
                sectors.Add(destination);
            }
            return sectors;
        }

        /// <summary>
        /// Резервное небо: небо входа не дождались — ставится небо сектора
        /// <see cref="FallbackSectorId"/> из карты.
        /// </summary>
        private void ApplyFallbackSky()
        {
            // With a preview on, the fallback is whatever the V7 presentation chooses rather than
            // the map's sector 1.
            if (webGlPreviewEnabled || nativePreviewEnabled)
            {
                EnsureV7WorldPresentation();
                return;
            }
            if (skyboxMap == null || !skyboxMap.TryGet(FallbackSectorId, out var skybox)
                || skybox == null)
            {
                Debug.LogWarning("[SectorSkyboxController] небо входа не готово, а неба Перекрёстка в " +
                                 "SectorSkyboxMap нет — оставляю текущее.", this);
                return;
            }
            ApplyEstablishedSkybox(FallbackSectorId, skybox, SectorTransitionMode.HardCut);
        }

        /// <summary>
        /// Entry-timeout sky under V7: the confirmed full sky of the active sector if available,
        /// else a retained client sky, else the minimal sky. An aborted entry overrides a latch and
        /// ignores full sets.
        /// </summary>
        private void ApplyV7EntryTimeoutPresentation()
        {
            if (!webGlPreviewEnabled && !nativePreviewEnabled) return;
            var mode = SkyRecipeStoreHost.Current;
            bool aborted = mode != null &&
                mode.IsInitialWorldEntryAborted(networkBootstrap);
            // A latch source is owned by the gate transition; do not swap it.
            if (!aborted && hasLatchSource) return;
            int active = networkBootstrap?.RenderStore?.CurrentSectorId ?? 0;
            if (!aborted && active > 0 && mode != null &&
                mode.Store.Resolve(active).State == SkyV7RecipeState.Confirmed &&
                TryGetSectorSet(active, out var full) && !full.IsMinimalPresentation)
            {
                // A full sky that is already applied is left as is.
                if (!IsSectorPresentationApplied(active))
                    ApplyEstablishedSkybox(
                        active, full.Skybox, SectorTransitionMode.HardCut, full);
                return;
            }
            // Never replace a still-available sky of the active sector with the
            // minimal one.
            if (!RetainClientSkyPresentation(active)) ApplyMinimalSkyPresentation(active);
        }

        /// <summary>
        /// Tries a per-sector minimal set first. Otherwise it uses the shared minimal sky, whose
        /// catalog may be empty (sector 0 or no data) with saturation 1. It is rebuilt only when
        /// the sector, context generation or catalog array changes.
        /// </summary>
        private void ApplyMinimalSkyPresentation(int sectorId)
        {
            if (TryGetMinimalSectorSet(sectorId, out var minimal))
            {
                // Already displayed and installed sets only rebind the world sky instead of
                // rerunning the established path.
                if (!ReferenceEquals(displayedSet, minimal) ||
                    !ReferenceEquals(RenderSettings.skybox, minimal.Skybox))
                    ApplyEstablishedSkybox(sectorId, minimal.Skybox,
                        SectorTransitionMode.HardCut, minimal);
                else SetWorldSkybox(minimal.Skybox);
                return;
            }
            var mode = SkyRecipeStoreHost.Current;
            // Array.Empty returns one shared instance, so an empty catalog keeps the same
            // reference from frame to frame and does not trigger a rebuild.
            float[] catalog = Array.Empty<float>();
            float saturation = 1f;
            if (sectorId > 0 && mode != null &&
                mode.TryReadScreenStarData(sectorId, out var sectorCatalog))
            {
                catalog = sectorCatalog;
                mode.TryReadNativeSaturation(sectorId, out saturation);
            }
            int generation = mode != null ? mode.Store.ContextGeneration : -1;
            minimalSky ??= new SkyV7MinimalSky();
            bool recreateSet = minimalSet == null ||
                minimalSet.SectorId != sectorId ||
                minimalContextGeneration != generation ||
                !ReferenceEquals(minimalCatalog, catalog);
            if (recreateSet)
            {
                minimalSky.SetCatalog(catalog, saturation);
                SectorObjects objects = null;
                if (sectorId > 0)
                    TryReadCatalogObjects(sectorId, out objects);
                minimalSet = new SectorSkySet(sectorId, minimalSky.Skybox,
                    objects, null, minimalSky.ScreenStars,
                    true, ReadDoppler(sectorId, objects));
                minimalCatalog = catalog;
                minimalContextGeneration = generation;
            }
            // The hot default path must not re-apply an identical sky every frame.
            if (!recreateSet && ReferenceEquals(displayedSet, minimalSet) &&
                ReferenceEquals(RenderSettings.skybox, minimalSky.Skybox))
            {
                SetWorldSkybox(minimalSky.Skybox);
                return;
            }
            // ApplyStar and ApplyPlanet ignore a set without objects, so the rigs are hidden here
            // instead.
            if (minimalSet.Objects == null)
            {
                // Without sector objects the star and planet stay hidden.
                if (starRig != null) starRig.gameObject.SetActive(false);
                if (planetRig != null) planetRig.gameObject.SetActive(false);
            }
            ApplyEstablishedSkybox(sectorId, minimalSet.Skybox,
                SectorTransitionMode.HardCut, minimalSet);
        }

        /// <summary>
        /// Detaches cameras, latch, world sky, displayed and established sets from every minimal
        /// material before disposing all per-sector and shared minimal skies.
        /// </summary>
        private void ReleaseMinimalSky()
        {
            DetachV7CameraOverrides(IsMinimalSkyMaterial);
            if (IsMinimalSkyMaterial(latchedSourceSkybox)) ClearV7LatchSource();
            if (IsMinimalSkyMaterial(RenderSettings.skybox)) RenderSettings.skybox = null;
            if (displayedSet?.IsMinimalPresentation ?? false) displayedSet = null;
            if (establishedSet?.IsMinimalPresentation ?? false) establishedSet = null;
            foreach (var cached in minimalSectorViews.Values) cached.Sky.Dispose();
            minimalSectorViews.Clear();
            minimalSky?.Dispose();
            minimalSky = null;
            minimalSet = null;
            minimalCatalog = null;
            // -1 never equals a context generation, so the next shared minimal set is always
            // rebuilt.
            minimalContextGeneration = -1;
        }

        // ---- Подписка (KISS-ADR-0001) ----

        private void OnEnable()
        {
            // Removing before adding keeps one subscription per event even when OnEnable runs
            // again, for example through Internal_WireForTests.
            plainSkyHintProvider ??= () => PlainSkyHint;
            ALRALOR.UI.Menu.MenuRootPresenter.RegisterPlainSkyHintSource(plainSkyHintProvider);
            SkyRecipeStoreHost.PlainSkyCauseChanged -= OnPlainSkyCauseChanged;
            SkyRecipeStoreHost.PlainSkyCauseChanged += OnPlainSkyCauseChanged;
            UnityEngine.SceneManagement.SceneManager.activeSceneChanged -=
                OnActiveSkySceneChanged;
            UnityEngine.SceneManagement.SceneManager.activeSceneChanged +=
                OnActiveSkySceneChanged;
            RenderPipelineManager.beginCameraRendering -= OnV7CameraRendering;
            RenderPipelineManager.beginCameraRendering += OnV7CameraRendering;
            // Previews are initialized before EnsureDelivery, which then skips creating a delivery
            // when a preview is on.
            InitializeWebGlPreview();
            InitializeNativePreview();
            if (webGlPreviewEnabled || nativePreviewEnabled)
                EnsureV7WorldPresentation();
            EnsureDelivery();
            // Network events are wired once; a later call with a bootstrap already wired only
            // refreshes the local subscriptions and previews.
            if (wired || networkBootstrap == null)
            {
                return;
            }
            networkBootstrap.SectorEstablished += OnSectorEstablished;
            networkBootstrap.SectorMigrationModeDecided += OnMigrationModeDecided;
            networkBootstrap.SessionReset += OnSessionReset;
            // The provider is cached so the same delegate can be unregistered in OnDisable.
            worldEntryHoldProvider ??= IsWorldEntryHeld;
            networkBootstrap.RegisterWorldEntryHoldProvider(worldEntryHoldProvider);
            wired = true;
        }

        private void OnDisable()
        {
            if (plainSkyHintProvider != null)
                ALRALOR.UI.Menu.MenuRootPresenter.UnregisterPlainSkyHintSource(plainSkyHintProvider);
            SkyRecipeStoreHost.PlainSkyCauseChanged -= OnPlainSkyCauseChanged;
            UnityEngine.SceneManagement.SceneManager.activeSceneChanged -=
                OnActiveSkySceneChanged;
            RenderPipelineManager.beginCameraRendering -= OnV7CameraRendering;
            // Previews stop before the minimal sky is released, so their release can still fall
            // back to the minimal sky, which is then disposed.
            StopWebGlPreview();
            StopNativePreview();
            ReleaseMinimalSky();
            // Network events are removed only if they were wired.
            if (!wired || networkBootstrap == null)
            {
                return;
            }
            networkBootstrap.SectorEstablished -= OnSectorEstablished;
            networkBootstrap.SectorMigrationModeDecided -= OnMigrationModeDecided;
            networkBootstrap.SessionReset -= OnSessionReset;
            networkBootstrap.UnregisterWorldEntryHoldProvider(worldEntryHoldProvider);
            wired = false;
        }

        private void OnDestroy()
        {
            OnDisable();
            // The delivery is released only here, not in OnDisable, so a disable and re-enable
            // keeps loaded skies.
            delivery?.ReleaseAll();
            if (ownedStreamingConfig != null)
            {
                if (Application.isPlaying) Destroy(ownedStreamingConfig);
                else DestroyImmediate(ownedStreamingConfig);
                ownedStreamingConfig = null;
            }
        }

        // ---- События ----

        private void OnMigrationModeDecided(SectorTransitionMode mode)
        {
            // Stored until the next SectorEstablished, which consumes it once.
            pendingTransitionMode = mode;
        }

        /// <summary>
        /// Ends a session: flushes the trial log, drops a pending transition mode, rolls back a
        /// latch and clears the entry wait and first-sector timer. It then resets delivery, minimal
        /// skies and plain-sky admission, re-installs a V7 sky and re-evaluates the entry hold for
        /// the next session.
        /// </summary>
        private void OnSessionReset()
        {
            nativePreviewSession?.Flush();
            pendingTransitionMode = SectorTransitionMode.HardCut;
            // Release this session's sky state immediately; the next session
            // starts from a clean entry wait.
            RestoreLatchedSkybox();
            bool holdWasActive = IsEntryHoldActive;
            ClearEntryWait();
            sectorEstablishedThisSession = false;
            firstSectorWaitStartedAt = -1f;
            earlyScanSectorId = 0;
            delivery?.ResetForSession();
            ReleaseMinimalSky();
            plainAdmission = default;
            if ((webGlPreviewEnabled || nativePreviewEnabled) &&
                !RetainClientSkyPresentation())
                ApplyMinimalSkyPresentation(
                    networkBootstrap?.RenderStore?.CurrentSectorId ?? 0);
            // Re-evaluating the hold now starts timing the next entry without waiting for the next
            // Update.
            if (webGlPreviewEnabled || nativePreviewEnabled) IsWorldEntryHeld();
            // Listeners hear the end of a hold that the reset cut short.
            if (holdWasActive) EntryHoldEnded?.Invoke();
        }

        /// <summary>
        /// Order: delivery tick, which may end a hold and install a fallback; WebGL and native
        /// previews; the V7 entry hold; and finally the deferred GI refresh.
        /// </summary>
        private void Update()
        {
            TickSkyDelivery(Time.unscaledDeltaTime);
            TickWebGlPreview();
            TickNativePreview();
            // Re-check the entry hold every frame so a sky that appears late
            // is picked up.
            if (webGlPreviewEnabled || nativePreviewEnabled)
            {
                IsWorldEntryHeld();
            }
            // Deferred environment synchronisation runs here, a few frames after
            // the sky change was scheduled.
            if (deferredGiUpdate.Tick()) DynamicGI.UpdateEnvironment();
        }

        /// <summary>
        /// Показать небо сектора назначения ещё до подтверждения перехода сервером
        /// (ранний своп латча). Не ставит сектор «установленным», как
        /// <see cref="OnSectorEstablished"/>: меняются только небо, светило и планета.
        /// Небо источника возвращает <see cref="RestoreLatchedSkybox"/>.
        /// </summary>
        public bool TryApplyLatchedSkybox(int destSectorId)
        {
            if (!TryGetSkybox(destSectorId, out var skybox) || skybox == null) return false;

            if (!hasLatchSource)
            {
                latchedSourceSkybox = RenderSettings.skybox;
                latchedSourceDisplayedSet = displayedSet;
                latchedSourceSectorId = displayedSet?.SectorId
                    ?? networkBootstrap?.RenderStore?.CurrentSectorId ?? 0;
                latchedSourceContextGeneration = V7PresentationGeneration;
                hasLatchSource = true;
            }
            SetWorldSkybox(skybox);
            // Табличное небо назначения — с объектами, если они есть в таблице.
            displayedSet = TryGetSectorSet(destSectorId, out var set) &&
                                   ReferenceEquals(set.Skybox, skybox)
                ? set
                : null;
            SkyV7ScreenStars.BindForSkybox(Camera.main, skybox);

            if (starRig != null || planetRig != null)
            {
                if (TryGetSectorSet(destSectorId, out var destinationSet) &&
                    destinationSet.Objects != null)
                {
                    // Rig parameters are captured once per latch, and only when the destination
                    // set has objects to apply.
                    if (!hasLatchedStar)
                    {
                        if (starRig != null) latchedSourceStar = starRig.Parameters;
                        if (planetRig != null)
                        {
                            latchedSourcePlanet = planetRig.Parameters;
                            latchedSourcePlanetShown = planetRig.gameObject.activeSelf;
                        }
                        hasLatchedStar = true;
                    }
                    ApplyStar(destinationSet);
                    ApplyPlanet(destinationSet);
                }
            }
            // Синхронизация окружения откладывается на несколько кадров.
            deferredGiUpdate.Schedule(SeamlessGiDelayFrames);
            return true;
        }

        /// <summary>Вернуть небо источника. Безопасно вызывать, если своп не делался.</summary>
        public void RestoreLatchedSkybox()
        {
            if (!hasLatchSource) return;
            // Under V7 a source that is no longer retained cannot be restored; the minimal sky for
            // the current sector is installed instead. The latched sector is used when there is no
            // current sector and the context generation is unchanged.
            if (V7PresentationEnabled && !CanRestoreV7Source())
            {
                int sector = networkBootstrap?.RenderStore?.CurrentSectorId ?? 0;
                if (sector <= 0 && latchedSourceContextGeneration == V7PresentationGeneration)
                    sector = latchedSourceSectorId;
                ClearV7LatchSource();
                ApplyMinimalSkyPresentation(sector);
                return;
            }
            // The restored material is whatever was in RenderSettings at the first swap, possibly
            // null.
            SetWorldSkybox(latchedSourceSkybox);
            displayedSet = latchedSourceDisplayedSet;
            SkyV7ScreenStars.BindForSkybox(Camera.main, RenderSettings.skybox);
            latchedSourceDisplayedSet = null;
            hasLatchSource = false;
            latchedSourceSkybox = null;

            if (hasLatchedStar)
            {
                if (starRig != null) starRig.Configure(latchedSourceStar);
                if (planetRig != null) ShowPlanet(latchedSourcePlanetShown, latchedSourcePlanet);
                hasLatchedStar = false;
            }
            deferredGiUpdate.Schedule(SeamlessGiDelayFrames);
        }

        /// <summary>
        /// Handles a server-confirmed sector: takes the pending transition mode and marks the
        /// session established. Under V7 it installs the full set or a retained or minimal sky.
        /// Otherwise it asks the delivery (possibly starting an entry wait) and then the map,
        /// rolling back a latch when the map has no sky.
        /// </summary>
        private void OnSectorEstablished(int newSectorId)
        {
            RecordNativePreviewSector(newSectorId);
            var mode = pendingTransitionMode;
            // The mode is reset at once so a later confirmation without its own migration event
            // cuts hard.
            pendingTransitionMode = SectorTransitionMode.HardCut;
            ClearEntryWait();
            sectorEstablishedThisSession = true;

            if (V7PresentationEnabled)
            {
                // A minimal set found here is not installed directly; a retained client sky of
                // this sector is preferred over it.
                if (TryGetSectorSet(newSectorId, out var set) &&
                    !set.IsMinimalPresentation)
                    ApplyEstablishedSkybox(newSectorId, set.Skybox, mode, set);
                else if (!RetainClientSkyPresentation(newSectorId))
                {
                    ClearV7LatchSource();
                    ApplyMinimalSkyPresentation(newSectorId);
                }
                return;
            }
            if (delivery != null)
            {
                delivery.SetCurrentSector(newSectorId);
                BeginEarlyScan(newSectorId);
                // Небо сектора назначения ещё не доставлено — вход ждёт бандл.
                if (delivery.IsDelivered(newSectorId) && !IsSkyReady(newSectorId))
                {
                    BeginEntryWait(newSectorId, mode);
                    return;
                }
            }

            if (skyboxMap == null)
            {
                RestoreLatchedSkybox();
                return;
            }
            if (!TryGetSkybox(newSectorId, out var skybox))
            {
                // Неизвестный сектор: небо назначения не ставим, а активный латч
                // откатываем к небу источника.
                if (hasLatchSource)
                {
                    Debug.LogWarning($"[SectorSkyboxController] сектор {newSectorId} не в SectorSkyboxMap, а " +
                                     "ранний своп латча активен — восстанавливаю небо источника " +
                                     "(предсказанное небо не оставляем).", this);
                    RestoreLatchedSkybox();
                }
                return;
            }
            if (skybox == null)
            {
                Debug.LogWarning($"[SectorSkyboxController] для сектора {newSectorId} в SectorSkyboxMap не " +
                                 "задан материал скайбокса — " +
                                 (hasLatchSource ? "восстанавливаю небо источника латча." : "оставляю текущий."), this);
                RestoreLatchedSkybox();
                return;
            }
            ReportSkyIdentity(newSectorId, skybox, "вход в сектор");
            ApplyEstablishedSkybox(newSectorId, skybox, mode);
        }

        /// <summary>
        /// Commits a sky: installs the material, discards latch state without restoring it, and
        /// publishes the matching set with its star and planet. The environment GI is refreshed
        /// only when the material actually changed.
        /// </summary>
        private void ApplyEstablishedSkybox(int skySectorId, Material skybox, SectorTransitionMode transitionMode,
            SectorSkySet presentationSet = null)
        {
            bool materialUnchanged = ReferenceEquals(RenderSettings.skybox, skybox);
            SetWorldSkybox(skybox);
            hasLatchSource = false;
            latchedSourceSkybox = null;
            latchedSourceDisplayedSet = null;
            hasLatchedStar = false;

            // Табличный набор — если таблица знает это небо.
            displayedSet = null;
            if (presentationSet != null || TryGetSectorSet(skySectorId, out presentationSet))
            {
                if (ReferenceEquals(presentationSet.Skybox, skybox))
                {
                    establishedSet = presentationSet;
                    displayedSet = presentationSet;
                    ApplyStar(presentationSet);
                    ApplyPlanet(presentationSet);
                    EstablishedSetApplied?.Invoke(presentationSet);
                    // The host is told only about full skies shown under a preview.
                    if (!presentationSet.IsMinimalPresentation &&
                         (nativePreviewEnabled || webGlPreviewEnabled))
                        SkyRecipeStoreHost.Current?.RecordFullSkyShown();
                }
            }
            SkyV7ScreenStars.BindForSkybox(Camera.main, RenderSettings.skybox);

            if (!materialUnchanged)
            {
                // On arrival the environment update is deferred by a few frames;
                // otherwise it runs immediately.
                if (transitionMode == SectorTransitionMode.Seamless)
                    deferredGiUpdate.Schedule(SeamlessGiDelayFrames);
                else
                {
                    deferredGiUpdate.Cancel();
                    DynamicGI.UpdateEnvironment();
                }
            }
        }

        /// <summary>Редакторский вход без сети: те же шаги, что при подтверждении сервера.</summary>
        public bool EstablishForEditor(int sectorId)
        {
            OnSectorEstablished(sectorId);
            // True only when a set for this sector ended up displayed.
            return displayedSet != null && displayedSet.SectorId == sectorId;
        }

        // ---- Контрольные входы для редакторских тестов (не для игровой логики) ----

        internal void Internal_OnMigrationModeDecidedForTests(SectorTransitionMode mode)
        {
            // The following members forward to private handlers or expose private state, so tests
            // can drive events, ticks, clocks and injected map, reader, rig and delivery values.
            OnMigrationModeDecided(mode);
        }

        internal void Internal_OnSessionResetForTests()
        {
            OnSessionReset();
        }

        internal void Internal_OnSectorEstablishedForTests(int newSectorId)
        {
            OnSectorEstablished(newSectorId);
        }

        internal void Internal_UpdateForTests()
        {
            Update();
        }

        internal SectorTransitionMode Internal_PendingModeForTests => pendingTransitionMode;

        internal bool Internal_GiUpdatePendingForTests => deferredGiUpdate.IsPending;
        internal void Internal_SetMapForTests(SectorSkyboxMap map)
        {
            // Replacing the map drops cached map sets and the once-per-sector warning memory.
            skyboxMap = map;
            mapSets.Clear();
            reportedObjectsFailures.Clear();
            reportedBraraRoFailures.Clear();
        }
        internal void Internal_SetSectorObjectsForTests(bool require, ISectorObjectsReader reader, CelestialStarRig rig)
        {
            requireSectorObjects = require;
            objectsReaderOverride = reader;
            starRig = rig;
            mapSets.Clear();
            reportedObjectsFailures.Clear();
        }
        internal void Internal_SetPlanetRigForTests(CelestialPlanetRig rig) => planetRig = rig;
        internal bool Internal_HasLatchedStarForTests => hasLatchedStar;
        internal void Internal_SetDeliveryForTests(SectorSkyDelivery value) => AttachDelivery(value);
        internal void Internal_SetNeighborProviderForTests(Func<int, IReadOnlyList<int>> provider) =>
            neighborProvider = provider;
        internal void Internal_TickSkyDeliveryForTests(float deltaSec) => TickSkyDelivery(deltaSec);
        internal SectorSkyDeliveryTable Internal_DeliveryTable => deliveryTable;
        internal SkyStreamingConfig Internal_StreamingConfig => streamingConfig;
        internal void Internal_SetEntryClockForTests(Func<float> clock) => entryClock = clock;
        internal bool Internal_HasLatchSourceForTests => hasLatchSource;

        /// <summary>Проводка на боевом объекте сцены для сценариев обхода (UI-тест И5).</summary>
        internal void Internal_WireForTests(NetworkBootstrap nb)
        {
            networkBootstrap = nb;
            // Runs the full OnEnable so the bootstrap's events are wired exactly as at runtime.
            OnEnable();
        }

        /// <summary>
        /// Indexed by the native access's cell index. It starts with 2 slots and grows to the
        /// access's capacity in BindNativePreviewAccess.
        /// </summary>
        private NativeSectorView[] nativeSectorViews = new NativeSectorView[2];
        /// <summary>
        /// Saturation recorded per sector by TryApplyNativeSkybox; cleared on release.
        /// </summary>
        private readonly Dictionary<int, float> nativeSaturations = new Dictionary<int, float>();
        /// <summary>
        /// -1 never equals an entry generation, so the first tick always resets the
        /// displayed-sector marker.
        /// </summary>
        private int nativeObservedEntryGeneration = -1;
        private string nativeProgressLine = "";
        /// <summary>
        /// Fixed 4 slots indexed by WebGL cell index; cells with a larger index never get a view.
        /// </summary>
        private readonly WebGlSectorView[] webGlSectorViews = new WebGlSectorView[4];
        private readonly Dictionary<int, float> webGlSaturations = new Dictionary<int, float>();

        /// <summary>
        /// A native view owns its material and screen stars through Set, and holds the pin that
        /// keeps Cell's resource alive until disposed.
        /// </summary>
        private sealed class NativeSectorView
        {
            internal SkyV7ReadyCell<SkyPreparedKey, RenderTexture> Cell;
            internal SectorSkySet Set;
            internal IDisposable Pin;
        }

        // ---- Данные ----

        [Tooltip("Таблица sectorId → скайбокс-материал (И2: Перекрёсток=1, Северный=2).")]
        [SerializeField] private SectorSkyboxMap skyboxMap = new SectorSkyboxMap();
        /// <summary>
        /// -1 means the first-sector wait has not started; IsV6WorldEntryHeld sets it on first use.
        /// </summary>
        private float firstSectorWaitStartedAt = -1f;
        /// <summary>
        /// Unscaled time, so pausing game time does not stop entry timeouts; tests may replace it.
        /// </summary>
        private Func<float> entryClock = () => Time.unscaledTime;

        /// <summary>
        /// Same ownership as NativeSectorView, for a WebGL cell whose textures include the
        /// background cube and an optional attenuation lookup.
        /// </summary>
        private sealed class WebGlSectorView
        {
            internal SkyV7ReadyCell<SkyPreparedKey, SkyV7WebGlCellTextures> Cell;
            internal SectorSkySet Set;
            internal IDisposable Pin;
        }

        /// <summary>
        /// -1 never matches an entry generation, so a newly seen host always starts timing.
        /// </summary>
        private int initialV7Generation = -1;
        private float initialV7StartedAt = -1f;
        /// <summary>
        /// A per-sector minimal sky with the catalog array and context generation it was built
        /// from, which IsRetainedV7Presentation and reuse compare by reference and value.
        /// </summary>
        private sealed class MinimalSectorView
        {
            internal SkyV7MinimalSky Sky;
            internal SectorSkySet Set;
            internal float[] Catalog;
            internal int Generation;
            /// <summary>Полный набор, которым заменено это минимальное небо.</summary>
            internal SectorSkySet PromotedTo;
        }
        /// <summary>
        /// Context generation the shared minimal set was built under; -1 forces the next rebuild.
        /// </summary>
        private int minimalContextGeneration = -1;
        private readonly Dictionary<int, MinimalSectorView> minimalSectorViews = new Dictionary<int, MinimalSectorView>();

        /// <summary>
        /// На сколько кадров откладывается синхронизация окружения (DynamicGI.UpdateEnvironment)
        /// после смены неба.
        /// </summary>
        public const int SeamlessGiDelayFrames = 2;

        /// <summary>
        /// Counts frames for the seamless GI refresh; Update fires it and HardCut cancels it.
        /// </summary>
        private readonly FrameDelayedTrigger deferredGiUpdate = new FrameDelayedTrigger();
        /// <summary>
        /// Generation at the first latch swap; RestoreLatchedSkybox uses the latched sector only
        /// while it still matches.
        /// </summary>
        private int latchedSourceContextGeneration = -1;

        // ---- Состояние ----

        private readonly Dictionary<int, SectorSkySet> mapSets = new Dictionary<int, SectorSkySet>();
        /// <summary>
        /// Sectors already warned about for unreadable objects or for an unreadable declared sky at
        /// speed, so each warning appears once per sector.
        /// </summary>
        private readonly HashSet<int> reportedObjectsFailures = new HashSet<int>();
        private readonly HashSet<int> reportedBraraRoFailures = new HashSet<int>();
        /// <summary>
        /// Per call site (ordinal key), the last material logged for each sector, used by
        /// ReportSkyIdentity to skip repeats.
        /// </summary>
        private readonly Dictionary<string, Dictionary<int, Material>>
            reportedSkyIdentity = new Dictionary<string, Dictionary<int, Material>>(
                StringComparer.Ordinal);
    }
}
