/*
 * Draws an on-screen pin that points at the current navigation target. Each LateUpdate the view
 * resolves the target point from the network bootstrap and checks visibility with ShouldShow. It
 * then projects the target into canvas units and asks Place for either a tip lifted above the
 * on-screen target or an arrow clamped to the edge rect and aimed toward it. LabelCenter then
 * positions the distance label around the pin head, using the tip and angle from that placement.
 * The model is pure math over rects and vectors; the view builds its own overlay canvas, polls for
 * its sources and forwards taps to the card.
 */
using UnityEngine;

namespace ALRALOR.HUD
{
    /// <summary>Visibility and geometry rules for the navigation target pin.</summary>
    public static class NavTargetPinModel
    {
        /// <summary>
        /// The label is the point's own distance text, with no formatting added here.
        /// </summary>
        public static string LabelText(ALRALOR.Network.World.NavigationTargetPoint point) => point.DistanceText;

        /// <summary>
        /// Every condition must hold: a point exists, the ship is in flight and the flight HUD is
        /// shown. The card only suppresses the pin while it yields and its key equals the point
        /// key, compared ordinally. For example, cardVisible true with cardKey equal to point.Key
        /// hides the pin, while a null or different cardKey keeps it.
        /// </summary>
        public static bool ShouldShow(
            ALRALOR.Network.World.NavigationTargetPoint point,
            bool inFlight,
            bool flightHudShown,
            bool cardVisible,
            string cardKey)
        {
            return point.HasPoint && inFlight && flightHudShown &&
                (!cardVisible || !string.Equals(cardKey, point.Key, System.StringComparison.Ordinal));
        }

        /// <summary>
        /// Zero lift, so an on-screen tip sits exactly on the projected target.
        /// </summary>
        public static NavTargetPinPlacement Place(Vector3 viewport, Vector2 canvasSize, Rect edgeRect)
        {
            return Place(viewport, canvasSize, edgeRect, 0f);
        }

        public static NavTargetPinPlacement Place(Vector3 viewport, Vector2 canvasSize, Rect edgeRect, float liftAboveTarget)
        {
            // The negated comparisons also reject NaN sizes. The edge rect's position is not
            // checked for finiteness, only its width and height.
            if (!Finite(viewport.x) || !Finite(viewport.y) || !Finite(viewport.z) ||
                !(canvasSize.x > 0f) || !(canvasSize.y > 0f) || !(edgeRect.width > 0f) || !(edgeRect.height > 0f) ||
                !Finite(canvasSize.x) || !Finite(canvasSize.y))
            {
                return default;
            }
            // Viewport fractions become canvas units, for example (0.5, 0.25) on a 1920x1080
            // canvas gives (960, 270).
            Vector2 projected = new Vector2(viewport.x * canvasSize.x, viewport.y * canvasSize.y);
            // A depth of zero or less counts as behind the camera, because perspective projection
            // mirrors such points and their x and y cannot be used directly.
            bool behind = viewport.z <= 0f;
            if (!behind && edgeRect.Contains(projected))
            {
                // A NaN, infinite or negative lift becomes zero. The tip's y is capped at
                // edgeRect.yMax, so with y 1000, lift 60 and yMax 1040 the tip lands at 1040.
                // Angle 0 keeps the pin upright.
                float lift = Finite(liftAboveTarget) ? Mathf.Max(0f, liftAboveTarget) : 0f;
                return new NavTargetPinPlacement(
                    new Vector2(projected.x, Mathf.Min(projected.y + lift, edgeRect.yMax)), 0f, false);
            }
            Vector2 center = edgeRect.center;
            // For a point behind the camera the direction is reversed to undo the mirroring, so
            // the arrow still points to the side the target is really on.
            Vector2 direction = behind ? center - projected : projected - center;
            // A projection at the rect centre has no usable direction, so the arrow points down.
            // This also guarantees that tx and ty cannot both be infinite.
            if (direction.sqrMagnitude < 0.000001f) direction = Vector2.down;
            // Ray from the centre to the rect border: each axis gives the parameter at which the
            // ray meets the side it travels toward, and an axis with zero travel never hits.
            float tx = direction.x > 0f ? (edgeRect.xMax - center.x) / direction.x :
                direction.x < 0f ? (edgeRect.xMin - center.x) / direction.x : float.PositiveInfinity;
            float ty = direction.y > 0f ? (edgeRect.yMax - center.y) / direction.y :
                direction.y < 0f ? (edgeRect.yMin - center.y) / direction.y : float.PositiveInfinity;
            // The smaller parameter is the first side reached. For a rect 0..1000 by 0..500,
            // centre (500, 250) and direction (1000, 100): tx = 0.5 and ty = 2.5, so the tip is
            // (1000, 300).
            Vector2 tip = center + direction * Mathf.Min(tx, ty);
            // The 90 degrees turn the pin's local up axis, which runs from tip to head, to point
            // opposite the direction. For direction +x the angle is 90, local up becomes (-1, 0),
            // and the head sits inside the screen with the tip touching the right edge.
            float angle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg + 90f;
            return new NavTargetPinPlacement(tip, angle, true);
        }

