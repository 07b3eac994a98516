/*
 * Lays out a radio HUD panel in pixels from a fixed mockup grid. HudRadioLayout derives one scale
 * factor from the safe area and places four panel rectangles against a baseline near the safe
 * area's bottom. It then builds fourteen hit rectangles from HudRadioPanelGrid constants and
 * scales each one by that factor. HudRadioPanelGrid holds sizes, positions, fonts and alphas in
 * the panel's own mockup units, plus helpers for the volume segments.
 */
using UnityEngine;

namespace ALRALOR.Input
{
    /// <summary>
    /// Radio panel hit/safe-area rectangles, scaled from the mockup grid into the safe area.
    /// </summary>
    public sealed class HudRadioLayout
    {
        /// <summary>
        /// Indices into Hits: four button and icon slots, then ten volume segments from
        /// FirstSegmentHit, filling all fourteen entries.
        /// </summary>
        public const int PreviousHit = 0, NextHit = 1, HeartHit = 2, VolumeIconHit = 3, FirstSegmentHit = 4, HitCount = 14;
        public readonly float Unit;
        /// <summary>
        /// Placed in safe-area pixels, with y positions found by subtracting from a baseline near
        /// safe.yMax.
        /// </summary>
        public readonly Rect Radio, Net, Bottom, Arc;
        public readonly Rect[] Hits = new Rect[HitCount];

        /// <summary>
        /// Example: a 1920×1080 safe area gives u = min(1080/495, 1920/660) = min(2.18, 2.91) ≈
        /// 2.18, so the 132-unit Radio panel is about 288 px wide.
        /// </summary>
        public HudRadioLayout(Rect safe)
        {
            // Fit the 660x495 (4:3) mockup into the safe area; the smaller factor wins.
            float u = Unit = Mathf.Min(safe.height / 495f, safe.width / 660f);
            // Radio and Bottom end exactly at b, Arc ends 54 units before it, and Net ends 8 units
            // before Radio starts.
            float b = safe.yMax - 12f * u;
            // Radio's 132×101 matches the grid's PanelWidth × PanelHeight, so grid coordinates
            // times u land inside it.
            Radio = new Rect(safe.x + 12f * u, b - 101f * u, 132f * u, 101f * u);
            Net = new Rect(Radio.x, Radio.y - 28f * u, 132f * u, 20f * u);
            // Bottom and Arc are centred on the safe area's horizontal centre, unlike Radio and
            // Net, which sit at its left.
            Bottom = new Rect(safe.center.x - 170f * u, b - 49f * u, 340f * u, 49f * u);
            Arc = new Rect(safe.center.x - 178f * u, b - 111f * u, 356f * u, 57f * u);
            // Previous ends and Next starts at ButtonHitSplit, so the two boxes touch without a
            // gap.
            Hits[PreviousHit] = Rect.MinMaxRect(
                HudRadioPanelGrid.PreviousHitLeft, HudRadioPanelGrid.ButtonHitTop,
                HudRadioPanelGrid.ButtonHitSplit, HudRadioPanelGrid.ButtonHitTop + HudRadioPanelGrid.HitSide);
            Hits[NextHit] = Rect.MinMaxRect(
                HudRadioPanelGrid.ButtonHitSplit, HudRadioPanelGrid.ButtonHitTop,
                HudRadioPanelGrid.NextHitRight, HudRadioPanelGrid.ButtonHitTop + HudRadioPanelGrid.HitSide);
            Hits[HeartHit] = new Rect(
                HudRadioPanelGrid.HeartHitLeft, HudRadioPanelGrid.HeartHitTop,
                HudRadioPanelGrid.HitSide, HudRadioPanelGrid.HitSide);
            Hits[VolumeIconHit] = Rect.MinMaxRect(
                HudRadioPanelGrid.VolumeIconHitLeft, HudRadioPanelGrid.VolumeHitTop,
                HudRadioPanelGrid.VolumeIconHitRight,
                HudRadioPanelGrid.VolumeHitTop + HudRadioPanelGrid.HitSide);
            // Uses the grid's SegmentCount of 10, matching the ten slots that remain after
            // FirstSegmentHit.
            for (int i = 0; i < HudRadioPanelGrid.SegmentCount; i++)
                Hits[FirstSegmentHit + i] = HudRadioPanelGrid.SegmentHit(i);
            // scale the mockup-space hits by the unit
            for (int i = 0; i < Hits.Length; i++)
                Hits[i] = new Rect(Hits[i].position * u, Hits[i].size * u);
        }
    }

    /// <summary>
    /// Radio panel layout grid in mockup units — the pure-math half of HudRadioLayout.
    /// </summary>
    public static class HudRadioPanelGrid
    {
        public const float MockupPerUnit = 3.008f;
        /// <summary>
        /// Several constants are written as a whole number times K, such as ContentLeft = 20 × K
        /// and HeaderHeight = 32 × K.
        /// </summary>
        const float K = 0.3324468f;

        // --- Frame panel ---
        public const float PanelWidth = 132f, PanelHeight = 101f;
        public const float ContentLeft = 20f * K, ContentRight = 125.33245f, ContentWidth = 118.68352f;
        public const float HeaderTop = 16f * K, HeaderHeight = 32f * K;
        public const float RadioIconSide = 20f * K, RadioIconTop = 7.31383f;
        public const float ChannelLeft = 48f * K, ChannelRight = 99.401596f;
        public const float ChannelFont = 22f * K;

