/*
 * Declares field definitions, the payload types for definitions and instances, and the field
 * validation exception. A definition ties an id to a family and a family payload. Dust and
 * EM-storm definition payloads hold no values, and their instance payloads hold attenuation and
 * peak power. Thermal, solar wind and resistance values sit on the definition payload.
 */
namespace ALRALOR.Shared.Fields;

public abstract class FieldPayload { protected FieldPayload() { } }
public sealed class DustPayload : FieldPayload { public DustPayload() { } }
public sealed class EmStormPayload : FieldPayload { public EmStormPayload() { } }
public abstract class FieldInstancePayload { protected FieldInstancePayload() { } }
public sealed class DustInstancePayload : FieldInstancePayload { public double VisualAttenuationPerKm { get; set; } public DustInstancePayload(double visualAttenuationPerKm) => VisualAttenuationPerKm = visualAttenuationPerKm; }
public sealed class EmStormInstancePayload : FieldInstancePayload { public double PeakPowerW { get; set; } public EmStormInstancePayload(double peakPowerW) => PeakPowerW = peakPowerW; }
public sealed class ThermalPayload : FieldPayload { public double DeltaTemperatureK { get; set; } public ThermalPayload(double deltaTemperatureK) => DeltaTemperatureK = deltaTemperatureK; }
public sealed class SolarWindPayload : FieldPayload { public double Strength { get; set; } public SolarWindPayload(double strength) => Strength = strength; }
public sealed class ResistancePayload : FieldPayload { public double ResistanceCoefficient { get; set; } public ResistancePayload(double resistanceCoefficient) => ResistanceCoefficient = resistanceCoefficient; }

public sealed class FieldDefinition
{
    public string DefinitionId { get; set; }
    public FieldFamily Family { get; set; }
    public FieldPayload Payload { get; set; }
    public FieldDefinition(string definitionId, FieldFamily family, FieldPayload payload) { DefinitionId = definitionId; Family = family; Payload = payload; }
}

public sealed class FieldValidationException : ArgumentException
{
    public string Path { get; }
    public string Reason { get; }
    /// <summary>
    /// The message joins path and reason with a colon, and both stay available separately for
    /// callers that inspect them.
    /// </summary>
    public FieldValidationException(string path, string reason) : base(path + ": " + reason) { Path = path; Reason = reason; }
}
