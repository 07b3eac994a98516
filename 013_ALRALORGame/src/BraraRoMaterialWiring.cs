using System;
using UnityEngine;
using UnityEngine.Rendering;
using ALRALOR.Shared.Sky.V5.Adapters;
using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Physics;
using ALRALOR.Shared.Sky.V5.Relativity;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;
using Vector4 = UnityEngine.Vector4;
using Desc = UnityEngine.RenderTextureDescriptor;

namespace ALRALOR.Game
{
    /// <summary>
    /// Render-time runtime of the brararo path: per-camera frame binding, the
    /// skybox Doppler scoping around each camera's render pass, the beta-ceiling /
    /// predicted-destination / sector mapping view contexts, and material helpers.
    /// </summary>
    public static class BraraRoViewContexts
    {
        /// <summary>
        /// True while BeginSky and EndSky are attached to the render pipeline events.
        /// </summary>
        static bool subscribed;
        // Frame and target last observed for the main and gate-window cameras while benchmarking.
        internal static int RenderFrame;
        internal static int WindowRenderFrame;
        internal static Desc MainTarget;
        internal static Desc WindowTarget;
        public const string MainCameraId = "main-camera";
        public const string GateWindowCameraId = "gate-window";
        // Ceiling beta margin: keeps beta strictly below the maximum.
        const double CeilingMargin = 0.999999;
        /// <summary>
        /// Frame per camera; at most one entry per camera, replaced on each Bind.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<Camera, BraraRoFrame> Active
            = new System.Collections.Generic.Dictionary<Camera, BraraRoFrame>();

        /// <summary>
        /// One entry per camera currently between begin and end, null for cameras without an
        /// applicable frame, so nested renders restore the right outer sky.
        /// </summary>
        static readonly System.Collections.Generic.Stack<BraraRoFrame> Rendering
            = new System.Collections.Generic.Stack<BraraRoFrame>();

        public static bool Benchmarking { get; internal set; }

        /// <summary>Records the render target of a camera while benchmarking,
        /// without influencing rendering.</summary>
        public static void ObserveRenderTarget(Camera camera, Desc target)
        {
            if (!Benchmarking || camera == null) return;
            // Any other camera with a bound frame or a gate preview component counts as the gate
            // window.
            if (camera == Camera.main)
            {
                MainTarget = target;
                RenderFrame = Time.frameCount;
            }
            else if (ForCamera(camera) != null
                || camera.GetComponent<GatePreviewCamera>() != null)
            {
                WindowTarget = target;
                WindowRenderFrame = Time.frameCount;
            }
        }

        public static BraraRoFrame ForCamera(Camera camera)
        {
            return camera != null && Active.TryGetValue(camera, out var frame)
                ? frame
                : null;
        }

        internal static void Bind(BraraRoViewContextSource source, BraraRoFrame next)
        {
            var current = source.Frame;
            // Only removes the old entry if it is still the active one, so a newer frame bound by
            // another source for the same camera survives.
            if (current?.Camera != null && ForCamera(current.Camera) == current)
                Active.Remove(current.Camera);
            source.Frame = next;
            if (next?.Camera != null) Active[next.Camera] = next;
            // Subscribes lazily on the first active frame; UnsubscribeIfIdle then detaches once
            // nothing is bound or rendering.
            if (!subscribed && Active.Count != 0)
            {
                RenderPipelineManager.beginCameraRendering += BeginSky;
                RenderPipelineManager.endCameraRendering += EndSky;
                subscribed = true;
            }
            UnsubscribeIfIdle();
        }

        static void UnsubscribeIfIdle()
        {
            // Stays subscribed while a render is in progress so the matching EndSky still pops the
            // stack.
            if (!subscribed || Active.Count != 0 || Rendering.Count != 0) return;
            RenderPipelineManager.beginCameraRendering -= BeginSky;
            RenderPipelineManager.endCameraRendering -= EndSky;
            subscribed = false;
        }

