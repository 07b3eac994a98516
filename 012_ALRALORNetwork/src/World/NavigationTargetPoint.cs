using UnityEngine;

namespace ALRALOR.Network.World
{
    /// <summary>What the session targets: a contract's destination station or a project's object.</summary>
    public readonly struct NavigationTargetAddress
    {
        public NavigationTargetAddress(NavigationTargetKind kind, int sectorId, string key)
        {
            Kind = kind;
            SectorId = sectorId;
            Key = key ?? string.Empty;
        }

        public NavigationTargetKind Kind { get; }
        public int SectorId { get; }
        public string Key { get; }
    }

    /// <summary>
    /// The point to steer to for the current target: the object itself in this sector, or the
    /// gate toward its sector (ViaGate). None has no point.
    /// </summary>
    public readonly struct NavigationTargetPoint
    {
        public static readonly NavigationTargetPoint None = default;

        public NavigationTargetPoint(NavigationTargetKind kind, Vector2 position, string key, string name,
            bool viaGate, float distance)
        {
            Kind = kind;
            Position = position;
            key_ = key;
            name_ = name;
            ViaGate = viaGate;
            Distance = distance;
        }

        private readonly string key_;
        private readonly string name_;

        public NavigationTargetKind Kind { get; }
        public Vector2 Position { get; }
        public string Key => key_ ?? string.Empty;
        public string Name => name_ ?? string.Empty;
        public bool ViaGate { get; }
        /// <summary>Distance from the ship, metres.</summary>
        public float Distance { get; }
        public bool HasPoint => Kind != NavigationTargetKind.None;
        public string DistanceText => HasPoint ? ShownDistance.Format(Distance) : string.Empty;
    }
}
