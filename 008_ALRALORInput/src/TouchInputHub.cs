using System;
using UnityEngine;

namespace ALRALOR.Input
{
    /// <summary> Neutral, platform-readable touch flight inputs. </summary>
    public readonly struct TouchFlightFrame
    {
        public static TouchFlightFrame Neutral =>
            new TouchFlightFrame(0f, 0f, 0f, false, false);

        public readonly float Thrust;
        public readonly float StrafeX;
        public readonly float YawFraction;
        public readonly bool YawHeld;
        public readonly bool BrakeHeld;
        public TouchFlightFrame(float thrust, float strafeX, float yawFraction,
            bool yawHeld, bool brakeHeld)
        {
            Thrust = thrust;
            StrafeX = strafeX;
            YawFraction = yawFraction;
            YawHeld = yawHeld;
            BrakeHeld = brakeHeld;
        }
    }

    /// <summary>
    /// A one-shot, short, unmoved finger on the table, in presentation units.
    /// </summary>
    public readonly struct TouchTap
    {
        /// <summary>The tap position, in presentation units.</summary>
        public readonly Vector2 CanvasPoint;
        /// <summary>
        /// The current presentation-unit to screen-pixel factor, so a
        /// platform/host consumer can re-derive a screen-pixel hit radius.
        /// </summary>
        public readonly float CanvasToScreen;
        /// <summary>
        /// A tolerance around <see cref="CanvasPoint"/>, in presentation
        /// units.
        /// </summary>
        public readonly float CanvasTolerance;
        public TouchTap(Vector2 canvasPoint, float canvasToScreen, float canvasTolerance)
        {
            CanvasPoint = canvasPoint;
            CanvasToScreen = canvasToScreen;
            CanvasTolerance = canvasTolerance;
        }
        public Vector2 ScreenPoint => CanvasPoint * CanvasToScreen;
        public float ScreenTolerance => CanvasTolerance * CanvasToScreen;
        public bool IsUsable =>
            !float.IsNaN(CanvasPoint.x) && !float.IsInfinity(CanvasPoint.x)
            && !float.IsNaN(CanvasPoint.y) && !float.IsInfinity(CanvasPoint.y)
            && CanvasToScreen > 0f && !float.IsInfinity(CanvasToScreen)
            && CanvasTolerance >= 0f && !float.IsInfinity(CanvasTolerance);
    }

    /// <summary>
    /// Static hub for touch input state and events shared with the platform.
    /// </summary>
    public static class TouchInputHub
    {
        public static InputDeviceMode DeviceMode { get; private set; } = InputDeviceMode.Pc;
        public static InputHintMode HintMode { get; private set; } = InputHintMode.Keys;
        public static TouchFlightFrame Frame { get; private set; } = TouchFlightFrame.Neutral;
        private static readonly HubSource source = new HubSource();
        private static TouchFlightCore flightCore;
        // Last camera-owned orbit delta.
        private static Vector2 cameraOrbitDelta;
        /// <summary>
        /// Zoom and height only apply to the touch camera; invalid published values fall back to
        /// these defaults.
        /// </summary>
        public const float DefaultCameraZoom = 0.25f;
        public const float DefaultCameraHeight = 0.8f;
        public const float MinTouchCameraDistance = 0.15f;
        public static float TouchCameraZoom { get; private set; } = DefaultCameraZoom;
        public static float TouchCameraHeight { get; private set; } = DefaultCameraHeight;

        // Target-panel clearance band (bottom, top).
        public const float DefaultTargetPanelBottom = 20f;
        /// <summary>
        /// Default band (bottom 20, top 365); a published band must have 0 &lt;= bottom &lt; top.
        /// </summary>
        public const float DefaultTargetPanelTop = 365f;
        public static Vector2 TouchTargetPanelBand { get; private set; }
            = new Vector2(DefaultTargetPanelBottom, DefaultTargetPanelTop);
        internal static void ObserveFlightCore(TouchFlightCore core) => flightCore = core;

        public static bool LeftContactActive =>
            DeviceMode == InputDeviceMode.Touch && (flightCore?.LeftContactActive ?? false);

        public static uint ContactCancellation => flightCore?.ContactCancellation ?? 0;

        public static event Action<InputDeviceMode> DeviceModeChanged;
        public static event Action<InputHintMode> HintModeChanged;

        public static Rect LeftControlRect => flightCore?.LeftControlRect ?? default;

