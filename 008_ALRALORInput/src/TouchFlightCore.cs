/*
 * Tracks which flight control owns each touch id and forwards begin, move and end events to the
 * move stick, yaw strip, buttons and camera gestures. BeginTouch chooses an owner once per id and
 * stores it in owners, so MoveTouch and EndTouch dispatch by that stored owner and a moving
 * contact is never rerouted. Camera-owned touches also become tap candidates, which EndTouch turns
 * into a one-shot tap read by TryConsumeTap, timed against the clock that AdvanceTime advances.
 * Canvas, presentation and control-scheme changes call ResetAll, which raises ContactCancellation
 * and neutralizes every control while keeping live ids mapped to None until they end. The
 * constructor registers the instance with TouchInputHub.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ALRALOR.Input
{
    /// <summary>Opaque decision made by the flight-scope contact router.</summary>
    public readonly struct TouchBeginContext
    {
        /// <summary>
        /// Captured once per contact at begin time and handed to Route; later moves do not consult
        /// it.
        /// </summary>
        public readonly bool FlightOrgansEnabled;
        public readonly bool ActionVisible;
        public readonly bool InterfaceHit;
        public TouchBeginContext(bool flightOrgansEnabled, bool actionVisible, bool interfaceHit)
        {
            FlightOrgansEnabled = flightOrgansEnabled;
            ActionVisible = actionVisible;
            InterfaceHit = interfaceHit;
        }
    }

    /// <summary>
    /// Multi-touch ownership for the flight surface.
    /// </summary>
    public sealed partial class TouchFlightCore
    {
        /// <summary>
        /// Shared with the caller; SetControlScheme writes MainStickSide back into it.
        /// </summary>
        private readonly TouchLayoutData layout;
        /// <summary>
        /// One entry per live touch id. ResetAll sets values to None instead of removing them, so a
        /// contact that survives a reset keeps its id but drives nothing.
        /// </summary>
        private readonly Dictionary<int, TouchOwner> owners = new();
        /// <summary>
        /// Holds at most two ids in arrival order; index 0 is the pinch anchor and, after a pinch
        /// ends, the remaining orbit finger.
        /// </summary>
        private readonly List<int> cameraTouches = new(2);
        private readonly Dictionary<int, Vector2> cameraPoints = new();
        private TouchLayoutGeometry geometry;
        private Vector2 canvasSize;
        private bool controlSchemeInstalled;
        /// <summary>
        /// A zero width means no presentation has been set; PresentationSafe then falls back to the
        /// whole canvas.
        /// </summary>
        private Rect presentationSafe;
        /// <summary>
        /// Kept at least 0.001 by SetPresentation, so 64f / pixelsPerUnit in ButtonRect stays
        /// finite.
        /// </summary>
        private float pixelsPerUnit = 1f;
        /// <summary>
        /// Only grows, through AdvanceTime; tap durations are measured against it.
        /// </summary>
        private double clock;
        private struct TapCandidate
        {
            public Vector2 Start;
            public double BeganAt;
            public bool Moved;
        }

        private readonly Dictionary<int, TapCandidate> tapCandidates = new();
        /// <summary>
        /// Single-slot latch: a second qualifying tap before TryConsumeTap overwrites tapPoint.
        /// </summary>
        private bool tapPending;
        private Vector2 tapPoint;

        public TouchFlightCore(TouchLayoutData layout, Vector2 canvasSize)
        {
            this.layout = layout;
            MoveStick = new TouchMoveStickModel(layout.Move, layout.MoveShape);
            YawStrip = new TouchYawAxisModel(layout.Yaw, layout.YawSensitivity);
            Brake = new TouchButtonModel(TouchButtonKind.Hold);
            Fa = new TouchButtonModel(TouchButtonKind.Tap);
            Action = new TouchButtonModel(TouchButtonKind.Tap);
            CameraOrbit = new TouchCameraOrbitGesture(layout.CameraOrbitThreshold,
                layout.CameraOrbitYawSpeed, layout.CameraOrbitPitchSpeed);
            CameraPinch = new TouchCameraPinchGesture(layout.CameraPinchThreshold,
                layout.CameraPinchSensitivity);
            SetCanvasSize(canvasSize);
            TouchInputHub.ObserveFlightCore(this);
        }

        public TouchLayoutData Layout => layout;
        public TouchLayoutGeometry Geometry => geometry;
        public Vector2 CanvasSize => canvasSize;
        public bool ControlSchemeInstalled => controlSchemeInstalled;
        public bool SwapPending { get; private set; }
        public bool SwapHeld => owners.ContainsValue(TouchOwner.Swap);
        public Rect PresentationSafe =>
            presentationSafe.width > 0f ? presentationSafe : new Rect(Vector2.zero, canvasSize);
        /// <summary>
        /// Fits a 660 by 495 reference into the safe rect; a 1320 by 700 safe rect gives
        /// min(700/495 ≈ 1.414, 2.0) ≈ 1.414.
        /// </summary>
        public float PresentationScale => Mathf.Min(PresentationSafe.height / 495f,
            PresentationSafe.width / 660f);
        public Rect SwapRect => controlSchemeInstalled
            ? ButtonRect(TouchOwner.Swap, true)
            : Rect.zero;

        public void SetPresentation(Rect safe, float screenPixelsPerUnit)
        {
            // Unchanged input returns early so calling this every frame does not cancel live
            // touches.
            if (safe == presentationSafe &&
                Mathf.Approximately(screenPixelsPerUnit, pixelsPerUnit)) return;
            // Reset happens before the rects move, so no owner keeps a control whose hit area has
            // just changed.
            ResetAll();
            presentationSafe = safe;
            pixelsPerUnit = Mathf.Max(0.001f, screenPixelsPerUnit);
            geometry = ResolveGeometry();
        }

        public Rect PaintedControlRect(TouchSide side)
        {
            // A 132 by 122 reference box, 12 units in from the left edge or 144 (12 + 132) from
            // the right, 316 units from yMax; at scale 1 on a 660-wide safe rect starting at 0,
            // Left sits at x 12 and Right at x 516.
            Rect safe = PresentationSafe;
            float scale = PresentationScale;
            return new Rect(side == TouchSide.Left ? safe.xMin + 12f * scale
                : safe.xMax - 144f * scale, safe.yMax - 316f * scale,
                132f * scale, 122f * scale);
        }

        /// <summary>Painted pill or 64-unit generous hit rectangle.</summary>
        public Rect ButtonRect(TouchOwner owner, bool hitArea)
        {
            // Buttons share a 24-unit strip 344 units from yMax. The swap pill spans the yaw
            // side's 132 width, while brake (82) and the 44-wide button share the thrust side; at
            // scale 1 with the stick on the right, brake starts at x 12 and the 44-wide button at
            // x 100.
            Rect safe = PresentationSafe;
            float scale = PresentationScale;
            bool mainRight = layout.MainStickSide == TouchSide.Right;
            float thrustX = mainRight ? safe.xMin + 12f * scale : safe.xMax - 144f * scale;
            float yawX = mainRight ? safe.xMax - 144f * scale : safe.xMin + 12f * scale;
            float x = owner == TouchOwner.Swap ? yawX :
                thrustX + (owner == TouchOwner.Brake ? (mainRight ? 0f : 50f) : (mainRight ? 88f : 0f)) * scale;
            float width = (owner == TouchOwner.Swap ? 132 : owner == TouchOwner.Brake ? 82 : 44) * scale;
            var visual = new Rect(x, safe.yMax - 344f * scale, width, 24f * scale);
            if (!hitArea) return visual;
            // Widens the hit area to at least 64 screen pixels' worth of units, on one side chosen
            // by owner and stick side. With pixelsPerUnit 0.5 and width 44, padding is 128 − 44 =
            // 84; with pixelsPerUnit 2 it is 0.
            float padding = Mathf.Max(0f, 64f / pixelsPerUnit - width);
            if (owner == TouchOwner.Swap ? !mainRight : owner == TouchOwner.Brake ? mainRight : !mainRight)
                visual.xMin -= padding; else visual.xMax += padding;
            float height = Mathf.Max(visual.height, 64f / pixelsPerUnit);
            visual.height = height;
            return visual;
        }

        public TouchMoveStickModel MoveStick { get; }
        public TouchYawAxisModel YawStrip { get; }
        public TouchButtonModel Brake { get; }
        public TouchButtonModel Fa { get; }
        public TouchButtonModel Action { get; }
        public TouchCameraOrbitGesture CameraOrbit { get; }
        public TouchCameraPinchGesture CameraPinch { get; }
        public TouchFlightFrame Frame => new TouchFlightFrame(MoveStick.Thrust, MoveStick.StrafeX,
            YawStrip.Value, YawStrip.Active, Brake.Held);
        public int ActiveTouchCount => owners.Count;

        /// <summary>Monotonic cancellation epoch for clearing frontend residue.</summary>
        public uint ContactCancellation { get; private set; }

        public bool SetCanvasSize(Vector2 size)
        {
            // Geometry is recomputed even when the size is unchanged; only a real change with live
            // owners resets them.
            bool changed = size != canvasSize;
            canvasSize = size;
            geometry = ResolveGeometry();
            // Changing canvas invalidates every in-flight owner, not only
            // whether a particular fixed control scheme happens to be active.
            if (changed && owners.Count > 0) ResetAll();
            return changed;
        }

        public void SetControlScheme(TouchSide thrustSide)
        {
            // Resets before the side changes, so no owner outlives the layout it was routed
            // against.
            ResetAll();
            controlSchemeInstalled = true;
            layout.MainStickSide = thrustSide;
            geometry = ResolveGeometry();
        }

        private TouchLayoutGeometry ResolveGeometry()
        {
            // Without an installed scheme the layout's own resolution is used as is; with one,
            // stick, yaw, brake and the 44-wide button use the painted rects while Action keeps
            // the base rect.
            var baseGeometry = layout.Resolve(canvasSize);
            if (!controlSchemeInstalled) return baseGeometry;
            var paintedLeft = PaintedControlRect(TouchSide.Left);
            var paintedRight = PaintedControlRect(TouchSide.Right);
            var mainRect = layout.MainStickSide == TouchSide.Right ? paintedRight : paintedLeft;
            var yawRect = layout.MainStickSide == TouchSide.Right ? paintedLeft : paintedRight;
            return new TouchLayoutGeometry(mainRect, yawRect,
                ButtonRect(TouchOwner.Brake, true), ButtonRect(TouchOwner.Fa, true),
                baseGeometry.Action);
        }

        private bool FlightContactsActive
        {
            get
            {
                // Camera and every control except None, Interface and Swap count as active, so any
                // such finger defers a swap.
                foreach (var owner in owners.Values)
                {
                    switch (owner)
                    {
                        case TouchOwner.None:
                        case TouchOwner.Interface:
                        case TouchOwner.Swap:
                            break;
                        default: return true;
                    }
                }
                return false;
            }
        }

        public void RequestSwap()
        {
            // With flight fingers down, the swap is only recorded; EndTouch retries it once they
            // lift. Otherwise the side flips at once through SetControlScheme, which resets all
            // owners.
            if (!controlSchemeInstalled) return;
            if (FlightContactsActive) { SwapPending = true; return; }
            SetControlScheme(layout.MainStickSide == TouchSide.Right
                ? TouchSide.Left : TouchSide.Right);
        }

        public TouchOwner OwnerOf(int touchId) =>
            owners.TryGetValue(touchId, out var owner) ? owner : TouchOwner.None;

        public void AdvanceTime(float deltaSeconds)
        {
            // Zero, negative and infinite steps are ignored; NaN also fails the > 0 test, so the
            // clock never goes backwards or turns NaN.
            if (deltaSeconds > 0f && !float.IsInfinity(deltaSeconds)) clock += deltaSeconds;
        }

        /// <summary>One high-confidence short table tap, tested on touch end.</summary>
        public bool TryConsumeTap(out Vector2 point)
        {
            // The point is written even when no tap is pending, so callers must check the return
            // value.
            point = tapPoint;
            bool value = tapPending;
            tapPending = false;
            return value;
        }

        // Only camera-owned touches may become a potential tap; committed
        // controls keep owning their touches.
        private static bool TapEligible(TouchOwner owner) => owner == TouchOwner.Camera;

        public TouchOwner BeginTouch(int touchId, Vector2 position, in TouchBeginContext context)
        {
            // A repeated begin for a live id returns its existing owner without restarting the
            // control; after ResetAll that owner is None.
            if (owners.ContainsKey(touchId)) return owners[touchId];
            var owner = Route(position, in context);
            owners[touchId] = owner;
            if (TapEligible(owner))
                tapCandidates[touchId] = new TapCandidate { Start = position, BeganAt = clock };
            switch (owner)
            {
                case TouchOwner.MoveStick: MoveStick.Begin(position); break;
                case TouchOwner.YawStrip: YawStrip.Begin(position); break;
                case TouchOwner.Brake: Brake.Press(); break;
                case TouchOwner.Fa: Fa.Press(); break;
                case TouchOwner.Action: Action.Press(); break;
                case TouchOwner.Camera: BeginCameraTouch(touchId, position); break;
            }
            return owner;
        }

        public void MoveTouch(int touchId, Vector2 position)
        {
            // Once marked moved a candidate stays moved; non-finite positions never mark it. The
            // orbit threshold doubles as the tap slop.
            if (tapCandidates.TryGetValue(touchId, out var candidate) &&
                !candidate.Moved && Finite(position) &&
                (position - candidate.Start).magnitude >= layout.CameraOrbitThreshold)
            {
                candidate.Moved = true;
                tapCandidates[touchId] = candidate;
            }
            // Unknown ids resolve to None, so moves after an end or reset fall through harmlessly.
            switch (OwnerOf(touchId))
            {
                case TouchOwner.MoveStick: MoveStick.Move(position); break;
                case TouchOwner.YawStrip: YawStrip.Move(position); break;
                case TouchOwner.Camera: MoveCameraTouch(touchId, position); break;
            }
        }

        public void EndTouch(int touchId)
        {
            if (!owners.TryGetValue(touchId, out var owner)) return;
            // Removed before dispatch, so a swap triggered below resets without this id and
            // FlightContactsActive no longer counts it.
            owners.Remove(touchId);
            if (tapCandidates.TryGetValue(touchId, out var candidate))
            {
                tapCandidates.Remove(touchId);
                // A tap needs an unmoved finger released within TapMaxSeconds; began at 1.00,
                // ended at 1.18 with a limit of 0.25 gives 0.18 < 0.25, so it latches.
                if (!candidate.Moved && clock - candidate.BeganAt < layout.TapMaxSeconds)
                {
                    tapPending = true;
                    tapPoint = candidate.Start;
                }
            }
            switch (owner)
            {
                case TouchOwner.MoveStick: MoveStick.End(); break;
                case TouchOwner.YawStrip: YawStrip.End(); break;
                case TouchOwner.Brake: Brake.Release(); break;
                case TouchOwner.Fa: Fa.Release(); break;
                case TouchOwner.Action: Action.Release(); break;
                case TouchOwner.Camera: EndCameraTouch(touchId); break;
                // Lifting the swap button asks for the swap, which may still be deferred by other
                // fingers.
                case TouchOwner.Swap: RequestSwap(); break;
            }
            // Fires the deferred swap once the last flight finger has lifted.
            if (SwapPending && !FlightContactsActive) RequestSwap();
        }

        private void BeginCameraTouch(int touchId, Vector2 position)
        {
            // A third camera finger is not tracked; it only cancels any pending tap.
            if (cameraTouches.Count >= 2) { InvalidateTapCandidates(); return; }
            cameraTouches.Add(touchId);
            cameraPoints[touchId] = position;
            // A lone camera finger orbits; a second one switches to pinching below.
            if (cameraTouches.Count == 1)
            {
                CameraOrbit.Begin(position);
                return;
            }

            // A later camera contact is a real multi-touch gesture: it
            // cancels any tap, pauses the orbit and starts a pinch.
            InvalidateTapCandidates();
            CameraOrbit.Pause();
            // The pinch starts from the first finger's latest point and the new finger.
            CameraPinch.Begin(cameraPoints[cameraTouches[0]], position);
        }

        private void MoveCameraTouch(int touchId, Vector2 position)
        {
            // Ignores untracked third fingers and non-finite positions so the gesture state keeps
            // finite values.
            if (!cameraPoints.ContainsKey(touchId) || !Finite(position)) return;
            cameraPoints[touchId] = position;
            if (cameraTouches.Count == 1) CameraOrbit.Move(position);
            else if (cameraTouches.Count == 2)
                CameraPinch.Move(cameraPoints[cameraTouches[0]],
                    cameraPoints[cameraTouches[1]]);
        }

        private void EndCameraTouch(int touchId)
        {
            if (!cameraTouches.Contains(touchId)) return;
            // Captured before removal because the count drops to one afterwards.
            bool pinched = cameraTouches.Count == 2;
            cameraTouches.Remove(touchId);
            cameraPoints.Remove(touchId);
            if (!pinched)
            {
                CameraOrbit.End();
                return;
            }

            // Ending the pinch leaves the surviving finger to orbit again.
            CameraPinch.End();
            // One finger remains; its position is the new orbit origin.
            CameraOrbit.Resume(cameraPoints[cameraTouches[0]]);
        }

        private static bool Finite(Vector2 position) =>
            !float.IsNaN(position.x) && !float.IsInfinity(position.x) &&
            !float.IsNaN(position.y) && !float.IsInfinity(position.y);

        private void InvalidateTapCandidates()
        {
            // Iterates a copy of the keys because the loop writes back into the dictionary.
            foreach (var id in new List<int>(tapCandidates.Keys))
            {
                var candidate = tapCandidates[id];
                candidate.Moved = true;
                tapCandidates[id] = candidate;
            }
        }

        public void ResetAll()
        {
            // Frontends compare this counter to detect that residue from earlier contacts must be
            // cleared.
            ContactCancellation++;
            SwapPending = false;
            MoveStick.End();
            YawStrip.End();
            CameraOrbit.End();
            CameraPinch.End();
            cameraTouches.Clear();
            cameraPoints.Clear();
            tapCandidates.Clear();
            tapPending = false;
            Brake.Reset();
            Fa.Reset();
            Action.Reset();
            // Ids stay mapped to None so later moves and ends for them are inert and a repeated
            // begin cannot claim a control.
            foreach (int id in new List<int>(owners.Keys)) owners[id] = TouchOwner.None;
        }
        public void Clear()
        {
            // Unlike ResetAll, also forgets every id, so those contacts can begin fresh.
            ResetAll();
            owners.Clear();
        }
    }
}