        // Scope the Doppler context to camera N's own skybox between
        // BeginCameraRendering(N) and EndCameraRendering(N), and restore on end so a
        // following camera never inherits a leaked context. The skybox is the render
        // settings skybox for Skybox clear flags, or an enabled per-camera Skybox component.
        internal static void BeginSky(ScriptableRenderContext context, Camera camera)
        {
            // Restore before resolving: an outer camera's sky must not leak into this camera.
            if (Rendering.Count != 0) ClearSky(Rendering.Peek());
            var frame = ForCamera(camera);
            Material skybox = camera.clearFlags == CameraClearFlags.Skybox
                ? RenderSettings.skybox : null;
            // An enabled Skybox component with a material overrides the render settings skybox.
            if (camera.TryGetComponent<Skybox>(out var overlay)
                && overlay.enabled && overlay.material != null)
                skybox = overlay.material;
            // The frame applies only to the very skybox material of its own set, and only if that
            // shader has the motion property.
            if (frame == null || !frame.IsMoving || frame.Curve == null
                || !ReferenceEquals(frame.Set.Skybox, skybox)
                || !skybox.HasProperty(SkyV7.SkyV7Doppler.MotionId))
                frame = null;
            // Null is pushed too, keeping pushes and pops balanced with EndSky.
            Rendering.Push(frame);
            frame?.SetBackground(skybox);
        }

        internal static void EndSky(ScriptableRenderContext context, Camera camera)
        {
            // Guards against an end without a begin, such as an end arriving after subscribing
            // mid-frame.
            if (Rendering.Count == 0) return;
            ClearSky(Rendering.Pop());
            if (Rendering.Count != 0)
            {
                var outer = Rendering.Peek();
                // Re-applies the outer camera's sky that BeginSky cleared for the nested one.
                if (outer != null && outer.Set.Skybox != null)
                    outer.SetBackground(outer.Set.Skybox);
            }
            UnsubscribeIfIdle();
        }

        static void ClearSky(BraraRoFrame frame)
        {
            if (frame?.Set.Skybox != null)
                frame.Set.Skybox.SetVector(SkyV7.SkyV7Doppler.MotionId, Vector4.zero);
        }

        /// <summary>The capacity current at send time: current speed of light when positive, else 5000 m/s (default c').</summary>
        public static double ResolveCPrime(float currentSpeedOfLightMps)
        {
            // NaN fails the positive test, so NaN, zero, negative and infinite all fall back to
            // 5000.
            return currentSpeedOfLightMps > 0.0f && !float.IsInfinity(currentSpeedOfLightMps)
                ? currentSpeedOfLightMps
                : 5000.0;
        }

        /// <summary>Plane velocity (m/s) to world-space velocity through the shared handedness mapping.</summary>
        public static Vector3 PlaneVelocityToWorld(Vector2 planeVelocity)
        {
            return ALRALOR.Network.PlaneMapping.PlanePositionToWorld(planeVelocity, 0.0f);
        }

        /// <summary>
        /// Project a plane velocity through the source gate and its destination twin.
        /// Delegates to the shared GateTransitVelocity.
        /// </summary>
        public static Vector2 PredictThroughGatePair(
            Vector2 planeVelocity,
            float sourceGateRotationDeg,
            float twinGateRotationDeg,
            double destinationCPrime)
        {
            // The shared math types differ from Unity's, hence the conversions in and out.
            var result = GateTransitVelocity.MapThroughGatePair(
                new Shared.Math.Vector2(planeVelocity.x, planeVelocity.y),
                (float)sourceGateRotationDeg,
                (float)twinGateRotationDeg,
                (float)destinationCPrime);
            return new Vector2(result.X, result.Y);
        }

