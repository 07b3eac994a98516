/*
 * Pairs an accept-or-reject verdict with an optional message byte array.
 */
using ALRALOR.Server.Core;

namespace ALRALOR.Server.Network;

internal enum WebSocketAssemblyVerdict
{
    Accept,
    Reject
}

internal readonly record struct WebSocketAssemblyResult(
    WebSocketAssemblyVerdict Verdict,
    byte[]? Message = null);
