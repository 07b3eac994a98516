using System.Globalization;

namespace ALRALOR.Network.Contract
{
    /// <summary>
    /// Pure display formatting for contract numbers (UI_REQUIREMENTS §7.5.1): credits with a
    /// non-breaking group separator and a non-breaking space before the credits mark (no currency
    /// symbol), SCU with a non-breaking space before the unit, route joined by a single U+2192 arrow,
    /// and an em dash fallback when a name is unknown. No Unity types, so it is directly testable.
    /// </summary>
    public static class ContractFormat
    {
        public const string Dash = "—";

        // The credits display separator is a non-breaking group separator.
        private static readonly NumberFormatInfo CreditsFormat = new NumberFormatInfo
        {
            NumberGroupSeparator = "\u00A0",
            NumberDecimalDigits = 0,
        };

        // Credits compose through this single canonical boundary; components never
        // append, trim, or invent the unit.
        public static string Credits(long value)
        {
            // Example: 1234567 gives "1 234 567 cr" with non-breaking spaces. Negative values keep
            // the format's sign.
            return value.ToString("N0", CreditsFormat) + "\u00A0cr";
        }

        public static string Scu(float scu)
        {
            if (float.IsNaN(scu) || float.IsInfinity(scu))
            {
                scu = 0f;
            }
            // Invariant culture keeps the decimal point fixed. Example: 12.34 gives "12.3 SCU",
            // and 5 gives "5 SCU".
            return scu.ToString("0.#", CultureInfo.InvariantCulture) + "\u00A0SCU";
        }

        public static string Route(string originName, string destName)
        {
            return NameOrDash(originName) + " → " + NameOrDash(destName);
        }

        // Mission-clock duration as UI_REQUIREMENTS §7.5.1 prescribes ("M:SS, e.g. 2:05").
        // Negative or non-finite input shows as 0:00; fractions of a second are truncated.
        public static string Duration(double seconds)
        {
            if (seconds < 0.0 || double.IsNaN(seconds) || double.IsInfinity(seconds))
            {
                seconds = 0.0;
            }
            // Very large values overflow the int cast, and the result is then unspecified.
            int total = (int)seconds;
            int minutes = total / 60;
            int remainder = total % 60;
            // Example: 125.9 s gives "2:05". Minutes are not wrapped into hours, so 3600 s gives
            // "60:00".
            return string.Format("{0}:{1:00}", minutes, remainder);
        }

        public static string NameOrDash(string name) =>
            string.IsNullOrEmpty(name) ? Dash : name;

        /// <summary>A zero/negative restored deadline is the explicit "no time limit" sentinel, not "0:00".</summary>
        public static bool IsDeadlineAbsent(double deadlineGameTimeS) => deadlineGameTimeS <= 0.0;

        /// <summary>
        /// Remaining mission clock as a <see cref="Duration"/> string, or <c>empty</c>
        /// when the restored deadline is the no-time-limit sentinel or no authoritative
        /// snapshot clock exists yet.
        /// </summary>
        public static string RemainingDeadline(double deadlineGameTimeS, double? serverSnapshotTimeMs)
        {
            if (!serverSnapshotTimeMs.HasValue
                || deadlineGameTimeS <= 0.0
                || double.IsNaN(deadlineGameTimeS)
                || double.IsInfinity(deadlineGameTimeS))
            {
                return string.Empty;
            }

            // The deadline is in seconds and the snapshot clock in milliseconds, hence the 0.001
            // factor. A passed deadline shows as 0:00.
            return Duration(deadlineGameTimeS - serverSnapshotTimeMs.Value * 0.001);
        }
    }
}