        public static string SectorKeyFor(int sectorId)
        {
            var key = SectorSkyIdentity.SectorKey(sectorId);
            // Falls back to "sector-<id>" with invariant digits when the identity has no key, so
            // e.g. -3 gives "sector--3".
            return key.Length > 0 ? key : "sector-" + sectorId.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public static SkyQualityProfile CurrentProfile =>
            Application.platform == RuntimePlatform.WebGLPlayer
                ? SkyQualityProfile.WebGLLight
                : SkyQualityProfile.StandaloneFull;

        /// <summary>Build the v5 radiance context for one rendered frame.</summary>
        public static RelativisticViewContext Create(
            Vector3 worldVelocity,
            double cPrime,
            int sectorId,
            SkyQualityProfile profile,
            double sessionSeconds,
            long frameId,
            string cameraId,
            bool predictedDestination)
        {
            // Invalid input yields a null context, which ApplyToMaterial treats as rest.
            if (!IsFinite(worldVelocity) || !(cPrime > 0.0) || double.IsInfinity(cPrime)
                || double.IsNaN(sessionSeconds))
                return null;
            var speed = Math.Sqrt((double)worldVelocity.x * worldVelocity.x
                + (double)worldVelocity.y * worldVelocity.y
                + (double)worldVelocity.z * worldVelocity.z);
            // Caps speed just under 0.999 c', e.g. c' = 5000 gives a ceiling of about 4994.995
            // m/s, keeping beta inside the factory's 0.999 limit after float rounding.
            var ceiling = 0.999 * cPrime * CeilingMargin;
            // Rescales while keeping direction; zero velocity never exceeds the ceiling, so no
            // division by zero.
            if (speed > ceiling) worldVelocity *= (float)(ceiling / speed);
            var velocity = new Shared.Math.Vector3((float)worldVelocity.x, (float)worldVelocity.y, (float)worldVelocity.z);
            var clock = new SkyAnimationTime(
                new AnimationVersion("sky-animation-v1"), sessionSeconds);
            var sector = SectorKeyFor(sectorId);
            // Negative frame ids are clamped to zero.
            var frame = Math.Max(0L, frameId);
            if (!predictedDestination)
                return RelativisticViewContext.Create(
                    sector, cPrime, velocity,
                    "relativistic-transform-v1", "radiance-v1",
                    profile, clock, frame, cameraId);
            return PredictedDestinationRelativisticContext.Create(
                sector, cPrime, velocity,
                "relativistic-transform-v1", "radiance-v1",
                profile, clock, frame, cameraId);
        }

        public static void ApplyToMaterial(Material material, RelativisticViewContext context)
        {
            if (context is null)
            {
                // Null context means rest: zero beta, unit gamma.
                BraraRoMaterialFactory.SetRestContext(material);
                return;
            }
            var axis = new Vector3((float)context.VelocityAxis.X,
                (float)context.VelocityAxis.Y, (float)context.VelocityAxis.Z);
            BraraRoMaterialFactory.SetContext(material, axis, context.Beta, context.Gamma);
        }

        static bool IsFinite(Vector3 v)
        {
            return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z)
                && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);
        }
    }

    /// <summary>
    /// Gate-aperture frame: a plane through the gate's center with the gate's normal,
    /// and a radius. Directions whose forward ray crosses the plane within the radius
    /// look through the gate.
    /// </summary>
    public readonly struct BraraRoAperture
    {
        static readonly int ModeId = Shader.PropertyToID("_U2ApertureMode");
        static readonly int PlaneId = Shader.PropertyToID("_U2AperturePlane");
        static readonly int CircleId = Shader.PropertyToID("_U2ApertureCircle");

        public BraraRoAperture(BraraRoApertureMode mode, Vector3 center, Vector3 normal, float radius)
        {
            Mode = mode;
            Center = center;
            // A zero normal falls back to forward so the plane stays defined.
            Normal = normal.sqrMagnitude > 0.0f ? normal.normalized : Vector3.forward;
            Radius = radius;
        }

        public static BraraRoAperture None => new BraraRoAperture(BraraRoApertureMode.None, Vector3.zero, Vector3.forward, 0.0f);

        public BraraRoApertureMode Mode { get; }
        public Vector3 Center { get; }
        public Vector3 Normal { get; }
        public float Radius { get; }

        public void ApplyTo(Material material)
        {
            if (material == null) return;
            material.SetFloat(ModeId, (float)Mode);
            // Plane as (n, d) with d = n·center, so points p on the plane satisfy n·p = d.
            material.SetVector(PlaneId, new Vector4(Normal.x, Normal.y, Normal.z, Vector3.Dot(Normal, Center)));
            material.SetVector(CircleId, new Vector4(Center.x, Center.y, Center.z, Radius));
        }

        /// <summary>World-space hole test: a ray (origin, unit direction) crosses the
        /// aperture plane within the radius. A ray pointing away from the plane never crosses.</summary>
        public bool Contains(Vector3 origin, Vector3 direction)
        {
            var facing = Vector3.Dot(Normal, direction);
            // Rays nearly parallel to the plane never cross it.
            if (Mathf.Abs(facing) < 1e-6f) return false;
            var t = (Vector3.Dot(Normal, Center) - Vector3.Dot(Normal, origin)) / facing;
            // Only crossings in front of the origin count; behind or at the origin is excluded.
            if (t <= 0.0f) return false;
            var point = origin + direction * t;
            // Strictly inside the radius; a point on the rim is outside.
            return (point - Center).sqrMagnitude < Radius * Radius;
        }

        public static BraraRoApertureMode ModeOf(Material material)
        {
            return material != null && material.HasProperty(ModeId)
                ? (BraraRoApertureMode)Mathf.RoundToInt(material.GetFloat(ModeId))
                : BraraRoApertureMode.None;
        }
    }
}
