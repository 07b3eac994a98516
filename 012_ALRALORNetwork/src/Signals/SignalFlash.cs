namespace ALRALOR.Network.Signals {
    /// <summary>
    /// Короткая подпись внизу экрана после сигнала. Внутренность не имеет
    /// рендера: Visible отдаёт текст, пока не истекло столько секунд, сколько
    /// задано в конструкторе.
    /// </summary>
    public sealed class SignalFlash {
        public const double DefaultSeconds = 3.0;
        readonly double seconds;

        string text;
        double shownAt;

        public SignalFlash(double seconds = DefaultSeconds) =>
            this.seconds = seconds;

        public void Show(string value, double nowSec) {
            // A null or empty value is ignored and the previous text keeps showing with its own
            // timer. An equal text shown again restarts the countdown.
            if (string.IsNullOrEmpty(value)) return;
            text = value;
            shownAt = nowSec;
        }

        /// <summary>Live-текст или null после истечения. Часы монотонные.</summary>
        public string Visible(double nowSec) {
            if (text == null) return null;
            var elapsed = nowSec - shownAt;
            // Written as a negated range so that NaN, or a clock that moved backwards (elapsed
            // below 0), hides the text instead of showing it. Example: with 3 s, shownAt 10 and
            // now 12.9 the text is visible; at now 13.0 it is hidden.
            if (!(elapsed >= 0 && elapsed < seconds)) return null;
            return text;
        }

        public void Clear() => text = null;
    }
}
