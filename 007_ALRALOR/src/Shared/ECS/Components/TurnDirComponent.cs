using Entitas;

namespace ALRALOR.Shared.ECS.Components
{
    /// <summary>Latched turn direction of the yaw law (ADR-048 F5-P4).</summary>
    public sealed class TurnDirComponent : IComponent
    {
        public int Value;
    }
}
