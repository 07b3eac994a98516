/*
 * Builds the tuner panel's visual tree once and maps touch areas onto it. InstallHud22 is guarded
 * by the hud22 flag. It seeds a blank display state, creates the touch targets, and builds the
 * header, picture, text column, body and volume strip in that order. It then lays everything out
 * against a provisional 1920×1080 rectangle, renders the blank state, and asks any channel for a
 * refresh. LayoutHud22 turns pixel hit rectangles into panel units and re-places the divider and
 * wave line so their thickness tracks one device pixel. The Internal_ members let other code in
 * the assembly reach the targets, feedback, karaoke state, rendering and speech timing.
 */
using ALRALOR.Input;
using ALRALOR.Tuner;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace ALRALOR.HUD
{
    public sealed partial class U2TunerPanelController
    {
        private Image headerGlyph;
        private Image previousFrame;
        private Image nextFrame;
        private Image previousChevron;
        private Image nextChevron;
        private Image picture;
        private Image likeIcon;
        private Image volumeIcon;
        private Image wave;
        private Image flatLine;
        private Image divider;
        private ObjectInteractionHudBorder previousBorder;
        private ObjectInteractionHudBorder nextBorder;
        private TMP_Text kindText;
        private TMP_Text allyText;
        private TMP_Text statusText;
        private TMP_Text tagText;
        private TMP_Text volumeValue;
        private GameObject tagFrame;
        private RectTransform bodyViewport;
        /// <summary>
        /// Ten volume bar images, indexed 0 to 9. RenderVolume lights index i when i is below the
        /// rounded volume level.
        /// </summary>
        private readonly Image[] segments = new Image[10];
        /// <summary>
        /// The last state passed to OnDisplayChanged. RenderInteractive reads its heart
        /// availability and like flag, so it can repaint on pointer changes without a new state.
        /// </summary>
        private TunerDisplayState shown;
        /// <summary>
        /// Holds the context, speech length and body text of the last body layout. Every real key
        /// contains newlines, so it can never match this initial value, and the first RenderBody
        /// always lays out.
        /// </summary>
        private string bodyKey = string.Empty;
        /// <summary>
        /// Panel units per device pixel, computed as 1/unit in LayoutHud22. It is the minimum
        /// thickness of the divider and the flat line.
        /// </summary>
        private float pixelUnit = 1f / 2f;
        /// <summary>
        /// Top of the wave band, computed by RenderBody and reused by PlaceWave whenever the layout
        /// changes without new content.
        /// </summary>
        private float waveTop;
        private bool karaoke;
        /// <summary>
        /// Index of the speech line currently scrolled to the top of the body viewport. It is reset
        /// to 0 on every new body.
        /// </summary>
        private int karaokeTop;
        private float speechElapsed;
        private float speechSeconds;

        /// <summary>
        /// Expose private parts to code elsewhere in the assembly. Internal_Render and
        /// Internal_AdvanceSpeech skip the channel subscription and the frame clock.
        /// </summary>
        internal TouchTapTarget Internal_PanelZone => panelZone;
        internal TouchTapTarget Internal_HeartTap => heartTap;
        internal TouchTapTarget Internal_PrevTap => prevTap;
        internal TouchTapTarget Internal_NextTap => nextTap;
        internal TouchTapTarget Internal_VolumeIconTap => volumeIconTap;
        internal TouchTapTarget Internal_SegmentTap(int index) => segmentTaps[index];
        internal RadioPointerFeedback Internal_PrevFeedback => prevFeedback;
        internal RadioPointerFeedback Internal_HeartFeedback => heartFeedback;
        internal bool Internal_Karaoke => karaoke;
        internal int Internal_KaraokeTop => karaokeTop;
        internal void Internal_Render(TunerDisplayState state) => OnDisplayChanged(state);
        internal void Internal_AdvanceSpeech(float seconds) => AdvanceSpeech(seconds);

        public void InstallHud22()
        {
            if (hud22) return;
            // The flag is set before anything else. LayoutHud22 calls InstallHud22 when hud22 is
            // false, so setting it first keeps the LayoutHud22 call below from recursing.
            hud22 = true;
            // A blank Music state gives every render path non-null strings. It also keeps the tag
            // hidden until real content arrives.
            shown = new TunerDisplayState(TunerChannelState.Radio, "", "", "", 0f, false, 0f, false, false, "",
                new TunerPanelContent(TunerPanelContext.Music, "", "", "", "", "", null, 0f, false, false));
            // Creates the targets before layout so LayoutHud22 has something to place. The call is
            // a no-op if Awake or OnEnable already created them.
            Internal_EnsureTouchTargets();
            BuildHeader();
            BuildPicture();
            BuildColumn();
            BuildBody();
            BuildVolume();
            // A provisional layout that holds until the real layout is passed in.
            LayoutHud22(new ALRALOR.Input.HudRadioLayout(new Rect(0, 0, 1920, 1080)));
            // Renders the blank state so every element has a defined look even with no channel
            // yet.
            OnDisplayChanged(shown);
            if (channel != null) channel.RequestDisplayRefresh();
        }

        private void BuildHeader()
        {
            // The header glyph's sprite is set later by RenderHeader according to the panel
            // context.
            headerGlyph = Art("RadioGlyph", 6.6489363f, 7.31383f, 6.6489363f, 6.6489363f);
            // Uses the inspector-assigned text if present; otherwise Label reuses or creates a
            // child with this name.
            if (primaryText == null) primaryText = Label("StationName");
            Style(primaryText, 7.31383f, true, Pal.Amber, TextAlignmentOptions.Left, false, TextOverflowModes.Overflow);
            // Style turns auto-sizing off, so auto-sizing must be re-enabled after the Style call.
            primaryText.enableAutoSizing = true;
            primaryText.fontSizeMax = 15.957447f;
            primaryText.fontSizeMin = 1f;
            // The tag box starts with zero width and a clear fill, so only its border shows.
            // RenderHeader sizes it to its text and right-aligns it.
            var tag = Art("RadioTag", 15.957447f, 5.319149f, 0f, 5.651596f);
            tag.color = Color.clear;
            tagFrame = tag.gameObject;
            Border(tag, 0.3324468f, 0.6648936f).color = RadioPanelArt.Faded(Pal.Amber, 0.6f);
            tagText = Label("RadioTagText", tag.transform);
            Style(tagText, 3.656915f, true, RadioPanelArt.Faded(Pal.Amber, 0.85f), TextAlignmentOptions.Center, false, TextOverflowModes.Overflow, 6f);
            Stretch(tagText.rectTransform);
            tagFrame.SetActive(false);

            (previousFrame, previousBorder) = Button("PreviousFrame", 102.06117f);
            (nextFrame, nextBorder) = Button("NextFrame", 114.69415f);
            // Offset that centres a 3.9893618-wide chevron in a 10.638298-wide button: (10.638298
            // − 3.9893618) / 2 = 3.3244681.
            var d = 3.3244681f;
            previousChevron = Art("PreviousChevron", 102.06117f + d, 5.319149f + d, 3.9893618f, 3.9893618f);
            nextChevron = Art("NextChevron", 114.69415f + d, 5.319149f + d, 3.9893618f, 3.9893618f);
            previousChevron.sprite = ArtSprite(RadioArt.ChevronLeft);
            nextChevron.sprite = ArtSprite(RadioArt.ChevronRight);
            // LayoutHud22 re-places the divider so it is never thinner than one device pixel.
            divider = Hud21PanelDetails.Solid(transform, "RadioDivider", 6.6489363f, 18.617022f, 118.68352f, 0.3324468f, Pal.FrameThin);
        }

        /// <summary>
        /// Creates a sliced panel-sprite button at a fixed top and size. It returns the border too,
        /// so PaintArrow can recolour the fill and the outline together.
        /// </summary>
        private (Image image, ObjectInteractionHudBorder border) Button(string name, float left)
        {
            var image = Art(name, left, 5.319149f, 10.638298f, 10.638298f);
            image.sprite = HudTypography.PanelSprite();
            image.type = Image.Type.Sliced;
            image.pixelsPerUnitMultiplier = 2f;
            return (image, Border(image, 0.7f, 0.99734044f));
        }

        private void BuildPicture()
        {
            // The frame and the picture share one rectangle. RenderPicture later shrinks and
            // centres the picture inside the frame when no picture is supplied.
            var frame = Art("PictureFrame", 6.6489363f, 21.609043f, 33.244682f, 33.244682f);
            frame.color = Pal.InteractionPanelBackground;
            Border(frame, 0.3324468f, 0f).color = RadioPanelArt.Faded(Pal.Amber, 0.45f);
            picture = Art("Picture", 6.6489363f, 21.609043f, 33.244682f, 33.244682f);
        }

        private void BuildColumn()
        {
            // Only styles are set here. RenderColumn decides visibility and stacks the rows
            // vertically per state.
            kindText = Label("KindLine");
            Style(kindText, 3.656915f, true, Pal.InteractionSecondary, TextAlignmentOptions.TopLeft, false, TextOverflowModes.Ellipsis, 8f);
            if (albumText == null) albumText = Label("AlbumLine");
            Style(albumText, 6.316489f, true, Pal.Text, TextAlignmentOptions.TopLeft, true, TextOverflowModes.Ellipsis);
            // The album line may wrap to two rows, so its line height is fixed relative to the
            // font size.
            SetLineRatio(albumText, 5f / 4f);
            allyText = Label("AllyMark");
            Style(allyText, 3.656915f, true, Pal.Green, TextAlignmentOptions.TopLeft, false, TextOverflowModes.Ellipsis, 6f);
            allyText.text = "● ALLY";
            statusText = Label("StatusLine");
            Style(statusText, 4.321809f, false, Pal.InteractionSecondary, TextAlignmentOptions.TopLeft, false, TextOverflowModes.Ellipsis);
        }

        private void BuildBody()
        {
            likeIcon = Art("LikeIcon", 6.6489363f, 58.51064f, 7.31383f, 6.6489363f);
            // A RectMask2D clips the body text to this viewport. Karaoke scrolling relies on that
            // clip to hide lines outside the visible rows.
            var viewport = new GameObject("BodyViewport", typeof(RectTransform), typeof(RectMask2D));
            viewport.transform.SetParent(transform, false);
            bodyViewport = (RectTransform)viewport.transform;
            if (secondaryText == null) secondaryText = Label("TrackLine");
            // The body text is moved under the viewport so it is clipped, and so its position is
            // relative to the viewport.
            secondaryText.transform.SetParent(bodyViewport, false);
            // The wave and flat line start at y 0; PlaceWave moves them to waveTop once the body
            // height is known.
            wave = Art("RadioWave", 6.6489363f, 0f, 118.68352f, 8.643618f);
            wave.sprite = ArtSprite(RadioArt.Wave);
            flatLine = Hud21PanelDetails.Solid(transform, "RadioFlatLine", 6.6489363f, 0f, 118.68352f, 0.3324468f, RadioPanelArt.Faded(Pal.Amber, 0.35f));
        }

        private void BuildVolume()
        {
            volumeIcon = Art("Speaker", 6.6489363f, 90.42554f, 5.319149f, 5.319149f);
            // Segment x positions come from HudRadioPanelGrid.SegmentLeft, so the drawn segments
            // follow the same grid source as the segment hit rectangles.
            for (var i = 0; i < 10; i++)
                segments[i] = Hud21PanelDetails.Solid(transform, "VolumeSegment" + i, ALRALOR.Input.HudRadioPanelGrid.SegmentLeft(i), 91.75532f,
                    8.577127f, 2.6595745f, Pal.Amber);
            volumeValue = Label("VolumeValue");
            Style(volumeValue, 3.9893618f, false, RadioPanelArt.Faded(Pal.Amber, 0.85f), TextAlignmentOptions.Right, false, TextOverflowModes.Overflow);
            // Right-aligned with overflow, so text such as "100%" or "OFF" grows leftwards from
            // the panel edge.
            Place(volumeValue, 114.02926f, 90.42554f, 11.303192f, 5.319149f);
        }

        public void LayoutHud22(ALRALOR.Input.HudRadioLayout layout)
        {
            // LayoutHud22 can be called before install; it installs first so the elements exist.
            if (!hud22) InstallHud22();
            var unit = layout.Unit;
            // Hits must hold at least 14 rectangles: 0 previous, 1 next, 2 heart, 3 volume icon,
            // and 4 to 13 the ten volume segments.
            Hit(heartTap, layout.Hits[2], unit);
            Hit(prevTap, layout.Hits[0], unit);
            Hit(nextTap, layout.Hits[1], unit);
            Hit(volumeIconTap, layout.Hits[3], unit);
            for (var i = 0; i < 10; i++)
                Hit(segmentTaps[i], layout.Hits[4 + i], unit);
            // The 0.001 floor prevents division by zero. For example, unit 2 gives pixelUnit 0.5,
            // so the divider becomes max(0.3324468, 0.5) = 0.5 thick.
            pixelUnit = 1f / Mathf.Max(0.001f, unit);
            if (divider != null)
                Place(divider, 6.6489363f, 18.617022f, 118.68352f, Mathf.Max(0.3324468f, pixelUnit));
            PlaceWave();
            // Borders are marked dirty so they rebuild their geometry at the new scale.
            foreach (var border in GetComponentsInChildren<ObjectInteractionHudBorder>(true))
                border.SetVerticesDirty();
        }

        /// <summary>
        /// Converts a pixel rectangle to panel units by dividing every field by unit. For example,
        /// unit 4 and (400, 40, 80, 80) give (100, 10, 20, 20). Null targets are skipped.
        /// </summary>
        private static void Hit(TouchTapTarget target, Rect pixels, float unit)
        {
            if (target != null) Place(target, pixels.x / unit, pixels.y / unit, pixels.width / unit, pixels.height / unit);
        }
    }
}
