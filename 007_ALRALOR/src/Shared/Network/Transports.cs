namespace ALRALOR.Shared.Network.Transport;

/// <summary>The transport names a client states in ConnectionRequestProto.TransportType.</summary>
public static class Transports
{
    public const string WebSocket = "websocket";
}
