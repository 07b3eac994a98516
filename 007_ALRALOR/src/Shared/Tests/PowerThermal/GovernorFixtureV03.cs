/*
 * Loads JSON fixture files from the test directory's F2Governor folder and caches one cloned root
 * element per relative path, under a lock, so each file is parsed once. Raw turns elements into
 * nested dictionaries, object arrays, strings, doubles, bools and nulls. InputRaw picks a vector
 * from conformance/vectors.json and joins it with its profile. Input passes that map to
 * GovernorSchemaV03.ReadTickInput.
 */
using System.Text;
using System.Text.Json;
using ALRALOR.Shared.PowerThermal;

namespace ALRALOR.Shared.Tests.PowerThermal;

/// <summary>Fixture helpers that read the checked-in vectors.</summary>
internal static class GovernorFixtureV03
{
    private static readonly Dictionary<string, JsonElement> Cache = new();

    public static string Root => Path.Combine(TestContextRoot, "Tests/Fixtures/F2Governor");
    private static string TestContextRoot => NUnit.Framework.TestContext.CurrentContext.TestDirectory;

    public static JsonElement Json(string path)
    {
        lock (Cache)
        {
            if (Cache.TryGetValue(path, out var cached)) return cached;
            // Parsing is strict, so a trailing comma or a comment in a fixture makes Parse throw.
            var root = JsonDocument.Parse(File.ReadAllText(Path.Combine(Root, path)), new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow
            }).RootElement;
            // Clone gives an element that does not depend on the JsonDocument, so the cached value
            // stays usable on its own.
            var clone = root.Clone();
            Cache[path] = clone;
            return clone;
        }
    }

    /// <summary>
    /// Every number becomes a double, so 3 comes back as 3.0. An Undefined element throws.
    /// </summary>
    public static object? Raw(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.Object => e.EnumerateObject().ToDictionary(p => p.Name, p => Raw(p.Value)),
        JsonValueKind.Array => e.EnumerateArray().Select(Raw).ToArray(),
        JsonValueKind.String => e.GetString(),
        JsonValueKind.Number => e.GetDouble(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Null => null,
        _ => throw new InvalidOperationException()
    };

    public static Dictionary<string, object?> InputRaw(string id = "T01")
    {
        var vectors = Json("conformance/vectors.json");
        // Single throws if no vector or more than one matches. The default "T01" looks for
        // "vector-T01".
        var v = vectors.GetProperty("vectors").EnumerateArray().Single(x => x.GetProperty("id").GetString() == $"vector-{id}");
        var input = v.GetProperty("input");
        var profiles = vectors.GetProperty("profiles");
        JsonElement profile = profiles.EnumerateArray().Single(x => x.GetProperty("id").GetString() == input.GetProperty("profileId").GetString());
        return new() { ["profile"] = Raw(profile), ["state"] = Raw(input.GetProperty("state")), ["requestedMode"] = Raw(input.GetProperty("requestedMode")), ["requests"] = Raw(input.GetProperty("requests")), ["environment"] = Raw(input.GetProperty("environment")) };
    }

    public static GovernorTickInputV03 Input(string id = "T01")
    {
        var r = GovernorSchemaV03.ReadTickInput(InputRaw(id));
        // Errors are joined as "path:code;path:code" so a failing fixture shows every schema
        // problem at once.
        if (!r.ok) throw new InvalidOperationException(string.Join(";", r.errors.Select(x => x.path + ":" + x.code)));
        return r.value!;
    }

    public static T RoundTrip<T>(T input) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(input))!;
    /// <summary>
    /// Wrong runtime types throw InvalidCastException, and a null stays null.
    /// </summary>
    public static Dictionary<string, object?> Obj(object? v) => (Dictionary<string, object?>)v!;
    public static object?[] Arr(object? v) => (object?[])v!;
}
