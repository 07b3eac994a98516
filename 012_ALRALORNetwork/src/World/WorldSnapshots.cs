/*
 * Plain data structs for world objects: asteroids, decorations, jump gates, platforms, stations
 * and remote entities, together with the entity kind enum and the hold actions for presenting an
 * entity. All of them are mutable structs, so assigning one copies every field.
 */
using UnityEngine;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS;

namespace ALRALOR.Network.World
{
    public struct AsteroidSnapshot
    {
        public uint EntityId;
        public Vector2 Position;
        public Vector2 Velocity;
        public float Rotation;
        public float AngularVelocity;
        public float Radius;
        /// <summary>
        /// Nullable, so an asteroid may arrive with no surface data.
        /// </summary>
        public AsteroidSurface? Surface;
    }

    /// <summary>
    /// Holds the motion fields of an asteroid snapshot without Surface.
    /// </summary>
    public struct AsteroidVisualState
    {
        public uint EntityId;
        public Vector2 Position;
        public float Rotation;
        public Vector2 Velocity;
        public float AngularVelocity;
        public float Radius;
    }

    public struct DecorationSnapshot
    {
        public uint Id;
        public Vector2 Position;
        public float RotationDeg;
        public float SizeM;
        public string VisualProfile;
        public string ShipConfigRef;
    }

    public struct JumpGateSnapshot
    {
        public uint Id;
        public Vector2 Position;
        public int DestinationSectorId;
        public int DestinationJumpPointId;
        public float RotationDeg;
        /// <summary>
        /// Caliber and Condition come from the shared config namespace.
        /// </summary>
        public GateCaliber Caliber;
        public GateCondition Condition;
        public bool IsActive;
        /// <summary>
        /// Activation range in metres, given with the gate's active flag.
        /// </summary>
        public float ActivationRangeM;
        public string SignText;
        public string DestinationName;
    }

    public struct PlatformSnapshot
    {
        public Vector2 Position;
        public float RotationDeg;
        public float SizeM;
        public string ShipConfigRef;
    }

    public struct StationSnapshot
    {
        public uint Id;
        public Vector2 Position;
        public float RotationDeg;
        public string VisualProfile;
        public string Name;
        /// <summary>
        /// Distances are in metres and the speed threshold in metres per second, as the suffixes on
        /// the names show.
        /// </summary>
        public float DockRadiusM;
        public float CommunicationZoneRadiusM;
        public float DockSpeedThresholdMps;
    }

    public struct RemoteEntityState
    {
        public string HullId;
        public Vector2 Position;
        public Vector2 Velocity;
        public float Rotation;
        public float AngularVelocity;
    }

    /// <summary>
    /// Unknown is 0, the value of an unset kind.
    /// </summary>
    public enum RemoteEntityKind
    {
        Unknown = 0,
        OtherShip = 1,
        Station = 2,
        InactiveShip = 3,
        Asteroid = 4,
        AbandonedPlatform = 5,
        CargoDecoration = 6,
        JumpGate = 7,
    }

    /// <summary>
    /// PresentWithFresh is 0, the value a default hold action takes.
    /// </summary>
    public enum EntityHoldAction
    {
        PresentWithFresh = 0,
        PresentWithCached = 1,
        Defer = 2,
    }
}
