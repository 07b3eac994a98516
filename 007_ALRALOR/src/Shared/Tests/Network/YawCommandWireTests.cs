/*
 * Tests that pilot yaw commands and yaw-law data survive the path from wire messages into entity
 * state and back out through snapshots, deltas and ship TTX messages. `ApplyControlState` is
 * checked on four kinds of frame: a non-finite heading, a valid heading, an empty yaw oneof and an
 * out-of-range torque fraction. Each case is checked through the latched kind, the latched input
 * and the command channel. Other tests cover TurnDir in snapshots and deltas, oneof branch
 * switches in deltas, a TTX round trip and TTX update versioning. SetUp gives each test a fresh
 * GameContext and TearDown destroys its entities.
 */
using System;
using System.Net;
using NUnit.Framework;
using ALRALOR.Server.Network;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Serialization;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.Paint;
using ALRALOR.Shared.Personal;
using ALRALOR.Shared.Physics;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Ships;
using ALRALOR.Shared.Tests.Helpers;

namespace ALRALOR.Shared.Tests.Network
{
    using Math = System.Math;
    /// <summary>
    /// Провод и дотяжка рыскания (A.1 wire + delta). Командный контракт:
    /// КУРС (<see cref="ControlStateProto.HeadingTargetRad"/>, радианы) или доля момента,
    /// сторона манёвра и пороги закона доезжают до провода и дельты.
    /// </summary>
    [TestFixture]
    public class YawCommandWireTests
    {
        /// <summary>
        /// Replaced before every test by SetUp, so no entity state carries over between tests.
        /// </summary>
        private GameContext _context = null!;

        [SetUp]
        public void Setup() => _context = new GameContext();

        [TearDown]
        public void TearDown() => _context.DestroyAllEntities();

        /// <summary>
        /// Gives the entity a zeroed control-state component before any frame is applied, so
        /// `ApplyControlState` has a component to write.
        /// </summary>
        private GameEntity CreateEntity()
        {
            var e = _context.CreateEntity();
            e.AddControlState(0f, 0f, 0f, 0f);
            return e;
        }

        /// <summary>
        /// Each helper sets only one yaw branch of the oneof, so a test picks the command kind by
        /// which helper it calls.
        /// </summary>
        private static ControlStateProto Torque(float w) => new() { TorqueFraction = w };
        private static ControlStateProto Heading(float rad) => new() { HeadingTargetRad = rad };

        // ===========================================================
        // Гигиена криволинейного входа: битый курс НЕ обнуляет канал в «на север»,
        // а роняется в ветку долей момента с явным дискриминатором TorqueFraction.
        // ===========================================================

        [TestCase(float.NaN)]
        [TestCase(float.PositiveInfinity)]
        [TestCase(float.NegativeInfinity)]
        public void NonFiniteHeading_IsDroppedToTorqueNeutral_NotZeroHeading(float bad)
        {
            var e = CreateEntity();
            // На входе был реальный курс — битый пакет его ОБЯЗАН уронить, иначе «нейтраль =
            // держать последний курс» протечёт дырой обратно.
            e.SetLastPilotHeading(0f, 0f, 0f, 1f);

            // The heading is NaN or ±infinity, and the entity already holds an earlier heading
            // latch that this frame must clear.
            EntitySerializer.ApplyControlState(e, Heading(bad));

            // A HeadingTarget of 0 would be a valid command to steer to heading zero, so the kind
            // itself must switch to TorqueFraction.
            Assert.That(
                e.flightAssist.LastPilotYawKind,
                Is.EqualTo(YawCommandKind.TorqueFraction),
                "Битый курс = нейтраль с ДИСКРИМИНАТОРОМ (не HEADING_TARGET(0) — «на север»).");
            Assert.That(e.flightAssist.LastPilotYaw_Input, Is.EqualTo(0f));
            // Both the latched input and the command channel must read zero, so no torque comes
            // from the dropped frame.
            Assert.That(
                e.controlState.Yaw_Input,
                Is.EqualTo(0f),
                "И командный канал молчит.");
        }

        // ===========================================================
        // Признак кадра + нормализация на входе (ТЗ A.2(a)/A.3: нормализуем там, где задаётся цель).
        // ===========================================================

