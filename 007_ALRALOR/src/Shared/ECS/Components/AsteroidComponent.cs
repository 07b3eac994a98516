using Entitas;

namespace ALRALOR.Shared.ECS.Components
{
    /// <summary>Asteroid size, type and optional surface.</summary>
    public sealed class AsteroidComponent : IComponent
    {
        public float Radius_m;
        public int AsteroidType;
        public AsteroidSurface? Surface;
    }
}
