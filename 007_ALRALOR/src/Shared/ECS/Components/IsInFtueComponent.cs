using Entitas;

namespace ALRALOR.Shared.ECS.Components
{
    /// <summary>Tag: the pilot is in the first-time user experience (ADR-017 §4.18). No fields: presence is the flag.</summary>
    public sealed class IsInFtueComponent : IComponent
    {
    }
}
