/*
 * Builds and drives an on-screen target card for a selected object. The card is a scrollable panel
 * with title, distance, ETA, closing rate, dock rules, data rows, a message zone and up to two
 * action buttons. A contact bracket, a target marker and a connector line run from the contact to
 * the card. Initialize must run once before Apply, which copies an ObjectInteractionHudState into
 * the labels and then runs LayoutRail, LayoutPanel (which measures and scales), LayoutTargetZones
 * (which stacks and fits) and the contact projection. A primary-button press, enabled or disabled,
 * reaches TryInvokePrimaryAction, which raises ActionRequested. LateUpdate eases the scroll toward
 * the primary action while autoScroll is set.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TMPro;
using ALRALOR.Input;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using InteractionTouchTarget = ALRALOR.HUD.TouchTapTarget;
using InteractionScrollRect = ALRALOR.HUD.TargetCardScrollRect;

namespace ALRALOR.HUD {
    [DisallowMultipleComponent]
    public sealed class ObjectInteractionHudView : MonoBehaviour {
        /// <summary>
        /// Handles for one data row under body: Label and Value texts, a Progress track and its
        /// Fill child, which is sized to the row's progress fraction.
        /// </summary>
        private sealed class RowView {
            public RectTransform Root;
            public RectTransform Progress;
            public TextMeshProUGUI Label;
            public TextMeshProUGUI Value;
            public Image Fill;
        }
        /// <summary>
        /// One dock rule line: the Rule text on the left and the Current value right-aligned. Check
        /// and Tick are created lazily, and only for the panel's dock rows, so on rail rows they
        /// stay null.
        /// </summary>
        private sealed class DockRowView { public TextMeshProUGUI Rule, Current, Tick; public ObjectInteractionHudBorder Check; }
        /// <summary>
        /// Handles for one action button. Root is the button's own Image, and Button is added only
        /// for interactive buttons, so the secondary button's Button stays null.
        /// </summary>
        private sealed class ButtonView {
            public RectTransform Root;
            public Image Image;
            public ObjectInteractionHudBorder Border, KeyBorder;
            public TextMeshProUGUI Key, Label, Reason;
            public Button Button;
        }

        /// <summary>
        /// Card width in the panel's local units. LayoutPanel scales the panel so that this width
        /// fills the target zone.
        /// </summary>
        private const float PanelWidth = 132f;
        /// <summary>
        /// Temporary height LineBoxHeight gives a text box, so that the line count depends on the
        /// width and not on the box's current height.
        /// </summary>
        private const float MeasureBoxHeight = 400f;
        /// <summary>
        /// Content width inside an 8-unit margin on each side: 132 − 16 = 116.
        /// </summary>
        private const float InnerWidth = PanelWidth - 16f;
        private const float AdvisoryFontSize = 18f;
        private const float AdvisoryLineHeight = 1.2f;
        private const float AdvisoryGap = 7f;
        private const float RailDockFontSize = 13f;
        private const float DockRowGap = 4f;
        /// <summary>
        /// Smallest horizontal space LayoutDockBlock keeps between a rule and its value.
        /// </summary>
        internal const float DockValueMinGap = 4f;
        /// <summary>
        /// Fallback frame numbers, used when ContactFrameConfig.LoadFromResources yields null.
        /// </summary>
        private const float DefaultCornerArm = 64f;
        private const float DefaultPetalRadius = 70.8f;

        private TMP_FontAsset font;
        private HudPalette palette;
        /// <summary>
        /// Starts as Hidden, so the first Apply can read the previous state's properties without a
        /// null check.
        /// </summary>
        private ObjectInteractionHudState state = ObjectInteractionHudState.Hidden;
        /// <summary>
        /// Pool of data-row views. It only grows, and views past the current state's row count are
        /// deactivated.
        /// </summary>
        private readonly List<RowView> rows = new List<RowView>();
        /// <summary>
        /// Separate dock-row pools for the rail and panel layouts. Both only grow.
        /// </summary>
        private readonly List<DockRowView> railDock = new List<DockRowView>(), panelDock = new List<DockRowView>();
        /// <summary>
        /// Textures and sprites made by RoundSprite, destroyed in OnDestroy.
        /// </summary>
        private readonly List<UnityEngine.Object> drawingResources = new List<UnityEngine.Object>();
        private RectTransform rail, panel, controls, body, actions, footer, railAction;
        private RectTransform contentViewport, cardContent;
        private InteractionScrollRect contentScroll;
        /// <summary>
        /// TargetKey of the state the card was last laid out for. LayoutPanel compares it to keep
        /// or reset the scroll position across refreshes.
        /// </summary>
        private string scrollTarget;
        private TextMeshProUGUI eta, closing;
        private TextMeshProUGUI compactTitle, compactStatus, compactHint, compactAdvisory, compactKey, compactVerb;
        private TextMeshProUGUI detailedTitle, subtitle, detailedAdvisory, distance, footerText, controlsHint;
        internal const string ControlsHintText = "collapsed";
        private Image railEdge, connector, markerCore, markerCenter, compactKeyFill;
        private ObjectInteractionHudBorder panelBorder, markerRing, compactKeyBorder;
        private InteractionTouchTarget railTap;
        private ObjectInteractionHudContactBracket contactBracket;
        private ButtonView primary, secondary;
        private Sprite rounded2, rounded3;
        /// <summary>
        /// While set, LateUpdate animates the card's scroll toward the primary action. It is
        /// cleared by a manual gesture, by disabling, by a non-scrolling card or when the target is
        /// reached.
        /// </summary>
        private bool autoScroll;
        /// <summary>
        /// Live frame size from the two-argument UpdateContactProjection. Null selects the fixed
        /// half-extents in ContactHalfExtent.
        /// </summary>
        private float? contactFrameSide;
        private ContactFrameConfig contactFrameConfig;
        /// <summary>
        /// Kept apart from contactFrameConfig being null, so a null load result is remembered and
        /// not retried on every layout.
        /// </summary>
        private bool contactFrameConfigLoaded;

        public event Action<ObjectInteractionHudAction> ActionRequested;
        public ObjectInteractionHudState State { get { return state; } }

        /// <summary>
        /// How far the message stack or the body stack overruns the space reserved for it. Each
        /// LayoutTargetZones call sets it, and it is zero when everything fits.
        /// </summary>
        public float ContentOverflow { get; private set; }

        /// <summary>
        /// Builds the whole hierarchy once. Null arguments throw even on later calls, but once
        /// panel exists the method returns without rebuilding. The font from HudTypography.LoadMono
        /// is used when present, with mono as the fallback. Creation order matters: later siblings
        /// draw over earlier ones, so the rail, panel and controls draw above the bracket,
        /// connector and marker.
        /// </summary>
        public void Initialize(TMP_FontAsset mono, HudPalette colors) {
            if (mono == null) throw new ArgumentNullException("mono");
            if (colors == null) throw new ArgumentNullException("colors");
            if (panel != null) return;
            font = HudTypography.LoadMono(this) ?? mono;
            palette = colors;
            rounded2 = RoundSprite(2);
            rounded3 = RoundSprite(3);
            // The bracket and marker pieces sit directly under this transform and use the
            // top-left, y-down coordinates that At sets.
            contactBracket = CreateGraphic<ObjectInteractionHudContactBracket>("ContactBracket", transform);
            contactBracket.raycastTarget = false;
            connector = Picture("TargetConnector", transform, palette.Amber);
            markerRing = Border("TargetMarkerRing", transform, palette.Amber, 1.5f, 12f);
            markerCore = Picture("TargetMarkerCore", transform, palette.Amber);
            markerCenter = Picture("TargetMarkerCenter", transform, palette.InteractionText);
            // A radius-7 sprite (18×18 pixels) gives the marker core and centre their round shape.
            // Both images share it.
            markerCore.sprite = RoundSprite(7);
            markerCenter.sprite = markerCore.sprite;

            // The rail is built here and LayoutRail keeps its geometry current, but Apply keeps it
            // inactive.
            rail = Picture("TargetRail", transform, palette.InteractionRailBackground).rectTransform;
            var railCanvasGroup = rail.gameObject.AddComponent<CanvasGroup>();
            // The CanvasGroup stops the rail from taking pointer input. railTap also starts
            // disabled.
            railCanvasGroup.blocksRaycasts = railCanvasGroup.interactable = false;
            rail.pivot = new Vector2(0f, 0.5f); rail.anchorMin = rail.anchorMax = new Vector2(1f, 1f);
            // Provisional placement only. LayoutRail later sets the rail's height from its
            // contents.
            rail.anchoredPosition = new Vector2(-620f, -430f); rail.sizeDelta = new Vector2(PanelWidth + 108f, 0f);
            railEdge = Picture("RailLeftBorder", rail, palette.Amber);
            compactTitle = Text("CompactTitle", rail, 22f, palette.InteractionText, true, 0.66f);
            compactTitle.enableWordWrapping = true;
            SetLineHeight(compactTitle, 1.1f);
            compactStatus = Text("CompactStatus", rail, 14f, palette.Amber, false, 1.12f);
            compactHint = Text("CompactHint", rail, 14f, palette.InteractionMuted, false, 0f);
            compactHint.enableWordWrapping = true;
            SetLineHeight(compactHint, 1.4f);
            compactAdvisory = Advisory("CompactAdvisory", rail);
            railAction = Node("CompactAction", rail);
            railAction.gameObject.AddComponent<Image>().color = Color.clear;
            railTap = railAction.gameObject.AddComponent<InteractionTouchTarget>();
            railTap.enabled = false;
            compactKeyFill = Picture("CompactKeyFill", railAction, palette.Green);
            compactKeyFill.sprite = rounded3;
            compactKeyFill.type = Image.Type.Sliced;
            compactKeyBorder = Border("CompactKeyBorder", railAction, palette.Amber, 1f, 3f);
            compactKey = Text("CompactKey", railAction, RailDockFontSize, palette.Amber, true, 0f);
            compactKey.text = "Enter"; compactKey.alignment = TextAlignmentOptions.Center;
            compactVerb = Text("CompactVerb", railAction, AdvisoryFontSize, palette.Amber, true, 0.72f);
            compactVerb.alignment = TextAlignmentOptions.Left;

            // Anchored bottom-right for now. On every layout, LayoutPanel re-anchors it top-left,
            // moves it into the target zone and scales it.
            panel = Picture("TargetPanel", transform, palette.PanelBackground).rectTransform;
            panel.GetComponent<Image>().sprite = rounded2; panel.GetComponent<Image>().type = Image.Type.Sliced;
            panel.pivot = new Vector2(1f, 0f); panel.anchorMin = panel.anchorMax = new Vector2(1f, 0f);
            panel.anchoredPosition = new Vector2(-30f, 20f); panel.sizeDelta = new Vector2(PanelWidth, 345f);
            panelBorder = Border("TargetPanelBorder", panel, palette.Amber, 1f, 2f);
            Stretch(panelBorder.rectTransform);

            // Built on the panel and then moved into the scrolled content, so the header scrolls
            // with the card body.
            var header = Picture("TargetHeader", panel, palette.InteractionHeaderBackground).rectTransform;
            At(header, 1f, 1f, 338f, 47f);
            At(Picture("HeaderRule", header.transform, palette.InteractionDivider).rectTransform, 0f, 46f, 338f, 1f);
            At(Border("ObjectIconBorder", header.transform, palette.Amber, 1f, 12f).rectTransform, 14f, 11f, 24f, 24f);
            var objectIcon = Text("ObjectIcon", header.transform, 12f, palette.Amber);
            objectIcon.text = "◎"; objectIcon.alignment = TextAlignmentOptions.Center; At(objectIcon.rectTransform, 14f, 11f, 24f, 24f);
            var objectHeader = Text("ObjectHeader", header.transform, 12f, palette.Amber, false, 2.6f);
            objectHeader.text = "TARGET"; objectHeader.alignment = TextAlignmentOptions.Left;
            At(objectHeader.rectTransform, 48f, 11f, 160f, 24f);
            distance = Text("TargetDistance", header.transform, RailDockFontSize, palette.InteractionSecondary, false, 1.3f);
            distance.alignment = TextAlignmentOptions.Right; At(distance.rectTransform, 208f, 11f, InnerWidth, 24f);
            detailedTitle = Text("DetailedTitle", panel, 24f, palette.InteractionText, true, 0.72f);
            SetLineHeight(detailedTitle, 1.1f);
            subtitle = Text("TargetSubtitle", panel, 12f, palette.InteractionMuted, false, 1.44f);
            detailedAdvisory = Advisory("TargetAdvisory", panel);
            // A clear Image, so the viewport can receive scroll drags. LayoutTargetZones turns
            // raycastTarget on only when the card scrolls. RectMask2D clips the content to the
            // viewport.
            contentViewport = Picture("TargetContentViewport", panel, Color.clear).rectTransform;
            contentViewport.gameObject.AddComponent<RectMask2D>();
            // A single body is reordered to rail / detailed / collapsed-control layout.
            // Only this viewport scrolls its card content.
            cardContent = Node("TargetCardContent", contentViewport);
            // LayoutPanel later finds this header again by the name TargetHeader under
            // cardContent.
            header.SetParent(cardContent, false);
            body = Node("TargetRows", cardContent);
            contentScroll = contentViewport.gameObject.AddComponent<InteractionScrollRect>();
            contentScroll.viewport = contentViewport; contentScroll.content = cardContent;
            // The callback given to ManualScroll clears autoScroll, so a user's gesture ends the
            // automatic scroll.
            contentScroll.ManualScroll = () => autoScroll = false;
            contentScroll.horizontal = false;
            // Clamped movement keeps the content from being dragged past either end of its range.
            contentScroll.movementType = ScrollRect.MovementType.Clamped;
            detailedAdvisory.transform.SetParent(body, false);
            distance.transform.SetParent(panel, false);
            // ETA and closing-rate labels. LayoutPanel fills them as "ETA …" and "CLOSING …".
            eta = Text("TargetEta", panel, 8f, palette.InteractionSecondary); closing = Text("TargetClosing", panel, 7.4f, palette.InteractionSecondary);
            actions = Node("TargetActions", panel);
            primary = MakeButton("PrimaryAction", actions, true);
            // A normal click and a press on the disabled button both go to OnPrimaryClicked. That
            // way a refused Dock action still raises ActionRequested.
            primary.Button.onClick.AddListener(OnPrimaryClicked);
            var primaryPointer = primary.Button as ObjectInteractionHudPointerButton;
            if (primaryPointer != null) primaryPointer.DisabledPressed += OnPrimaryClicked;
            // The secondary button is built non-interactive, with no Button component and no
            // raycast target.
            secondary = MakeButton("SecondaryAction", actions, false);
            footer = Node("TargetFooter", panel);
            At(Picture("FooterRule", footer, palette.InteractionDivider).rectTransform, 0f, 0f, 338f, 1f);
            footerText = Text("TargetFooterText", footer, RailDockFontSize, palette.InteractionMuted);
            // Every body element is reparented under body. LayoutTargetZones places body below the
            // 21-unit header.
            foreach (var child in new Transform[] { detailedTitle.transform, subtitle.transform, distance.transform, eta.transform, closing.transform, actions, footer }) child.SetParent(body, false);
            footerText.enableWordWrapping = true; SetLineHeight(footerText, 1.45f);

            // The collapsed controls strip is built here, but Apply keeps it inactive.
            controls = Picture("CollapsedControls", transform, palette.InteractionControlsBackground).rectTransform;
            controls.GetComponent<Image>().sprite = rounded2; controls.GetComponent<Image>().type = Image.Type.Sliced;
            controls.pivot = new Vector2(1f, 0f); controls.anchorMin = controls.anchorMax = new Vector2(1f, 0f);
            controls.anchoredPosition = new Vector2(-30f, 418f); controls.sizeDelta = new Vector2(340f, 30f);
            Stretch(Border("ControlsBorder", controls, palette.InteractionDivider, 1f, 2f).rectTransform);
            var controlsLabel = Text("ControlsLabel", controls, RailDockFontSize, palette.InteractionControlsLabel, false, 1.3f);
            controlsLabel.text = "CONTROLS"; controlsLabel.alignment = TextAlignmentOptions.Left; var controlsLabelWidth = Width(controlsLabel);
            At(controlsLabel.rectTransform, 12f, 0f, controlsLabelWidth, 30f);
            controlsHint = Text("ControlsHint", controls, RailDockFontSize, palette.InteractionDisabled);
            controlsHint.text = ControlsHintText; controlsHint.alignment = TextAlignmentOptions.Left;
            // The hint starts 10 units after the measured width of the "CONTROLS" label.
            At(controlsHint.rectTransform, 12f + controlsLabelWidth + 10f, 0f, 210f, 30f);
            // Ends in the hidden state, so nothing shows until a visible state is applied.
            Apply(ObjectInteractionHudState.Hidden);
        }

        /// <summary>
        /// Throws before Initialize, and a null state is treated as Hidden. The hidden path hides
        /// the panel, connector and bracket and returns early, leaving the old label text in place.
        /// </summary>
        public void Apply(ObjectInteractionHudState next) {
            if (panel == null) throw new InvalidOperationException("Initialize must precede Apply.");
            // wasOpen holds only when the card stays visible on the same TargetKey. wasActionable
            // holds when the previous action was enabled, not pending and not Warning, and the new
            // state has the same action Kind. Both decide whether auto-scroll is re-armed after
            // layout.
            bool wasOpen = next != null && next.Visible && state.Visible && next.TargetKey == state.TargetKey;
            bool wasActionable = state.PrimaryAction.Enabled && !state.Pending && state.Tone != ObjectInteractionHudTone.Warning && next != null && state.PrimaryAction.Kind == next.PrimaryAction.Kind;
            // A new or reopened target drops any running auto-scroll.
            if (!wasOpen) autoScroll = false;
            state = next ?? ObjectInteractionHudState.Hidden;
            // Only the panel follows Visible. The rail and the collapsed controls are inactive in
            // every state.
            rail.gameObject.SetActive(false); panel.gameObject.SetActive(state.Visible); controls.gameObject.SetActive(false);
            if (!state.Visible) { SetConnectorVisible(false); contactBracket.gameObject.SetActive(false); return; }
            Color tone = Tone(state.Tone);
            panelBorder.color = tone; railEdge.color = tone;
            compactTitle.text = state.CompactTitle; compactStatus.text = state.Status;
            compactStatus.color = tone;
            // Key captions follow the current hint mode: "Tap" for touch, "Enter" otherwise.
            InputHintMode hints = TouchInputHub.HintMode;
            compactKey.text = KeyLabel(hints); primary.Key.text = KeyLabel(hints); secondary.Key.text = KeyLabel(hints);
            compactHint.text = KeyHintText.Adapt(state.Hint, hints); compactHint.color = state.HintHighlighted ? palette.Amber : palette.InteractionMuted;
            // The rail shows the advisory only when AdvisoryOnRail is set, and is blank otherwise.
            detailedAdvisory.text = state.Advisory; compactAdvisory.text = state.AdvisoryOnRail ? state.Advisory : string.Empty;
            compactVerb.text = state.PrimaryAction.RailVerb ?? string.Empty;
            // active means enabled and not pending. It decides the green key fill. The Warning
            // tone turns the action color to Warn even when the action is active.
            bool active = state.PrimaryAction.Enabled && !state.Pending;
            Color actionColor = ActionColor(active, state.Tone);
            compactVerb.color = actionColor;
            compactKeyFill.gameObject.SetActive(active); compactKeyFill.color = palette.Green;
            compactKeyBorder.color = active ? palette.Green : actionColor; compactKey.color = active ? palette.InteractionButtonInk : actionColor;
            detailedTitle.text = state.Title; subtitle.text = state.Subtitle; distance.text = state.Distance;
            footerText.text = KeyHintText.Adapt(state.Footer, hints);
            // Runs while the rail is hidden too, so its geometry matches the current state.
            LayoutRail();
            // A passing refresh must not cancel a manual gesture belonging to the
            // still-current resolved target; LayoutPanel owns that reconciliation.
            bool manualDuringRefresh = contentScroll.ManualInteractionActive;
            // After layout, auto-scroll is cleared when a manual gesture was active or the action
            // is not active and green. It is armed only if the card scrolls and the target just
            // opened or its action just became usable. A refresh of an already enabled action on
            // the same target leaves the flag as LayoutPanel left it.
            LayoutPanel(active, actionColor);
            // Otherwise auto-scroll stays available until this same primary action
            // enables. Any manual gesture claims the card for that resolution.
            if (manualDuringRefresh || !active || actionColor != palette.Green) autoScroll = false;
            else if (!wasOpen || !wasActionable) { if (contentScroll.enabled) autoScroll = true; }
            // Re-projects the contact from the state's ContactPosition, reusing the last frame
            // side.
            UpdateContactProjection(state.ContactPosition);
        }

        /// <summary>
        /// Warning wins over the enabled flag: Warning gives Warn, otherwise Green when enabled and
        /// InteractionDisabled when not.
        /// </summary>
        private Color ActionColor(bool enabled, ObjectInteractionHudTone tone) {
            return tone == ObjectInteractionHudTone.Warning ? palette.Warn : enabled ? palette.Green : palette.InteractionDisabled;
        }

        /// <summary>
        /// Stores the frame side for ContactHalfExtent, then lays out as the one-argument overload
        /// does.
        /// </summary>
        public void UpdateContactProjection(Vector2? targetPoint, float? frameSide) {
            contactFrameSide = frameSide;
            UpdateContactProjection(targetPoint);
        }

        // Half-extent of the contact frame. Without a live frame size, identified
        // contacts use a fixed square and unknown ones a fixed wider box.
        internal Vector2 ContactHalfExtent {
            get {
                return contactFrameSide.HasValue
                    ? ContactFrameModel.HalfExtent(state.ContactIdentified, contactFrameSide.Value)
                    : state.ContactIdentified ? new Vector2(288f, 288f) : new Vector2(287.8f, 202.9f);
            }
        }

        /// <summary>
        /// Does nothing before Initialize. Hides the bracket, marker and connector when the state
        /// is hidden or there is no point. Otherwise it centres the bracket on the point and starts
        /// the connector at the point moved right by the half-width, which is the bracket's right
        /// edge.
        /// </summary>
        public void UpdateContactProjection(Vector2? targetPoint) {
            if (panel == null) return;
            bool visible = state.Visible && targetPoint.HasValue;
            SetConnectorVisible(visible);
            contactBracket.gameObject.SetActive(visible);
            if (!visible) return;
            var marker = targetPoint.Value;
            var halfExtent = LayoutContact(marker);
            LayoutConnector(marker + new Vector2(halfExtent.x, 0f), Tone(state.Tone));
        }

        /// <summary>
        /// There are two paths. A visible, not-pending, disabled Dock action still raises
        /// ActionRequested, so its refusal can reach the HUD, but it returns false. Any other
        /// action is raised only when it is visible, not pending, enabled, not None and has a
        /// handler, and then returns true. A disabled action of another kind raises nothing and
        /// returns false.
        /// </summary>
        public bool TryInvokePrimaryAction() {
            if (RefusableDock(state) && ActionRequested != null) { ActionRequested(state.PrimaryAction.Kind); return false; }
            if (!state.Visible || state.Pending || !state.PrimaryAction.Enabled || state.PrimaryAction.Kind == ObjectInteractionHudAction.None || ActionRequested == null) return false;
            ActionRequested(state.PrimaryAction.Kind); return true;
        }

        // A disabled control still answers, so its why-not reaches the HUD.
        private static bool RefusableDock(ObjectInteractionHudState s) {
            return s.Visible && !s.Pending && !s.PrimaryAction.Enabled
                && s.PrimaryAction.Kind == ObjectInteractionHudAction.Dock;
        }

        /// <summary>
        /// Button callback. The result of TryInvokePrimaryAction is discarded.
        /// </summary>
        private void OnPrimaryClicked() { TryInvokePrimaryAction(); }

        // Test accessors for card-scoped, explicit pointer execution.
        internal InteractionTouchTarget Internal_RailTap { get { return railTap; } }
        internal RectTransform CardRect { get { return panel; } }
        internal RectTransform Internal_Panel { get { return panel; } }
        internal bool Internal_ControlsShown { get { return controls != null && controls.gameObject.activeSelf; } }

        /// <summary>
        /// Subscribes to static TouchInputHub events. OnDisable removes them, so a disabled view
        /// gets no relayouts.
        /// </summary>
        private void OnEnable() {
            TouchInputHub.DeviceModeChanged += OnTouchLayoutChanged;
            TouchInputHub.TouchTargetPanelBandChanged += OnTouchBandChanged;
        }

        private void OnDisable() {
            // Clearing autoScroll means re-enabling does not resume a stale scroll.
            autoScroll = false;
            TouchInputHub.DeviceModeChanged -= OnTouchLayoutChanged;
            TouchInputHub.TouchTargetPanelBandChanged -= OnTouchBandChanged;
        }

        private void OnTouchLayoutChanged(InputDeviceMode _) { OnTouchBandChanged(); }

        /// <summary>
        /// `this != null` is Unity's destroyed-object check. The relayout re-picks key captions and
        /// the minimum action height for the new input mode.
        /// </summary>
        private void OnTouchBandChanged() { if (this != null && panel != null) Apply(state); }

        /// <summary>
        /// Reports the primary button's screen rectangle only when the button is active in the
        /// hierarchy and the current state would let the primary action run. Otherwise it returns
        /// false with a default rect.
        /// </summary>
        public bool TryGetPrimaryScreenRect(out Rect screenRect) {
            screenRect = default(Rect);
            if (primary == null || primary.Root == null || !primary.Root.gameObject.activeInHierarchy || !state.Visible || state.Pending || !state.PrimaryAction.Enabled || state.PrimaryAction.Kind == ObjectInteractionHudAction.None) return false;
            return ScreenRectOf(primary.Root, out screenRect);
        }

        /// <summary>
        /// Overlay canvases use a null camera, and other canvases use their worldCamera. World
        /// corners 0 and 2 are the bottom-left and top-right corners. Returns false for a null
        /// target or a rect with no area.
        /// </summary>
        internal static bool ScreenRectOf(RectTransform target, out Rect screenRect) {
            screenRect = default(Rect);
            if (target == null) return false;
            var canvas = target.GetComponentInParent<Canvas>();
            Camera camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            var corners = new Vector3[4]; target.GetWorldCorners(corners);
            var bottomLeft = RectTransformUtility.WorldToScreenPoint(camera, corners[0]);
            var topRight = RectTransformUtility.WorldToScreenPoint(camera, corners[2]);
            screenRect = Rect.MinMaxRect(bottomLeft.x, bottomLeft.y, topRight.x, topRight.y);
            return screenRect.width > 0f && screenRect.height > 0f;
        }

        /// <summary>
        /// Stacks rail elements top-down from y = 11 in a 212-wide column at x = 15, advancing by
        /// each element's measured height. The rail and its 2-wide left edge are then sized to the
        /// total plus an 11-unit bottom margin.
        /// </summary>
        private void LayoutRail() {
            float y = 11f; float h = LineBoxHeight(compactTitle, 212f, 1.1f);
            At(compactTitle.rectTransform, 15f, y, 212f, h); y += h + AdvisoryGap;
            h = Height(compactStatus); At(compactStatus.rectTransform, 15f, y, 212f, h); y += h;
            bool hasVerb = !string.IsNullOrEmpty(state.PrimaryAction.RailVerb);
            railAction.gameObject.SetActive(hasVerb);
            if (hasVerb) {
                y += 9f; At(railAction, 15f, y, 212f, 26f);
                // The key box is the key text's width plus 20. For example, a 40-wide "Enter"
                // gives a 60-wide box, and the verb gets 212 − 60 − 9 = 143.
                float key = Width(compactKey) + AdvisoryFontSize + 2f; At(compactKeyFill.rectTransform, 0f, 0f, key, 26f);
                At(compactKeyBorder.rectTransform, 0f, 0f, key, 26f); At(compactKey.rectTransform, 0f, 0f, key, 26f);
                At(compactVerb.rectTransform, key + 9f, 0f, 212f - key - 9f, 26f);
                y += 26f;
            }
            bool hintShown = !string.IsNullOrEmpty(state.Hint); compactHint.gameObject.SetActive(hintShown);
            if (hintShown) { y += AdvisoryGap; h = LineBoxHeight(compactHint, 212f, 1.4f); At(compactHint.rectTransform, 15f, y, 212f, h); y += h; }
            y += LayoutDockBlock(railDock, rail, "CompactDock", RailDockFontSize, y, 212f);
            bool hasAdvisory = !string.IsNullOrEmpty(compactAdvisory.text); compactAdvisory.gameObject.SetActive(hasAdvisory);
            if (hasAdvisory) { y += AdvisoryGap; h = LineBoxHeight(compactAdvisory, 212f, AdvisoryLineHeight); At(compactAdvisory.rectTransform, 15f, y, 212f, h); y += h; }
            rail.sizeDelta = new Vector2(PanelWidth + 108f, y + 11f);
            At(railEdge.rectTransform, 0f, 0f, 2f, y + 11f);
        }

        // Renders the controller's already-labelled rows as a matched rule +
        // right-aligned value.
        private float LayoutDockBlock(List<DockRowView> views, RectTransform parent, string name, float fontSize, float top, float width) {
            var rows = state.DockRows;
            while (views.Count < rows.Count) views.Add(MakeDockRow(parent, name, views.Count, fontSize));
            float y = top;
            for (int i = 0; i < views.Count; i++) {
                var view = views[i]; bool shown = i < rows.Count;
                view.Rule.gameObject.SetActive(shown); view.Current.gameObject.SetActive(shown);
                if (!shown) continue;
                var value = rows[i];
                view.Rule.text = value.Rule; view.Current.text = value.Current;
                view.Rule.color = view.Current.color = value.Informational ? palette.InteractionSecondary : value.Met ? palette.InteractionFulfilled : palette.Amber;
                // The first row sits 7 below the previous content, and later rows sit DockRowGap
                // below the one above.
                y += i == 0 ? 7f : DockRowGap;
                float left = Width(view.Rule), right = Width(view.Current);
                float rowH = Mathf.Max(Height(view.Rule), Height(view.Current));
                At(view.Rule.rectTransform, 15f, y, left, rowH);
                // Reserve the rule's width + a minimum gap; the value
                // right-aligns to the content edge, never crossing the rule.
                float valueX = Mathf.Max(15f + width - right, 15f + left + DockValueMinGap);
                At(view.Current.rectTransform, valueX, y, right, rowH);
                y += rowH;
            }
            return y - top;
        }

        /// <summary>
        /// Creates a rule/value pair under parent with the value right-aligned. Check and Tick are
        /// left null.
        /// </summary>
        private DockRowView MakeDockRow(RectTransform parent, string name, int index, float fontSize) {
            var view = new DockRowView { Rule = Text(name + "Rule" + index, parent, fontSize, palette.Amber), Current = Text(name + "Value" + index, parent, fontSize, palette.Amber) };
            view.Current.alignment = TextAlignmentOptions.TopRight; return view;
        }

        /// <summary>
        /// First panel pass: fills each element, measures it and gives it a provisional place. It
        /// then places and scales the panel into its zone and keeps the scroll state.
        /// LayoutTargetZones later re-places these elements and reads the dock-rule and row heights
        /// set here, so it must run after this sizing.
        /// </summary>
        private void LayoutPanel(bool enabled, Color actionColor) {
            float w = PanelWidth;
            if (subtitle.transform.parent != body) subtitle.transform.SetParent(body, false);
            SetActionParent(primary.Reason.rectTransform, primary.Root);
            // Reactivates each information element. LayoutTargetZones later decides whether the
            // actions and footer show.
            foreach (var row in new[] { distance.gameObject, eta.gameObject, closing.gameObject, actions.gameObject, footer.gameObject }) row.SetActive(true);
            panelBorder.transform.SetAsLastSibling();
            var header = cardContent.Find("TargetHeader") as RectTransform;
            // The header background is made clear, so only the card's border and background show.
            At(header, 0f, 0f, w, 20f); header.GetComponent<Image>().color = Color.clear;
            // The card supplies the single border, so the header's own drawings are hidden.
            foreach (var drawing in new[] { "HeaderRule", "ObjectIconBorder", "ObjectIcon" }) header.Find(drawing).gameObject.SetActive(false);
            var label = header.Find("ObjectHeader").GetComponent<TextMeshProUGUI>();
            SvgText(label, 10f, true); At(label.rectTransform, 8f, 3f, InnerWidth, 15f);
            // Only this exact subtitle text hides the subtitle and closes its gap.
            bool overrideStation = state.Subtitle == "STATION · CLEARED";
            while (rows.Count < state.Rows.Count) rows.Add(MakeRow(rows.Count));
            int specializationIndex = -1;
            // The last row labelled "Specialization" or "Class" becomes the class row beside the
            // title. The index is −1 when there is none.
            for (int i = 0; i < state.Rows.Count; i++) if (state.Rows[i].Label == "Specialization" || state.Rows[i].Label == "Class") specializationIndex = i;
            float specializationValueWidth = 0f, specializationTop = 0f;
            if (specializationIndex >= 0) {
                var value = rows[specializationIndex].Value; value.text = state.Rows[specializationIndex].Value;
                // Reserves the class value's width plus 4. A 30-wide value reserves 34, leaving
                // the title 116 − 34 = 82.
                SvgText(value, 8f, false); specializationValueWidth = Width(value) + 4f;
            }
            SvgText(detailedTitle, 9.3f, true); detailedTitle.enableWordWrapping = true;
            // The title leaves room for the class value on its right.
            float titleWidth = InnerWidth - specializationValueWidth;
            // The title box is never shorter than 15, even when empty.
            float titleHeight = Mathf.Max(15f, SvgHeight(detailedTitle, titleWidth, 1.1f));
            At(detailedTitle.rectTransform, 0f, 0f, titleWidth, titleHeight);
            SvgText(subtitle, 8.5f, false); subtitle.color = Tone(state.Tone); subtitle.enableWordWrapping = true;
            subtitle.gameObject.SetActive(!overrideStation);
            float subtitleTop = titleHeight + 3f;
            float subtitleBoxHeight = overrideStation ? 0f : SvgHeight(subtitle, InnerWidth, 1.1f);
            At(subtitle.rectTransform, 0f, subtitleTop, InnerWidth, subtitleBoxHeight);
            float informationTop = overrideStation ? titleHeight + 3f : subtitleTop + subtitleBoxHeight + 3f;
            // Only this exact footer text is blanked.
            if (state.Footer == "Enter or Left Alt + click to send") footerText.text = "";
            SvgText(distance, RailDockFontSize, true); distance.color = palette.InteractionText; distance.alignment = TextAlignmentOptions.TopLeft;
            At(distance.rectTransform, 0f, informationTop, 74f, 20f);
            string etaValue = state.Eta, closingValue = state.Closing;
            // Informational dock rows named "ETA" or "Closing" override state.Eta and
            // state.Closing. The last match wins.
            foreach (var value in state.DockRows) { if (value.Informational && value.Rule == "ETA") etaValue = value.Current; if (value.Informational && value.Rule == "Closing") closingValue = value.Current; }
            eta.text = "ETA " + etaValue; eta.alignment = TextAlignmentOptions.TopRight; SvgText(eta, 8f, false);
            // Distance 50 and ETA 40 give 94 ≤ 116, so they stay side by side. An ETA 70 wide
            // gives 124 > 116, so the ETA moves under the distance at full width.
            bool etaStacks = Width(distance) + 4f + Width(eta) > InnerWidth;
            At(eta.rectTransform, etaStacks ? 0f : 74f, informationTop + (etaStacks ? 20f : 4f), etaStacks ? InnerWidth : 42f, 14f);
            closing.text = "CLOSING " + closingValue; SvgText(closing, 7.4f, false);
            At(closing.rectTransform, 0f, informationTop + (etaStacks ? 35f : 20f), InnerWidth, RailDockFontSize);
            float dataTop = informationTop + (etaStacks ? 48f : 33f);
            float distanceHeight = SvgHeight(distance, 74f, 1.1f), etaHeight = SvgHeight(eta, etaStacks ? InnerWidth : 42f, 1.1f);
            float etaBlockHeight = etaStacks ? distanceHeight + 3f + etaHeight : Mathf.Max(distanceHeight, etaHeight);
            At(distance.rectTransform, 0f, informationTop, 74f, distanceHeight);
            At(eta.rectTransform, etaStacks ? 0f : 74f, informationTop + (etaStacks ? distanceHeight + 3f : (etaBlockHeight - etaHeight) / 2f), etaStacks ? InnerWidth : 42f, etaHeight);
            float closingHeight = SvgHeight(closing, InnerWidth, 1.1f);
            At(closing.rectTransform, 0f, informationTop + etaBlockHeight + 3f, InnerWidth, closingHeight);
            dataTop = informationTop + etaBlockHeight + 3f + closingHeight + 3f;
            while (panelDock.Count < state.DockRows.Count) panelDock.Add(MakeDockRow(body, "TargetDock", panelDock.Count, 7.3f));
            for (int i = 0; i < panelDock.Count; i++) {
                var view = panelDock[i]; bool shown = i < state.DockRows.Count && !state.DockRows[i].Informational;
                // Check and tick are created once per pooled view, under body, and are reused
                // afterwards.
                if (view.Check == null) { view.Check = Border("TargetDockCheck" + i, body, palette.Green, 0.7f, 0f); view.Tick = Text("TargetDockTick" + i, body, 8f, palette.Green); view.Tick.text = "✓"; }
                view.Check.gameObject.SetActive(shown); view.Tick.gameObject.SetActive(shown && state.DockRows[i].Met); view.Rule.gameObject.SetActive(shown); view.Current.gameObject.SetActive(shown);
                if (!shown) continue;
                var value = state.DockRows[i]; view.Rule.text = SvgDockRule(value.Rule); view.Current.text = value.Current;
                SvgText(view.Rule, 7.3f, false); SvgText(view.Current, 8f, true);
                view.Rule.color = value.Met ? palette.InteractionFulfilled : palette.Amber;
                view.Current.color = palette.InteractionText; view.Check.color = view.Tick.color = view.Rule.color;
                At(view.Check.rectTransform, 0f, dataTop, 7f, 7f); At(view.Tick.rectTransform, 0f, dataTop - 1f, 9f, 12f);
                // The rule is capped at 99 wide and the value gets the rest: 99 − rule width. A
                // rule 60 wide leaves a 39-wide value box at x = 116 − 39 = 77.
                float valueW = Mathf.Min(Width(view.Rule), 99f), currentW = 103f - valueW - 4f;
                view.Rule.enableWordWrapping = true;
                // Row height is the taller of the wrapped rule and the value. LayoutTargetZones
                // reads these rect heights again.
                float rowH = Mathf.Max(SvgHeight(view.Rule, valueW, 1.1f), Height(view.Current));
                At(view.Rule.rectTransform, RailDockFontSize, dataTop, valueW, rowH);
                At(view.Current.rectTransform, InnerWidth - currentW, dataTop, currentW, rowH);
                dataTop += rowH + 3f;
            }
            detailedAdvisory.transform.SetParent(body, false);
            SvgText(detailedAdvisory, 9f, true); detailedAdvisory.gameObject.SetActive(!string.IsNullOrEmpty(state.Advisory));
            while (rows.Count < state.Rows.Count) rows.Add(MakeRow(rows.Count));
            for (int i = 0; i < rows.Count; i++) {
                RowView row = rows[i]; bool shown = i < state.Rows.Count; row.Root.gameObject.SetActive(shown); if (!shown) continue;
                var value = state.Rows[i]; row.Label.text = value.Label; row.Value.text = value.Value;
                SvgText(row.Label, 7.3f, value.IsHeading); SvgText(row.Value, 8f, false);
                // Rows with progress tint the label with Ready → InteractionFulfilled, otherwise
                // Amber. Rows without progress use InteractionMuted for the label.
                row.Label.color = value.Progress.HasValue ? (value.Tone == ObjectInteractionHudTone.Ready ? palette.InteractionFulfilled : palette.Amber) : palette.InteractionMuted;
                row.Value.color = value.Tone == ObjectInteractionHudTone.Ready ? palette.InteractionFulfilled : (value.Tone == ObjectInteractionHudTone.Muted ? palette.InteractionSensorSubdued : (value.Progress.HasValue ? palette.InteractionSecondary : Tone(value.Tone)));
                // The value is capped at 78.88 wide and the label takes the rest minus 4. Heading
                // rows get a full-width label and no value.
                float valueW = value.IsHeading ? 0f : Mathf.Min(78.88f, Width(row.Value)), labelW = value.IsHeading ? InnerWidth : InnerWidth - valueW - 4f;
                // The class row sits beside the title; only its value is shown.
                row.Label.gameObject.SetActive(i != specializationIndex);
                // The class row shows only its value, right-aligned in the reserved width at the
                // title's top, with no progress bar.
                if (i == specializationIndex) {
                    float rowH = SvgHeight(row.Value, specializationValueWidth, 1.1f);
                    At(row.Root, InnerWidth - specializationValueWidth, specializationTop, specializationValueWidth, rowH);
                    At(row.Value.rectTransform, 0f, 0f, specializationValueWidth, rowH);
                    row.Value.gameObject.SetActive(true); row.Progress.gameObject.SetActive(false);
                    continue;
                }
                row.Label.enableWordWrapping = row.Value.enableWordWrapping = true;
                float valueH = Mathf.Max(SvgHeight(row.Label, labelW, 1.1f), value.IsHeading ? 0f : SvgHeight(row.Value, valueW, 1.1f));
                At(row.Root, 0f, i == specializationIndex ? specializationTop : dataTop, InnerWidth, valueH + (value.Progress.HasValue ? 7f : 0f));
                At(row.Label.rectTransform, 0f, 0f, labelW, valueH);
                At(row.Value.rectTransform, InnerWidth - valueW, 0f, valueW, valueH);
                row.Value.gameObject.SetActive(!value.IsHeading); row.Progress.gameObject.SetActive(value.Progress.HasValue);
                // The fill width is 116 × progress, so 0.25 gives 29. The bar sits 2 below the
                // text and is 4 tall, and the row height grows by 7.
                if (value.Progress.HasValue) { At(row.Progress, 0f, valueH + 2f, InnerWidth, 4f); At(row.Fill.rectTransform, 0f, 0f, InnerWidth * value.Progress.Value, 4f); row.Fill.color = value.Tone == ObjectInteractionHudTone.Ready ? palette.Green : palette.Amber; }
                if (i != specializationIndex) dataTop += valueH + (value.Progress.HasValue ? 7f : 0f) + 5f;
            }
            // The panel scale is the zone width over 132. A zone 264 wide gives a scale of 2.
            var safeArea = HudCanvasScaling.CanvasSafeArea((RectTransform)transform);
            var targetZone = HudCanvasScaling.HudZone("TargetPanel", safeArea);
            float panelScale = targetZone.width / PanelWidth;
            var hudRoot = (RectTransform)transform;
            // Screen pixels per HUD local unit, or 1 when the HUD rect can't be measured.
            float hudPixelScale = ScreenRectOf(hudRoot, out Rect hudScreen) && hudRoot.rect.width > 0f ? hudScreen.width / hudRoot.rect.width : 1f;
            // A touch controller's action keeps a fixed physical size; otherwise
            // it matches the ship button's zone height.
            float minimumActionHeight = TouchInputHub.DeviceMode == InputDeviceMode.Touch ? 64f / Mathf.Max(0.001f, panelScale * hudPixelScale) : HudCanvasScaling.HudZone("ShipButton", safeArea).height / panelScale;
            // oldScroll keeps the normalized position when re-laying the same target and resets to
            // 1, the top, for a new one.
            bool sameResolution = scrollTarget == state.TargetKey && contentScroll.ManualInteractionActive;
            var oldContentPosition = cardContent.anchoredPosition; var oldVelocity = contentScroll.velocity; float oldScroll = contentScroll.enabled && scrollTarget == state.TargetKey ? contentScroll.verticalNormalizedPosition : 1f;
            // Switching targets stops any scroll inertia before the new layout.
            if (scrollTarget != state.TargetKey) contentScroll.StopMovement(); scrollTarget = state.TargetKey;
            // Top-left pivot and anchors, so the zone's x and y map directly to the anchored
            // position.
            panel.pivot = panel.anchorMax = panel.anchorMin = new Vector2(0f, 1f);
            panel.anchoredPosition = new Vector2(targetZone.x, -targetZone.y); panel.localScale = Vector3.one * panelScale;
            LayoutTargetZones(label, header, specializationIndex, titleHeight, enabled, actionColor, minimumActionHeight, oldScroll);
            // A manual drag on the same target keeps its content offset, clamped to the new scroll
            // range, and its velocity.
            if (sameResolution && contentScroll.enabled) {
                cardContent.anchoredPosition = new Vector2(0f, Mathf.Clamp(oldContentPosition.y, 0f, cardContent.rect.height - contentViewport.rect.height));
                contentScroll.velocity = oldVelocity;
            }
            // As the last sibling, the border draws over every child of the panel.
            panelBorder.transform.SetAsLastSibling();
            AlignTargetClass(specializationIndex);
        }

        // Aligns the class value's first baseline with the title's.
        private void AlignTargetClass(int specialization) {
            // Moves the class row vertically by the difference between the two first-line
            // baselines. That lines the value up with the title despite different font sizes.
            // ForceMeshUpdate makes textInfo current first.
            if (specialization < 0) return;
            var row = rows[specialization];
            detailedTitle.ForceMeshUpdate(); row.Value.ForceMeshUpdate();
            float delta = row.Value.textInfo.lineInfo[0].baseline - detailedTitle.textInfo.lineInfo[0].baseline;
            row.Root.anchoredPosition = new Vector2(row.Root.anchoredPosition.x, -delta);
        }

        // Measures a sample text in place of the label's own text.
        private static float SampleHeight(TMP_Text text, string sample, float width, float leading) {
            // Measures sample text and then restores the label, so reserved heights don't change
            // with the actual content.
            string saved = text.text; text.text = sample;
            float height = SvgHeight(text, width, leading); text.text = saved; return height;
        }
        /// <summary>
        /// Second pass: reserves fixed heights, computes the card height and shrinks the gaps to
        /// fit. It puts the primary action at the bottom with the message zone above it, stacks the
        /// body from the top and sets scrolling and ContentOverflow. It reads panelDock and row
        /// heights sized by LayoutPanel.
        /// </summary>
        private void LayoutTargetZones(TMPro.TextMeshProUGUI heading, RectTransform header, int specialization, float titleHeight, bool enabled, Color actionColor, float minimumAction, float oldScroll) {
            float smallGap = 3f, mediumGap = 6f, largeGap = 5f, dockGap = 4f;
            minimumAction = Mathf.Max(24f, minimumAction);

            bool hasAction = state.PrimaryAction.Kind != ObjectInteractionHudAction.None && !string.IsNullOrEmpty(state.PrimaryAction.Label);
            bool hasSecondary = !string.IsNullOrEmpty(state.SecondaryActionLabel);
            float secondaryButtonHeight = SvgActionHeight(secondary, state.SecondaryActionLabel, state.SecondaryReason, minimumAction);
            SvgText(primary.Label, 9f, true); SvgText(primary.Reason, 7f, false); SvgText(footerText, 6.3f, false);
            primary.Label.enableWordWrapping = true; detailedAdvisory.enableWordWrapping = primary.Reason.enableWordWrapping = false; footerText.enableWordWrapping = state.FooterIsInformation;
            // The message zone reserves one sample line at the advisory leading.
            float messageHeight = SampleHeight(detailedAdvisory, "Brake · FA ON", InnerWidth, AdvisoryLineHeight);
            // Reserve every row (including a possible ETA wrap) so refreshes,
            // target switches, and physical-input switches never shift stacks.
            float subtitleHeight = Mathf.Max(RailDockFontSize, SampleHeight(subtitle, "STATION · DOCKING", InnerWidth, 1.1f));
            eta.enableWordWrapping = true;
            float etaHeight = Mathf.Max(14f, SampleHeight(eta, "ETA\n27:46:40", 42f, 1.1f));
            float closingHeight = Mathf.Max(RailDockFontSize, SvgHeight(closing, InnerWidth, 1.1f));
            float dockTotal = 0f;
            int dockCount = 0, dataCount = 0;
            // panelDock is indexed by DockRows position. That is valid because LayoutPanel grows
            // the pool to DockRows.Count.
            for (int i = 0; i < state.DockRows.Count; i++) if (!state.DockRows[i].Informational) { dockTotal += panelDock[i].Rule.rectTransform.rect.height; dockCount++; }
            for (int i = 0; i < state.Rows.Count; i++) if (i != specialization) { dockTotal += rows[i].Root.rect.height; dataCount++; }
            float footerHeight = state.FooterIsInformation && !string.IsNullOrEmpty(footerText.text) ? SvgHeight(footerText, InnerWidth, 1.1f) : 0f;
            // The sum: 21 for the header, title, reserved subtitle, a 20 distance band, closing,
            // dock and data rows, footer, message, the primary action, the secondary action when
            // present, and a 6 bottom margin.
            float contentHeight = 21f + titleHeight + subtitleHeight + 20f + closingHeight + dockTotal + footerHeight + messageHeight + minimumAction + (hasSecondary ? secondaryButtonHeight : 0f) + 6f;
            float gaps = smallGap * (2 + dockCount + (footerHeight > 0f ? 1 : 0)) + largeGap * dataCount + 2f * mediumGap + (hasSecondary ? dockGap : 0f);
            // Gaps shrink only when they alone push past 174. With content 150 and gaps 40: (190 −
            // 174) / 40 = 0.4, so the gaps scale to 24 and the card is exactly 174. Content 120
            // keeps full gaps. Content above 174 keeps full gaps and scrolls.
            float scroll = contentHeight > 174f ? 0f : Mathf.Clamp01((contentHeight + gaps - 174f) / Mathf.Max(0.001f, gaps));
            smallGap *= 1f - scroll; largeGap *= 1f - scroll; mediumGap *= 1f - scroll; dockGap *= 1f - scroll;
            float actionExtraHeight = minimumAction + (hasSecondary ? dockGap + secondaryButtonHeight : 0f);
            float cardHeight = Mathf.Max(174f, contentHeight + gaps * (1f - scroll));
            // The action sits at the bottom of the card; a taller card scrolls
            // instead of shrinking the button.
            float maximumActionY = cardHeight - 6f - actionExtraHeight;
            float messageBoxHeight = maximumActionY - mediumGap - messageHeight;
            // The panel and viewport stay 174 tall. Only cardContent grows and scrolls.
            panel.sizeDelta = new Vector2(PanelWidth, 174f);
            At(contentViewport, 0f, 0f, PanelWidth, 174f);
            At(cardContent, 0f, 0f, PanelWidth, cardHeight);
            At(header, 0f, 0f, PanelWidth, 21f);
            At(heading.rectTransform, 8f, 3f, InnerWidth, 15f);

            SetActionParent(primary.Root, cardContent);
            primary.Root.gameObject.SetActive(hasAction);
            // The button gets an empty reason, so its own reason row stays hidden. primary.Reason
            // is then moved into the message zone and shows the refusal hint there.
            ConfigureSvgButton(primary, state.PrimaryAction.Label, "", enabled, actionColor, maximumActionY, minimumAction);
            primary.Root.anchoredPosition = new Vector2(8f, primary.Root.anchoredPosition.y);
            // Raises the border's bottom edge by its own line width.
            primary.Border.rectTransform.offsetMin = new Vector2(0f, primary.Border.Width);
            // Unknown/passive are not ready and must read as unavailable.
            if (!enabled && actionColor != palette.Warn) primary.Border.color = palette.InteractionDisabled;

            // The message-zone node is created on first use and found by name afterwards.
            var messageBox = cardContent.Find("TargetMessageZone") as RectTransform;
            if (messageBox == null) messageBox = Node("TargetMessageZone", cardContent);
            At(messageBox, 8f, messageBoxHeight, InnerWidth, messageHeight);
            SetActionParent(detailedAdvisory.rectTransform, messageBox);
            SetActionParent(primary.Reason.rectTransform, messageBox);
            // An informational footer joins the body stack. Otherwise it competes for the message
            // zone.
            SetActionParent(footer, state.FooterIsInformation ? body : messageBox);
            primary.Reason.text = enabled ? "" : CompactTargetMessage(state.Hint);
            primary.Reason.alignment = TextAlignmentOptions.TopLeft;
            // At most one prompt owns the shared region: a refusal reason, else
            // the advisory, else the footer.
            bool reasonVisible = primary.Reason.text.Length > 0;
            primary.Reason.gameObject.SetActive(reasonVisible);
            detailedAdvisory.text = CompactTargetMessage(state.Advisory);
            bool advisoryVisible = !reasonVisible && detailedAdvisory.text.Length > 0;
            detailedAdvisory.gameObject.SetActive(advisoryVisible);
            if (!state.FooterIsInformation) footerText.text = CompactTargetMessage(footerText.text);
            footerText.gameObject.SetActive(state.FooterIsInformation || (!reasonVisible && !advisoryVisible));
            if (!state.FooterIsInformation && (reasonVisible || advisoryVisible)) footerText.text = "";
            float messageY = 0f;
            // Stacks the visible prompts from the zone's top. Inactive or empty prompts take no
            // height. The footer resizes its own node and hides its rule.
            foreach (var text in new TMPro.TextMeshProUGUI[] { detailedAdvisory, primary.Reason, footerText }) {
                if (text == footerText && state.FooterIsInformation) continue;
                float height = text.gameObject.activeSelf && !string.IsNullOrEmpty(text.text) ? SvgHeight(text, InnerWidth, text == detailedAdvisory ? AdvisoryLineHeight : 1.1f) : 0f;
                if (text == footerText) {
                    footer.gameObject.SetActive(height > 0f); footer.Find("FooterRule").gameObject.SetActive(false);
                    At(footer, 0f, messageY, InnerWidth, height);
                    At(text.rectTransform, 0f, 0f, InnerWidth, height);
                } else At(text.rectTransform, 0f, messageY, InnerWidth, height);
                messageY += height;
            }

            // Body-local coordinates, since body is placed 21 below the card top.
            float y = titleHeight + smallGap;
            At(subtitle.rectTransform, 0f, y, InnerWidth, subtitleHeight); y += subtitleHeight + smallGap;
            // The distance band is 20 tall, with the ETA at x 74 set 4 lower, in its reserved
            // height.
            At(distance.rectTransform, 0f, y, 74f, 20f); At(eta.rectTransform, 74f, y + 4f, 42f, etaHeight); y += 20f;
            At(closing.rectTransform, 0f, y, InnerWidth, closingHeight); y += closingHeight;
            foreach (var rule in new TMPro.TextMeshProUGUI[] { distance, eta, closing }) rule.gameObject.SetActive(true);
            // Dock rows reuse the sizes from LayoutPanel, each preceded by a small gap.
            for (int i = 0; i < state.DockRows.Count; i++) {
                var row = state.DockRows[i]; if (row.Informational) continue;
                var view = panelDock[i]; y += smallGap;
                float height = view.Rule.rectTransform.rect.height;
                At(view.Check.rectTransform, 0f, y, 7f, 7f); At(view.Tick.rectTransform, 0f, y - 1f, 9f, 12f);
                At(view.Rule.rectTransform, RailDockFontSize, y, view.Rule.rectTransform.rect.width, height);
                At(view.Current.rectTransform, InnerWidth - view.Current.rectTransform.rect.width, y, view.Current.rectTransform.rect.width, height);
                y += height;
            }
            // Data rows other than the class row, each preceded by the large gap.
            for (int i = 0; i < state.Rows.Count; i++) if (i != specialization) {
                var row = rows[i]; row.Root.gameObject.SetActive(true); y += largeGap;
                At(row.Root, 0f, y, InnerWidth, row.Root.rect.height); y += row.Root.rect.height;
            }
            if (state.FooterIsInformation) {
                footer.gameObject.SetActive(footerHeight > 0f); footer.Find("FooterRule").gameObject.SetActive(false);
                if (footerHeight > 0f) y += smallGap;
                At(footer, 0f, y, InnerWidth, footerHeight);
                At(footerText.rectTransform, 0f, 0f, InnerWidth, footerHeight);
                y += footerHeight;
            }
            // body's height is the final stack height y.
            At(body, 8f, 21f, InnerWidth, y);
            SetActionParent(actions, cardContent);
            actions.gameObject.SetActive(hasSecondary); secondary.Root.gameObject.SetActive(hasSecondary);
            if (hasSecondary) {
                // The secondary button sits dockGap below the primary.
                At(actions, 8f, maximumActionY + minimumAction + dockGap, InnerWidth, secondaryButtonHeight);
                // The secondary action is always drawn with disabled colors and has no Button to
                // enable.
                ConfigureSvgButton(secondary, state.SecondaryActionLabel, state.SecondaryReason, false, palette.InteractionDisabled, 0f, secondaryButtonHeight);
                CenterActionContents(secondary, secondaryButtonHeight);
            }

            // The 0.01 margin keeps float rounding on a 174 card from turning scrolling on.
            bool scrolls = cardHeight > 174.01f;
            contentScroll.enabled = scrolls; contentViewport.GetComponent<Image>().raycastTarget = scrolls;
            if (scrolls) contentScroll.verticalNormalizedPosition = oldScroll;
            else cardContent.anchoredPosition = Vector2.zero;
            // Overflow is the message stack past its reserve, or the body's bottom (plus the 21
            // header) past the message zone's top. A body ending at 110 with the zone at 128 adds
            // 3.
            ContentOverflow = Mathf.Max(0f, Mathf.Max(messageY - messageHeight, 21f + y - messageBoxHeight));
            if (!scrolls) autoScroll = false;
        }


        /// <summary>
        /// Unscaled time keeps auto-scroll moving while game time is paused or slowed.
        /// </summary>
        private void LateUpdate() { AdvanceAutoScroll(Time.unscaledDeltaTime); }

        /// <summary>
        /// Stops when disarmed or not scrollable, and disarms on a manual gesture. Otherwise it
        /// cancels inertia and moves the normalized position toward the value that puts the primary
        /// action's bottom at the viewport's bottom.
        /// </summary>
        private void AdvanceAutoScroll(float seconds) {
            if (!autoScroll || !contentScroll.enabled) return;
            if (contentScroll.ManualInteractionActive) { autoScroll = false; return; }
            contentScroll.StopMovement();
            float overflow = cardContent.rect.height - contentViewport.rect.height;
            float actionTop = -primary.Root.anchoredPosition.y; float actionBottom = actionTop + primary.Root.rect.height;
            // With a 250 card and a 174 viewport the overflow is 76. An action bottom at 240 gives
            // (240 − 174) / 76 ≈ 0.87, so the target is about 0.13. Position 1 is the top.
            float target = 1f - Mathf.Clamp01((actionBottom - contentViewport.rect.height) / Mathf.Max(0.001f, overflow));
            // The speed covers the full 0-to-1 range in 0.25 seconds.
            contentScroll.verticalNormalizedPosition = Mathf.MoveTowards(contentScroll.verticalNormalizedPosition, target, seconds / 0.25f);
            if (Mathf.Abs(contentScroll.verticalNormalizedPosition - target) < 0.001f) autoScroll = false;
        }

        /// <summary>
        /// Does nothing when already parented. Passing false keeps the local layout instead of the
        /// world position.
        /// </summary>
        private static void SetActionParent(RectTransform action, RectTransform parent) {
            if (action.parent == parent) return;
            action.SetParent(parent, false);
            // Reparented graphics refresh their clipping against the new mask.
            foreach (var graphic in action.GetComponentsInChildren<MaskableGraphic>(true)) graphic.RecalculateClipping();
        }
        /// <summary>
        /// Centres the label-and-reason block vertically. With height 40, a 12 label and no reason,
        /// top = 14.
        /// </summary>
        private void CenterActionContents(ButtonView button, float height) {
            float labelHeight = Mathf.Max(12f, SvgHeight(button.Label, 82f, 1.1f));
            float reasonHeight = string.IsNullOrEmpty(button.Reason.text) ? 0f : SvgHeight(button.Reason, 108f, 1.1f);
            float gap = reasonHeight > 0f ? 3f : 0f;
            float top = (height - labelHeight - gap - reasonHeight) / 2f;
            // The key and label share a band; the reason row sits below them.
            At(button.KeyBorder.rectTransform, 4f, top + (labelHeight - 12f) / 2f, 22f, 12f);
            At(button.Key.rectTransform, 4f, top + (labelHeight - 12f) / 2f, 22f, 12f);
            At(button.Label.rectTransform, 30f, top, 82f, labelHeight);
            At(button.Reason.rectTransform, 4f, top + labelHeight + gap, 108f, reasonHeight);
        }

        /// <summary>
        /// Known long messages map to short forms. Other text gets the speed pattern rewritten, the
        /// dock and speed prefixes abbreviated and each line break turned into " · ".
        /// </summary>
        private static string CompactTargetMessage(string value) {
            if (string.IsNullOrEmpty(value)) return "";
            switch (value) {
                case "Brake now · FA ON for approach": return "Brake · FA ON";
                case "Brake now — closing too fast for the ring": return "Brake: too fast";
                case "Hold BRAKE to slow down": return "Hold BRAKE";
                case "no timer shown — the nav lights carry the state": return "Nav lights show state";
                case "one resource at a time — whatever is in your hold": return "One held resource at a time";
                case "no overpay — what you put in stays in": return "No overpay; no refund";
                case "added to PROJECTS · job unchanged": return "PROJECTS added; same job";
                default:
                    // "Reduce speed to 5 m/s now 12.4 m/s" becomes "Slow: 12.4→5 m/s".
                    value = Regex.Replace(value, "^Reduce speed to ([\\d.]+)[ \\u00a0]m/s\\s+now ([\\d.]+)[ \\u00a0]m/s$", "Slow: $2→$1 m/s");
                    return value.Replace("Dock within <", "DIST <").Replace("Speed under <", "SPD <").Replace("\r\n", "\n").Replace("\n", " · ");
            }
        }
        // Dock rules show their limits with "≤".
        private static string SvgDockRule(string rule) {
            // "Speed under <5 m/s" becomes "SPD ≤ 5 m/s".
            return rule.Replace("Dock within <", "DIST ≤ ").Replace("Speed under <", "SPD ≤ ");
        }

        /// <summary>
        /// fontSize is set first because SetTracking and SetLineHeight both read it through Scale.
        /// </summary>
        private static void SvgText(TextMeshProUGUI label, float size, bool bold) {
            label.fontSize = size; label.fontStyle = bold ? FontStyles.Bold : FontStyles.Normal;
            SetTracking(label, 0f);
            SetLineHeight(label, 1.1f);
        }

        // Measures an action's height from its label and reason, never below
        // the given minimum.
        private float SvgActionHeight(ButtonView button, string label, string reason, float minimum) {
            // A label 10 tall and a reason 8 tall give 10 + 8 + 2 + 8 = 28. The result is then
            // raised to the minimum and at least 24.
            SvgText(button.Label, 9f, true); button.Label.text = label ?? ""; button.Label.enableWordWrapping = true;
            SvgText(button.Reason, 7f, false); button.Reason.text = reason ?? ""; button.Reason.enableWordWrapping = true;
            return Mathf.Max(24f, Mathf.Max(minimum, SvgHeight(button.Label, 82f, 1.1f) + (string.IsNullOrEmpty(reason) ? 0f : SvgHeight(button.Reason, 108f, 1.1f) + 2f) + 8f));
        }

        /// <summary>
        /// Enabled buttons are filled solid in the action color with the border hidden. Disabled
        /// buttons are clear with a dashed outline. The reason takes the bottom, and the key and
        /// label share the band above it, offset by leading.
        /// </summary>
        private void ConfigureSvgButton(ButtonView button, string label, string reason, bool enabled, Color color, float y, float height, float leading = 0f) {
            At(button.Root, 0f, y, InnerWidth, height); Stretch(button.Border.rectTransform);
            // The opaque key panel belongs to enabled actions only.  Disabled
            // actions retain a passive outline.
            button.Image.color = enabled ? color : Color.clear; button.Border.gameObject.SetActive(!enabled);
            // Dashed shows only while the border is active, that is, on a disabled button.
            button.Border.Dashed = true;
            button.Border.color = !enabled && color == palette.Warn ? color : palette.InteractionDivider;
            // The key glyph keeps its typography at 6.8px.
            SvgText(button.Key, 6.8f, enabled);
            // The key's text reads against the fill when enabled and takes the action color
            // otherwise.
            button.Key.color = enabled ? palette.InteractionButtonInk : color;
            button.KeyBorder.color = enabled ? palette.InteractionKeyBorder : palette.InteractionDisabledKeyBorder;
            // A disabled control's label takes the action's color.
            button.Label.color = enabled ? palette.InteractionButtonInk : color;
            button.Label.text = label ?? ""; button.Reason.text = reason ?? "";
            // The key glyph and the label share one vertical band.
            float reasonHeight = string.IsNullOrEmpty(reason) ? 0f : SvgHeight(button.Reason, 108f, 1.1f) + 2f;
            float availableHeight = height - reasonHeight - leading;
            At(button.KeyBorder.rectTransform, 4f, leading + (availableHeight - 12f) / 2f, 22f, 12f);
            At(button.Key.rectTransform, 4f, leading + (availableHeight - 12f) / 2f, 22f, 12f);
            At(button.Label.rectTransform, 30f, leading, 82f, availableHeight);
            button.Reason.color = palette.InteractionDisabled; button.Reason.alignment = TextAlignmentOptions.Center; At(button.Reason.rectTransform, 4f, leading + availableHeight, 108f, reasonHeight);
            button.Reason.gameObject.SetActive(reasonHeight > 0f);
            // The secondary button has no Button component, hence the null check.
            if (button.Button != null) button.Button.interactable = enabled;
        }

        // Height of a text box: its line boxes or its preferred height,
        // whichever is larger.
        private static float SvgHeight(TMP_Text label, float width, float lineHeight) {
            // The larger of the line count × leading and TMP's preferred height. Empty text still
            // gets one line box.
            return Mathf.Max(LineBoxHeight(label, width, lineHeight), label.GetPreferredValues(label.text, width, float.PositiveInfinity).y);
        }

        private static string KeyLabel(InputHintMode hints) {
            return hints == InputHintMode.Touch ? "Tap" : "Enter";
        }

        /// <summary>
        /// The row root is created under body. The label is muted and the value right-aligned, over
        /// a bordered progress track with an amber fill.
        /// </summary>
        private RowView MakeRow(int index) {
            var root = Node("TargetRow" + index, body);
            var row = new RowView { Root = root, Label = Text("RowLabel", root, 15f, palette.InteractionMuted), Value = Text("RowValue", root, 15f, palette.Amber) };
            row.Value.alignment = TextAlignmentOptions.TopRight;
            row.Progress = Picture("RequirementProgress", root, palette.InteractionProgressBackground).rectTransform; Stretch(Border("ProgressBorder", row.Progress, palette.InteractionProgressBorder, 1f, 0f).rectTransform);
            row.Fill = Picture("ProgressFill", row.Progress, palette.Amber);
            return row;
        }

        /// <summary>
        /// Only interactive buttons get a raycast target and a pointer Button.
        /// </summary>
        private ButtonView MakeButton(string name, RectTransform parent, bool interactive) {
            var button = new ButtonView();
            button.Image = Picture(name, parent, palette.Amber); button.Image.sprite = rounded3; button.Image.type = Image.Type.Sliced;
            button.Root = button.Image.rectTransform; button.Image.raycastTarget = interactive;
            button.Border = Border(name + "Border", button.Root, palette.InteractionDivider, 1f, 3f); Stretch(button.Border.rectTransform);
            button.KeyBorder = Border(name + "KeyBorder", button.Root, palette.InteractionKeyBorder, 1f, 3f);
            button.Key = Text(name + "Key", button.Root, RailDockFontSize, palette.InteractionButtonInk, true, 0f);
            button.Key.text = "Enter"; button.Key.alignment = TextAlignmentOptions.Center;
            button.Label = Text(name + "Label", button.Root, 17f, palette.InteractionButtonInk, true, 0.68f);
            button.Label.alignment = TextAlignmentOptions.Left;
            button.Reason = Text(name + "Reason", button.Root, RailDockFontSize, palette.InteractionDisabled);
            button.Reason.alignment = TextAlignmentOptions.Right;
            if (interactive) {
                button.Button = button.Root.gameObject.AddComponent<ObjectInteractionHudPointerButton>();
                // With no transition, colors come only from code. With no navigation, keyboard
                // navigation doesn't select the button.
                button.Button.targetGraphic = button.Image; button.Button.transition = Selectable.Transition.None; button.Button.navigation = new Navigation { mode = Navigation.Mode.None };
            }
            return button;
        }

        /// <summary>
        /// The connector runs from just outside the marker ring to the panel's rect-minimum corner,
        /// converted into the same top-left, y-down coordinates. Marker (100,100) to end (400,500)
        /// gives length 500, a start at (107.2, 109.6) and a 488-long bar. The angle is negated
        /// because y grows downward.
        /// </summary>
        private void LayoutConnector(Vector2 marker, Color accent) {
            var canvasRect = (RectTransform)transform;
            var top = panel.TransformPoint(new Vector3(panel.rect.xMin, panel.rect.yMin, 0f));
            var local = canvasRect.InverseTransformPoint(top); var end = new Vector2(local.x - canvasRect.rect.xMin, canvasRect.rect.yMax - local.y);
            var delta = end - marker; var start = marker + delta.normalized * Mathf.Min(12f, delta.magnitude);
            var r = connector.rectTransform; At(r, start.x, start.y, Mathf.Max(0f, delta.magnitude - 12f), 1.4f);
            r.pivot = new Vector2(0f, 0.5f); r.localRotation = Quaternion.Euler(0f, 0f, -Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg);
            // The connector and ring use 55% alpha, and the core stays at full accent.
            Color faint = accent; faint.a *= 0.55f; connector.color = markerRing.color = faint;
            At(markerRing.rectTransform, marker.x - 12f, marker.y - 12f, 24f, 24f);
            // The core is 13 units wide, centred by a 6.5 offset.
            At(markerCore.rectTransform, marker.x - 6.5f, marker.y - 6.5f, RailDockFontSize, RailDockFontSize);
            At(markerCenter.rectTransform, marker.x - 2.6f, marker.y - 2.6f, 5.2f, 5.2f); markerCore.color = accent;
        }

        private void SetConnectorVisible(bool visible) { connector.gameObject.SetActive(visible); markerRing.gameObject.SetActive(visible); markerCore.gameObject.SetActive(visible); markerCenter.gameObject.SetActive(visible); }

        /// <summary>
        /// The bracket is centred on the point. Corner arm and petal radius come from the config or
        /// the defaults, passed through ContactFrameModel with the half-extent.
        /// </summary>
        private Vector2 LayoutContact(Vector2 point) {
            var half = ContactHalfExtent;
            At(contactBracket.rectTransform, point.x - half.x, point.y - half.y, half.x * 2f, half.y * 2f);
            ContactFrameConfig config = ContactFrameNumbers();
            contactBracket.SetContact(state.ContactIdentified, palette.Outline, state.ContactIdentified ? palette.InteractionNeutralContact : palette.InteractionUnknownContact,
                half, ContactFrameModel.CornerArm(config != null ? config.CornerArm : DefaultCornerArm, half), ContactFrameModel.PetalRadius(config != null ? config.PetalRadius : DefaultPetalRadius, half));
            return half;
        }

        /// <summary>
        /// Loads once and then returns the cached result, even when null.
        /// </summary>
        private ContactFrameConfig ContactFrameNumbers() {
            if (!contactFrameConfigLoaded) {
                contactFrameConfig = ContactFrameConfig.LoadFromResources();
                contactFrameConfigLoaded = true;
            }
            return contactFrameConfig;
        }

        /// <summary>
        /// Tones without a case use Amber.
        /// </summary>
        private Color Tone(ObjectInteractionHudTone tone) {
            switch (tone) {
                case ObjectInteractionHudTone.Ready: return palette.Green;
                case ObjectInteractionHudTone.Unknown: return palette.InteractionUnknownContact;
                case ObjectInteractionHudTone.Neutral: return palette.InteractionNeutralContact;
                case ObjectInteractionHudTone.Muted: return palette.InteractionMuted;
                case ObjectInteractionHudTone.Disabled: return palette.InteractionControlsLabel;
                case ObjectInteractionHudTone.Warning: return palette.Warn;
                default: return palette.Amber;
            }
        }

        /// <summary>
        /// The texture is 2r + 4 pixels square, and alpha fades over about one pixel at radius r
        /// from the inner square. For r = 3 it is 10×10. A centre pixel has alpha 1, and the corner
        /// pixel (0,0) sits about 3.54 away, so its alpha is 0. The r + 1 borders keep the corners
        /// unstretched when sliced.
        /// </summary>
        private Sprite RoundSprite(int radius) {
            int size = radius * 2 + 4;
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "InteractionRadius" + radius };
            for (int y = 0; y < size; y++) for (int x = 0; x < size; x++) {
                float dx = Mathf.Max(radius - (x + 0.5f), 0f, x + 0.5f - (size - radius)), dy = Mathf.Max(radius - (y + 0.5f), 0f, y + 0.5f - (size - radius));
                texture.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(radius + 0.5f - Mathf.Sqrt(dx * dx + dy * dy))));
            }
            texture.Apply(); var sprite = Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(radius + 1f, radius + 1f, radius + 1f, radius + 1f));
            drawingResources.Add(sprite); drawingResources.Add(texture); return sprite;
        }

        /// <summary>
        /// New texts default to no rich text, no wrapping, no auto-size, overflow allowed, top-left
        /// alignment and no raycast.
        /// </summary>
        private TextMeshProUGUI Text(string name, Transform parent, float size, Color color, bool bold = false, float tracking = 0f) {
            var label = CreateGraphic<TextMeshProUGUI>(name, parent); label.font = font; label.fontSize = size; label.fontStyle = bold ? FontStyles.Bold : FontStyles.Normal;
            label.color = color; label.richText = false; label.enableWordWrapping = false; label.enableAutoSizing = false;
            label.overflowMode = TextOverflowModes.Overflow; label.alignment = TextAlignmentOptions.TopLeft; label.raycastTarget = false;
            SetTracking(label, tracking); return label;
        }

        private TextMeshProUGUI Advisory(string name, Transform parent) { var result = Text(name, parent, AdvisoryFontSize, palette.Amber, true); result.enableWordWrapping = true; SetLineHeight(result, AdvisoryLineHeight); return result; }
        /// <summary>
        /// Pixels per font unit at the label's current size.
        /// </summary>
        private static float Scale(TMP_Text label) { return label.fontSize / label.font.faceInfo.pointSize * label.font.faceInfo.scale; }
        // TMP extends a glyph box by Character Spacing and the exact opposite by Line Spacing,
        // using the current run's own font metrics and Advance Scale (default 100).
        private static void SetTracking(TMP_Text label, float pixels) { label.characterSpacing = pixels / Scale(label); }
        /// <summary>
        /// Sets the extra spacing in font units so each line's pitch is fontSize × ratio.
        /// </summary>
        private static void SetLineHeight(TMP_Text label, float ratio) { label.lineSpacing = (label.fontSize * ratio - label.font.faceInfo.lineHeight * Scale(label)) / Scale(label); }
        /// <summary>
        /// Empty text measures 0 wide.
        /// </summary>
        private static float Width(TMP_Text label) { return string.IsNullOrEmpty(label.text) ? 0f : label.GetPreferredValues(label.text).x; }
        /// <summary>
        /// Never below fontSize. Empty text is measured as a space.
        /// </summary>
        private static float Height(TMP_Text label) { return Mathf.Max(label.fontSize, label.GetPreferredValues(string.IsNullOrEmpty(label.text) ? " " : label.text).y); }
        /// <summary>
        /// Temporarily sets the box to width × 400, counts the lines, restores the size and marks
        /// the layout dirty. Two lines at size 9 and leading 1.1 give 19.8.
        /// </summary>
        private static float LineBoxHeight(TMP_Text label, float width, float lineHeight) {
            var rect = label.rectTransform; var size = rect.sizeDelta;
            rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
            rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, MeasureBoxHeight);
            int lines = label.GetTextInfo(label.text).lineCount;
            rect.sizeDelta = size;
            label.SetLayoutDirty(); label.SetVerticesDirty();
            return Mathf.Max(1, lines) * label.fontSize * lineHeight;
        }
        private static RectTransform Node(string name, Transform parent) { var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>(); rect.SetParent(parent, false); return rect; }
        private static T CreateGraphic<T>(string name, Transform parent) where T : Graphic { var graphic = Node(name, parent); graphic.gameObject.AddComponent<CanvasRenderer>(); return graphic.gameObject.AddComponent<T>(); }
        private static Image Picture(string name, Transform parent, Color color) { var image = CreateGraphic<Image>(name, parent); image.color = color; image.raycastTarget = false; return image; }
        private static ObjectInteractionHudBorder Border(string name, Transform parent, Color color, float width, float radius) { var border = CreateGraphic<ObjectInteractionHudBorder>(name, parent); border.color = color; border.Width = width; border.Radius = radius; border.raycastTarget = false; return border; }
        /// <summary>
        /// Places rect at (x, y) from its parent's top-left with y growing downward. Negative sizes
        /// clamp to 0.
        /// </summary>
        private static void At(RectTransform rect, float x, float y, float width, float height) { rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f); rect.pivot = new Vector2(0f, 1f); rect.anchoredPosition = new Vector2(x, -y); rect.sizeDelta = new Vector2(Mathf.Max(0f, width), Mathf.Max(0f, height)); }
        /// <summary>
        /// Makes rect fill its parent exactly.
        /// </summary>
        private static void Stretch(RectTransform rect) { rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = rect.offsetMax = Vector2.zero; }

        /// <summary>
        /// Removes both button listeners, then destroys the generated textures and sprites, using
        /// DestroyImmediate outside play mode.
        /// </summary>
        private void OnDestroy() {
            if (primary?.Button != null) primary.Button.onClick.RemoveListener(OnPrimaryClicked);
            var primaryPointer = primary?.Button as ObjectInteractionHudPointerButton;
            if (primaryPointer != null) primaryPointer.DisabledPressed -= OnPrimaryClicked;
            foreach (var resource in drawingResources) if (resource != null) { if (Application.isPlaying) Destroy(resource); else DestroyImmediate(resource); }
        }
    }
}
