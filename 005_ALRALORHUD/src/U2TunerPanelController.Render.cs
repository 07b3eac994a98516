/*
 * Renders the current display state onto the panel built by InstallHud22. OnDisplayChanged is the
 * entry point. It stores the state, then fills the header, picture, text column, body and volume
 * strip, and enables or disables the station arrows and the heart. RenderInteractive repaints only
 * the pointer-dependent parts from the stored state. The body is laid out as a track, a notice or
 * speech. Speech lets RadioSubtitleFit pick a font size and possibly karaoke mode, in which
 * AdvanceSpeech and ApplyKaraoke scroll and fade lines over time. The closing helpers create,
 * style and place elements; font sizes and border widths are in panel units multiplied by U.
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
        /// <summary>
        /// Set by InstallHud22. Rendering is skipped until then because the elements do not exist.
        /// </summary>
        private bool hud22;

        private void OnDisplayChanged(TunerDisplayState state)
        {
            if (!hud22) return;
            shown = state;
            var content = state.Panel;
            RenderHeader(content);
            RenderPicture(content);
            RenderColumn(content);
            RenderBody(content);
            RenderVolume(state);
            // Station arrows are hidden and untappable for comms content.
            SetStationArrows(!content.IsComms);
            if (heartTap != null) heartTap.enabled = content.HeartAvailable;
            RenderInteractive();
        }

        private void RenderHeader(TunerPanelContent content)
        {
            // The tag's width is its measured text width divided by U, plus 3.3244681 padding,
            // with its right edge fixed at 125.33245. For example, a measured width of 20 units
            // gives a tag starting at 102.0079819, and the station name ends at 99.3484074.
            // Without a tag, the name ends at 99.401596.
            if (primaryText == null || tagFrame == null || tagText == null || headerGlyph == null) return;
            headerGlyph.sprite = ArtSprite(content.Context == TunerPanelContext.Dispatcher ? RadioArt.Station :
                content.Context == TunerPanelContext.Pilot ? RadioArt.Ship : RadioArt.Radio);
            primaryText.text = content.ChannelLine;
            primaryText.color = Pal.Amber;
            var tag = content.TagLine;
            var visible = tag.Length > 0;
            tagFrame.SetActive(visible);
            var rectLeft = 99.401596f;
            if (visible)
            {
                tagText.text = tag;
                var width = tagText.GetPreferredValues(tag).x / U + 3.3244681f;
                var left = 125.33245f - width;
                Hud21PanelDetails.Box(transform, tagFrame.name, left, 7.8125f, width, 5.651596f);
                rectLeft = left - 2.6595745f;
            }
            Place(primaryText, 15.957447f, 5.319149f, rectLeft - 15.957447f, 10.638298f);
        }

        private void SetStationArrows(bool available)
        {
            foreach (var image in new[] { previousFrame, nextFrame, previousChevron, nextChevron })
                if (image != null) image.gameObject.SetActive(available);
            SetArrowTarget(prevTap, prevFeedback, available);
            SetArrowTarget(nextTap, nextFeedback, available);
        }

        /// <summary>
        /// Disables both the component and its Graphic's raycast so taps pass through a hidden
        /// arrow. Clearing feedback prevents a stale hover or press state.
        /// </summary>
        private static void SetArrowTarget(TouchTapTarget tap, RadioPointerFeedback feedback, bool available)
        {
            if (tap == null) return;
            tap.enabled = available;
            var graphic = tap.GetComponent<Graphic>();
            if (graphic != null) graphic.raycastTarget = available;
            if (available) return;
            if (feedback != null) feedback.Clear();
        }

        private void RenderPicture(TunerPanelContent content)
        {
            if (picture == null) return;
            var hasPicture = content.Picture != null;
            var art = content.Context == TunerPanelContext.NoSignal ? RadioArt.NoSignal :
                content.IsSpeech ? RadioArt.Silhouette : RadioArt.Note;
            // A supplied picture fills the 33.244682 frame, and the fallback icons are smaller and
            // centred. For example, Note is 15.292553 wide, giving an inset of (33.244682 −
            // 15.292553) / 2 = 8.9760645.
            var size = hasPicture ? 33.244682f : art == RadioArt.Silhouette ? 17.952127f : art == RadioArt.Note ? 15.292553f : 17.952127f;
            picture.sprite = hasPicture ? content.Picture : ArtSprite(art);
            var inset = (33.244682f - size) / 2f;
            Place(picture, 6.6489363f + inset, 21.609043f + inset, size, size);
        }

        /// <summary>
        /// Works in two passes. It first sums the visible row heights plus 1.6622341 gaps, then
        /// starts y so the stack is centred in the picture's vertical band. For example, kind, a
        /// one-row name and status total 20.8610382, so y starts at 21.609043 + 6.1918219 =
        /// 27.8008649.
        /// </summary>
        private void RenderColumn(TunerPanelContent content)
        {
            if (kindText == null || albumText == null || allyText == null || statusText == null) return;
            var total = 0f;
            var rows = 0;
            var y = 0f;
            void Add(float height)
            {
                total += height;
                rows++;
            }
            void AddText(TMP_Text text, float height)
            {
                Place(text, 44.547874f, y, 80.78458f, height);
                y += height + 1.6622341f;
            }
            var hasKind = !string.IsNullOrEmpty(content.KindLine);
            var hasName = !string.IsNullOrEmpty(content.NameLine);
            var hasStatus = !string.IsNullOrEmpty(content.StatusLine);
            kindText.text = content.KindLine;
            kindText.gameObject.SetActive(hasKind);
            allyText.gameObject.SetActive(content.Ally);
            statusText.text = content.StatusLine;
            statusText.gameObject.SetActive(hasStatus);
            // The name may wrap to two rows only when neither the ally mark nor a status line is
            // shown.
            var maxRows = content.Ally || hasStatus ? 1 : 2;
            albumText.text = content.NameLine;
            albumText.enabled = hasName;
            albumText.color = content.Context == TunerPanelContext.NoSignal ? Pal.InteractionSecondary : Pal.Text;
            // The album text is placed at its full allowed height before LineCount, so wrapping is
            // measured at the final width.
            Place(albumText, 44.547874f, 21.609043f, 80.78458f, maxRows * 7.895612f);
            // The row count is at least 1 even if the measured count is 0, and at most maxRows.
            var nameRows = hasName ? Mathf.Clamp(LineCount(albumText), 1, maxRows) : 0;
            if (hasKind) Add(4.321809f);
            if (hasName) Add(nameRows * 7.895612f);
            if (content.Ally) Add(4.321809f);
            if (hasStatus) Add(5.319149f);
            // Gaps sit only between rows, so n rows add n − 1 gaps.
            total += Mathf.Max(0, rows - 1) * 1.6622341f;
            y = 21.609043f + (33.244682f - total) / 2f;
            if (hasKind) AddText(kindText, 4.321809f);
            if (hasName) AddText(albumText, nameRows * 7.895612f);
            if (content.Ally) AddText(allyText, 4.321809f);
            if (hasStatus) AddText(statusText, 5.319149f);
        }

        private void RenderBody(TunerPanelContent content)
        {
            if (secondaryText == null || bodyViewport == null || wave == null || flatLine == null) return;
            // The key includes the speech length, so the same text with a new duration still
            // relays out and restarts karaoke.
            var key = ((int)content.Context) + "\n" + content.SpeechSeconds + "\n" + content.BodyLine;
            if (key == bodyKey) return;
            bodyKey = key;
            speechElapsed = 0f;
            speechSeconds = content.SpeechSeconds;
            karaoke = false;
            karaokeTop = 0;
            var textHeight = content.IsSpeech ? FitSpeech(content.BodyLine) :
                content.Context == TunerPanelContext.NoSignal ? LayoutNotice(content.BodyLine) : LayoutTrack(content.BodyLine);
            secondaryText.enabled = !string.IsNullOrEmpty(content.BodyLine);
            // Centres the wave between the body text and the volume row at 90.42554, leaving at
            // least 1.3297873. For example, a one-line track gives textHeight 66.389627, a gap of
            // 7.6961475, and waveTop 74.0857745.
            waveTop = textHeight + Mathf.Max(1.3297873f, (90.42554f - textHeight - 8.643618f) / 2f);
            wave.gameObject.SetActive(content.Context == TunerPanelContext.Music);
            flatLine.gameObject.SetActive(content.Context == TunerPanelContext.NoSignal);
            PlaceWave();
        }

        /// <summary>
        /// The flat line is centred in the wave band and is never thinner than one device pixel.
        /// </summary>
        private void PlaceWave()
        {
            if (wave == null || flatLine == null) return;
            Place(wave, 6.6489363f, waveTop, 118.68352f, 8.643618f);
            var thick = Mathf.Max(0.3324468f, pixelUnit);
            Place(flatLine, 6.6489363f, waveTop + (8.643618f - thick) / 2f, 118.68352f, thick);
        }

        /// <summary>
        /// The body starts at 16.622341, right of the like icon (6.6489363 to 13.9627663). It shows
        /// at most two lines with an ellipsis. The returned bottom edge is the body top plus the
        /// visible lines.
        /// </summary>
        private float LayoutTrack(string text)
        {
            var line = 8.211435f;
            Style(secondaryText, 6.316489f, true, Pal.Amber, TextAlignmentOptions.TopLeft, true, TextOverflowModes.Ellipsis);
            SetLineRatio(secondaryText, 1.3f);
            PlaceBody(16.622341f, 108.71011f, 2f * line);
            secondaryText.text = text;
            return 58.178192f + Mathf.Clamp(LineCount(secondaryText), 1, 2) * line;
        }

        /// <summary>
        /// Notices span the full width and show up to three lines without an ellipsis.
        /// </summary>
        private float LayoutNotice(string text)
        {
            var line = 7.1808515f;
            Style(secondaryText, 5.319149f, false, Pal.InteractionSecondary, TextAlignmentOptions.TopLeft, true, TextOverflowModes.Overflow);
            SetLineRatio(secondaryText, 1.35f);
            PlaceBody(6.6489363f, 118.68352f, 3f * line);
            secondaryText.text = text;
            return 58.178192f + Mathf.Clamp(LineCount(secondaryText), 1, 3) * line;
        }

        /// <summary>
        /// The viewport is first sized for three rows at the largest tier. RadioSubtitleFit.Choose
        /// probes font sizes through the callback, which sets the size and reports the line count.
        /// </summary>
        private float FitSpeech(string text)
        {
            var body = secondaryText;
            Style(body, ALRALOR.Input.HudRadioPanelGrid.SpeechTiers[0], false, Pal.Text, TextAlignmentOptions.TopLeft, true, TextOverflowModes.Overflow);
            SetLineRatio(body, 1.35f);
            PlaceBody(6.6489363f, 118.68352f, 3f * ALRALOR.Input.HudRadioPanelGrid.SpeechTiers[0] * 1.35f);
            body.text = text;
            var step = RadioSubtitleFit.Choose(font =>
            {
                body.fontSize = font * U;
                return LineCount(body);
            });
            // Probing leaves the last tried size on the text, so the chosen size is applied again
            // and the lines are recounted.
            body.fontSize = step.Font * U;
            var count = LineCount(body);
            var rowHeight = step.Font * 1.35f;
            var visible = Mathf.Clamp(count, 1, 3);
            // The viewport always shows three rows at the chosen size. In karaoke mode, further
            // lines are reached by scrolling.
            PlaceBody(6.6489363f, 118.68352f, 3f * rowHeight);
            karaoke = step.Karaoke;
            if (karaoke) ApplyKaraoke();
            return 58.178192f + visible * rowHeight;
        }

        /// <summary>
        /// The viewport top is fixed at 58.178192. The text fills the viewport from its origin, and
        /// karaoke moves it only through anchoredPosition.
        /// </summary>
        private void PlaceBody(float left, float width, float height)
        {
            Hud21PanelDetails.Box(transform, bodyViewport.name, left, 58.178192f, width, height);
            Place(secondaryText, 0f, 0f, width, height);
        }

        private void AdvanceSpeech(float seconds)
        {
            if (!karaoke) return;
            speechElapsed += seconds;
            // ApplyKaraoke rewrites vertices only when the computed top line changes, not every
            // frame.
            if (RadioSubtitleFit.TopLine(secondaryText.textInfo.lineCount, speechElapsed, speechSeconds) != karaokeTop)
                ApplyKaraoke();
        }

        private void ApplyKaraoke()
        {
            var text = secondaryText;
            var info = text.textInfo;
            karaokeTop = RadioSubtitleFit.TopLine(info.lineCount, speechElapsed, speechSeconds);
            text.rectTransform.anchoredPosition = new Vector2(0f, info.lineInfo[0].baseline - info.lineInfo[karaokeTop].baseline);
            for (var index = 0; index < info.characterCount; index++)
            {
                var character = info.characterInfo[index];
                if (!character.isVisible) continue;
                var colors = info.meshInfo[character.materialReferenceIndex].colors32;
                // Once scrolling has begun, glyphs on the top line get 76 alpha on vertices 1 and
                // 2 (the quad's top edge in TMP order). Their bottom vertices stay opaque, so each
                // glyph fades upward. Every other glyph is restored to full alpha.
                var alpha = karaokeTop > 0 && character.lineNumber == karaokeTop ? (byte)76 : (byte)255;
                colors[character.vertexIndex + 1].a = alpha;
                colors[character.vertexIndex + 2].a = alpha;
                colors[character.vertexIndex].a = 255;
                colors[character.vertexIndex + 3].a = 255;
            }
            text.UpdateVertexData(TMP_VertexDataUpdateFlags.Colors32);
        }

        private void RenderVolume(TunerDisplayState state)
        {
            if (volumeIcon == null || volumeValue == null) return;
            // Volume01 is scaled to a level from 0 to 10. For example, 0.46 gives 4.6, which
            // rounds to 5: "50%", with segments 0 to 4 lit.
            var volume = Mathf.Clamp(Mathf.RoundToInt(state.Volume01 * 10f), 0, 10);
            // A level of 0 counts as muted, so it shows "OFF" and the speaker or headset muted
            // icon.
            var muted = state.Muted || volume == 0;
            var communications = state.Panel.IsComms;
            volumeIcon.sprite = ArtSprite(communications ? muted ? RadioArt.HeadsetMuted : RadioArt.Headset : muted ? RadioArt.SpeakerMuted : RadioArt.Speaker);
            volumeValue.text = muted ? "OFF" : (volume * 100 / 10) + "%";
            for (var index = 0; index < 10; index++)
            {
                var segment = segments[index];
                if (segment == null) continue;
                var lit = index < volume;
                // When muted, lit segments are faded to 0.32 rather than turned off, so the
                // previous level stays readable. Unlit segments are faded to 0.18.
                segment.color = lit && !muted ? Pal.Amber : RadioPanelArt.Faded(Pal.Amber, lit ? 0.32f : 0.18f);
            }
        }

        /// <summary>
        /// Called from OnDisplayChanged and from every feedback change. It reads the stored state
        /// so pointer changes repaint without a new state.
        /// </summary>
        private void RenderInteractive()
        {
            if (!hud22) return;
            PaintArrow(previousFrame, previousBorder, previousChevron, prevFeedback);
            PaintArrow(nextFrame, nextBorder, nextChevron, nextFeedback);
            if (likeIcon != null)
            {
                likeIcon.enabled = shown.Panel.HeartAvailable;
                var pressed = heartFeedback != null && heartFeedback.Pressed;
                // The pressed look takes priority over the liked or outline heart.
                likeIcon.sprite = ArtSprite(pressed ? RadioArt.HeartPressed : shown.IsLiked ? RadioArt.HeartFilled : RadioArt.HeartOutline);
            }
        }

        private void PaintArrow(Image frame, ObjectInteractionHudBorder border, Image chevron, RadioPointerFeedback feedback)
        {
            if (frame == null || border == null || chevron == null) return;
            var pressed = feedback != null && feedback.Pressed;
            var hover = feedback != null && feedback.Hovered;
            var accent = Pal.Amber;
            // Pressed fills the button with the accent and draws the chevron in the background
            // colour. Hover tints the fill and the border.
            frame.color = pressed ? accent : hover ? Pal.RadioButtonHover : Pal.InteractionPanelBackground;
            border.color = pressed || hover ? accent : Pal.FrameStrong;
            chevron.color = pressed ? Pal.InteractionPanelBackground : accent;
        }

        /// <summary>
        /// Creates white images, so any assigned sprite shows untinted.
        /// </summary>
        private Image Art(string name, float x, float y, float width, float height)
            => Hud21PanelDetails.Solid(transform, name, x, y, width, height, Color.white);

        /// <summary>
        /// Adds an outline child stretched over its owner. Width and radius are given in panel
        /// units and scaled by U. It ignores raycasts so it never blocks taps.
        /// </summary>
        private ObjectInteractionHudBorder Border(Image owner, float width, float radius)
        {
            var go = new GameObject("SourceBorder", typeof(RectTransform), typeof(CanvasRenderer), typeof(ObjectInteractionHudBorder));
            var rect = (RectTransform)go.transform;
            rect.SetParent(owner.transform, false);
            Stretch(rect);
            var border = go.GetComponent<ObjectInteractionHudBorder>();
            border.Width = width * U;
            border.Radius = radius * U;
            border.CenteredPixelCoverage = true;
            border.raycastTarget = false;
            return border;
        }

        /// <summary>
        /// Reuses an existing child with this name, so scene-authored or earlier labels are not
        /// duplicated.
        /// </summary>
        private TMP_Text Label(string name, Transform parent = null)
        {
            var owner = parent != null ? parent : transform;
            var existing = owner.Find(name);
            if (existing == null)
            {
                var go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
                go.transform.SetParent(owner, false);
                existing = go.transform;
            }
            return existing.GetComponent<TMP_Text>();
        }

        private static void Style(TMP_Text text, float font, bool bold, Color color,
            TextAlignmentOptions alignment, bool wrap, TextOverflowModes overflow, float spacing = 0f)
        {
            // Each call resets auto-sizing to off and scales the font size by U.
            text.font = HudTypography.LoadMono(text.font);
            text.enableAutoSizing = false;
            text.fontSize = font * U;
            text.fontStyle = bold ? FontStyles.Bold : FontStyles.Normal;
            text.color = color;
            text.alignment = alignment;
            text.textWrappingMode = wrap ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
            text.overflowMode = overflow;
            text.characterSpacing = spacing;
            text.raycastTarget = false;
        }

        /// <summary>
        /// TMP lineSpacing adds hundredths of an em to the font's own line height. Setting it to
        /// (ratio − lineHeight/pointSize) × 100 makes each line ratio × font size tall. For
        /// example, a font ratio of 1.2 and a target of 1.35 give 15. It is skipped when pointSize
        /// is zero or less, to avoid division by zero.
        /// </summary>
        private static void SetLineRatio(TMP_Text text, float ratio)
        {
            if (text.font == null || text.font.faceInfo.pointSize <= 0f) return;
            text.lineSpacing = (ratio - text.font.faceInfo.lineHeight / text.font.faceInfo.pointSize) * 100f;
        }

        private static int LineCount(TMP_Text text)
        {
            // Forces a mesh rebuild so textInfo reflects the current text, size and rect
            // immediately.
            text.ForceMeshUpdate(true, true);
            return text.textInfo.lineCount;
        }

        /// <summary>
        /// Places a component's object through Hud21PanelDetails.Box, addressed by its parent and
        /// name.
        /// </summary>
        private static void Place(Component part, float x, float y, float width, float height)
            => Hud21PanelDetails.Box(part.transform.parent, part.name, x, y, width, height);

        private static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
        }

        private Sprite ArtSprite(RadioArt art) => RadioPanelArt.Get(art, Pal);
    }
}
