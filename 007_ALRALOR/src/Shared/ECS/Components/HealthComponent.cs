using Entitas;

namespace ALRALOR.Shared.ECS.Components
{
    /// <summary>Hit points.</summary>
    public sealed class HealthComponent : IComponent
    {
        /// <summary>
        /// For the active fleet ship these values replace the health stored in the fleet record.
        /// </summary>
        public float Current_HP;
        public float Max_HP;
    }
}