        public static Rect RightControlRect => flightCore?.RightControlRect ?? default;

        public static Rect RightPaintedControlRect { get; private set; }
        public static void PublishRightPaintedControlRect(Rect rect)
            => RightPaintedControlRect = rect;

        /// <summary>The core-authored touch-canvas size.</summary>
        public static Vector2 FlightCanvasSize => flightCore?.CanvasSize ?? Vector2.zero;

        /// <summary>True only for a mouse event generated from touch.</summary>
        public static bool SyntheticMouseActive { get; private set; }
        public static bool MouseActionsBlocked =>
            DeviceMode == InputDeviceMode.Touch || SyntheticMouseActive;
        public static ITouchFlightSource Source => source;

        public static void PublishModes(InputDeviceMode deviceMode, InputHintMode hintMode,
            bool syntheticMouse)
        {
            // Stored on every call, even when the modes do not change.
            SyntheticMouseActive = syntheticMouse;
            // Camera orbit/zoom never applies on PC; clear any delta that
            // arrived during a Touch frame.
            if (deviceMode != InputDeviceMode.Touch) ClearCameraOrbit();
            // Events fire only on a real change, and after the new value is stored.
            if (DeviceMode != deviceMode)
            {
                DeviceMode = deviceMode;
                DeviceModeChanged?.Invoke(deviceMode);
            }
            if (HintMode != hintMode)
            {
                HintMode = hintMode;
                HintModeChanged?.Invoke(hintMode);
            }
        }

        public static void PublishFrame(in TouchFlightFrame frame) => Frame = frame;

        /// <summary>
        /// Orbit the flight camera by a look delta. Never applies on PC.
        /// </summary>
        public static bool CameraOrbitHeld { get; private set; }
        public static void PublishCameraOrbit(Vector2 lookDelta, bool held)
        {
            // Outside Touch mode the whole camera state is cleared, not only the orbit delta.
            if (DeviceMode != InputDeviceMode.Touch) { ClearCameraOrbit(); return; }
            // A non-finite delta becomes zero while held is still stored, so a hold survives one
            // bad sample.
            cameraOrbitDelta = !float.IsNaN(lookDelta.x) && !float.IsInfinity(lookDelta.x)
                && !float.IsNaN(lookDelta.y) && !float.IsInfinity(lookDelta.y)
                ? lookDelta : Vector2.zero;
            CameraOrbitHeld = held;
        }
        // Read-then-zero.
        public static Vector2 ConsumeCameraOrbitDelta()
        {
            // Only one consumer gets the delta; publishing again before a read replaces it rather
            // than adding to it.
            var value = cameraOrbitDelta;
            cameraOrbitDelta = Vector2.zero;
            return value;
        }

        /// <summary>
        /// Publish a two-finger camera-zoom delta. Never accepted on PC.
        /// </summary>
        private static float cameraZoomDelta;
        public static void PublishCameraZoom(float zoomDelta)
        {
            if (DeviceMode != InputDeviceMode.Touch) { cameraZoomDelta = 0f; return; }
            // Non-finite zoom becomes zero; this also replaces an unread delta.
            cameraZoomDelta = float.IsNaN(zoomDelta) || float.IsInfinity(zoomDelta) ? 0f : zoomDelta;
        }
        public static float ConsumeCameraZoomDelta()
        {
            var value = cameraZoomDelta;
            cameraZoomDelta = 0f;
            return value;
        }

        // One-shot pending table tap (flag and point together), drained by
        // TryConsumeTap.
        private static TouchTap? pendingTap;
        public static void PublishTap(TouchTap? tap)
        {
            // Taps outside Touch mode and unusable taps replace any pending tap with none.
            pendingTap = DeviceMode == InputDeviceMode.Touch && tap.HasValue && tap.Value.IsUsable
                ? tap : (TouchTap?)null;
        }
        /// <summary>Drain the pending touch table tap, if any.</summary>
        public static bool TryConsumeTap(out TouchTap tap)
        {
            // On false the out value is a default tap and should not be used.
            tap = pendingTap.GetValueOrDefault();
            var had = pendingTap.HasValue;
            pendingTap = null;
            return had;
        }

        private static void ClearCameraOrbit()
        {
            cameraOrbitDelta = Vector2.zero;
            cameraZoomDelta = 0f;
            CameraOrbitHeld = false;
            pendingTap = null;
        }

