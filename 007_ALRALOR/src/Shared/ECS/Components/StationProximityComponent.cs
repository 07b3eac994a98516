using Entitas;
using System.Collections.Generic;

namespace ALRALOR.Shared.ECS.Components
{
    /// <summary>Per-station zone state of a pilot and the events not yet sent (ADR-030).</summary>
    public sealed class StationProximityComponent : IComponent
    {
        public Dictionary<int, StationProximityState> ByStationId = new Dictionary<int, StationProximityState>();
        /// <summary>Filled by StationProximitySystem, drained by StationProximityEmissionSystem; never null.</summary>
        public List<StationProximityEvent> PendingEvents = new List<StationProximityEvent>();
    }
}
