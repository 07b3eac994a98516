/*
 * Turns a launch-guard cause, an entry abort reason and an entry timeout into one cause plus
 * display text, with empty text when nothing applies. Only the blocked-until date is formatted
 * from data.
 */
using System;
using System.Globalization;

namespace ALRALOR.Game.SkyV7
{
    /// <summary>
    /// The non-empty `Text` is exactly what crosses the JSON `hint` wire key, where
    /// absence means nothing; the assembler drops empty/absent keys (nothing null).
    /// </summary>
    public readonly struct SkyV7PlainSkyHint
    {
        public readonly SkyV7PlainSkyCause Cause;
        public readonly string Text;
        private SkyV7PlainSkyHint(SkyV7PlainSkyCause cause, string text) { Cause = cause; Text = text; }

        // Precedence: guard cause > entry abort > timeout.
        public static SkyV7PlainSkyHint Resolve(SkyV7LaunchGuardCause guard, double blockedUntilUtc, string entryAbortReason, bool entryTimedOut)
        {
            switch (guard)
            {
                case SkyV7LaunchGuardCause.GraphicsLost: return new SkyV7PlainSkyHint(SkyV7PlainSkyCause.GraphicsLost, "graphics lost");
                case SkyV7LaunchGuardCause.PreviousDeath: return new SkyV7PlainSkyHint(SkyV7PlainSkyCause.GuardR36, "guard (R36)");
                case SkyV7LaunchGuardCause.WeeklyBlock: return new SkyV7PlainSkyHint(SkyV7PlainSkyCause.WeeklyBlock, BlockedText(blockedUntilUtc));
                case SkyV7LaunchGuardCause.Storage: return new SkyV7PlainSkyHint(SkyV7PlainSkyCause.Storage, "storage");
            }
            if (!string.IsNullOrEmpty(entryAbortReason))
            {
                // Only the two unsupported-backend reasons give not supported; any other non-empty
                // reason, including unknown ones, becomes build failed.
                return entryAbortReason == "backend-unsupported" || entryAbortReason == "native-backend-unsupported"
                    ? new SkyV7PlainSkyHint(SkyV7PlainSkyCause.NotSupported, "not supported")
                    : new SkyV7PlainSkyHint(SkyV7PlainSkyCause.BuildFailed, "build failed");
            }
            if (entryTimedOut) return new SkyV7PlainSkyHint(SkyV7PlainSkyCause.EntryTimeout, "entry timeout");
            // Guard causes not matched by the switch fall through, so they yield no hint unless an
            // abort reason or timeout is present.
            return new SkyV7PlainSkyHint(SkyV7PlainSkyCause.None, "");
        }

        // Rebuild the R36 non-response text; out-of-range/NaN wire values fail closed to "blocked".
        private static string BlockedText(double blockedUntilUtc)
        {
            if (double.IsNaN(blockedUntilUtc) || blockedUntilUtc < 0d || blockedUntilUtc > 253402300799d) return "blocked";
            // Seconds become whole milliseconds, truncated toward zero; for example 86400.5 gives
            // 86400500 ms and the text blocked until 1970-01-02.
            return "blocked until " + DateTimeOffset.FromUnixTimeMilliseconds((long)(blockedUntilUtc * 1000d)).UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
    }
}
