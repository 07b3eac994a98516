/*
 * Each frame this gathers touchscreen contacts, mouse movement or clicks and keyboard presses into
 * one activity frame for InputDeviceModeTracker, then publishes the tracker's modes on
 * TouchInputHub. When Awake found a layout, the frame goes on to the core: it gets the current
 * canvas size and elapsed time, and outside touch mode every held contact is released and a
 * neutral flight frame goes out. In touch mode the router feeds the contacts to the core, then the
 * flight frame, camera orbit and zoom, any tap, and drained FA and action taps are published or
 * dispatched. The contacts list is refilled each frame and shared by the routing and release
 * paths.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ALRALOR.Input
{
    /// <summary>
    /// Drives touch flight: decides the device mode from the devices' activity, routes the
    /// touchscreen's contacts into the TouchFlightCore of the chosen layout, and publishes the
    /// modes, the flight frame, camera orbit/zoom and table taps on TouchInputHub, where
    /// PilotInputController and the camera read them. The HUD paints the same core (Core, Layout).
    /// The canvas is the HUD canvas: screen pixels over CanvasScale, origin at the bottom left.
    /// </summary>
    [DefaultExecutionOrder(-60)]
    [DisallowMultipleComponent]
    public sealed class TouchFlightDriver : MonoBehaviour
    {
        /// <summary>
        /// These are handed by value to the tracker in Awake, so edits made after Awake are not
        /// read again.
        /// </summary>
        [SerializeField] private ForcedDeviceMode forcedMode = ForcedDeviceMode.Auto;
        [SerializeField] private float modeDebounceSec = 0.5f;
        [SerializeField] private float syntheticMouseWindowSec = 0.5f;
        [SerializeField] private float syntheticMouseRadiusPx = 24f;
        /// <summary>
        /// In screen pixels; it is divided by the canvas scale when a tap is published, so at scale
        /// 2 a 24 px tolerance becomes 12 canvas units.
        /// </summary>
        [SerializeField] private float tapTolerancePx = 24f;

        /// <summary>
        /// Reused buffer: ReadContacts clears and refills it each frame, and both Route and
        /// ReleaseAll read it.
        /// </summary>
        private readonly List<TouchContact> contacts = new List<TouchContact>();
        private readonly TouchContactRouter router = new TouchContactRouter();
        /// <summary>
        /// Built in Awake; Update and every mode publish depend on it existing.
        /// </summary>
        private InputDeviceModeTracker tracker;
        private Vector2 lastMouse;
        /// <summary>
        /// Movement only counts once a first position has been read, so the first reading is never
        /// taken as mouse activity.
        /// </summary>
        private bool hasMouse;

        public TouchLayoutData Layout { get; private set; }
        public TouchFlightCore Core { get; private set; }
        /// <summary>Screen pixels per canvas unit; the HUD that paints the core sets its canvas scale.</summary>
        public float CanvasScale { get; set; } = 1f;
        /// <summary>Whether flight controls take new touches (false while a screen covers flight).</summary>
        public bool FlightOrgansEnabled { get; set; } = true;

        /// <summary>Taps of the action button, drained once per frame; the FA button toggles flight assist.</summary>
        public event Action ActionTapped;

        /// <summary>
        /// The layout is chosen from the page URL. With no registry or no matching config, Core
        /// stays null and the driver only publishes device modes.
        /// </summary>
        private void Awake()
        {
            var registry = TouchLayoutRegistry.LoadFromResources();
            if (registry != null)
            {
                var choice = registry.Choose(Application.absoluteURL);
                var config = registry.Find(choice.LayoutId);
                if (config != null) Layout = registry.LayoutForPage(config, Application.absoluteURL);
            }
            if (Layout == null)
                Debug.LogWarning("[TouchFlightDriver] нет раскладки в Resources/" + TouchLayoutRegistry.ResourceName +
                                 ": сенсорный полёт выключен, режим устройства по-прежнему публикуется.", this);
            else
                Core = new TouchFlightCore(Layout, ScreenSize);
            // The fallback mode is Touch on mobile platforms and Pc elsewhere.
            tracker = new InputDeviceModeTracker(forcedMode, modeDebounceSec, syntheticMouseWindowSec,
                syntheticMouseRadiusPx, Application.isMobilePlatform ? InputDeviceMode.Touch : InputDeviceMode.Pc);
            TouchInputHub.PublishModes(tracker.Mode, tracker.HintMode, false);
        }

        /// <summary>
        /// Held contacts are released and neutral flight and orbit are published, so readers of the
        /// hub do not keep the last input while the driver is off.
        /// </summary>
        private void OnDisable()
        {
            if (Core != null) router.ReleaseAll(Core, contacts);
            TouchInputHub.PublishFrame(TouchFlightFrame.Neutral);
            TouchInputHub.PublishCameraOrbit(Vector2.zero, false);
        }

        /// <summary>
        /// The canvas size in canvas units: a 1920×1080 screen at scale 1.5 gives 1280×720.
        /// </summary>
        private Vector2 ScreenSize => new Vector2(Screen.width, Screen.height) / Scale;
        /// <summary>
        /// A zero or negative CanvasScale falls back to 1, which keeps the divisions in ScreenSize,
        /// ReadContacts and tap tolerance finite.
        /// </summary>
        private float Scale => CanvasScale > 0f ? CanvasScale : 1f;

        private void Update()
        {
            // Contacts are read first because touch activity is part of the frame the tracker
            // steps on.
            ReadContacts(out bool touchSeen, out Vector2 touchAt);
            var mouse = Mouse.current;
            bool mouseSeen = false;
            Vector2 mouseAt = Vector2.zero;
            if (mouse != null)
            {
                mouseAt = mouse.position.ReadValue();
                // A hovering mouse that has not moved and has no new button press is not counted
                // as activity.
                mouseSeen = (hasMouse && mouseAt != lastMouse) || mouse.leftButton.wasPressedThisFrame ||
                            mouse.rightButton.wasPressedThisFrame;
                lastMouse = mouseAt;
                hasMouse = true;
            }
            bool keyboardSeen = Keyboard.current != null && Keyboard.current.anyKey.wasPressedThisFrame;
            double now = Time.unscaledTimeAsDouble;
            tracker.Step(new DeviceActivityFrame(now, touchSeen, touchAt.x, touchAt.y,
                mouseSeen, mouseAt.x, mouseAt.y, keyboardSeen));
            bool synthetic = tracker.LastMouseWasSynthetic;
            TouchInputHub.PublishModes(tracker.Mode, tracker.HintMode, synthetic);
            // Without a core only the modes are published.
            if (Core == null) return;

            // Set every frame because the screen size or CanvasScale can change.
            Core.SetCanvasSize(ScreenSize);
            Core.AdvanceTime(Time.unscaledDeltaTime);
            // Leaving touch mode releases any owned contacts so no stick or button stays held.
            if (tracker.Mode != InputDeviceMode.Touch)
            {
                if (Core.ActiveTouchCount > 0) router.ReleaseAll(Core, contacts);
                TouchInputHub.PublishFrame(TouchFlightFrame.Neutral);
                return;
            }
            router.Route(Core, contacts, BeginContext);
            TouchInputHub.PublishFrame(Core.Frame);
            TouchInputHub.PublishCameraOrbit(Core.CameraOrbit.ConsumeLook(), Core.CameraOrbit.Active);
            TouchInputHub.PublishCameraZoom(Core.CameraPinch.ConsumeZoom());
            if (Core.TryConsumeTap(out Vector2 tap)) TouchInputHub.PublishTap(new TouchTap(tap, Scale, tapTolerancePx / Scale));
            // Any number of FA taps in one frame gives a single toggle request; if no
            // PilotInputController is found the taps are still consumed and lost.
            if (Core.Fa.ConsumeTaps() > 0)
            {
                var pilot = FindFirstObjectByType<ALRALOR.Physics.PilotInputController>();
                if (pilot != null) pilot.RequestToggleFlightAssist();
            }
            // Likewise, several action taps in one frame raise ActionTapped once.
            if (Core.Action.ConsumeTaps() > 0) ActionTapped?.Invoke();
        }

        /// <summary>
        /// ActionVisible is true only while something subscribes to ActionTapped, so the action
        /// zone takes touches only when a listener exists.
        /// </summary>
        private TouchBeginContext BeginContext(TouchContact contact)
        {
            var events = UnityEngine.EventSystems.EventSystem.current;
            // The contact id is passed as the pointer id for the UI hit test.
            bool overUi = events != null && events.IsPointerOverGameObject(contact.Id);
            return new TouchBeginContext(FlightOrgansEnabled, ActionTapped != null, overUi);
        }

        /// <summary>Touchscreen touches this frame in canvas space.</summary>
        private void ReadContacts(out bool seen, out Vector2 at)
        {
            contacts.Clear();
            seen = false;
            at = Vector2.zero;
            var screen = Touchscreen.current;
            if (screen == null) return;
            for (int i = 0; i < screen.touches.Count; i++)
            {
                var touch = screen.touches[i];
                bool pressed = touch.press.isPressed;
                bool began = touch.press.wasPressedThisFrame;
                bool ended = touch.press.wasReleasedThisFrame;
                // Touches neither held nor released this frame are skipped.
                if (!pressed && !ended) continue;
                var position = touch.position.ReadValue();
                // Began takes precedence over Ended, and Moved is chosen only when the touch delta
                // is nonzero.
                var phase = began ? TouchContactPhase.Began
                    : ended ? TouchContactPhase.Ended
                    : touch.delta.ReadValue() != Vector2.zero ? TouchContactPhase.Moved : TouchContactPhase.Stationary;
                int id = (int)touch.touchId.ReadValue();
                // A zero touch id is replaced by slot index plus one, so slot 0 becomes id 1 and
                // every id passed on is nonzero.
                if (id == 0) id = i + 1;
                contacts.Add(new TouchContact(id, phase, position / Scale));
                // The first contact's position stays in screen pixels, the same space the mouse
                // position uses, which keeps the tracker's synthetic-mouse radius in pixels.
                if (!seen) { seen = true; at = position; }
            }
        }
    }
}
