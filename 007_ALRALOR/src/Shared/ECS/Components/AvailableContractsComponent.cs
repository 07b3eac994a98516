using Entitas;
using System.Collections.Generic;

namespace ALRALOR.Shared.ECS.Components
{
    /// <summary>Offers of the station the pilot is docked at (ADR-006 volume_3 §9.3).</summary>
    public sealed class AvailableContractsComponent : IComponent
    {
        public StationAddress Station = StationAddress.None;
        public List<ContractCard> Cards = new List<ContractCard>();
        public double GeneratedAtMs;
        public double LastRefreshAtMs;
    }
}
