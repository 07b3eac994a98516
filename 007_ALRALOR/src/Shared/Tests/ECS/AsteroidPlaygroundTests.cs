/*
 * Exercises the asteroid playground from end to end. It loads the location JSON through
 * WorldContentTestData, uses AsteroidFactory to build single asteroids and whole seeded fields,
 * uses ToroidalWrapSystem to fold positions and measure wrapped distances, and uses
 * CollisionSystem to apply damage and momentum changes. Each test works in its own GameContext,
 * which SetUp creates and TearDown empties. Several field tests load the config and then override
 * Count or Seed before calling GenerateField, so they check that the factory reads these fields
 * from the config object rather than depending on the file's values.
 */
using NUnit.Framework;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.ECS.Systems;

namespace ALRALOR.Shared.Tests.ECS;

/// <summary>
/// Tests for asteroid field generation and physics.
/// </summary>
[TestFixture]
public class AsteroidPlaygroundTests
{
    /// <summary>
    /// SetUp replaces this before every test; null! only silences nullability analysis until then.
    /// </summary>
    private GameContext _context = null!;

    [SetUp]
    public void SetUp()
    {
        _context = new GameContext();
    }

    [TearDown]
    public void TearDown()
    {
        // This clears whichever context _context holds at the end.
        // GenerateField_DeterministicWithSameSeed swaps in a second context, so only that one is
        // cleared here, because the test already emptied the first one.
        _context.DestroyAllEntities();
    }

    // ==================== Config Tests ====================

    [Test]
    public void AsteroidPlayground_Config_HasCorrectValues()
    {
        // Arrange
        var config = WorldContentTestData.LoadLocation("asteroidplayground.json");

        // Assert
        Assert.That(config.Name, Is.EqualTo("Asteroid Playground"));
        // These figures must match asteroidplayground.json exactly, so editing the file without
        // updating them fails this test.
        Assert.That(config.CPrime_mps, Is.EqualTo(5000.0f));
        Assert.That(config.WorldWidth_m, Is.EqualTo(100_000.0f));
        Assert.That(config.WorldHeight_m, Is.EqualTo(100_000.0f));
        Assert.That(config.IsToroidal, Is.True);
        Assert.That(config.SpawnZoneRadius_m, Is.EqualTo(2000.0f));
    }

    [Test]
    public void AsteroidPlayground_AsteroidField_HasCorrectDefaults()
    {
        // Arrange
        var config = WorldContentTestData.LoadLocation("asteroidplayground.json");

        // Assert
        Assert.That(config.AsteroidField, Is.Not.Null);
        // The file's field holds 1500 asteroids. The generation tests below lower Count first, so
        // they don't depend on this figure.
        Assert.That(config.AsteroidField!.Count, Is.EqualTo(1500));
        Assert.That(config.AsteroidField.MinRadius_m, Is.EqualTo(5.0f));
        Assert.That(config.AsteroidField.MaxRadius_m, Is.EqualTo(50.0f));
        Assert.That(config.AsteroidField.Seed, Is.EqualTo(42));
        // This exclusion radius is read back from the config by
        // GenerateField_AsteroidsOutsideExclusionZone, so changing it here or in the file moves
        // that test's threshold too.
        Assert.That(config.AsteroidField.ExclusionZoneRadius_m, Is.EqualTo(2500.0f));
    }

    // ==================== AsteroidFactory Tests ====================

    [Test]
    public void CreateAsteroid_CreatesEntityWithCorrectComponents()
    {
        // Arrange
        var position = new Vector2(100, 200);
        var velocity = new Vector2(1, 2);
        float radius = 25;

        // Act
        var asteroid = AsteroidFactory.CreateAsteroid(_context, position, velocity, radius);

        // Assert
        Assert.That(asteroid.hasTransform2D, Is.True);
        // Momentum is expected alongside Velocity and Mass, so a newly created asteroid carries
        // all three physics components from the start.
        Assert.That(asteroid.hasVelocity, Is.True);
        Assert.That(asteroid.hasMass, Is.True);
        Assert.That(asteroid.hasAsteroid, Is.True);
        Assert.That(asteroid.hasHealth, Is.True);
        Assert.That(asteroid.hasMomentum, Is.True);
    }

