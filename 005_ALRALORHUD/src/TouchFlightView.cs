using TMPro;
using ALRALOR.Input;
using UnityEngine;
using UnityEngine.UI;

namespace ALRALOR.HUD
{
    /// <summary>
    /// The control scheme's painted surfaces. Geometry is assigned by the pure resolver; this class owns
    /// only UI creation, state transitions, and paint. It never reads the device and never invents a
    /// second input state: every place comes from TouchFlightCore, which the mode shares with the game.
    /// </summary>
    public sealed class TouchFlightView
    {
        private readonly RectTransform root;
        private readonly HudPalette palette;
        private readonly Sprite disc;
        private readonly Sprite ring;
        private readonly RectTransform moveZone;
        private readonly RectTransform yawZone;
        private readonly RectTransform moveBackground;
        private readonly RectTransform yawBackground;
        private readonly RectTransform moveHorizontal;
        private readonly RectTransform moveVertical;
        private readonly RectTransform yawHorizontal;
        private readonly RectTransform commandLine;
        private readonly TextMeshProUGUI yawAmount;
        private readonly TextMeshProUGUI inputLabel;
        private Sprite zoneSprite;
        private int zoneSpriteWidth;
        private readonly RectTransform stickBase;
        private readonly RectTransform stickKnob;
        private readonly RectTransform yawKnob;
        private readonly Sprite arcSector;
        private readonly Sprite arcRing;
        private readonly RectTransform moveGlyph;
        private readonly RectTransform moveGlyphCenter;
        private readonly RectTransform yawArc;
        private readonly RectTransform yawArcFill;
        private readonly RectTransform yawArcMark;
        private readonly TextMeshProUGUI moveLabel;
        private readonly TextMeshProUGUI yawLabel;
        internal const float ArcHalfAngleDeg = 60f;
        internal const float GlyphTopInset = 46f;
        private const float GlyphMargin = 16f;
        private const float LabelLeftInset = 14f;
        private const float LabelTopInset = 8f;
        /// The printed LOOK / TURN name is tall enough for its descenders: clipping the rect at this
        /// height shaved the bottom of the "L".
        private const float LabelHeight = 30f;
        private readonly BoxedKey brake;
        private readonly BoxedKey fa;
        private readonly BoxedKey action;
        private readonly BoxedKey swap;
        private readonly TextMeshProUGUI passport;
        private readonly TextMeshProUGUI message;
        private bool faExpected = true;

        public FaVisual ShownFa { get; private set; } = FaVisual.Pending;

        public TouchFlightView(Transform parent, HudPalette palette, int sortingOrder)
        {
            this.palette = palette;
            var canvasObject = new GameObject("TouchFlightCanvas", typeof(RectTransform));
            canvasObject.transform.SetParent(parent, false);
            Canvas = canvasObject.AddComponent<Canvas>();
            Canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            Canvas.sortingOrder = sortingOrder;
            var scaler = canvasObject.AddComponent<CanvasScaler>();
            HudCanvasScaling.Apply(scaler);
            root = (RectTransform)canvasObject.transform;
            disc = MakeSprite(false);
            ring = MakeSprite(true);
            arcSector = MakeArcSprite(ArcHalfAngleDeg);
            arcRing = MakeArcSprite(180f);
            moveBackground = Graphic("MoveBackground", null);
            yawBackground = Graphic("YawBackground", null);
            moveZone = Graphic("MoveZone", null);
            yawZone = Graphic("YawZone", null);
            moveGlyph = Graphic("MoveGlyph", ring);
            moveGlyphCenter = Graphic("MoveGlyphCenter", disc);
            yawArc = Graphic("YawArc", arcSector);
            yawArcFill = Graphic("YawArcFill", arcRing);
            var fill = yawArcFill.GetComponent<Image>();
            fill.type = Image.Type.Filled;
            fill.fillMethod = Image.FillMethod.Radial360;
            fill.fillOrigin = (int)Image.Origin360.Top;
            yawArcMark = Graphic("YawArcMark", null);
            moveLabel = Label("MoveLabel", TextAlignmentOptions.Left);
            yawLabel = Label("YawLabel", TextAlignmentOptions.Left);
            stickBase = Graphic("StickBase", ring);
            stickKnob = Graphic("StickKnob", disc);
            yawKnob = Graphic("YawKnob", disc);
            moveHorizontal = Graphic("MoveHorizontal", null);
            moveVertical = Graphic("MoveVertical", null);
            yawHorizontal = Graphic("YawHorizontal", null);
            commandLine = Graphic("ThrustCommand", null);
            yawAmount = Label("TurnAmount", TextAlignmentOptions.Left);
            inputLabel = Label("InputLabel", TextAlignmentOptions.Center);
            brake = new BoxedKey(this, "BRAKE");
            fa = new BoxedKey(this, "FA");
            action = new BoxedKey(this, "ACTION");
            swap = new BoxedKey(this, "SWAP");
            passport = Label("Passport", TextAlignmentOptions.Top);
            message = Label("Message", TextAlignmentOptions.Center);
            HideFlight();
        }

