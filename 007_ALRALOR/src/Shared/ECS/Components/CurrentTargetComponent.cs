using Entitas;

namespace ALRALOR.Shared.ECS.Components
{
    /// <summary>The pilot's chosen navigation target (ADR-032).</summary>
    public sealed class CurrentTargetComponent : IComponent
    {
        public TargetKind Kind;
        public int ProjectId;
        public uint ContractId;
    }
}