    [Test]
    public void CreateAsteroid_CalculatesMassCorrectly()
    {
        // Arrange
        float radius = 10;
        float density = 2500;

        // Act
        var asteroid = AsteroidFactory.CreateAsteroid(
            _context,
            Vector2.Zero,
            Vector2.Zero,
            radius,
            density);

        // Assert
        float expectedMass = (4.0f / 3.0f) * MathF.PI * radius * radius * radius * density;
        // Mass is sphere volume times density. With radius 10 and density 2500 it is
        // (4/3)·π·1000·2500 ≈ 10,471,976 kg, and the result must land within 1 kg of that.
        Assert.That(asteroid.mass.Mass_kg, Is.EqualTo(expectedMass).Within(1.0f));
    }

    [Test]
    public void CreateAsteroid_RadiusStoredCorrectly()
    {
        // Arrange
        float radius = 35;

        // Act
        var asteroid = AsteroidFactory.CreateAsteroid(
            _context,
            Vector2.Zero,
            Vector2.Zero,
            radius);

        // Assert
        Assert.That(asteroid.asteroid.Radius_m, Is.EqualTo(35.0f));
    }

    [Test]
    public void GenerateField_CreatesCorrectNumberOfAsteroids()
    {
        // Arrange
        var config = WorldContentTestData.LoadLocation("asteroidplayground.json");
        // Count is overridden after loading, so a result of 100 proves GenerateField takes the
        // count from the config object and not from the file's 1500.
        config.AsteroidField.Count = 100;

        // Act
        var asteroids = AsteroidFactory.GenerateField(_context, config);

        // Assert
        Assert.That(asteroids.Length, Is.EqualTo(100));
    }

    /// <summary>
    /// Distance is measured straight from the origin, not toroidally, so the test expects the
    /// exclusion zone to be centred on (0, 0) and every asteroid to sit at or beyond its radius.
    /// </summary>
    [Test]
    public void GenerateField_AsteroidsOutsideExclusionZone()
    {
        // Arrange
        var config = WorldContentTestData.LoadLocation("asteroidplayground.json");
        config.AsteroidField.Count = 100;

        // Act
        var asteroids = AsteroidFactory.GenerateField(_context, config);

        // Assert
        Assert.That(asteroids.All(a =>
            MathF.Sqrt(a.transform2D.Position.X * a.transform2D.Position.X +
                       a.transform2D.Position.Y * a.transform2D.Position.Y) >= config.AsteroidField.ExclusionZoneRadius_m),
            Is.True);
    }

    [Test]
    public void GenerateField_DeterministicWithSameSeed()
    {
        // Arrange
        var config = WorldContentTestData.LoadLocation("asteroidplayground.json");
        // The seed is set explicitly, so both runs below draw from the same sequence whatever the
        // JSON holds.
        config.AsteroidField.Count = 50;
        config.AsteroidField.Seed = 12345;

        // Act
        var positions1 = AsteroidFactory.GenerateField(_context, config)
            .Select(a => a.transform2D.Position)
            .ToArray();

        // The second run uses a brand new context, which shows that the output depends only on the
        // config and not on entities left in the context.
        _context.DestroyAllEntities();
        _context = new GameContext();

        var positions2 = AsteroidFactory.GenerateField(_context, config)
            .Select(a => a.transform2D.Position)
            .ToArray();

        // Assert
        Assert.That(positions1.Length, Is.EqualTo(positions2.Length));
        // Positions are compared index by index, so the factory must produce asteroids in the same
        // order as well as at the same places.
        for (int i = 0; i < positions1.Length; i++)
        {
            Assert.That(positions1[i].X, Is.EqualTo(positions2[i].X).Within(0.001f));
            Assert.That(positions1[i].Y, Is.EqualTo(positions2[i].Y).Within(0.001f));
        }
    }

