/*
 * Turns JSON text into a plain tree of dictionaries, arrays, doubles, strings, bools and nulls.
 * Parse opens a JsonDocument with strict options and hands the root to Convert. Convert recurses
 * through each element and builds a path such as "$.a[0].b", which it puts in every error it
 * raises. The document is disposed when Parse returns.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace ALRALOR.Shared.PowerThermal.Flight;

/// <summary>
/// Strict JSON reader for F2 packages: objects become Dictionary&lt;string, object&gt; in document order,
/// arrays object[], numbers double, plus string, bool and null. Comments, trailing commas, duplicate
/// keys and trailing content are refused with a JsonException.
/// </summary>
public static class F2JsonTree
{
    /// <summary>
    /// Nesting deeper than 64 levels already fails inside JsonDocument.Parse, before Convert runs.
    /// </summary>
    private static readonly JsonDocumentOptions Options = new JsonDocumentOptions
    {
        AllowTrailingCommas = false,
        CommentHandling = JsonCommentHandling.Disallow,
        MaxDepth = 64,
    };

    public static object Parse(string json)
    {
        if (json == null) throw new ArgumentNullException(nameof(json));
        using var document = JsonDocument.Parse(json, Options);
        return Convert(document.RootElement, "$");
    }

    private static object Convert(JsonElement element, string path)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                // Keys compare ordinally, so "Id" and "id" are separate entries.
                var o = new Dictionary<string, object>(StringComparer.Ordinal);
                foreach (var property in element.EnumerateObject())
                {
                    // JsonDocument keeps repeated property names, so a repeat is refused here
                    // instead of letting one value silently win.
                    if (o.ContainsKey(property.Name))
                        throw new JsonException($"{path}: duplicate key '{property.Name}'");
                    o.Add(property.Name, Convert(property.Value, path + "." + property.Name));
                }
                return o;
            case JsonValueKind.Array:
                // The array is sized up front, and i serves both as the slot and as the index
                // shown in the path.
                var list = new object[element.GetArrayLength()];
                int i = 0;
                foreach (var item in element.EnumerateArray())
                {
                    list[i] = Convert(item, path + "[" + i + "]");
                    i++;
                }
                return list;
            case JsonValueKind.String:
                return element.GetString()!;
            case JsonValueKind.Number:
                double number = element.GetDouble();
                // A number that comes back non-finite is refused with its path, so the tree holds
                // only finite doubles.
                if (double.IsNaN(number) || double.IsInfinity(number))
                    throw new JsonException($"{path}: number out of double range");
                return number;
            case JsonValueKind.True:
                return true;
            case JsonValueKind.False:
                return false;
            case JsonValueKind.Null:
                // JSON null becomes a null entry despite the object return type, so consumers must
                // null-check values.
                return null!;
            default:
                throw new JsonException($"{path}: unsupported JSON value");
        }
    }
}