        public Canvas Canvas { get; }
        /// <summary>
        /// A zero or negative scale factor falls back to 1 so callers can divide by it.
        /// </summary>
        public float ScaleFactor => Canvas.scaleFactor > 0f ? Canvas.scaleFactor : 1f;

        public void HideFlight()
        {
            // Publishing the default rect clears any previously published painted control area
            // while the flight controls are hidden.
            ALRALOR.Input.TouchInputHub.PublishRightPaintedControlRect(default);
            // Hides only the direct children of the canvas; each key's border and label are
            // children of the key, so they follow it.
            foreach (Transform child in root)
            {
                // Passport and message are session chrome, not flight organs.
                if (child == passport.transform || child == message.transform)
                {
                    continue;
                }
                // Checking activeSelf first avoids a redundant SetActive on objects that are
                // already hidden.
                if (child.gameObject.activeSelf)
                {
                    child.gameObject.SetActive(false);
                }
            }
        }

        /// Paints the whole candidate while held. organsEnabled false keeps the resolved geometry (and
        /// so the exclusion map) but shows nothing, which is the held-resolve window's answer.
        public void Render(TouchFlightCore core, TouchLayoutData layout, bool organsEnabled,
            bool actionVisible, bool actionAvailable, string actionLabel, FaVisual faVisual,
            bool brakeNow = false)
        {
            // Once the control scheme is installed the frozen scheme is painted; otherwise the
            // resolved geometry below.
            if (core.ControlSchemeInstalled)
            {
                RenderCanonical(core, layout, organsEnabled, faVisual);
                // The brake warning is applied after RenderCanonical, because rendering the brake
                // key resets its border colour every frame.
                if (brakeNow)
                {
                    brake.Warn();
                }
                return;
            }
            var g = core.Geometry;
            float idle = layout.IdleAlpha;
            float active = layout.ActiveAlpha;
            Color amber = palette.Amber;
            // Zones are drawn only when they would actually show: a zero alpha or a zero line
            // width skips both the outline and the sprite rebuild.
            bool zonesVisible = organsEnabled && layout.ZoneAlpha > 0f && layout.ZoneLineWidth > 0f;
            if (zonesVisible)
            {
                EnsureZoneSprite(layout.ZoneLineWidth);
            }
            PlaceArea(moveZone, zonesVisible, g.Move, Tint(amber, layout.ZoneAlpha));
            PlaceArea(yawZone, zonesVisible, g.Yaw, Tint(amber, layout.ZoneAlpha));
            RenderGlyphs(core, layout, zonesVisible, g);
            bool moveActive = organsEnabled && core.MoveStick.Active;
            Place(stickBase, moveActive, core.MoveStick.Anchor,
                new Vector2(2f * core.MoveStick.Travel, 2f * core.MoveStick.Travel), Tint(amber, idle));
            Place(stickKnob, moveActive, core.MoveStick.Knob, Vector2.one * (2f * layout.KnobRadius),
                Tint(amber, active));
            bool yawActive = organsEnabled && core.YawStrip.Active;
            Place(yawKnob, yawActive, core.YawStrip.Knob, Vector2.one * (2f * layout.KnobRadius),
                Tint(amber, active));
            // The fill is driven only while the yaw strip is held; otherwise zero is passed, which
            // hides it.
            RenderYawArcFill(organsEnabled && yawActive ? core.Frame.YawFraction : 0f, g.Yaw, Tint(amber, active));
            brake.Render(organsEnabled, g.Brake, "BRAKE", core.Brake.Held, true, layout);
            ShownFa = faVisual;
            // Recorded so OrgansShown does not require an FA key in a layout that has none.
            faExpected = layout.HasFa;
            fa.Render(organsEnabled && layout.HasFa, g.Fa, "FA " + FaWord(faVisual), core.Fa.Held, true, layout,
                FaInk(faVisual, palette, Time.unscaledTime));
            swap.Render(organsEnabled && core.SwapRect.width > 0f, core.SwapRect,
                layout.MainStickSide == TouchSide.Right ? "SWAP TO LEFT" : "SWAP TO RIGHT",
                core.SwapHeld, true, layout);
            action.Render(actionVisible && layout.HasAction, g.Action, actionAvailable ? actionLabel : "ACTION",
                core.Action.Held, actionAvailable, layout);
        }

