namespace ALRALOR.Shared.ECS.Components
{
    /// <summary>A contract offer shown at a station (ADR-006 volume_3 §9.3).</summary>
    public sealed class ContractCard
    {
        public uint ContractId;
        public string Type = string.Empty;
        public StationAddress Origin = StationAddress.None;
        public StationAddress Destination = StationAddress.None;
        public string CargoTypeId = string.Empty;
        public float ScuTotal;
        public long Reward;
        public long Deposit;
        public double DeadlineGameTimeS;
        public string Level = string.Empty;
        public bool IsClassLocked;
        public bool IsFtueStarter;
        public string AuthorName = string.Empty;
    }

    /// <summary>Route hint of a contract in another sector: the first exit gate and the distance left beyond it.</summary>
    public readonly record struct ContractRouteHint(int GateJumpPointId, float RemainingM);
}
