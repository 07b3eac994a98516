using UnityEngine;

namespace ALRALOR.Network
{
    /// <summary>
    /// Applies only the freshest queued snapshot for the resolved local entity to this transform,
    /// and only when server authority is on and local prediction is off.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class RawSnapshotApplier : MonoBehaviour
    {
        [SerializeField] private NetworkBootstrap bootstrap;

        [Tooltip("Y координата плоскости (Plane Universe). Default 0.")]
        [SerializeField] private float planeY;

        /// <summary>
        /// Latches after the first non-finite pose so the warning is logged once per component
        /// lifetime, while the skip counter keeps counting.
        /// </summary>
        private bool nanWarnedDefense;

        // Test introspection: count of malformed snapshots reaching L2 (defense-in-depth backstop).
        internal int NaNDefenseSkipCount { get; private set; }

        private void Awake()
        {
            if (bootstrap == null)
            {
                bootstrap = FindFirstObjectByType<NetworkBootstrap>();
            }
        }

        private void Update()
        {
            if (bootstrap == null) {
                return;
            }
            NetworkConfig cfg = bootstrap.Config;
            if (cfg == null || !cfg.UseServerAuthority) {
                return;
            }
            // Local prediction mode: disable raw applier, let the local controller own the transform.
            if (cfg.EnableLocalPrediction) {
                return;
            }
            SnapshotQueue queue = bootstrap.Queue;
            LocalEntityResolver resolver = bootstrap.Resolver;
            if (queue == null || resolver == null) {
                return;
            }
            // Don't apply L2 snapshots until the local entity is resolved.
            if (!resolver.IsResolved) {
                return;
            }
            // Drain all queued snapshots and keep only the freshest one.
            // Drop envelopes stamped with a stale socket generation.
            WebSocketTransport transport = bootstrap.Transport;
            // Envelopes come out oldest first, so the last one kept after the loop is the newest
            // applicable; every older one is discarded this frame, not saved for later.
            SnapshotEnvelope freshest = default;
            bool anyApplicable = false;
            while (queue.TryDequeue(out SnapshotEnvelope env))
            {
                // With no transport the generation check is skipped and every envelope counts as
                // current.
                if (transport != null && env.SocketGeneration != transport.Generation) {
                    continue;
                }
                freshest = env;
                anyApplicable = true;
            }
            if (!anyApplicable) {
                return;
            }
            ALRALOR.Shared.Proto.EntitySnapshotProto localMatch = null;
            foreach (ALRALOR.Shared.Proto.EntitySnapshotProto e in freshest.Snapshot.Entities)
            {
                if (e.EntityId == resolver.LocalEntityId)
                {
                    localMatch = e;
                    break;
                }
            }
            // No local entity in the freshest snapshot, or one without a transform, leaves the
            // pose unchanged; the older snapshots drained above are not consulted.
            if (localMatch?.Transform == null) {
                return;
            }
            // A missing position maps to server (0, 0) rather than skipping the frame.
            Vector3 pos = MapSnapshotPosition(
                localMatch.Transform.Position?.X ?? 0f,
                localMatch.Transform.Position?.Y ?? 0f,
                planeY);
            float yawRad = localMatch.Transform.Rotation;
            // Defense-in-depth: if a non-finite payload slips through, drop the frame
            // and emit a one-shot warning instead of corrupting the local transform.
            if (!IsFinitePose(pos, yawRad)) {
                // Counted on every skipped frame, including after the warning has been suppressed.
                NaNDefenseSkipCount++;
                if (!nanWarnedDefense) {
                    nanWarnedDefense = true;
                    Debug.LogWarning(
                        "[RawSnapshotApplier] defense-in-depth: non-finite "
                        + string.Format("snapshot payload в L2 fallback (pos.x={0}, ", pos.x)
                        + string.Format("pos.z={0}, yawRad={1}). Пропускаем кадр, ", pos.z, yawRad)
                        + "transform остаётся прежним. One-shot warning — дальнейшие случаи в этой сессии подавлены.", this);
                }
                return;
            }
            // Single SetPositionAndRotation call.
            Quaternion rot = PlaneMapping.YawToWorldRotation(yawRad);
            transform.SetPositionAndRotation(pos, rot);
            // Reported only after a successful write, with the tick of the snapshot actually
            // applied.
            bootstrap.ReportLocalRootPoseApplied(transform, freshest.Snapshot.Tick);
        }

        /// <summary>
        /// Checks x, z and yaw only; y comes from planeY and is not validated here.
        /// </summary>
        internal static bool IsFinitePose(Vector3 pos, float yawRad)
        {
            return float.IsFinite(pos.x)
                && float.IsFinite(pos.z)
                && float.IsFinite(yawRad);
        }

        internal static Vector3 MapSnapshotPosition(float serverX, float serverY, float planeY)
        {
            // Finite guard is the caller's responsibility (Update() runs IsFinitePose
            // before the SetPositionAndRotation call).
            return PlaneMapping.PlanePositionToWorld(serverX, serverY, planeY);
        }
    }
}
