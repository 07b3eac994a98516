using ALRALOR.Shared.Sky.V5.Relativity;

namespace ALRALOR.Game
{
    /// <summary>
    /// Narrow provider for the local receiver used by celestial pose evaluation.
    /// Callers may request only a derived relativistic view context from this
    /// interface.
    /// </summary>
    public interface ICelestialViewContextSource
    {
        /// <summary>
        /// Read on each pose evaluation; implementations return the current value.
        /// </summary>
        RelativisticViewContext CurrentViewContext { get; }
    }
}
