/*
 * Checks that a ship carrying the Stationary component is left untouched by three systems: flight
 * assist, soft-wall return and toroidal wrapping. Each test builds the ship through
 * CreateStationaryShip and places or drives it where the system would otherwise act. It then runs
 * the system and asserts that control input, momentum, velocity or position is unchanged. Every
 * test gets a fresh GameContext, and its entities are destroyed afterward.
 */
using NUnit.Framework;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.Ships;

namespace ALRALOR.Shared.Tests.ECS;
using Math = ALRALOR.Shared.Math;

[TestFixture]
public class StationaryDefensiveMatchersTests
{
    private GameContext _context = null!;
    /// <summary>
    /// This value is passed to FlightAssistSystem and SoftWallReturnSystem and used as the
    /// soft-wall activation distance. CreateStationaryShip also multiplies it with dry mass to get
    /// momentum.
    /// </summary>
    private const float TestCPrime = 1000f;
    private const float DeltaTime = 1f / 60f;

    [SetUp]
    public void Setup()
    {
        _context = new GameContext();
    }

    [TearDown]
    public void TearDown()
    {
        _context.DestroyAllEntities();
    }

    [Test]
    public void StationaryEntity_NotInFlightAssistSystem()
    {
        var stationary = CreateStationaryShip(
            position: new Math.Vector2(0, 0),
            velocity: Math.Vector2.Zero);

        // Full thrust input of 1.0 is applied. Over 100 ticks at 1/60 s, about 1.67 s, flight
        // assist must neither rewrite it nor add velocity.
        stationary.ReplaceControlState(1.0f, 0f, 0f, 0f);

        var faSystem = new FlightAssistSystem(_context, TestCPrime, DeltaTime);

        for (int i = 0; i < 100; i++)
        {
            faSystem.Execute();
        }

        Assert.That(stationary.controlState.Thrust, Is.EqualTo(1.0f),
            "FA must not overwrite ControlState on stationary entity.");
        Assert.That(stationary.velocity.Linear.Magnitude, Is.LessThan(1e-6f),
            "Stationary entity must not receive FA impulse to velocity.");
    }

    [Test]
    public void StationaryEntity_NotInSoftWallReturnSystem()
    {
        // In a 20000 m wide world the half width is 10000 m. At x = 9500 the ship is 500 m from
        // the edge, inside the 1000 m activation distance set below.
        var stationary = CreateStationaryShip(
            position: new Math.Vector2(9500, 0),
            velocity: Math.Vector2.Zero);

        var config = new SoftWallConfig
        {
            ActivationDistance_m = TestCPrime,
            MaxReturnAccel_mps2 = 200f,
            CurveExponent = 2f,
        };
        var system = new SoftWallReturnSystem(_context, 20000f, 20000f, config, DeltaTime, TestCPrime);

        var initialMomentum = stationary.momentum.Linear;
        var initialVelocity = stationary.velocity.Linear;

        for (int i = 0; i < 100; i++)
        {
            system.Execute();
        }

        // Changes are measured against the captured starting values rather than against zero.
        float momentumDelta = (stationary.momentum.Linear - initialMomentum).Magnitude;
        float velocityDelta = (stationary.velocity.Linear - initialVelocity).Magnitude;

        Assert.That(momentumDelta, Is.LessThan(1e-6f),
            "SoftWallReturnSystem must not apply impulse to stationary entity.");
        Assert.That(velocityDelta, Is.LessThan(1e-6f),
            "SoftWallReturnSystem must not modify velocity of stationary entity.");
    }

    [Test]
    public void StationaryEntity_NotInToroidalWrapSystem()
    {
        // x = 11000 lies beyond the 10000 m half width of the 20000 m world. The ship must still
        // keep both coordinates within 1e-6 after Execute.
        var initialPos = new Math.Vector2(11000, 0);
        var stationary = CreateStationaryShip(
            position: initialPos,
            velocity: Math.Vector2.Zero);

        var system = new ToroidalWrapSystem(_context, 20000f, 20000f);
        system.Execute();

        Assert.That(stationary.transform2D.Position.X, Is.GreaterThan(10000f),
            "ToroidalWrapSystem must not wrap stationary entity (position.X must remain > halfWidth).");
        Assert.That(stationary.transform2D.Position.X, Is.EqualTo(initialPos.X).Within(1e-6f),
            "Stationary entity position.X must be preserved exactly.");
        Assert.That(stationary.transform2D.Position.Y, Is.EqualTo(initialPos.Y).Within(1e-6f),
            "Stationary entity position.Y must be preserved exactly.");
    }

    private GameEntity CreateStationaryShip(
        Math.Vector2 position,
        Math.Vector2 velocity)
    {
        // Only dryMass_t from this hull is used by the helper below, in the momentum.
        var config = ALRALOR.Shared.Tests.Helpers.TestShipConfigFactory.CreateTestShip(
            "test_ship",
            "Test Ship",
            dryMass_t: 55.0f,
            forwardAccel_mps2: 80.0f,
            reverseAccel_mps2: 40.0f,
            lateralAccel_mps2: 60.0f,
            maxCargoMass_t: 10.0f,
            yawAccel_dps2: 200.0f,
            yawSpeedMax_dps: 80.0f,
            angularStopTime_s: 0.5f,
            18.0f,
            13.0f);

        var ship = EntityFactory.CreateShip(_context, config, position, 0f);
        ship.ReplaceVelocity(velocity, 0f);
        // Momentum is velocity times dry mass in tonnes times TestCPrime, so 55 t × 1000 gives
        // 55000 per m/s. Every test passes zero velocity, so momentum here is zero.
        ship.ReplaceMomentum(velocity * (config.Hull.DryMass_t * TestCPrime), 0f);
        // The Stationary component is the only difference from an ordinary factory ship, and every
        // assertion depends on the systems excluding it.
        ship.AddStationary();

        return ship;
    }
}