        /// <summary>
        /// Finds a label centre that stays clear of the pin head and inside edgeRect. It is
        /// accurate only when the stem, radius and outline values match the ones Build used to draw
        /// the pin.
        /// </summary>
        public static Vector2 LabelCenter(
            NavTargetPinPlacement placement,
            Vector2 labelSize,
            Rect edgeRect,
            float stemLength,
            float headRadius,
            float outlineWidth,
            float gap)
        {
            Vector2 outward = (Vector2)(Quaternion.Euler(0f, 0f, placement.AngleDeg) * Vector3.up);
            // Head centre, matching the rings that Build centres at stem + rim along the pin's
            // local up axis.
            Vector2 head = placement.Tip + outward * (stemLength + headRadius);
            Vector2 half = new Vector2(Mathf.Max(0f, labelSize.x), Mathf.Max(0f, labelSize.y)) * 0.5f;
            // Minimum gap, measured along the candidate direction, between the head centre and the
            // near edge of the label box.
            float clearance = headRadius + outlineWidth + gap;

            // Lateral is outward turned 90 degrees counter-clockwise. It is flipped to face the
            // rect centre so that the first sideways try leans inward, not off screen.
            Vector2 lateral = new Vector2(-outward.y, outward.x);
            if (Vector2.Dot(lateral, edgeRect.center - head) < 0f) lateral = -lateral;

            // The candidates are tried in order: beyond the head, then sideways inward, then
            // sideways outward. The fallback puts the label beyond the head without clamping, so
            // it may leave the rect.
            if (TryCandidate(outward, out Vector2 center) ||
                TryCandidate(lateral, out center) ||
                TryCandidate(-lateral, out center))
                return center;
            return head + outward * (clearance + Extent(outward));

            // Half the label box's width along the direction. With half (40, 10) it gives 10 for
            // straight up and 40 for straight right.
            float Extent(Vector2 direction) => Mathf.Abs(direction.x) * half.x + Mathf.Abs(direction.y) * half.y;
            // The centre is placed just far enough out along the direction and then clamped into
            // the rect. It is accepted only if clamping did not push the box back inside the
            // clearance. Example: head y 1000, up, half y 10, clearance 20: raw y 1030 with yMax
            // 1035 clamps to 1025, and 25 - 10 = 15 < 20, so it is rejected. The 0.001 absorbs
            // float rounding.
            bool TryCandidate(Vector2 direction, out Vector2 result)
            {
                float distance = clearance + Extent(direction);
                Vector2 raw = head + direction * distance;
                result = new Vector2(ClampAxis(raw.x, edgeRect.xMin, edgeRect.xMax, half.x),
                    ClampAxis(raw.y, edgeRect.yMin, edgeRect.yMax, half.y));
                return Vector2.Dot(result - head, direction) - Extent(direction) >= clearance - 0.001f;
            }
        }