        /// Paints the whole frozen scheme: a panel and frame per side, headings beside each side, the
        /// inner lines and glyphs, the turn readout, the INPUT key label, and the BRAKE, FA and SWAP
        /// keys. Every coordinate scales with the presentation scale inside the presentation safe area.
        private void RenderCanonical(TouchFlightCore core, TouchLayoutData layout, bool enabled, FaVisual faVisual)
        {
            // With organs disabled the whole flight layer is hidden, leaving only the passport and
            // message.
            if (!enabled)
            {
                HideFlight();
                Rect leftRect = core.PaintedControlRect(TouchSide.Left);
                Rect rightRect = core.PaintedControlRect(TouchSide.Right);
                ALRALOR.Input.TouchInputHub.PublishRightPaintedControlRect(
                    rightRect.x > leftRect.x ? rightRect : leftRect);
                return;
            }
            float s = core.PresentationScale;
            Rect safe = core.PresentationSafe;
            bool mainRight = layout.MainStickSide == TouchSide.Right;
            Rect moveRect = core.PaintedControlRect(mainRight ? TouchSide.Right : TouchSide.Left);
            Rect yawRect = core.PaintedControlRect(mainRight ? TouchSide.Left : TouchSide.Right);
            // The outline is 0.7 of the presentation scale, rounded and never thinner than one
            // texel.
            EnsureZoneSprite(0.7f * s);
            Color panel = palette.PanelBackground;
            Place(moveBackground, true, moveRect.center, moveRect.size, panel);
            Place(yawBackground, true, yawRect.center, yawRect.size, panel);
            PlaceArea(moveZone, true, moveRect, palette.Amber);
            PlaceArea(yawZone, true, yawRect, palette.Amber);
            // The single circular motion glyph pair: circle at the resting point plus thruster
            // diameter, then the round knob travelling from it.
            Vector2 moveCenter = new Vector2(moveRect.center.x, safe.yMax - 266f * s);
            Vector2 yawCenter = new Vector2(yawRect.center.x, moveCenter.y);
            float travelR = 45f * s; // painted travel radius
            Place(moveGlyph, true, moveCenter, Vector2.one * travelR * 2f, palette.Amber);
            Place(moveGlyphCenter, true, moveCenter, Vector2.one * 4f * s, palette.Amber);
            Place(moveHorizontal, true, moveCenter, new Vector2(2f * 45f * s, 0.65f * s), palette.FrameThin);
            Place(moveVertical, true, moveCenter, new Vector2(0.65f * s, 2f * 45f * s), palette.FrameThin);
            Place(yawHorizontal, true, yawCenter, new Vector2(2f * 45f * s, 0.65f * s), palette.FrameThin);
            // Yaw: a stationary circle at the outside radius, the upward top marker, and the
            // command-driven fill.
            Place(yawArc, true, yawCenter, Vector2.one * 2f * 45f * s, new Color32(89, 97, 106, 255));
            Place(yawArcMark, true, yawCenter + Vector2.up * (45f + 0.5f) * s, new Vector2(1.5f, 9f) * s, palette.Amber);
            // The single signed fill command: amber from TOP going clockwise for RIGHT, anti-clockwise
            // for LEFT. Level flight leaves it empty.
            float yaw = core.Frame.YawFraction;
            // Only an exactly zero command hides the fill here.
            Place(yawArcFill, Mathf.Abs(yaw) > 0f, yawCenter, Vector2.one * 2f * 45f * s, palette.Amber);
            var fillImage = yawArcFill.GetComponent<Image>();
            fillImage.fillAmount = ArcFillAmount(yaw);
            fillImage.fillClockwise = yaw > 0f;
            // The stick knob is painted only while held, offset from the glyph centre by the clamped
            // command, with a straight command line from the centre to the knob.
            Vector2 moveCommand = core.MoveStick.Active
                ? Vector2.ClampMagnitude((core.MoveStick.Knob - core.MoveStick.Anchor) / core.MoveStick.Travel, 1f)
                : Vector2.zero;
            Vector2 moveOffset = moveCommand * travelR;
            Place(stickKnob, core.MoveStick.Active, moveCenter + moveOffset, Vector2.one * GlyphMargin * s, palette.Amber);
            // The command line is a bar centred halfway between the glyph centre and the knob,
            // with the offset length as its width, then rotated to the offset angle. A zero offset
            // would give an undefined angle, so the bar is hidden then.
            Place(commandLine, core.MoveStick.Active && moveOffset.sqrMagnitude > 0f, moveCenter + moveOffset / 2f,
                new Vector2(moveOffset.magnitude, 2f * s), palette.Amber);
            // The rotation is written even while the line is hidden; it only matters when it is
            // next shown.
            commandLine.localRotation = Quaternion.Euler(0, 0,
                Mathf.Atan2(moveOffset.y, moveOffset.x) * Mathf.Rad2Deg);
            // A held turn shows a solid knob; at rest it shows a small hollow ring, which is also
            // why the size switches from GlyphMargin to 6.
            yawKnob.GetComponent<Image>().sprite = core.YawStrip.Active ? disc : ring;
            Place(yawKnob, true, yawCenter + Vector2.right * (yaw * travelR),
                Vector2.one * (core.YawStrip.Active ? GlyphMargin : 6f) * s, palette.Amber);
            // The floating stick base has no place in the fixed scheme and is always hidden here.
            stickBase.gameObject.SetActive(false);
            // Passing false hides the action key, so the fixed scheme never shows it.
            action.Render(false, default, "", false, false, layout);
            // Headings, inset from the rectangle corners so they never cross the inner ring above or
            // the lines below.
            CanonicalLabel(moveLabel, "THRUST / STRAFE",
                new Vector2(moveRect.x + 8f * s, moveRect.yMax - 3f * s), new Vector2(116f * s, 16f * s),
                9f * s, palette.Amber);
            CanonicalLabel(yawLabel, "TURN",
                new Vector2(yawRect.x + 8f * s, yawRect.yMax - 3f * s), new Vector2(116f * s, 16f * s),
                9f * s, palette.Amber);
            CanonicalLabel(yawAmount,
                (yaw < 0f ? "L " : yaw > 0f ? "R " : "") + Mathf.RoundToInt(Mathf.Abs(yaw) * 100f) + "%",
                new Vector2(yawRect.x + 8f * s, yawRect.yMax - 17f * s),
                new Vector2(116f * s, 14f * s), 7.8f * s, palette.Amber);
            CanonicalLabel(inputLabel, "INPUT",
                new Vector2(yawRect.x, safe.yMax - 288f * s), new Vector2(132f * s, 14f * s),
                6.5f * s, palette.AmberDim);
            brake.Render(true, core.ButtonRect(TouchOwner.Brake, false), "BRAKE",
                core.Brake.Held, true, layout, null, 9f * s);
            fa.Render(layout.HasFa, core.ButtonRect(TouchOwner.Fa, false), "FA " + FaWord(faVisual),
                core.Fa.Held, true, layout, FaInk(faVisual, palette, Time.unscaledTime), 8f * s);
            swap.Render(true, core.ButtonRect(TouchOwner.Swap, false),
                mainRight ? "SWAP TO LEFT" : "SWAP TO RIGHT", core.SwapHeld, true, layout, null, 9f * s);
            ShownFa = faVisual;
            faExpected = layout.HasFa;
            // Published even before the rest of the flight chrome is latched: the first scheme frame
            // of a mode must be protected for the rest of its life, including the outer resolve
            // window in which every organ is still hidden.
            ALRALOR.Input.TouchInputHub.PublishRightPaintedControlRect(
                RectOf(moveZone.anchoredPosition.x > yawZone.anchoredPosition.x ? moveZone : yawZone));
        }

