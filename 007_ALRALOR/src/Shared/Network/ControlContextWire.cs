using ALRALOR.Shared.Proto;

namespace ALRALOR.Shared.Network;

/// <summary>
/// Each call builds a new message, so the input context is never modified.
/// </summary>
public static class ControlContextWire
{
    /* Ordinary recipients get a fresh copy that carries only the session generation, the version and the
     * ship instance. */
    public static ControlContextProto? Ordinary(ControlContextProto? context) =>
        context is null
            ? null
            : new()
            {
                SessionGeneration = context.SessionGeneration,
                Version = context.Version,
                ShipInstanceId = context.ShipInstanceId,
            };
}
