using ALRALOR.Shared.Proto;

namespace ALRALOR.Shared.Paint;

/// <summary>
/// Downstream hit-response uses a ship's paint resilience, but the World manifold remains
/// the sole measurement source and the response remains server-authoritative.
/// </summary>
public interface ILivingPaintContactSink
{
    /// <summary>
    /// The event is passed by readonly reference, so the sink cannot change the caller's copy.
    /// </summary>
    void OnLivingPaintContact(in LivingPaintCollisionEvent contactEvent);
}

public enum WearMarkKind : byte
{
    /// <summary>
    /// Starts at 1, so a default value of 0 names no mark.
    /// </summary>
    Scratch = 1
}