        private static void CanonicalLabel(TextMeshProUGUI label, string text, Vector2 topLeft,
            Vector2 size, float fontSize, Color color)
        {
            label.gameObject.SetActive(true);
            label.text = text;
            label.fontSize = fontSize;
            label.color = color;
            var rt = label.rectTransform;
            rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = topLeft;
            rt.sizeDelta = size;
        }

        /// Session chrome: empty hides it rather than painting a placeholder.
        public void SetPassport(string text)
        {
            // Empty or null text hides the passport; the text is still assigned so the field
            // tracks the latest value.
            passport.gameObject.SetActive(!string.IsNullOrEmpty(text));
            passport.text = text;
            passport.fontSize = 14f;
            var rt = passport.rectTransform;
            rt.anchorMax = rt.anchorMin = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = new Vector2(0f, -2f);
            rt.sizeDelta = new Vector2(900f, 24f);
        }

        public void SetMessage(string text)
        {
            // Like the passport, an empty or null message hides the label instead of painting a
            // blank box.
            message.gameObject.SetActive(!string.IsNullOrEmpty(text));
            message.text = text;
            message.fontSize = 22f;
            var rt = message.rectTransform;
            rt.anchorMax = rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = new Vector2(1200f, 120f);
        }

        /// True only when every always-present organ is painted; the FA box is optional. Lets the mode
        /// detect a resolver that produced no usable placements.
        public bool OrgansShown => Canvas.isActiveAndEnabled && brake.Shown && (!faExpected || fa.Shown);
        public bool ActionShown => Canvas.isActiveAndEnabled && action.Shown;

