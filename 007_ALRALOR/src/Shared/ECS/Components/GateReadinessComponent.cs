using Entitas;
using System.Collections.Generic;

namespace ALRALOR.Shared.ECS.Components
{
    /// <summary>Per-gate readiness of a pilot (ADR-030).</summary>
    public sealed class GateReadinessComponent : IComponent
    {
        /// <summary>
        /// Keyed by jump point id; an entry in the Cold state is not sent, the same as no entry.
        /// </summary>
        public Dictionary<int, GateReadinessEntry> ByJumpPointId = new Dictionary<int, GateReadinessEntry>();
    }
}
