/*
 * Chooses the font size for radio subtitles, and for text that still overflows, which line sits at
 * the top of a three-line window as speech plays. Choose asks the caller's callback how many lines
 * the text needs at each tier of HudRadioPanelGrid.SpeechTiers, in order, and takes the first that
 * fits in three. If none fits, it falls back to a fixed size with Karaoke set. TopLine then
 * scrolls that window over time.
 */
using System;
using UnityEngine;

namespace ALRALOR.HUD
{
    internal readonly struct RadioSubtitleStep
    {
        public readonly float Font;

        public readonly bool Karaoke;

        public RadioSubtitleStep(float font, bool karaoke)
        {
            Font = font;
            Karaoke = karaoke;
        }
    }

    internal static class RadioSubtitleFit
    {
        /// <summary>
        /// The callback is called once per tier until one fits, so its cost repeats for each tier
        /// tried.
        /// </summary>
        public static RadioSubtitleStep Choose(Func<float, int> linesAtFont)
        {
            foreach (float font in ALRALOR.Input.HudRadioPanelGrid.SpeechTiers)
            {
                if (linesAtFont(font) <= 3)
                {
                    return new RadioSubtitleStep(font, false);
                }
            }

            return new RadioSubtitleStep(4.6542554f, true);
        }

        public static int TopLine(int lineCount, float elapsedSeconds, float speechSeconds)
        {
            int max = Mathf.Max(0, lineCount - 3);
            if (max == 0) return 0;
            // Non-positive speech time falls back to 1.9 s per line instead of dividing by zero.
            float perLine = speechSeconds > 0f ? speechSeconds / lineCount : 1.9f;
            // Example: 6 lines over 12 s gives 2 s per line and a maximum of 3. At 5 s, floor(2.5)
            // − 1 = 1; at 1 s, −1 clamps to 0. The −1 holds the first window for one extra line.
            return Mathf.Clamp(Mathf.FloorToInt(elapsedSeconds / perLine) - 1, 0, max);
        }
    }
}
