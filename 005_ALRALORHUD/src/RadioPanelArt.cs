/*
 * Builds the radio panel's HUD icons as vector canvases from path strings and turns them into
 * Unity sprites, keeping one sprite per RadioArt value. Get checks a static cache and calls Paint
 * only on a miss. Paint picks the canvas constructor arguments for each art, then fills or strokes
 * the path constants in colours derived from the palette's amber. Faded supplies the translucent
 * variants by overwriting alpha. RadioPointerFeedback is a separate UI component that turns
 * pointer events into Hovered and Pressed flags and raises Changed only when either flag actually
 * changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ALRALOR.HUD
{
    internal static class RadioPanelArt
    {
        /// <summary>
        /// Path strings in vector path-command syntax, each used by one or more cases in Paint;
        /// Radio is drawn by both the Radio and the NoSignal icons.
        /// </summary>
        private const string Radio = "M6.2 6.2a5.4 5.4 0 0 0 0 7.6M13.8 6.2a5.4 5.4 0 0 1 0 7.6M3.4 3.4a9.3 9.3 0 0 0 0 13.2M16.6 3.4a9.3 9.3 0 0 1 0 13.2";
        private const string RadioCenter = "M8 10a2 2 0 1 0 4 0a2 2 0 1 0-4 0z";
        private const string StationRing = "M1.8 10a8.2 8.2 0 1 0 16.4 0a8.2 8.2 0 1 0-16.4 0z";
        private const string StationHub = "M7 10a3 3 0 1 0 6 0a3 3 0 1 0-6 0z";
        private const string StationSpokes = "M7.9 7.9L4.2 4.2M12.1 7.9L15.8 4.2M12.1 12.1L15.8 15.8M7.9 12.1L4.2 15.8";
        private const string ShipHull = "M7.5 1H12.5V5H16V15H14.5V19H12V15H8V19H5.5V15H4V5H7.5z";
        private const string ShipHold = "M4 10H16";
        private const string AntennaCenter = "M8.4 10a1.6 1.6 0 1 0 3.2 0a1.6 1.6 0 1 0-3.2 0z";
        private const string Heart = "M12 20s-8-5.2-8-11a4.5 4.5 0 0 1 8-2.8A4.5 4.5 0 0 1 20 9c0 5.8-8 11-8 11z";
        private const string SpeakerBody = "M2 7h3l4-3v10l-4-3H2z";
        private const string HeadsetBand = "M3.5 11V9a5.5 5.5 0 0 1 11 0v2";
        private const string HeadsetLeft = "M3 10h1.6a1 1 0 0 1 1 1v3.5a1 1 0 0 1-1 1H3a1 1 0 0 1-1-1v-3.5a1 1 0 0 1 1-1z";
        private const string HeadsetRight = "M13.4 10h1.6a1 1 0 0 1 1 1v3.5a1 1 0 0 1-1 1h-1.6a1 1 0 0 1-1-1v-3.5a1 1 0 0 1 1-1z";
        private const string NotePath = "M17 8l22-5v26a6 6 0 1 1-4-5.6V11.5L21 14.6V34a6 6 0 1 1-4-5.6z";
        /// <summary>
        /// A polyline with one point per integer x, ending at x 356, which matches the 356f width
        /// passed to the Wave canvas so the line spans it end to end.
        /// </summary>
        private const string WaveLine = "M0 13.00L1 9.92L2 8.71L3 10.36L4 13.97L5 17.20L6 17.78L7 15.12L8 10.81L9 7.69L10 8.00L11 11.76L12 16.61L13 19.30L14 17.84L15 13.00L16 7.88L17 5.96L18 8.73L19 14.55L20 19.60L21 20.41L22 16.24L23 9.69L24 5.10L25 5.66L26 11.20L27 18.17L28 21.90L29 19.76L30 13.00L31 6.03L32 3.53L33 7.33L34 15.03L35 21.57L36 22.52L37 17.12L38 8.84L39 3.18L40 3.98L41 10.82L42 19.22L43 23.59L44 20.96L45 13.00L46 4.96L47 2.19L48 6.59L49 15.27L50 22.50L51 23.45L52 17.47L53 8.53L54 2.54L55 3.49L56 10.72L57 19.43L58 23.86L59 21.08L60 13.00L61 4.99L62 2.34L63 6.74L64 15.20L65 22.10L66 22.91L67 17.20L68 8.84L69 3.36L70 4.32L71 10.94L72 18.76L73 22.61L74 20.09L75 13.00L76 6.12L77 3.93L78 7.73L79 14.83L80 20.50L81 21.08L82 16.39L83 9.68L84 5.40L85 6.23L86 11.41L87 17.39L88 20.24L89 18.28L90 13.00L91 8.00L92 6.49L93 9.26L94 14.28L95 18.18L96 18.51L97 15.28L98 10.79L99 8.02L100 8.62L101 11.99L102 15.76L103 17.49L104 16.22L105 13.00L106 10.03L107 9.19L108 10.84L109 13.73L110 15.91L111 16.06L112 14.25L113 11.81L114 10.33L115 10.68L116 12.47L117 14.45L118 15.35L119 14.68L120 13.00L121 11.43L122 10.96L123 11.82L124 13.41L125 14.73L126 14.93L127 13.85L128 12.13L129 10.89L130 11.00L131 12.50L132 14.47L133 15.61L134 15.04L135 13.00L136 10.77L137 9.88L138 11.07L139 13.71L140 16.11L141 16.56L142 14.59L143 11.34L144 8.96L145 9.17L146 12.04L147 15.81L148 17.93L149 16.82L150 13.00L151 8.91L152 7.34L153 9.54L154 14.26L155 18.42L156 19.13L157 15.70L158 10.23L159 6.34L160 6.78L161 11.47L162 17.44L163 20.68L164 18.87L165 13.00L166 6.88L167 4.64L168 7.96L169 14.82L170 20.70L171 21.59L172 16.74L173 9.21L174 4.00L175 4.69L176 10.98L177 18.79L178 22.91L179 20.49L180 13.00L181 5.36L182 2.68L183 6.85L184 15.19L185 22.20L186 23.17L187 17.37L188 8.61L189 2.68L190 3.56L191 10.73L192 19.44L193 23.92L194 21.17L195 13.00L196 4.83L197 2.07L198 6.55L199 15.28L200 22.46L201 23.36L202 17.41L203 8.61L204 2.78L205 3.75L206 10.79L207 19.20L208 23.40L209 20.71L210 13.00L211 5.44L212 2.99L213 7.15L214 15.05L215 21.42L216 22.12L217 16.85L218 9.21L219 4.27L220 5.18L221 11.15L222 18.13L223 21.51L224 19.24L225 13.00L226 7.01L227 5.15L228 8.47L229 14.57L230 19.37L231 19.82L232 15.84L233 10.23L234 6.71L235 7.43L236 11.70L237 16.56L238 18.84L239 17.22L240 13.00L241 9.05L242 7.90L243 10.09L244 13.99L245 16.97L246 17.19L247 14.72L248 11.35L249 9.29L250 9.77L251 12.26L252 15.01L253 16.26L254 15.33L255 13.00L256 10.88L257 10.28L258 11.46L259 13.52L260 15.08L261 15.19L262 13.90L263 12.13L264 11.02L265 11.25L266 12.59L267 14.17L268 15.00L269 14.53L270 13.00L271 11.37L272 10.74L273 11.61L274 13.51L275 15.23L276 15.56L277 14.14L278 11.80L279 10.07L280 10.21L281 12.30L282 15.07L283 16.66L284 15.86L285 13.00L286 9.90L287 8.67L288 10.34L289 13.98L290 17.23L291 17.82L292 15.13L293 10.79L294 7.66L295 7.97L296 11.75L297 16.63L298 19.33L299 17.87L300 13.00L301 7.85L302 5.93L303 8.71L304 14.55L305 19.63L306 20.45L307 16.26L308 9.68L309 5.07L310 5.63L311 11.20L312 18.19L313 21.93L314 19.78L315 13.00L316 6.01L317 3.51L318 7.31L319 15.04L320 21.59L321 22.54L322 17.12L323 8.83L324 3.17L325 3.97L326 10.81L327 19.23L328 23.60L329 20.97L330 13.00L331 4.95L332 2.18L333 6.58L334 15.28L335 22.50L336 23.45L337 17.47L338 8.53L339 2.54L340 3.49L341 10.72L342 19.43L343 23.85L344 21.08L345 13.00L346 5.00L347 2.35L348 6.74L349 15.20L350 22.09L351 22.90L352 17.20L353 8.84L354 3.38L355 4.34L356 10.94";
        /// <summary>
        /// Keyed only by art, not by palette, so the palette passed on the first Get for an art
        /// fixes that sprite's colours for as long as the cached entry stays alive.
        /// </summary>
        private static readonly Dictionary<RadioArt, Sprite> Cache = new();

        /// <summary>
        /// Returns the cached sprite when it is still alive; otherwise it paints, converts, stores
        /// and returns a new one, overwriting any dead entry for the same art.
        /// </summary>
        public static Sprite Get(RadioArt art, HudPalette palette)
        {
            // The cached != null test uses Unity's overloaded equality, which reports a destroyed
            // Sprite as null, so a destroyed sprite is repainted instead of being handed out.
            if (Cache.TryGetValue(art, out Sprite cached) && cached != null) return cached;
            // The sprite name is "Radio " plus the enum name, e.g. "Radio Ship" for RadioArt.Ship.
            Sprite sprite = Paint(art, palette).ToSprite("Radio " + art);
            Cache[art] = sprite;
            return sprite;
        }

        /// <summary>
        /// Builds a fresh canvas on every call and never touches Cache, so callers can paint an
        /// icon without creating or caching a sprite.
        /// </summary>
        internal static HudVectorCanvas Paint(RadioArt art, HudPalette palette)
        {
            Color amber = palette.Amber;
            // soft keeps amber's RGB with alpha 0.85; muted uses 0.55 × 0.85 = 0.4675, so muted
            // icons read as a dimmer shade of soft ones.
            Color soft = Faded(amber, 0.85f);
            Color muted = Faded(amber, 0.55f * 0.85f);
            switch (art)
            {
                case RadioArt.Radio:
                {
                    HudVectorCanvas canvas = new(64, 64, 20f, 20f);
                    // The filled centre is added before the arcs are stroked at width 1.8.
                    canvas.Fill(RadioCenter, amber);
                    canvas.Stroke(Radio, 1.8f, amber);
                    return canvas;
                }
                case RadioArt.Station:
                {
                    HudVectorCanvas canvas = new(64, 64, 20f, 20f);
                    canvas.Stroke(StationRing, 1.8f, amber);
                    canvas.Stroke(StationHub, 1.6f, amber);
                    canvas.Stroke(StationSpokes, 1.5f, amber);
                    return canvas;
                }
                case RadioArt.Ship:
                {
                    HudVectorCanvas canvas = new(64, 64, 20f, 20f);
                    canvas.Stroke(ShipHull, 1.7f, amber);
                    canvas.Stroke(ShipHold, 1.5f, amber);
                    return canvas;
                }
                case RadioArt.ChevronLeft:
                case RadioArt.ChevronRight:
                {
                    HudVectorCanvas canvas = new(48, 48, 14f, 14f);
                    // Both chevrons share one canvas size and differ only in the path chosen here;
                    // they are drawn in white whatever the palette holds.
                    canvas.Stroke(art == RadioArt.ChevronLeft ? "M9 2L4 7l5 5" :
                        "M5 2l5 5-5 5", 2.4f, Color.white);
                    return canvas;
                }
                case RadioArt.HeartOutline:
                case RadioArt.HeartPressed:
                case RadioArt.HeartFilled:
                {
                    // Outline adds no fill; Pressed adds a fill at alpha 0.35; Filled adds a full
                    // amber fill. All three then get the same 2.2-wide amber outline.
                    HudVectorCanvas canvas = new(96, 88, 24f, 22f);
                    if (art == RadioArt.HeartFilled) canvas.Fill(Heart, amber);
                    if (art == RadioArt.HeartPressed) canvas.Fill(Heart, Faded(amber, 0.35f));
                    canvas.Stroke(Heart, 2.2f, amber);
                    return canvas;
                }
                case RadioArt.Speaker:
                {
                    HudVectorCanvas canvas = new(64, 64, 18f, 18f);
                    canvas.Fill(SpeakerBody, soft);
                    canvas.Stroke("M12 6a4 4 0 0 1 0 6", 1.6f, soft);
                    return canvas;
                }
                case RadioArt.SpeakerMuted:
                {
                    HudVectorCanvas canvas = new(64, 64, 18f, 18f);
                    canvas.Fill(SpeakerBody, muted);
                    // The muted speaker keeps the body in muted amber and replaces the sound arc
                    // with a cross stroked in full amber.
                    canvas.Stroke("M11.5 6.5l5 5M16.5 6.5l-5 5", 1.8f, amber);
                    return canvas;
                }
                case RadioArt.Headset:
                case RadioArt.HeadsetMuted:
                {
                    var canvas = new HudVectorCanvas(64, 64, 18f, 18f);
                    // Both headset variants share the band and ear-cup geometry; only the colour
                    // differs, and the muted one also gets a diagonal slash in full amber.
                    Color color = art == RadioArt.Headset ? soft : muted;
                    canvas.Stroke(HeadsetBand, 1.6f, color);
                    canvas.Fill(HeadsetLeft, color);
                    canvas.Fill(HeadsetRight, color);
                    if (art == RadioArt.HeadsetMuted)
                    {
                        canvas.Stroke("M2 2L16 16", 1.8f, amber);
                    }

                    return canvas;
                }
                case RadioArt.Note:
                {
                    HudVectorCanvas canvas = new(128, 128, 46f, 46f);
                    canvas.Fill(NotePath, Faded(amber, 0.32f));
                    return canvas;
                }
                case RadioArt.Silhouette:
                {
                    HudVectorCanvas canvas = new(128, 128, 54f, 54f);
                    Color color = Faded(amber, 0.30f);
                    canvas.Fill("M16 20a11 11 0 1 0 22 0a11 11 0 1 0-22 0z", color);
                    canvas.Fill("M6 54c0-12 9.5-20 21-20s21 8 21 20z", color);
                    return canvas;
                }
                case RadioArt.NoSignal:
                {
                    HudVectorCanvas canvas = new(128, 128, 20f, 20f);
                    // Reuses the Radio arcs at a thinner 1.4 stroke and alpha 0.40, with a
                    // full-amber slash across them.
                    Color color = Faded(amber, 0.40f);
                    canvas.Fill(AntennaCenter, color);
                    canvas.Stroke(Radio, 1.4f, color);
                    canvas.Stroke("M2.5 17.5l15-15", 1.6f, amber);
                    return canvas;
                }
                case RadioArt.Wave:
                {
                    HudVectorCanvas canvas = new(1024, 76, 356f, 26f);
                    // A one-unit-tall band across the full 356-unit width at y 13 to 14, at alpha
                    // 0.14, is filled first as a baseline behind the wave.
                    canvas.Fill("M0 13h356v1H0z", Faded(amber, 0.14f));
                    canvas.Stroke(WaveLine, 1.4f, amber);
                    return canvas;
                }
                default:
                    // An art value without a case throws here, so Get neither stores nor returns a
                    // sprite for it.
                    throw new ArgumentOutOfRangeException(nameof(art), art, "Unknown radio panel art");
            }
        }

        /// <summary>
        /// Color is a struct, so changing the parameter does not affect the caller's value. Alpha
        /// is replaced, not multiplied: a colour with a = 0.5 passed with 0.85 comes back with a =
        /// 0.85.
        /// </summary>
        internal static Color Faded(Color color, float alpha)
        {
            color.a = alpha;
            return color;
        }
    }

    /// <summary>
    /// Add this component to a UI element whose look depends on hover or press; subscribers to
    /// Changed read Hovered and Pressed themselves.
    /// </summary>
    [DisallowMultipleComponent]
    internal sealed class RadioPointerFeedback :
        MonoBehaviour, UnityEngine.EventSystems.IPointerEnterHandler,
        UnityEngine.EventSystems.IPointerExitHandler, UnityEngine.EventSystems.IPointerDownHandler,
        UnityEngine.EventSystems.IPointerUpHandler
    {
        /// <summary>
        /// Raised after both properties have been updated, and only when at least one of them
        /// changed.
        /// </summary>
        public event Action Changed;

        public bool Hovered { get; private set; }

        public bool Pressed { get; private set; }

        public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData eventData)
        {
            // Hover counts only in PC device mode with the cursor pointer active, so on touch,
            // entering the element leaves Hovered false. Pressed is carried over unchanged.
            Set(ALRALOR.Input.TouchInputHub.DeviceMode == ALRALOR.Input.InputDeviceMode.Pc && ALRALOR.Input.TouchInputHub.CursorPointerActive,
                Pressed);
        }

        /// <summary>
        /// Leaving clears both flags, so dragging off the element also drops the pressed look.
        /// </summary>
        public void OnPointerExit(UnityEngine.EventSystems.PointerEventData eventData) => Set(false, false);

        public void OnPointerDown(UnityEngine.EventSystems.PointerEventData eventData)
        {
            // A press is recorded only when TouchTapTarget.IsTap accepts the event; otherwise the
            // state stays as it was.
            if (TouchTapTarget.IsTap(eventData)) Set(Hovered, true);
        }

        /// <summary>
        /// Release clears Pressed but keeps the current hover.
        /// </summary>
        public void OnPointerUp(UnityEngine.EventSystems.PointerEventData eventData) => Set(Hovered, false);
        /// <summary>
        /// Disabling resets both flags, so a re-enabled element shows no stale hover or press;
        /// Changed fires only if a flag was set.
        /// </summary>
        private void OnDisable() => Clear();

        public void Clear() => Set(false, false);

        private void Set(bool hovered, bool pressed)
        {
            // Skipping identical states means that, for example, an exit after an earlier exit
            // raises no second Changed.
            if (Hovered == hovered && Pressed == pressed) return;
            Hovered = hovered;
            Pressed = pressed;
            Changed?.Invoke();
        }
    }
}
