/*
 * Picks the world objects one observer can see and packs them into a size-bounded world snapshot
 * for that client. CurrentVisibleSnapshotSource walks the game context and wraps each candidate in
 * a VisibleSnapshotObject carrying a key, a squared distance and a motion flag.
 * WorldSnapshotPacker.Pack then places the owner entity first and fills the remaining budget tier
 * by tier, using the per-client ClientStateHistory. Objects are marked sent only after the final
 * encoded message, with F2 placement applied, fits the overall limit.
 */
using ALRALOR.Shared;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Serialization;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.Proto;

namespace ALRALOR.Server.Network;

/// <summary>
/// Wraps either an entity or an asteroid proto. Exactly one of Entity and Asteroid is set, and the
/// packer's Add and Remove pick the target list from whichever one is non-null.
/// </summary>
internal sealed class VisibleSnapshotObject
{
    public VisibleSnapshotObject(EntitySnapshotProto entity, float distanceSquared)
    {
        Key = new SnapshotObjectKey(SnapshotObjectKind.Entity, entity.EntityId);
        DistanceSquared = distanceSquared;
        // An entity with no velocity message is never moving; otherwise its linear and angular
        // parts, compared against zero, decide.
        IsMoving = entity.Velocity != null &&
                   (entity.Velocity.Linear?.X != 0f || entity.Velocity.Linear?.Y != 0f || entity.Velocity.Angular != 0f);
        Payload = entity;
        Entity = entity;
    }

    public VisibleSnapshotObject(AsteroidProto asteroid, float distanceSquared)
    {
        Key = new SnapshotObjectKey(SnapshotObjectKind.Asteroid, asteroid.EntityId);
        DistanceSquared = distanceSquared;
        IsMoving = asteroid.Velocity != null && (asteroid.Velocity.X != 0f || asteroid.Velocity.Y != 0f || asteroid.AngularVelocity != 0f);
        Payload = asteroid;
        Asteroid = asteroid;
    }

    public SnapshotObjectKey Key { get; }
    public float DistanceSquared { get; }
    public bool IsMoving { get; }
    public Google.Protobuf.IMessage Payload { get; }
    public EntitySnapshotProto? Entity { get; }
    public AsteroidProto? Asteroid { get; }
}

internal sealed class CurrentVisibleSnapshotSource : IVisibleSnapshotSource
{
    public IReadOnlyList<VisibleSnapshotObject> Select(GameContext context, GameEntity observer, ulong tick,
        LocationConfig location, Func<int, ulong> lastProcessedSequence)
    {
        var objects = new List<VisibleSnapshotObject>();
        var candidates = new List<(GameEntity Entity, float DistanceSquared)>();
        var origin = observer.transform2D.Position;
        var viewRadiusSquared = location.ViewRadius_m * location.ViewRadius_m;
        foreach (var entity in context.GetEntities())
        {
            // Entities carrying the stationary component are skipped, so they never appear in the
            // visible set.
            if (entity.hasStationary)
                continue;
            var distanceSquared = entity.hasTransform2D ? DistanceSquared(origin, entity.transform2D.Position, location) : float.MaxValue;
            // Only asteroids are filtered by view radius; every other non-stationary entity is
            // serialized at any distance, with float.MaxValue standing in when it has no
            // transform.
            if (entity.hasAsteroid)
            {
                if (distanceSquared <= viewRadiusSquared)
                    candidates.Add((entity, distanceSquared));
                continue;
            }
            objects.Add(new VisibleSnapshotObject(EntitySerializer.ToSnapshot(entity, lastProcessedSequence(entity.creationIndex)), distanceSquared));
        }
        // In-range asteroids are cut to the nearest MaxAsteroidsPerSnapshot and appended after the
        // entities. For example, 100 asteroids inside the radius with a cap of 20 keeps the 20
        // closest.
        objects.AddRange(candidates
            .OrderBy(item => item.DistanceSquared)
            .Take(location.MaxAsteroidsPerSnapshot)
            .Select(item => new VisibleSnapshotObject(EntitySerializer.ToAsteroidProto(item.Entity), item.DistanceSquared)));
        return objects;
    }

    /// <summary>
    /// On a toroidal map the distance comes from GetToroidalDelta with half the world width and
    /// height, so objects just across an edge can count as near.
    /// </summary>
    private static float DistanceSquared(Vector2 from, Vector2 to, LocationConfig location)
    {
        if (location.IsToroidal)
        {
            var delta = ToroidalWrapSystem.GetToroidalDelta(from, to,
                location.WorldWidth_m / 2f,
                location.WorldHeight_m / 2f);
            return delta.X * delta.X + delta.Y * delta.Y;
        }
        var dx = to.X - from.X;
        var dy = to.Y - from.Y;
        return dx * dx + dy * dy;
    }
}