        public static string FaWord(FaVisual v)
        {
            switch (v)
            {
                case FaVisual.Err: return "ERR";
                case FaVisual.Off: return "OFF";
                case FaVisual.On: return "ON";
                // Any value other than Err, Off and On, including Pending, reads as WAIT.
                default: return "WAIT";
            }
        }

        /// <summary>
        /// Alpha is clamped to 0..1 because layout alphas can be scaled above 1, as in
        /// RenderGlyphs.
        /// </summary>
        private static Color Tint(Color c, float alpha) => new Color(c.r, c.g, c.b, Mathf.Clamp01(alpha));

        internal bool ZonesShown => moveZone.gameObject.activeSelf && yawZone.gameObject.activeSelf;
        // The painted yaw zone position and size.
        internal Rect YawZoneRect => new Rect(yawZone.anchoredPosition, yawZone.sizeDelta);

        // Thruster diameter glyph / yaw full arc / labels, for painted-geometry assertions.
        internal bool GlyphsShown => moveGlyph.gameObject.activeSelf && yawArc.gameObject.activeSelf
            && moveLabel.gameObject.activeSelf && yawLabel.gameObject.activeSelf;
        internal string MoveLabelText => moveLabel.text;
        internal string YawLabelText => yawLabel.text;
        internal bool MoveGlyphShown => moveGlyph.gameObject.activeSelf || moveGlyphCenter.gameObject.activeSelf;
        internal bool YawArcShown => yawArc.gameObject.activeSelf && yawArcMark.gameObject.activeSelf;
        internal bool LabelsShown => moveLabel.gameObject.activeSelf && yawLabel.gameObject.activeSelf;
        internal bool StickBaseShown => stickBase.gameObject.activeSelf;
        internal Rect MoveGlyphRect => RectOf(moveGlyph);
        internal Rect YawArcRect => RectOf(yawArc);
        internal Rect YawArcMarkRect => RectOf(yawArcMark);
        // The live filled sector: visible only when a command is engaged.
        internal Rect YawArcFillRect => RectOf(yawArcFill);
        internal Rect MoveLabelRect => RectOf(moveLabel.rectTransform);
        internal Rect YawLabelRect => RectOf(yawLabel.rectTransform);
        internal float MoveLabelFontSize => moveLabel.fontSize;
        internal TextAlignmentOptions MoveLabelAlignment => moveLabel.alignment;
        private static Rect RectOf(RectTransform rt)
        {
            // Converts pivot-relative placement back to the bottom-left rect, so centred graphics
            // and bottom-left areas compare in the same canvas units.
            return new Rect(rt.anchoredPosition - Vector2.Scale(rt.pivot, rt.sizeDelta), rt.sizeDelta);
        }

        /// The command magnitude the fill shows, as a fraction of the full arc; zero when level or
        /// absent.
        internal float YawArcFillFraction => !yawArcFill.gameObject.activeSelf
            ? 0f
            : yawArcFill.GetComponent<Image>().fillAmount * 360f / ArcHalfAngleDeg;

        /// +1 fills clockwise from 12 o'clock (RIGHT), -1 anti-clockwise (LEFT), 0 hidden.
        internal int YawArcFillSide => !yawArcFill.gameObject.activeSelf
            ? 0
            : yawArcFill.GetComponent<Image>().fillClockwise ? 1 : -1;

        /// Fill amount for a signed command: the magnitude over the full 60 degree arc.
        internal static float ArcFillAmount(float yaw) => Mathf.Clamp01(Mathf.Abs(yaw)) * ArcHalfAngleDeg / 360f;

