using Entitas;

namespace ALRALOR.Shared.ECS.Components
{
    /// <summary>Time left of the protection after spawn.</summary>
    public sealed class SpawnProtectionComponent : IComponent
    {
        public float TimeLeft_s;
    }
}
