namespace ALRALOR.Shared.Paint;

/// <summary>
/// One ship contact as measured by the collision system, passed by readonly reference to
/// <see cref="ILivingPaintContactSink"/>. AuthorityScope names the world that measured it; a sink
/// ignores contacts without one.
/// </summary>
public readonly struct LivingPaintCollisionEvent
{
    public LivingPaintCollisionEvent(
        int shipEntityId,
        int counterpartId,
        QuantizedWearCoordinate coordinate,
        float collisionEnergyJ,
        float closingSpeedMetersPerSecond,
        float tangentialSpeedMetersPerSecond,
        object? authorityScope = null)
    {
        ShipEntityId = shipEntityId;
        CounterpartId = counterpartId;
        Coordinate = coordinate;
        CollisionEnergyJ = collisionEnergyJ;
        ClosingSpeedMetersPerSecond = closingSpeedMetersPerSecond;
        TangentialSpeedMetersPerSecond = tangentialSpeedMetersPerSecond;
        AuthorityScope = authorityScope;
    }

    public int ShipEntityId { get; }
    public int CounterpartId { get; }
    public QuantizedWearCoordinate Coordinate { get; }
    public float CollisionEnergyJ { get; }
    public float ClosingSpeedMetersPerSecond { get; }
    public float TangentialSpeedMetersPerSecond { get; }
    public object? AuthorityScope { get; }
}
