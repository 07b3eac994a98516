/*
 * Each LateUpdate, the gate's light state is worked out from the render store's jump-gate
 * snapshots and its readiness, and all its ring renderers are painted with the matching emission
 * colour. Awake runs once: it recovers the gate id from the view's entity id and collects the ring
 * renderers. Configure hands over the wrecked-pulse profile; without one, a fault pulse shows only
 * the dimmed colour. faultSince keeps the moment the current fault pulse began, so the flash
 * pattern is timed from when the pulse starts.
 */
using System.Collections.Generic;
using ALRALOR.Network;
using ALRALOR.Network.World;
using UnityEngine;

namespace ALRALOR.Game
{
    /// <summary>
    /// Gate lights: each frame the gate view's rings show the semaphore of its gate (lit green,
    /// warming amber, dimmed dark, a wrecked gate's orange double pulse from its profile).
    /// Added by EntityViewFactory to every jump-gate view.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class GateSemaphoreController : MonoBehaviour
    {
        /// <summary>
        /// Emission colours handed to GateRingTint.PaintRing; components above 1 are HDR
        /// intensities.
        /// </summary>
        public static readonly Color DefaultLitColor = new Color(0.3f, 2.4f, 1.0f, 1f);
        public static readonly Color WarmingColor = new Color(2.4f, 1.4f, 0.15f, 1f);
        public static readonly Color DimmedColor = new Color(0.03f, 0.03f, 0.03f, 1f);

        [SerializeField] private NetworkBootstrap bootstrap;

        private GateWreckedPulseProfile pulse;
        /// <summary>
        /// 0 means no gate id was recovered, and Resolve then keeps the lights dimmed.
        /// </summary>
        private uint gateId;
        private readonly List<Renderer> rings = new List<Renderer>();
        private MaterialPropertyBlock block;
        /// <summary>
        /// -1 while the gate is not pulsing; otherwise the Time.timeAsDouble of the first
        /// FaultPulse frame.
        /// </summary>
        private double faultSince = -1;
        /// <summary>
        /// Static, so the missing-profile warning is logged once for all controllers, not once per
        /// gate.
        /// </summary>
        private static bool warnedNoProfile;

        public GateSemaphoreState State { get; private set; }

        public void Configure(GateWreckedPulseProfile profile)
        {
            pulse = profile;
            if (pulse == null && !warnedNoProfile)
            {
                warnedNoProfile = true;
                Debug.LogWarning("[GateSemaphoreController] EntityPrefabTable.GateWreckedPulseProfile is not assigned; wrecked gates stay dark.", this);
            }
        }

        private void Awake()
        {
            // Falls back to a scene search when the serialized reference is empty.
            if (bootstrap == null) bootstrap = FindFirstObjectByType<NetworkBootstrap>();
            var view = GetComponent<NetworkEntityView>();
            // Gate views carry the ids WorldEntityRenderer gives jump gates: the base + gate id.
            if (view != null && view.EntityId >= WorldEntityRenderer.JumpGateViewIdBase)
                gateId = view.EntityId - WorldEntityRenderer.JumpGateViewIdBase;
            // Includes inactive children, but only once in Awake; ring renderers added later are
            // never painted.
            foreach (var renderer in GetComponentsInChildren<Renderer>(true))
                if (GateRingTint.IsRingRenderer(renderer)) rings.Add(renderer);
        }

        private void LateUpdate()
        {
            State = Resolve();
            // Any other state clears the start time, so a gate that leaves and re-enters
            // FaultPulse restarts its pattern from elapsed 0.
            if (State == GateSemaphoreState.FaultPulse) { if (faultSince < 0) faultSince = Time.timeAsDouble; }
            else faultSince = -1;
            Color lit = State switch
            {
                GateSemaphoreState.Lit => DefaultLitColor,
                GateSemaphoreState.Warming => WarmingColor,
                GateSemaphoreState.FaultPulse => pulse != null && pulse.IsFlashOn(Time.timeAsDouble - faultSince)
                    ? pulse.FlashColor : DimmedColor,
                _ => DimmedColor,
            };
            // State is still updated when there are no rings, so readers of State stay current.
            if (rings.Count == 0) return;
            // One block is created lazily and shared by every ring; PaintRing first reads each
            // renderer's own block into it.
            block ??= new MaterialPropertyBlock();
            for (int i = 0; i < rings.Count; i++)
                GateRingTint.PaintRing(rings[i], block, lit, GateRingTint.DefaultRingAlbedoColor);
        }

        private GateSemaphoreState Resolve()
        {
            var store = bootstrap != null ? bootstrap.RenderStore : null;
            // Without a snapshot of the gate its lights stay dim.
            if (store == null || gateId == 0) return GateSemaphoreState.Dimmed;
            foreach (JumpGateSnapshot gate in store.PeekJumpGates())
            {
                if (gate.Id != gateId) continue;
                // With no readiness tracker, the gate is treated as Cold.
                var readiness = bootstrap.GateReadiness != null
                    ? bootstrap.GateReadiness.Get((int)gate.Id) : GateReadinessState.Cold;
                return store.EvaluateGateSemaphore(in gate, readiness);
            }
            // The gate is missing from the current snapshot.
            return GateSemaphoreState.Dimmed;
        }
    }
}
