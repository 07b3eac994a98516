using System;
using ALRALOR.Network.Docking;
using ALRALOR.Network.Session;
using UnityEngine;
using ALRALOR.Network;
using ALRALOR.Physics.Prediction;

namespace ALRALOR.Physics
{
    /// <summary>
    /// Каждый LateUpdate пишет visual state PredictionEngine (GetVisualState(RenderTimeMs))
    /// в Net_Root. Visual_Pivot хранит только компенсирующий offset: non-Flight anchor
    /// и undock lerp от anchor к simulated pose.
    ///
    /// Single-threaded MonoBehaviour, no lock.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class VisualPivotSmoother : MonoBehaviour
    {
        [Header("References")]
        [Tooltip("Net_Root — корень с авторитетной позицией. VisualPivotSmoother — единственный writer этого transform в server-authoritative path.")]
        [SerializeField] Transform netRoot;

        [Tooltip("Visual_Pivot — child Net_Root, camera anchor. После U2-cf1 остаётся в (0,0,0) / identity — весь visual smoothing делает PredictionEngine.GetVisualState(nowMs).")]
        [SerializeField] Transform visualPivot;

        [Tooltip("NetworkBootstrap для получения PredictionEngine и проверки UseServerAuthority/EnableLocalPrediction toggle'ов.")]
        [SerializeField] NetworkBootstrap bootstrap;

        [Header("Plane mapping")]
        [Tooltip("Y-координата плоскости игрового мира (Unity world Y). 2D math (Vector2) маппится через U2.Network.PlaneMapping в Vector3(plane Y, planeY, plane X) — swap-mapping. См. U2-w9v.")]
        [SerializeField] float planeY;

        [Header("Diagnostics")]
        [Tooltip("Verbose periodic diagnostics (Debug.Log per LateUpdate ~1/sec). Первые 3 frame остаются unconditional для bring-up. Включать только при отладке smoother (PR-3 iter 11 M1).")]
        [SerializeField] bool verboseDiagnostics;

        PredictionEngine predictionEngine;
        int lateUpdateLogCounter;

        // Undock lerp от non-Flight anchor к simulated pose.
        UndockVisualLag undockLag;
        bool undockLagStarted;
        double undockLagArmRealtimeMs;
        /// <summary>
        /// 4 is a squared distance, so the lag arms after the simulated pose moves 2 m from the
        /// anchor.
        /// </summary>
        const float UndockTargetMoveThresholdSqM = 4f;
        const double UndockTargetGraceMs = 500.0;
        Vector3 undockAnchorWorldPos;
        Quaternion undockAnchorWorldRot = Quaternion.identity;
        // Non-flight anchor: world pose Net_Root, captured при входе в non-Flight.
        // Visual_Pivot компенсирует движение Net_Root относительно этого anchor.
        Vector3 lastNonFlightWorldPos;
        Quaternion lastNonFlightWorldRot = Quaternion.identity;
        bool hasNonFlightAnchor;
        // Tracker для Flight → non-Flight transition
        LocationState prevLocation;

        /// <summary>
        /// Counts every call, including yield paths, so the first three log lines come from
        /// whatever path runs first.
        /// </summary>
        void LogLateUpdateOnceASecond(string message)
        {
            lateUpdateLogCounter++;
            // First 3 frame остаются unconditional для bring-up диагностики.
            // Затем log only when verboseDiagnostics=ON AND each 60th frame (~1/sec).
            if (lateUpdateLogCounter <= 3 || (verboseDiagnostics && lateUpdateLogCounter % 60 == 1))
                Debug.Log("[VisualPivotSmoother] " + message, this);
        }

        /// <summary>
        /// Called by SceneBootstrapper после PredictionEngine.Init() для подключения ссылки.
        /// </summary>
        public void SetPredictionEngine(PredictionEngine engine)
        {
            predictionEngine = engine;
        }

        /// <summary>
        /// At undock moment: copy the last non-Flight anchor into the undock anchor and
        /// start the lag. LateUpdate lerp'ит Visual_Pivot от anchor world к simulated
        /// world за durationSeconds.
        /// </summary>
        public void BeginUndockVisualLag(float durationSeconds)
        {
            // Without a captured non-Flight anchor there is nothing to lerp from, so no lag
            // starts.
            if (!hasNonFlightAnchor) return;
            undockAnchorWorldPos = lastNonFlightWorldPos;
            undockAnchorWorldRot = lastNonFlightWorldRot;
            undockLag.Begin(durationSeconds);
            undockLagStarted = false;
            // Realtime wall-clock ms, independent of the Unity frame clock, for the grace period
            // check.
            undockLagArmRealtimeMs = DateTime.UtcNow.Ticks / 10000.0;
            // Anchor consumed; re-captured on the next non-Flight frame.
            hasNonFlightAnchor = false;
        }

        void Awake()
        {
            if (visualPivot == null)
                visualPivot = transform;

            if (netRoot == null && transform.parent != null)
                netRoot = transform.parent;

            if (bootstrap == null)
                bootstrap = FindObjectOfType<NetworkBootstrap>();

            // Diagnostic: print full hierarchy path so we can verify Awake fired
            // on Net_Root's smoother rather than the local hull.
            var path = transform.name;
            for (var p = transform.parent; p != null; p = p.parent) path = p.name + "/" + path;
            Debug.Log($"[VisualPivotSmoother] Awake on '{path}' " +
                $"netRoot={(netRoot == null ? "NULL" : netRoot.name)} " +
                $"visualPivot={(visualPivot == null ? "NULL" : visualPivot.name)} " +
                $"bootstrap={(bootstrap == null ? "NULL" : bootstrap.name)}",
                this);
        }

        // Test hooks.
        internal void Internal_InvokeAwakeForTests() => Awake();
        internal Transform Internal_NetRoot => netRoot;
        internal Transform Internal_VisualPivot => visualPivot;

        // U2-x8y + U2-cf1: Always write authoritative root. Visual smoothing consumed через
        // prediction.GetVisualState(nowMs).
        void LateUpdate()
        {
            if (bootstrap != null && bootstrap.Config != null)
            {
                if (!bootstrap.Config.UseServerAuthority || !bootstrap.Config.EnableLocalPrediction)
                {
                    LogLateUpdateOnceASecond(
                        $"YIELD bootstrap.Config gate: UseServerAuthority={bootstrap.Config.UseServerAuthority} " +
                        $"EnableLocalPrediction={bootstrap.Config.EnableLocalPrediction}");
                    return;
                }
            }

            if (predictionEngine == null || netRoot == null || visualPivot == null)
            {
                LogLateUpdateOnceASecond(
                    $"YIELD ref null: predictionEngine={(predictionEngine == null ? "NULL" : "ok")} " +
                    $"netRoot={(netRoot == null ? "NULL" : netRoot.name)} " +
                    $"visualPivot={(visualPivot == null ? "NULL" : visualPivot.name)} " +
                    $"bootstrap={(bootstrap == null ? "NULL" : bootstrap.name)}");
                return;
            }

            // Until prediction is initialized all undock and anchor state is cleared and the pivot
            // sits at identity, so no stale offset survives a re-init.
            if (!predictionEngine.IsInitialized)
            {
                LogLateUpdateOnceASecond("YIELD predictionEngine NOT initialized");
                undockLag.Cancel();
                undockLagStarted = false;
                hasNonFlightAnchor = false;
                prevLocation = LocationState.InFlight;
                visualPivot.localPosition = Vector3.zero;
                visualPivot.localRotation = Quaternion.identity;
                return;
            }
            double renderTimeMs = predictionEngine.RenderTimeMs;
            var visual = predictionEngine.GetVisualState(renderTimeMs);

            // Apply to Net_Root
            Vector3 netRootWorldPos = ToWorld(visual.Position);
            Quaternion netRootWorldRot = YawToQuaternion(visual.Rotation);
            netRoot.SetPositionAndRotation(netRootWorldPos, netRootWorldRot);

            // Visual_Pivot — anchor для камеры. Он остаётся в identity, кроме
            // non-Flight компенсации и undock lerp от non-Flight anchor.
            LocationState currentLocation = bootstrap != null && bootstrap.PlayerSession != null
                ? bootstrap.PlayerSession.LocationState
                : LocationState.InFlight;
            // An anchor is captured on entering a non-Flight location or when none is held, such
            // as right after an undock consumed it.
            if (currentLocation != LocationState.InFlight
                && (prevLocation == LocationState.InFlight || !hasNonFlightAnchor))
            {
                // Capture non-Flight anchor from the simulated Net_Root pose of this frame.
                lastNonFlightWorldPos = netRootWorldPos;
                lastNonFlightWorldRot = netRootWorldRot;
                hasNonFlightAnchor = true;
            }
            prevLocation = currentLocation;

            if (undockLag.Active)
            {
                // Distance-triggered arming: start the visual lag only when the
                // simulated pose actually leaves the anchor, or after a grace period.
                float distSq = (netRootWorldPos - undockAnchorWorldPos).sqrMagnitude;
                bool gracePassed = DateTime.UtcNow.Ticks / 10000.0 - undockLagArmRealtimeMs
                                   >= UndockTargetGraceMs;
                // Once started, the lag keeps advancing even if the distance falls back under the
                // threshold.
                if (undockLagStarted || distSq >= UndockTargetMoveThresholdSqM || gracePassed)
                {
                    undockLagStarted = true;
                    undockLag.Advance(Time.unscaledDeltaTime);
                }
                float u = undockLag.EasedProgress01();
                // World delta anchor → simulated, scaled by (1 - u), expressed in Net_Root local frame.
                Vector3 worldDelta = (undockAnchorWorldPos - netRootWorldPos) * (1f - u);
                Quaternion invNetRootRot = Quaternion.Inverse(netRootWorldRot);
                // Offsets are rotated into Net_Root's local frame because the pivot is its child.
                visualPivot.localPosition = invNetRootRot * worldDelta;
                // Slerp world-rot anchor → simulated, converted to Visual_Pivot local rot.
                Quaternion eased = Quaternion.Slerp(undockAnchorWorldRot, netRootWorldRot, u);
                visualPivot.localRotation = invNetRootRot * eased;
            }
            else if (currentLocation != LocationState.InFlight && hasNonFlightAnchor)
            {
                // Non-Flight compensation: Visual_Pivot holds the anchor world pose
                // while Net_Root follows the simulated state.
                Vector3 worldDelta = lastNonFlightWorldPos - netRootWorldPos;
                Quaternion invNetRootRot = Quaternion.Inverse(netRootWorldRot);
                visualPivot.localPosition = invNetRootRot * worldDelta;
                visualPivot.localRotation = invNetRootRot * lastNonFlightWorldRot;
            }
            else
            {
                visualPivot.localPosition = Vector3.zero;
                visualPivot.localRotation = Quaternion.identity;
            }

            LogLateUpdateOnceASecond(
                $"WROTE visual → Net_Root: pos={netRootWorldPos} rot(rad)={visual.Rotation:F3}");

            if (bootstrap != null)
            {
                // The tick is read once so both reports below carry the same tick.
                ulong appliedTick = bootstrap.AppliedLocalSnapshotTick;
                bootstrap.ReportLocalRootPoseApplied(netRoot, appliedTick);
                if (!bootstrap.MotionGridRequested)
                    return;
                // The pivot offset is mapped back to plane space so the rendered position includes
                // the undock or anchor offset.
                Vector2 relativeVisualOffset = PlaneMapping.WorldPositionToPlane(
                    visualPivot.position - netRootWorldPos);
                bootstrap.ReportRenderedShipMotion(netRoot, visualPivot,
                    visual.Position + relativeVisualOffset,
                    visual.Velocity, appliedTick);
            }
        }

        // ------------------------------------------------------------------
        // Helpers
        // ------------------------------------------------------------------

        Vector3 ToWorld(Vector2 planePos)
        {
            // U2-w9v: swap mapping через PlaneMapping SSOT.
            // Plane X (server_x) → world Z (= Net_Root.z → server_y).
            // Plane Y (server_y) → world X (= Net_Root.x → server_x).
            return PlaneMapping.PlanePositionToWorld(planePos, planeY);
        }

        // U2-w9v: yaw mapping через PlaneMapping SSOT.
        // server-side yaw_rad → world-Y quaternion.
        static Quaternion YawToQuaternion(float yawRad) =>
            PlaneMapping.YawToWorldRotation(yawRad);
    }
}