        [Test]
        public void ValidHeading_IsNormalized_AndLatchedWithDiscriminator()
        {
            var e = CreateEntity();
            // 270° → внутренний вход −90°.
            float hopeless = 270f * (float)Math.PI / 180f;

            // 270° is about 4.712 rad; subtracting 2π gives about −1.5708, which is −π/2 and
            // inside (−π, π].
            EntitySerializer.ApplyControlState(e, Heading(hopeless));

            Assert.That(e.flightAssist.LastPilotYawKind, Is.EqualTo(YawCommandKind.HeadingTarget));
            Assert.That(
                e.flightAssist.LastPilotYaw_Input,
                Is.EqualTo(-MathF.PI / 2f).Within(1e-5f),
                "Курс нормализуется на границе (270° → −90°): дальше закон работает в (−π, π].");
            // In the heading branch the command channel stays zero; compare the torque branch
            // below, where Yaw_Input carries the value.
            Assert.That(
                e.controlState.Yaw_Input,
                Is.EqualTo(0f),
                "У мыши НЕТ доли момента — командный Yaw_Input обязан быть нулём, а не курсом.");
        }

        // ===========================================================
        // Пустой oneof — нейтраль момента, прежняя команда не продлевается.
        // ===========================================================

        [Test]
        public void EmptyOneof_IsTorqueNeutral_PreviousCommandNotProlonged()
        {
            var e = CreateEntity();
            // Latches an earlier heading so the test can see whether it survives a frame with no
            // yaw branch.
            e.SetLastPilotHeading(0f, 0f, 0f, 2f);

            // Only Thrust is set, so neither yaw branch of the oneof is present.
            EntitySerializer.ApplyControlState(e, new ControlStateProto { Thrust = 0.4f });

            Assert.That(
                e.flightAssist.LastPilotYawKind,
                Is.EqualTo(YawCommandKind.TorqueFraction),
                "Пустой oneof ⇒ «руль отпущен», прежний КУРС не продлевается.");
            Assert.That(e.flightAssist.LastPilotYaw_Input, Is.EqualTo(0f));
            // The missing yaw branch must not stop the frame's other axes from being applied.
            Assert.That(
                e.flightAssist.LastPilotThrust,
                Is.EqualTo(0.4f).Within(1e-5f),
                "Линейные оси кадра при этом применяются как обычно.");
        }

        [Test]
        public void TorqueBranch_ClampsAndLatches()
        {
            var e = CreateEntity();

            // 1.7 is outside the allowed range, so the expected latched and command values are
            // both the clamp limit 1.
            EntitySerializer.ApplyControlState(e, Torque(1.7f));

            Assert.That(e.flightAssist.LastPilotYawKind, Is.EqualTo(YawCommandKind.TorqueFraction));
            Assert.That(e.flightAssist.LastPilotYaw_Input, Is.EqualTo(1f), "клампится в [−1..+1]");
            // Unlike the heading branch, the torque branch also writes the clamped fraction into
            // the command channel.
            Assert.That(e.controlState.Yaw_Input, Is.EqualTo(1f));
        }

        // ===========================================================
        // Сторона манёвра — снапшот-бит (ТЗ A.2(c)): без него клиент наследует чужое.
        // ===========================================================

        [Test]
        public void Snapshot_CarriesTurnDir_FromComponent()
        {
            var e = CreateEntity();
            // −1 is a non-default side, so a snapshot that ignored the component would not pass by
            // chance.
            e.AddTurnDir(-1);

            // The second argument is 0; only TurnDir of the result is asserted.
            var snapshot = EntitySerializer.ToSnapshot(e, 0UL);

            Assert.That(
                snapshot.TurnDir,
                Is.EqualTo(-1),
                "Без снапшот-бита клиенту неоткуда унаследовать сторону в зоне заморозки.");
        }

        [Test]
        public void Delta_CarriesTurnDirFlip_WithMaskBit()
        {
            // Same EntityId in both snapshots, and TurnDir is the only field that differs.
            var prev = new EntitySnapshotProto { EntityId = 7, TurnDir = 1 };
            var cur = new EntitySnapshotProto { EntityId = 7, TurnDir = -1 };

            var delta = EntitySerializer.ComputeEntityDelta(prev, cur);

            // A null delta would mean the flip was not seen as a change at all.
            Assert.That(delta, Is.Not.Null);
            Assert.That(
                delta!.ChangedMask & EntitySerializer.ChangeMask.TurnDir,
                Is.Not.Zero,
                "Бит 7 (128) обязан взводиться при смене стороны.");
            Assert.That(delta.TurnDir, Is.EqualTo(-1));

            // Identical snapshots may give no delta at all, so the check accepts either null or a
            // delta without the TurnDir bit.
            var same = EntitySerializer.ComputeEntityDelta(cur, cur);
            Assert.That(
                same == null || (same.ChangedMask & EntitySerializer.ChangeMask.TurnDir) == 0,
                "Бит TurnDir не должен взводиться без смены стороны.");
        }