        /// <summary>Builder-owned tunable; invalid values fall back to the default.</summary>
        public static void PublishTouchCameraZoom(float zoom) =>
            TouchCameraZoom = float.IsNaN(zoom) || float.IsInfinity(zoom) || zoom <= 0f
                ? DefaultCameraZoom : zoom;
        public static float CameraZoomFactor => TouchCameraZoom;

        /// <summary>Builder-owned elevation; independent of distance.</summary>
        public static void PublishTouchCameraHeight(float height) =>
            TouchCameraHeight = float.IsNaN(height) || float.IsInfinity(height) || height <= 0f
                ? DefaultCameraHeight : height;
        public static float CameraHeightFactor => TouchCameraHeight;

        /// <summary>
        /// Raised whenever the clamped band above actually changes.
        /// </summary>
        public static event Action TouchTargetPanelBandChanged;

        /// <summary>
        /// Publish the target-panel clearance band; a missing or unusable
        /// band falls back to the defaults.
        /// </summary>
        public static void PublishTouchTargetPanelBand(Vector2? band)
        {
            // Falls back to the defaults as a pair; a partial fix-up is never kept.
            var clamped = band.HasValue && IsUsableBand(band.Value)
                ? band.Value
                : new Vector2(DefaultTargetPanelBottom, DefaultTargetPanelTop);
            // An unchanged band does not raise the event, including a fallback to defaults that
            // are already set.
            if (TouchTargetPanelBand == clamped) return;
            TouchTargetPanelBand = clamped;
            TouchTargetPanelBandChanged?.Invoke();
        }

        private static bool IsUsableBand(Vector2 band) =>
            !float.IsNaN(band.x) && !float.IsInfinity(band.x)
            && !float.IsNaN(band.y) && !float.IsInfinity(band.y)
            && band.x >= 0f && band.y > band.x;

        /// <summary>
        /// Alias for <see cref="TouchTargetPanelBand"/>; identical value.
        /// </summary>
        public static Vector2 ActiveTargetPanelBand => TouchTargetPanelBand;

        /// <summary>
        /// Request the host-owned open-space panel, optionally selecting its
        /// Contracts tab.
        /// </summary>
        public static event Action<bool> OpenSpaceRequested;
        public static void RequestOpenSpace(bool contracts) => OpenSpaceRequested?.Invoke(contracts);
        public static bool CursorPointerActive { get; private set; }
        public static event Action<bool> CursorPointerChanged;

        /// <summary>
        /// Publishes the cursor-pointer state, independent of touch device
        /// mode; raises the change event only when it changes.
        /// </summary>
        public static void PublishCursorPointer(bool active)
        {
            if (CursorPointerActive == active) return;
            CursorPointerActive = active;
            CursorPointerChanged?.Invoke(active);
        }

        /// <summary>Generic UI cues.</summary>
        public static event Action<string> JournalEvent;
        public static void RaiseJournalEvent(string name) => JournalEvent?.Invoke(name);

        public static void ResetForTests()
        {
            Frame = TouchFlightFrame.Neutral;
            flightCore = null;
            RightPaintedControlRect = default;
            ClearCameraOrbit();
            TouchCameraZoom = DefaultCameraZoom;
            TouchCameraHeight = DefaultCameraHeight;
            // Resets through the publisher, so listeners hear the band change.
            PublishTouchTargetPanelBand(null);
            // Leaving Touch mode here also clears camera deltas and the tap a second time.
            PublishModes(InputDeviceMode.Pc, InputHintMode.Keys, false);
            PublishCursorPointer(false);
        }

        private sealed class HubSource : ITouchFlightSource
        {
            public TouchFlightFrame ReadTouch() => TouchInputHub.Frame;
        }
    }

    /// <summary>
    /// Browser fullscreen is not available on the targets this build ships
    /// to. Kept as explicit no-op/false seams so presentation code can query
    /// support uniformly.
    /// </summary>
    public static class BrowserFullscreen
    {
        /// <summary>
        /// Every member is a fixed no-op, so callers always see fullscreen as unsupported and
        /// inactive.
        /// </summary>
        public static bool Supported => false;
        public static bool Active => false;
        public static void SetFlight(bool active) { }
        public static void Toggle() { }
        public static void Arm(float x, float y, float w, float h) { }
        public static void Cancel() { }
    }
}
