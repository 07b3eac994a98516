using System;
using ALRALOR.Shared.Proto;

namespace ALRALOR.Network.Contract
{
    /// <summary>
    /// Pure text resolution for the contract tracking panel: "→ " + destination name (or a dash),
    /// then reward credits, then either the expired token or the optional distance and the
    /// remaining deadline; the panel's empty text while no contract is active. No Unity types;
    /// directly testable.
    /// </summary>
    public static class ContractPanelBinding
    {
        /// <summary>Token of the deadline-expired line (FR-12).</summary>
        public const string TimeRanOut = "time ran out";

        // Separator between the tokens of the tail.
        private const string Separator = " · ";
        private const string Ellipsis = "…";

        public static string Resolve(ActiveContractProto active, string destName, string emptyText,
                                     string distanceText = null, double? serverSnapshotTimeMs = null)
        {
            // A missing contract returns emptyText untouched, so it is never given the arrow
            // prefix.
            return active == null ? emptyText : Line(destName, Tail(active, distanceText, serverSnapshotTimeMs));
        }

        public static string Tail(ActiveContractProto active, string distanceText, double? serverSnapshotTimeMs)
        {
            string tail = Separator + ContractFormat.Credits(active.Reward);
            // A failed contract shows only reward and the expired token. Distance and deadline are
            // dropped.
            if (active.LifecycleState == ContractLifecycleStateProto.ContractLifecycleStateFailed)
            {
                return tail + Separator + TimeRanOut;
            }

            // A distance, when present, comes before the remaining deadline.
            if (!string.IsNullOrEmpty(distanceText))
            {
                tail += Separator + distanceText;
            }

            string remaining = ContractFormat.RemainingDeadline(active.DeadlineGameTimeS, serverSnapshotTimeMs);
            if (remaining.Length > 0)
            {
                tail += Separator + remaining;
            }
            return tail;
        }

        public static string Line(string destName, string tail) =>
            "→ " + ContractFormat.NameOrDash(destName) + tail;

        /// <summary>
        /// UI_REQUIREMENTS §7.5.3 fit: when the line is wider than the panel, only the
        /// destination name is ellipsized while the tail is preserved intact.
        /// </summary>
        public static string Fit(string destName, string tail, float maxWidth, Func<string, float> measure)
        {
            string line = Line(destName, tail);
            // A null measure, a NaN or non-positive width, or an empty name returns the full line
            // unfitted.
            if (measure == null || !(maxWidth > 0f) || string.IsNullOrEmpty(destName) || measure(line) <= maxWidth)
            {
                return line;
            }

            // Longest destination prefix whose line fits (binary search over the
            // monotone measure).
            int low = 0;
            // The full name is known not to fit, so the search covers kept lengths from 0 to
            // Length - 1. Zero keeps just the ellipsis.
            int high = destName.Length - 1;
            while (low < high)
            {
                // Rounding up the midpoint lets low = mid always move forward, so the loop ends.
                int mid = (low + high + 1) / 2;
                if (measure(Line(Shorten(destName, mid), tail)) <= maxWidth)
                {
                    low = mid;
                }
                else
                {
                    high = mid - 1;
                }
            }
            return Line(Shorten(destName, low), tail);
        }

        private static string Shorten(string name, int keep)
        {
            // Never orphan a high surrogate: a split emoji would render a tofu
            // square instead of the ellipsis.
            if (keep > 0 && char.IsHighSurrogate(name[keep - 1]))
            {
                keep--;
            }
            return name.Substring(0, keep).TrimEnd() + Ellipsis;
        }

    }
}
