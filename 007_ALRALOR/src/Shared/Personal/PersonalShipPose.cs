namespace ALRALOR.Shared.Personal;

/// <summary>
/// Whole-ship restorable pose: spatial location plus linear/angular velocity from delta-physics.
/// Non-finite session values are rejected at the save boundary even if substituted by an L1 fake.
/// </summary>
public sealed record PersonalShipPose(
    int SectorId,
    float X,
    float Y,
    float Heading,
    float VelocityX,
    float VelocityY,
    float AngularVelocity,
    // L2 margin: disposable dock state may exist only while it agrees with sector/station/pose.
    bool Docked = false,
    int StationId = 0)
{
    /// <summary>
    /// Checks only the float fields; SectorId, Docked and StationId are not validated here.
    /// </summary>
    public bool IsFinite => float.IsFinite(X) && float.IsFinite(Y) && float.IsFinite(Heading) &&
                            float.IsFinite(VelocityX) && float.IsFinite(VelocityY) &&
                            float.IsFinite(AngularVelocity);
}
