/*
 * Builds one shared, frozen set of serializer options for personal state files: camelCase names,
 * indented output and enums by name. Two type-info modifiers tighten the F2 record types and leave
 * out their absent nodes.
 */
using System;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using ALRALOR.Shared.Personal;

namespace ALRALOR.Server.Personal;

internal static class PersonalStateJson
{
    internal static JsonSerializerOptions Options { get; } = CreateOptions();

    private static JsonSerializerOptions CreateOptions()
    {
        var options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };
        options.TypeInfoResolver = new DefaultJsonTypeInfoResolver
        {
            Modifiers = { OmitAbsentF2Nodes, RequireF2RecordFields },
        };
        // No naming policy and allowIntegerValues false: enums are written with their member
        // names, and a number in place of an enum name fails to read.
        options.Converters.Add(new JsonStringEnumConverter(null, false));
        options.Converters.Add(new F2ShipCheckpointJsonConverter());
        // The shared instance is frozen, so any later attempt to change it throws.
        options.MakeReadOnly();
        return options;
    }

    private static void RequireF2RecordFields(JsonTypeInfo info)
    {
        if (info.Type != typeof(F2RetirementReceiptV1) &&
            info.Type != typeof(F2SettledCargoV1) &&
            info.Type != typeof(RetiredShipData) &&
            info.Type != typeof(F2ServiceLedger) &&
            info.Type != typeof(F2ServiceReceiptV1) &&
            info.Type != typeof(F2ServiceLineV1))
            return;
        // For these six types, either an unknown JSON property or a missing one fails
        // deserialization.
        info.UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow;
        foreach (var property in info.Properties)
            property.IsRequired = true;
    }

    // Пустые F2-ноды не записываются, чтобы legacy-состав сохранялся без них.
    private static void OmitAbsentF2Nodes(JsonTypeInfo info)
    {
        if (info.Type != typeof(OwnedFleetData) &&
            info.Type != typeof(OwnedShipData) &&
            info.Type != typeof(ContractSessionData))
            return;
        foreach (var property in info.Properties)
            if (property.Name is "retiredShips" or "f2" or "serviceLedger" or "lastDock")
                property.ShouldSerialize = static (_, value) => value != null;
    }
}
