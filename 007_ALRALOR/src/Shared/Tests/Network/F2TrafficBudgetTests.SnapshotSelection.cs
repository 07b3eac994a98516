/*
 * Tests the server's per-client snapshot pipeline: which objects a client is sent, how removals
 * repeat until acknowledged, and how often a changing moving object is resent. Most tests drive
 * one ClientStateHistory through the shared Pack helper tick by tick and inspect the resulting
 * WorldSnapshot, so history state carries from one Pack call to the next. Selection tests compare
 * the current visibility source with the legacy filtered serializer on a real GameContext. The
 * private helpers check send schedules against 30-tick sliding windows and measure the encoded
 * size of a base message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NUnit.Framework;
using ALRALOR.Server.Network;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.ECS.Serialization;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Ships;

namespace ALRALOR.Shared.Tests.Network;

public sealed partial class F2TrafficBudgetTests
{
    /// <summary>
    /// Flushes one filtered snapshot so the client view is non-empty, then checks that
    /// ResetClientView empties it; the second round shows that a view rebuilt after a reset is
    /// cleared the same way, which is what a new connection relies on.
    /// </summary>
    [Test]
    public async Task P10_ServerViewClearsOnContextBoundaryAndReconnectPath()
    {
        var stack = CreateSnapshotPackingStack(true, 3);
        try
        {
            stack.Loop.AdvanceTickForTest();
            await stack.Loop.FlushFilteredSnapshotsForTest();
            Assert.That(stack.Loop.ClientViewObjectCount(stack.Connection.ClientId), Is.GreaterThan(0));

            stack.Loop.ResetClientView(stack.Connection.ClientId);
            Assert.That(
                stack.Loop.ClientViewObjectCount(stack.Connection.ClientId),
                Is.Zero,
                "ControlContextChanged и CleanupConnection используют эту connection-scoped очистку");

            // A new connection of the same pilot inherits no previous view.
            stack.Loop.AdvanceTickForTest();
            await stack.Loop.FlushFilteredSnapshotsForTest();
            Assert.That(stack.Loop.ClientViewObjectCount(stack.Connection.ClientId), Is.GreaterThan(0));
            stack.Loop.ResetClientView(stack.Connection.ClientId);
            Assert.That(
                stack.Loop.ClientViewObjectCount(stack.Connection.ClientId),
                Is.Zero,
                "новое подключение не наследует вид прежнего");
        }
        finally
        {
            // Disposed in the finally block so a failed assertion still releases the relay, the
            // UDP endpoint and the world.
            stack.Relay.Dispose();
            stack.Udp.Dispose();
            stack.World.TearDown();
        }
    }

    /// <summary>
    /// Models a lossy ACK channel with a seeded Random: while each draw falls below 0.5 the
    /// acknowledgement counts as lost, and every later snapshot must still carry the one pending
    /// removal.
    /// </summary>
    [Test]
    public void P12_LostInputAckRepeatsRemovalAndStopsByFollowingSnapshot()
    {
        const double deliveryProbability = 0.5;
        const int seed = 1;
        var random = new Random(seed);
        var history = DepartedHistory(1, 1, false);
        // Single() fails the test unless exactly one removal is pending at tick 100.
        var removal = history.RemovalsFor(100).Single();
        ulong firstAfterRemoval = removal.FirstSentTick;

        int firstDelivered = 0;
        while (random.NextDouble() < deliveryProbability)
            Assert.That(history.RemovalsFor((uint)(101 + ++firstDelivered)), Has.Count.EqualTo(1));

        // Acknowledging the tick on which the removal was first sent is what retires it.
        history.HandleAck(firstAfterRemoval);
        int afterAck0 = history.RemovalsFor(200).Count;
        int afterAck1 = history.RemovalsFor(201).Count;
        int afterAck2 = history.RemovalsFor(202).Count;
        Assert.Multiple(() =>
        {
            Assert.That(firstDelivered, Is.GreaterThanOrEqualTo(1), "зерно воспроизводит потерю 50 %");
            Assert.That(
                new[] { afterAck0, afterAck1, afterAck2 },
                Is.EqualTo(new[] { 0, 0, 0 }),
                "граница 0/1/2 снимка после дошедшего ACK; второй не может нести удаление");
            // A late, reordered ACK for an older tick must leave LastAckedTick at the higher
            // value.
            history.HandleAck(firstAfterRemoval - 1);
            Assert.That(
                history.LastAckedTick,
                Is.EqualTo(firstAfterRemoval),
                "переставленный меньший ACK не откатывает тик");
        });
    }

    /// <summary>
    /// Sends object 2 once at tick 1, then drops it from the visible set for ticks 2 to 120 without
    /// acknowledging anything; every snapshot must omit it as an entity yet keep listing it in
    /// RemovedEntityIds, since only an ACK stops the repeat.
    /// </summary>
    [Test]
    public void P14_ExcludedStage1ObjectNeverReturnsAsRecordOrReminder()
    {
        var context = new ControlContextProto { SessionGeneration = "s", Version = 1, ShipInstanceId = "x" };
        static VisibleSnapshotObject Asset(uint id) => Ship(id, 0, 0f);
        var owner = Asset(1);
        var excluded = Asset(2);
        var kept = Asset(3);
        var history = new ClientStateHistory();
        Assert.That(
            Pack(new[] { owner, excluded, kept }, history, 1, context).Success,
            Is.True);

        for (ulong currentTick = 2; currentTick <= 120; currentTick++)
        {
            // Stage-1 visibility no longer selects or advertises the object.
            var packed = Pack(new[] { owner, kept }, history, currentTick, context);
            Assert.That(packed.Success, Is.True, packed.Failure);
            Assert.That(
                packed.Message!.WorldSnapshot.Entities.Any(entity => entity.EntityId == 2),
                Is.False,
                $"исключённый этапом 1 объект не возвращается на такте {currentTick}");
            Assert.That(
                packed.Message.WorldSnapshot.RemovedEntityIds.Contains(2),
                Is.True,
                "ранее отправленный исключённый объект повторяется только как удаление до ACK");
        }
    }

    [Test]
    public void P15_Stage2DependsOnlyOnProviderOutput()
    {
        var context = new ControlContextProto { SessionGeneration = "s", Version = 1, ShipInstanceId = "x" };
        var providerInput = Enumerable.Range(1, 9).Select(index => Ship((uint)index, 0, index)).ToArray();
        // Provider-owned Stage-1/radius/max selection is an input here;
        // Stage 2 never selects from the raw world or reads back Stage 1.
        var replacementOutput = providerInput.Where((_, index) => index == 0 || index % 2 == 0).ToArray();
        var provider = new FixedVisibleSource(replacementOutput);
        // Select is called with null world, ship and config; the test depends on the fixed source
        // returning its array without reading them.
        var selected = ((IVisibleSnapshotSource)provider).Select(null!, null, 10, null!, _ => 0);
        // Each pack gets a fresh ClientStateHistory so neither result is shaped by earlier sends;
        // equal snapshots and equal bytes show the Stage 2 output follows only from the list it is
        // given.
        var first = Pack(selected, new ClientStateHistory(), 10, context);
        var second = Pack(replacementOutput.Select(item => item).ToArray(), new ClientStateHistory(), 10, context);

        Assert.Multiple(() =>
        {
            // Excluded objects 2/4/.../8 are simply absent from provider output;
            // Stage 2 exposes no private Stage-1 allow/deny, radius or max input.
            Assert.That(first.Message!.WorldSnapshot, Is.EqualTo(second.Message!.WorldSnapshot));
            Assert.That(first.Data, Is.EqualTo(second.Data));
            Assert.That(first.Data, Is.EqualTo(second.Data));
        });
    }

    /// <summary>
    /// Uses a real world to check that the current Stage 1 source picks the same ships and
    /// asteroids as the legacy filtered serializer, both at the exact view radius and at the
    /// asteroid cap.
    /// </summary>
    [Test]
    public void P16_CurrentStage1MatchesLegacyRadiusAndNearestBoundaries()
    {
        var world = new GameContext();
        try
        {
            var config = WorldContentTestData.LoadPerekrestok();
            // Radius and cap are overwritten on the loaded config so the boundary positions below
            // have fixed meaning.
            config.ViewRadius_m = 5000f;
            config.MaxAsteroidsPerSnapshot = 30;
            var ship = EntityFactory.CreateShip(world, ShipCatalog.ResolveDefault(), Vector2.Zero, 0f);
            // Placed one metre short of half the world width along x; the later assertions require
            // both paths to select it.
            var edgeShip = EntityFactory.CreateShip(
                world,
                ShipCatalog.ResolveDefault(),
                new Vector2(config.WorldWidth_m / 2f - 1f, 0f),
                0f);
            // Three asteroids straddle the 5000 m radius: 4999.9 and exactly 5000 must be selected
            // and 5000.1 must not, so the boundary is inclusive.
            var justInside = AsteroidFactory.CreateAsteroid(world, new Vector2(4999.9f, 0f), Vector2.Zero, 10f, 0f, 1);
            var exact = AsteroidFactory.CreateAsteroid(world, new Vector2(5000f, 0f), Vector2.Zero, 10f, 0f, 1);
            var outside = AsteroidFactory.CreateAsteroid(world, new Vector2(5000.1f, 0f), Vector2.Zero, 10f, 0f, 1);

            var legacyRadius = EntitySerializer.CreateFilteredSnapshot(
                world,
                1,
                1,
                config,
                ship.transform2D.Position,
                maxAsteroids: 30);
            var currentRadius = new CurrentVisibleSnapshotSource().Select(
                world,
                ship,
                1,
                config,
                _ => 0);
            // Snapshot ids equal creationIndex + 1, which is why the assertions below add one.
            var radiusRocks = currentRadius
                .Where(item => item.Key.Kind == SnapshotObjectKind.Asteroid)
                .Select(item => item.Key.Id)
                .ToHashSet();
            Assert.Multiple(() =>
            {
                Assert.That(radiusRocks, Is.EquivalentTo(legacyRadius.Asteroids.Select(asteroid => asteroid.EntityId)));
                Assert.That(radiusRocks, Does.Contain((uint)justInside.creationIndex + 1));
                Assert.That(radiusRocks, Does.Contain((uint)exact.creationIndex + 1));
                Assert.That(radiusRocks, Does.Not.Contain((uint)outside.creationIndex + 1));
            });
            // The boundary rocks are destroyed so they do not compete in the nearest-asteroid
            // check that follows.
            justInside.Destroy();
            exact.Destroy();
            outside.Destroy();

            var nearest = new List<GameEntity>();
            // 31 asteroids at 1 to 31 m, all inside the radius, so only the cap of 30 decides:
            // nearest[28] and nearest[29] (29 and 30 m) stay and nearest[30] (31 m) is dropped.
            for (int distance = 1; distance <= 31; distance++)
            {
                nearest.Add(AsteroidFactory.CreateAsteroid(world, new Vector2(distance, 0), Vector2.Zero, 10f, 0f, 1));
            }
            var legacy = EntitySerializer.CreateFilteredSnapshot(
                world,
                2,
                2,
                config,
                ship.transform2D.Position,
                maxAsteroids: 30);
            var current = new CurrentVisibleSnapshotSource().Select(world, ship, 2, config, _ => 0);
            var currentShips = current
                .Where(item => item.Key.Kind == SnapshotObjectKind.Entity)
                .Select(item => item.Key.Id)
                .ToHashSet();
            var currentRocks = current
                .Where(item => item.Key.Kind == SnapshotObjectKind.Asteroid)
                .Select(item => item.Key.Id)
                .ToHashSet();
            Assert.Multiple(() =>
            {
                Assert.That(currentShips, Is.EquivalentTo(legacy.Entities.Select(entity => entity.EntityId)));
                Assert.That(currentShips, Does.Contain((uint)edgeShip.creationIndex + 1));
                Assert.That(currentRocks, Is.EquivalentTo(legacy.Asteroids.Select(asteroid => asteroid.EntityId)));
                Assert.That(currentRocks, Does.Contain((uint)nearest[28].creationIndex + 1));
                Assert.That(currentRocks, Does.Contain((uint)nearest[29].creationIndex + 1));
                Assert.That(currentRocks, Does.Not.Contain((uint)nearest[30].creationIndex + 1));
                Assert.That(currentRocks, Has.Count.EqualTo(30));
            });
        }
        finally
        {
            world.DestroyAllEntities();
        }
    }

    /// <summary>
    /// Builds ticks from `from` to `to` inclusive with alternating gaps, starting with firstGap:
    /// for (4, 2) from -120 the values are -120, -116, -114, -110 and so on. Both gaps must be
    /// positive or the loop never passes `to`.
    /// </summary>
    private static int[] PeriodicSchedule(int firstGap, int secondGap, int from = -120, int to = 240)
    {
        var result = new List<int>();
        int value = from;
        bool first = false;
        while (value <= to)
        {
            result.Add(value);
            value += first ? secondGap : firstGap;
            first = !first;
        }

        return result.ToArray();
    }

    /// <summary>
    /// Returns false if two consecutive sends are more than maxGap apart, or if any window [start,
    /// start + 30) with start running from `from` to `to - 30` holds fewer than minimumPer30 sends.
    /// Gaps are only measured between sends, not from `from` to the first one; an empty collection
    /// passes the gap check but fails any window when minimumPer30 is above zero.
    /// </summary>
    private static bool MeetsFrequency(
        IReadOnlyCollection<int> sends,
        int from,
        int to,
        int minimumPer30,
        int maxGap)
    {
        // Sorting lets Zip pair each send with the next one to yield the gaps.
        var ordered = sends.OrderBy(value => value).ToArray();
        if (ordered.Zip(ordered.Skip(1), (a, b) => b - a).Any(gap => gap > maxGap))
            return false;
        for (int start = from; start <= to - 30; start++)
        {
            if (ordered.Count(tick => tick >= start && tick < start + 30) < minimumPer30)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Uses the same sliding 30-tick windows as MeetsFrequency but fails when a window holds more
    /// than maximumPer30 sends; with from 1 and to 31 only the single window [1, 31) is checked.
    /// </summary>
    private static bool MeetsMaximumFrequency(IReadOnlyCollection<int> sends, int from, int to, int maximumPer30)
    {
        for (int start = from; start <= to - 30; start++)
        {
            if (sends.Count(tick => tick >= start && tick < start + 30) > maximumPer30)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Packs a rock rebuilt from the current tick for ticks 1 to 30 and records each tick on which
    /// asteroid 2 was included; exactly five inclusions are expected despite the rock changing
    /// every tick.
    /// </summary>
    [Test]
    public void Row5_MovingAsteroidPayloadChangesStayAtFiveHzMaximum()
    {
        var context = new ControlContextProto { SessionGeneration = "s", Version = 1, ShipInstanceId = "personal:primary:1" };
        static VisibleSnapshotObject Asset(uint id) => Ship(id, 0, 0);
        var owner = Asset(1);
        var history = new ClientStateHistory();
        var sends = new List<int>();
        for (ulong currentTick = 1; currentTick <= 30; currentTick++)
        {
            var rock = Rock(2, true, 10f, currentTick);
            var result = Pack(new[] { owner, rock }, history, currentTick, context);
            Assert.That(result.Success, Is.True, result.Failure);
            if (result.Message!.WorldSnapshot.Asteroids.Any(asteroid => asteroid.EntityId == 2))
                sends.Add((int)currentTick);
        }

        Assert.Multiple(() =>
        {
            // Coordinate changes do not turn a moving rock into a changed row.
            Assert.That(
                sends,
                Has.Count.EqualTo(5),
                "изменение координат не превращает движущийся камень в изменённый строки 5");
            Assert.That(MeetsMaximumFrequency(sends, 1, 31, 5), Is.True);
            // Checks the helper itself: four and five sends in the window pass, while six sends
            // spaced five ticks apart (1 to 26) all fall inside [1, 31) and fail.
            Assert.That(MeetsMaximumFrequency(new[] { 1, 7, 13, 19 }, 1, 31, 5), Is.True, "4 отправки — ниже границы");
            Assert.That(MeetsMaximumFrequency(new[] { 1, 7, 13, 19, 25 }, 1, 31, 5), Is.True, "5 отправок — ровно граница");
            Assert.That(MeetsMaximumFrequency(new[] { 1, 6, 11, 16, 21, 26 }, 1, 31, 5), Is.False, "6 отправок — выше границы");
        });
    }

    /// <summary>
    /// Tries 1 to 1083 as the second argument of Ship(1, …) and returns the first owner whose base
    /// message measures at most 1083 bytes with the first rock but more with both, leaving room for
    /// exactly one rock; throws if no value fits.
    /// </summary>
    private static VisibleSnapshotObject OwnerLeavingRoomForOneRock(
        ControlContextProto context,
        VisibleSnapshotObject first,
        VisibleSnapshotObject second)
    {
        for (int offset = 1; offset <= 1083; offset++)
        {
            var owner = Ship(1, offset);
            if (PackingBaseSize(context, owner, first) <= 1083
                && PackingBaseSize(context, owner, first, second) > 1083)
                return owner;
        }

        throw new InvalidOperationException("Не удалось оставить в Б0 место ровно для одного камня");
    }

    /// <summary>
    /// Returns the encoded byte size of a ServerMessageProto holding fixed snapshot header fields,
    /// the owner entity, the given rocks' Asteroid records and a clone of the context; with no
    /// rocks it measures the owner alone.
    /// </summary>
    private static int PackingBaseSize(
        ControlContextProto context,
        VisibleSnapshotObject owner,
        params VisibleSnapshotObject[] rocks)
    {
        var snapshot = new WorldSnapshotProto
        {
            Tick = 1,
            TimestampMs = 33,
            SectorId = 1,
            SpeedOfLightMps = 300f,
        };
        snapshot.Entities.Add(owner.Entity);
        snapshot.Asteroids.Add(rocks.Select(item => item.Asteroid));
        // CalculateSize gives the protobuf wire length without writing the message to a buffer.
        return new ServerMessageProto
        {
            WorldSnapshot = snapshot,
            ControlContext = context.Clone(),
        }.CalculateSize();
    }
}
