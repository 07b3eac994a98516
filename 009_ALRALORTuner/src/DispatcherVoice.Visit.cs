/*
 * Writes a visit as four pipe-separated fields, with the mode as its integer value and every
 * number in invariant culture, so the text reads the same under any locale.
 */
using System.Globalization;

namespace ALRALOR.Tuner
{
    public sealed partial class DispatcherVoicePolicy
    {
        private readonly partial struct Visit
        {
            /// <summary>"station|mode|chosen|seen", the form TryParse reads back.</summary>
            public string Format()
            {
                return Station + "|" + ((int)Mode).ToString(CultureInfo.InvariantCulture) + "|" +
                       Chosen.ToString(CultureInfo.InvariantCulture) + "|" +
                       Seen.ToString(CultureInfo.InvariantCulture);
            }
        }
    }
}
