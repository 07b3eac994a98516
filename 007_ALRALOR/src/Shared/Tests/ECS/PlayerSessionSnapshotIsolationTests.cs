/*
 * Checks that snapshots for several players stay separate and carry each player's own state, and
 * that an absent active contract stays absent after decoding. Each test sends through one cadence
 * system shared by two accepted player entities, or by one in the last test. A send delegate
 * groups the captured bytes by client id. The bytes are decoded with the ServerMessageProto
 * parser, so the asserts look at what was on the wire rather than at the entities.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NUnit.Framework;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Tests.Helpers;

namespace ALRALOR.Shared.Tests.ECS
{
    /// <summary>
    /// DW-5-45 AC-5-38/39 — per-player snapshot isolation + ActiveContract
    /// presence semantics через full encode → decode round-trip na actual stream.
    /// </summary>
    [TestFixture]
    public class PlayerSessionSnapshotIsolationTests
    {
        /// <summary>
        /// Setup rebuilds this field before every test, so no entities carry over between tests.
        /// </summary>
        private GameContext _context = null!;
        private SessionLifecycleSystem _lifecycle = null!;
        /// <summary>
        /// The +100 ms used below stays far inside the 5000 ms keepalive that the cadence tests
        /// measure.
        /// </summary>
        private const double ServerNowMs = 2_000_000.0;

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

        [Test]
        public void Isolation_PlayerAMutation_PlayerBNoEmit()
        {
            // AC-5-38: PlayerSessionSnapshot к player A не emitted когда player B
            // мутирует. Snapshot доставлен только к player, чья entity dirty.
            var sentByClient = new Dictionary<uint, List<byte[]>>();
            // A client gets a list only on its first send, so ContainsKey being false means no
            // bytes ever reached that client.
            var cadence = new PlayerSessionSnapshotCadenceSystem((clientId, bytes) =>
            {
                if (!sentByClient.TryGetValue(clientId, out var list))
                {
                    list = new List<byte[]>();
                    sentByClient[clientId] = list;
                }
                list.Add(bytes);
            });

            // Two players.
            var entityA = PlayerSessionTestFixture.CreateBarePlayerEntity(_context);
            // PlayerOwned values 1 and 2 become the keys 1u and 2u in sentByClient.
            entityA.AddPlayerOwned(1);
            _lifecycle.OnConnectionAccepted(entityA, "Alice", PlayerSessionTestFixture.CreateStrizhConfig(), ServerNowMs);

            var entityB = PlayerSessionTestFixture.CreateBarePlayerEntity(_context);
            entityB.AddPlayerOwned(2);
            _lifecycle.OnConnectionAccepted(entityB, "Bob", PlayerSessionTestFixture.CreateStrizhConfig(), ServerNowMs);

            // Initial snapshots for both.
            cadence.EmitForPlayer(entityA, ServerNowMs);
            cadence.EmitForPlayer(entityB, ServerNowMs);
            // Clearing drops both initial snapshots, which also clears both dirty markers, so only
            // sends made after the mutation remain.
            sentByClient.Clear();

            Assert.That(entityA.hasIsPlayerSessionDirty, Is.False);
            Assert.That(entityB.hasIsPlayerSessionDirty, Is.False);

            // Mutate ONLY A.
            entityA.ReplaceWallet(380L, 0L, 1);
            entityA.MarkPlayerSessionDirty();

            var next = ServerNowMs + 100.0;
            cadence.EmitForPlayer(entityA, next);
            // B is clean and only 100 ms past its last send, so the cadence must skip it even when
            // both players run on the same tick.
            cadence.EmitForPlayer(entityB, next);

            Assert.That(sentByClient.ContainsKey(1u), Is.True,
                "Player A должен получить snapshot");
            Assert.That(sentByClient[1u].Count, Is.EqualTo(1),
                "AC-5-38: после mutation A — ровно один snapshot к A");

            Assert.That(sentByClient.ContainsKey(2u), Is.False,
                "AC-5-38: B НЕ должен получить snapshot (без mutation на B, без keepalive)");
        }

        [Test]
        public void Isolation_PayloadContainsOwnerStateOnly()
        {
            // Дополнительное structural assertion: payload содержит ТОЛЬКО owner-state
            // of the targeted entity, не shared global state. Decode и проверь.
            var sentByClient = new Dictionary<uint, List<byte[]>>();
            var cadence = new PlayerSessionSnapshotCadenceSystem((clientId, bytes) =>
            {
                if (!sentByClient.TryGetValue(clientId, out var list))
                {
                    list = new List<byte[]>();
                    sentByClient[clientId] = list;
                }
                list.Add(bytes);
            });

            var entityA = PlayerSessionTestFixture.CreateBarePlayerEntity(_context);
            entityA.AddPlayerOwned(1);
            _lifecycle.OnConnectionAccepted(entityA, "Alice", PlayerSessionTestFixture.CreateStrizhConfig(), ServerNowMs);

            var entityB = PlayerSessionTestFixture.CreateBarePlayerEntity(_context);
            entityB.AddPlayerOwned(2);
            _lifecycle.OnConnectionAccepted(entityB, "Bob", PlayerSessionTestFixture.CreateStrizhConfig(), ServerNowMs);

            // Set distinctive Wallet values per entity.
            entityA.ReplaceWallet(1000L, 0L, 0);
            entityB.ReplaceWallet(2222L, 0L, 0);

            cadence.EmitForPlayer(entityA, ServerNowMs);
            cadence.EmitForPlayer(entityB, ServerNowMs);

            // Index 0 is the only send to each client. Each decoded payload must hold that
            // client's own balance and name, not the other player's.
            var aMessage = ServerMessageProto.Parser.ParseFrom(sentByClient[1u][0]);
            Assert.That(aMessage.PlayerSessionSnapshot.Wallet.CreditsBalance, Is.EqualTo(1000L));
            Assert.That(aMessage.PlayerSessionSnapshot.PilotName, Is.EqualTo("Alice"));

            var bMessage = ServerMessageProto.Parser.ParseFrom(sentByClient[2u][0]);
            Assert.That(bMessage.PlayerSessionSnapshot.Wallet.CreditsBalance, Is.EqualTo(2222L));
            Assert.That(bMessage.PlayerSessionSnapshot.PilotName, Is.EqualTo("Bob"));
        }

        [Test]
        public void PresenceSemantics_NoActiveContract_WireRoundTripDecodesNull()
        {
            // AC-5-39 wire-level: entity без ActiveContractComponent → emit →
            // server decode на wire → message.PlayerSessionSnapshot.ActiveContract == null.
            byte[]? captured = null;
            // The client id is ignored and only the most recent bytes are kept, which is enough
            // for one player.
            var cadence = new PlayerSessionSnapshotCadenceSystem((_, bytes) => captured = bytes);

            var entity = PlayerSessionTestFixture.CreateBarePlayerEntity(_context);
            entity.AddPlayerOwned(1);
            _lifecycle.OnConnectionAccepted(entity, "Solo", PlayerSessionTestFixture.CreateStrizhConfig(), ServerNowMs);
            cadence.EmitForPlayer(entity, ServerNowMs);

            Assert.That(captured, Is.Not.Null);
            // For message-typed fields, Google.Protobuf leaves a field null when it was not
            // written. A null ActiveContract therefore shows the encoder left it unset for an
            // entity without a contract.
            var decoded = ServerMessageProto.Parser.ParseFrom(captured!);
            Assert.That(decoded.PlayerSessionSnapshot.ActiveContract, Is.Null,
                "AC-5-39 wire: ActiveContract presence == false → null после decode");
        }
    }
}
