namespace ALRALOR.Shared.ECS.Systems
{
    /// <summary>
    /// Downlink for refusals: sends a ClientError (request kind, reason code, detail) to the owner of
    /// the player entity.
    /// </summary>
    public interface IClientErrorSink
    {
        void SendClientError(GameEntity player, uint requestKind, string reason, string detail);
    }
}
