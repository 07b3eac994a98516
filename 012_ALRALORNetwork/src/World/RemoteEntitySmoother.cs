/*
 * Turns timestamped authoritative snapshots of remote entities into a smoothed per-frame position,
 * velocity, rotation and angular velocity. UpdateEntity keeps only snapshots newer than the
 * entity's last server time and projects each one ahead by the lookahead to get a target.
 * TryGetSmoothedState then advances a cubic Hermite curve from the current visual state toward
 * that target by a clamped frame step. When no world snapshot has arrived for longer than the
 * extrapolation limit, the curve is dropped and the snapshot velocity decays instead. A distance
 * bound built from the speed limit and the acceleration limit decides when the visual state snaps
 * straight to the target. The server time offset and the world-wide last-receive time are shared
 * by all entities; the two structs at the end are settings the smoother itself does not read.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ALRALOR.Shared.Config;

namespace ALRALOR.Network.World
{
    /// <summary>
    /// Smooths remote entity motion over authoritative snapshots.
    ///
    /// Logic:
    /// 1. Project authoritative state toward t + LookAheadMs using velocity and angular velocity.
    /// 2. Treat that projected value as a new target, not as an instantaneous render position.
    /// 3. When a new target arrives, build a Hermite spline from the current visual position and
    ///    velocity to the target. If an active curve is being replaced, the current visual
    ///    position and velocity seed the incoming spline.
    /// 4. Advance that curve by dt over a duration shortened by a distance-dependent catch-up factor.
    /// 5. Fall back to damped dead reckoning when the connection goes silent.
    /// 6. Snap to the target when the visual position drifts beyond the teleport threshold.
    ///
    /// Angle normalization and interpolation come from <see cref="U2.Shared.Math.HermiteSpline"/>;
    /// this class holds entity history, snapshot acceptance, curve evaluation, and Unity
    /// presentation state.
    /// </summary>
    public sealed class RemoteEntitySmoother
    {
        /// <summary>
        /// Shared linear-acceleration ceiling derived from the movement config. Runtime solves use
        /// their callback's actual acceleration.
        /// </summary>
        internal static float SharedMaxLinearAccelerationMps2 { get {
            // Uses the largest magnitude of the three acceleration values, so a negative stored
            // value still counts: 30, -45 and 20 give 45.
            SharedPhysicsValues p = SharedPhysics.Data.Physics;
            return Mathf.Max(Mathf.Abs(p.Forward_accel_mps2),
                   Mathf.Max(Mathf.Abs(p.Reverse_accel_mps2), Mathf.Abs(p.Strafe_accel_mps2)));
        }}

        /// <summary>
        /// Added to the prediction age, so targets sit 40 ms ahead of the estimated server time.
        /// </summary>
        public const float DefaultLookAheadMs = 40f;
        /// <summary>
        /// Base curve length: divided by DefaultMaxExtrapolationMs (1000) in RefreshTarget, 120 ms
        /// becomes 0.12 s before catch-up shortens it.
        /// </summary>
        public const float DefaultTransitionDurationMs = 120f;
        /// <summary>
        /// Catch-up grows by this much per metre of visual-to-target distance. RefreshTarget also
        /// compares the rotation deviation against this value directly.
        /// </summary>
        public const float DefaultCatchUpFactor = 0.2f;
        /// <summary>
        /// Caps catch-up at 3, so the default curve is never shorter than 0.12 s / 3 = 0.04 s.
        /// </summary>
        public const float DefaultMaxCatchUpFactor = 3f;
        /// <summary>
        /// Floor of the teleport threshold; with a snapshot age of zero the threshold is exactly
        /// this distance.
        /// </summary>
        public const float DefaultMaxDeviationM = 50f;
        /// <summary>
        /// Silence beyond this drops curves and starts velocity decay; RefreshTarget also uses it
        /// as the ms-to-seconds divisor.
        /// </summary>
        public const float DefaultMaxExtrapolationMs = 1000f;

        /// <summary>
        /// An active curve is kept while the newly projected endpoint stays within 0.5 m of its
        /// planned end.
        /// </summary>
        private const float TargetPosEpsM = 0.5f;
        /// <summary>
        /// Same tolerance for the end angle, in radians.
        /// </summary>
        private const float TargetRotEpsRad = 0.02f;
        /// <summary>
        /// A frame hitch advances the curve by at most 100 ms, which keeps one long frame from
        /// jumping far along it.
        /// </summary>
        private const float MaxFrameDtSeconds = 0.1f;

        /// <summary>
        /// Histories are reference objects, so methods change them in place without writing them
        /// back into the dictionary.
        /// </summary>
        private readonly Dictionary<uint, EntityHistory> entities = new Dictionary<uint, EntityHistory>();
        /// <summary>
        /// Mutable: SetMotionLimits overwrites its speed and acceleration fields at runtime.
        /// </summary>
        private EntitySmootherConfig config;
        /// <summary>
        /// Local minus server clock: server time is computed as local render time minus this value.
        /// </summary>
        private double serverTimeOffsetMs;
        /// <summary>
        /// Latest local receive time of any entity's snapshot. Silence is measured from it for the
        /// whole world.
        /// </summary>
        private double lastWorldSnapshotReceivedAtMs;
        /// <summary>
        /// Distinguishes "no snapshot yet" from a real receive time of zero, so silence stays zero
        /// before the first snapshot.
        /// </summary>
        private bool hasWorldSnapshot;

        // Number of snaps to the target after the visual position drifted beyond the threshold.
        public int TeleportCount { get; private set; }

        public RemoteEntitySmoother(EntitySmootherConfig? config = null)
        {
            // A null argument selects the default tuning.
            this.config = config ?? EntitySmootherConfig.Default;
        }

        /// <summary>
        /// Stores a new snapshot in the closed-form history.
        ///
        /// A newly observed entity begins at its snapshot state to avoid a pop-in animation.
        /// Older or equal server timestamps are ignored.
        /// </summary>
        public void UpdateEntity(uint entityId, in RemoteEntityState snapshot, double serverTimeMs, double receivedAtMs)
        {
            // Runs before the ordering check, so even a rejected stale snapshot counts as proof
            // the connection is alive.
            ObserveWorldSnapshot(receivedAtMs);
            // Duplicate and out-of-order snapshots are dropped: a stamp of 1000 arriving after
            // 1000 or 1100 changes nothing.
            if (entities.TryGetValue(entityId, out EntityHistory existing) &&
                serverTimeMs <= existing.LastServerTimeMs)
            {
                return;
            }

            // Projects from the receive time, so the first target already includes the snapshot's
            // age plus the lookahead.
            RemoteEntityState predicted = PredictTarget(in snapshot, serverTimeMs, receivedAtMs);

            // TryGetValue leaves existing null when the id is unknown, so this branch handles the
            // first snapshot.
            if (existing == null)
            {
                // No curve yet: the next TryGetSmoothedState call reaches RefreshTarget with no
                // curve, which builds one from this raw snapshot pose. The threshold for age zero
                // is just MaxDeviationM.
                EntityHistory history = new EntityHistory
                {
                    Visual = snapshot,
                    Target = predicted,
                    Snapshot = snapshot,
                    Curve = null,
                    RotationCurve = null,
                    LastServerTimeMs = serverTimeMs,
                    LastReceivedAtMs = receivedAtMs,
                    LastRenderTimeMs = receivedAtMs,
                    CurveTeleportThresholdM = ComputeTeleportThresholdM(0.0),
                    HasPendingSnapshotGuard = false,
                };
                entities[entityId] = history;
                return;
            }

            // Gap between consecutive server stamps: 1000 then 1100 gives 100 ms, and with the
            // 5000 fallback speed limit the threshold becomes at least 2 × 4950 × 0.1 = 990 m.
            double snapshotAgeMs = Math.Max(0.0, serverTimeMs - existing.LastServerTimeMs);
            existing.CurveTeleportThresholdM = ComputeTeleportThresholdM(snapshotAgeMs);
            // Keeps this wider arrival-time threshold in force in AdvanceEntity until the curve
            // finishes or a no-curve step clears it.
            existing.HasPendingSnapshotGuard = true;
            existing.LastServerTimeMs = serverTimeMs;
            existing.LastReceivedAtMs = receivedAtMs;
            existing.Snapshot = snapshot;
            // Only the hull id is copied to the visual state; motion reaches it only through the
            // curve.
            existing.Visual.HullId = snapshot.HullId;

            // Authoritative resets must rebuild the curve even when target position and angle are
            // already nearly identical.
            RefreshTarget(existing, in predicted, existing.CurveTeleportThresholdM,
                Math.Max(0f, (float)((receivedAtMs - existing.LastRenderTimeMs) / 1000.0)),
                forceRebuild: true);
        }

        /// <summary>
        /// Stores and monotonically updates the latest any-entity snapshot timestamp.
        ///
        /// Dead-reckoning damping uses this silence rather than a per-entity timestamp.
        /// </summary>
        public void ObserveWorldSnapshot(double receivedAtMs)
        {
            // A non-finite time would poison every later silence calculation, so it is ignored.
            if (double.IsNaN(receivedAtMs) || double.IsInfinity(receivedAtMs))
            {
                return;
            }

            // Only moves forward; a late-delivered older receive time never shortens the measured
            // silence.
            if (!hasWorldSnapshot || receivedAtMs > lastWorldSnapshotReceivedAtMs)
            {
                lastWorldSnapshotReceivedAtMs = receivedAtMs;
                hasWorldSnapshot = true;
            }
        }

        /// <summary>
        /// Updates the per-location motion limits without replacing entity visual state.
        /// </summary>
        public void SetMotionLimits(float cPrimeMps, float maxLinearAccelerationMps2)
        {
            // Invalid values leave the previous limit in place; the speed limit must be positive.
            if (float.IsFinite(cPrimeMps) && cPrimeMps > 0f)
            {
                config.CPrimeMps = cPrimeMps;
            }

            // Zero acceleration is accepted and leaves only the speed term in the teleport
            // threshold.
            if (float.IsFinite(maxLinearAccelerationMps2) && maxLinearAccelerationMps2 >= 0f)
            {
                config.MaxLinearAccelerationMps2 = maxLinearAccelerationMps2;
            }
        }

        /// <summary>
        /// Advances the active visual curve and returns the current Unity-space state.
        ///
        /// When no render time has been recorded for an entity yet, its visual state is returned
        /// directly; there is no previous frame delta to integrate.
        /// </summary>
        public bool TryGetSmoothedState(uint entityId, double renderTimeMs, out RemoteEntityState state)
        {
            // Unknown ids return false with a default state.
            if (!entities.TryGetValue(entityId, out EntityHistory history))
            {
                state = default;
                return false;
            }

            // A zero render time is treated as "never rendered": it records the time and returns
            // the visual state unchanged. New histories start with the receive time here.
            if (history.LastRenderTimeMs == 0)
            {
                history.LastRenderTimeMs = renderTimeMs;
                state = history.Visual;
                return true;
            }

            // Frame step from the previous render: 16.7 ms gives 0.0167 s, a backward step gives
            // 0, and 500 ms is capped at 0.1 s.
            float dtMs = (float)(renderTimeMs - history.LastRenderTimeMs);
            history.LastRenderTimeMs = renderTimeMs;
            float dt = Mathf.Clamp(dtMs / 1000f, 0f, MaxFrameDtSeconds);

            // Mutates history.Visual in place; the out state is copied from it afterwards.
            AdvanceEntity(history, dt, renderTimeMs);
            state = history.Visual;
            return true;
        }

        /// <summary>
        /// Returns the current smoothed visual state without advancing its movement curve.
        /// </summary>
        public bool PeekVisualState(uint entityId, out RemoteEntityState state)
        {
            // Does not touch LastRenderTimeMs, so the next TryGetSmoothedState still integrates
            // the whole gap.
            if (!entities.TryGetValue(entityId, out EntityHistory history))
            {
                state = default;
                return false;
            }
            state = history.Visual;
            return true;
        }

        /// <summary>
        /// Removes one entity's curve and position history.
        /// </summary>
        public bool RemoveEntity(uint entityId)
        {
            // True only when the id was tracked.
            return entities.Remove(entityId);
        }

        /// <summary>
        /// Removes histories whose last authoritative update is older than the retention limit.
        /// </summary>
        public int RemoveEntitiesOlderThan(double nowMs, double maxAgeMs, List<uint> removedIds = null)
        {
            // A negative age or a non-finite clock removes nothing and returns 0.
            if (maxAgeMs < 0 || double.IsNaN(nowMs) || double.IsInfinity(nowMs))
            {
                return 0;
            }

            List<uint> stale = null;
            foreach (KeyValuePair<uint, EntityHistory> entry in entities)
            {
                // Compares local receive times, not server stamps: now 25000, last receipt 14000
                // and maximum 10000 gives 11000 > 10000, so the entry is removed.
                if (nowMs - entry.Value.LastReceivedAtMs > maxAgeMs)
                {
                    // Created lazily, so a sweep with nothing stale allocates nothing.
                    stale ??= new List<uint>();
                    stale.Add(entry.Key);
                }
            }

            if (stale == null)
            {
                return 0;
            }

            // Removal happens after enumeration because changing a Dictionary during foreach
            // throws.
            for (int i = 0; i < stale.Count; i++)
            {
                entities.Remove(stale[i]);
                // The caller's list is appended to, never cleared.
                removedIds?.Add(stale[i]);
            }
            return stale.Count;
        }

        /// <summary>
        /// Removes histories not present in the supplied active snapshot set.
        /// </summary>
        public void CleanupMissing(IReadOnlyCollection<uint> activeIds)
        {
            // A null set is a no-op, while an empty set removes every history.
            if (activeIds == null) return;

            List<uint> toRemove = new List<uint>();
            foreach (uint id in entities.Keys)
            {
                // Enumerable.Contains uses the collection's own Contains when it implements
                // ICollection<uint>, such as a HashSet lookup; otherwise it scans.
                if (!System.Linq.Enumerable.Contains(activeIds, id))
                {
                    toRemove.Add(id);
                }
            }

            for (int i = 0; i < toRemove.Count; i++)
            {
                entities.Remove(toRemove[i]);
            }
        }

        /// <summary>
        /// Replaces the server-to-local time offset used for snapshot age and prediction.
        /// </summary>
        public void SetServerTimeOffsetMs(double offsetMs)
        {
            // With a render time of 10500 and an offset of 500, predictions and ages treat server
            // now as 10000.
            serverTimeOffsetMs = offsetMs;
        }

        /// <summary>
        /// Clears every runtime curve/history value while retaining configured smoothing tuning.
        /// </summary>
        public void ResetForSession()
        {
            // Config, including limits set through SetMotionLimits, survives the reset.
            entities.Clear();
            serverTimeOffsetMs = 0.0;
            lastWorldSnapshotReceivedAtMs = 0.0;
            hasWorldSnapshot = false;
            TeleportCount = 0;
        }

        internal int TrackedCount => entities.Count;

        /// <summary>
        /// Each frame: a silence check, threshold selection, target refresh, teleport check, and
        /// then either curve advance or dead reckoning, in that order.
        /// </summary>
        private void AdvanceEntity(EntityHistory history, float dt, double renderTimeMs)
        {
            double silenceMs = ConnectionSilenceMs(renderTimeMs);
            // Long silence discards the curves so the entity coasts on decaying snapshot velocity
            // instead of chasing a stale target.
            if (silenceMs > config.MaxExtrapolationMs)
            {
                history.Curve = null;
                history.RotationCurve = null;
                AdvanceNoCurveDamping(history, dt, silenceMs);
                return;
            }

            double snapshotAgeMs = SnapshotAgeMs(history, renderTimeMs);
            // Grows with time since the last server stamp, because the authoritative entity may
            // have travelled further in that time.
            float flightThresholdM = ComputeTeleportThresholdM(snapshotAgeMs);
            // While a curve or a fresh snapshot is pending, the larger of the arrival-time and
            // current thresholds applies, so a legitimate long gap between snapshots is not
            // mistaken for a teleport.
            float jumpThresholdM = history.Curve.HasValue || history.HasPendingSnapshotGuard
                ? Mathf.Max(history.CurveTeleportThresholdM, flightThresholdM)
                : flightThresholdM;
            // The target is re-projected from the stored snapshot every frame, so it keeps moving
            // between snapshots.
            RemoteEntityState predicted = PredictTarget(in history.Snapshot, history.LastServerTimeMs, renderTimeMs);
            // Not forced: the curve is rebuilt only if the new target drifts past the tolerances.
            RefreshTarget(history, in predicted, jumpThresholdM, dt, forceRebuild: false);

            // A server reset changes kinematics and exposed age without necessarily changing the
            // lookahead-projected target enough to trip the spline-quality guard.
            RemoteEntityState rawPrediction = PredictTarget(
                in history.Snapshot, history.LastServerTimeMs, renderTimeMs, 0f);
            // Measured against the prediction without lookahead: with a 50 m threshold, a visual
            // position 60 m away snaps.
            if (Distance(history.Visual.Position, rawPrediction.Position) > jumpThresholdM)
            {
                // Snaps to the lookahead target, not the raw prediction, so the next frame starts
                // from the projected pose.
                history.Visual = history.Target;
                history.Curve = null;
                history.RotationCurve = null;
                history.CurveTeleportThresholdM = flightThresholdM;
                history.HasPendingSnapshotGuard = false;
                TeleportCount++;
                return;
            }

            // T is normalized progress from 0 to 1, so dt is converted to a fraction of the curve
            // duration.
            if (history.Curve.HasValue)
            {
                HermiteCurve2D curve = history.Curve.Value;
                // 0.016 s on a 0.12 s curve advances T by about 0.133.
                float delta = dt / curve.Duration;
                curve.T += delta;
                if (curve.T >= 1f)
                {
                    // Leftover time past the end: T 1.05 on 0.12 s gives 0.006 s, spent moving
                    // linearly at the end velocity.
                    float overshootS = (curve.T - 1f) * curve.Duration;
                    history.Visual.Position = curve.P1 + curve.V1 * overshootS;
                    history.Visual.Velocity = curve.V1;
                    if (history.RotationCurve.HasValue)
                    {
                        HermiteRotationCurve rotationCurve = history.RotationCurve.Value;
                        // Rotation is extrapolated by the same leftover time so position and angle
                        // stay in step.
                        history.Visual.Rotation = NormalizeAngle(rotationCurve.R1 + rotationCurve.W1 * overshootS);
                        history.Visual.AngularVelocity = rotationCurve.W1;
                    }
                    // With the curve cleared, the next frame's RefreshTarget sees no curve and
                    // builds a fresh one.
                    history.Curve = null;
                    history.RotationCurve = null;
                    history.CurveTeleportThresholdM = flightThresholdM;
                    history.HasPendingSnapshotGuard = false;
                    return;
                }

                // HermiteCurve2D is a struct copy, so the advanced T must be stored back into the
                // nullable field.
                history.Curve = curve;
                history.Visual.Position = EvaluateHermitePosition(in curve, curve.T);
                history.Visual.Velocity = EvaluateHermiteVelocity(in curve, curve.T);
                if (history.RotationCurve.HasValue)
                {
                    HermiteRotationCurve rotationCurve = history.RotationCurve.Value;
                    // Both curves share one duration, so copying T keeps rotation and position
                    // finishing together.
                    rotationCurve.T = curve.T;
                    history.RotationCurve = rotationCurve;
                    history.Visual.Rotation = EvaluateRotationHermite(in rotationCurve, rotationCurve.T);
                    history.Visual.AngularVelocity = EvaluateRotationHermiteDerivative(in rotationCurve, rotationCurve.T);
                }
                else
                {
                    // Defensive fallback: every position curve is created with a rotation curve.
                    history.Visual.Rotation = LerpAngle(history.Visual.Rotation, history.Target.Rotation, delta);
                }
                return;
            }

            double silenceMsNoCurve = ConnectionSilenceMs(renderTimeMs);
            // Silence here is at most MaxExtrapolationMs, so the decay inside stays 1 and this is
            // plain constant-velocity motion.
            AdvanceNoCurveDamping(history, dt, silenceMsNoCurve);
            history.CurveTeleportThresholdM = flightThresholdM;
            history.HasPendingSnapshotGuard = false;
        }

        /// <summary>
        /// Dead reckoning from the snapshot's velocities, scaled by a factor that falls linearly to
        /// zero once silence passes the extrapolation limit.
        /// </summary>
        private void AdvanceNoCurveDamping(EntityHistory history, float dt,
            double silenceMs)
        {
            // Connection silence is the right decay trigger, not per-entity snapshot age:
            // a parked ship can legitimately go a second or more between snapshots while the
            // world stays connected, and damping that entity would freeze it mid-air.
            float decay = 1f;
            if (silenceMs > config.MaxExtrapolationMs)
            {
                // With a limit of 1000 and a transition of 120, silence of 1060 gives decay 0.5,
                // and silence of 1120 or more gives a full stop.
                double decayMs = silenceMs - config.MaxExtrapolationMs;
                // A floor of 1 ms keeps the division defined when the transition duration is zero
                // or negative.
                float decayDuration = Mathf.Max(1f, config.TransitionDurationMs);
                decay = Mathf.Max(0f, 1f - (float)(decayMs / decayDuration));
            }

            // Uses snapshot velocity rather than visual velocity, so decay always scales the
            // authoritative rate.
            float vx = history.Snapshot.Velocity.x * decay;
            float vy = history.Snapshot.Velocity.y * decay;
            history.Visual.Velocity = new Vector2(vx, vy);
            history.Visual.Position = new Vector2(history.Visual.Position.x + vx * dt,
                                                  history.Visual.Position.y + vy * dt);
            float wz = history.Snapshot.AngularVelocity * decay;
            history.Visual.AngularVelocity = wz;
            history.Visual.Rotation = NormalizeAngle(history.Visual.Rotation + wz * dt);
        }

        private RemoteEntityState PredictTarget(in RemoteEntityState snapshot, double snapshotServerTimeMs, double renderTimeMs)
        {
            // Default overload: projects with the configured lookahead.
            return PredictTarget(in snapshot, snapshotServerTimeMs, renderTimeMs, config.LookAheadMs);
        }

        private RemoteEntityState PredictTarget(
            in RemoteEntityState snapshot,
            double snapshotServerTimeMs,
            double renderTimeMs,
            float lookAheadMs)
        {
            // Age in seconds of estimated server time plus lookahead: render 10500, offset 500,
            // lookahead 40 and stamp 9980 give 0.06 s.
            float predictionAgeS = (float)((renderTimeMs - serverTimeOffsetMs + lookAheadMs - snapshotServerTimeMs) / 1000.0);
            // A snapshot stamped ahead of server now is not projected backwards.
            float clampedAgeS = Mathf.Max(0f, predictionAgeS);

            Vector2 position = new Vector2(
                snapshot.Position.x + snapshot.Velocity.x * clampedAgeS,
                snapshot.Position.y + snapshot.Velocity.y * clampedAgeS);
            // Linear projection only: velocity and angular velocity are copied unchanged, so no
            // acceleration is modelled.
            float rotation = NormalizeAngle(snapshot.Rotation + snapshot.AngularVelocity * clampedAgeS);

            return new RemoteEntityState
            {
                HullId = snapshot.HullId,
                Position = position,
                Velocity = snapshot.Velocity,
                Rotation = rotation,
                AngularVelocity = snapshot.AngularVelocity,
            };
        }

        /// <summary>
        /// Stores the new target and decides whether to rebuild the curves from the current visual
        /// state toward it.
        /// </summary>
        private void RefreshTarget(EntityHistory history, in RemoteEntityState predicted, float teleportThresholdM,
            float elapsedSinceVisualS, bool forceRebuild)
        {
            // By default the drift is measured against the previous target.
            float positionDeviationM = Distance(history.Target.Position, predicted.Position);
            float rotationDeviationRad = Mathf.Abs(NormalizeAngle(predicted.Rotation - history.Target.Rotation));

            // During an active curve, compare the new target with the current curve at its
            // projected endpoint.
            if (!forceRebuild && history.Curve.HasValue)
            {
                HermiteCurve2D current = history.Curve.Value;
                // Time left on the curve after the elapsed gap: duration 0.12, T 0.5 and 0.016 s
                // elapsed give 0.044 s; the new target is projected to that moment and compared
                // with the curve's planned end.
                float candidateRemainingS = current.Duration * (1f - current.T) - elapsedSinceVisualS;
                positionDeviationM = Distance(current.P1, predicted.Position + predicted.Velocity * candidateRemainingS);
                if (history.RotationCurve.HasValue)
                {
                    rotationDeviationRad = Mathf.Abs(NormalizeAngle(
                        predicted.Rotation + predicted.AngularVelocity * candidateRemainingS -
                        history.RotationCurve.Value.R1));
                }
            }

            // The target is always replaced, even when the existing curve is kept.
            history.Target = predicted;

            // Small drift keeps the current curve so motion is not restarted every frame; forced
            // calls and missing curves always rebuild.
            bool shouldRebuild = forceRebuild || !history.Curve.HasValue ||
                positionDeviationM > teleportThresholdM ||
                rotationDeviationRad > DefaultCatchUpFactor ||
                positionDeviationM > TargetPosEpsM ||
                rotationDeviationRad > TargetRotEpsRad;
            if (shouldRebuild)
            {
                float targetDistance = Distance(history.Visual.Position, history.Target.Position);
                // Farther targets get shorter curves: 5 m at factor 0.2 gives 2, and 20 m gives 5,
                // capped at 3.
                float catchUp = Mathf.Min(config.MaxCatchUpFactor, 1f + targetDistance * config.CatchUpFactor);
                // Default tuning at catch-up 2: 120 / 1000 / 2 = 0.06 s, floored at 1 ms.
                float baseDuration = Mathf.Max(0.001f,
                    config.TransitionDurationMs / DefaultMaxExtrapolationMs / catchUp);
                float remainingS = baseDuration - elapsedSinceVisualS;
                // The end point is where the target will be when the curve finishes, so the curve
                // ends moving at the target's velocity.
                Vector2 naturalP1 = history.Target.Position + history.Target.Velocity * remainingS;
                float naturalRotation = NormalizeAngle(
                    history.Target.Rotation + history.Target.AngularVelocity * remainingS);
                // Starts from the current visual position and velocity, so there is no jump in
                // either when a curve replaces another.
                history.Curve = CreateHermiteCurve(history.Visual.Position, history.Visual.Velocity,
                    naturalP1, history.Target.Velocity, baseDuration);
                history.RotationCurve = CreateRotationCurve(
                    history.Visual.Rotation, history.Visual.AngularVelocity,
                    naturalRotation, history.Target.AngularVelocity, baseDuration);
            }
        }

        /// <summary>
        /// Exposes the projected target rather than the smoothed visual state.
        /// </summary>
        internal bool TryGetTargetState(uint entityId, out RemoteEntityState state)
        {
            if (!entities.TryGetValue(entityId, out EntityHistory history))
            {
                state = default;
                return false;
            }

            state = history.Target;
            return true;
        }

        /// <summary>
        /// Largest distance an entity could plausibly cover in the given age, floored at
        /// MaxDeviationM.
        /// </summary>
        internal float ComputeTeleportThresholdM(double snapshotAgeMs)
        {
            float clampedAgeS = Mathf.Max(0f, (float)(snapshotAgeMs / 1000.0));
            // A missing or non-positive speed limit falls back to 5000 m/s.
            float cPrime = float.IsFinite(config.CPrimeMps) && config.CPrimeMps > 0f
                ? config.CPrimeMps
                : 5000f;
            // A non-finite acceleration uses the shared config ceiling; a negative one counts as
            // zero.
            float maxAccelMps2 = float.IsFinite(config.MaxLinearAccelerationMps2)
                ? Mathf.Max(0f, config.MaxLinearAccelerationMps2)
                : SharedMaxLinearAccelerationMps2;
            float maxSpeedMps = 0.99f * cPrime;
            // Age 0.1 s at 4950 m/s and 100 m/s² gives 2 × 4950 × 0.1 + 100 × 0.01 = 991 m.
            float maxPossibleTravelM = 2f * maxSpeedMps * clampedAgeS + maxAccelMps2 * clampedAgeS * clampedAgeS;
            return Mathf.Max(config.MaxDeviationM, maxPossibleTravelM);
        }

        private double ConnectionSilenceMs(double renderTimeMs)
        {
            // Zero before any snapshot, so nothing decays until the world has reported once.
            return hasWorldSnapshot ? Math.Max(0.0, renderTimeMs - lastWorldSnapshotReceivedAtMs) : 0.0;
        }

        private double SnapshotAgeMs(EntityHistory history, double renderTimeMs)
        {
            double serverNowMs = renderTimeMs - serverTimeOffsetMs;
            // Age against estimated server now, floored at zero so clock skew never yields a
            // negative age.
            return Math.Max(0.0, serverNowMs - history.LastServerTimeMs);
        }

        /// <summary>
        /// The duration floor keeps the divisions in the velocity evaluators defined.
        /// </summary>
        private static HermiteCurve2D CreateHermiteCurve(Vector2 p0, Vector2 v0, Vector2 p1, Vector2 v1, float duration)
        {
            return new HermiteCurve2D
            {
                P0 = p0,
                V0 = v0,
                P1 = p1,
                V1 = v1,
                Duration = Mathf.Max(0.001f, duration),
                T = 0f,
            };
        }

        /// <summary>
        /// Cubic Hermite basis; velocities are per second while t is normalized, so tangents are
        /// scaled by duration. t = 0 gives P0 and t = 1 gives P1.
        /// </summary>
        private static Vector2 EvaluateHermitePosition(in HermiteCurve2D curve, float t)
        {
            float clampedT = Mathf.Clamp01(t);
            float t2 = clampedT * clampedT;
            float t3 = t2 * clampedT;
            float h00 = 2f * t3 - 3f * t2 + 1f;
            float h10 = t3 - 2f * t2 + clampedT;
            float h01 = -2f * t3 + 3f * t2;
            float h11 = t3 - t2;
            float duration = curve.Duration;

            return new Vector2(
                h00 * curve.P0.x + h10 * curve.V0.x * duration + h01 * curve.P1.x + h11 * curve.V1.x * duration,
                h00 * curve.P0.y + h10 * curve.V0.y * duration + h01 * curve.P1.y + h11 * curve.V1.y * duration);
        }

        /// <summary>
        /// Derivative with respect to t divided by duration gives metres per second: V0 at t = 0
        /// and V1 at t = 1.
        /// </summary>
        private static Vector2 EvaluateHermiteVelocity(in HermiteCurve2D curve, float t)
        {
            if (curve.Duration <= 0f) return Vector2.zero;

            float clampedT = Mathf.Clamp01(t);
            float t2 = clampedT * clampedT;

            float h00 = 6f * t2 - 6f * clampedT;
            float h10 = 3f * t2 - 4f * clampedT + 1f;
            float h01 = -6f * t2 + 6f * clampedT;
            float h11 = 3f * t2 - 2f * clampedT;
            float duration = curve.Duration;

            float vx = (h00 * curve.P0.x + h10 * curve.V0.x * duration + h01 * curve.P1.x + h11 * curve.V1.x * duration) / duration;
            float vy = (h00 * curve.P0.y + h10 * curve.V0.y * duration + h01 * curve.P1.y + h11 * curve.V1.y * duration) / duration;
            return new Vector2(vx, vy);
        }

        private static HermiteRotationCurve CreateRotationCurve(float r0, float w0, float r1, float w1, float duration)
        {
            // R1 is rewritten as r0 plus the normalized difference, so the spline runs
            // continuously from r0 instead of across the angle wrap.
            float shortestEnd = Shared.Math.HermiteSpline.NormalizeAngleRad(r1 - r0);
            float continuousR1 = r0 + shortestEnd;
            return new HermiteRotationCurve
            {
                R0 = r0,
                W0 = w0,
                R1 = continuousR1,
                W1 = w1,
                Duration = Mathf.Max(0.001f, duration),
                T = 0f,
            };
        }

        /// <summary>
        /// Intermediate values can leave the normalized range because R1 is unwrapped, so the
        /// result is normalized.
        /// </summary>
        private static float EvaluateRotationHermite(in HermiteRotationCurve curve, float t)
        {
            float clampedT = Mathf.Clamp01(t);
            float t2 = clampedT * clampedT;
            float t3 = t2 * clampedT;
            float h00 = 2f * t3 - 3f * t2 + 1f;
            float h10 = t3 - 2f * t2 + clampedT;
            float h01 = -2f * t3 + 3f * t2;
            float h11 = t3 - t2;
            float duration = curve.Duration;

            float result = h00 * curve.R0 + h10 * curve.W0 * duration + h01 * curve.R1 + h11 * curve.W1 * duration;
            return NormalizeAngle(result);
        }

        /// <summary>
        /// A rate in radians per second; it is not normalized because it is not an angle.
        /// </summary>
        private static float EvaluateRotationHermiteDerivative(in HermiteRotationCurve curve, float t)
        {
            if (curve.Duration <= 0f) return 0f;

            float clampedT = Mathf.Clamp01(t);
            float t2 = clampedT * clampedT;
            float h00 = 6f * t2 - 6f * clampedT;
            float h10 = 3f * t2 - 4f * clampedT + 1f;
            float h01 = -6f * t2 + 6f * clampedT;
            float h11 = 3f * t2 - 2f * clampedT;
            float duration = curve.Duration;

            return (h00 * curve.R0 + h10 * curve.W0 * duration + h01 * curve.R1 + h11 * curve.W1 * duration) / duration;
        }

        /// <summary>
        /// Euclidean distance in metres.
        /// </summary>
        private static float Distance(Vector2 a, Vector2 b)
        {
            float dx = a.x - b.x;
            float dy = a.y - b.y;
            return Mathf.Sqrt(dx * dx + dy * dy);
        }

        private static float NormalizeAngle(float angle)
        {
            return Shared.Math.HermiteSpline.NormalizeAngleRad(angle);
        }

        /// <summary>
        /// Called only by the fallback in AdvanceEntity where no rotation curve exists.
        /// </summary>
        private static float LerpAngle(float a, float b, float t)
        {
            return Shared.Math.HermiteSpline.LerpAngleRad(a, b, t);
        }

        /// <summary>
        /// Start and end positions and velocities, duration in seconds, and normalized progress T
        /// advanced by AdvanceEntity.
        /// </summary>
        private struct HermiteCurve2D
        {
            public Vector2 P0;
            public Vector2 V0;
            public Vector2 P1;
            public Vector2 V1;
            public float Duration;
            public float T;
        }

        /// <summary>
        /// Same layout for angles; R1 is stored unwrapped relative to R0.
        /// </summary>
        private struct HermiteRotationCurve
        {
            public float R0;
            public float W0;
            public float R1;
            public float W1;
            public float Duration;
            public float T;
        }

        /// <summary>
        /// Visual is what renders, Target the projected goal, and Snapshot the last authoritative
        /// state that predictions are recomputed from.
        /// </summary>
        private sealed class EntityHistory
        {
            public RemoteEntityState Visual;
            public RemoteEntityState Target;
            public RemoteEntityState Snapshot;
            /// <summary>
            /// Null whenever no position curve is running.
            /// </summary>
            public HermiteCurve2D? Curve;
            public HermiteRotationCurve? RotationCurve;
            /// <summary>
            /// Server stamp used for ordering and for snapshot age.
            /// </summary>
            public double LastServerTimeMs;
            /// <summary>
            /// Local receive time, compared by RemoveEntitiesOlderThan.
            /// </summary>
            public double LastReceivedAtMs;
            public double LastRenderTimeMs;
            /// <summary>
            /// Threshold fixed when the snapshot arrived; AdvanceEntity uses it as a lower bound
            /// while a curve or guard is active.
            /// </summary>
            public float CurveTeleportThresholdM;
            /// <summary>
            /// Set by each accepted snapshot and cleared on a snap, a finished curve or a no-curve
            /// step.
            /// </summary>
            public bool HasPendingSnapshotGuard;
        }
    }

    /// <summary>Render-time world settings.</summary>
    public struct LocationConfigSnapshot
    {
        public bool IsToroidal;
        public float WorldWidthM;
        public float WorldHeightM;
        public float CPrime;
        public bool UseAsteroidLightDelay;
        public float BaseDelayMs;
        public float MaxLightDelayMs;

        /// <summary>
        /// A bounded 4000 m by 4000 m world whose CPrime equals the 5000 fallback used by
        /// ComputeTeleportThresholdM.
        /// </summary>
        public static LocationConfigSnapshot DefaultSandbox => new LocationConfigSnapshot
        {
            IsToroidal = false,
            WorldWidthM = 4000f,
            WorldHeightM = 4000f,
            CPrime = 5000f,
            UseAsteroidLightDelay = true,
            BaseDelayMs = 100f,
            MaxLightDelayMs = 2000f,
        };
    }

    /// <summary>
    /// Snapshot-age retention settings for stale-history cleanup.
    ///
    /// Remote ships are bounded by visual ghost retention; roaming asteroids can legitimately
    /// wait much longer between authoritative updates.
    /// </summary>
    public struct WorldSnapshotRetentionPolicy
    {
        /// <summary>
        /// Milliseconds, the same unit as RemoveEntitiesOlderThan's maxAgeMs.
        /// </summary>
        public double RemoteEntityGhostTimeoutMs;
        public double AsteroidGhostTimeoutMs;
        public double AsteroidConnectionExtrapolationMs;

        /// <summary>
        /// Ships time out after 10 s and asteroids after 20 s.
        /// </summary>
        public static WorldSnapshotRetentionPolicy Default => new WorldSnapshotRetentionPolicy
        {
            RemoteEntityGhostTimeoutMs = 10000.0,
            AsteroidGhostTimeoutMs = 20000.0,
            AsteroidConnectionExtrapolationMs = 2000.0,
        };
    }
}
