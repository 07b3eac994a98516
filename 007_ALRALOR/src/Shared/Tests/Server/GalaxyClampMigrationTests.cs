using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging.Abstractions;
using Google.Protobuf;
using NUnit.Framework;
using ALRALOR.Server;
using ALRALOR.Server.Network;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Physics;

namespace ALRALOR.Shared.Tests.Server
{
    /// <summary>
    /// Слой миграции: <see cref="MessageProcessor.TickSectorMigration"/> на фикстуре
    /// <c>galaxy-clamp</c> — сектор-приёмник несёт <b>пониженный</b> c'. Скорость входа из
    /// сектора-источника должна клэмпиться к рабочему потолку приёмника.
    /// </summary>
    [TestFixture]
    public class GalaxyClampMigrationTests
    {
        // Ворота: front-нормаль при повороте 270°.
        private static readonly Vector2 GatePos = new Vector2(10000f, 97137f);
        private const float GateRotDeg = 270f;
        private const double NowMs = 1000d;

        private UdpServer _udp;
        private ConnectionManager _cm;
        private GameWorldManager _manager;
        private MessageProcessor _processor;

        /// <summary>
        /// Фикстура рубежного клэмпа: сектор-источник (1, c' = 5000) → тест-сектор
        /// (2, <b>пониженный c' = 1500</b>).
        /// </summary>
        private static string ManifestPath => Path.Combine(AppContext.BaseDirectory,
            "Tests", "Fixtures", "galaxy-clamp", "clamp.json");

        [SetUp]
        public void Setup()
        {
            // Port 0 lets the system pick a free port, so parallel runs do not collide.
            _udp = new UdpServer(0, NullLogger<UdpServer>.Instance, IPAddress.Loopback);
            _cm = new ConnectionManager(NullLogger<ConnectionManager>.Instance);
            // Fixed step of 1/30 s per tick.
            _manager = GameWorldManager.LoadFromFile(ManifestPath, 1f / 30f);
            _processor = new MessageProcessor(
                logger: NullLogger<MessageProcessor>.Instance,
                connectionManager: _cm,
                gameWorld: _manager.StartWorld,
                server: _udp,
                worldManager: _manager);
        }

        [TearDown]
        public void TearDown()
        {
            _udp.Dispose();
            _manager.TearDown();
        }

        /// <summary>
        /// Pre-flight фикстуры: приёмник реально несёт пониженный c'. Если фикстура деградирует
        /// (манифест перепишут с равными c'), основной кейс не должен зеленеть пустотой.
        /// </summary>
        [Test]
        public void ClampFixture_LoadsWithLowerCPrimeInDestination()
        {
            // Without these values the main case could pass with no clamp happening, for example
            // if both sectors had equal c'.
            Assert.That(_manager.GetWorld(1).SpeedOfLight, Is.EqualTo(5000f),
                "сектор-источник несёт штатный c' = 5000");
            Assert.That(_manager.GetWorld(2).SpeedOfLight, Is.EqualTo(1500f),
                "тест-сектор фикстуры несёт пониженный c' = 1500");
        }