        /// THRUST circle and its label in the move zone, the turn arc, its mark and label in the yaw zone.
        private void RenderGlyphs(TouchFlightCore core, TouchLayoutData layout, bool visible,
            TouchLayoutGeometry g)
        {
            // Glyphs are drawn at twice the zone alpha, capped at opaque, so they stay readable
            // over a faint zone frame.
            Color amber = Tint(palette.Amber, Mathf.Clamp01(layout.ZoneAlpha * 2f));
            Rect move = g.Move;
            // The glyph is the resting representation of the whole travel: a circle whose diameter is
            // the travel, hidden while the stick is being pulled.
            bool glyphShown = visible && !core.MoveStick.Active;
            // Zone-uniform glyph anchored under the label, as large as the zone allows.
            float glyphY = move.yMax - GlyphTopInset;
            // The glyph takes the smallest of the full stick travel, the height left under the
            // label, and the zone width minus margin; Max keeps a cramped zone at size zero
            // instead of a negative size.
            float glyphSize = Mathf.Max(0f, Mathf.Min(new[]
            {
                2f * layout.Move.travel,
                move.height - GlyphTopInset - GlyphMargin,
                move.width - GlyphMargin,
            }));
            // The glyph's top edge sits at glyphY, so its centre drops by half its size.
            var glyphCenter = new Vector2(move.center.x, glyphY - 0.5f * glyphSize);
            Place(moveGlyph, glyphShown, glyphCenter, Vector2.one * glyphSize, amber);
            Place(moveGlyphCenter, glyphShown, glyphCenter, Vector2.one * 10f, amber);
            PlaceLabel(moveLabel, visible, move, "THRUST / STRAFE", amber);

            // As in the reference prototype, the YAW readout sits in the upper horizontal half of its
            // zone, above the half circle and its centre tick.
            Rect yaw = g.Yaw;
            Vector2 arcOrigin = ArcCenter(yaw);
            Place(yawArc, visible, arcOrigin, Vector2.one * yaw.width, amber);
            Place(yawArcMark, visible, new Vector2(arcOrigin.x, yaw.yMax - GlyphTopInset),
                new Vector2(3f, 26f), amber);
            PlaceLabel(yawLabel, visible, yaw, "TURN", amber);
        }

        /// The prototype's yaw semicircle: its flat side just below the label, hanging from the zone's
        /// upper half. The filled arc and its mark share this centre.
        private static Vector2 ArcCenter(Rect zone) =>
            new Vector2(zone.center.x, zone.yMax - GlyphTopInset - 0.5f * zone.width);

        /// The filled arc segment, clockwise from the top for RIGHT and anti-clockwise for LEFT.
        private void RenderYawArcFill(float yaw, Rect zone, Color color)
        {
            // Tiny commands below 0.001 count as level so noise near the centre does not flash a
            // sliver of fill; the canonical path uses any non-zero value instead.
            bool filled = Mathf.Abs(yaw) > 0.001f;
            Place(yawArcFill, filled, ArcCenter(zone), Vector2.one * zone.width, color);
            if (!filled) return;
            var img = yawArcFill.GetComponent<Image>();
            img.fillAmount = ArcFillAmount(yaw);
            img.fillClockwise = yaw > 0f;
        }

        private void PlaceLabel(TextMeshProUGUI label, bool visible, Rect zone, string text, Color color)
        {
            // Visibility is toggled only on change, and a hidden label keeps its last layout and
            // text.
            if (label.gameObject.activeSelf != visible)
            {
                label.gameObject.SetActive(visible);
            }
            if (!visible)
            {
                return;
            }
            var rt = label.rectTransform;
            rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(zone.xMin + LabelLeftInset, zone.yMax - LabelTopInset);
            // Label width leaves the left inset on both sides and is never negative in a narrow
            // zone.
            rt.sizeDelta = new Vector2(Mathf.Max(0f, zone.width - 2f * LabelLeftInset), LabelHeight);
            label.fontSize = 18f;
            label.characterSpacing = 4f;
            label.color = color;
            label.text = text;
        }

