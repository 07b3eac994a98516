/*
 * Returns a copy of a locale→name map with the WireLocale key forced to the native entry's text.
 * This lets a client that reads only that key still show the native name. Invalid input throws
 * instead of producing a partial map.
 */
using System;
using System.Collections.Generic;

namespace ALRALOR.Shared.Config
{
    /// <summary>
    /// Builds the bilingual <c>nameByLocale</c> map the server ships to the native client.
    /// </summary>
    public static class NativeNameMap
    {
        public const string WireLocale = "ru";

        public static Dictionary<string, string> CopyWithNative(
            IReadOnlyDictionary<string, string> source,
            string nativeLocale)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));
            // A blank locale, a locale missing from the map, or a blank native value all throw
            // ArgumentException. The null-or-whitespace test runs first, so TryGetValue never sees
            // a null key.
            if (string.IsNullOrWhiteSpace(nativeLocale) ||
                !source.TryGetValue(nativeLocale, out var native) ||
                string.IsNullOrWhiteSpace(native))
                throw new ArgumentException(
                    $"nativeLocale='{nativeLocale}' должен указывать на непустую запись nameByLocale.",
                    nameof(nativeLocale));

            // The indexer overwrites any existing WireLocale entry. With source {"en": "Dock",
            // "de": "Dock-DE"} and nativeLocale "de", the copy holds en, de and "ru" = "Dock-DE".
            var names = new Dictionary<string, string>(source, StringComparer.Ordinal)
            {
                [WireLocale] = native
            };
            return names;
        }
    }
}
