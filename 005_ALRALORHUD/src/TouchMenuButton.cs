/*
 * Builds the touch HUD's MENU entry and, where the HUD supplies top cells, a SHIP entry, and turns
 * taps on them into menu or Space requests. When HudTypography returns a menu cell,
 * TouchMenuButton places transparent hit objects over the MENU and SHIP cells. It resizes those
 * objects every LateUpdate so each is at least ButtonSize screen pixels and fits between
 * neighbouring columns. Otherwise it builds a standalone 64-unit keycap with three bars. Each hit
 * object carries a TouchTapTarget, which accepts a click only when HudPointerPolicy gives no
 * reject reason, logs the click through TouchTapJournal and then raises Tapped. Both components
 * subscribe to TouchInputHub mode and cursor events while enabled, and those events drive
 * visibility and raycast eligibility.
 */
using ALRALOR.Input;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ALRALOR.HUD
{
    /// Touch-only fixed chrome entry to the same one-level MENU requested by
    /// ESC. It is pure presentation: no camera, map, owner or proof semantics.
    [DisallowMultipleComponent]
    public sealed class TouchMenuButton : MonoBehaviour
    {
        /// <summary>
        /// Serves as the side of the fallback button and as the minimum on-screen width, in screen
        /// pixels, that PlaceTopHit guarantees for each top hit object.
        /// </summary>
        public const float ButtonSize = 64f;
        public const float IconWidth = 36f;
        public const float IconHeight = 32f;
        public const float IconTopInset = 2f;
        public const float IconFrameDistance = 1f;
        /// <summary>
        /// Distance from the panel's right edge to the button's right edge, shared by LayoutInPanel
        /// and the anchoredPosition in Build.
        /// </summary>
        public const float RightInsetFromPanel = 82f;
        internal const string ButtonName = "TouchMenuButton";
        internal const string IconName = "Icon";

        /// <summary>
        /// Semi-transparent fill behind the bars of the fallback icon.
        /// </summary>
        static readonly Color BackgroundColor = new Color(0.039215688f, 0.03137255f, 0.02745098f, 0.55f);
        // Existing warm panel rim at low alpha. It frames, without filling,
        // the keycap, and creates hierarchy inside one visual target.
        static readonly Color FrameColor = new Color(0.831f, 0.659f, 0.353f, 0.6f);
        /// <summary>
        /// Opaque colour of the three fallback menu bars.
        /// </summary>
        static readonly Color BarColor = new Color(1f, 0.812f, 0.478f, 1f);

        /// <summary>
        /// In the top-cell path this is the MENU hit object, and in the fallback path it is the
        /// 64×64 root. It stays null until one is built, which Awake uses to avoid building twice.
        /// </summary>
        GameObject button;
        TouchTapTarget tap;
        /// <summary>
        /// In the top-cell path this holds the MENU label rect returned by BuildTopTarget, not a
        /// bar icon.
        /// </summary>
        RectTransform icon;
        /// <summary>
        /// Scratch buffer reused by every GetWorldCorners call so LateUpdate does not allocate;
        /// Unity fills it bottom-left, top-left, top-right, bottom-right.
        /// </summary>
        readonly Vector3[] menuCorners = new Vector3[4];
        RectTransform topMenu;
        RectTransform topShip;
        GameObject shipButton;
        TouchTapTarget shipTap;
        GameObject shipHint;

        internal GameObject Internal_Button { get { return button; } }
        internal TouchTapTarget Internal_Tap { get { return tap; } }
        internal RectTransform Internal_Icon { get { return icon; } }

        internal static bool ShouldShow(InputDeviceMode mode)
        {
            return mode == InputDeviceMode.Touch;
        }

        /// <summary>
        /// Top-down rect of the fallback button inside a panel, e.g. a width of 400 gives x = 400 −
        /// 82 − 64 = 254, y = 0, size 64×64.
        /// </summary>
        internal static Rect LayoutInPanel(float panelWidth)
        {
            return new Rect(panelWidth - RightInsetFromPanel - ButtonSize, 0f,
                ButtonSize, ButtonSize);
        }

        /// <summary>
        /// The icon is right-aligned with the button: for a width of 400 the button spans x
        /// 254–318, so the icon spans x 282–318 and y 2–34.
        /// </summary>
        internal static Rect IconLayoutInPanel(float panelWidth)
        {
            Rect button = LayoutInPanel(panelWidth);
            return new Rect(button.xMax - IconWidth, IconTopInset, IconWidth, IconHeight);
        }

        /// <summary>
        /// Chooses between the top-cell layout and the fallback keycap once; a second call returns
        /// early because button is already set.
        /// </summary>
        void Awake()
        {
            if (button != null) return;
            var rt = transform as RectTransform;
            // Without a RectTransform there is no parent panel to place into, so nothing is built
            // and ApplyMode keeps returning early.
            if (rt == null) { return; }
            // A non-null result selects the top-cell path with MENU and SHIP; null falls back to
            // Build on this object's own rect.
            topMenu = HudTypography.EnsureMenu(rt.parent);
            if (topMenu != null)
            {
                BuildTopMenu(topMenu);
                topShip = HudTypography.EnsureShip(rt.parent);
                var ship = BuildTopTarget(topShip, "TouchShipButton", "ShipLabel",
                    "SHIP", OnShipTapped);
                shipButton = ship.button;
                shipTap = ship.tap;
                BuildShipHint();
                // BuildTopMenu already called LateUpdate while topShip was still null, so this
                // second call is what sizes the SHIP hit object before the first frame.
                LateUpdate();
                ApplyMode(TouchInputHub.DeviceMode);
            }
            else Build(rt);
        }
        void OnEnable()
        {
            // ApplyMode runs immediately after subscribing so state matches the current mode even
            // if it changed while disabled.
            TouchInputHub.DeviceModeChanged += ApplyMode;
            TouchInputHub.CursorPointerChanged += OnCursorPointerChanged;
            ApplyMode(TouchInputHub.DeviceMode);
        }
        void OnDisable()
        {
            TouchInputHub.DeviceModeChanged -= ApplyMode;
            TouchInputHub.CursorPointerChanged -= OnCursorPointerChanged;
            // Hides the hint so it cannot stay on screen while no PointerExit can reach a disabled
            // handler.
            if (shipHint != null) shipHint.SetActive(false);
        }
        void OnCursorPointerChanged(bool active)
        {
            // The hint is shown only while a cursor pointer is active, so losing the cursor hides
            // it.
            if (!active && shipHint != null) shipHint.SetActive(false);
        }
        void OnDestroy()
        {
            // Detaches this component's handlers from the tap targets it created, which may
            // outlive it.
            if (tap != null) tap.Tapped -= OnTapped;
            if (shipTap != null) shipTap.Tapped -= OnShipTapped;
        }

        void ApplyMode(InputDeviceMode mode)
        {
            // The Unity null check catches a destroyed component still reached through a static
            // event, and button is null before Awake has built anything.
            if (this == null || button == null) return;
            // Important: do not deactivate the top-level gameObject. Unity
            // disables the MonoBehaviour, removing the only owner of DeviceMode
            // subscription, and a later cursor/mouse switch could not recall it.
            button.SetActive(ShouldShow(mode));
            if (topMenu != null)
            {
                // The reserved menu cell is a touch gesture affordance only.
                topMenu.gameObject.SetActive(ShouldShow(mode));
            }
            if (topShip != null)
            {
                // SPACE is a single-modifier hotkey available in every input
                // mode. Keeping this top cell active does not make it part of
                // the mode-specific gesture affordance owned by MENU.
                topShip.gameObject.SetActive(true);
            }
            if (shipHint != null) shipHint.SetActive(false);
        }

        void OnTapped()
        {
            MenuRequestHub.Raise();
        }

        void OnShipTapped()
        {
            // Hides the hover hint first so it does not linger after the click.
            if (shipHint != null) shipHint.SetActive(false);
            // Identity waits only for the pointer to leave this control. It is
            // not a new SPACE event, which could otherwise toggle the separate
            // ship-status projection twice after one physical click.
            TouchInputHub.RequestOpenSpace(false);
        }

        void BuildShipHint()
        {
            // Builds a small tooltip under the SHIP cell, shown on hover only in Pc mode with an
            // active cursor pointer.
            shipHint = new GameObject("ShipHint", typeof(RectTransform), typeof(Image));
            var rt = (RectTransform)shipHint.transform;
            rt.SetParent(topShip, false);
            // The pivot is set again on the next line, so the hint hangs from the cell's
            // bottom-right corner with its own top-right corner.
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(1f, 0f);
            rt.pivot = new Vector2(1f, 1f);
            // Moves the hint slightly below the cell's bottom edge.
            rt.anchoredPosition = new Vector2(0f, -4.3636365f);
            var p = Resources.Load<HudPalette>("HudPalette");
            var img = shipHint.GetComponent<Image>(); img.color = p.PanelBackground;
            img.raycastTarget = false; img.sprite = HudTypography.PanelSprite(); img.type = Image.Type.Sliced;
            var textGo = new GameObject("ShipHintText", typeof(RectTransform), typeof(TextMeshProUGUI));
            textGo.transform.SetParent(rt, false);
            var t = textGo.GetComponent<TextMeshProUGUI>();
            t.font = HudTypography.LoadMono();
            t.fontSize = 17.454546f;
            t.fontStyle = FontStyles.Bold; t.color = p.Amber;
            t.text = "PROJECTS [J]"; t.alignment = TextAlignmentOptions.Center;
            t.raycastTarget = false; t.textWrappingMode = TextWrappingModes.NoWrap;
            // Sizes the panel to the text's preferred size plus padding of (8, 4)·2.1818182 in
            // total, split evenly by the text offsets below.
            rt.sizeDelta = t.GetPreferredValues(t.text) + new Vector2(8f, 4f) * 2.1818182f;
            var tr = (RectTransform)textGo.transform;
            tr.anchorMin = Vector2.zero; tr.anchorMax = Vector2.one;
            // Insets the text by half the padding on each side, so the text area equals its
            // preferred size.
            tr.offsetMin = new Vector2(4f, 2f) * 2.1818182f; tr.offsetMax = -tr.offsetMin;
            var trigger = shipButton.AddComponent<EventTrigger>();
            var enter = new EventTrigger.Entry { eventID = EventTriggerType.PointerEnter };
            // Shows the hint on enter only for a Pc device with an active cursor pointer; in every
            // other case entering just keeps it hidden.
            enter.callback.AddListener(_ => shipHint.SetActive(
                TouchInputHub.DeviceMode == InputDeviceMode.Pc &&
                TouchInputHub.CursorPointerActive));
            var exit = new EventTrigger.Entry { eventID = EventTriggerType.PointerExit };
            exit.callback.AddListener(_ => shipHint.SetActive(false));
            trigger.triggers.Add(enter); trigger.triggers.Add(exit);
            // Starts hidden until the first qualifying PointerEnter.
            shipHint.SetActive(false);
        }

        void BuildTopMenu(RectTransform panel)
        {
            var built = BuildTopTarget(panel, ButtonName, "MenuLabel", "MENU",
                OnTapped);
            button = built.button;
            tap = built.tap;
            icon = built.frame;
            // Make the native retained target identical to the local MENU
            // cell the first time we see the layout.
            LateUpdate();
            ApplyMode(TouchInputHub.DeviceMode);
        }

        /// <summary>
        /// Creates an invisible hit object and a caption label inside panel and wires the tap
        /// action. It returns the label rect as frame.
        /// </summary>
        static (GameObject button, TouchTapTarget tap, RectTransform frame) BuildTopTarget(
            RectTransform panel, string name, string labelName, string caption,
            System.Action action)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(panel, false);
            var image = go.GetComponent<Image>();
            image.color = Color.clear;
            // Keeps the clear Image's mesh from being culled at zero alpha.
            go.GetComponent<CanvasRenderer>().cullTransparentMesh = false;
            var label = new GameObject(labelName, typeof(RectTransform),
                typeof(TextMeshProUGUI));
            var labelRect = (RectTransform)label.transform;
            // The label is parented to the panel, not the hit object, so it keeps filling the cell
            // while PlaceTopHit resizes and moves the hit rect.
            labelRect.SetParent(panel, false);
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = labelRect.offsetMax = Vector2.zero;
            var text = label.GetComponent<TextMeshProUGUI>();
            text.text = caption;
            text.font = HudTypography.LoadMono();
            text.fontStyle = FontStyles.Bold;
            text.fontSize = 17.454546f;
            text.color = Resources.Load<HudPalette>("HudPalette").Amber;
            text.alignment = TextAlignmentOptions.Center;
            // The label ignores raycasts so clicks fall through to the hit object's Image.
            text.raycastTarget = false;
            var tap = go.AddComponent<TouchTapTarget>();
            // The handler is attached here, and OnDestroy removes it again for the MENU and SHIP
            // targets.
            tap.Tapped += action;
            return (go, tap, labelRect);
        }

        /// <summary>
        /// Runs every frame, because the host cells' screen scale and the sibling column edges can
        /// change after layout or resolution changes.
        /// </summary>
        void LateUpdate()
        { PlaceTopHit(topMenu, button, false); PlaceTopHit(topShip, shipButton, true); }

        /// <summary>
        /// Fits target over host in host-local units. Width is at least ButtonSize on screen, and
        /// an oversized rect may shift off-centre. Clamping or snapping keeps it between the two
        /// neighbouring columns found by name.
        /// </summary>
        void PlaceTopHit(RectTransform host, GameObject target, bool mirrored)
        {
            if (host == null || target == null) return;
            var panelCanvas = host.GetComponentInParent<Canvas>();
            // ScreenSpaceOverlay canvases convert with a null camera; other modes use the canvas's
            // world camera.
            var panelCamera = panelCanvas != null && panelCanvas.renderMode !=
                RenderMode.ScreenSpaceOverlay ? panelCanvas.worldCamera : null;
            host.GetWorldCorners(menuCorners);
            // Corners 1 and 2 are the top-left and top-right, so this is the host's top-edge width
            // in screen pixels.
            float worldWidth = Vector2.Distance(RectTransformUtility.WorldToScreenPoint(
                panelCamera, menuCorners[1]), RectTransformUtility.WorldToScreenPoint(
                panelCamera, menuCorners[2]));
            var p = host.rect;
            // screenScale is screen pixels per local unit. A 100-unit host drawn 50 px wide gives
            // 0.5, so requiredLocalWidth is 64 / 0.5 = 128.
            float screenScale = worldWidth / Mathf.Max(p.width, 0.001f);
            float requiredLocalWidth = ButtonSize / Mathf.Max(screenScale, 0.001f);
            p = host.rect;
            float width = Mathf.Max(p.width, requiredLocalWidth);
            const float minLeftInset = 0f;
            const float minJoinClearance = 17.454546f;
            p = host.rect;
            float expansion = Mathf.Max(minLeftInset, width - p.width);
            // Example: a 40-unit host needing 128 expands by 88, and the inset is 88/2 − 17.454546
            // ≈ 26.55. When half the expansion is 17.45 or less, the inset is 0 and the rect stays
            // centred.
            float inset = Mathf.Max(0f, expansion / 2f - minJoinClearance);
            bool singleColumn = mirrored;
            p = host.rect;
            // Centred on the host, then MENU shifts left by the inset and SHIP (mirrored) shifts
            // right.
            float left = p.center.x - width / 2f + (singleColumn ? inset : -inset);
            // MENU sits between ShipStatusPanel and ContractPanel, and SHIP between ContractPanel
            // and TargetPanel; if either is missing, the centred placement is kept.
            var sourceColumn = host.parent.Find(mirrored
                ? "ContractPanel" : "ShipStatusPanel") as RectTransform;
            var targetColumn = host.parent.Find(mirrored
                ? "TargetPanel" : "ContractPanel") as RectTransform;
            if (sourceColumn != null && targetColumn != null)
            {
                sourceColumn.GetWorldCorners(menuCorners);
                // Projects the source column's top-right corner onto host's right axis, relative
                // to host's pivot, then converts world units to local units by dividing by
                // lossyScale.x.
                float sourceLeft = Vector3.Dot(menuCorners[2]
                    - host.position, host.right) / host.lossyScale.x;
                targetColumn.GetWorldCorners(menuCorners);
                float targetRight = Vector3.Dot(menuCorners[1]
                    - host.position, host.right) / host.lossyScale.x;
                // Space between the source column's right edge and the target column's left edge.
                float gap = targetRight - sourceLeft;
                // A width equal to the gap fills it exactly; a smaller width is clamped inside it;
                // a larger width keeps its unclamped left.
                if (Mathf.Approximately(width, gap)) { width = gap; left = sourceLeft; }
                else if (width < gap)
                {
                    left = Mathf.Clamp(left, sourceLeft, targetRight - width);
                }
            }
            // A top-left pivot and anchor let left be converted by subtracting the host's xMin.
            var rt = (RectTransform)target.transform; rt.pivot = new Vector2(0f, 1f);
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            // Height uses the same required local size, so the hit rect is also at least
            // ButtonSize screen pixels tall.
            rt.sizeDelta = new Vector2(width, Mathf.Max(p.height, requiredLocalWidth));
            rt.anchoredPosition = new Vector2(left - p.xMin, 0f);
        }

        /// <summary>
        /// Fallback keycap with three bars, anchored top-right on this object's own panel.
        /// </summary>
        void Build(RectTransform panel)
        {
            button = new GameObject(ButtonName, typeof(RectTransform), typeof(Image));
            var buttonRect = (RectTransform)button.transform;
            buttonRect.SetParent(panel, false);
            // Undo the framework scale on this explicit native target; do not
            // switch the already-reviewed panels to a new layout path.
            buttonRect.localScale = Vector3.one;
            buttonRect.anchorMin = buttonRect.anchorMax = buttonRect.pivot =
                new Vector2(1f, 1f);
            // Top-right anchor and pivot put the right edge RightInsetFromPanel in from the
            // panel's right edge, matching LayoutInPanel.
            buttonRect.anchoredPosition = new Vector2(-RightInsetFromPanel, 0f);
            buttonRect.sizeDelta = new Vector2(ButtonSize, ButtonSize);
            var bg = button.GetComponent<Image>();
            bg.color = new Color(0f, 0f, 0f, 0f);
            // TouchTapTarget sets raycastTarget from the device mode whenever it is enabled, so
            // this value applies only until then.
            bg.raycastTarget = false;
            button.GetComponent<CanvasRenderer>().cullTransparentMesh = false;

            var iconGo = new GameObject(IconName, typeof(RectTransform), typeof(Image));
            icon = (RectTransform)iconGo.transform;
            icon.SetParent(buttonRect, false);
            icon.localScale = Vector3.one;
            icon.anchorMin = icon.anchorMax = icon.pivot =
                new Vector2(1f, 1f);
            icon.anchoredPosition = new Vector2(0f, -IconTopInset);
            icon.sizeDelta = new Vector2(IconWidth, IconHeight);
            var iconBg = iconGo.GetComponent<Image>();
            iconBg.color = BackgroundColor;
            iconBg.raycastTarget = false;
            var frame = iconGo.AddComponent<Outline>();
            // Unity's local Y axis in this HUD is opposite its CSS offset.
            // A 1 CSS-pixel bottom-right offset is therefore (+1, -1) here:
            // down and to the right, matching the reference keycap.
            frame.effectColor = FrameColor;
            frame.effectDistance = new Vector2(1f, -1f);

            // Fixed menu contract: three warm, low-height bars.
            const int barWidth = 20;
            const int barHeight = 3;
            const int barSeparation = 8;
            // Index 0, 1 and 2 give y offsets of +8, 0 and −8 from the icon centre, top to bottom.
            for (int index = 0; index < 3; index++)
            {
                var bar = new GameObject("Bar" + index, typeof(RectTransform), typeof(Image));
                var r = (RectTransform)bar.transform;
                r.SetParent(icon, false);
                r.localScale = Vector3.one;
                r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
                r.pivot = new Vector2(0.5f, 0.5f);
                r.anchoredPosition = new Vector2(0f, (1 - index) * barSeparation);
                r.sizeDelta = new Vector2(barWidth, barHeight);
                var barImage = bar.GetComponent<Image>();
                barImage.color = BarColor;
                barImage.raycastTarget = false;
            }

            // Mode-driven visibility then applies at once via ApplyMode.
            tap = button.AddComponent<TouchTapTarget>();
            tap.Tapped += OnTapped;
            ApplyMode(TouchInputHub.DeviceMode);
        }
    }

    /// One journal vocabulary for fixed-target touch activation.
    public static class TouchTapJournal
    {
        /// <summary>
        /// Every line starts with this tag, so these log entries can be picked out by it.
        /// </summary>
        public const string Prefix = "[U2TOUCH] ";
        static readonly System.Globalization.CultureInfo Invariant =
            System.Globalization.CultureInfo.InvariantCulture;

        public static string PageDevicePixelRatio
        { get { return WindowLogicalPixels.PageDevicePixelRatio; } }

        public static string SetPageDevicePixelRatio(string value)
        {
            return WindowLogicalPixels.SetPageDevicePixelRatio(value);
        }

        /// <summary>
        /// Builds one space-separated key=value line. A null eventData logs "-" for id and at, and
        /// "unknown" for pointer.
        /// </summary>
        public static string Line(bool accepted, string element,
            UnityEngine.EventSystems.PointerEventData eventData, string reason)
        {
            return Prefix + (accepted ? "tap-accepted" : "tap-rejected") +
                " element=" + Token(element) +
                " pointer=" + PointerKind(eventData) +
                " id=" + (eventData != null
                    ? eventData.pointerId.ToString(Invariant) : "-") +
                " mode=" + TouchInputHub.DeviceMode +
                " devices=" + Devices() +
                " cursor=" + (TouchInputHub.CursorPointerActive ? "1" : "0") +
                " mouseBlocked=" + (TouchInputHub.MouseActionsBlocked ? "1" : "0") +
                " reason=" + (string.IsNullOrEmpty(reason) ? "-" : Token(reason)) +
                " at=" + Point(eventData) +
                " screen=" + UnityEngine.Screen.width.ToString(Invariant) +
                "x" + UnityEngine.Screen.height.ToString(Invariant) +
                " dpr=" + PageDevicePixelRatio;
        }

        public static string PointerKind(
            UnityEngine.EventSystems.PointerEventData eventData)
        {
            // Only Input System pointer events carry a pointer type; any other event data is
            // reported as unknown.
            var extended = eventData as UnityEngine.InputSystem.UI.ExtendedPointerEventData;
            if (extended == null) return "unknown";
            switch (extended.pointerType)
            {
                case UnityEngine.InputSystem.UI.UIPointerType.MouseOrPen:
                    return extended.device is UnityEngine.InputSystem.Pen ? "pen" : "mouse";
                case UnityEngine.InputSystem.UI.UIPointerType.Touch: return "touch";
                case UnityEngine.InputSystem.UI.UIPointerType.Tracked: return "tracked";
                default: return "unknown";
            }
        }

        static string Point(UnityEngine.EventSystems.PointerEventData eventData)
        {
            return eventData == null ? "-" :
                UnityEngine.Mathf.RoundToInt(eventData.position.x).ToString(Invariant) +
                "," + UnityEngine.Mathf.RoundToInt(eventData.position.y).ToString(Invariant);
        }

        static string Devices()
        {
            bool touch = UnityEngine.InputSystem.Touchscreen.current != null;
            bool mouse = UnityEngine.InputSystem.Mouse.current != null;
            // Reports which of Touchscreen.current and Mouse.current exist, e.g. both give
            // "touch+mouse".
            return touch && mouse ? "touch+mouse" : touch ? "touch" : mouse ? "mouse" : "none";
        }

        static string Token(string value)
        {
            // Replacing spaces keeps each value a single token in the space-separated line; null
            // or empty becomes "-".
            return !string.IsNullOrEmpty(value) ? value.Replace(' ', '_') : "-";
        }
    }

    /// Gesture-only activation for the pointer events that already carry their
    /// Unity pointer identity. Hover/enter and native :hover are deliberately
    /// unused; the root, DOM, IME and map retain their ordinary behaviour.
    [DisallowMultipleComponent]
    public sealed class TouchTapTarget : MonoBehaviour, IPointerClickHandler
    {
        /// <summary>
        /// Shared by all instances; tracks currently enabled targets in enable order.
        /// </summary>
        static readonly System.Collections.Generic.List<TouchTapTarget>
            enabledTargets = new System.Collections.Generic.List<TouchTapTarget>();
        internal static System.Collections.Generic.IReadOnlyList<TouchTapTarget> EnabledTargets
        { get { return enabledTargets; } }

        public event System.Action Tapped;

        void OnEnable()
        {
            // The Contains check keeps the list free of duplicates even if OnEnable runs again
            // without OnDisable.
            if (!enabledTargets.Contains(this)) enabledTargets.Add(this);
            TouchInputHub.DeviceModeChanged += ApplyMode;
            TouchInputHub.CursorPointerChanged += OnCursorPointerChanged;
            ApplyMode(TouchInputHub.DeviceMode);
        }
        void OnDisable()
        {
            enabledTargets.Remove(this);
            TouchInputHub.DeviceModeChanged -= ApplyMode;
            TouchInputHub.CursorPointerChanged -= OnCursorPointerChanged;
        }

        /// <summary>
        /// Every click is logged with its result and reason, and Tapped fires only for accepted
        /// clicks.
        /// </summary>
        public void OnPointerClick(UnityEngine.EventSystems.PointerEventData eventData)
        {
            bool accepted = IsTap(eventData);
            UnityEngine.Debug.Log(TouchTapJournal.Line(accepted, name, eventData,
                accepted ? string.Empty : RejectReason(eventData)));
            if (!accepted) return;
            if (Tapped != null) Tapped();
        }

        internal static string RejectReason(
            UnityEngine.EventSystems.PointerEventData eventData)
        {
            // The policy returns an empty string for an accepted pointer event and a reason
            // otherwise.
            return HudPointerPolicy.RejectReason(eventData, true);
        }

        internal static bool IsTap(UnityEngine.EventSystems.PointerEventData eventData)
        {
            // An empty reason is the only accepted case.
            return RejectReason(eventData).Length == 0;
        }

        internal static bool IsPointerTargetMode(InputDeviceMode mode, bool cursorPointer)
        {
            // Fail closed until the single central authority has chosen a mode.
            // Reading hardware directly here would restore the old cold-boot
            // target inconsistency after owner/deselect rebuilds.
            return mode == InputDeviceMode.Touch || cursorPointer;
        }

        /// <summary>
        /// True only when a Graphic exists and currently takes raycasts, which ApplyMode controls.
        /// </summary>
        internal bool Internal_IsPointerTarget
        {
            get {
                var graphic = GetComponent<UnityEngine.UI.Graphic>();
                return graphic != null && graphic.raycastTarget;
            }
        }

        /// <summary>
        /// Raises Tapped directly, skipping the pointer policy and the log line.
        /// </summary>
        internal void Internal_TapForTests()
        {
            if (Tapped != null) Tapped();
        }

        void ApplyMode(InputDeviceMode mode)
        {
            // The Unity null check skips destroyed instances still reached through TouchInputHub's
            // static events.
            if (this == null) return;
            // Keep the GameObject and subscriptions alive. The Space and touch
            // panels deliberately remain child controls, so only their input
            // target is arbitrated and visibility remains owned by those views.
            var graphic = GetComponent<UnityEngine.UI.Graphic>();
            // Touch mode or an active cursor pointer makes the Graphic raycastable; any other
            // combination turns it off without hiding anything.
            if (graphic != null) graphic.raycastTarget = IsPointerTargetMode(mode,
                TouchInputHub.CursorPointerActive);
        }

        /// <summary>
        /// Re-evaluates with the current device mode, because either input can change the result.
        /// </summary>
        void OnCursorPointerChanged(bool a)
        { ApplyMode(TouchInputHub.DeviceMode); }
    }
}
