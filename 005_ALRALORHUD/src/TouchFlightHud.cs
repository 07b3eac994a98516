using System.Collections.Generic;
using ALRALOR.Input;
using ALRALOR.Network;
using ALRALOR.Physics;
using UnityEngine;

namespace ALRALOR.HUD
{
    /// <summary>
    /// Paints the touch flight controls on the flight HUD: the TouchFlightDriver's core and layout
    /// through a TouchFlightView while the device mode is Touch, the FA key in the state the pilot
    /// confirmed. The driver gets this canvas's scale, so touches and painted zones share one canvas.
    /// On a layout that says so (a diagnostic host) it shows the passport line and writes the journal
    /// (TouchFlightJournal) to the log: the passport once per layout and canvas, frames, and events.
    /// Added by Hud22Controller on the flight-HUD root.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class TouchFlightHud : MonoBehaviour
    {
        [SerializeField] private int sortingOrder = 90;

        private TouchFlightDriver driver;
        private PilotInputController pilot;
        private TouchFlightView view;
        private DockingActionButtonController docking;
        private BottomStatusBar statusBar;
        private NetworkBootstrap network;
        private TouchLayoutData passportLayout;
        private Vector2 passportCanvas;
        private double nextFrameAt;
        private FaVisual? lastShownFa;

        private void OnEnable() => TouchInputHub.JournalEvent += OnJournalEvent;
        private void OnDisable() => TouchInputHub.JournalEvent -= OnJournalEvent;

        private void OnJournalEvent(string name)
        {
            if (driver != null && driver.Layout != null && driver.Layout.JournalEnabled) Debug.Log(TouchFlightJournal.EventJson(name));
        }

        private void LateUpdate()
        {
            if (driver == null) driver = FindFirstObjectByType<TouchFlightDriver>();
            if (driver == null || driver.Core == null) return;
            if (view == null) view = new TouchFlightView(transform, Resources.Load<HudPalette>("HudPalette"), sortingOrder);
            driver.CanvasScale = view.ScaleFactor;
            TouchLayoutData layout = driver.Layout;
            Vector2 canvas = driver.Core.CanvasSize;
            string orientation = canvas.x >= canvas.y ? "landscape" : "portrait";
            if (layout.ShowPassport) view.SetPassport(TouchFlightJournal.PassportLine(layout, TouchInputHub.DeviceMode, canvas, orientation));
            if (TouchInputHub.DeviceMode != InputDeviceMode.Touch) { view.HideFlight(); return; }
            if (pilot == null) pilot = FindFirstObjectByType<PilotInputController>();
            // Flight organs take no touches while the game menu or a station screen owns input.
            driver.FlightOrgansEnabled = pilot == null || !pilot.OverlayOwnsInput;
            FaVisual fa = FaIndicatorState.ResolveForMode(true, false, false,
                pilot != null ? pilot.CurrentFaDisplay : FaDisplayState.Pending);
            view.Render(driver.Core, layout, driver.FlightOrgansEnabled, false, false, string.Empty, fa);
            if (!layout.JournalEnabled) return;
            if (layout != passportLayout || canvas != passportCanvas)
            {
                passportLayout = layout;
                passportCanvas = canvas;
                Debug.Log(TouchFlightJournal.PassportJson(layout, TouchInputHub.DeviceMode, canvas, orientation, driver.Core.Geometry));
            }
            double now = Time.unscaledTimeAsDouble;
            if (!TouchFlightJournal.ShouldWriteFrame(now, nextFrameAt, lastShownFa, fa)) return;
            nextFrameAt = now + layout.JournalIntervalSec;
            lastShownFa = fa;
            Debug.Log(TouchFlightJournal.FrameJson(Frame(fa)));
        }

        /// The journal frame from what the game holds; the vertical strafe (the touch sample has none)
        /// and the HUD keys have no source and stay absent.
        private TouchJournalFrame Frame(FaVisual fa)
        {
            if (docking == null) docking = FindFirstObjectByType<DockingActionButtonController>();
            if (statusBar == null) statusBar = FindFirstObjectByType<BottomStatusBar>();
            if (network == null) network = FindFirstObjectByType<NetworkBootstrap>();
            var screen = new Vector2(Screen.width, Screen.height);
            var touch = TouchInputHub.Frame;
            var taps = new List<(string, Rect)>();
            foreach (var tap in TouchTapTarget.EnabledTargets)
                if (ObjectInteractionHudView.ScreenRectOf(tap.transform as RectTransform, out Rect r)
                    && TouchFlightJournal.ScreenFractions(r, screen) is Rect f) taps.Add((tap.name, f));
            return new TouchJournalFrame
            {
                Device = TouchInputHub.DeviceMode, Hints = TouchInputHub.HintMode,
                Thrust = touch.Thrust, StrafeX = touch.StrafeX, Yaw = touch.YawFraction, Brake = touch.BrakeHeld,
                YawKind = pilot != null ? pilot.CurrentYawKind.ToString() : null,
                Speed = network != null && network.HasLocalShipState ? network.LocalShipSpeedMps : 0f,
                Station = docking != null ? docking.NearestStationDistanceM : 0f,
                DockZone = docking != null && docking.InDockZone,
                Action = docking != null && docking.ContextActionAvailable ? docking.ContextActionLabel : null,
                ActionRect = docking != null && docking.TryGetContextActionScreenRect(out Rect action) ? TouchFlightJournal.ScreenFractions(action, screen) : null,
                AssistRect = statusBar != null && statusBar.TryGetAssistScreenRect(out Rect assist) ? TouchFlightJournal.ScreenFractions(assist, screen) : null,
                FaIntent = pilot != null && pilot.CurrentFlightAssist, FaShown = fa,
                Organs = driver.FlightOrgansEnabled,
                TapRects = taps.ToArray(),
            };
        }
    }
}
