namespace ALRALOR.Shared.ECS
{
    /// <summary>
    /// Asteroid body material (serialized by name). None is the unset value; the wire packs the
    /// four real materials as 1..4 (AsteroidSurfaceWire).
    /// </summary>
    public enum AsteroidMaterial
    {
        None = 0,
        Stone = 1,
        Ice = 2,
        Resin = 3,
        Metal = 4
    }

    /// <summary>
    /// Asteroid surface state (serialized by name). None is the unset value; the wire packs the four
    /// real states as 1..4 (AsteroidSurfaceWire).
    /// </summary>
    public enum AsteroidSurfaceState
    {
        None = 0,
        Hard = 1,
        Loose = 2,
        Depleted = 3,
        Fractured = 4
    }
}
