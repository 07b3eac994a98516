using Entitas;

namespace ALRALOR.Shared.ECS.Components
{
    /// <summary>Tag: a ship without a connected pilot (ADR-014).</summary>
    public sealed class InactiveShipComponent : IComponent
    {
    }
}