/// <summary>
/// On failure only Failure is set. On success, Data holds the final bytes returned by F2 placement,
/// together with the message, the companion and the placement mode.
/// </summary>
internal sealed class SnapshotPackingResult
{
    public bool Success { get; init; }
    public string? Failure { get; init; }
    public ServerMessageProto? Message { get; init; }
    public byte[]? Data { get; init; }
    public ServerMessageProto? Companion { get; init; }
    public F2PlacementMode F2Mode { get; init; }
    public bool FrequencyPressure { get; init; }
}

internal static class WorldSnapshotPacker
{
    /// <summary>
    /// A ship left unsent for 8 or more ticks raises frequency pressure. The asteroid floor is
    /// spread over a 30-tick period. Moving asteroids become candidates again 6 ticks after their
    /// last send.
    /// </summary>
    internal const int ShipFloorMaxGapTicks = 8;
    internal const int AsteroidFloorMaxGapTicks = 30;
    internal const int MovingAsteroidPreferredGapTicks = 6;

    public static SnapshotPackingResult Pack(IReadOnlyList<VisibleSnapshotObject> visible, uint ownerId, ulong tick,
        ulong timestampMs, int sectorId, float speedOfLightMps, ControlContextProto? controlContext,
        ClientStateHistory history, F2OwnerBlocks f2, ClientConnection connection)
    {
        SimulationTickRange.RequireWorld(tick);
        // SingleOrDefault throws if the owner key appears more than once. A missing owner, or one
        // without an entity proto, fails the pack.
        var owner = visible.SingleOrDefault(item => item.Key.Kind == SnapshotObjectKind.Entity && item.Key.Id == ownerId);
        if (owner?.Entity == null)
            return Failed($"owner entity {ownerId} is absent from visible set");
        // Everything except the owner is eligible. The history is reconciled against that set
        // before this tick's removals are read.
        var eligible = visible.Where(item => item.Key != owner.Key).ToArray();
        history.ReconcileVisibleSet(eligible);
        var removals = history.RemovalsFor(tick);
        var snapshot = new WorldSnapshotProto
        {
            Tick = tick,
            TimestampMs = timestampMs,
            SectorId = sectorId,
            SpeedOfLightMps = speedOfLightMps
        };
        snapshot.Entities.Add(owner.Entity);
        var message = new ServerMessageProto
        {
            WorldSnapshot = snapshot,
            ControlContext = ControlContextWire.Ordinary(controlContext)
        };
        // The owner plus control context must fit the 1083-byte base budget on its own. BaseSize
        // leaves out the removal lists and F2 fields, which are checked only against the final
        // 1200-byte limit.
        var baseSize = BaseSize(message);
        if (baseSize > 1083)
            return Failed($"owner base is {baseSize} B, budget is 1083 B");
        var included = new List<VisibleSnapshotObject>();
        var movingAsteroidCount = eligible.Count(item => item.Key.Kind == SnapshotObjectKind.Asteroid);
        // The floor sends stride asteroids per tick, enough to cover every asteroid entry within
        // 30 ticks. It only considers asteroids unsent for at least the derived age. For 75
        // asteroids the stride is ceil(75/30) = 3 and the age is 30 - ceil(75/3) + 1 = 6. With no
        // asteroids the stride is 0 and nothing is taken.
        var asteroidStride = (int)Math.Ceiling(movingAsteroidCount / (double)AsteroidFloorMaxGapTicks);
        var asteroidFloorEligibilityAge = asteroidStride == 0
            ? AsteroidFloorMaxGapTicks
            : AsteroidFloorMaxGapTicks - (int)Math.Ceiling((double)movingAsteroidCount / asteroidStride) + 1;
        // Never-sent asteroids sort as tick 0 and come first. Then the longest-unsent come next,
        // with non-moving before moving and nearer before farther.
        var asteroidFloor = eligible
            .Where(item => item.Key.Kind == SnapshotObjectKind.Asteroid &&
                           (!history.LastSentTick(item.Key).HasValue || tick - history.LastSentTick(item.Key).Value >= (ulong)asteroidFloorEligibilityAge))
            .OrderBy(item => history.LastSentTick(item.Key) ?? 0).ThenBy(item => item.IsMoving).ThenBy(item => item.DistanceSquared)
            .ToArray();
        AddUntilFull(message, asteroidFloor.Take(asteroidStride), included);
        // Every ship is a floor candidate, ordered by oldest send, then nearest, then lowest id
        // for a stable order.
        var shipFloor = eligible
            .Where(item => item.Key.Kind == SnapshotObjectKind.Entity)
            .OrderBy(item => history.LastSentTick(item.Key) ?? 0).ThenBy(item => item.DistanceSquared).ThenBy(item => item.Key.Id)
            .ToArray();
        AddUntilFull(message, shipFloor, included);
        // Stationary asteroids are sent only when new to this client or when the history reports
        // that their payload changed.
        var stationaryFloor = eligible
            .Where(item => item.Key.Kind == SnapshotObjectKind.Asteroid && !item.IsMoving &&
                           !included.Contains(item) &&
                           (!history.LastSentTick(item.Key).HasValue || history.StationaryPayloadChanged(item)))
            .OrderBy(item => history.LastSentTick(item.Key) ?? 0).ThenBy(item => item.DistanceSquared).ThenBy(item => item.Key.Id)
            .ToArray();
        AddUntilFull(message, stationaryFloor, included);
        // Moving asteroids fill what is left, once 6 ticks have passed since their last send.
        var aoi = eligible
            .Where(item => item.Key.Kind == SnapshotObjectKind.Asteroid && item.IsMoving && !included.Contains(item) &&
                           (!history.LastSentTick(item.Key).HasValue || tick - history.LastSentTick(item.Key).Value >= MovingAsteroidPreferredGapTicks))
            .OrderBy(item => history.LastSentTick(item.Key) ?? 0).ThenBy(item => item.DistanceSquared).ThenBy(item => item.Key.Id)
            .ToArray();
        AddUntilFull(message, aoi, included);
        // Departures are written after filling, so they never consume the base budget.
        foreach (var departure in removals)
        {
            if (departure.Key.Kind == SnapshotObjectKind.Entity)
                snapshot.RemovedEntityIds.Add(departure.Key.Id);
            else
                snapshot.RemovedAsteroidIds.Add(departure.Key.Id);
        }
        // If the placed bytes exceed the final limit, the pack fails before MarkSent runs, so
        // skipped objects keep their previous last-sent ticks.
        var place = F2FlightWire.Place(message, f2, connection, tick);
        if (!FitsFinalLimit(place.Data.Length))
            return Failed($"final snapshot is {place.Data.Length} B");
        foreach (var item in included)
            history.MarkSent(item, tick);
        // Pressure is reported when a previously sent ship was left out for 8 or more ticks, or
        // when any asteroid in this tick's floor slice did not fit.
        var pressure = shipFloor.Any(item => !included.Contains(item) && history.LastSentTick(item.Key) is { } shipLast && tick - shipLast >= ShipFloorMaxGapTicks);
        var asteroidPressure = asteroidFloor.Take(asteroidStride).Any(item => !included.Contains(item));
        return new SnapshotPackingResult
        {
            Success = true,
            Message = message,
            Data = place.Data,
            Companion = place.Companion,
            F2Mode = place.Mode,
            FrequencyPressure = pressure || asteroidPressure
        };
    }

