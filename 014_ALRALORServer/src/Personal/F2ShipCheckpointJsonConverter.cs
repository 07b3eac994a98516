/*
 * Moves a ship's f2 node between the state file's JSON and F2ShipCheckpointData. Reading hands the
 * node's raw text to the strict F2 tree parser, and writing emits the checkpoint's canonical JSON
 * as is.
 */
namespace ALRALOR.Server.Personal;

using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using ALRALOR.Shared.Personal;
using ALRALOR.Shared.PowerThermal.Flight;

/// <summary>
/// Узел f2 борта в файле состояния: читается строгим деревом F2 и пишется каноническим JSON
/// checkpoint'а.
/// </summary>
internal sealed class F2ShipCheckpointJsonConverter : JsonConverter<F2ShipCheckpointData>
{
    public override F2ShipCheckpointData Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using var document = JsonDocument.ParseValue(ref reader);
        try
        {
            return new F2ShipCheckpointData(F2JsonTree.Parse(document.RootElement.GetRawText()));
        }
        catch (F2FlightRefusalException exception)
        {
            // Wrapping the F2 refusal in a JsonException makes a rejected f2 node fail the
            // surrounding deserialization the way any other malformed JSON would.
            throw new JsonException("узел f2: " + exception.Message, exception);
        }
    }

    /// <summary>
    /// WriteRawValue inserts the text unchanged; with its default arguments the writer still
    /// validates it as JSON.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, F2ShipCheckpointData value, JsonSerializerOptions options)
        => writer.WriteRawValue(value.CanonicalJson());
}