        [Test]
        public void Delta_DetectsOneofBranchSwitch_EvenWithEqualPayloads()
        {
            // ControlState несёт ветку признаком (TorqueFraction 0 vs HeadingTarget 0): одна
            // «0» в обеих ветках — РАЗНАЯ команда.
            var prev = new EntitySnapshotProto { EntityId = 7, ControlState = Torque(0f) };
            // The payload is 0 in both frames; a delta that compared only the float values would
            // see no change.
            var cur = new EntitySnapshotProto { EntityId = 7, ControlState = Heading(0f) };

            var delta = EntitySerializer.ComputeEntityDelta(prev, cur);

            Assert.That(delta, Is.Not.Null);
            // Only the ControlState bit is required; other mask bits are not checked here.
            Assert.That(
                delta!.ChangedMask & EntitySerializer.ChangeMask.ControlState,
                Is.Not.Zero,
                "Ветка oneof — часть команды: её смена обязана попасть в дельту.");
        }

        // ===========================================================
        // TTX несёт пороги закона рыскания: после круга через провод — бит-в-бит.
        // ===========================================================

        [Test]
        public void TtxWire_CarriesLawThresholds_BitExact()
        {
            ShipConfig config = ShipCatalogTestData.CanonStrizh();
            ShipParams sp = ShipParamsBuilder.FromShipConfig(config);
            FlightAssistParams fa = ShipParamsBuilder.BuildFlightAssist(config);
            // Nonzero guards keep the round trip from passing trivially on default-zero fields.
            Assert.That(sp.YawCourseEpsRad, Is.GreaterThan(0f), "guard: ε_курс из конфига (градусы→рад)");
            Assert.That(sp.YawAntipodeEpsRad, Is.GreaterThan(0f), "guard: ε_анти из конфига");

            // Goes params → proto → params, so both directions of the mapper are covered in one
            // pass.
            ShipParams restored = ShipTtxMapper.ToShipParams(ShipTtxMapper.ToProto(in sp, in fa));

            // No Within tolerance: the float must come back exactly, so any unit conversion or
            // narrowing in the mapper would fail here.
            Assert.That(restored.YawCourseEpsRad, Is.EqualTo(sp.YawCourseEpsRad), "ε_курс: бит-в-бит");
            Assert.That(restored.YawAntipodeEpsRad, Is.EqualTo(sp.YawAntipodeEpsRad), "ε_анти: бит-в-бит");
        }

        // ===========================================================
        // Обновление TTX (ShipTtxUpdate): монотонная версия, ровно на +1 к последней доставленной.
        // ===========================================================

        [Test]
        public void ShipTtxUpdate_IncrementsVersion_AndCarriesEffectiveTtx()
        {
            ShipConfig config = ShipCatalogTestData.CanonStrizh();
            // Step is 1/30 s with collisions off; the world is used only to create the player
            // entity below.
            var world = new GameWorld(
                WorldContentTestData.LoadPerekrestok(),
                1.0f / 30.0f,
                enableCollisions: false,
                completedRestorationObjects: null,
                livingPaintContactSink: null,
                f2Adapter: null,
                clock: null);
            GameEntity entity = world.CreatePlayerEntity(clientId: 1u);
            // The entity carries the same config that is passed to the builder, so the expected
            // thresholds come from one source.
            entity.shipConfig.Config = config;
            // The connection starts at TTX version 1, which the assertions treat as the version
            // delivered at handshake.
            var conn = new ClientConnection(1u, new IPEndPoint(IPAddress.Loopback, 1))
            {
                EntityId = 1u,
                ShipTtxVersion = 1u,
            };

            ServerMessageProto first = MessageProcessor.BuildShipTtxUpdateMessage(conn, entity, config);
            // Both calls use the same connection, so the version counter it holds carries from the
            // first call to the second: 1 → 2 → 3.
            ServerMessageProto second = MessageProcessor.BuildShipTtxUpdateMessage(conn, entity, config);

            Assert.That(first.MessageCase, Is.EqualTo(ServerMessageProto.MessageOneofCase.ShipTtxUpdate));
            Assert.That(first.ShipTtxUpdate.ShipTtx.TtxVersion, Is.EqualTo(2u), "handshake=1 ⇒ первое обновление=2");
            Assert.That(second.ShipTtxUpdate.ShipTtx.TtxVersion, Is.EqualTo(3u), "версия монотонна");
            // The update is addressed with entity id 1, matching the EntityId set on the
            // connection.
            Assert.That(first.ShipTtxUpdate.EntityId, Is.EqualTo(1u));
            // Expected value is recomputed from the same config, so the update must carry the same
            // threshold block as the static TTX.
            Assert.That(
                first.ShipTtxUpdate.ShipTtx.YawCourseEpsRad,
                Is.EqualTo(ShipParamsBuilder.FromShipConfig(config).YawCourseEpsRad),
                "Пороги закона едут и в обновлении — тем же блоком, что статика.");
        }
    }
}
