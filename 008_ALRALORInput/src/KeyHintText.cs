using System.Text.RegularExpressions;

namespace ALRALOR.Input
{
    /// <summary>
    /// Адаптация клавишных подсказок под активный режим ввода (U2-M4-P05, §TP-15).
    ///
    /// В режиме <see cref="InputHintMode.Keys"/> текст возвращается как есть; в остальных режимах
    /// клавишные фразы заменяются в строгом порядке, а оставшиеся маркеры клавиш удаляются.
    /// </summary>
    public static class KeyHintText
    {
        /// <summary>Слово для касания вместо клавиши/клика.</summary>
        public const string TapWord = "Tap";

        public static string Adapt(string text, InputHintMode mode)
        {
            if (mode == InputHintMode.Keys || string.IsNullOrEmpty(text))
            {
                return text;
            }

            // The replacements run in a fixed order, and each one works on the previous result. A
            // longer phrase must come before any shorter phrase it contains, or the shorter
            // replacement would leave part of the longer one behind.
            string result = text
                // Порядок: «Press [Enter] to» раньше «Press [Enter]», чтобы не оставить сиротский хвост.
                .Replace("Press [Enter] to", "Tap ACTION to")
                .Replace("Press [Enter]", "Tap ACTION")
                .Replace("[Enter] —", "Tap ACTION —")
                .Replace("Enter or Left Alt + click", TapWord)
                .Replace("brake with [SPACE]", "Hold BRAKE to slow down")
                .Replace(" · [/]", string.Empty);

            // Оставшиеся маркеры [KEY] — удаляются вместе с ведущими пробелами.
            return KeyMarker.Replace(result, string.Empty);
        }

        /// <summary>Есть ли в строке маркер [клавиши] или слово Enter.</summary>
        public static bool HasKeyMarker(string text)
        {
            // This reports Enter even without brackets, for example "Press Enter". Adapt only
            // removes Enter where it appears inside a replaced phrase.
            return !string.IsNullOrEmpty(text) && (KeyMarker.IsMatch(text) || text.Contains("Enter"));
        }

        // Маркер клавиши: до 8 символов в квадратных скобках («[TAB]» и т.п.).
        private static readonly Regex KeyMarker = new Regex(
            @"[ \t]*\[[^\]\r\n]{1,8}\]",
            RegexOptions.CultureInvariant);
    }
}
