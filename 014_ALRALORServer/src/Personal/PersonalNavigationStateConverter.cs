/*
 * Reads and writes a navigation target as a JSON object with a string kind and, depending on that
 * kind, a contractId or projectKey. Malformed input yields null instead of an exception, and Write
 * emits only the field that belongs to the kind.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using ALRALOR.Shared.Personal;

namespace ALRALOR.Server.Personal;

/// <summary>Неизвестный или некорректный Kind отвергается явно (null),
/// без падения всей загрузки.</summary>
internal sealed class PersonalNavigationStateConverter : JsonConverter<PersonalNavigationState>
{
    public override PersonalNavigationState Read(
        ref Utf8JsonReader reader,
        Type type,
        JsonSerializerOptions options)
    {
        // Parsing the whole value first moves the reader past it, so an early null return still
        // leaves the reader positioned for the rest of the document.
        using var document = JsonDocument.ParseValue(ref reader);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("kind", out var kindElement) ||
            kindElement.ValueKind != JsonValueKind.String ||
            !Enum.TryParse<PersonalNavigationKind>(kindElement.GetString(), out var kind) ||
            kindElement.GetString() != kind.ToString())
            return null;
        uint contractId = 0;
        string projectKey = null;
        // An absent contractId stays 0. A present one must be a number that fits uint, so -1 or
        // 2.5 rejects the whole target.
        if (root.TryGetProperty("contractId", out var contractElement))
        {
            if (contractElement.ValueKind != JsonValueKind.Number ||
                !contractElement.TryGetUInt32(out contractId))
                return null;
        }
        // projectKey may be absent or JSON null; either leaves it null.
        if (root.TryGetProperty("projectKey", out var projectElement) &&
            projectElement.ValueKind is not JsonValueKind.Null)
        {
            if (projectElement.ValueKind != JsonValueKind.String)
                return null;
            projectKey = projectElement.GetString();
        }
        var value = new PersonalNavigationState(kind, contractId, projectKey);
        // IsValid makes the final decision on the combination of kind and fields.
        return value.IsValid ? value : null;
    }

    public override void Write(
        Utf8JsonWriter writer,
        PersonalNavigationState value,
        JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteString("kind", value.Kind.ToString());
        if (value.Kind == PersonalNavigationKind.Contract)
            writer.WriteNumber("contractId", value.ContractId);
        if (value.Kind == PersonalNavigationKind.Project)
            writer.WriteString("projectKey", value.ProjectKey);
        writer.WriteEndObject();
    }
}
