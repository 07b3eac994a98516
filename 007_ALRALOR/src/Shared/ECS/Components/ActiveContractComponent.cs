using Entitas;
using ALRALOR.Shared.Personal;

namespace ALRALOR.Shared.ECS.Components
{
    /// <summary>Snapshot of the accepted contract (ADR-006 volume_3 §9.1).</summary>
    public sealed class ActiveContractComponent : IComponent
    {
        public uint ContractId;
        /// <summary>ship_instance_id of the fleet's active ship at accept time (ADR-049 §3); empty without a fleet.</summary>
        public string CarrierShipInstanceId = string.Empty;
        public string Type = string.Empty;
        public StationAddress Origin = StationAddress.None;
        public StationAddress Destination = StationAddress.None;
        public string CargoTypeId = string.Empty;
        public float ScuTotal;
        public long Reward;
        public long Deposit;
        public double DeadlineGameTimeS;
        public double AcceptedAtGameTimeS;
        public string Level = string.Empty;
        public bool IsFtueStarter;
        public ContractLifecycleState State;
        public double RemainingGameTimeS;
        public double LastClockTimeMs;
    }
}
