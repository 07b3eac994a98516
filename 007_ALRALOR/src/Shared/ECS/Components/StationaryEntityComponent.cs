using Entitas;

namespace ALRALOR.Shared.ECS.Components
{
    /// <summary>Tag: a stationary entity (ADR-030); flight, wall and wrap systems skip it.</summary>
    public sealed class StationaryEntityComponent : IComponent
    {
    }
}
