/*
 * NUnit tests that give one player ship pilot input, destroy it, then create a second player ship
 * and check the new ship's flight-assist state. Each test gets a fresh world from SetUp, and
 * TearDown clears it afterwards.
 */
using NUnit.Framework;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.Math;

namespace ALRALOR.Shared.Tests.ECS
{
    /// <summary>
    /// Регресс: при реконнекте корабль игрока создаётся на entity из пула и может
    /// унаследовать состояние прежнего корабля. Если последний пилотажный ввод
    /// FlightAssist-компонента не сброшен → фантомная тяга без ввода пилота.
    /// </summary>
    [TestFixture]
    public class FlightAssistReconnectSpawnTests
    {
        private GameWorld _world;

        [SetUp]
        public void Setup()
        {
            _world = new GameWorld(5000f, 1f / 60f, true);
            _world.Initialize();
        }

        [TearDown]
        public void TearDown()
        {
            _world.TearDown();
            // Entities are destroyed after the world's own teardown, so no ship from one test
            // remains in the context.
            _world.Context.DestroyAllEntities();
        }

        [Test]
        public void Reconnect_NewShip_HasZeroLastPilotInput()
        {
            var first = _world.CreatePlayerEntity(1);
            first.SetLastPilotInput(1.0f, 1.0f, -1.0f, 1.0f);
            // Destroying the first ship before creating the second lets the new ship reuse its
            // entity, which exposes any leftover input.
            first.Destroy();

            var ship2 = _world.CreatePlayerEntity(2);
            var fa = ship2.flightAssist;

            Assert.That(fa.LastPilotThrust, Is.EqualTo(0f), "LastPilotThrust унаследован из пула");
            Assert.That(fa.LastPilotStrafe_X, Is.EqualTo(0f), "LastPilotStrafe_X унаследован из пула");
            Assert.That(fa.LastPilotStrafe_Y, Is.EqualTo(0f), "LastPilotStrafe_Y унаследован из пула");
            Assert.That(fa.LastPilotYaw_Input, Is.EqualTo(0f), "LastPilotYaw_Input унаследован из пула");
        }

        [Test]
        public void Reconnect_NewShip_FAOn_NoPhantomThrustWithoutInput()
        {
            var first = _world.CreatePlayerEntity(1);
            // Only thrust is non-zero, so any drift measured later can come only from leftover
            // thrust.
            first.SetLastPilotInput(1.0f, 0.0f, 0.0f, 0.0f);
            first.Destroy();

            var ship2 = _world.CreatePlayerEntity(2);
            // Zeroing velocity makes the later speed come only from the ticks below.
            ship2.ReplaceVelocity(Vector2.Zero, 0f);

            // 120 тиков = 2 сек при 60 Гц, без пилотажного ввода.
            for (int i = 0; i < 120; i++)
                _world.Execute();

            // Allowing speeds up to 0.5 tolerates small numeric drift while still catching real
            // acceleration.
            Assert.That(ship2.velocity.Linear.Magnitude, Is.LessThan(0.5f),
                "Корабль разогнался без ввода пилота — фантомная тяга из пула (LastPilotThrust)");
        }
    }
}