        /// <summary>
        /// Keeps the span [value - half, value + half] inside [min, max]. If the range is narrower
        /// than the box, the box is centred on the range instead; for example min 0, max 50 and
        /// half 30 give 25.
        /// </summary>
        private static float ClampAxis(float value, float min, float max, float half)
        {
            return max - min <= 2f * half ? (min + max) * 0.5f : Mathf.Clamp(value, min + half, max - half);
        }

        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }

    /// <summary>
    /// Owns the pin's overlay canvas and graphics. It feeds the model each frame and hides both the
    /// pin and the label whenever any check fails.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(20)]
    public sealed class NavTargetPinView : MonoBehaviour
    {
        /// <summary>
        /// The source lookup scans the scene, so it runs at most once per interval until both
        /// sources are found.
        /// </summary>
        private const double SearchIntervalSeconds = 0.5;
        /// <summary>
        /// Tap area sizes are in canvas units; 48 is the lower bound on each side.
        /// </summary>
        private const float TapAreaMin = 48f;
        private const float TapAreaPadding = 12f;

        [SerializeField] private NavTargetPinConfig config;
        [SerializeField] private HudPalette palette;

        /// <summary>
        /// The bootstrap and card are found lazily by FindSources and may stay null; every use
        /// checks for that.
        /// </summary>
        private ALRALOR.Network.NetworkBootstrap bootstrap;
        private ObjectInteractionHudController card;
        private RectTransform canvasRect;
        private RectTransform pin;
        private RectTransform labelRect;
        private TMPro.TextMeshProUGUI label;
        private HudWedgeGraphic stemGraphic;
        /// <summary>
        /// Set only when Awake created the asset at runtime, so OnDestroy never destroys a loaded
        /// or serialized asset.
        /// </summary>
        private bool ownsConfig;
        private bool ownsPalette;
        private double nextSearchAt;
        private TouchTapTarget pinTap;

        /// <summary>
        /// Runs after the first scene load and creates the pin only if none exists. Awake then
        /// keeps it across later scene loads.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void AutoSpawn()
        {
            var existing = FindFirstObjectByType<NavTargetPinView>();
            if (existing != null) return;
            new GameObject("NavTargetPin").AddComponent<NavTargetPinView>();
        }

        /// <summary>
        /// Config and palette each fall back from the serialized value, to a Resources asset, to a
        /// fresh default instance. Build must run before SetShown, which skips null nodes.
        /// </summary>
        private void Awake()
        {
            if (Application.isPlaying) DontDestroyOnLoad(gameObject);
            if (config == null)
                config = Resources.Load<NavTargetPinConfig>("NavTargetPinConfig");
            if (config == null)
            {
                config = ScriptableObject.CreateInstance<NavTargetPinConfig>();
                ownsConfig = true;
            }
            if (palette == null)
                palette = Resources.Load<HudPalette>("HudPalette");
            if (palette == null)
            {
                palette = ScriptableObject.CreateInstance<HudPalette>();
                ownsPalette = true;
            }
            Build(config, palette);
            SetShown(false);
        }

        private void OnDestroy()
        {
            if (ownsConfig && config != null) Destroy(config);
            if (ownsPalette && palette != null) Destroy(palette);
        }

