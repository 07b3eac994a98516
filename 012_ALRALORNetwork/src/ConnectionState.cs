#nullable enable

namespace ALRALOR.Network
{
    /// <summary>
    /// Connection lifecycle states surfaced to UI controllers.
    /// </summary>
    public enum ConnectionState
    {
        /// <summary>
        /// No connection attempt has started yet.
        /// </summary>
        Idle,

        /// <summary>
        /// Values after Idle follow the connection lifecycle; UI controllers switch on each member,
        /// so a new state needs handling there.
        /// </summary>
        Connecting,
        Connected,
        Degraded,
        Reconnecting,
        Failed,
        Fatal,
    }
}
