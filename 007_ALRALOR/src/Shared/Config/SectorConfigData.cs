using System.Collections.Generic;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.Math;

namespace ALRALOR.Shared.Config
{
    /// <summary>
    /// Authored sector context (ADR-0067): the discrete content of a sector — stations,
    /// natural zones, jump points, decorations and restoration objects.
    /// </summary>
    public sealed class SectorConfigData
    {
        public int SectorId { get; set; }
        public string Name { get; set; } = string.Empty;
        public StationConfigData[] Stations { get; set; } = System.Array.Empty<StationConfigData>();
        public NaturalZoneData[] Zones { get; set; } = System.Array.Empty<NaturalZoneData>();
        public JumpPointData[] JumpPoints { get; set; } = System.Array.Empty<JumpPointData>();
        public DecorationData[] Decorations { get; set; } = System.Array.Empty<DecorationData>();
        public RestorationObjectData[] RestorationObjects { get; set; } =
            System.Array.Empty<RestorationObjectData>();
        /// <summary>
        /// Unlike the arrays above this defaults to null, so readers must allow for a missing
        /// array.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public ResourceAreaZoneConfig[] ResourceAreaZones { get; set; }
        public AbandonedPlatformData Platform { get; set; }
        public SectorEnvironmentConfig Environment { get; set; }
    }

    /// <summary>
    /// Restoration object inside one sector. World coordinates are optional.
    /// </summary>
    public sealed class RestorationObjectData
    {
        public string LogicalObjectId { get; set; } = string.Empty;
        public RestorationObjectKind ObjectKind { get; set; }
        public bool KnownFromStart { get; set; }
        public int ProjectId { get; set; }
        /// <summary>
        /// 0 means the object is not tied to a jump point.
        /// </summary>
        public int JumpPointIdOrZero { get; set; }
        public string WorldObjectKey { get; set; } = string.Empty;
        /// <summary>
        /// Null when the object has no authored position in the world.
        /// </summary>
        public Vector2? Position { get; set; }
        public float InteractionRange_m { get; set; }
        public Dictionary<string, string> NameByLocale { get; set; } = new Dictionary<string, string>();
        public ProjectRequirementData[] Requirements { get; set; } =
            System.Array.Empty<ProjectRequirementData>();
    }

    /// <summary>Resource amount required by a restoration project.</summary>
    public sealed class ProjectRequirementData
    {
        public string ResourceId { get; set; } = string.Empty;
        /// <summary>
        /// long, so large required amounts do not overflow int.
        /// </summary>
        public long Required { get; set; }
        public bool AvailableInDemo { get; set; }
    }

    public sealed class StationConfigData
    {
        public int Id { get; set; }
        public Vector2 Position { get; set; }
        public float Rotation_deg { get; set; } = 0f;
        public StationSpecialization Specialization { get; set; }
        public float DockRadius_m { get; set; }
        public float WelcomeZoneRadius_m { get; set; }
        public float CommunicationZoneRadius_m { get; set; }
        public float DockSpeedThreshold_mps { get; set; }
        public float LeaveHysteresisFactor { get; set; }
        public bool SuppressWelcomeDuringFtue { get; set; }
        public float DockingDuration_s { get; set; }
        public float UndockingDuration_s { get; set; }
        public float UndockExitDistance_m { get; set; }
        public float UndockExitSpeed_mps { get; set; }
        /// <summary>
        /// Player-facing name keyed by locale. Empty = no localized name authored. The
        /// <see cref="NativeLocale"/> key names the native entry.
        /// </summary>
        public Dictionary<string, string> NameByLocale { get; set; } = new Dictionary<string, string>();
        /// <summary>ADR-0062 native locale of the station name.</summary>
        public string NativeLocale { get; set; } = string.Empty;
        /// <summary>Visual profile key of the station.</summary>
        public string VisualProfile { get; set; } = string.Empty;
        /// <summary>
        /// Resource identities produced by active refinery projects. Empty for all other stations.
        /// </summary>
        public List<string> ProducedCargoIds { get; set; } = new List<string>();
    }

    public sealed class NaturalZoneData
    {
        public int ZoneId { get; set; }
        public NaturalZoneType ZoneType { get; set; }
        public Vector2 Center { get; set; }
        public float Radius_m { get; set; }
        public float VisibilityRange_m { get; set; }
        public int Seed { get; set; }
        public float DensityHint { get; set; }
    }

    /// <summary>
    /// Authored derelict platform. Optional: sectors without it have no platform.
    /// </summary>
    public sealed class AbandonedPlatformData
    {
        public Vector2 Position { get; set; }
        public float Rotation_deg { get; set; } = 0f;
        /// <summary>Square side, m.</summary>
        public float Size_m { get; set; }
    }

    /// <summary>
    /// Fixed visual props (ADR-0060).
    /// </summary>
    public sealed class DecorationData
    {
        /// <summary>Explicit server-assigned id.</summary>
        public int Id { get; set; }
        public Vector2 Position { get; set; }
        public float Rotation_deg { get; set; } = 0f;
        /// <summary>Authored view size in metres.</summary>
        public float Size_m { get; set; }
        /// <summary>Key into the renderer's procedural-profile catalog.</summary>
        public string VisualProfile { get; set; } = string.Empty;

    }

    public sealed class JumpPointData
    {
        public int JumpPointId { get; set; }
        /// <summary>0 = нет сектора назначения.</summary>
        public int DestinationSectorIdOrNull { get; set; } = 0;
        /// <summary>Id of the twin gate inside the destination sector. 0 = none.</summary>
        public int DestinationJumpPointIdOrNull { get; set; } = 0;
        public Vector2 Position { get; set; }
        /// <summary>
        /// Must equal the twin gate's rotation + 180° (mod 360°), within 0.01°, when numbers are
        /// validated.
        /// </summary>
        public float Rotation_deg { get; set; } = 0f;
        public GateCaliber Caliber { get; set; }
        public GateCondition Condition { get; set; }
        public float BeaconVisibilityRange_m { get; set; }
        public float ActivationRange_m { get; set; }
        /// <summary>
        /// Only active gates count toward reachability from the start sector; inactive ones only
        /// trigger a warning.
        /// </summary>
        public bool IsActive { get; set; }
        public Dictionary<string, string> SignTextByLocale { get; set; } = new Dictionary<string, string>();
    }
}
