/*
 * Holds a debug freeze of the sky view. Begin captures a camera's pose and field of view, the
 * ship's pose, the sector and a visual velocity into static state. While that hold lasts,
 * ApplyCamera, HoldPlanePosition, VisualVelocity and FieldClock hand back the captured values
 * instead of live ones. Validate drops the hold when the sector changes, and Release restores the
 * ship's local pose and clears the hold.
 */
using System;
using System.Collections.Concurrent;
using ALRALOR.Shared.Proto;
using UnityEngine;
using UnityEngine.Rendering;

namespace ALRALOR.Game.SkyV7
{
    // DopplerBenchComponent: the copy built is in SkyV7.cs.

    public static class SkyV7DopplerBench
    {
        static Camera heldCamera;
        static Transform ship;
        static Pose shipWorld;
        static Pose shipLocal;
        static int sectorId;
        static Pose pose;
        static float fieldOfView;
        static Vector2? planePosition;
        static Vector2 velocity;
        static Clock ownField;
        static Clock windowField;

        /// <summary>
        /// Selects which component is shown during a hold; it is reset to All on every Begin and
        /// Release.
        /// </summary>
        internal static DopplerBenchComponent Component { get; private set; }

        internal static void NextComponent()
        {
            if (!Holding) return;
            // Cycles through every component, from All to ClearStars and back to All.
            Component = Component == DopplerBenchComponent.ClearStars
                ? DopplerBenchComponent.All : Component + 1;
            Debug.Log($"[SkyDoppler] component={Component} segment={Segment} frame={Time.frameCount}");
        }

        internal static void ResetComponent() => Component = DopplerBenchComponent.All;

        /// <summary>
        /// While the bench holds, the field clock of the own view (window false) or of the gate
        /// window stays at its first sample of the environment, so the field stands still with
        /// the frozen camera. Outside a hold, or for another environment, it starts over.
        /// </summary>
        internal static void FieldClock(bool window, ALRALOR.Shared.Proto.PreparedEnvironment environment,
            ref ulong tick, ref double fraction)
        {
            // A ref local, so the chosen field is updated in place rather than through a copy.
            ref Clock clock = ref window ? ref windowField : ref ownField;
            // Clearing to default means the next hold captures a fresh first sample.
            if (!Holding || environment == null) { clock = default; return; }
            if (!ReferenceEquals(clock.Environment, environment))
            {
                clock = new Clock { Environment = environment, Tick = tick, Fraction = fraction };
                return;
            }
            tick = clock.Tick;
            fraction = clock.Fraction;
        }
        struct Clock { internal ALRALOR.Shared.Proto.PreparedEnvironment Environment; internal ulong Tick; internal double Fraction; }
        public static bool Holding => heldCamera != null;
        public static bool WindowClosed { get; private set; }
        internal static int Segment { get; private set; }

        internal static void Begin(Camera camera, int sector, Vector2? visualVelocity)
        {
            // A hold only starts with a camera, a nonzero sector and a nonzero velocity; otherwise
            // any existing hold is left as it is.
            if (camera == null || sector == 0 || !visualVelocity.HasValue ||
                visualVelocity.Value.sqrMagnitude == 0) return;
            ResetComponent();
            heldCamera = camera;
            sectorId = sector;
            pose = new Pose(camera.transform.position, camera.transform.rotation);
            fieldOfView = camera.fieldOfView;
            ship = UnityEngine.Object.FindFirstObjectByType<ShipVisualBinding>()?.transform;
            if (ship != null)
            {
                shipWorld = new Pose(ship.position, ship.rotation);
                shipLocal = new Pose(ship.localPosition, ship.localRotation);
            }
            velocity = visualVelocity.Value;
            planePosition = null;
            WindowClosed = false;
            // Counts Begin calls; Release does not reset it.
            Segment++;
        }

        internal static void Validate(int sector) { if (Holding && sector != sectorId) Release(); }
        internal static void ToggleWindow() { if (Holding) WindowClosed = !WindowClosed; }

        public static void ApplyCamera(Camera camera)
        {
            // Only the camera captured by Begin is pinned, and each call puts it and the ship back
            // at their captured poses.
            if (heldCamera == null || camera != heldCamera) return;
            camera.transform.SetPositionAndRotation(pose.position, pose.rotation);
            camera.fieldOfView = fieldOfView;
            if (ship != null) ship.SetPositionAndRotation(shipWorld.position, shipWorld.rotation);
        }

        public static Vector2 HoldPlanePosition(Vector2 live)
        {
            if (!Holding) return live;
            // Latches the first live position seen after Begin cleared it.
            if (!planePosition.HasValue) planePosition = live;
            return planePosition.Value;
        }

        internal static Vector2? VisualVelocity(Vector2? live) => Holding ? velocity : live;

        internal static void Release()
        {
            // Restores the local pose captured at Begin, undoing the world pose that ApplyCamera
            // forced.
            if (ship != null) ship.SetLocalPositionAndRotation(shipLocal.position, shipLocal.rotation);
            ship = null;
            ResetComponent();
            heldCamera = null;
            WindowClosed = false;
            planePosition = null;
        }
    }
}
