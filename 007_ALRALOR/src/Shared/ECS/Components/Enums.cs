namespace ALRALOR.Shared.ECS.Components
{
    /// <summary>The pilot's location state (ADR-006 volume_3 §14.3).</summary>
    public enum LocationState
    {
        InFlight = 0,
        Docking = 1,
        Docked = 2,
        Undocking = 3,
    }

    /// <summary>Kind of the current target; values 0–3 as TargetKindProto.</summary>
    public enum TargetKind
    {
        Unspecified = 0,
        None = 1,
        Project = 2,
        Contract = 3,
    }

    /// <summary>Specialization of a station (serialized by name).</summary>
    public enum StationSpecialization
    {
        Trade,
        Mining,
    }

    /// <summary>Type of a natural zone (serialized by name).</summary>
    public enum NaturalZoneType
    {
        AsteroidField,
        GAS_CLOUD,
        COLD_REGION,
    }
}
