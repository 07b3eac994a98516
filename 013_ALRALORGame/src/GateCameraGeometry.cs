/*
 * Decides whether a body, extrapolated from one visual sample, passes cleanly through a gate's
 * ring-shaped sections, and ranks the gates where it does. All geometry is measured in a Frame
 * whose local z is depth toward the gate plane and whose local xy distance from the z axis is the
 * radial coordinate. Forecast validates the inputs, requires a lit semaphore and a positive
 * plane-crossing time, then sweeps the body with SweepBody for pure translation or
 * SweepRotatingBody, which goes through SweepCurve's recursive subdivision. Choose then picks
 * among the eligible Candidates, and PathResult.Unknown is returned whenever a test can prove
 * neither Clear nor Hit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ALRALOR.Network.World;
using UnityEngine;

namespace ALRALOR.Game
{
    internal static partial class GateCameraGeometry
    {
        /// <summary>
        /// Rigid frame at the gate plane. Valid needs a finite origin, a unit rotation and a local
        /// up within about a quarter degree of world up, so the frame may only be yawed.
        /// </summary>
        internal readonly struct Frame
        {
            public readonly Vector3 Origin;
            public readonly Quaternion Rotation;
            public Frame(Vector3 origin, Quaternion rotation) { Origin = origin; Rotation = rotation; }
            public bool Valid => Finite(Origin) && Unit(Rotation) && Vector3.Dot(Rotation * Vector3.up, Vector3.up) > 0.99999f;
            public Vector3 ToLocal(Vector3 world) => Quaternion.Inverse(Rotation) * (world - Origin);
            public Vector3 ToWorld(Vector3 local) => Origin + Rotation * local;
            /// <summary>
            /// Applies only the inverse rotation, so velocities and corner offsets are not shifted
            /// by the origin.
            /// </summary>
            public Vector3 DirectionToLocal(Vector3 world) => Quaternion.Inverse(Rotation) * world;
        }

        internal enum BudgetResult { Unknown, Full, PartialTime }
        internal enum PathResult { Unknown, Clear, Hit }

        /// <summary>
        /// A depth slab [Near, Far] on local z intersected with the ring whose radial distance from
        /// the local z axis lies in [Inner, Outer]. An overlap with an Exact section is reported as
        /// Hit; with any other section it is Unknown.
        /// </summary>
        internal readonly struct Section
        {
            public readonly float Inner, Outer, Near, Far;
            public readonly bool Exact;
            public Section(float inner, float outer, float near, float far, bool exact)
            { Inner = inner; Outer = outer; Near = near; Far = far; Exact = exact; }
            public bool Valid => Finite(Inner) && Finite(Outer) && Finite(Near) && Finite(Far) && Inner > 0f && Outer >= Inner && Far >= Near;
        }

        internal readonly partial struct BodyPart
        {
            public readonly Bounds LocalBounds;
            public readonly Matrix4x4 PartToPivot;
            public readonly bool Exact;
            public BodyPart(Bounds bounds, Matrix4x4 partToPivot, bool exact)
            { LocalBounds = bounds; PartToPivot = partToPivot; Exact = exact; }
        }

        /// <summary>
        /// One pose with its linear velocity and yaw rate. The frame, time and generation fields
        /// let Coherent check that the pose and its derivatives were sampled together.
        /// </summary>
        internal readonly struct VisualSample
        {
            public readonly Pose Pose;
            public readonly Vector3 Velocity;
            public readonly float YawRate;
            public readonly int PoseFrame;
            public readonly int DerivativeFrame;
            public readonly double PoseTimeMs;
            public readonly double DerivativeTimeMs;
            public readonly long PoseGeneration;
            public readonly long DerivativeGeneration;
            public readonly bool Discontinuous;
            public VisualSample(Pose pose, Vector3 velocity, float yawRate,
                int poseFrame, double poseTimeMs, int derivativeFrame, double derivativeTimeMs,
                long poseGeneration, long derivativeGeneration, bool discontinuous)
            {
                Pose = pose; Velocity = velocity; YawRate = yawRate;
                PoseFrame = poseFrame; DerivativeFrame = derivativeFrame;
                PoseTimeMs = poseTimeMs; DerivativeTimeMs = derivativeTimeMs;
                PoseGeneration = poseGeneration; DerivativeGeneration = derivativeGeneration;
                Discontinuous = discontinuous;
            }
            /// <summary>
            /// Frame, time and generation must match pairwise, so a velocity taken from a different
            /// frame or generation than the pose is rejected.
            /// </summary>
            public bool Coherent
            {
                get
                {
                    return !Discontinuous && Finite(Pose.position) && Unit(Pose.rotation)
                           && Finite(Velocity) && Finite(YawRate) && !double.IsNaN(PoseTimeMs)
                           && !double.IsInfinity(PoseTimeMs)
                           && PoseFrame >= 0 && PoseFrame == DerivativeFrame
                           && PoseTimeMs == DerivativeTimeMs
                           && PoseGeneration >= 0 && PoseGeneration == DerivativeGeneration;
                }
            }
            /// <summary>
            /// Linear extrapolation. Position advances by Velocity*t, and the rotation is yawed
            /// about world up by YawRate*t degrees, applied on the left. YawRate is therefore in
            /// degrees per unit of t.
            /// </summary>
            public Pose At(float t) => new Pose(
                Pose.position + Velocity * t,
                Quaternion.AngleAxis(YawRate * t, Vector3.up) * Pose.rotation);
        }

        internal readonly struct Candidate
        {
            public readonly string Session;
            public readonly string Sector;
            public readonly string Id;
            public readonly string Destination;
            public readonly long Generation;
            public readonly bool ReadyWorkingRoute;
            public readonly bool WorkingBodySide;
            public readonly float BodyPlaneTime;
            public readonly PathResult BodyPath;
            public Candidate(string session, string sector, string id, string destination,
                long generation, bool readyWorkingRoute, bool workingBodySide,
                float time, PathResult bodyPath)
            {
                Session = session; Sector = sector; Id = id; Destination = destination;
                Generation = generation; ReadyWorkingRoute = readyWorkingRoute;
                WorkingBodySide = workingBodySide; BodyPlaneTime = time; BodyPath = bodyPath;
            }
            /// <summary>
            /// Each string field is prefixed with its length, so fields cannot run into each other.
            /// For example, session "ab", sector "s1", id "7", destination "3:9" and generation 5
            /// give "2:ab2:s11:73:3:9:5". A null field contributes an empty length and text.
            /// </summary>
            public string Key => Session?.Length + ":" + Session + Sector?.Length + ":" + Sector +
                Id?.Length + ":" + Id + Destination?.Length + ":" + Destination + ":" + Generation;
            /// <summary>
            /// Only candidates with all identifiers present, a finite positive plane time and a
            /// proven Clear body path can be chosen.
            /// </summary>
            public bool Eligible => !string.IsNullOrEmpty(Session) && !string.IsNullOrEmpty(Sector)
                && !string.IsNullOrEmpty(Id) && !string.IsNullOrEmpty(Destination)
                && Generation >= 0 && ReadyWorkingRoute && WorkingBodySide
                && Finite(BodyPlaneTime) && BodyPlaneTime > 0f
                && BodyPath == PathResult.Clear;
        }

        /// <summary>
        /// Returns the eligible candidate with the smallest BodyPlaneTime. Equal times go to the
        /// ordinally smaller Id, so ties between different Ids do not depend on enumeration order.
        /// Null input, empty input or no eligible entry gives null.
        /// </summary>
        public static Candidate? Choose(IEnumerable<Candidate> candidates)
        {
            Candidate? earliest = null;
            if (candidates == null) return null;
            foreach (Candidate candidate in candidates)
                if (candidate.Eligible && (!earliest.HasValue ||
                    candidate.BodyPlaneTime < earliest.Value.BodyPlaneTime ||
                    (candidate.BodyPlaneTime == earliest.Value.BodyPlaneTime &&
                     string.CompareOrdinal(candidate.Id, earliest.Value.Id) < 0)))
                    earliest = candidate;
            return earliest;
        }

        public static Candidate? Forecast(string session, string sector, long generation,
            in JumpGateSnapshot gate, GateReadinessState? readiness, GateLaunchPhase? launch,
            VisualSample sample, Frame frame, BodyPart[] parts, Section[] sections,
            float horizon, float closingEpsilon, float curveTolerance, int curveDepth)
        {
            // Any invalid or missing input returns null rather than a partial candidate.
            // TryPlaneTime also supplies the ranking time here.
            if (!sample.Coherent || sample.PoseGeneration != generation
                || !readiness.HasValue || !launch.HasValue
                || gate.Id == 0 || gate.DestinationSectorId <= 0 || gate.DestinationJumpPointId <= 0
                || !GateSkyLatchModel.IsCaliberSupported(gate)
                || !ValidSections(sections) || !ValidBody(sample.Pose, parts, frame)
                || !Finite(horizon) || horizon <= 0f
                || !TryPlaneTime(sample.Pose.position, sample.Velocity, frame, closingEpsilon, out float planeTime))
                return null;
            GateSemaphoreState target = GateSemaphoreModel.EvaluateWithLaunch(gate, readiness.Value, launch.Value);
            // Only a Lit semaphore state can yield a candidate.
            if (target != GateSemaphoreState.Lit) return null;

            // Places every corner of every part at the horizon pose and keeps the largest local z.
            // The forecast is kept only if the whole body ends below the smallest Near of all
            // sections, meaning it has fully passed every section within the horizon.
            Pose predicted = sample.At(horizon);
            float maximumBodyZ = float.NegativeInfinity;
            foreach (BodyPart part in parts)
                for (int corner = 0; corner < 8; corner++)
                    maximumBodyZ = Mathf.Max(maximumBodyZ, frame.ToLocal(
                        predicted.position + predicted.rotation * part.Corner(corner)).z);
            float nearestNear = float.PositiveInfinity;
            foreach (Section section in sections) nearestNear = Mathf.Min(nearestNear, section.Near);
            if (maximumBodyZ >= nearestNear) return null;

            // With zero yaw the body only translates, so the straight corner sweep is sufficient.
            // Otherwise the curved sweep is used, and it can only return Clear or Unknown.
            PathResult path = sample.YawRate == 0f ? SweepBody(sample.Pose, predicted.position, parts, frame, sections)
                : SweepRotatingBody(sample, horizon, parts, frame, sections, curveTolerance, curveDepth);
            // ReadyWorkingRoute is always true at this point because of the Lit check above.
            // Eligible then filters on the plane time and on a Clear path.
            Candidate candidate = new Candidate(
                session, sector, gate.Id.ToString(CultureInfo.InvariantCulture),
                gate.DestinationSectorId + ":" + gate.DestinationJumpPointId.ToString(CultureInfo.InvariantCulture),
                generation, target == GateSemaphoreState.Lit, true, planeTime, path);
            return candidate.Eligible ? candidate : null;
        }

        /// <summary>
        /// Builds one non-Exact part per active renderer. A null pivot gives an empty array, which
        /// ValidBody later rejects.
        /// </summary>
        public static BodyPart[] ReadVisibleBodyBounds(Transform pivot)
        {
            if (pivot == null) return Array.Empty<BodyPart>();
            List<BodyPart> parts = new List<BodyPart>();
            foreach (Renderer renderer in OwnShipWindowMaskSelection.CollectSources(pivot, null))
            {
                if (!renderer.gameObject.activeInHierarchy) continue;
                parts.Add(new BodyPart(
                    renderer.localBounds,
                    Matrix4x4.TRS(pivot.position, pivot.rotation, Vector3.one).inverse * renderer.localToWorldMatrix,
                    false));
            }
            return parts.ToArray();
        }

        /// <summary>
        /// Leaves q unchanged if it is already inside the radius. Otherwise it pulls q radially to
        /// radius minus margin. For example, q=(6,8), radius 5 and margin 1 give q*0.4=(2.4,3.2),
        /// whose length is 4. Requires 0 &lt; margin &lt; radius.
        /// </summary>
        public static bool TryThinNearest(Vector2 q, float radius, float margin, out Vector2 nearest)
        {
            nearest = q;
            if (!Finite(q.x) || !Finite(q.y) || !Finite(radius) || !Finite(margin)
                || radius <= 0f || margin <= 0f || margin >= radius) return false;
            float r = q.magnitude;
            if (!Finite(r)) return false;
            if (r < radius) return true;
            nearest = q * ((radius - margin) / r);
            return true;
        }

        internal static bool Finite(float x) => !float.IsNaN(x) && !float.IsInfinity(x);
        internal static bool Finite(Vector3 x) => Finite(x.x) && Finite(x.y) && Finite(x.z);
        /// <summary>
        /// Accepts a quaternion whose squared norm is within 0.001 of 1.
        /// </summary>
        private static bool Unit(Quaternion q) => Finite(q.x) && Finite(q.y) && Finite(q.z) && Finite(q.w)
                                                 && Mathf.Abs(Quaternion.Dot(q, q) - 1f) < 0.001f;

        /// <summary>
        /// Time until the position reaches local z = 0 at the current closing speed. For example,
        /// depth 30 and local z velocity -10 give 3. Fails if the position is at or behind the
        /// plane or the closing speed is not above closingEpsilon.
        /// </summary>
        public static bool TryPlaneTime(Vector3 position, Vector3 velocity, Frame frame,
            float closingEpsilon, out float time)
        {
            time = 0f;
            if (!frame.Valid || !Finite(position) || !Finite(velocity) || !Finite(closingEpsilon) || closingEpsilon <= 0f)
                return false;
            float depth = frame.ToLocal(position).z;
            float closing = -frame.DirectionToLocal(velocity).z;
            if (depth <= 0f || closing <= closingEpsilon) return false;
            time = depth / closing;
            return Finite(time) && time > 0f;
        }

        /// <summary>
        /// The required time is the largest of comfortableTime, distance/maxSpeed and
        /// angle/maxDegreesPerSecond. For example, distance 40 at speed 20 gives 2, angle 90 at 60
        /// gives 1.5, and comfort 1 then makes 2 the requirement. Available 1.8 therefore gives
        /// PartialTime.
        /// </summary>
        public static BudgetResult TimeBudget(float distance, float angle, float available,
            float comfortableTime, float maxSpeed, float maxDegreesPerSecond)
        {
            if (!Finite(distance) || !Finite(angle) || !Finite(available) || !Finite(comfortableTime)
                || !Finite(maxSpeed) || !Finite(maxDegreesPerSecond)
                || distance < 0f || angle < 0f || available < 0f || comfortableTime <= 0f
                || maxSpeed <= 0f || maxDegreesPerSecond <= 0f) return BudgetResult.Unknown;
            float required = Mathf.Max(comfortableTime, Mathf.Max(distance / maxSpeed,
                angle / maxDegreesPerSecond));
            return available >= required ? BudgetResult.Full : BudgetResult.PartialTime;
        }

        /// <summary>
        /// For each section, clips the segment to the section's depth slab and tests the clipped
        /// piece's radial range against the ring. A single overlap with an Exact section returns
        /// Hit at once. Overlaps with non-Exact sections leave Unknown unless a later section is an
        /// Exact hit.
        /// </summary>
        public static PathResult SweepSegment(Vector3 a, Vector3 b, Section[] sections)
        {
            if (!Finite(a) || !Finite(b) || !ValidSections(sections)) return PathResult.Unknown;
            bool overlapped = false;
            foreach (Section section in sections)
            {
                if (!ClipDepth(a.z, b.z, section.Near, section.Far, out float enter, out float exit)) continue;
                RadialRange(Vector3.LerpUnclamped(a, b, enter), Vector3.LerpUnclamped(a, b, exit),
                    out float minimum, out float maximum);
                if (maximum < section.Inner || minimum > section.Outer) continue;
                if (section.Exact) return PathResult.Hit;
                overlapped = true;
            }
            return overlapped ? PathResult.Unknown : PathResult.Clear;
        }

        /// <summary>
        /// Tests a curve over [start, end] whose acceleration magnitude is bounded by
        /// accelerationBound. maxDepth above 24 is refused, and at most 4096 intervals are examined
        /// across the whole recursion.
        /// </summary>
        public static PathResult SweepCurve(Func<float, Vector3> curve, float start, float end,
            float accelerationBound, float errorTolerance, int maxDepth, Section[] sections)
        {
            if (curve == null || !Finite(start) || !Finite(end) || end <= start
                || !Finite(accelerationBound) || accelerationBound < 0f || !Finite(errorTolerance)
                || errorTolerance <= 0f || maxDepth < 0 || maxDepth > 24 || !ValidSections(sections))
                return PathResult.Unknown;
            int remaining = 4096;
            return CurveInterval(curve, start, end, accelerationBound, errorTolerance, maxDepth, sections, ref remaining);
        }

        /// <summary>
        /// The shared counter is decremented on every entry, so an exhausted budget turns the
        /// remaining intervals into Unknown.
        /// </summary>
        private static PathResult CurveInterval(Func<float, Vector3> curve, float t0, float t1,
            float acceleration, float tolerance, int depth, Section[] sections, ref int remaining)
        {
            if (remaining-- <= 0) return PathResult.Unknown;
            Vector3 a = curve(t0), b = curve(t1);
            if (!Finite(a) || !Finite(b)) return PathResult.Unknown;
            float dt = t1 - t0;
            // Bound on how far a curve with acceleration at most A can stray from its chord over
            // dt: A*dt^2/8. For example, A=2 and dt=2 give 1. Each section is widened by this
            // amount in depth and radius.
            float error = acceleration * dt * dt / 8f;
            if (!Finite(error)) return PathResult.Unknown;
            // Stays true only if the chord misses every widened section. In that case the true
            // curve cannot touch any section, so the interval is Clear.
            bool overlapped = true;
            foreach (Section expanded in sections)
            {
                Section section = new Section(expanded.Inner, expanded.Outer,
                    expanded.Near - error, expanded.Far + error, expanded.Exact);
                if (!ClipDepth(a.z, b.z, section.Near, section.Far, out float enter, out float exit)) continue;
                RadialRange(Vector3.LerpUnclamped(a, b, enter), Vector3.LerpUnclamped(a, b, exit),
                    out float minimum, out float maximum);
                if (maximum + error >= section.Inner && minimum - error <= section.Outer) overlapped = false;
            }
            if (overlapped) return PathResult.Clear;
            float mid = (t0 + t1) * 0.5f;
            // Point samples at both ends and the midpoint are degenerate segments. ClipDepth then
            // tests containment and RadialRange gives a single radius, so an Exact section
            // produces a certain Hit.
            foreach (float t in new[] { t0, mid, t1 })
            {
                PathResult exact = SweepSegment(curve(t), curve(t), sections);
                if (exact == PathResult.Hit) return PathResult.Hit;
            }
            // Zero acceleration means the curve equals its chord, so the unwidened segment test is
            // exact.
            if (acceleration == 0f)
                return SweepSegment(a, b, sections);
            // Stops as Unknown when depth is spent, the error is already within tolerance, or
            // float precision leaves no distinct midpoint.
            if (depth == 0 || error <= tolerance || mid <= t0 || mid >= t1) return PathResult.Unknown;
            PathResult first = CurveInterval(curve, t0, mid, acceleration, tolerance, depth - 1, sections, ref remaining);
            if (first == PathResult.Hit) return first;
            PathResult second = CurveInterval(curve, mid, t1, acceleration, tolerance, depth - 1, sections, ref remaining);
            if (second == PathResult.Hit) return second;
            // A Hit in either half wins. Otherwise the interval is Clear only if both halves
            // proved Clear.
            if (first != PathResult.Clear || second != PathResult.Clear) return PathResult.Unknown;
            return PathResult.Clear;
        }

        /// <summary>
        /// Sweeps each part corner along the pivot's straight path with the rotation held at
        /// from.rotation. A non-Exact result becomes Unknown as soon as any corner reaches the
        /// Inner radius inside a section's depth window, so Clear means every corner stayed within
        /// the ring's hole.
        /// </summary>
        public static PathResult SweepBody(Pose from, Vector3 to, BodyPart[] parts, Frame frame, Section[] sections)
        {
            if (!ValidBody(from, parts, frame) || !Finite(to) || !ValidSections(sections)) return PathResult.Unknown;
            Vector3 start = frame.ToLocal(from.position), end = frame.ToLocal(to);
            bool unknown = false;
            foreach (BodyPart part in parts)
            {
                Vector3[] offsets = new Vector3[8];
                float minimumOffset = float.PositiveInfinity, maximumOffset = float.NegativeInfinity;
                for (int corner = 0; corner < 8; corner++)
                {
                    offsets[corner] = frame.DirectionToLocal(from.rotation * part.Corner(corner));
                    minimumOffset = Mathf.Min(minimumOffset, offsets[corner].z);
                    maximumOffset = Mathf.Max(maximumOffset, offsets[corner].z);
                }
                foreach (Section section in sections)
                {
                    // Corner z equals pivot z plus the offset z, so widening the slab to [Near -
                    // max offset, Far - min offset] covers every pivot depth at which some corner
                    // can be inside the section.
                    if (!ClipDepth(start.z, end.z, section.Near - maximumOffset, section.Far - minimumOffset,
                        out float enter, out float exit)) continue;
                    foreach (Vector3 offset in offsets)
                    {
                        Vector3 a = start + offset, b = end + offset;
                        // Only when both the part and the section are Exact is a precise
                        // per-corner test allowed to report Hit.
                        if (part.Exact && section.Exact &&
                            SweepSegment(a, b, new[] { section }) == PathResult.Hit) return PathResult.Hit;
                        RadialRange(Vector3.LerpUnclamped(a, b, enter), Vector3.LerpUnclamped(a, b, exit),
                            out float minimum, out float maximum);
                        if (maximum >= section.Inner) unknown = true;
                    }
                }
            }
            return unknown ? PathResult.Unknown : PathResult.Clear;
        }

        /// <summary>
        /// Tests each corner's curved path over [0, horizon] against sections reduced to their
        /// Inner radius over all depths. The result can only be Clear or Unknown, never Hit.
        /// </summary>
        public static PathResult SweepRotatingBody(VisualSample sample, float horizon,
            BodyPart[] parts, Frame frame, Section[] sections, float errorTolerance, int maxDepth)
        {
            if (!sample.Coherent || !ValidBody(sample.Pose, parts, frame) || !ValidSections(sections))
                return PathResult.Unknown;
            Section[] innerBounds = new Section[sections.Length];
            for (int index = 0; index < sections.Length; index++)
            {
                // The full float range for depth and Outer makes any approach to the Inner radius
                // count as an overlap, wherever it happens along z.
                innerBounds[index] = new Section(sections[index].Inner, float.MaxValue,
                    float.MinValue, float.MaxValue, false);
            }
            foreach (BodyPart part in parts)
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 local = part.Corner(corner);
                    float omega = sample.YawRate * Mathf.Deg2Rad;
                    // Centripetal bound omega^2*r, where r is the corner's distance from the
                    // pivot, since the linear velocity adds no acceleration. omega is converted to
                    // radians because YawRate is in degrees.
                    float acceleration = omega * omega * local.magnitude;
                    PathResult result = SweepCurve(t =>
                    {
                        Pose p = sample.At(t);
                        return frame.ToLocal(p.position + p.rotation * local);
                    }, 0f, horizon, acceleration, errorTolerance, maxDepth, innerBounds);
                    if (result != PathResult.Clear) return PathResult.Unknown;
                }
            return PathResult.Clear;
        }

        /// <summary>
        /// Gives the time window during which the body overlaps the slab |z| &lt;= halfDepth while
        /// closing at constant speed. A corner's z at time t is z0 - closing*t.
        /// </summary>
        public static bool TryBodyTimes(Pose pose, Vector3 velocity, BodyPart[] parts,
            Frame frame, float halfDepth, out float enter, out float exit)
        {
            enter = exit = 0f;
            if (!ValidBody(pose, parts, frame) || !Finite(velocity) || !Finite(halfDepth) || halfDepth < 0f)
                return false;
            float closing = -frame.DirectionToLocal(velocity).z;
            if (closing <= 0f) return false;
            float minimumOffset = float.PositiveInfinity, maximumOffset = float.NegativeInfinity;
            foreach (BodyPart part in parts)
                for (int corner = 0; corner < 8; corner++)
                {
                    float offset = frame.ToLocal(pose.position + pose.rotation * part.Corner(corner)).z;
                    minimumOffset = Mathf.Min(minimumOffset, offset);
                    maximumOffset = Mathf.Max(maximumOffset, offset);
                }
            // For example, min z 10, max z 14, halfDepth 1 and closing 5 give enter 1.8 and exit
            // 3. enter may be negative if the body already overlaps, but exit must be positive.
            enter = (minimumOffset - halfDepth) / closing;
            exit = (maximumOffset + halfDepth) / closing;
            return Finite(enter) && Finite(exit) && exit > 0f;
        }

        /// <summary>
        /// Replays camera follow steps against the sample's extrapolated poses. The result has
        /// steps+1 entries, where entry 0 is the current eye and look. Any non-finite step fails
        /// and leaves predicted null.
        /// </summary>
        public static bool TryDryRun(CameraFollowMotionState live, VisualSample sample,
            Vector3 eye, Quaternion look, Vector3 desiredShoulderLocal, bool orbiting,
            float positionSmooth, float rotationSmooth, float dt, int steps, out Pose[] predicted)
        {
            predicted = null;
            if (live == null || !sample.Coherent || !Finite(eye) || !Unit(look)
                || !Finite(desiredShoulderLocal) || !Finite(live.Velocity) || !Finite(dt) || dt <= 0f
                || steps < 1 || steps > 10000 || !Finite(positionSmooth) || positionSmooth <= 0f
                || !Finite(rotationSmooth) || rotationSmooth <= 0f) return false;
            // Uses a fresh state synchronized to the sample pivot, the eye and the live velocity,
            // so the live state is only read.
            CameraFollowMotionState state = new CameraFollowMotionState();
            state.Synchronize(sample.Pose.position, eye, live.Velocity);
            predicted = new Pose[steps + 1];
            predicted[0] = new Pose(eye, look);
            for (int frameIndex = 1; frameIndex <= steps; frameIndex++)
            {
                Pose future = sample.At(frameIndex * dt);
                state.Step(future.position, future.rotation, future.rotation * desiredShoulderLocal,
                    orbiting, positionSmooth, rotationSmooth, dt, ref eye, ref look);
                if (!Finite(eye) || !Unit(look)) { predicted = null; return false; }
                predicted[frameIndex] = new Pose(eye, look);
            }
            return true;
        }

        /// <summary>
        /// A cache hit requires a non-empty equal hash, equal non-negative generations, and two
        /// valid, non-singular affine matrices that are exactly equal.
        /// </summary>
        public static bool CacheMatches(string cachedHash, string actualHash,
            Matrix4x4 cachedTransform, Matrix4x4 actualTransform,
            long cachedGeneration, long generation)
        {
            return !string.IsNullOrEmpty(cachedHash) && cachedHash == actualHash
                && generation >= 0L && cachedGeneration == generation
                && ValidMatrix(cachedTransform) && ValidMatrix(actualTransform)
                && cachedTransform.Equals(actualTransform);
        }

        /// <summary>
        /// Shared precondition for body sweeps: a valid frame, a finite unit pose, and a non-empty
        /// array in which every part is Valid.
        /// </summary>
        private static bool ValidBody(Pose pose, BodyPart[] parts, Frame frame)
        {
            if (!frame.Valid || !Finite(pose.position) || !Unit(pose.rotation)
                || parts == null || parts.Length == 0) return false;
            foreach (BodyPart part in parts)
                if (!part.Valid) return false;
            return true;
        }
        private static bool ValidSections(Section[] sections)
        {
            if (sections == null || sections.Length == 0) return false;
            foreach (Section section in sections)
                if (!section.Valid) return false;
            return true;
        }

        /// <summary>
        /// Returns the parameter range [lo, hi] within [0,1] where the segment's z lies in [near,
        /// far]. For example, a=10, b=0, near 2 and far 6 give 0.4 to 0.8. It is computed in double
        /// to limit precision loss.
        /// </summary>
        private static bool ClipDepth(float a, float b, float near, float far, out float lo, out float hi)
        {
            lo = 0f; hi = 1f;
            double delta = (double)b - a;
            // A segment of constant depth is either entirely inside or entirely outside the slab,
            // and keeps the full 0..1 range.
            if (delta == 0d) return a >= near && a <= far;
            double first = ((double)near - a) / delta, second = ((double)far - a) / delta;
            lo = (float)Math.Max(0d, Math.Min(first, second));
            hi = (float)Math.Min(1d, Math.Max(first, second));
            return lo <= hi;
        }

        /// <summary>
        /// min is the distance from the z axis to the closest point of the segment's xy projection.
        /// max is taken at an endpoint, because distance is convex along a segment. For example,
        /// a=(-3,4) and b=(3,4) give min 4 and max 5.
        /// </summary>
        private static void RadialRange(Vector3 a, Vector3 b, out float min, out float max)
        {
            double dx = (double)b.x - a.x, dy = (double)b.y - a.y;
            double denom = dx * dx + dy * dy;
            double t = denom > 0d ? Math.Max(0d, Math.Min(1d, -((double)a.x * dx + (double)a.y * dy) / denom)) : 0d;
            double x = a.x + t * dx, y = a.y + t * dy;
            min = (float)Math.Sqrt(x * x + y * y);
            max = (float)Math.Sqrt(Math.Max((double)a.x * a.x + (double)a.y * a.y,
                (double)b.x * b.x + (double)b.y * b.y));
        }

        /// <summary>
        /// Requires all sixteen entries to be finite, a bottom row of 0,0,0,1, and a determinant
        /// whose magnitude is above 1e-12.
        /// </summary>
        private static bool ValidMatrix(Matrix4x4 m)
        {
            for (int index = 0; index < 16; index++) if (!Finite(m[index])) return false;
            return m.m30 == 0f && m.m31 == 0f && m.m32 == 0f && m.m33 == 1f
                   && Finite(m.determinant) && Mathf.Abs(m.determinant) > 0.000000000001f;
        }
    }
}
