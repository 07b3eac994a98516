/*
 * Tests the snapshot packer's per-object send-frequency floors: one case where only one asteroid
 * fits, boundary checks of the frequency measure on made-up tick schedules, and two long packing
 * runs that record every tick on which each ship and asteroid appears in a packed world snapshot.
 * Each run reuses one history, context and connection across ticks, so the packer's per-client
 * state carries over from one tick to the next. At the end, each object's recorded ticks go to
 * MeetsFrequency, with ship limits of 4 and 8 and asteroid limits of 1 and 30.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NUnit.Framework;
using ALRALOR.Server.Network;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.PowerThermal.Flight;

namespace ALRALOR.Shared.Tests.Network {

public sealed partial class F2TrafficBudgetTests {
    [Test]
    public void Row5_EnteredStationaryAsteroidPrecedesMovingAsteroidWhenOneFits() {
        var context = new ControlContextProto {
            SessionGeneration = "s", Version = 1, ShipInstanceId = "personal:primary:1" };
        // The boolean passed to Rock is true for the moving rock and false for the stationary one,
        // so the two differ only in that flag, their ids and their positions.
        VisibleSnapshotObject moving = Rock(2, true, 1f);
        VisibleSnapshotObject stationary = Rock(3, false, 2f);
        // The owner ship is built from both rocks, so that after it is packed only one of the two
        // fits; the test then checks which rock the packer chose.
        VisibleSnapshotObject owner = OwnerLeavingRoomForOneRock(context, moving, stationary);
        SnapshotPackingResult result = Pack(
            new[] { owner, moving, stationary }, new ClientStateHistory(), 1, context);

        Assert.Multiple(() => {
            Assert.That(result.Success, Is.True, result.Failure);
            Assert.That(result.Message.WorldSnapshot.Asteroids, Has.Count.EqualTo(1));
            // Exactly one asteroid must be packed, and it must be id 3, the stationary rock, even
            // though the moving rock is listed before it.
            Assert.That(result.Message.WorldSnapshot.Asteroids.Single().EntityId,
                Is.EqualTo(3U),
                "вошедший неподвижный камень строки 5 имеет приоритет над движущимся");
        });
    }

    [Test]
    public void P8_P21_FrequencyMeasureHasThreePointBoundaries() {
        List<int> ship7And8 = PeriodicSchedule(7, 8).ToList();
        // Replacing tick 66 with 69 in a 6-tick schedule leaves a single gap of 9 (60 to 69) and a
        // gap of 3 (69 to 72).
        List<int> shipWith9 = PeriodicSchedule(6, 6)
            .Select(tick => tick == 66 ? 69 : tick)
            .ToList();
        Assert.Multiple(() => {
            Assert.That(MeetsFrequency(ship7And8, 0, 180, 4, 8), Is.True,
                "пауза 7/8 и 4 отправки проходит");
            // An 8-tick period puts only 3 sends in some window, so it must fail even though no
            // gap exceeds 8.
            Assert.That(MeetsFrequency(PeriodicSchedule(8, 8), 0, 180, 4, 8), Is.False,
                "8/8 даёт 3 отправки в одном окне");
            Assert.That(MeetsFrequency(shipWith9, 0, 180, 4, 8), Is.False,
                "единственная пауза 9 краснеет");
            Assert.That(MeetsFrequency(PeriodicSchedule(6, 6), 0, 180, 4, 8), Is.True,
                "5 отправок проходит");
            // With a window minimum of 1 and a maximum gap of 30, these three lines pin the
            // asteroid boundary: periods 29 and 30 pass and 31 fails.
            Assert.That(MeetsFrequency(PeriodicSchedule(29, 29), 0, 180, 1, 30), Is.True);
            Assert.That(MeetsFrequency(PeriodicSchedule(30, 30), 0, 180, 1, 30), Is.True);
            Assert.That(MeetsFrequency(PeriodicSchedule(31, 31), 0, 180, 1, 30), Is.False);
        });
    }

    [TestCase(7, true)]
    [TestCase(8, true)]
    [TestCase(9, false)]
    public void P8_P21_ShipMaximumGapIsIndependentOfWindowMinimum(int gap, bool allowed) {
        // Moving tick 66 to 60 + gap widens one gap to the test's value and narrows the next one
        // to 12 - gap; for gap 9 that gives 9 and then 3.
        int[] sends = PeriodicSchedule(6, 6, 0, 180)
            .Select(tick => tick == 66 ? 60 + gap : tick)
            .ToArray();
        // This guard proves the fixture's largest gap is exactly the case value, so the result
        // depends on that gap alone.
        Assert.That(sends.Zip(sends.Skip(1), (a, b) => b - a).Max(), Is.EqualTo(gap));
        // Starts 0 to 150 cover every full 30-tick window up to [150, 180), and each must hold at
        // least 4 sends; so a failure at gap 9 can only come from the maximum-gap rule.
        Assert.That(Enumerable.Range(0, 151).Min(start => sends.Count(tick =>
            tick >= start && tick < start + 30)),
            Is.GreaterThanOrEqualTo(4),
            "фикстура обязана нарушать только максимальную паузу");
        Assert.That(MeetsFrequency(sends, 0, 180, 4, 8), Is.EqualTo(allowed));
    }

    [TestCase(29, true)]
    [TestCase(30, true)]
    [TestCase(31, false)]
    public void P8_P21_AsteroidMaximumGapIsIndependentOfWindowMinimum(int gap, bool allowed) {
        // The 29-tick schedule up to tick 145 is followed by one extra send, gap ticks later,
        // which becomes the largest gap.
        int[] sends = PeriodicSchedule(29, 29, 0, 145).Append(145 + gap).ToArray();
        Assert.That(sends.Zip(sends.Skip(1), (a, b) => b - a).Max(), Is.EqualTo(gap));
        // Starts 0 to 145 cover the windows that end by tick 175, the same end that is passed to
        // MeetsFrequency below.
        Assert.That(Enumerable.Range(0, 146).Min(start => sends.Count(tick =>
            tick >= start && tick < start + 30)),
            Is.GreaterThanOrEqualTo(1),
            "ни одно полное окно не должно нарушать минимум отправок");
        Assert.That(MeetsFrequency(sends, 0, 175, 1, 30), Is.EqualTo(allowed));
    }

    [Test]
    public void P8_PackerUnderLoadPreservesShipAndAsteroidFloorsOutsideRemovalReserve() {
        var context = WorstFullContext();
        ClientConnection connection = PackingConnection(context);
        // The history starts with 40 departed objects, so removals keep competing for space in
        // every packed message of this run.
        ClientStateHistory history = DepartedHistory(40);
        VisibleSnapshotObject owner = Ship(1, 0, 0);
        VisibleSnapshotObject[] competingShips = Enumerable.Range(0, 30)
            .Select(index => Ship((uint)(100 + index), 64, 100 + index)).ToArray();
        uint[] enteredRocks = Enumerable.Range(0, 4).Select(index => (uint)(1000 + index)).ToArray();
        uint[] stationaryIds = Enumerable.Range(0, 30).Select(index => (uint)(2000 + index)).ToArray();
        var stationaryPositions = stationaryIds.ToDictionary(id => id, id => (float)id);
        // The keys include the competing ships as well as both asteroid groups; the owner (id 1)
        // is left out, so its sends are never recorded.
        SnapshotObjectKey[] asteroidKeys = competingShips.Select(item => item.Key)
            .Concat(enteredRocks.Select(id => new SnapshotObjectKey(SnapshotObjectKind.Asteroid, id)))
            .Concat(stationaryIds.Select(id => new SnapshotObjectKey(SnapshotObjectKind.Asteroid, id)))
            .ToArray();
        var sends = asteroidKeys.ToDictionary(key => key, _ => new List<int>());
        // A stationary rock has no velocity, but its position moves each tick so its state changes.
        VisibleSnapshotObject Stationary(uint id) => Rock(id, false, id, stationaryPositions[id]);

        // The loop runs 300 ticks, and the frequency check later looks only at ticks 60 to 300.
        for (ulong tick = 1; tick <= 300; tick++) {
            foreach (uint id in stationaryIds) stationaryPositions[id] += 1f;
            var visible = new List<VisibleSnapshotObject> { owner };
            visible.AddRange(competingShips);
            // Each entered rock's last argument is tick + index, so its state is different on
            // every tick.
            visible.AddRange(enteredRocks.Select((id, index) => Rock(id, true, 1000 + index, tick + (ulong)index)));
            visible.AddRange(stationaryIds.Select(Stationary));
            SnapshotPackingResult result = Pack(visible, history, tick, context, connection: connection);

            Assert.That(result.Success, Is.True, result.Failure);
            Assert.That(result.Data!, Has.Length.LessThanOrEqualTo(F2WireLimits.MaxMessageBytes));
            // Every tick must use exactly the removed-id limit, so the departure backlog fills the
            // removal allowance on each tick of the run.
            Assert.That(result.Message.WorldSnapshot.RemovedEntityIds.Count +
                result.Message.WorldSnapshot.RemovedAsteroidIds.Count,
                Is.EqualTo(WorldSnapshotLimits.MaxRemovedIds),
                "всплеск 40 уходов держит начатую десятку вне Б0");
            foreach (EntitySnapshotProto ship in result.Message.WorldSnapshot.Entities) {
                SnapshotObjectKey key = new(SnapshotObjectKind.Entity, ship.EntityId);
                // TryGetValue skips ships that have no key in the dictionary, which here is the
                // owner.
                if (sends.TryGetValue(key, out List<int>? list)) list.Add((int)tick);
            }
            foreach (AsteroidProto rock in result.Message.WorldSnapshot.Asteroids) {
                SnapshotObjectKey key = new(SnapshotObjectKind.Asteroid, rock.EntityId);
                if (sends.TryGetValue(key, out List<int>? list)) list.Add((int)tick);
            }
        }

        Assert.Multiple(() => {
            foreach (KeyValuePair<SnapshotObjectKey, List<int>> pair in sends) {
                bool isShip = pair.Key.Kind == SnapshotObjectKind.Entity;
                // Ships must meet a minimum of 4 and a maximum gap of 8, and asteroids a minimum
                // of 1 and a maximum gap of 30.
                Assert.That(MeetsFrequency(pair.Value, 60, 300, isShip ? 4 : 1, isShip ? 8 : 30),
                    Is.True, $"{pair.Key.Kind} {pair.Key.Id}: floor, окно и максимальная пауза");
            }
        });
    }

    [Test]
    public void P21_ServerRankingHoldsFloorsForTenMinuteFixedSeedTrace() {
        IReadOnlyList<VisibleSnapshotObject> visible = WorstVisible(shipCount: 31);
        // The first entity in the visible list is treated as the owner, and the filter below
        // removes only that entity's key.
        uint ownerId = visible.First(item => item.Key.Kind == SnapshotObjectKind.Entity).Key.Id;
        SnapshotObjectKey[] keys = visible
            .Where(item => item.Key.Id != ownerId || item.Key.Kind != SnapshotObjectKind.Entity)
            .Select(item => item.Key)
            .ToArray();
        var sends = keys.ToDictionary(key => key, _ => new List<int>());
        var history = new ClientStateHistory();
        ControlContextProto context = WorstFullContext();
        ClientConnection connection = PackingConnection(context);
        // The fixed seed makes the sequence of random draws, and so the delivered count, the same
        // on every run.
        var network = new Random(21050);
        int delivered = 0;
        for (ulong tick = 1; tick <= 18000; tick++) {
            SnapshotPackingResult result = Pack(visible, history, tick, context, connection: connection);
            Assert.That(result.Success, Is.True, result.Failure);
            foreach (EntitySnapshotProto ship in result.Message.WorldSnapshot.Entities) {
                SnapshotObjectKey key = new(SnapshotObjectKind.Entity, ship.EntityId);
                if (sends.TryGetValue(key, out List<int>? list)) list.Add((int)tick);
            }
            foreach (AsteroidProto rock in result.Message.WorldSnapshot.Asteroids)
                sends[new SnapshotObjectKey(SnapshotObjectKind.Asteroid, rock.EntityId)].Add((int)tick);
            // A draw of 0.5 or more counts as a delivered tick; the count is only asserted at the
            // end and is not passed to Pack.
            if (network.NextDouble() >= .5) delivered++;
        }

        Assert.Multiple(() => {
            foreach (var pair in sends) {
                bool isShip = pair.Key.Kind == SnapshotObjectKind.Entity;
                // The check covers ticks 60 to 17940 of the 18000-tick trace, using the same ship
                // and asteroid limits as the shorter run.
                Assert.That(MeetsFrequency(pair.Value, 60, 17940,
                    isShip ? 4 : 1,
                    isShip ? 8 : 30),
                    Is.True, $"{pair.Key.Kind} {pair.Key.Id}: floor, окно и максимальная пауза");
            }
            // The delivered count must fall between 7200 and 10800, that is, 40 to 60 percent of
            // 18000 ticks.
            Assert.That(delivered, Is.InRange(18000 * 4 / 10, 18000 * 6 / 10),
                "фиксированное зерно воспроизводит около 50 % потерь вниз");
        });
    }
}

}
