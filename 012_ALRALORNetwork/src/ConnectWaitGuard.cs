namespace ALRALOR.Network
{
    /// <summary>
    /// Which phase the app is currently waiting on for its initial server connection.
    /// </summary>
    internal enum ConnectWaitPhase
    {
        /// <summary>
        /// Not currently waiting on a connection.
        /// </summary>
        Idle,

        /// <summary>A socket open was requested and has not completed yet.</summary>
        SocketOpen,

        /// <summary>The socket is open and the handshake awaits an accept/reject result.</summary>
        AwaitingAccept,
    }

    /// <summary>
    /// Which bound just fired; <see cref="None"/> while time remains.
    /// </summary>
    internal enum ConnectWaitExpiry
    {
        /// <summary>
        /// Time remains within the current phase.
        /// </summary>
        None,
        SocketOpenTimeout,
        HandshakeTimeout,
    }

    /// <summary>
    /// Outcome of the initial gameplay connection.
    /// </summary>
    internal enum InitialConnectionOutcome
    {
        /// <summary>
        /// Outcomes after Accepted are distinct kinds of failure to connect.
        /// </summary>
        Accepted,
        Unavailable,
        HandshakeRejected,
        VersionMismatch,
    }
}
