using System.Collections.Generic;
using System.Linq;
using NUnit.Framework;

using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.Tests.Helpers;
using Vector2 = ALRALOR.Shared.Math.Vector2;

namespace ALRALOR.Shared.Tests.ECS
{
    /// <summary>
    /// Тесты Режима A для близости к станциям: cold-spawn и reconnect через OnConnectionAccepted.
    /// - cold-spawn внутри зоны станции: ровно один StateSnapshot для этой станции, никаких Approach.
    /// - cold-spawn в dock: один StateSnapshot, Welcome/Comm/Dock=true, LastDockReadySignal=false;
    ///   DockReady эмиттит только первый тик Режима B (и только на низкой скорости).
    /// - cold-spawn вне зон: записи для всех станций создаются без событий.
    /// - reconnect: StateSnapshot для всех трёх станций безусловно, даже если все флаги false.
    /// - stale PendingEvents очищаются при reconnect и не наследуются из pooled-компонента.
    /// </summary>
    [TestFixture]
    public class StationProximityModeATests
    {
        private static readonly Vector2 Aurora = PerekrestokStations.Aurora;
        private static readonly Vector2 Tiangong = PerekrestokStations.Tiangong;
        private static readonly Vector2 ProfitShare = PerekrestokStations.ProfitShare;

        private GameContext _context = null!;
        private SessionLifecycleSystem _system = null!;

        [SetUp]
        public void Setup()
        {
            _context = new GameContext();
            // Every test relies on the Perekrestok content, which holds exactly three stations
            // with ids 1 to 3 at the positions used below.
            SectorInitializationSystem.Initialize(_context, WorldContentTestData.LoadPerekrestok());
            _system = new SessionLifecycleSystem(_context);
        }

        [TearDown]
        public void TearDown()
        {
            // Destroying the entities returns their components to the pool shared within this
            // context. The pooled-reuse tests depend on that pool behaviour.
            _context.DestroyAllEntities();
        }

        /// <summary>
        /// The entity has only a Transform2D, so this drives Mode A alone. The default time of 1000
        /// keeps cold spawns and later reconnects at 2000 on distinct timestamps.
        /// </summary>
        private GameEntity ColdSpawn(Vector2 pos, double t = 1000.0)
        {
            var e = _context.CreateEntity();
            e.AddTransform2D(pos, 0f);
            _system.OnConnectionAccepted(e, "Test Pilot", PlayerSessionTestFixture.CreateStrizhConfig(), t);
            return e;
        }

        /// <summary>
        /// A negative stationId counts snapshots for every station, and a non-negative one counts a
        /// single station.
        /// </summary>
        private static int SnapshotCount(GameEntity p, int stationId = -1) => p.stationProximity!.PendingEvents
            .Count(e => e.EventType == StationProximityEventType.StateSnapshot
                        && (stationId < 0 || e.StationId == stationId));

        /// <summary>
        /// DockReady is counted with the Approach events because Mode A must emit none of them.
        /// Only Mode B ticks produce them.
        /// </summary>
        private static int ApproachCount(GameEntity p) => p.stationProximity!.PendingEvents
            .Count(e => e.EventType is
                StationProximityEventType.WelcomeApproach
                or StationProximityEventType.CommunicationApproach
                or StationProximityEventType.DockReady);

        [Test]
        public void Spawn_InsideCommunicationZone_OneSnapshot_NoApproach()
        {
            // Per the assertions below, this 3000 offset from Tiangong (id 2) is inside its
            // communication zone but outside its dock zone.
            var pos = Tiangong + new Vector2(3000f, 0f);
            var p = ColdSpawn(pos, 1000.0);

            // All 3 stations recorded.
            Assert.That(p.stationProximity!.ByStationId.Count, Is.EqualTo(3));

            Assert.That(SnapshotCount(p), Is.EqualTo(1), "только in-zone station даёт Snapshot");
            Assert.That(SnapshotCount(p, 2), Is.EqualTo(1));
            Assert.That(ApproachCount(p), Is.EqualTo(0), "Режим A не эмиттит Approach");
            Assert.That(p.stationProximity.ByStationId[2].InsideCommunicationZone, Is.True);
            Assert.That(p.stationProximity.ByStationId[2].InsideDockZone, Is.False);
        }

        [Test]
        public void Spawn_InsideWelcomeZone_OneSnapshot()
        {
            // This 7000 offset from ProfitShare (id 3) is inside its welcome zone but outside its
            // communication zone, so the zones nest by distance.
            var pos = ProfitShare + new Vector2(7000f, 0f);
            var p = ColdSpawn(pos, 1000.0);

            Assert.That(SnapshotCount(p), Is.EqualTo(1));
            Assert.That(SnapshotCount(p, 3), Is.EqualTo(1));
            Assert.That(p.stationProximity!.ByStationId[3].InsideWelcomeZone, Is.True);
            Assert.That(p.stationProximity.ByStationId[3].InsideCommunicationZone, Is.False);
        }

