using Entitas;

namespace ALRALOR.Shared.ECS.Components
{
    /// <summary>Current mass and moment of inertia.</summary>
    public sealed class MassComponent : IComponent
    {
        public float Mass_kg;
        public float Inertia_kgm2;
    }
}