    /// <summary>
    /// Tries the candidates in order: it adds each one, measures the base size, and removes it
    /// again if the 1083-byte budget is exceeded. A later, smaller candidate can still fit after a
    /// larger one fails.
    /// </summary>
    private static void AddUntilFull(ServerMessageProto message, IEnumerable<VisibleSnapshotObject> candidates, ICollection<VisibleSnapshotObject> included)
    {
        foreach (var candidate in candidates)
        {
            if (included.Contains(candidate))
                continue;
            Add(message.WorldSnapshot, candidate);
            if (BaseSize(message) <= 1083)
                included.Add(candidate);
            else
                Remove(message.WorldSnapshot, candidate);
        }
    }

    /// <summary>
    /// Measures a clone so the real message keeps its F2 and removal fields. The clone drops them
    /// so that only the budgeted part is counted.
    /// </summary>
    private static int BaseSize(ServerMessageProto message)
    {
        var clone = message.Clone();
        clone.WorldSnapshot.OwnerF2Flight = null;
        clone.WorldSnapshot.OwnerF2Readout = null;
        clone.WorldSnapshot.RemovedEntityIds.Clear();
        clone.WorldSnapshot.RemovedAsteroidIds.Clear();
        return clone.CalculateSize();
    }

    internal static bool FitsFinalLimit(int finalBytes) => finalBytes <= 1200;

    private static void Add(WorldSnapshotProto snapshot, VisibleSnapshotObject item)
    {
        if (item.Entity != null)
            snapshot.Entities.Add(item.Entity);
        else
            snapshot.Asteroids.Add(item.Asteroid!);
    }

    private static void Remove(WorldSnapshotProto snapshot, VisibleSnapshotObject item)
    {
        if (item.Entity != null)
            snapshot.Entities.Remove(item.Entity);
        else
            snapshot.Asteroids.Remove(item.Asteroid!);
    }

    private static SnapshotPackingResult Failed(string reason) => new() { Success = false, Failure = reason };
}
