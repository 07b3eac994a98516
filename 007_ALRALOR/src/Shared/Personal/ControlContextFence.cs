using System;

namespace ALRALOR.Shared.Personal
{
    /// <summary>
    /// Monotonic authority for the one active command recipient.
    /// Only a fresh post-snapshot take-control handshake may widen the fence;
    /// regular input can prove that a context is current, never create it.
    /// Equal metadata with a changed ship selector is therefore rejected.
    /// </summary>
    public sealed class ControlContextFence
    {
        string _generation = String.Empty;
        UInt64 _version;
        string _ship = String.Empty;

        public Boolean Accepts(String generation, UInt64 version, String ship)
        {
            // A fence with version 0 has never been confirmed, so it accepts nothing.
            return _version != 0UL
                && generation == _generation
                && version == _version
                && ship == _ship;
        }

        /// <summary>
        /// A snapshot advances the fence only when its authority is greater than
        /// or exactly equal to the current one. An older authority is stale even
        /// when the version number is numerically high.
        /// </summary>
        public Boolean Confirm(String generation, UInt64 version, String ship, Boolean handshake)
        {
            // Empty ids and version 0 are never accepted, which keeps 0 meaning "not confirmed" in
            // Accepts.
            if (String.IsNullOrEmpty(generation) || String.IsNullOrEmpty(ship) || version == 0UL)
                return false;
            if (!handshake)
            {
                // Without a handshake, only the same generation at an equal or higher version may
                // be confirmed; at the same version the ship must not change.
                if (generation != _generation
                    || version < _version
                    || (version == _version && ship != _ship))
                    return false;
            }
            _generation = generation;
            _version = version;
            _ship = ship;
            return true;
        }
    }
}
