/*
 * Presents the F3 ring and the other solar-wind annuli of whichever prepared environment the
 * network transport currently has active. Each LateUpdate follows the bootstrap's transport,
 * rechecks which environment counts as active, and passes the interpolated frame to Present.
 * Present finds the ring's field index once per environment, builds a PlasmaRiverVisualRenderer
 * child on first use and feeds it afterwards, and builds or feeds one SolarWindVisualRenderer per
 * other annulus. Transport events and the bootstrap's session reset funnel into SynchronizeContext
 * or OnClosed, and any environment change goes through Release, which tears every visual down. The
 * camera's depth option is forced on while the ring renderer exists and restored when it goes.
 */
using System;
using System.Collections.Generic;
using ALRALOR.Game.SkyV7;
using ALRALOR.Network;
using ALRALOR.Shared;
using ALRALOR.Shared.Fields;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Proto;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
namespace ALRALOR.Game.Fields
{
    /// <summary>
    /// Binds the committed empty-core F3 ring to the generic renderer. The
    /// prepared environment is the only source of simulation data.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(200)]
    public sealed class F3RingPresentation : MonoBehaviour
    {
        [SerializeField] NetworkBootstrap networkBootstrap;
        [SerializeField] F3RingVisualAssets assets;
        [SerializeField] Camera flightCamera;
        [SerializeField] bool fullQuality = true;
        /// <summary>
        /// Camera data whose depth option AcquireDepth forced on, and the option it had before;
        /// ReleaseRenderer restores it and clears depthCamera.
        /// </summary>
        UniversalAdditionalCameraData depthCamera;
        CameraOverrideOption previousDepth;
        WebSocketTransport transport;
        /// <summary>
        /// Environment currently presented; null when the connection is closed, the transport is
        /// not ready, or its environment is a preview.
        /// </summary>
        PreparedEnvironment active;
        /// <summary>
        /// Environment whose visual binding threw; Present skips it until SynchronizeContext picks
        /// another environment or a rebind or close clears it.
        /// </summary>
        PreparedEnvironment failed;
        PlasmaRiverVisualRenderer renderer;
        /// <summary>
        /// -1 means not yet searched; FindRing's -2 (no solar-wind annulus) is kept, so the search
        /// is not repeated every frame.
        /// </summary>
        int fieldIndex = -1;
        // The sector's other solar-wind annuli, drawn by SolarWindVisualRenderer; null = not yet searched.
        List<int> windIndices;
        readonly List<SolarWindVisualRenderer> winds = new List<SolarWindVisualRenderer>();
        SectorSkyboxController sky;
        /// <summary>
        /// Set by OnClosed so SynchronizeContext treats the transport as absent until OnAccepted or
        /// a new Bind clears it.
        /// </summary>
        bool connectionClosed;
        /// <summary>
        /// Bootstrap that currently has OnClosed attached to SessionReset, so the handler is added
        /// once and removed from the right object.
        /// </summary>
        NetworkBootstrap subscribedBootstrap;
        public PlasmaRiverVisualRenderer Renderer => renderer;
        public bool FullQuality
        {
            get => fullQuality;
            set
            {
                if (fullQuality == value) return;
                fullQuality = value;
                // Release sets active to null; the next Present's SynchronizeContext takes the
                // environment back and the visuals are rebuilt at the new quality.
                Release();
            }
        }
        void OnEnable()
        {
            SubscribeSessionReset();
            if (networkBootstrap != null) Bind(networkBootstrap.Transport);
        }
        public void Initialize(NetworkBootstrap owner, F3RingVisualAssets visualAssets,
            Camera camera)
        {
            if (owner == null) throw new ArgumentNullException(nameof(owner));
            if (visualAssets == null) throw new ArgumentNullException(nameof(visualAssets));
            if (camera == null) throw new ArgumentNullException(nameof(camera));
            // Visuals built with the old owner, assets or camera are dropped before the new ones
            // are stored.
            if (networkBootstrap != owner || assets != visualAssets || flightCamera != camera)
                Release();
            UnsubscribeSessionReset();
            networkBootstrap = owner; assets = visualAssets; flightCamera = camera;
            // While inactive only the fields are stored; OnEnable subscribes and binds later.
            if (isActiveAndEnabled) { SubscribeSessionReset(); Bind(owner.Transport); }
        }
        void SubscribeSessionReset()
        {
            if (networkBootstrap == null || subscribedBootstrap == networkBootstrap) return;
            UnsubscribeSessionReset();
            networkBootstrap.SessionReset += OnClosed;
            subscribedBootstrap = networkBootstrap;
        }
        void UnsubscribeSessionReset()
        {
            if (subscribedBootstrap != null) subscribedBootstrap.SessionReset -= OnClosed;
            subscribedBootstrap = null;
        }
        public void Bind(WebSocketTransport owner)
        {
            // Returning on the same transport keeps LateUpdate's per-frame Bind call cheap.
            if (transport == owner) return;
            // Old handlers are detached and visuals dropped before the failure and closed flags
            // are cleared; Bind(null) leaves the component detached and empty.
            Unsubscribe(); Release(); failed = null; connectionClosed = false; transport = owner;
            if (transport == null) return;
            transport.Accepted += OnAccepted;
            transport.FleetControlChanged += OnFleetChanged;
            transport.ContextConfigReceived += OnConfigChanged;
            transport.SectorMigrationReceived += OnMigration;
            transport.Closed += OnClosed;
            transport.DisconnectReceived += OnDisconnect;
        }
        void LateUpdate()
        {
            if (networkBootstrap == null) return;
            // Rebinding every frame picks up a transport the bootstrap has replaced.
            Bind(networkBootstrap.Transport);
            if (networkBootstrap.TryGetEnvironmentPresentationFrame(
                out var environment, out var tick, out var fraction))
                Present(environment, tick, fraction);
            else SynchronizeContext();
        }
        public void Present(PreparedEnvironment candidate, ulong tick, double fraction)
        {
            // Syncing first lets the candidate be compared with the transport's current
            // environment rather than a stale one.
            SynchronizeContext();
            if (!isActiveAndEnabled || active == null || candidate != active || failed == active)
                return;
            // Fraction is the position within one step and must lie in [0, 1).
            if (double.IsNaN(fraction) || fraction < 0 || fraction >= 1)
                throw new ArgumentOutOfRangeException(nameof(fraction));
            if (BraraRoViewContexts.Benchmarking)
                SkyV7DopplerBench.FieldClock(false, active, ref tick, ref fraction);
            SimulationTickRange.RequireWorld(tick);
            // Example: a step of 0.05 s and fraction 0.5 give a time 0.025 s after the tick's own
            // time.
            double time = active.Binding.GetTime(tick) +
                fraction * active.Binding.StepDurationSeconds;
            try
            {
                if (fieldIndex == -1) fieldIndex = FindRing(active, time);
                // Winds are presented even when no ring was found.
                PresentWinds(time);
                if (fieldIndex < 0) return;
                var state = active.Presentation.Sample(fieldIndex, tick, fraction);
                if (renderer == null)
                {
                    // A missing layer throws into the catch below, which marks the environment
                    // failed.
                    int layer = LayerMask.NameToLayer("Landmark");
                    if (layer < 0) throw new InvalidOperationException("Не найден слой Landmark");
                    if (assets == null) assets = F3RingVisualAssets.Load();
                    AcquireDepth();
                    // DontSave keeps the holder out of saved scenes.
                    var holder = new GameObject("F3_ActiveRing") { hideFlags = HideFlags.DontSave };
                    holder.transform.SetParent(transform, false);
                    renderer = holder.AddComponent<PlasmaRiverVisualRenderer>();
                    renderer.Configure(active.Runtime.Dataset, fieldIndex, assets.Body,
                        assets.Eruptions, assets.FireSource, fullQuality, 8127,
                        time, assets.Halo, true,
                        PlasmaRiverVisualProfile.TransportFactorFor("ring-config"),
                        true, state.Edge, true, false, state);
                    RenderLayers.SetRecursively(holder, layer);
                }
                else renderer.Present(time, state);
            }
            catch (Exception error) when (error is ArgumentException || error is InvalidOperationException)
            {
                // Only the ring renderer is removed; the depth option is restored while wind
                // visuals stay.
                failed = active; ReleaseRenderer();
                Debug.LogError(
                    $"[F3RingPresentation] Отказ привязки визуала: {error.Message}", this);
            }
        }
        /// <summary>
        /// Every other solar-wind annulus of the environment gets its own depth-layer visual, lit
        /// by the colour of the sector's star.
        /// </summary>
        void PresentWinds(double time)
        {
            var dataset = active.Runtime.Dataset;
            // The wind list is built once per environment by chaining FindRing from i + 1 until it
            // returns -2. Example: solar-wind annuli at 2, 5 and 7 with fieldIndex 2 give [5, 7];
            // with fieldIndex -2 all three are kept.
            if (windIndices == null)
            {
                windIndices = new List<int>();
                for (int i = FindRing(active, time); i >= 0; i = FindRing(active, time, i + 1))
                    if (i != fieldIndex) windIndices.Add(i);
            }
            if (windIndices.Count == 0) return;
            // The scene search is retried each frame while no skybox controller is found.
            if (sky == null) sky = FindFirstObjectByType<SectorSkyboxController>();
            var objects = sky != null ? sky.DisplayedSet?.Objects : null;
            Color source = objects != null ? objects.Light.KeyColorLinear : Color.white;
            for (int j = 0; j < windIndices.Count; j++)
            {
                // winds runs parallel to windIndices: existing renderers are presented, and
                // missing ones are created in order.
                if (j < winds.Count) { winds[j].Present(time, source); continue; }
                int layer = LayerMask.NameToLayer("Landmark");
                if (layer < 0) throw new InvalidOperationException("Не найден слой Landmark");
                var holder = new GameObject("F3_SolarWind_" + windIndices[j]) { hideFlags = HideFlags.DontSave };
                holder.transform.SetParent(transform, false);
                var wind = holder.AddComponent<SolarWindVisualRenderer>();
                winds.Add(wind);
                wind.Configure(dataset, windIndices[j], Shader.Find("ALRALOR/Fields/SolarWindRiver"),
                    fullQuality ? SolarWindQuality.Full : SolarWindQuality.Low, 8127 + windIndices[j], time, source);
                wind.Present(time, source);
                RenderLayers.SetRecursively(holder, layer);
            }
        }
        /// <summary>
        /// Scans fields from `from` and returns the first annulus whose sample at mid-radius, on
        /// the +X side of its centre, is solar-wind with wind data, or -2 when none is. Example:
        /// centre x 0, radii 100 and 300 m give a probe at x 200.
        /// </summary>
        internal static int FindRing(PreparedEnvironment environment, double time, int from = 0)
        {
            var dataset = environment.Runtime.Dataset;
            for (int i = from; i < dataset.Count; i++)
            {
                var geometry = FieldGeometrySampler.Geometry(dataset, i, time);
                if (!geometry.IsAnnulus) continue;
                var probe = new ALRALOR.Shared.Math.Vector2(geometry.Center.X +
                    (float)((geometry.InnerRadiusM + geometry.OuterRadiusM) * .5),
                    geometry.Center.Y);
                var sample = FieldGeometrySampler.Sample(dataset, i,
                    new EnvironmentQuery(probe, time));
                if (sample.Family == FieldFamily.SolarWind && sample.Wind.HasValue)
                    return i;
            }
            return -2;
        }
        void SynchronizeContext()
        {
            var owner = connectionClosed ? null : transport;
            // ?? binds tighter than ?:, so a null transport counts as not ready.
            var candidate = owner?.IsEnvironmentReady ?? false ? owner.ActiveEnvironment : null;
            if (candidate?.Token.IsPreview == true) candidate = null;
            if (candidate == active) return;
            // Any change of environment drops every visual and the failure mark before the new
            // environment is stored.
            Release(); failed = null; active = candidate;
        }
        void OnAccepted(ConnectionAcceptedProto accepted) { connectionClosed = false; SynchronizeContext(); }
        void OnFleetChanged(ControlContextProto value) => SynchronizeContext();
        void OnConfigChanged(ContextConfigProto value) => SynchronizeContext();
        void OnMigration(SectorMigrationProto value) => SynchronizeContext();
        /// <summary>
        /// A closed connection stays closed for SynchronizeContext until OnAccepted clears the
        /// flag.
        /// </summary>
        void OnClosed() { connectionClosed = true; Release(); failed = null; }
        void OnDisconnect(DisconnectProto value) => OnClosed();
        void AcquireDepth()
        {
            if (flightCamera == null) return;
            depthCamera = flightCamera.GetUniversalAdditionalCameraData();
            // The previous option is saved so ReleaseRenderer can put it back.
            previousDepth = depthCamera.requiresDepthOption;
            depthCamera.requiresDepthOption = CameraOverrideOption.On;
        }
        void ReleaseRenderer()
        {
            if (depthCamera != null)
            {
                depthCamera.requiresDepthOption = previousDepth; depthCamera = null;
            }
            if (renderer == null) return;
            var owner = renderer.gameObject;
            renderer.Dispose();
            owner.SetActive(false);
            // Unparenting detaches the holder at once, because Destroy only takes effect later in
            // play mode.
            owner.transform.SetParent(null, false);
            if (Application.isPlaying) Destroy(owner);
            else DestroyImmediate(owner);
            renderer = null;
        }
        /// <summary>
        /// windIndices is reset to null so the next environment rescans its annuli.
        /// </summary>
        void Release()
        {
            ReleaseRenderer(); active = null; fieldIndex = -1;
            foreach (var wind in winds)
            {
                // Entries Unity has already destroyed compare equal to null and are skipped.
                if (wind == null) continue;
                wind.Dispose();
                if (Application.isPlaying) Destroy(wind.gameObject); else DestroyImmediate(wind.gameObject);
            }
            winds.Clear(); windIndices = null;
        }
        void Unsubscribe()
        {
            if (transport == null) return;
            transport.Accepted -= OnAccepted;
            transport.FleetControlChanged -= OnFleetChanged;
            transport.ContextConfigReceived -= OnConfigChanged;
            transport.SectorMigrationReceived -= OnMigration;
            transport.Closed -= OnClosed;
            transport.DisconnectReceived -= OnDisconnect;
        }
        void OnDisable()
        {
            UnsubscribeSessionReset();
            // Clearing transport makes OnEnable's Bind do a full rebind, not return early.
            Unsubscribe(); transport = null; Release(); failed = null;
        }
        void OnDestroy()
        {
            UnsubscribeSessionReset();
            Unsubscribe(); Release();
        }
    }
}