        [Test]
        public void Spawn_OutsideAllZones_RecordsCreatedSilently()
        {
            var pos = new Vector2(0f, 0f); // far from any station
            var p = ColdSpawn(pos, 1000.0);

            // Records populated for all 3 stations.
            Assert.That(p.stationProximity!.ByStationId.Count, Is.EqualTo(3));
            Assert.That(SnapshotCount(p), Is.EqualTo(0), "outside-all-zones → 0 Snapshot");
            Assert.That(ApproachCount(p), Is.EqualTo(0));
            foreach (var rec in p.stationProximity.ByStationId.Values)
            {
                Assert.That(rec.InsideWelcomeZone || rec.InsideCommunicationZone || rec.InsideDockZone, Is.False);
            }
        }

        [Test]
        public void Spawn_InsideDockZone_OneSnapshotEvent()
        {
            // All three zones of Aurora (id 1) contain this point, so one snapshot carries all
            // three flags set to true.
            var pos = Aurora + new Vector2(0f, 100f); // 100m from Aurora — dock overlap
            var p = ColdSpawn(pos, 1000.0);

            Assert.That(SnapshotCount(p), Is.EqualTo(1));
            Assert.That(SnapshotCount(p, 1), Is.EqualTo(1));
            var rec = p.stationProximity!.ByStationId[1];
            Assert.That(rec.InsideWelcomeZone, Is.True);
            Assert.That(rec.InsideCommunicationZone, Is.True);
            Assert.That(rec.InsideDockZone, Is.True);
            // LastDockReadySignal начинается с false (стартовый примитив Mode A).
            // Первый in-zone тик StationProximitySystem (Режим B) устанавливает
            // LastDockReadySignal=true и эмиттит DockReady-событие гидрации на этом тике.
            Assert.That(rec.LastDockReadySignal, Is.False,
                "Режим A prewarm: LastDockReadySignal=false per §7.5; DockReady — на первом Mode-B тике");
        }

        [Test]
        public void Reconnect_InsideCommunicationZone_ThreeSnapshots_NoApproach()
        {
            // Only Aurora is in range here. Stations 2 and 3 still get snapshots on reconnect,
            // with their flags false.
            var pos = Aurora + new Vector2(0f, 4000f); // 4 km from Aurora — communication zone
            var e = ColdSpawn(pos, 1000.0);

            // Clearing here isolates the reconnect from the cold-spawn output, so the count of
            // three below can only come from the second OnConnectionAccepted call.
            e.stationProximity!.PendingEvents.Clear();

            // This is a second call on an entity that already has proximity state, which the
            // system treats as a reconnect. Every station then gets a StateSnapshot whether or not
            // it is in range.
            _system.OnConnectionAccepted(e, "Test Pilot", PlayerSessionTestFixture.CreateStrizhConfig(), 2000.0);

            Assert.That(SnapshotCount(e), Is.EqualTo(3), "reconnect эмиттит Snapshot unconditionally для всех 3");
            Assert.That(ApproachCount(e), Is.EqualTo(0));
            Assert.That(e.stationProximity.ByStationId[1].InsideCommunicationZone, Is.True);
            Assert.That(e.stationProximity.ByStationId[2].InsideWelcomeZone, Is.False);
            Assert.That(e.stationProximity.ByStationId[3].InsideWelcomeZone, Is.False);
        }

        [Test]
        public void Reconnect_AfterGracePeriod_SnapshotForAllRecords_AllFalse()
        {
            // An out-of-zone reconnect still emits StateSnapshot for every record, with all flags false.
            var p = ColdSpawn(new Vector2(0f, 0f), 1000.0);
            // This confirms the cold spawn emitted nothing, so the three snapshots after reconnect
            // are new and not left over.
            Assert.That(SnapshotCount(p), Is.EqualTo(0), "cold-spawn вне зон — 0 Snapshot");
            p.stationProximity!.PendingEvents.Clear();

            _system.OnConnectionAccepted(p, "Test Pilot", PlayerSessionTestFixture.CreateStrizhConfig(), 2000.0);

            Assert.That(SnapshotCount(p), Is.EqualTo(3), "reconnect — 3 Snapshot даже all-false");
            // The snapshot fields copy the record flags at connect time. Out of range, all of them
            // are false, yet the event is still sent.
            foreach (var ev in p.stationProximity.PendingEvents.Where(e =>
                         e.EventType == StationProximityEventType.StateSnapshot))
            {
                Assert.That(ev.SnapshotInsideWelcome, Is.False);
                Assert.That(ev.SnapshotInsideCommunication, Is.False);
                Assert.That(ev.SnapshotInsideDock, Is.False);
            }
        }