        /// A ring spanning the given half-angle either side of the top: the full ring at 180, the yaw
        /// sector at 60.
        private static Sprite MakeArcSprite(float halfAngleDeg)
        {
            const int size = 256;
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            float radius = size / 2f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    var offset = new Vector2(x + 0.5f - radius, y + 0.5f - radius);
                    float distance = offset.magnitude;
                    // Coverage is the product of two one-pixel ramps: fading out past the outer
                    // radius and fading in 9 pixels inside it, giving an antialiased ring 9 texels
                    // thick on a 256 texel sprite.
                    float coverage = Mathf.Clamp01(radius - distance) * Mathf.Clamp01(distance - (radius - 9f));
                    // Angle is measured from straight up (Atan2 of x over y), so 0 is 12 o'clock
                    // and the sector spreads equally left and right of the top; the +0.5 gives a
                    // one-degree soft edge instead of a hard cut.
                    float angle = Mathf.Abs(Mathf.Atan2(offset.x, offset.y) * Mathf.Rad2Deg);
                    coverage *= Mathf.Clamp01(halfAngleDeg - angle + 0.5f);
                    texture.SetPixel(x, y, new Color(1f, 1f, 1f, coverage));
                }
            }
            texture.Apply();
            return Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f));
        }

        /// The FA readout's ink: the approved green for on, amber for off and waiting, warn red for the
        /// fail. The caution blink is a display shaping layer (FaIndicatorState.Pulsed), so the
        /// readout's meaning (the word) stays steady while only the attention pulses.
        internal static Color FaInk(FaVisual visual, HudPalette palette, float timeSeconds)
        {
            Color ink = FaIndicatorState.ResolveColor(visual, palette.Green, palette.Amber, palette.Warn);
            // Only the error state pulses; the other states keep a steady colour at any time.
            return visual == FaVisual.Err ? FaIndicatorState.Pulsed(ink, timeSeconds) : ink;
        }

        private void PlaceArea(RectTransform rt, bool visible, Rect area, Color color)
        {
            if (rt.gameObject.activeSelf != visible)
            {
                rt.gameObject.SetActive(visible);
            }
            if (!visible)
            {
                return;
            }
            rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.pivot = Vector2.zero;
            rt.anchoredPosition = area.min;
            rt.sizeDelta = area.size;
            var image = rt.GetComponent<Image>();
            image.sprite = zoneSprite;
            // Sliced with no centre fill, the image draws only the outline at the sprite's border
            // width.
            image.type = Image.Type.Sliced;
            image.fillCenter = false;
            image.color = color;
        }

        /// A sliced rectangle outline at the given line width.
        private void EnsureZoneSprite(float lineWidth)
        {
            // Widths round to whole texels and never drop below one; the sprite is only rebuilt
            // when the rounded width changes, so calling this every frame with the same width
            // costs nothing.
            int width = Mathf.Max(1, Mathf.RoundToInt(lineWidth));
            if (zoneSprite != null && zoneSpriteWidth == width)
            {
                return;
            }
            // Texture is the border on every side plus a 2 texel hollow centre, so a 2 pixel line
            // gives a 6x6 texture. The slicing border equals the line width, so the outline keeps
            // its thickness at any zone size.
            int size = 2 * width + 2;
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    bool on = x < width || y < width || x >= size - width
                        || (y >= size - width);
                    texture.SetPixel(x, y, new Color(1f, 1f, 1f, on ? 1f : 0f));
                }
            }
            texture.Apply();
            zoneSprite = Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f),
                100f, 0u, SpriteMeshType.FullRect, new Vector4(width, width, width, width));
            zoneSpriteWidth = width;
        }

        private static void Place(RectTransform rt, bool visible, Vector2 center, Vector2 size, Color color)
        {
            if (rt.gameObject.activeSelf != visible)
            {
                rt.gameObject.SetActive(visible);
            }
            if (!visible)
            {
                return;
            }
            rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = center;
            rt.sizeDelta = size;
            rt.GetComponent<Image>().color = color;
        }

        private RectTransform Graphic(string name, Sprite sprite)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(root, false);
            var image = go.GetComponent<Image>();
            image.sprite = sprite;
            // No raycast target, so the painted controls never block touches reaching the input
            // layer below.
            image.raycastTarget = false;
            return (RectTransform)go.transform;
        }

        private TextMeshProUGUI Label(string name, TextAlignmentOptions alignment)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(root, false);
            var label = go.AddComponent<TextMeshProUGUI>();
            label.alignment = alignment;
            // Mono everywhere the flight reads, so glyph width is uniform.
            label.font = HudTypography.LoadMono(null);
            label.raycastTarget = false;
            label.color = palette.AmberDim;
            label.enableWordWrapping = true;
            // Labels start hidden and appear only when a render pass places them.
            go.SetActive(false);
            return label;
        }

        private static Sprite MakeSprite(bool hollow)
        {
            const int size = 128;
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            float radius = size / 2f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float distance = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(radius, radius));
                    float coverage = Mathf.Clamp01(radius - distance);
                    if (hollow)
                    {
                        // The hollow variant keeps only a 6 texel band inside the edge, turning
                        // the disc into a ring.
                        coverage *= Mathf.Clamp01(distance - (radius - 6f));
                    }
                    texture.SetPixel(x, y, new Color(1f, 1f, 1f, coverage));
                }
            }
            texture.Apply();
            return Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f));
        }

        /// A boxed key: panel fill, hairline border and a centred bold mono label; the BRAKE box fills
        /// amber while held.
        private sealed class BoxedKey
        {
            private readonly TouchFlightView view;
            private readonly RectTransform rect;
            private readonly Image image;
            private readonly TextMeshProUGUI label;
            private readonly ObjectInteractionHudBorder border;
            private readonly bool isBrake;

            public BoxedKey(TouchFlightView view, string name)
            {
                this.view = view;
                rect = view.Graphic(name, null);
                image = rect.GetComponent<Image>();
                // Brake behaviour is keyed on the exact name "BRAKE", so renaming that key would
                // lose its pressed fill and amber border.
                isBrake = name == "BRAKE";
                // The hairline: a frame child around the panel fill, not a hand-drawn color pair.
                var borderObject = new GameObject("Border", typeof(RectTransform));
                borderObject.transform.SetParent(rect, false);
                var borderRect = (RectTransform)borderObject.transform;
                borderRect.anchorMin = Vector2.zero;
                borderRect.anchorMax = Vector2.one;
                // The border frame overhangs the key by its own 1.5 width on each side, so the
                // hairline sits outside the fill.
                borderRect.offsetMin = Vector2.one * -1.5f;
                borderRect.offsetMax = Vector2.one * 1.5f;
                border = borderObject.AddComponent<ObjectInteractionHudBorder>();
                border.Width = 1.5f;
                border.raycastTarget = false;
                var labelObject = new GameObject(name + "Label", typeof(RectTransform));
                labelObject.transform.SetParent(rect, false);
                label = labelObject.AddComponent<TextMeshProUGUI>();
                label.alignment = TextAlignmentOptions.Center;
                label.font = HudTypography.LoadMono(null);
                label.fontStyle = FontStyles.Bold;
                label.raycastTarget = false;
                var labelRect = label.rectTransform;
                labelRect.anchorMin = Vector2.zero;
                labelRect.anchorMax = Vector2.one;
                labelRect.offsetMin = labelRect.offsetMax = Vector2.zero;
            }

            /// Brake check: the hairline goes warn red.
            public void Warn()
            {
                border.color = view.palette.Warn;
            }

            /// <summary>
            /// A key counts as shown only if it is active in the hierarchy and has visible fill,
            /// visible text and non-empty text.
            /// </summary>
            public bool Shown => rect.gameObject.activeInHierarchy && image.color.a > 0.01f
                && label.color.a > 0.01f && !string.IsNullOrEmpty(label.text);

            public void Render(bool visible, Rect area, string text, bool pressed, bool available, TouchLayoutData layout,
                Color? inkOverride = null, float? fontSize = null)
            {
                if (rect.gameObject.activeSelf != visible)
                {
                    rect.gameObject.SetActive(visible);
                }
                if (!visible)
                {
                    return;
                }
                rect.anchorMin = rect.anchorMax = Vector2.zero;
                rect.pivot = Vector2.zero;
                rect.anchoredPosition = area.min;
                rect.sizeDelta = area.size;
                Color panel = view.palette.PanelBackground;
                image.color = isBrake && pressed
                    ? (Color)new Color32(243, 154, 52, 255)
                    : panel;
                // An ink override, used for FA, colours both the border and the label.
                border.color = inkOverride ?? (isBrake ? view.palette.Amber : view.palette.FrameThin);
                Color ink = available ? view.palette.Amber : view.palette.AmberDim;
                label.color = inkOverride ?? new Color(ink.r, ink.g, ink.b, available ? 1f : 0.5f);
                // A pressed brake key draws its label in the root background colour so it stays
                // readable on the amber fill; this overrides any ink override.
                if (isBrake && pressed)
                {
                    label.color = view.palette.RootBackground;
                }
                // A per-call font size, as used by the fixed scheme, takes precedence over the
                // layout's label size.
                label.fontSize = fontSize ?? layout.LabelFontSize;
                label.text = text;
            }
        }
    }
}
