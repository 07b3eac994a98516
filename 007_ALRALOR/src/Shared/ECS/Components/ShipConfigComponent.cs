using Entitas;
using ALRALOR.Shared.Ships;

namespace ALRALOR.Shared.ECS.Components
{
    /// <summary>The ship's configuration (hull, geometry, propulsion).</summary>
    public sealed class ShipConfigComponent : IComponent
    {
        public ShipConfig Config;
    }
}
