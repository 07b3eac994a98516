/*
 * Hand-reads the sector environment JSON section, which must be an object holding exactly the
 * members base, definitions and instances, each once. Read wraps each JsonException,
 * FieldValidationException and NotSupportedException in a JsonException prefixed with
 * sector.environment. In runtime mode, the one the parameterless constructor picks, definitions
 * and instances are capped at 64 and 128 entries and each entry's IDs are prechecked. The finished
 * section is then validated against the legacy base environment, while structural mode only
 * requires a base. Write emits the three members in that order.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.Fields;
using ALRALOR.Shared.PowerThermal;

namespace ALRALOR.Server.Config;
public sealed class SectorEnvironmentJsonConverter : JsonConverter<SectorEnvironmentConfig>
{
    private readonly bool _runtime;
    public SectorEnvironmentJsonConverter() : this(runtime: true) { }
    internal SectorEnvironmentJsonConverter(bool runtime) => _runtime = runtime;
    /// <summary>
    /// Makes a JSON null reach Read, where it is rejected instead of becoming a null section.
    /// </summary>
    public override bool HandleNull => true;
    public override SectorEnvironmentConfig Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        try { return ReadSection(ref reader, options); }
        catch (JsonException e) { throw new JsonException("sector.environment: " + e.Message, e); }
        catch (FieldValidationException e) { throw new JsonException("sector.environment: " + e.Message, e); }
        catch (NotSupportedException e) { throw new JsonException("sector.environment: unsupported or missing typed discriminator: " + e.Message, e); }
    }
    private SectorEnvironmentConfig ReadSection(ref Utf8JsonReader reader, JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.StartObject) throw new JsonException("Expected environment object; null is not an omitted section");
        var value = new SectorEnvironmentConfig(); var seen = new HashSet<string>(StringComparer.Ordinal);
        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndObject)
            {
                // Unknown and repeated names have already thrown, so a count of 3 means all three
                // members appeared.
                if (seen.Count != 3) throw new JsonException("Required base, definitions and instances");
                if (_runtime) SectorEnvironmentRuntime.Validate(value, SectorEnvironmentRuntime.LegacyBaseEnvironment(), null); else if (value.Base is null) throw new JsonException("Expected base object");
                return value;
            }
            if (reader.TokenType != JsonTokenType.PropertyName) throw new JsonException("Expected environment member");
            // Names compare ordinally, so Base counts as an unknown member, not as base.
            var name = reader.GetString()!; if (!seen.Add(name)) throw new JsonException("Duplicate environment member " + name);
            // Moves to the member's value, so each reader below starts on its first token.
            if (!reader.Read()) throw new JsonException("Incomplete environment");
            switch (name)
            {
                case "base": ConfigJson.ReadEnvironmentBase(ref reader, options, value); break;
                case "definitions": value.Definitions = ReadArray<FieldDefinition>(ref reader, options, 64, name); break;
                case "instances": value.Instances = ReadArray<FieldInstance>(ref reader, options, 128, name); break;
                default: throw new JsonException("Unknown environment member " + name);
            }
        }
        throw new JsonException("Incomplete environment");
    }
    private T[] ReadArray<T>(ref Utf8JsonReader reader, JsonSerializerOptions options, int limit, string path) where T : class
    {
        if (reader.TokenType != JsonTokenType.StartArray) throw new JsonException(path + " must be an array");
        var values = new List<T>();
        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndArray) return values.ToArray();
            if (_runtime)
            {
                // Checked before each element is read, so with a limit of 64 the 65th definition
                // fails.
                if (values.Count == limit) throw new JsonException(path + " count exceeds " + limit);
                // The reader is a struct passed by value, so the preflight scans a copy and the
                // element is then deserialized from the unchanged position.
                PreflightIds(reader, path + "[" + values.Count + "]");
            }
            var value = JsonSerializer.Deserialize<T>(ref reader, options); if (value is null) throw new JsonException(path + "[" + values.Count + "] must be an object");
            values.Add(value);
        }
        throw new JsonException("Incomplete " + path);
    }
    private static void PreflightIds(Utf8JsonReader reader, string path)
    {
        if (reader.TokenType != JsonTokenType.StartObject) throw new JsonException(path + " must be an object");
        int objectDepth = reader.CurrentDepth; Span<byte> scratch = stackalloc byte[64];
        while (reader.Read())
        {
            // The depth comparison ignores the ends of nested objects, so the scan stops only at
            // the element's own closing brace.
            if (reader.TokenType == JsonTokenType.EndObject && reader.CurrentDepth == objectDepth) return;
            // Any property named definitionId or fieldId is checked, at any nesting depth; all
            // other tokens are simply stepped over.
            if (reader.TokenType != JsonTokenType.PropertyName || (!reader.ValueTextEquals("definitionId") && !reader.ValueTextEquals("fieldId"))) continue;
            if (!reader.Read() || reader.TokenType != JsonTokenType.String) throw new JsonException(path + ": expected ID string");
            // CopyString writes the unescaped ID into the 64-byte buffer and throws
            // ArgumentException when it does not fit; a return of 0 means an empty string.
            try { if (reader.CopyString(scratch) == 0) throw new JsonException(path + ": empty ID"); }
            catch (ArgumentException e) { throw new JsonException(path + ": ID exceeds 64 UTF-8 bytes", e); }
        }
        throw new JsonException("Incomplete " + path);
    }
    public override void Write(Utf8JsonWriter writer, SectorEnvironmentConfig value, JsonSerializerOptions options)
    {
        if (value is null) { writer.WriteNullValue(); return; }
        writer.WriteStartObject();
        writer.WritePropertyName("base"); JsonSerializer.Serialize(writer, value.Base, options);
        writer.WritePropertyName("definitions"); JsonSerializer.Serialize(writer, value.Definitions, options);
        writer.WritePropertyName("instances"); JsonSerializer.Serialize(writer, value.Instances, options);
        writer.WriteEndObject();
    }
}
