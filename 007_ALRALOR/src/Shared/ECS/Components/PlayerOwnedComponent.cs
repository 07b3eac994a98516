using Entitas;

namespace ALRALOR.Shared.ECS.Components
{
    /// <summary>Marks an entity as a player's ship.</summary>
    public sealed class PlayerOwnedComponent : IComponent
    {
        public int PlayerId;
    }
}
