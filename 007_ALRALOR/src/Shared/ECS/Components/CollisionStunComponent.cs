using Entitas;

namespace ALRALOR.Shared.ECS.Components
{
    /// <summary>Stun after a collision and the energy that caused it.</summary>
    public sealed class CollisionStunComponent : IComponent
    {
        public float TimeLeft_s;
        public float CollisionEnergy_J;
    }
}