        [Test]
        public void Reconnect_ClearsStalePreDisconnectEvents_OnlyStateSnapshotsRemain()
        {
            // Первый connect инициализирует wallet; ручным добавлением stale pending-события
            // эмулируем вход в зону перед disconnect.
            var p = ColdSpawn(new Vector2(0f, 0f), 1000.0);
            // The reconnect branch depends on the wallet added by the first connect. If this
            // fails, the second call below would run as a cold spawn instead of a reconnect.
            Assert.That(p.hasWallet, Is.True, "первый connect инициализировал wallet — reconnect-guard сработает");
            // The stale Approach is added by hand because Mode A never emits one. It stands in for
            // an event queued before the disconnect.
            p.stationProximity!.PendingEvents.Add(new StationProximityEvent
            {
                StationId = 1,
                EventType = StationProximityEventType.WelcomeApproach,
                Zone = StationProximityZone.Welcome,
            });
            Assert.That(ApproachCount(p), Is.EqualTo(1), "stale Approach присутствует до reconnect");

            // The reconnect must drop events queued before it. Only snapshots should remain, so
            // the client never sees an Approach replayed.
            _system.OnConnectionAccepted(p, "Test Pilot", PlayerSessionTestFixture.CreateStrizhConfig(), 2000.0);

            Assert.That(ApproachCount(p), Is.EqualTo(0),
                "stale Approach очищен — no-Approach-replay контракт (§7.5) соблюдён");
            Assert.That(SnapshotCount(p), Is.EqualTo(3), "reconnect эмиттит 3 StateSnapshots unconditionally");
            Assert.That(p.stationProximity.PendingEvents.All(e => e.EventType == StationProximityEventType.StateSnapshot), Is.True,
                "PendingEvents содержит ИСКЛЮЧИТЕЛЬНО StateSnapshot — никакого stale leak");
        }

        /// <summary>
        /// Unlike ColdSpawn, this adds Velocity and PlayerOwned, which StationProximitySystem needs
        /// before it processes the entity. The velocity sets whether dock readiness holds on the
        /// first Mode B tick.
        /// </summary>
        private GameEntity ColdSpawnRunnable(Vector2 pos, Vector2 vel, double t = 1000.0)
        {
            var e = _context.CreateEntity();
            e.AddTransform2D(pos, 0f);
            e.AddVelocity(vel, 0f);
            e.AddPlayerOwned(1);
            _system.OnConnectionAccepted(e, "Test Pilot", PlayerSessionTestFixture.CreateStrizhConfig(), t);
            // The flag is removed after the connect call, which may set it. Removing it lets
            // StationProximitySystem take its steady-state path instead of the FTUE one.
            if (e.hasIsInFtue)
                e.RemoveIsInFtue(); // so the steady-state Mode B path runs
            return e;
        }

        [Test]
        public void ColdSpawn_InsideDockZone_LowSpeed_FirstModeBTick_EmitsDockReady_Hydration()
        {
            // Cold-spawn dock prewarm leaves LastDockReadySignal=false and emits no Dock events.
            // The FIRST Mode B tick emits DockReady (false -> true).
            var p = ColdSpawnRunnable(Aurora + new Vector2(0f, 100f), Vector2.Zero, 1000.0);
            var rec = p.stationProximity!.ByStationId[1];
            Assert.That(rec.InsideDockZone, Is.True);
            Assert.That(rec.LastDockReadySignal, Is.False,
                "Режим A prewarm: LastDockReadySignal=false (§7.5), DockReady не на prewarm");
            // Mode A prewarm does not emit Dock events.
            Assert.That(p.stationProximity.PendingEvents.Count(e =>
                e.EventType is StationProximityEventType.DockReady or StationProximityEventType.DockNotReady),
                Is.EqualTo(0), "prewarm (Mode A): 0 Dock-событий — Approach/DockReady эмиттит только Mode B");

            // Simulate the first Mode B tick: re-running the production system recomputes
            // the dock readiness from the gate state at THIS tick → DockReady-гидрация.
            p.stationProximity.PendingEvents.Clear();
            // A fresh system instance runs one Mode B tick. Readiness moves from false to true
            // here, so DockReady appears exactly once.
            new StationProximitySystem(_context).Execute();

            Assert.That(p.stationProximity.PendingEvents.Count(e => e.EventType == StationProximityEventType.DockReady),
                Is.EqualTo(1), "in-dock low-speed: первый Mode-B тик эмиттит DockReady (false->true гидрация)");
            Assert.That(rec.LastDockReadySignal, Is.True, "после Mode-B тика LastDockReadySignal=true");
            Assert.That(p.stationProximity.PendingEvents.Count(e => e.EventType == StationProximityEventType.DockNotReady),
                Is.EqualTo(0), "DockNotReady не эмиттится — переход был false->true, не true->false");
        }