    [Test]
    public void GenerateField_RadiusWithinRange()
    {
        // Arrange
        var config = WorldContentTestData.LoadLocation("asteroidplayground.json");
        config.AsteroidField.Count = 100;

        // Act
        var asteroids = AsteroidFactory.GenerateField(_context, config);

        // Assert
        foreach (var asteroid in asteroids)
        {
            // Both bounds are inclusive, so a radius exactly equal to MinRadius_m or MaxRadius_m
            // passes.
            Assert.That(asteroid.asteroid.Radius_m, Is.GreaterThanOrEqualTo(config.AsteroidField.MinRadius_m));
            Assert.That(asteroid.asteroid.Radius_m, Is.LessThanOrEqualTo(config.AsteroidField.MaxRadius_m));
        }
    }

    /// <summary>
    /// A location without an asteroid field must yield an empty array, not null and not an
    /// exception.
    /// </summary>
    [Test]
    public void GenerateField_WithNoAsteroidConfig_ReturnsEmpty()
    {
        // Arrange
        var config = new LocationConfig { AsteroidField = null };

        // Act
        var asteroids = AsteroidFactory.GenerateField(_context, config);

        // Assert
        Assert.That(asteroids, Is.Empty);
    }

    // ==================== ToroidalWrapSystem Tests ====================

    [Test]
    public void ToroidalWrap_WrapsPositiveX()
    {
        // Arrange
        var system = new ToroidalWrapSystem(_context, 1000, 1000);
        var entity = _context.CreateEntity();
        // With a 1000 m wide world the tests expect coordinates to stay within ±500. 600 lies 100
        // m past the right edge, so it reappears at -400.
        entity.AddTransform2D(new Vector2(600, 0), 0);

        // Act
        system.Execute();

        // Assert: 600 - 1000 = -400
        Assert.That(entity.transform2D.Position.X, Is.EqualTo(-400).Within(0.001f));
    }

    [Test]
    public void ToroidalWrap_WrapsNegativeX()
    {
        // Arrange
        var system = new ToroidalWrapSystem(_context, 1000, 1000);
        var entity = _context.CreateEntity();
        // This is the mirror case: -600 lies 100 m past the left edge and comes back at 400.
        entity.AddTransform2D(new Vector2(-600, 0), 0);

        // Act
        system.Execute();

        // Assert: -600 + 1000 = 400
        Assert.That(entity.transform2D.Position.X, Is.EqualTo(400).Within(0.001f));
    }

    [Test]
    public void ToroidalWrap_WrapsPositiveY()
    {
        // Arrange
        var system = new ToroidalWrapSystem(_context, 1000, 1000);
        var entity = _context.CreateEntity();
        // Y wraps by the world height exactly as X wraps by the width.
        entity.AddTransform2D(new Vector2(0, 600), 0);

        // Act
        system.Execute();

        // Assert
        Assert.That(entity.transform2D.Position.Y, Is.EqualTo(-400).Within(0.001f));
    }

    [Test]
    public void ToroidalWrap_WrapsNegativeY()
    {
        // Arrange
        var system = new ToroidalWrapSystem(_context, 1000, 1000);
        var entity = _context.CreateEntity();
        entity.AddTransform2D(new Vector2(0, -600), 0);

        // Act
        system.Execute();

        // Assert
        Assert.That(entity.transform2D.Position.Y, Is.EqualTo(400).Within(0.001f));
    }

    [Test]
    public void ToroidalWrap_NoWrapWithinBounds()
    {
        // Arrange
        var system = new ToroidalWrapSystem(_context, 1000, 1000);
        var entity = _context.CreateEntity();
        // Both coordinates lie inside ±500, so Execute must leave the position untouched; a
        // negative coordinate on its own does not trigger a wrap.
        entity.AddTransform2D(new Vector2(300, -200), 0);

        // Act
        system.Execute();

        // Assert: Position unchanged
        Assert.That(entity.transform2D.Position.X, Is.EqualTo(300).Within(0.001f));
        Assert.That(entity.transform2D.Position.Y, Is.EqualTo(-200).Within(0.001f));
    }

