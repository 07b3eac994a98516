using Entitas;

namespace ALRALOR.Shared.ECS.Components
{
    /// <summary>The ship's cargo bay (ADR-006 volume_3 §5.1).</summary>
    public sealed class CargoHoldComponent : IComponent
    {
        public CargoBay Bay = new CargoBay();
    }
}
