/*
 * Checks that station proximity events reach only the player who caused them, both in that
 * player's component and on the wire, and that zero-radius stations emit nothing. Each test builds
 * a GameContext, or a GameWorld that supplies one, and creates players through MakePlayer, whose
 * connection step attaches the stationProximity state. Most tests then clear the connection's
 * events, move a player and run one tick. The emission tests drain PendingEvents through
 * StationProximityEmissionSystem, using a callback that records (clientId, bytes) pairs instead of
 * sending them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NUnit.Framework;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Personal;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Tests.Helpers;
using StationProximityEvent = ALRALOR.Shared.ECS.Components.StationProximityEvent;
using StationProximityEventType = ALRALOR.Shared.ECS.Components.StationProximityEventType;

namespace ALRALOR.Shared.Tests.ECS
{
    /// <summary>
    /// Station Proximity integration (station-proximity-server-clientstate v1, §12.8):
    /// pipeline → per-session emission → broadcast filter. Owner-only: игрок A
    /// НИКОГДА не получает события игрока B (персональные + owner-only), сервер —
    /// единственный источник истины (эмиссия всегда читает components; дубль
    /// редакции в сообщении отсекается на клиенте CR I1).
    /// </summary>
    [TestFixture]
    public class StationProximityIntegrationTests
    {
        /// <summary>
        /// Tests place players at offsets along the y axis from this position, and the assertions
        /// expect StationId 1 there.
        /// </summary>
        private static readonly Vector2 Aurora = PerekrestokStations.Aurora;

        [Test]
        public void StationProximityEvent_DeliveredToOwnerOnly()
        {
            GameContext ctx = new GameContext();
            // Loading the Perekrestok content gives the stations their configured zones; the
            // zero-radius test skips this step on purpose.
            SectorInitializationSystem.Initialize(ctx, WorldContentTestData.LoadPerekrestok());
            SessionLifecycleSystem lifecycle = new SessionLifecycleSystem(ctx);
            StationProximitySystem system = new StationProximitySystem(ctx);

            // Connecting may already queue events for both players, so the two Clear calls that
            // follow leave only what the tick produces.
            GameEntity a = MakePlayer(ctx, lifecycle, 1, Aurora + new Vector2(0f, 20000f));
            GameEntity b = MakePlayer(ctx, lifecycle, 2, new Vector2(0f, 0f));
            a.stationProximity.PendingEvents.Clear();
            b.stationProximity.PendingEvents.Clear();

            // Moving A from 20000 to 4000 units above Aurora is expected to cross the
            // communication boundary of station 1 within a single tick.
            a.ReplaceTransform2D(Aurora + new Vector2(0f, 4000f), 0f);
            // One Execute handles every player; B never moved, so any event in B's list could only
            // come from A's crossing.
            system.Execute();

            Assert.That(a.stationProximity.PendingEvents.Count, Is.GreaterThan(0),
                "игрок A должен получить proximity-события своего пересечения");
            Assert.That(a.stationProximity.PendingEvents.Any(e =>
                e.EventType == StationProximityEventType.CommunicationApproach && e.StationId == 1), Is.True);
            Assert.That(b.stationProximity.PendingEvents.Count, Is.EqualTo(0),
                "игрок B НЕ должен видеть события игрока A (owner-only delivery)");

            // Removes the entities this test created.
            ctx.DestroyAllEntities();
        }

        [Test]
        public async Task StationProximityEvent_EmittedToOwnerOnly_WireBoundary()
        {
            GameContext ctx = new GameContext();
            SectorInitializationSystem.Initialize(ctx, WorldContentTestData.LoadPerekrestok());
            SessionLifecycleSystem lifecycle = new SessionLifecycleSystem(ctx);

            GameEntity a = MakePlayer(ctx, lifecycle, 1, Aurora + new Vector2(0f, 20000f));
            GameEntity b = MakePlayer(ctx, lifecycle, 2, new Vector2(0f, 0f));
            a.stationProximity.PendingEvents.Clear();
            b.stationProximity.PendingEvents.Clear();

            // Pipeline произвёл событие входа Welcome для игрока A.
            a.stationProximity.PendingEvents.Add(new StationProximityEvent
            {
                StationId = 1,
                EventType = StationProximityEventType.WelcomeApproach,
                ServerTimeMs = 0d
            });

            // The callback stores each send and returns a completed task, so every await below
            // finishes without real I/O.
            List<(uint clientId, byte[] bytes)> sent = new List<(uint, byte[])>();
            StationProximityEmissionSystem emission = new StationProximityEmissionSystem(
                (id, bytes) => { sent.Add((id, bytes)); return System.Threading.Tasks.Task.CompletedTask; });

            // B's list was cleared and got no manual event, so its drain must send nothing; one
            // send in total means the single event in A's list went out exactly once.
            await emission.DrainForPlayer(a, 5000d);
            await emission.DrainForPlayer(b, 5000d);

            // Единственный источник истины — components: события А невидимы для Б.
            Assert.That(sent.Count, Is.EqualTo(1), "ровно одно событие на wire (только у A)");
            // The expected clientId 1 equals the playerId passed to MakePlayer, so this test
            // relies on emission using the owner's id as the client id.
            Assert.That(sent.All(s => s.clientId == 1u), Is.True,
                "wire получает сообщения только для owner clientId==1");
            Assert.That(sent.Any(s => s.clientId == 2u), Is.False,
                "ни одного сообщения для игрока B (owner-only emission)");

            ctx.DestroyAllEntities();
        }

        // === §12.8 end-to-end: GameWorld pipeline → emission → decode ===

        [Test]
        [Category("integration")]
        public async Task StationProximity_EndToEnd_WirePayloadDecodes()
        {
            // Any value other than exactly "1", including an unset variable, marks the test
            // ignored instead of running it.
            if (System.Environment.GetEnvironmentVariable("U2_RUN_INTEGRATION") != "1")
                Assert.Ignore("Integration tests require U2_RUN_INTEGRATION=1 (default off).");

            // GameWorld runs the full pipeline each Execute with a 1/30 second step; the test
            // works on its Context instead of a standalone GameContext.
            GameWorld world = new GameWorld(WorldContentTestData.LoadPerekrestok(), 1f / 30f);
            SessionLifecycleSystem lifecycle = new SessionLifecycleSystem(world.Context);

            // Игрок у Авроры; FTUE снимаем до world.Execute.
            GameEntity player = MakePlayer(world.Context, lifecycle, 1,
                Aurora + new Vector2(0f, 20000f));
            // The has-check means Remove is called only when the connection actually added the
            // FTUE flag.
            if (player.hasIsInFtue) player.RemoveIsInFtue();
            player.stationProximity.PendingEvents.Clear();

            // Перемещаем игрока ближе к Авроре и отрабатываем один тик.
            player.ReplaceTransform2D(Aurora + new Vector2(0f, 8000f), 0f);
            // This move goes from 20000 to 8000 units above Aurora, which the later assertion
            // expects to raise WelcomeApproach rather than the communication event of the
            // 4000-unit case.
            world.Execute();

            // Эмиттер на реальном wire-конверте: аккумулированные pipeline-события
            // попадают в `sent` ровно один раз (PendingEvents очищены эмиттером).
            List<(uint clientId, byte[] bytes)> sent = new List<(uint, byte[])>();
            StationProximityEmissionSystem emission = new StationProximityEmissionSystem(
                (id, bytes) => { sent.Add((id, bytes)); return System.Threading.Tasks.Task.CompletedTask; });

            // Draining after the tick sends whatever the pipeline queued, so this path covers the
            // real pipeline, not a hand-made event.
            await emission.DrainForPlayer(player, 5000d);
            Assert.That(sent.Count, Is.GreaterThan(0),
                "drain должен отправить рождённые pipeline события");

            // Декодируем сообщения как настоящий клиент.
            List<ServerMessageProto> decoded = sent
                .Select(s => ServerMessageProto.Parser.ParseFrom(s.bytes))
                .ToList();
            // ParseFrom throws on malformed bytes, so getting this far shows every payload
            // decodes; each one must also carry the StationProximityEvent case of the oneof.
            Assert.That(decoded.All(m =>
                m.MessageCase == ServerMessageProto.MessageOneofCase.StationProximityEvent), Is.True,
                "каждое сообщение — StationProximityEvent oneof");
            // The proto enum is a different type from the ECS enum of the same name, so it is
            // fully qualified, and the station id on the wire is unsigned.
            Assert.That(decoded.Any(m =>
                m.StationProximityEvent.EventType == ALRALOR.Shared.Proto.StationProximityEventType.WelcomeApproach
                && m.StationProximityEvent.StationId == 1u),
                Is.True,
                "wire содержит WelcomeApproach по StationId=1 (Аврора)");
        }

        [Test]
        [Category("integration")]
        public void StationProximity_ServerAuthoritative_GameWorldPipelineEmits()
        {
            // Uses the same guard and setup as the end-to-end test but stops before emission, so
            // the events are still in PendingEvents.
            if (System.Environment.GetEnvironmentVariable("U2_RUN_INTEGRATION") != "1")
                Assert.Ignore("Integration tests require U2_RUN_INTEGRATION=1 (default off).");

            GameWorld world = new GameWorld(WorldContentTestData.LoadPerekrestok(), 1f / 30f);
            SessionLifecycleSystem lifecycle = new SessionLifecycleSystem(world.Context);
            GameEntity player = MakePlayer(world.Context, lifecycle, 1, Aurora + new Vector2(0f, 20000f));
            if (player.hasIsInFtue) player.RemoveIsInFtue();
            player.stationProximity.PendingEvents.Clear();

            player.ReplaceTransform2D(Aurora + new Vector2(0f, 8000f), 0f);
            world.Execute();

            // Server-authoritative: событие рождается pipeline в GameWorld, не в
            // изолированном конструкторе StationProximitySystem + MakePlayer.
            Assert.That(player.stationProximity.PendingEvents.Any(e =>
                e.EventType == StationProximityEventType.WelcomeApproach && e.StationId == 1), Is.True,
                "событие рождается серверным pipeline (StationProximitySystem), не клиентом");
        }

        /// <summary>
        /// Zero-radius prewarm: радиусы всё ещё 0 (radius-records CR). Игрок стоит ровно
        /// в StationPosition — distance равна 0, и ни одна зона не должна срабатывать.
        /// </summary>
        [Test]
        public void ZeroRadiusStation_PlayerSamePosition_EmitsNoProximityEvents()
        {
            // No sector content is loaded, so station 1 below is the only station and its zones
            // come entirely from the hand-written config.
            GameContext ctx = new GameContext();
            // Тест: без SectorInitializationSystem — у prewarm-станции радиусы равны 0.
            GameEntity stationE = ctx.CreateEntity();
            stationE.AddTransform2D(Vector2.Zero, 0f);
            // The test depends on every zone radius in this config being zero, with the station at
            // the origin, exactly where the player will stand.
            stationE.AddStationConfig(1,
                new Dictionary<string, string> { ["ru"] = "MVP-0 Station" },
                Vector2.Zero, 0f, StationSpecialization.Trade,
                new List<string>(), 0f,
                "mvp0_placeholder", 0f, 0f, 0f, 0f, false, 0f, 0f, 0f, 0f, false, 0, "");
            // The station exists before MakePlayer because connecting already fills ByStationId,
            // and the lookup for station 1 below expects that record.
            SessionLifecycleSystem lifecycle = new SessionLifecycleSystem(ctx);
            StationProximitySystem system = new StationProximitySystem(ctx);

            GameEntity player = MakePlayer(ctx, lifecycle, 1, Vector2.Zero);
            // Nothing is cleared first, so this checks that the connection step itself queues no
            // event for zero-radius zones.
            Assert.That(player.stationProximity.PendingEvents.Count, Is.EqualTo(0),
                "zero-radius prewarm не должен эмиттить Snapshot (зоны отключены)");
            StationProximityState rec = player.stationProximity.ByStationId[1];
            Assert.That(rec.InsideWelcomeZone, Is.False, "zero-radius Welcome → не inside");
            Assert.That(rec.InsideCommunicationZone, Is.False, "zero-radius Communication → не inside");
            Assert.That(rec.InsideDockZone, Is.False, "zero-radius Dock → не inside");

            // A tick at distance 0 must not count as inside a zone of radius 0, so the list has to
            // stay empty.
            system.Execute();
            Assert.That(player.stationProximity.PendingEvents.Count, Is.EqualTo(0),
                "zero-radius Mode B не должен эмиттить Approach/DockReady при distance=0");

            ctx.DestroyAllEntities();
        }

        /// <summary>
        /// Position and velocity are added before OnConnectionAccepted so the connection can seed
        /// proximity state from where the player stands; the ship config and name depend only on
        /// playerId.
        /// </summary>
        private static GameEntity MakePlayer(GameContext ctx, SessionLifecycleSystem lifecycle, int playerId, Vector2 pos)
        {
            GameEntity entity = ctx.CreateEntity();
            entity.AddPlayerOwned(playerId);
            entity.AddTransform2D(pos, 0f);
            entity.AddVelocity(Vector2.Zero, 0f);
            lifecycle.OnConnectionAccepted(entity, $"Pilot {playerId}",
                PlayerSessionTestFixture.CreateStrizhConfig(6f), 1000d);
            return entity;
        }
    }
}
