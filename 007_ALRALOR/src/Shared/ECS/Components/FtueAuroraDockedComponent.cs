using Entitas;

namespace ALRALOR.Shared.ECS.Components
{
    /// <summary>Tag: the FTUE pilot has docked at Aurora (ADR-017 §4.16).</summary>
    public sealed class FtueAuroraDockedComponent : IComponent
    {
    }
}