        /// <summary>
        /// Returns early until Build has produced the nodes. Without local ship state the point is
        /// None, so ShouldShow hides the pin.
        /// </summary>
        private void LateUpdate()
        {
            if (pin == null || canvasRect == null || config == null) return;
            FindSources();
            var session = bootstrap != null ? bootstrap.PlayerSession : null;
            var point = bootstrap != null && bootstrap.HasLocalShipState
                ? ALRALOR.Network.World.NavigationTargetCalculator.Resolve(session, bootstrap.RenderStore,
                    bootstrap.LocalShipPlanePosition)
                : ALRALOR.Network.World.NavigationTargetPoint.None;
            // A session only counts as in flight after it has received at least one snapshot.
            bool inFlight = session is { HasReceivedSnapshot: true, LocationState: ALRALOR.Network.Session.LocationState.InFlight };
            bool flightHudShown = card != null && card.FlightPresentationAllowed;
            var state = card != null ? card.State : ObjectInteractionHudState.Hidden;
            var camera = UnityEngine.Camera.main;
            bool cardYields = card != null && card.NavigationPinYields;
            if (camera == null || !NavTargetPinModel.ShouldShow(point, inFlight, flightHudShown, cardYields, state.TargetKey))
            {
                SetShown(false);
                return;
            }
            // The projection works in screen pixels and Place scales the result by canvasSize, so
            // both sizes are needed.
            var canvasSize = canvasRect.rect.size;
            var planeCanvasSize = new Vector2(Screen.width, Screen.height);
            var projected = HudPointerLayout.ProjectWorldPointToHudViewport(
                camera,
                ALRALOR.Network.PlaneMapping.PlanePositionToWorld(point.Position, 0f),
                planeCanvasSize);
            // The margins depend on whether the device is in touch mode.
            var margins = config.EdgeRect(canvasSize, ALRALOR.Input.TouchInputHub.DeviceMode == ALRALOR.Input.InputDeviceMode.Touch);
            // Keep the wedge base fully visible on the player's actual screen: clamp the edge rect
            // to the camera's pixel rect converted into canvas units.
            var pixelRect = camera.pixelRect;
            // Pixel bounds scale into canvas units: a pixelRect.xMax of 960 on a 1920-pixel screen
            // with a 1600-wide canvas becomes 800.
            margins = Rect.MinMaxRect(
                Mathf.Max(margins.xMin, pixelRect.xMin / planeCanvasSize.x * canvasSize.x),
                Mathf.Max(margins.yMin, pixelRect.yMin / planeCanvasSize.y * canvasSize.y),
                Mathf.Min(margins.xMax, pixelRect.xMax / planeCanvasSize.x * canvasSize.x),
                Mathf.Min(margins.yMax, pixelRect.yMax / planeCanvasSize.y * canvasSize.y));
            var placement = NavTargetPinModel.Place(
                projected,
                canvasSize,
                margins,
                TargetLift(camera, point.Key, projected, canvasSize));
            if (!placement.Valid)
            {
                SetShown(false);
                return;
            }
            SetShown(true);
            ApplyPlacement(placement);
            string text = NavTargetPinModel.LabelText(point);
            // The label is measured again only when its text changes, so text layout is not
            // recomputed every frame.
            if (label.text != text)
            {
                label.text = text;
                labelRect.sizeDelta = MeasureLabel(text);
            }
            // Uses the size that was just measured. The margins are the same clamped rect that
            // Place used.
            labelRect.anchoredPosition = NavTargetPinModel.LabelCenter(
                placement,
                labelRect.sizeDelta,
                margins,
                config.StemLength,
                config.HeadRadius,
                config.OutlineWidth,
                config.LabelGap);
        }

        // Lifts the pin tip above the target: uses the card's world bounds projected into canvas
        // units and, when present, the contact frame's on-screen half height.
        private float TargetLift(UnityEngine.Camera camera, string key, Vector3 viewport, Vector2 canvasSize)
        {
            // Without bounds, PinLift gets hasBounds false and an empty rect.
            bool hasBounds = false;
            Rect projectedBounds = default;
            if (card != null && card.TryGetObjectWorldBounds(key, out var bounds))
            {
                // Each corner goes through the same screen-to-canvas projection as the pin target,
                // keeping z.
                hasBounds = HudPointerLayout.TryProjectBounds(bounds, corner =>
                {
                    var hudViewport = HudPointerLayout.ProjectWorldPointToHudViewport(
                        camera,
                        corner,
                        new Vector2(Screen.width, Screen.height));
                    return new Vector3(hudViewport.x * canvasSize.x, hudViewport.y * canvasSize.y, hudViewport.z);
                },
                out projectedBounds);
            }
            float state = HudPointerLayout.PinLift(
                viewport.y * canvasSize.y, hasBounds, projectedBounds,
                config.TipGapAboveTarget, config.SmallTargetHeight, config.SmallTargetLift);
            float frameHalfHeight = 0f;
            // The frame half height comes in screen pixels and is scaled to canvas units: 50
            // pixels on a 2160-pixel screen with a 1080-high canvas gives 25.
            bool hasFrame = card != null && camera.pixelHeight > 0 && card.TryGetContactFrameScreenHalfHeight(key, out frameHalfHeight);
            float frameHalf = hasFrame ? frameHalfHeight * canvasSize.y / Screen.height : 0f;
            return HudPointerLayout.PinLiftOverFrame(
                hasFrame,
                frameHalf,
                config.TipGapAboveTarget,
                state);
        }

