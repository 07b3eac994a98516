using Entitas;

namespace ALRALOR.Shared.ECS.Components
{
    /// <summary>Link to the ship's power/thermal runtime state (ADR-056).</summary>
    public sealed class PowerThermalRuntimeComponent : IComponent
    {
        public F2ShipRuntimeStore Store;
        public F2RuntimeKey Key;
    }
}
