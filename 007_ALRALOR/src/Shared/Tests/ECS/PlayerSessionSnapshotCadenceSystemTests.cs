/*
 * Checks when the player-session snapshot sender emits, using one game context and a session
 * lifecycle system rebuilt for each test. Each test accepts a connection for one player entity,
 * which leaves that entity marked dirty. It then calls EmitForPlayer at chosen offsets from a
 * fixed server clock, and counts or decodes what the send delegate captured. Together the tests
 * cover three cases: a dirty marker sends once and clears itself, a clean entity sends nothing
 * until 5000 ms after its last send, and a change in the wear input also sends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NUnit.Framework;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.Paint;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Tests.Helpers;

namespace ALRALOR.Shared.Tests.ECS
{
    /// <summary>
    /// DW-5-45 AC-5-36/37/38 — PlayerSessionSnapshotCadenceSystem cadence.
    /// </summary>
    [TestFixture]
    public class PlayerSessionSnapshotCadenceSystemTests
    {
        /// <summary>
        /// Setup rebuilds this field before every test, so no entity or dirty state carries over
        /// from one test to the next.
        /// </summary>
        private GameContext _context = null!;
        private SessionLifecycleSystem _lifecycle = null!;

        /// <summary>
        /// Every time passed to the cadence is this value plus an offset in milliseconds. For
        /// example, +4_900 and +5_100 fall on either side of the 5000 ms keepalive.
        /// </summary>
        private const double ServerNowMs = 1_000_000.0;

        [SetUp]
        public void Setup()
        {
            _context = new GameContext();
            _lifecycle = new SessionLifecycleSystem(_context);
        }

        [TearDown]
        public void TearDown()
        {
            _context.DestroyAllEntities();
        }

        /// <summary>
        /// The returned entity is already accepted, so it starts dirty. Its PlayerOwned holds
        /// clientId as an int, and the test at 53 expects that id back as the uint passed to the
        /// send delegate.
        /// </summary>
        private (GameEntity entity, List<(uint clientId, byte[] bytes)> sent, PlayerSessionSnapshotCadenceSystem cadence) SetupOnePlayer(uint clientId)
        {
            var entity = PlayerSessionTestFixture.CreateBarePlayerEntity(_context);
            entity.AddPlayerOwned((int)clientId);
            var config = PlayerSessionTestFixture.CreateStrizhConfig();
            _lifecycle.OnConnectionAccepted(entity, "Pilot", config, ServerNowMs);

            var sent = new List<(uint, byte[])>();
            // The delegate appends each (clientId, bytes) pair in call order, so sent.Count equals
            // the number of sends.
            var cadence = new PlayerSessionSnapshotCadenceSystem((id, bytes) => sent.Add((id, bytes)));
            return (entity, sent, cadence);
        }

        [Test]
        public void ChangeDriven_EmittedOnDirtyFlag()
        {
            var (entity, sent, cadence) = SetupOnePlayer(7);

            Assert.That(entity.hasIsPlayerSessionDirty, Is.True, "Pre: dirty marker set by SessionLifecycle");
            // The method returns true only when it called the send delegate on this tick.
            var emitted = cadence.EmitForPlayer(entity, ServerNowMs);
            Assert.That(emitted, Is.True);

            Assert.That(sent.Count, Is.EqualTo(1));
            Assert.That(sent[0].clientId, Is.EqualTo(7u));
            Assert.That(entity.hasIsPlayerSessionDirty, Is.False,
                "AC-5-36: dirty tag должен быть удалён после emission");
        }

        [Test]
        public void NoMutation_NoEmit_BelowKeepaliveWindow()
        {
            var (entity, sent, cadence) = SetupOnePlayer(1);
            cadence.EmitForPlayer(entity, ServerNowMs); // initial snapshot + reset keepalive
            // Clearing after the first send means the later asserts count only sends caused by the
            // loop.
            sent.Clear();

            // 10 tick'ов по 33ms = 330ms < 5000ms. Без mutation — no emit.
            for (var i = 1; i <= 10; i++)
            {
                // The ticks run from +33 to +330 ms, all well under 5000 ms since the last send.
                // The entity is clean, so none of them may send.
                cadence.EmitForPlayer(entity, ServerNowMs + i * 33.0);
            }

            Assert.That(sent.Count, Is.EqualTo(0),
                "AC-5-36: без mutation в окне keepalive 5s не должно быть emission");
        }

        [Test]
        public void MultiMutationInOneTick_EmitsOneSnapshot()
        {
            var (entity, sent, cadence) = SetupOnePlayer(1);
            cadence.EmitForPlayer(entity, ServerNowMs); // initial snapshot
            sent.Clear();

            // Mock-mutations + dirty markers до destroy/flush.
            Assert.That(entity.hasIsPlayerSessionDirty, Is.False);

            entity.ReplaceWallet(380L, 0L, 1);
            // Marking dirty several times leaves one marker. The single tick below therefore sends
            // one snapshot and removes that marker.
            entity.MarkPlayerSessionDirty();

            // This replaces the cargo hold with its own current bay. It counts as a mutation only
            // through the dirty mark that follows.
            entity.ReplaceCargoHold(entity.cargoHold.Bay);
            entity.MarkPlayerSessionDirty();

            entity.AddActiveContract(
                42u, "cargo", SectorAddressTestFixture.Perekrestok(1), SectorAddressTestFixture.Perekrestok(2),
                "potable_water", 4f, 380L, 0L, 900.0, 60.5, "E", true);
            entity.MarkPlayerSessionDirty();

            // Cadence system runs once per tick.
            cadence.EmitForPlayer(entity, ServerNowMs + 33.0);

            Assert.That(sent.Count, Is.EqualTo(1),
                "AC-5-36: multi-mutation в одном tick'е — ровно один snapshot");
            Assert.That(entity.hasIsPlayerSessionDirty, Is.False);
        }

        [Test]
        public void Keepalive_EmittedAfter5Seconds()
        {
            var (entity, sent, cadence) = SetupOnePlayer(3);
            cadence.EmitForPlayer(entity, ServerNowMs); // initial
            sent.Clear();

            Assert.That(entity.hasIsPlayerSessionDirty, Is.False);

            // 4.9s — keepalive не должен ещё emit.
            cadence.EmitForPlayer(entity, ServerNowMs + 4_900);
            // 4_900 ms have passed since the send at ServerNowMs, which is under the 5000 ms
            // keepalive.
            Assert.That(sent.Count, Is.EqualTo(0), "< 5s — no keepalive emission");

            // 5.1s — should emit одно keepalive snapshot.
            cadence.EmitForPlayer(entity, ServerNowMs + 5_100);
            // 5_100 ms have passed since the last send. The entity is still clean, so this send
            // can only be the keepalive.
            Assert.That(sent.Count, Is.EqualTo(1),
                "AC-5-37: >=5s без mutation — ровно один keepalive emit");
        }

        [Test]
        public void Keepalive_TimerResetsAfterAnyEmission()
        {
            var (entity, sent, cadence) = SetupOnePlayer(5);
            cadence.EmitForPlayer(entity, ServerNowMs); // initial @ T+0
            sent.Clear();

            // Change-driven emit at T+3s.
            entity.ReplaceWallet(100L, 0L, 0);
            entity.MarkPlayerSessionDirty();
            // This send moves the keepalive reference to +3_000. From then on, +6_000 is only
            // 3_000 ms later, so it does not send, while +8_100 is 5_100 ms later, so it does.
            cadence.EmitForPlayer(entity, ServerNowMs + 3_000);
            Assert.That(sent.Count, Is.EqualTo(1), "Change-driven emit at +3s");
            sent.Clear();

            // T+3s + 3s = +6s elapsed since initial; но keepalive counter отсчитывается
            // от последней emission (T+3s), не от T+0. Через 3s после change-driven — no keepalive yet.
            cadence.EmitForPlayer(entity, ServerNowMs + 6_000);
            Assert.That(sent.Count, Is.EqualTo(0),
                "AC-5-37 edge: keepalive отсчитывается от последнего emit, не от tick 0");

            // Через 5s после change-driven (T+8s) — keepalive triggered.
            cadence.EmitForPlayer(entity, ServerNowMs + 8_100);
            Assert.That(sent.Count, Is.EqualTo(1), "Keepalive @ +5.1s от последнего emit");
        }

        [Test]
        public void EmittedBytes_DecodeAsServerMessageWithPlayerSessionSnapshot()
        {
            var (entity, sent, cadence) = SetupOnePlayer(9);
            cadence.EmitForPlayer(entity, ServerNowMs);

            Assert.That(sent.Count, Is.EqualTo(1));
            // The captured bytes are a whole ServerMessageProto, and the snapshot sits in its
            // oneof, not as a bare snapshot message.
            var message = ServerMessageProto.Parser.ParseFrom(sent[0].bytes);
            Assert.That(message.MessageCase, Is.EqualTo(ServerMessageProto.MessageOneofCase.PlayerSessionSnapshot));
            Assert.That(message.PlayerSessionSnapshot.PilotName, Is.EqualTo("Pilot"));
            Assert.That(message.PlayerSessionSnapshot.IsInFtue, Is.True);
            Assert.That(message.PlayerSessionSnapshot.SchemaVersion, Is.EqualTo(2u));
        }

        [Test]
        public void WearRevisionChange_EmitsOwnerSnapshotBeforeKeepalive()
        {
            var entity = PlayerSessionTestFixture.CreateBarePlayerEntity(_context);
            entity.AddPlayerOwned(42);
            _lifecycle.OnConnectionAccepted(
                entity, "Wear Pilot", PlayerSessionTestFixture.CreateStrizhConfig(), ServerNowMs);
            // The lambda below reads this local each time it runs. Assigning the local later
            // changes the wear input without touching the entity.
            LivingPaintShipState? wear = null;
            var sent = new List<(uint clientId, byte[] bytes)>();
            // The third argument supplies the wear state for an entity; this test passes null as
            // the second argument.
            var cadence = new PlayerSessionSnapshotCadenceSystem(
                (id, bytes) => sent.Add((id, bytes)),
                null,
                _ => wear);

            // Prime the sender before keepalive time, then mutate only the wear
            // input; the next tick is still inside the keepalive window.
            cadence.EmitForPlayer(entity, ServerNowMs);
            sent.Clear();
            // The entity is not marked dirty here, and +33 ms is far inside the keepalive window.
            // Only the new wear state can cause the next send.
            wear = new LivingPaintShipState(
                "personal:primary", "strizh", 1, 1,
                new[] { new CanonicalWearStamp(
                    1,
                    new QuantizedWearCoordinate(100, 200),
                    WearMarkKind.Scratch, 8, 9, 10, 11) });

            var emitted = cadence.EmitForPlayer(entity, ServerNowMs + 33.0);
            // Single() throws unless exactly one send happened on this tick.
            var message = ServerMessageProto.Parser.ParseFrom(sent.Single().bytes);

            Assert.Multiple(() =>
            {
                Assert.That(emitted, Is.True);
                // 42 is the value given to AddPlayerOwned, and it is passed on as the target
                // client id.
                Assert.That(sent.Single().clientId, Is.EqualTo(42));
                Assert.That(message.PlayerSessionSnapshot.ShipCosmetics.Revision, Is.EqualTo(1));
                Assert.That(
                    message.PlayerSessionSnapshot.ShipCosmetics.Stamps,
                    Has.Count.EqualTo(1));
            });
        }

        [Test]
        public void NoPlayerOwned_NoEmit()
        {
            // This entity gets neither PlayerOwned nor an accepted connection, so it has no client
            // to send to.
            var entity = PlayerSessionTestFixture.CreateBarePlayerEntity(_context);
            // No PlayerOwned — not yet attached.
            var sent = new List<(uint, byte[])>();
            var cadence = new PlayerSessionSnapshotCadenceSystem((id, bytes) => sent.Add((id, bytes)));

            // Without PlayerOwned, the call returns false and does not touch the send delegate.
            var emitted = cadence.EmitForPlayer(entity, ServerNowMs);
            Assert.That(emitted, Is.False);
            Assert.That(sent.Count, Is.EqualTo(0));
        }
    }
}
