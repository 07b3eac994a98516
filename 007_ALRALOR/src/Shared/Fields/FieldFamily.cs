namespace ALRALOR.Shared.Fields;

/// <summary>
/// Field family; the numeric values are the family codes of the canonical bytes
/// (SectorEnvironmentRuntime) and of the field-checkpoint wire.
/// </summary>
public enum FieldFamily
{
    Thermal = 0,
    SolarWind = 1,
    ResistiveMedium = 2,
    Dust = 3,
    EmStorm = 4,
    ResourceArea = 5
}

/// <summary>Field topology; the numeric values are the topology codes of the canonical bytes and the wire.</summary>
public enum FieldShapeKind
{
    Circle = 0,
    Annulus = 1,
    Ellipse = 2,
    Strip = 3
}

/// <summary>What a resource area holds; 0 is no content and is refused (canonical bytes carry the code).</summary>
public enum ResourceAreaContent
{
    Ore = 1,
    Debris = 2
}

/// <summary>Deterministic environment query over a sector's fields.</summary>
public interface IEnvironmentSource
{
    /// <summary>
    /// Writes every contribution of positive weight into buffer and returns the reduced sample;
    /// throws FieldBufferTooSmallException when buffer is too short.
    /// </summary>
    EnvironmentSample Query(EnvironmentQuery query, FieldContribution[] buffer);
}
