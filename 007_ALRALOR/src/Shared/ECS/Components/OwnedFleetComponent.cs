/*
 * Holds the pilot's fleet as one OwnedFleetData value, with no logic.
 */
using Entitas;
using ALRALOR.Shared.Personal;

namespace ALRALOR.Shared.ECS.Components
{
    /// <summary>The pilot's fleet (ADR-049).</summary>
    public sealed class OwnedFleetComponent : IComponent
    {
        public OwnedFleetData State;
    }
}
