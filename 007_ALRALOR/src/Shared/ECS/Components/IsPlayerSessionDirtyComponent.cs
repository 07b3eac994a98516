using Entitas;

namespace ALRALOR.Shared.ECS.Components
{
    /// <summary>Tag: the player session snapshot must be sent on the next tick (S3-A).</summary>
    public sealed class IsPlayerSessionDirtyComponent : IComponent
    {
    }
}