        [Test]
        public async Task Migration_IntoSlowerSector_ClampsSpeedToWorkingCap()
        {
            var logonEp = new IPEndPoint(IPAddress.Loopback, 53001);
            await _processor.ProcessMessage(new ClientMessageProto
            {
                ConnectionRequest = new ConnectionRequestProto
                {
                    PlayerName = "ClampPilot",
                    Version = "0.20.0",
                    ProtocolVersion = 31,
                    TransportType = "websocket"
                }
            }.ToByteArray(), logonEp);
            await _processor.UpdateAsync();

            var client = _cm.GetClient(logonEp);

            // The world lookup takes the client's entity id minus one, and the same offset is used
            // to find the migrated entity in sector 2.
            var local = _manager.GetWorld(1).GetEntityById((int)client!.EntityId!.Value - 1);

            Vector2 frontNormal = GateGeometry.FrontNormal(GateRotDeg);
            Vector2 line = GateGeometry.LineDirection(GateRotDeg);

            // Скорость к плоскости ворот со смещением вдоль линии, нормированная к |v| = 2500
            // (выше потолка сектора-приёмника).
            Vector2 gateVelocity = (frontNormal * -0.9856f + line * 0.16897f) * 2500f;
            // The blend vector is only roughly unit length, so it is rescaled to exactly 2500;
            // this keeps the entry speed above the destination cap of 1500 and makes gateVelocity
            // / 2500 an exact unit direction for the later check.
            gateVelocity *= 2500f / gateVelocity.Magnitude;

            local.ReplaceTransform2D(GatePos + frontNormal * 60f, 0f);

            // Тики готовности ворот, затем две миграции: перед плоскостью и за ней.
            _processor.TickGateReadiness(-1000d);
            // The first readiness tick at -1000 and the second at NowMs give the gate a readiness
            // history before migration runs at NowMs.
            _processor.TickGateReadiness(NowMs);
            // Position and velocity are set again after the readiness ticks, so the migration
            // ticks see exactly this state.
            local.ReplaceTransform2D(GatePos + frontNormal * 60f, 0f);
            local.ReplaceVelocity(gateVelocity, 0f);

            // Payload пилота: курс-цель и сторона поворота — миграция обязана перенести их
            // без изменений.
            local.SetLastPilotHeading(0f, 0f, 0f, 1.25f);
            local.ReplaceTurnDir(-1);

            // First migration tick with the ship 60 units on the front side of the gate plane; the
            // second tick, after moving it 25 units past the plane, is where the crossing is
            // expected.
            _processor.TickSectorMigration(NowMs);
            local.ReplaceTransform2D(GatePos + frontNormal * -25f, 0f);
            _processor.TickSectorMigration(NowMs);

            // Guard: if the sector did not change, the assertions on sector 2 below would be
            // meaningless.
            Assert.That(client.SectorId, Is.EqualTo(2), "guard: переход в тест-сектор состоялся");

            var migrated = _manager.GetWorld(2).GetEntityById((int)client.EntityId.Value - 1);

            // Скорость в приёмнике ≤ рабочего потолка нового сектора: 0.99·1500 = 1485.
            Vector2 vAfter = migrated.velocity.Linear;
            // Working cap of the destination: 0.99 · 1500 = 1485, below the 2500 entry speed, so
            // the clamp must act.
            float expectedCap = 1485f;
            Assert.That(vAfter.Magnitude, Is.EqualTo(expectedCap).Within(0.1f),
                "|v| после входа = 0.99·1500 = 1485 (рабочий потолок нового сектора)");
            // Направление сохранено тождественно (инвариант ворот-близнецов).
            Vector2 expectedDir = gateVelocity / 2500f;
            // A dot product of 1 between unit vectors means only the magnitude changed, not the
            // direction.
            Assert.That(Vector2.Dot(vAfter / vAfter.Magnitude, expectedDir), Is.EqualTo(1f).Within(0.0001f),
                "направление сохранено тождественно (Δ = 0 — инвариант ворот-близнецов)");

            // Импульс согласован: переведённый по массе при c' приёмника, несёт ту же скорость.
            Vector2 backFromMomentum = RelativisticMath.MomentumToVelocity(
                migrated.momentum.Linear, migrated.mass.Mass_kg, 1500f);
            Assert.That(backFromMomentum.Magnitude, Is.EqualTo(expectedCap).Within(0.5f),
                "перенесённый импульс согласован с клэмпнутой скоростью");

            // Payload перенесён тождественно: дискриминатор курса, значение и сторона поворота.
            Assert.That(migrated.flightAssist.LastPilotYawKind, Is.EqualTo(YawCommandKind.HeadingTarget),
                "Миграция обязана перенести ДИСКРИМИНАТОР: без него курс прочитается как доля момента.");
            Assert.That(migrated.flightAssist.LastPilotYaw_Input, Is.EqualTo(1.25f).Within(1e-5f),
                "Payload-курс переносится ТОЖДЕСТВЕННО (Δ = 0 — инвариант U2-dyxk), без поворота.");
            Assert.That(migrated.hasTurnDir && migrated.turnDir.Value == -1, Is.True,
                "turn_dir — сторона, не угол: инвариантна к повороту плоскости, едет как есть.");
        }
    }
}
