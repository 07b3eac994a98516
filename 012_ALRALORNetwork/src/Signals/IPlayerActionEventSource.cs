#nullable enable

using System;

namespace ALRALOR.Network.Signals
{
    /// <summary>
    /// Source of player action events.
    /// </summary>
    public interface IPlayerActionEventSource
    {
        /// <summary>
        /// Raised when a player action occurs.
        /// </summary>
        event Action<PlayerActionEvent>? ActionOccurred;
    }
}
