/*
 * Describes how an initial connection attempt ended, as an outcome, a reason string and the client
 * and server protocol versions. The constructor is private, so values come only from the static
 * factories. The string constants are reason codes a caller can pass to those factories.
 */
namespace ALRALOR.Network
{
    internal readonly struct InitialConnectionResult
    {
        /// <summary>
        /// Reason codes for the factories' reason argument. Accepted always carries an empty
        /// reason.
        /// </summary>
        public const string HandshakeTimeoutReason = "handshake_timeout";
        public const string SocketOpenTimeoutReason = "socket_open_timeout";
        public const string RequestNotSentReason = "request_not_sent";
        public const string ClosedBeforeSignInReason = "closed_before_sign_in";
        public const string SocketClosedReason = "socket_closed";
        public const string PublicWorldLocalEndpointReason = "public_world_local_endpoint";

        private InitialConnectionResult(
            InitialConnectionOutcome outcome,
            string reason,
            uint clientProtocolVersion,
            uint serverProtocolVersion)
        {
            Outcome = outcome;
            // A null reason becomes an empty string, so Reason is never null on any value built by
            // a factory.
            Reason = reason ?? string.Empty;
            ClientProtocolVersion = clientProtocolVersion;
            ServerProtocolVersion = serverProtocolVersion;
        }

        public InitialConnectionOutcome Outcome { get; }
        public string Reason { get; }
        public uint ClientProtocolVersion { get; }
        public uint ServerProtocolVersion { get; }

        public static InitialConnectionResult Accepted()
        {
            // Accepted records no versions, so both are 0.
            return new InitialConnectionResult(InitialConnectionOutcome.Accepted, string.Empty, 0u, 0u);
        }

        public static InitialConnectionResult Unavailable(string reason)
        {
            // Unavailable and HandshakeRejected pass the same fixed client version and a server
            // version of 0. Only the outcome differs between them.
            return new InitialConnectionResult(
                InitialConnectionOutcome.Unavailable,
                reason,
                31u,
                0u);
        }

        public static InitialConnectionResult HandshakeRejected(string reason)
        {
            return new InitialConnectionResult(
                InitialConnectionOutcome.HandshakeRejected,
                reason,
                31u,
                0u);
        }

        public static InitialConnectionResult VersionMismatch(
            uint clientProtocolVersion,
            uint serverProtocolVersion,
            string reason)
        {
            // Only this factory takes both versions from the caller, so a mismatch can report the
            // actual pair.
            return new InitialConnectionResult(
                InitialConnectionOutcome.VersionMismatch,
                reason,
                clientProtocolVersion,
                serverProtocolVersion);
        }
    }
}
