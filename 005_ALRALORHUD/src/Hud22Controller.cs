/*
 * Runs a UI Toolkit flight HUD: a compact ship-status and systems block, plus one drawer that
 * opens either as a module list or as a fuel and energy view. OnEnable binds the UIDocument,
 * buttons and navigation gates, then Place lays everything out in source units, where u is the
 * ShipStatusPanel zone width divided by 132. Each LateUpdate re-places when the screen, safe area,
 * logical scale, device mode or touch control rects change. It then completes or cancels an open
 * that was deferred while the left touch contact was held. Last, it pulls the NetworkBootstrap
 * readout into the systems model and panel binding, and Render writes labels, cargo cells,
 * resource sections and module rows. The flags pending, opened and resourcesOpen hold the drawer
 * state, and drawerSourceScale carries u from placement into all later drawer sizing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ALRALOR.Input;
using ALRALOR.Network;
using ALRALOR.Network.Session;
using ALRALOR.Shared.Proto;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using F2 = ALRALOR.Network.F2;
using Physical = ALRALOR.Shared.PowerThermal.Flight;

namespace ALRALOR.HUD
{
    /// <summary>F2v2 native Control Hud together with temporary System Inspection.</summary>
    [DisallowMultipleComponent]
    public sealed class Hud22Controller : MonoBehaviour
    {
        /// <summary>
        /// Source-unit padding for the top and bottom of each module card; SizeDrawerActions
        /// multiplies it by u.
        /// </summary>
        [SerializeField] float moduleVerticalPadding = 3f;
        UIDocument document;
        HudPalette palette;
        [SerializeField] VisualTreeAsset layout, moduleTemplate;
        [SerializeField] PanelSettings panelSettings;
        [SerializeField] NetworkBootstrap network;
        /// <summary>
        /// Turns each network readout into the summary, primary and secondary texts and the
        /// per-module rows that Render shows.
        /// </summary>
        readonly Hud22SystemsModel systems = new Hud22SystemsModel();
        readonly F2.F2ModulePanelBinding binding = new F2.F2ModulePanelBinding();
        /// <summary>
        /// Pool of module row views, matched by index to systems.Rows; Render grows it but never
        /// shrinks it, and hides the extra rows instead.
        /// </summary>
        readonly List<ModuleDiagnosticsController> rows = new List<ModuleDiagnosticsController>();
        /// <summary>
        /// Resource cards keyed by fuel id or "energy", so each reserve keeps one card across
        /// renders and leaves when it disappears from the readout.
        /// </summary>
        readonly Dictionary<string, VisualElement> resourceViews = new Dictionary<string, VisualElement>();
        /// <summary>
        /// True only while the drawer is actually open in fuel and energy mode; a pending open does
        /// not count.
        /// </summary>
        public bool FuelDisclosureVisible => opened && resourcesOpen;
        public bool PendingOpen => pending;
        public bool IsOpen => opened;
        public VisualElement Root => root;
        public VisualTreeAsset Layout => layout;
        public VisualTreeAsset ModuleTemplate => moduleTemplate;
        public PanelSettings Settings => panelSettings;
        VisualElement root, compact, drawer, energy;
        /// <summary>
        /// Scale read from WindowLogicalPixels at the last placement; LateUpdate compares it each
        /// frame to detect a change.
        /// </summary>
        float lastLogicalScale = 1f;
        /// <summary>
        /// The drawer's u: ShipStatusPanel zone width / 132, set during placement. It stays 1 until
        /// the first placement.
        /// </summary>
        float drawerSourceScale = 1f;
        RadarDiagnosticsController radarDiagnostics;
        RadarPanel radarPanel;
        /// <summary>
        /// Session generation, version and ship instance id joined by colons; a change means a
        /// different ship or session and resets the module view.
        /// </summary>
        string contextKey;
        /// <summary>
        /// pending marks a toggle made while the left touch contact was held; resourcesOpen picks
        /// fuel and energy mode over module mode.
        /// </summary>
        bool pending, opened, resourcesOpen;
        /// <summary>
        /// Last seen TouchInputHub.ContactCancellation; when the hub's value moves on, the drawer
        /// or pending open is closed.
        /// </summary>
        uint cancellation;
        Vector2 lastSize;
        /// <summary>
        /// Height, from the drawer top, that the scroll body may use; PlaceDrawerBody insets the
        /// scroll bottom by the rest.
        /// </summary>
        float drawerActiveHeight;
        /// <summary>
        /// Text, width and nominal size of the last energy-label fit, so an unchanged label is not
        /// measured again.
        /// </summary>
        string fittedEnergyText;
        float fittedEnergyWidth, fittedEnergyNominal;
        // Retained gate inputs: a design-pixel change Screen.safeArea alone misses.
        InputDeviceMode lastDeviceMode;
        Rect lastSafe, leftControl, rightControl;
        Vector2 flightCanvas;

        void OnEnable()
        {
            // The flight HUD brings up the nose reference shown during manual camera look.
            NoseReferenceView.SpawnIfAbsent();
            // ... and the touch flight controls, painted while the device mode is Touch.
            if (GetComponent<TouchFlightHud>() == null) gameObject.AddComponent<TouchFlightHud>();
            // Without all three serialized assets the method stops here, so on a first enable root
            // stays null and LateUpdate does nothing.
            if (layout == null || moduleTemplate == null || panelSettings == null) return;
            document = GetComponent<UIDocument>();
            if (document == null) document = gameObject.AddComponent<UIDocument>();
            // Sorting order 20 places this panel relative to other UIDocuments that share the same
            // panel settings.
            document.enabled = true; document.panelSettings = panelSettings;
            document.visualTreeAsset = layout; document.sortingOrder = 20;
            // Cached rows, resource cards and radar diagnostics referred to elements of the
            // previous tree, so they are dropped before the tree is read again.
            rows.Clear();
            resourceViews.Clear();
            radarDiagnostics = null;
            // The root and the hud22 container ignore picking, so empty HUD space lets pointer
            // input through to the flight view.
            root = document.rootVisualElement; root.pickingMode = PickingMode.Ignore;
            root.Q("hud22").pickingMode = PickingMode.Ignore;
            compact = root.Q("compact"); drawer = root.Q("drawer"); energy = root.Q("energy");
            // Derive this from the measured badge on ordinary layout passes,
            // including the energy label's own transform. Do not cache the font
            // from initial build.
            fittedEnergyText = null;
            // Energy fit and drawer header height depend on measured layout, so they re-run
            // whenever their elements are laid out again.
            root.Q<Label>("energy-label").RegisterCallback<GeometryChangedEvent>(_ => FitEnergyQuantity());
            root.Q("drawer-title-block").RegisterCallback<GeometryChangedEvent>(_ => FitDrawerHeader());
            drawer.RegisterCallback<GeometryChangedEvent>(_ => FitDrawerHeader());
            // Labels must never own hover/pointer arbitration.
            foreach (var txt in root.Query<Label>().ToList()) txt.pickingMode = PickingMode.Ignore;
            // Lets Alt plus left click activate every button built from the layout.
            AllowCursorModifier(root);
            // Flight InputSystemUIInputModule performs the same post-filter
            // before dispatching UI Toolkit navigation. These guards cover any
            // device-switch/same-frame residual event dispatched through a
            // direct engine or test path and must never become listener state.
            root.RegisterCallback<NavigationMoveEvent>(GateFlightNavigation, TrickleDown.TrickleDown);
            root.RegisterCallback<NavigationSubmitEvent>(GateFlightNavigation, TrickleDown.TrickleDown);
            root.RegisterCallback<NavigationCancelEvent>(GateFlightNavigation, TrickleDown.TrickleDown);
            root.RegisterCallback<KeyDownEvent>(GateFlightNavigation, TrickleDown.TrickleDown);
            root.RegisterCallback<KeyUpEvent>(GateFlightNavigation, TrickleDown.TrickleDown);
            // The systems toggle opens module mode. Fuel and energy both open resource mode, and
            // pressing the button for the mode already shown closes the drawer.
            root.Q<Button>("systems-toggle").clicked += Toggle;
            root.Q<Button>("fuel-toggle").clicked += () => ToggleDrawer(true);
            root.Q<Button>("energy-toggle").clicked += () => ToggleDrawer(true);
            root.Q<Button>("close").clicked += Close;
            // Clearing only the container would leak every old RenderTexture slot.
            foreach (var old in GetComponentsInChildren<SystemsPanel>(true)) old.RetireRenderer();
            foreach (var old in GetComponentsInChildren<ShipStatusPanel>(true)) old.RetireRenderer();
            // Takes the current cancellation count so that AdvanceContact does not close the
            // drawer at once over a contact that was cancelled earlier.
            cancellation = TouchInputHub.ContactCancellation;
            // Palette colours are read in Render and ResourceSection; both assume this asset
            // loads.
            palette = Resources.Load<HudPalette>("HudPalette");
            HudTypography.Apply(transform); Hud21PanelDetails.Apply(transform);
            // The HUD22 language is single-face.
            var typography = Resources.Load<HudTypography>("HudTypography");
            if (typography != null && typography.Regular != null)
                root.style.unityFontDefinition = FontDefinition.FromFont(typography.Regular);
            // Placement runs before the first readout so that scale-based sizes exist when Render
            // and SizeDrawerActions use them.
            Place();
            RefreshShipReadout();
        }
        /// <summary>
        /// Cancels the default action and stops all further handlers, so keyboard and gamepad
        /// navigation cannot move focus inside the HUD while flying with non-touch input.
        /// </summary>
        void GateFlightNavigation(EventBase evt)
        {
            if (TouchInputHub.DeviceMode == InputDeviceMode.Touch ||
                TouchInputHub.CursorPointerActive) return;
            evt.PreventDefault(); evt.StopImmediatePropagation();
        }

        /// <summary>
        /// Adds an Alt plus left mouse activation filter to each Button under scope. The Contains
        /// check keeps repeated calls on the same buttons from adding it twice.
        /// </summary>
        internal static void AllowCursorModifier(VisualElement scope)
        {
            var modified = new ManipulatorActivationFilter {
                button = MouseButton.LeftMouse,
                modifiers = EventModifiers.Alt
            };
            foreach (var button in scope.Query<Button>().ToList())
                if (!button.clickable.activators.Contains(modified))
                    button.clickable.activators.Add(modified);
        }

        /// <summary>
        /// Closes the drawer, clears the systems model and row pool, and hides the document.
        /// OnEnable clears the resource cards when it runs again.
        /// </summary>
        void OnDisable()
        {
            Close();
            systems.Reset();
            rows.Clear();
            if (document != null) document.enabled = false;
        }

        /// <summary>Close this surface only when app focus is truly lost.</summary>
        void OnApplicationFocus(bool focused) { if (!focused) Close(); }
        /// <summary>
        /// Public entry that opens or closes the drawer in module mode.
        /// </summary>
        public void Toggle() { ToggleDrawer(false); }

        /// <summary>
        /// Asking for the mode already open or pending closes it. Asking for the other mode closes
        /// and then reopens in that mode. For example, with modules shown, a fuel tap closes, sets
        /// resourcesOpen to true and opens again. While the left touch contact is held, the open
        /// waits as pending until AdvanceContact sees the contact released.
        /// </summary>
        void ToggleDrawer(bool resources)
        {
            if ((opened || pending) && resourcesOpen == resources) { Close(); return; }
            if (opened || pending) Close();
            resourcesOpen = resources;
            if (TouchInputHub.LeftContactActive) { pending = true; cancellation = TouchInputHub.ContactCancellation; }
            else Open();
        }
        /// <summary>
        /// On the macOS player, each open logs screen, display, content-point and panel sizes. It
        /// then switches the drawer in and hides the compact block, which shares its area.
        /// </summary>
        void Open()
        {
            if (Application.platform == RuntimePlatform.OSXPlayer) {
                Debug.Log($"[HUD22 DRAWER UNITS] render={Screen.width}x{Screen.height} displayRender={Display.main.renderingWidth}x{Display.main.renderingHeight} contentPoints={WindowLogicalPixels.NativeContentPoints()} scale={lastLogicalScale} panel={root?.worldBound} device={TouchInputHub.DeviceMode}");
            }
            pending = false; opened = true;
            SetDisclosureMode();
            if (drawer != null) drawer.style.display = DisplayStyle.Flex;
            if (compact != null) compact.style.display = DisplayStyle.None;
        }
        public void Close()
        {
            // The fuel-rate line sits outside the drawer, so it is hidden here too. The null
            // checks let Close run before OnEnable has built the tree.
            pending = opened = false;
            if (root != null) root.Q("fuel-rate").style.display = DisplayStyle.None;
            if (drawer != null) drawer.style.display = DisplayStyle.None;
            if (compact != null) compact.style.display = DisplayStyle.Flex;
        }

        /// <summary>
        /// Switches the drawer's title, lists, filter, temperature line, ship name and footer
        /// between the two modes. Fuel-rate uses the same rule as RenderResourceDetails: resource
        /// mode with an empty power label.
        /// </summary>
        void SetDisclosureMode()
        {
            if (root == null) return;
            root.Q<Label>("drawer-title").text = resourcesOpen ? "FUEL & ENERGY" : "MODULES";
            root.Q("module-list").style.display = resourcesOpen ? DisplayStyle.None : DisplayStyle.Flex;
            root.Q("resource-list").style.display = resourcesOpen ? DisplayStyle.Flex : DisplayStyle.None;
            root.Q("drawer-filter").style.display = resourcesOpen ? DisplayStyle.None : DisplayStyle.Flex;
            root.Q("drawer-temperature").style.display = resourcesOpen ? DisplayStyle.None : DisplayStyle.Flex;
            root.Q("drawer-ship").style.display = resourcesOpen ? DisplayStyle.Flex : DisplayStyle.None;
            root.Q("fuel-rate").style.display = resourcesOpen && string.IsNullOrEmpty(root.Q<Label>("power").text)
                ? DisplayStyle.Flex : DisplayStyle.None;
            root.Q<Label>("drawer-footer").text = resourcesOpen
                ? "EACH RESOURCE REMAINS SEPARATE · SCROLL TO SEE ALL"
                : "MODULES SORTED BY RELEVANCE · SCROLL TO SEE ALL";
            // Visible text has changed, so the scaled font sizes and body top are applied again.
            SizeDrawerActions();
        }
        void LateUpdate()
        {
            // Does nothing until OnEnable has bound a tree.
            if (root == null) return;
            // Runtime Android often changes render, point and safe area without
            // an OnRectTransformDimensionsChange.  Re-fit only on a real change.
            if (lastDeviceMode != TouchInputHub.DeviceMode ||
                lastLogicalScale != LogicalPixelScale() || lastSize != new Vector2(Screen.width, Screen.height) ||
                lastSafe != Screen.safeArea ||
                leftControl != TouchInputHub.LeftControlRect ||
                rightControl != TouchInputHub.RightControlRect ||
                flightCanvas != TouchInputHub.FlightCanvasSize) { Close(); Place(); }
            // Order: re-place first, then settle contact state, then refresh readouts, so
            // rendering uses the current layout. Escape closes after the frame's render.
            AdvanceContact();
            RefreshShipReadout();
            RenderRadarDiagnostics();
            if (Keyboard.current?.escapeKey.wasPressedThisFrame == true) Close();
        }
        void RefreshShipReadout()
        {
            // Looks up NetworkBootstrap lazily. Until one exists, nothing is rendered.
            if (network == null) network = FindFirstObjectByType<NetworkBootstrap>();
            if (network == null) return;
            var context = network.LocalControlContext;
            // With a null context the key is just "::", which still differs from a real context's
            // key, so joining or leaving a ship resets the view.
            string key = context?.SessionGeneration + ":" + context?.Version + ":" + context?.ShipInstanceId;
            // Clearing the module list also detaches the radar diagnostics card;
            // RenderRadarDiagnostics adds it back on the same frame because its parent is then
            // null.
            if (contextKey != key) { contextKey = key; Close(); systems.Reset(); rows.Clear(); root.Q("module-list").Clear(); }
            var model = network.F2Readout;
            // The systems model is updated before the binding and Render, because Render reads its
            // rows, summary and counts.
            systems.Update(model, Time.unscaledTimeAsDouble);
            binding.Update(model);
            Render(model);
        }
        void RenderRadarDiagnostics()
        {
            // Looks for a RadarPanel among children, including inactive ones, until one is found
            // and cached.
            if (radarPanel == null) radarPanel = GetComponentInChildren<RadarPanel>(true);
            var source = radarPanel?.ActiveSource;
            if (source == null) {
                // Without an active radar source, the diagnostics card is only detached; its
                // controller is kept for reuse.
                if (radarDiagnostics != null) radarDiagnostics.Root.RemoveFromHierarchy();
                return;
            }
            // Built once from the module template and appended after the module rows. On attach,
            // SizeDrawerActions gives the new card scaled sizes.
            if (radarDiagnostics == null) radarDiagnostics = new RadarDiagnosticsController(moduleTemplate);
            if (radarDiagnostics.Root.parent == null) {
                root.Q("module-list").Add(radarDiagnostics.Root);
                SizeDrawerActions();
            }
            radarDiagnostics.Render(source);
        }
        public void AdvanceContact()
        {
            // Any cancellation reported by the touch hub closes the drawer or drops a pending
            // open, and nothing else happens that frame.
            if (cancellation != TouchInputHub.ContactCancellation) { cancellation = TouchInputHub.ContactCancellation; Close(); return; }
            // A pending open completes on the first frame the left contact is no longer active.
            if (pending && !TouchInputHub.LeftContactActive) Open();
        }
        static float LogicalPixelScale() => WindowLogicalPixels.Current;

        public static Rect DrawerRect(
            Rect safe, Vector2 screen, Rect leftControl, Vector2 canvas,
            float logicalScale = 1f, bool touch = true)
        {
            // Converts the bottom-left safe rect to top-left canvas coordinates. The drawer takes
            // the ShipStatusPanel zone's x, y and width, and reaches down to the SystemsPanel
            // zone's bottom. For example, zone y 40 and systems yMax 400 give height 360.
            Rect canvasSafe = HudCanvasScaling.SafeTopLeft(safe, screen.y);
            Rect zone = HudCanvasScaling.HudZone("ShipStatusPanel", canvasSafe);
            Rect systems = HudCanvasScaling.HudZone("SystemsPanel", canvasSafe);
            // The module list is the only list and extends to its source-bottom
            // edge; use the rest of the 132u panel, not earlier bounded lists.
            return new Rect(zone.x, zone.y, zone.width, systems.yMax - zone.y);
        }
        /// <summary>Native UI Toolkit presentation fitted to the safe area.</summary>
        void Place()
        {
            // Stores each input that LateUpdate checks for change, then lays out with exactly
            // these values.
            lastSize = new Vector2(Screen.width, Screen.height);
            lastSafe = Screen.safeArea;
            lastLogicalScale = LogicalPixelScale();
            leftControl = TouchInputHub.LeftControlRect;
            rightControl = TouchInputHub.RightControlRect;
            flightCanvas = TouchInputHub.FlightCanvasSize;
            lastDeviceMode = TouchInputHub.DeviceMode;
            PlaceViewport(lastSafe, lastSize, leftControl, flightCanvas,
                          lastLogicalScale, lastDeviceMode);
        }

        /// <summary>
        /// Takes every input explicitly, so a given screen can be laid out without reading live
        /// Screen or touch state.
        /// </summary>
        internal void PlaceViewport(
            Rect safeBottomLeft, Vector2 render, Rect control, Vector2 canvas,
            float logicalScale, InputDeviceMode mode)
        {
            Rect safe = HudCanvasScaling.SafeTopLeft(safeBottomLeft, render.y);
            HudCanvasScaling.PlaceHud(transform, safe, render);
            Rect drawerPlacement = DrawerRect(
                safeBottomLeft, render, control, canvas, logicalScale,
                mode == InputDeviceMode.Touch);
            // Source unit for the touch clearance: 132 units span the ship panel width.
            float snapped = HudCanvasScaling.HudZone("ShipStatusPanel", safe).width / 132f;
            drawerActiveHeight = drawerPlacement.height;
            // In Touch mode the drawer's usable height is cut so its bottom stays 8u above the
            // lower of two limits: the left control plate top (control rect in flight-canvas
            // units, scaled to render pixels from the bottom) and the 194u compact clearance.
            // Example: render height 1080, canvas 540, so 2 px per unit; control yMax 200 gives a
            // plate top of 680. With u 2 and safe y 0, clearance is 388, so the limit is 388 - 16
            // = 372, and a drawer from y 40 gets 332. Other modes use the full placement height.
            if (mode == InputDeviceMode.Touch) {
                float renderPerHud = canvas.y > 0f ? render.y / canvas.y : 1f;
                float leftPlateTop = canvas.y > 0f && control.height > 0f
                    ? render.y - control.yMax * renderPerHud : render.y;
                // ShipStatusPanel and SystemsPanel currently consume 194u.
                // Never let either drawer overlap that continuous plate.
                float compactClearanceTop = safe.y + 194f * snapped;
                drawerActiveHeight = Mathf.Max(0f, Mathf.Min(drawerPlacement.yMax,
                    Mathf.Min(leftPlateTop, compactClearanceTop) - 8f * snapped)
                    - drawerPlacement.y);
            }
            // Compact diagnostics is used at 920 logical pixels wide or less, or at an aspect of
            // 4:3 or narrower. For example, 1600 px wide at scale 2 is 800, so it is compact.
            drawer.EnableInClassList("compact-diagnostics",
                render.x / logicalScale <= 920f
                    || render.x / render.y <= 4f / 3f);
            lastLogicalScale = logicalScale;
            // The drawer's u is recomputed from the zone, so the logicalScale argument does not
            // size the drawer.
            drawerSourceScale = HudCanvasScaling.HudZone("ShipStatusPanel", safe).width / 132f;
            PlaceDrawer(drawerPlacement, drawerSourceScale);
            PlacePanels(safe);
        }
        /// <summary>One logical disclosure surface: header, filter and a single
        /// scrolling module column.</summary>
        void PlaceDrawer(Rect r, float logicalScale)
        {
            // Stores u for SizeDrawerActions, FitEnergyQuantity and resource cards, which all read
            // drawerSourceScale.
            drawerSourceScale = logicalScale;
            ApplyRect(drawer, r);
            drawer.style.maxHeight = r.height;
            drawer.pickingMode = PickingMode.Ignore;
            // Scale is reset to one about the top-left corner, so the drawer's size comes only
            // from the rect and u-scaled styles.
            drawer.style.transformOrigin = new TransformOrigin(0f, 0f, 0);
            drawer.style.scale = new Scale(Vector3.one);
            var scroll = root.Q<ScrollView>("drawer-body");
            scroll.verticalScrollerVisibility = ScrollerVisibility.Auto;
            scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            // The scrollbar takes no pointer input and has no arrow buttons; it is a 4u indicator,
            // and scrolling is left to the scroll view body.
            foreach (var scrollerPart in scroll.verticalScroller.Query<VisualElement>().ToList())
                scrollerPart.pickingMode = PickingMode.Ignore;
            scroll.verticalScroller.pickingMode = PickingMode.Ignore;
            scroll.verticalScroller.style.width = scroll.verticalScroller.style.minWidth = 4f * logicalScale;
            scroll.verticalScroller.lowButton.style.display = scroll.verticalScroller.highButton.style.display = DisplayStyle.None;
            // Stretched across the drawer width; its top and bottom come from PlaceDrawerBody.
            scroll.style.position = Position.Absolute;
            scroll.style.left = scroll.style.right = 0f;
            SizeDrawerActions();
        }
        /// <summary>
        /// Applies u-scaled styling to everything in the drawer. Render calls it each frame, so
        /// newly created rows and cards pick up the current scale.
        /// </summary>
        void SizeDrawerActions()
        {
            float u = drawerSourceScale;
            drawer.style.fontSize = 7f * u;
            drawer.style.borderLeftWidth = drawer.style.borderRightWidth =
                drawer.style.borderTopWidth = drawer.style.borderBottomWidth = 0.7f * u;
            // Font sizes in source units by element name: title 10, temperature 7.8, output tag
            // and footer 6.5, the listed name and value texts and buttons 8, and all other text 7,
            // each times u.
            foreach (var text in drawer.Query<TextElement>().ToList())
                text.style.fontSize = (text.name == "drawer-title" ? 10f :
                    text.name == "drawer-temperature" ? 7.8f :
                    text.name == "output-tag" || text.name == "drawer-footer" ? 6.5f :
                    text.name == "name" || text.name == "output" || text.name == "integrity-label" ||
                    text.name == "thermal" || text.name == "drawer-state" || text.name == "drawer-ship" ||
                    text is Button ? 8f : 7f) * u;
            var head = drawer.Q("drawer-header"); head.style.position = Position.Relative;
            // HUD20LG-007: fixed action column, no resource-dependent proportional hit area.
            head.style.paddingLeft = head.style.paddingRight = 0f;
            head.style.paddingTop = head.style.paddingBottom = 0f;
            // Header height and close button size are 64 pixels, not u-scaled, so the close hit
            // area keeps one size at every scale.
            head.style.minHeight = 64f; head.style.height = 64f;
            head.style.alignItems = Align.FlexStart;
            // The negative margin equal to the 0.7u border lets the header span the drawer's
            // border edge.
            head.style.marginLeft = head.style.marginRight = -0.7f * u;
            var close = drawer.Q<Button>("close"); close.style.minWidth = close.style.width = 64f;
            close.style.minHeight = close.style.height = 64f; close.style.marginTop = close.style.marginBottom = close.style.marginLeft = close.style.marginRight = 0f;
            close.style.paddingLeft = close.style.paddingRight = 0f;
            var title = drawer.Q<Label>("drawer-title");
            title.style.whiteSpace = WhiteSpace.Normal; title.style.overflow = Overflow.Visible;
            var x = drawer.Q("close-ink");
            x.style.width = 16f * u; x.style.height = 24f * u; x.style.fontSize = 8f * u;
            // Temperature remains adjacent to its source location; it is not a
            // margin between the filter and module list.
            var temperature = drawer.Q("drawer-temperature");
            temperature.style.marginTop = temperature.style.marginBottom = 0f;
            // Filter is an explicit child of the absolute panel.
            var filter = drawer.Q("drawer-filter");
            filter.style.position = Position.Absolute;
            filter.style.left = filter.style.right = 0f;
            filter.style.top = 64f;
            // Cap the whole filter row at 14u.
            filter.style.height = 14f * u;
            filter.style.flexDirection = FlexDirection.Row;
            filter.style.paddingLeft = filter.style.paddingRight = 2f * u;
            filter.style.paddingTop = filter.style.paddingBottom = 0f;
            // In module mode the body starts below the 14u filter row. In resource mode the filter
            // is hidden, so the body starts right under the header.
            float bodyTop = 64f + (resourcesOpen ? 0f : 14f * u);
            PlaceDrawerBody(bodyTop);
            root.Q("drawer-footer").style.display = DisplayStyle.None;
            // The header may need to be taller than 64 to fit a wrapped title; FitDrawerHeader
            // moves the filter and body to match.
            FitDrawerHeader();
            foreach (var area in new[] { "module-list", "resource-list" })
            {
                var modules = root.Q(area);
                modules.pickingMode = PickingMode.Ignore;
                modules.style.paddingLeft = modules.style.paddingRight = 2f * u;
                modules.style.paddingTop = modules.style.paddingBottom = 2f * u;
            }
            // Styles every module card, including the radar diagnostics card, in source units
            // scaled by u.
            foreach (var card in root.Q("module-list").Query(null, "module").ToList())
            {
                card.style.paddingLeft = card.style.paddingRight = 4f * u;
                card.style.paddingTop = card.style.paddingBottom = moduleVerticalPadding * u;
                card.style.marginBottom = 4f * u;
                card.style.borderLeftWidth = card.style.borderRightWidth = card.style.borderTopWidth = card.style.borderBottomWidth = 0.7f * u;
                card.Q(null, "output-column").style.minWidth = 35.07692f * u;
                var square = card.Q("square"); square.style.minWidth = square.style.width = square.style.height = 4f * 1.384615f * u; square.style.marginRight = 3.69231f * u;
                var bar = card.Q("integrity-bar"); bar.style.maxHeight = bar.style.height = bar.style.minHeight = 4.30769f * u;
            }
            // Module action buttons get at least 64 pixels each way, with no margin or padding,
            // for a fixed hit size.
            foreach (var action in root.Q("module-list").Query<Button>().ToList())
            { action.style.minHeight = action.style.minWidth = 64f; action.style.marginTop = action.style.marginBottom =
                action.style.marginLeft = action.style.marginRight = 0f;
                action.style.paddingTop = action.style.paddingBottom = action.style.paddingLeft =
                    action.style.paddingRight = 0f; }
        }
        /// <summary>
        /// Lays out the compact block in source units: u = zone width / 132. For example, a
        /// 264-pixel zone gives u = 2, so Box("ship-name", 8, 18, 116, 19, 12) puts it at left 16,
        /// top 36, size 232 by 38, with font 24.
        /// </summary>
        void PlacePanels(Rect safe)
        {
            Rect zone = HudCanvasScaling.HudZone("ShipStatusPanel", safe);
            float u = zone.width / 132f;
            foreach (var id in new[] { "ship-panel", "systems-panel", "energy" })
            {
                var style = root.Q(id).style;
                style.borderLeftWidth = style.borderRightWidth =
                    style.borderTopWidth = style.borderBottomWidth = 0.7f * u;
                // HUD18 addendum: corner rounding is a fixed source radius, not
                // a Spacing Token block.
                style.borderTopLeftRadius = style.borderTopRightRadius =
                    style.borderBottomLeftRadius = style.borderBottomRightRadius = 2f * u;
            }
            void Box(string id, float x, float y, float w, float h, float font = 0f)
            {
                var v = root.Q(id);
                v.style.position = Position.Absolute;
                ApplyRect(v, new Rect(x * u, y * u, w * u, h * u));
                v.style.marginLeft = v.style.marginRight =
                    v.style.marginTop = v.style.marginBottom = 0f;
                if (font > 0f) v.style.fontSize = font * u;
            }
            // Energy content is offset by its 0.7u border.
            void InsetBox(string id, float x, float y, float w, float h, float font = 0f)
            {
                Box(id, x - 0.7f, y - 0.7f, w, h, font);
            }
            compact.style.left = zone.x; compact.style.top = zone.y; compact.style.width = zone.width;
            Box("ship-panel", 0, 0, 132, 112);
            // The ship panel is at least as tall as its zone, so it fills the zone beyond its 112u
            // box.
            root.Q("ship-panel").style.minHeight = zone.height;
            Box("ship-heading", 8, 3, 48, 14, 10);
            Box("ship-name", 8, 18, 116, 19, 12);
            Box("integrity", 57, 3, 67, 14, 7);
            Box("hull-label", 8, 36, 56, 14, 8);
            Box("hull-value", 64, 36, 60, 14, 8);
            Box("hull", 8, 50, 116, 4);
            Box("cargo-label", 8, 61, 40, 14, 8);
            Box("cargo-value", 48, 61, 76, 14, 8);
            Box("cargo", 8, 75, 116, 4);
            Box("temperature-label", 8, 87, 74, 13, 7.8f);
            Box("temperature-value", 82, 87, 42, 13, 7.8f);
            Box("temperature", 8, 100, 116, 4);
            Box("temperature-warning", 8, 98, 116, 14, 7.8f);
            // The three gauge rails are pinned to exactly 4u high.
            foreach (var id in new[] { "hull", "cargo", "temperature" }) root.Q(id).style.maxHeight = 4f * u;
            foreach (var id in new[] { "hull", "cargo", "temperature" }) root.Q(id).style.minHeight = 4f * u;
            // Single 54-u physical terminal-panel hitbox; no parent block.
            Box("systems-panel", 0, 120, 132, 54, 0f);
            root.Q("systems-panel").style.minHeight = 54f * u;
            // The toggle covers the whole systems panel, so the panel acts as a single button. Its
            // 64-pixel minimum height holds even when 54u is smaller.
            Box("systems-toggle", 0, 0, 132, 54, 0f);
            root.Q("systems-toggle").style.minHeight = 64f;
            Box("systems-heading", 8, 2, 116, 14, 10);
            Box("systems-summary", 8, 15, 116, 12, 8);
            Box("primary", 8, 27, 116, 11, 8);
            Box("secondary", 8, 38, 94, 11, 7);
            Box("more", 103, 38, 23, 11, 6.5f);
            var layout = HudCanvasScaling.RadioLayout(safe);
            foreach (var tuner in GetComponentsInChildren<U2TunerPanelController>(true)) tuner.LayoutHud22(new HudRadioLayout(safe));
            // Fuel and energy controls sit in cells 1 and 2 of the radio layout. Each toggle is
            // anchored to its cell's bottom and is at least 64 pixels in each direction.
            Rect energyPlacement = layout.Cell(2), fuelPlacement = layout.Cell(1);
            float itemX = fuelPlacement.x;
            float itemWidth = Mathf.Max(64f, 82f * u);
            float itemHeight = Mathf.Max(64f, 49f * u);
                ApplyRect(root.Q("fuel-toggle"), new Rect(itemX, fuelPlacement.y + fuelPlacement.height - itemHeight,
                    itemWidth, itemHeight));
            ApplyRect(root.Q("energy-toggle"), new Rect(energyPlacement.x, energyPlacement.y + energyPlacement.height - itemHeight,
                Mathf.Max(64f, 82f * u), itemHeight));
            // Overlay the burn line at card top; do not reserve a vertical band
            // above either toggle or the 80u energy radio occupies the dock.
            ApplyRect(root.Q("fuel-rate"), new Rect(itemX - 12f * u, fuelPlacement.y - 14f * u,
                110f * u, 13f * u));
            root.Q("fuel-rate").style.fontSize = 6.3f * u;
            ApplyRect(energy, energyPlacement);
            energy.style.paddingLeft = energy.style.paddingRight = energy.style.paddingTop = energy.style.paddingBottom = 0f;
            // InsetBox subtracts 0.7 source units from x and y, so these children line up inside
            // the energy box's 0.7u border.
            InsetBox("energy-heading", 4, 3, 74, 13, 7.1f);
            InsetBox("battery-body", 9, 18.05f, 8, 14);
            InsetBox("energy-track", 28, 22, 48, 4);
            InsetBox("energy-label", 28, 31, 50, 15);
            // Power text is placed partly outside the energy box, above and to its left.
            InsetBox("power", -48, -16, 180, 14, 7.5f);
            FitEnergyQuantity();
        }
        /// <summary>
        /// Finds a font size that lets the energy quantity fit its content width. It keeps the
        /// nominal 9.2u when that fits, and otherwise narrows by bisection.
        /// </summary>
        void FitEnergyQuantity()
        {
            var label = root?.Q<Label>("energy-label");
            float Measure(float size)
            {
                label.style.fontSize = size;
                return label.MeasureTextSize(label.text, 0f, VisualElement.MeasureMode.Undefined,
                    0f, VisualElement.MeasureMode.Undefined).x;
            }
            // Returns without change while the label is detached, empty, or not yet laid out; the
            // negated comparison also catches a NaN width.
            if (label?.panel == null || string.IsNullOrEmpty(label.text)) return;
            float available = Mathf.Floor(label.contentRect.width);
            float nominal = 9.2f * drawerSourceScale;
            if (!(available > 0f)) return;
            // A repeat call with the same text, width and nominal size returns without measuring.
            if (fittedEnergyText == label.text && fittedEnergyWidth == available &&
                fittedEnergyNominal == nominal) return;
            // Keep the nominal size when the measured quantity fits.
            if (Measure(nominal) > available) {
                // Ten halvings between 0.1 and nominal, aiming 1 pixel under the width. low is the
                // largest tried size that fits. For example, nominal 18.4 ends within about 0.018
                // of the limit.
                float low = 0.1f, high = nominal, target = Mathf.Max(1f, available - 1f);
                for (int i = 0; i < 10; ++i) {
                    float middle = (low + high) * 0.5f;
                    if (Measure(middle) <= target) low = middle;
                    else high = middle;
                }
                // The loop leaves the last tried size on the label, so the best fitting size is
                // written back.
                label.style.fontSize = low;
            }
            fittedEnergyText = label.text; fittedEnergyWidth = available;
            fittedEnergyNominal = nominal;
        }
        static void ApplyRect(VisualElement v, Rect r) { v.style.left = r.x; v.style.top = r.y; v.style.width = r.width; v.style.height = r.height; }

        /// <summary>Async fire-and-apply power intent. No local predicted UI.</summary>
        async void Restart(string id)
        {
            if (network == null) return;
            binding.Update(network.F2Readout);
            if (binding.TryRestart(id, out int toggle)) await network.SendF2RestartIntent(toggle);
        }

        void FitDrawerHeader()
        {
            var title = root.Q("drawer-title-block");
            // Waits until the title block has a measured height.
            if (!(title.layout.height > 0f)) return;
            // The header is at least 64 and otherwise one pixel over the rounded-up title height.
            // For example, 70.3 gives 72.
            float height = Mathf.Max(64f, Mathf.Ceil(title.layout.height) + 1f);
            var head = root.Q("drawer-header");
            head.style.height = height;
            root.Q("drawer-filter").style.top = height;
            float bodyTop = height + (resourcesOpen ? 0f : 14f * drawerSourceScale);
            PlaceDrawerBody(bodyTop);
        }
        void PlaceDrawerBody(float top)
        {
            // Before the drawer has layout, falls back to its inline height from PlaceDrawer.
            float height = drawer.layout.height;
            if (!(height > 0f)) height = drawer.style.height.value.value;
            ScrollView scroll = root.Q<ScrollView>("drawer-body");
            scroll.style.top = top;
            scroll.style.height = StyleKeyword.Auto;
            // The scroll body ends drawerActiveHeight below the drawer top. For example, a
            // 360-high drawer with 332 active gets a bottom inset of 28; the Max keeps it from
            // going negative.
            scroll.style.bottom = Mathf.Max(0f, height - drawerActiveHeight);
        }
        /// <summary>
        /// Builds one card per fuel reserve and one for energy when the descriptor reports a
        /// positive charge capacity. It then removes cards whose ids are gone and writes the burn
        /// and endurance line.
        /// </summary>
        internal void RenderResourceDetails(F2.F2ShipReadoutModel model)
        {
            var list = root.Q("resource-list");
            var retained = new HashSet<string>();
            foreach (var f in model.FuelReserves)
                {
                    retained.Add(f.Id);
                    // Fuel capacity in kg is shown in tonnes. Known reserves at 10% or less use
                    // the warning colour; otherwise hydrogen is green and the rest amber. Unknown
                    // reserves show a dash and an empty gauge.
                    ResourceSection(f.Id, "FUEL · " + f.Name, f.Quantity,
                        f.Known ? F2.F2ShipReadoutModel.PositiveQuantity(
                            f.CapacityKg / 1000d, 0.1, "t") : "—",
                        f.Known ? f.Fraction : (double?)null,
                        f.Known && f.Fraction <= 0.1 ? palette.Warn :
                        f.Id == "hydrogen" ? palette.Green : palette.Amber, false,
                        model.State == F2.F2ReadoutState.Stale);
                }
            if (model.Descriptor?.ChargeCapacityJ > 0f)
            {
                retained.Add("energy");
                // Capacity in joules becomes MWh at 3.6e9 J or more, and kWh below that. For
                // example, 7.2e9 J is 2 MWh and 1.8e7 J is 5 kWh.
                double capacity = model.Descriptor.ChargeCapacityJ;
                ResourceSection("energy", "ENERGY", model.Readout != null ? model.EnergyText : "—",
                    F2.F2ShipReadoutModel.PositiveQuantity(
                        capacity / (capacity >= 3.6e9 ? 3.6e9 : 3.6e6), 0.1,
                        capacity >= 3.6e9 ? "MWh" : "kWh"),
                    model.Readout != null ? model.EnergyFraction : (double?)null,
                    model.Readout != null && model.EnergyLow ? palette.Warn : palette.Energy, true,
                    model.State == F2.F2ReadoutState.Stale);
            }
            // No bounded fixed list: removed resources leave, none are capped.
            foreach (var obsolete in resourceViews.Keys.Where(k => !retained.Contains(k)).ToArray())
            {
                resourceViews[obsolete].RemoveFromHierarchy();
                resourceViews.Remove(obsolete);
            }
            var detail = root.Q<Label>("resource-detail");
            // Burn and endurance are shown as dashes; only the unit hint differs when fuel
            // reserves exist.
            var endurance = model.FuelReserves.Length > 0
                ? "BURN — kg/s · ENDURANCE —" : "BURN — · ENDURANCE —";
            detail.text = (model.FuelReserves.Length == 0
                ? (model.ElectricPropulsion ? "ELECTRIC · NO PROPULSION TANK\n" : "FUEL —\n") : "")
                + endurance;
            detail.pickingMode = PickingMode.Ignore;
            detail.style.fontSize = 7f * drawerSourceScale;
            detail.style.paddingTop = detail.style.paddingBottom = 0f;
            detail.style.paddingLeft = detail.style.paddingRight = 2f * drawerSourceScale;
            detail.style.marginTop = detail.style.marginBottom = detail.style.marginLeft = detail.style.marginRight = 0f;
            // The burn/endurance line overlays the card top; keep it topmost so
            // no resource section can draw over (or intercept) this disclosure.
            detail.BringToFront();
            // The burn forecast belongs outside the scroller, above the first
            // resource card, so it never reserves a fixed band or scrolls away.
            root.Q<Label>("fuel-rate").text = endurance;
            // Shown only while the resource drawer is open and no power text is present, matching
            // SetDisclosureMode.
            root.Q("fuel-rate").style.display = FuelDisclosureVisible
                && string.IsNullOrEmpty(model.PowerText) ? DisplayStyle.Flex : DisplayStyle.None;
        }
        void ResourceSection(string id, string name, string quantity, string capacity,
            double? fraction, Color ink, bool battery, bool stale)
        {
            // The card is built once per id. A battery icon gets a body and cap; a fuel icon gets
            // body, window, hose and nozzle. The card is appended to the resource list in
            // first-seen order.
            if (!resourceViews.TryGetValue(id, out VisualElement section))
            {
                section = new VisualElement { name = "resource-" + id, pickingMode = PickingMode.Ignore };
                section.AddToClassList("resource-section");
                foreach (string childName in new[] { "name", "quantity", "capacity" })
                    section.Add(new Label { name = "resource-" + id + "-" + childName, pickingMode = PickingMode.Ignore });
                var newIcon = new VisualElement { name = "resource-" + id + "-icon", pickingMode = PickingMode.Ignore };
                section.Add(newIcon);
                foreach (string part in battery ? new[] { "body", "cap" } : new[] { "body", "window", "hose", "nozzle" })
                    newIcon.Add(new VisualElement { name = part, pickingMode = PickingMode.Ignore });
                // Each reserve remains its own quantity/gauge item.
                var gauge = new VisualElement { name = "resource-" + id + "-track", pickingMode = PickingMode.Ignore };
                gauge.AddToClassList("gauge");
                var fill = new VisualElement { name = "resource-" + id + "-fill", pickingMode = PickingMode.Ignore };
                fill.AddToClassList("fill");
                gauge.Add(fill);
                section.Add(gauge);
                root.Q("resource-list").Add(section);
                resourceViews.Add(id, section);
            }
            float u = drawerSourceScale;
            void Box(VisualElement v, float x, float y, float w, float h)
            {
                v.style.position = Position.Absolute;
                ApplyRect(v, new Rect(x * u, y * u, w * u, h * u));
            }
            // Each render re-applies u-scaled geometry, so cards follow scale changes without
            // being rebuilt.
            section.style.height = 54f * u;
            section.style.flexShrink = 0f;
            var n = section.Q<Label>("resource-" + id + "-name");
            n.text = name + (stale ? " · STALE" : "");
            n.style.fontSize = 7.1f * u; n.style.unityFontStyleAndWeight = FontStyle.Bold;
            n.style.color = (StyleColor)palette.Amber;
            Box(n, 4f, 3f, 120f, 13f);
            var q = section.Q<Label>("resource-" + id + "-quantity");
            q.text = quantity; q.style.fontSize = 9.2f * u; q.style.color = (StyleColor)ink;
            Box(q, 28f, 31f, 96f, 15f);
            var capacityLabel = section.Q<Label>("resource-" + id + "-capacity");
            capacityLabel.text = "CAPACITY " + capacity;
            capacityLabel.style.fontSize = 7f * u;
            Box(capacityLabel, 4f, 44f, 120f, 10f);
            var icon = section.Q("resource-" + id + "-icon");
            // Do not translate the whole icon by its local origin. Place every
            // child in icon-local visual coordinates; otherwise its left half
            // projects to negative X and CSP clipping hides the entire icon.
            Box(icon, 9f, 19f, 12f, 14f);
            Box(icon.Q("body"), 0f, 0f, 8f, 14f);
            icon.Q("body").style.backgroundColor = ink;
            // The battery cap sits 2 units above the body, at negative y inside the icon.
            if (battery) { Box(icon.Q("cap"), 2f, -2f, 4f, 2f); icon.Q("cap").style.backgroundColor = ink; }
            else
            {
                Box(icon.Q("window"), 1f, 1f, 6f, 4f); icon.Q("window").style.backgroundColor = palette.PanelBackground;
                Box(icon.Q("hose"), 10f, 3f, 1f, 10f); Box(icon.Q("nozzle"), 8f, 2f, 3f, 1f);
                icon.Q("hose").style.backgroundColor = icon.Q("nozzle").style.backgroundColor = ink;
            }
            var track = section.Q("resource-" + id + "-track"); Box(track, 28f, 22f, 96f, 4f);
            track.style.minHeight = track.style.maxHeight = 4f * u;
            track.style.marginTop = track.style.marginBottom = 0f;
            var f = section.Q("resource-" + id + "-fill");
            // Fill is clamped to 0 to 100 percent, and an unknown fraction draws empty. For
            // example, 1.3 gives 100% and -0.2 gives 0%.
            f.style.width = Length.Percent((float)(Math.Max(0, Math.Min(1, fraction ?? 0)) * 100));
            // The fill keeps its per-resource colour, while the warning ink is applied only to
            // quantity text and icon.
            f.style.backgroundColor = battery ? palette.Energy : (id == "hydrogen" ? palette.Green : palette.Amber);
        }
        void Render(F2.F2ShipReadoutModel model)
        {
            // While an open is pending, the summary asks the user to release the left control, in
            // amber. Otherwise READY is green, any row whose panel square is red shows in the
            // warning colour, and all else is amber.
            root.Q<Label>("systems-summary").text = pending ? "RELEASE LEFT CONTROL" : systems.Summary;
            root.Q<Label>("systems-summary").style.color = pending
                ? palette.Amber : (systems.Summary == "READY"
                    ? palette.Green : (systems.Rows.Any(row => row.Panel?.Square == Physical.F2PanelColor.Red)
                        ? palette.Warn : palette.Amber));
            root.Q<Label>("primary").text = systems.Primary;
            root.Q<Label>("secondary").text = systems.Secondary;
            root.Q<Label>("more").text = systems.MoreCount > 0 ? "+" + systems.MoreCount + " MORE" : "";
            foreach (string id in new[] { "primary", "secondary", "more" })
            {
                var label = root.Q<Label>(id);
                // Empty summary lines are removed from layout instead of leaving blank space.
                label.style.display = label.text.Length == 0 ? DisplayStyle.None : DisplayStyle.Flex;
            }
            root.Q<Label>("ship-name").text = ShipStatusPanel.ResolveShipDisplayName(network.LocalControlContext?.HullId).ToUpperInvariant();
            root.Q<Label>("drawer-ship").text = root.Q<Label>("ship-name").text;
            root.Q<Label>("drawer-state").text = systems.Summary;
            double? hullFraction = model.Readout != null
                ? network.F2HullFraction
                : null;
            // Hull percent is rounded up, so 0.873 shows 88%. Without a readout it shows a dash
            // and an empty fill.
            root.Q<Label>("hull-value").text = hullFraction.HasValue
                ? (Math.Ceiling(hullFraction.Value * 100)).ToString() + "%" : "—";
            root.Q("hull-fill").style.width = Length.Percent((float)((hullFraction ?? 0) * 100));
            // With no hull reading, NaN is passed so the aggregate can treat hull as unknown.
            int? integrity = F2.StationIntegrityAggregate.Compute(
                hullFraction.HasValue ? hullFraction.Value * 100d : double.NaN, 100d,
                model.ModulePanels);
            root.Q<Label>("integrity").text = "INTEGRITY " +
                (integrity.HasValue ? integrity.Value + "%" : "—");
            PlayerCargoHold cargo = network.PlayerSession?.CargoHold;
            Hud22CargoCell[] segments = model.Readout != null && cargo != null
                ? Hud22SystemsModel.CargoSegments(cargo.UsedScu, cargo.CapacityScu)
                : Array.Empty<Hud22CargoCell>();
            root.Q<Label>("cargo-value").text = segments.Length == 0 ? "—"
                : Hud22SystemsModel.Number(cargo.UsedScu) + " / " + Hud22SystemsModel.Number(cargo.CapacityScu) + " SCU";
            // Cargo cells are rebuilt on every render. borderSource is a quarter of the rail's
            // inline height, roughly u. Each cell's width is its capacity share of the rail width
            // minus 2·border gaps. For example, a 232 rail, border 2 and 3 segments leave 224, so
            // a 25 of 100 SCU segment is 56 wide.
            var cargoRail = root.Q("cargo"); cargoRail.Clear();
            float borderSource = cargoRail.style.height.value.value > 0f ? cargoRail.style.height.value.value / 4f : 1f;
            float usableSourceWidth = Mathf.Max(0f, cargoRail.style.width.value.value - 2f * borderSource * (segments.Length - 1));
            for (int i = 0; i < segments.Length; ++i)
            {
                var cell = new VisualElement { pickingMode = PickingMode.Ignore };
                cell.AddToClassList("cell");
                cell.style.width = usableSourceWidth * (float)(segments[i].CapacityScu / cargo.CapacityScu);
                cell.style.marginRight = i + 1 < segments.Length ? 2f * borderSource : 0f;
                cell.style.borderLeftWidth = cell.style.borderRightWidth =
                    cell.style.borderTopWidth = cell.style.borderBottomWidth = 0.5f * borderSource;
                var fill = new VisualElement { pickingMode = PickingMode.Ignore };
                fill.AddToClassList("fill");
                fill.style.width = Length.Percent((float)segments[i].FillFraction * 100f);
                cell.Add(fill);
                cargoRail.Add(cell);
            }
            var temp = model.Temperature;
            root.Q<Label>("drawer-temperature").text = "SHIP TEMP " + (temp?.Label ?? "— K") +
                " · " + systems.Rows.Count + " MODULES" + (model.State == F2.F2ReadoutState.Stale ? " · STALE" : "") +
                (string.IsNullOrEmpty(temp?.Warning) ? "" : "\n" + temp.Warning);
            root.Q<Label>("temperature-value").text = temp?.Label ?? "— K";
            root.Q<Label>("temperature-value").style.color = F2TemperatureGaugeView.NumericColor(temp);
            // A known temperature with no common work range takes priority. Otherwise a live
            // readout shows its warning or UNKNOWN, and a stale one shows STALE.
            root.Q<Label>("temperature-warning").text = temp?.CommonWorkRange == false && temp.Known ? "NO COMMON WORK RANGE" :
                (model.State != F2.F2ReadoutState.Stale ? temp?.Warning ?? "UNKNOWN" : "STALE");
            root.Q<Label>("temperature-warning").style.display = string.IsNullOrEmpty(temp?.Warning) && model.State != F2.F2ReadoutState.Stale
                ? DisplayStyle.None : DisplayStyle.Flex;
            // The bar is hidden but keeps its space whenever the warning caption shows, since both
            // share the same rows.
            root.Q("temperature").style.visibility = string.IsNullOrEmpty(temp?.Warning)
                && model.State != F2.F2ReadoutState.Stale ? Visibility.Visible : Visibility.Hidden;
            // Stale must not leave a red 100% fill behind a hidden caption.
            F2TemperatureGaugeView.Render(root.Q("temperature"), temp);
            RenderResourceDetails(model);
            // Text is set before fitting, so FitEnergyQuantity measures the new value.
            root.Q<Label>("energy-label").text = model.EnergyText;
            FitEnergyQuantity();
            root.Q<Label>("energy-heading").text = model.State == F2.F2ReadoutState.Stale ? "ENERGY · STALE" : "ENERGY";
            root.Q("energy-fill").style.width = Length.Percent((float)model.EnergyFraction * 100);
            var batteryInk = model.EnergyLow ? palette.Warn : palette.Energy;
            root.Q("battery-body").style.backgroundColor = batteryInk;
            root.Q("battery-cap").style.backgroundColor = batteryInk;
            root.Q<Label>("power").text = model.PowerText; root.Q<Label>("energy-label").style.color = palette.Energy;
            var list = root.Q("module-list");
            // Adds row controllers until there is one per systems row. Rows past the current count
            // stay pooled and hidden.
            while (rows.Count < systems.Rows.Count)
            {
                var row = new ModuleDiagnosticsController(moduleTemplate, Restart); rows.Add(row); list.Add(row.Root);
            }
            for (int i = 0; i < rows.Count; ++i)
            {
                rows[i].Root.style.display = i < systems.Rows.Count ? DisplayStyle.Flex : DisplayStyle.None;
                if (i < systems.Rows.Count)
                {
                    var row = systems.Rows[i];
                    // Panel state is taken from the binding only while a readout exists; otherwise
                    // the row keeps its previous Panel.
                    if (model.Readout != null) row.Panel = binding.Panel(i);
                    rows[i].Render(row, Time.unscaledTimeAsDouble, network.F2DisplayConfig.DiagnosticAlternationSeconds);
                }
            }
            // New rows and cards made this frame get their scaled sizes here.
            SizeDrawerActions();
        }
    }
}