        [Test]
        public void ColdSpawn_InsideDockZone_HighSpeed_NoDockSignals_OnFirstTick()
        {
            // newReady=false → no synthetic signal, LastDockReadySignal stays false (no Dock emit).
            var p = ColdSpawnRunnable(Aurora + new Vector2(0f, 100f), new Vector2(100f, 0f), 1000.0);
            var rec = p.stationProximity!.ByStationId[1];
            Assert.That(rec.InsideDockZone, Is.True);
            Assert.That(rec.LastDockReadySignal, Is.False, "Режим A prewarm: LastDockReadySignal=false per §7.5");

            // The prewarm events are cleared so the count below reflects only the Mode B tick.
            p.stationProximity.PendingEvents.Clear();
            new StationProximitySystem(_context).Execute();

            Assert.That(p.stationProximity.PendingEvents.Count(e =>
                e.EventType is StationProximityEventType.DockReady or StationProximityEventType.DockNotReady),
                Is.EqualTo(0), "high-speed in-zone spawn: prewarm false, newReady false → нет Dock-сигналов на первом тике");
        }

        /// <summary>
        /// Regression: pooled component reuse could carry stale
        /// PendingEvents between sessions. OnConnectionAccepted clears PendingEvents
        /// before the prewarm Snapshot, so remove/recreate produces a clean cold-spawn state.
        /// </summary>
        [Test]
        public void ColdSpawn_DoesNotInheritStalePendingEvents_FromPooledComponent()
        {
            // Session A: cold-spawn at Tiangong, leak a stale event onto the component.
            var a = _context.CreateEntity();
            a.AddTransform2D(Tiangong + new Vector2(3000f, 0f), 0f);
            _system.OnConnectionAccepted(a, "Pilot A", PlayerSessionTestFixture.CreateStrizhConfig(), 1000.0);
            a.stationProximity!.PendingEvents.Add(new StationProximityEvent
            {
                StationId = 999,
                EventType = StationProximityEventType.DockReady,
                Zone = StationProximityZone.None,
            });
            Assert.That(a.stationProximity.PendingEvents.Any(e => e.StationId == 999), Is.True);
            // Removing the component returns it to the Entitas component pool. The next
            // AddStationProximity may reuse the same instance, PendingEvents list included.
            a.RemoveStationProximity();

            // Session B: cold-spawn at the same position. Pool reuse path must not re-inherit A's event.
            var b = _context.CreateEntity();
            b.AddTransform2D(Tiangong + new Vector2(3000f, 0f), 0f);
            // B is spawned at A's position, so the reused component would carry A's station 999
            // event unless OnConnectionAccepted clears it.
            _system.OnConnectionAccepted(b, "Pilot B", PlayerSessionTestFixture.CreateStrizhConfig(), 2000.0);

            Assert.That(b.stationProximity!.PendingEvents.Any(e => e.StationId == 999), Is.False,
                "B не должен наследовать stale-событие A из переиспользованного pooled-компонента");
            // B's own prewarm Snapshot for station 2 is kept.
            Assert.That(SnapshotCount(b, 2), Is.EqualTo(1),
                "собственный prewarm Snapshot B сохранён — clear до добавления cold-spawn событий");
        }

        /// <summary>
        /// Regression test for the outside-zones cold-spawn path: after PendingEvents.Clear()
        /// in OnConnectionAccepted, the component is empty.
        /// </summary>
        [Test]
        public void ColdSpawn_OutsideZones_ClearsPooledPendingEvents_LeavesEmpty()
        {
            // Pre-seed the pool with a stale component (mirrors a destroyed prior entity)
            // by adding + immediately removing it once.
            var p1 = _context.CreateEntity();
            // The empty dictionary is enough here. The component only needs to exist so the stale
            // event can be left in its list when it is pooled.
            p1.AddStationProximity(new Dictionary<int, StationProximityState>());
            // Station 999 matches no record. It only marks the leaked event.
            p1.stationProximity!.PendingEvents.Add(new StationProximityEvent { StationId = 999 });
            p1.RemoveStationProximity();

            var p = _context.CreateEntity();
            // The origin is outside every zone, so no snapshot is added. Any event left in the
            // list could only be inherited from the pool.
            p.AddTransform2D(new Vector2(0f, 0f), 0f); // far from any station
            _system.OnConnectionAccepted(p, "Pilot B", PlayerSessionTestFixture.CreateStrizhConfig(), 2000.0);

            Assert.That(p.stationProximity!.PendingEvents, Is.Empty,
                "outside-zones cold-spawn после add-site clear → PendingEvents пуст, без унаследованного мусора");
        }
    }
}