        /// <summary>
        /// Looks up sources again because a tap can arrive before polling has found the card.
        /// Without a card the tap does nothing.
        /// </summary>
        private void OnPinTapped()
        {
            FindSources();
            if (card == null) return;
            ALRALOR.Input.TouchInputHub.RaiseJournalEvent("select:pin");
            card.SelectNavigationTarget();
        }

        /// <summary>
        /// The z rotation is the placement angle; the on-screen case passes 0, which leaves the pin
        /// upright.
        /// </summary>
        private void ApplyPlacement(NavTargetPinPlacement placement)
        {
            if (pin == null) return;
            pin.anchoredPosition = placement.Tip;
            pin.localEulerAngles = new Vector3(0f, 0f, placement.AngleDeg);
        }

        /// <summary>
        /// When TextMeshPro reports a zero, NaN or infinite size, the size is estimated from the
        /// font size. For example, 5 characters at size 20 give 60 by 28.
        /// </summary>
        private Vector2 MeasureLabel(string text)
        {
            var measured = label.GetPreferredValues(text);
            if (!(measured.x > 0f) || !(measured.y > 0f) || float.IsInfinity(measured.x) || float.IsInfinity(measured.y))
                measured = new Vector2(text.Length * config.LabelFontSize * 0.6f, config.LabelFontSize * 1.4f);
            return measured;
        }

        /// <summary>
        /// Stops searching once both sources exist. Unscaled time keeps polling running while the
        /// game is paused.
        /// </summary>
        private void FindSources()
        {
            if (bootstrap != null && card != null) return;
            double now = Time.unscaledTimeAsDouble;
            if (now < nextSearchAt) return;
            nextSearchAt = now + SearchIntervalSeconds;
            if (bootstrap == null) bootstrap = FindFirstObjectByType<ALRALOR.Network.NetworkBootstrap>();
            if (card == null) card = FindFirstObjectByType<ObjectInteractionHudController>();
        }

        /// <summary>
        /// SetActive is called only when the state actually changes.
        /// </summary>
        private void SetShown(bool shown)
        {
            if (pin != null && pin.gameObject.activeSelf != shown)
                pin.gameObject.SetActive(shown);
            if (labelRect != null && labelRect.gameObject.activeSelf != shown)
                labelRect.gameObject.SetActive(shown);
        }

