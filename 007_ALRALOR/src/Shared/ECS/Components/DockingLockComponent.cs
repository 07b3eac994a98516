using Entitas;

namespace ALRALOR.Shared.ECS.Components
{
    /// <summary>Tag: the ship is frozen by docking or undocking (ADR-030).</summary>
    public sealed class DockingLockComponent : IComponent
    {
    }
}