        // --- Tag ---
        public const float TagGap = 2.6595745f, TagFont = 3.656915f, TagPaddingX = 1.6622341f, TagHeight = 5.651596f;
        public const float TagBorder = 0.3324468f, TagRadius = 0.6648936f, TagSpacing = 6f;

        // --- Previous / next buttons ---
        public const float ButtonSide = 10.638298f, PreviousLeft = 102.06117f, NextLeft = 114.69415f;
        public const float ChevronSide = 3.9893618f, ButtonBorder = 0.7f, ButtonRadius = 0.99734044f;
        public const float DividerTop = 18.617022f, DividerHeight = 0.3324468f;

        // --- Picture ---
        public const float PictureLeft = 6.6489363f, PictureTop = 21.609043f, PictureSide = 33.244682f, PictureBorder = 0.3324468f;
        public const float NoteSide = 15.292553f, SilhouetteSide = 17.952127f, NoSignalSide = 17.952127f;

        // --- Text column ---
        public const float ColumnLeft = 44.547874f, ColumnWidth = 80.78458f, ColumnGap = 1.6622341f;
        public const float KindFont = 3.656915f, KindHeight = 4.321809f, KindSpacing = 8f;
        public const float NameFont = 6.316489f, NameLineRatio = 1.25f, NameLineHeight = 7.895612f;
        public const int NameMaxLines = 2;
        public const float AllyFont = 3.656915f, AllyHeight = 4.321809f, AllySpacing = 6f;
        public const float StatusFont = 4.321809f, StatusHeight = 5.319149f;

        // --- Body ---
        public const float BodyTop = 58.178192f;
        public const float HeartLeft = 6.6489363f, HeartTop = 58.51064f, HeartWidth = 7.31383f, HeartHeight = 6.6489363f;
        public const float TrackLeft = 16.622341f, TrackWidth = 108.71011f, TrackFont = 6.316489f, TrackLineRatio = 1.3f;
        public const int TrackMaxLines = 2;
        public const float SpeechLeft = 6.6489363f, SpeechWidth = 118.68352f, SpeechLineRatio = 1.35f;
        public const float NoticeFont = 5.319149f;
        public const int SpeechLines = 3;
        public const float KaraokeFont = 4.6542554f, KaraokeFade = 0.3f, KaraokeFallbackLineSeconds = 1.9f;
        public const float WaveHeight = 8.643618f, WaveMinGap = 1.3297873f, FlatLineHeight = 0.3324468f;

        // --- Volume ---
        public const float VolumeTop = 90.42554f, VolumeHeight = 5.319149f;
        public const float VolumeIconLeft = 6.6489363f, VolumeIconSide = 5.319149f;
        public const int SegmentCount = 10;
        public const float SegmentsLeft = 16.622341f, SegmentsRight = 111.36968f, SegmentGap = 0.99734044f;
        public const float SegmentWidth = 8.577127f, SegmentTop = 91.75532f, SegmentHeight = 2.6595745f;
        public const float ValueLeft = 114.02926f, ValueWidth = 11.303192f, ValueFont = 3.9893618f;

        // --- Hit areas ---
        public const float HitSide = 14.62766f;
        public const float ButtonHitTop = 3.3244681f, PreviousHitLeft = 100.06649f, ButtonHitSplit = 113.69681f, NextHitRight = 127.32713f;
        public const float HeartHitLeft = 2.9920213f, HeartHitTop = 54.52128f;
        public const float VolumeHitTop = 85.77128f, VolumeIconHitLeft = 1.9946809f, VolumeIconHitRight = 16.622341f;

        // --- Alphas ---
        public const float ValueAlpha = 0.85f, MutedIconAlpha = 0.55f, SegmentOffAlpha = 0.18f, SegmentMutedAlpha = 0.32f;
        public const float PictureBorderAlpha = 0.45f, FlatLineAlpha = 0.35f, TagBorderAlpha = 0.6f;

        public static float SegmentLeft(int index)
        {
            // Fixed stride per segment: index 0 starts at 16.622341 and index 1 at 26.196809.
            return SegmentsLeft + index * 9.574468f;
        }

        public static Rect SegmentHit(int index)
        {
            // Each hit extends half a gap past both sides of its segment; right is computed before
            // the index-0 adjustment.
            float left = SegmentLeft(index) - SegmentGap * 0.5f;
            float right = left + SegmentWidth + SegmentGap;
            // The first hit starts at SegmentsLeft instead. Example: index 0 spans 16.622341 to
            // about 25.698, not from about 16.124.
            if (index == 0)
                left = SegmentsLeft;
            return Rect.MinMaxRect(left, VolumeHitTop, right, VolumeHitTop + HitSide);
        }

        /// <summary>
        /// Four descending values; the first equals NoticeFont, the third KaraokeFont and the last
        /// StatusFont.
        /// </summary>
        public static readonly float[] SpeechTiers = { 5.319149f, 4.986702f, 4.6542554f, 4.321809f };
    }
}
