using System;
using System.Collections.Generic;

namespace ALRALOR.Input
{
    /// <summary>Результат выбора раскладки для адреса страницы; Message непустой — предупреждение.</summary>
    public readonly struct TouchLayoutChoice
    {
        public readonly string LayoutId;
        public readonly string Host;
        public readonly string RequestedId;
        public readonly string Message;

        public TouchLayoutChoice(string layoutId, string host, string requestedId, string message)
        {
            LayoutId = layoutId;
            Host = host;
            RequestedId = requestedId;
            Message = message;
        }
    }

    /// <summary>
    /// Выбор раскладки для адреса страницы: хост задаёт раскладку по умолчанию,
    /// параметр ?layout= выбирает пресет по точному имени. Неизвестное имя даёт
    /// раскладку по умолчанию с предупреждением.
    /// </summary>
    public static class TouchLayoutSelection
    {
        /// <summary>Хост из абсолютного URL в нижнем регистре; иное — "".</summary>
        public static string ParseHost(string absoluteUrl)
        {
            if (string.IsNullOrEmpty(absoluteUrl))
            {
                return string.Empty;
            }

            // Relative or host-less URIs, such as file paths, give an empty host.
            if (!Uri.TryCreate(absoluteUrl, UriKind.Absolute, out Uri uri) || string.IsNullOrEmpty(uri.Host))
            {
                return string.Empty;
            }

            // The host is lowercased so that the host table and the diagnostic host comparisons do
            // not depend on case.
            return uri.Host.ToLowerInvariant();
        }

        /// <summary>
        /// Первое значение параметра name из query полного URL с декодированием
        /// ('+' — пробел; %3A → ':'); параметров name=… через &amp; несколько — первое
        /// победит; без параметра или без '?' — "".
        /// </summary>
        public static string ParseQueryParam(string absoluteUrl, string name)
        {
            if (string.IsNullOrEmpty(absoluteUrl))
            {
                return string.Empty;
            }

            int query = absoluteUrl.IndexOf('?');
            if (query < 0)
            {
                return string.Empty;
            }

            // The fragment search starts at '?', so a '#' earlier in the address does not cut the
            // query.
            int fragment = absoluteUrl.IndexOf('#', query);
            string queryText = fragment < 0
                ? absoluteUrl.Substring(query + 1)
                : absoluteUrl.Substring(query + 1, fragment - query - 1);
            string[] pairs = queryText.Split('&');
            foreach (string pair in pairs)
            {
                int equals = pair.IndexOf('=');
                // A pair without '=' is a key with an empty value. Keys are decoded before the
                // ordinal comparison with name.
                string key = Uri.UnescapeDataString(equals < 0 ? pair : pair.Substring(0, equals));
                if (string.Equals(key, name, StringComparison.Ordinal))
                {
                    string value = equals < 0 ? string.Empty : pair.Substring(equals + 1);
                    // Every '+' is turned into a space before decoding, so an encoded %2B stays a
                    // literal '+'. The value is trimmed, so a value made only of spaces comes out
                    // empty.
                    return Uri.UnescapeDataString(value.Replace('+', ' ')).Trim();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Сопоставление хоста и параметра layout: id ищется точным совпадением;
        /// неизвестный параметр даёт раскладку по умолчанию с предупреждением.
        /// </summary>
        public static TouchLayoutChoice Choose(
            string absoluteUrl,
            IReadOnlyList<string> layoutIds,
            IReadOnlyList<KeyValuePair<string, string>> hostTable,
            string fallbackLayoutId)
        {
            string host = ParseHost(absoluteUrl);
            string defaultId = fallbackLayoutId ?? string.Empty;
            if (hostTable != null)
            {
                foreach (KeyValuePair<string, string> entry in hostTable)
                {
                    if (!string.IsNullOrEmpty(entry.Key) &&
                        string.Equals(entry.Key.Trim(), host, StringComparison.OrdinalIgnoreCase))
                    {
                        // The first matching table entry wins. If none matches, or the host is
                        // empty, the fallback passed in is kept as the default.
                        defaultId = entry.Value ?? string.Empty;
                        break;
                    }
                }
            }

            string requested = ParseQueryParam(absoluteUrl, "layout");
            // A missing or blank ?layout= gives the default with no warning.
            if (string.IsNullOrEmpty(requested))
            {
                return new TouchLayoutChoice(defaultId, host, string.Empty, string.Empty);
            }
            if (layoutIds != null)
            {
                foreach (string id in layoutIds)
                {
                    // The requested id must match exactly, case included. Otherwise the default is
                    // used with a warning message.
                    if (string.Equals(id, requested, StringComparison.Ordinal))
                    {
                        return new TouchLayoutChoice(id, host, requested, string.Empty);
                    }
                }
            }

            return new TouchLayoutChoice(
                defaultId,
                host,
                requested,
                "Unknown touch layout \"" + requested + "\" — using default layout \"" + defaultId + "\"");
        }
    }
}