    [Test]
    public void GetToroidalDelta_ShortestPath()
    {
        // Arrange
        var posA = new Vector2(400, 0);
        // The straight delta from A to B is -800. The expected 200 equals -800 + 2·500, so these
        // 500 arguments act as half of the world's extent, unlike the constructor's full 1000.
        var posB = new Vector2(-400, 0);

        // Act: Delta from A to B
        var delta = ToroidalWrapSystem.GetToroidalDelta(posA, posB, 500, 500);

        // Assert: Should go through the wrap (800 apart, 500 max, so 200 shorter going opposite way)
        Assert.That(delta.X, Is.EqualTo(200).Within(0.001f));
    }

    [Test]
    public void GetToroidalDistanceSq_CalculatesCorrectly()
    {
        // Arrange
        var posA = new Vector2(400, 0);
        // This uses the same pair of points as the delta test. The wrapped delta is (200, 0), so
        // the squared distance is 200² = 40,000.
        var posB = new Vector2(-400, 0);

        // Act
        float distanceSq = ToroidalWrapSystem.GetToroidalDistanceSq(posA, posB, 500, 500);

        // Assert: Distance is 200, so distanceSq is 40000
        Assert.That(distanceSq, Is.EqualTo(40000).Within(1.0f));
    }

    // ==================== CollisionSystem Tests ====================

    [Test]
    public void CollisionSystem_DetectsAsteroidShipCollision()
    {
        // Arrange: Ship and asteroid close together
        var config = SharedPhysics.ToShipConfig();
        var ship = EntityFactory.CreateShip(_context, config, new Vector2(0, 0), 0);
        var shipRadius = config.Geometry.CollisionRadius_m;

        float asteroidRadius = 10;
        // The centres are shipRadius + 9 apart while the radii sum to shipRadius + 10, which gives
        // a 1 m overlap whatever radius the ship config sets.
        var asteroid = AsteroidFactory.CreateAsteroid(
            _context,
            new Vector2(shipRadius + asteroidRadius - 1, 0), // Overlapping
            new Vector2(-10, 0), // Moving toward ship
            asteroidRadius);

        // Both health values are captured before Execute, so the assertions compare against the
        // values at creation.
        float initialShipHp = ship.health.Current_HP;
        float initialAsteroidHp = asteroid.health.Current_HP;

        var system = new CollisionSystem(_context, 0.5f);

        // Act
        system.Execute();

        // Assert: Ship should take damage (asteroid has mass, collision transfers momentum)
        Assert.That(ship.health.Current_HP, Is.LessThan(initialShipHp));
        // The test expects damage on the ship only; the asteroid's health must stay exactly as it
        // was.
        Assert.That(asteroid.health.Current_HP, Is.EqualTo(initialAsteroidHp));
    }

    [Test]
    public void CollisionSystem_DetectsAsteroidAsteroidCollision()
    {
        // Arrange: Two asteroids on collision course (no ships to avoid interference)
        float radius = 10;
        var asteroid1 = AsteroidFactory.CreateAsteroid(
            _context,
            new Vector2(0, 0),
            new Vector2(10, 0), // Moving toward asteroid2 (rightward)
            radius);

        // The centres are 18 m apart while the radii sum to 20 m, a 2 m overlap, and the two
        // asteroids close at a combined 20 m/s.
        var asteroid2 = AsteroidFactory.CreateAsteroid(
            _context,
            new Vector2(radius * 2 - 2, 0), // Overlapping with asteroid1
            new Vector2(-10, 0), // Moving toward asteroid1 (leftward)
            radius);

        var system = new CollisionSystem(_context, 0.8f);

        // Act
        system.Execute();

        // Assert: Momentum should change after collision
        // Both asteroids have mass, so collision transfers momentum between them
        Assert.That(asteroid1.velocity.Linear.X, Is.LessThan(10)); // Slowed down or reversed
        // These assertions are loose. asteroid1 only has to lose some rightward speed and
        // asteroid2 some leftward speed, so the exact post-collision velocities are not checked.
        Assert.That(asteroid2.velocity.Linear.X, Is.GreaterThan(-10)); // Either sped up or slowed
    }
}