        /// <summary>
        /// Children drawn later render on top, so the outlines are added before the amber stem and
        /// head. The outline ring is wider by one outline on each side.
        /// </summary>
        private void Build(NavTargetPinConfig numbers, HudPalette colors)
        {
            var canvasObject = new GameObject("NavTargetPinCanvas", typeof(RectTransform));
            canvasObject.transform.SetParent(transform, false);
            var canvas = canvasObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = numbers.SortingOrder;
            HudCanvasScaling.Apply(canvasObject.AddComponent<UnityEngine.UI.CanvasScaler>());
            canvasRect = (RectTransform)canvasObject.transform;

            pin = Node("Pin", canvasRect, Vector2.zero);
            float outline = numbers.OutlineWidth, rim = numbers.HeadRadius, stem = numbers.StemLength;
            var wedge = HudWedgeGeometry.Wedge(new Vector2(0f, stem), Vector2.zero, numbers.StemBaseWidth, numbers.StemTipWidth);
            HudWedgeGraphic.Create(pin, "StemOutline", Vector2.zero, colors.Outline, outline, new[] { wedge });
            Ring("HeadOutline", pin, rim + outline, numbers.HeadWidth + 2f * outline, stem + rim, colors.Outline);
            stemGraphic = HudWedgeGraphic.Create(pin, "Stem", Vector2.zero, colors.Amber, 0f, new[] { wedge });
            Ring("Head", pin, rim, numbers.HeadWidth, stem + rim, colors.Amber);
            // Gives the overlay canvas UI raycasting so the transparent tap area can receive hits.
            canvasObject.AddComponent<UnityEngine.UI.GraphicRaycaster>();

            // Mobile has no mouse pointer, so the pin accepts taps directly through an enlarged
            // transparent target that selects the navigation target on the card.
            var pinTapArea = Node("PinTapArea", pin, new Vector2(0.5f, 0.5f));
            // The height covers the stem, the full outlined head and the padding. With stem 40,
            // rim 12 and outline 2 it is 80, and the width becomes max(48, 40) = 48.
            float hitSize = Mathf.Max(TapAreaMin, stem + 2f * (rim + outline) + TapAreaPadding);
            pinTapArea.sizeDelta = new Vector2(Mathf.Max(TapAreaMin, 2f * (rim + outline) + TapAreaPadding), hitSize);
            // With a centred pivot, raising the area by half its height makes it start at the tip
            // and run along the stem. It is a child of the pin, so it rotates with it.
            pinTapArea.anchoredPosition = new Vector2(0f, hitSize * 0.5f);
            var invisibleTapSurface = pinTapArea.gameObject.AddComponent<UnityEngine.UI.Image>();
            // A fully transparent image still gives the raycaster a surface to hit.
            invisibleTapSurface.color = new Color(0f, 0f, 0f, 0f);
            pinTap = pinTapArea.gameObject.AddComponent<TouchTapTarget>();
            pinTap.Tapped += OnPinTapped;

            // The label is parented to the canvas, not the pin, so it never rotates.
            labelRect = Node("PinDistance", canvasRect, new Vector2(0.5f, 0.5f));
            labelRect.sizeDelta = Vector2.zero;
            label = labelRect.gameObject.AddComponent<TMPro.TextMeshProUGUI>();
            var font = HudTypography.LoadMono(this);
            if (font != null) label.font = font;
            label.fontSize = numbers.LabelFontSize;
            label.alignment = TMPro.TextAlignmentOptions.Center;
            label.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
            // The label never intercepts taps.
            label.raycastTarget = false;
            label.color = colors.Amber;
            label.outlineColor = colors.Outline;
            label.outlineWidth = 0.2f;
            label.text = string.Empty;
        }

        /// <summary>
        /// Bottom-left anchors make anchoredPosition equal canvas coordinates from the bottom-left,
        /// matching the viewport times canvasSize values that Place returns.
        /// </summary>
        private static RectTransform Node(string name, Transform parent, Vector2 pivot)
        {
            var rect = new GameObject(name, typeof(RectTransform)).transform as RectTransform;
            rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = Vector2.zero;
            rect.pivot = pivot;
            rect.sizeDelta = Vector2.zero;
            return rect;
        }

        /// <summary>
        /// The ring's rect is a square of side 2 x radius, centred centerY above the tip in pin
        /// space.
        /// </summary>
        private static void Ring(string name, RectTransform parent, float radius, float width, float centerY, Color color)
        {
            var ring = new GameObject(name, typeof(RectTransform)).AddComponent<ObjectInteractionHudBorder>();
            var rect = ring.rectTransform;
            rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = Vector2.zero;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = new Vector2(0f, centerY);
            rect.sizeDelta = new Vector2(2f * radius, 2f * radius);
            ring.Radius = radius;
            ring.Width = width;
            ring.color = color;
            ring.raycastTarget = false;
        }

        // Test-only hooks: EditMode cases drive the presentation pass and inject sources
        // without waiting for the source polling.
        internal void Internal_Awake() => Awake();
        internal void Internal_ApplyPlacementForTest(NavTargetPinPlacement placement) => ApplyPlacement(placement);
        internal RectTransform Internal_Pin => pin;
        internal HudWedgeGraphic Internal_Stem => stemGraphic;
        internal TouchTapTarget Internal_PinTap => pinTap;
        internal void Internal_SetCardForTests(ObjectInteractionHudController target) => card = target;
    }
}
