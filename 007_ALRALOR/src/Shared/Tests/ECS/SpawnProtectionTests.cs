/*
 * Tests how spawn protection, a component holding the seconds left, shields a newly spawned ship
 * and how that protection ends. The first tests check the component's add, replace and remove
 * calls. The next tests run SpawnProtectionSystem one Execute at a time and show three things: it
 * counts the timer down by its delta time, it drops the component once the time runs out, and in
 * that same tick it pushes the ship out of an asteroid it overlaps and sends it away from that
 * asteroid. The CollisionSystem tests show that overlapping bodies cause no health loss while a
 * ship is protected. Each test builds its own GameContext and destroys its entities afterward.
 */
using NUnit.Framework;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.Ships;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.Config;

namespace ALRALOR.Shared.Tests.ECS;
using Math = ALRALOR.Shared.Math;

[TestFixture]
public class SpawnProtectionTests
{
    /// <summary>
    /// SetUp replaces this before each test; the null-forgiving initializer only silences the
    /// nullable warning until then.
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
        // Clears what the test created; SetUp then makes a new context for the next test.
        _context.DestroyAllEntities();
    }

    [Test]
    public void SpawnProtection_CanBeAddedToEntity()
    {
        var entity = _context.CreateEntity();
        entity.AddSpawnProtection(3.0f);

        Assert.That(entity.hasSpawnProtection, Is.True);
        Assert.That(entity.spawnProtection.TimeLeft_s, Is.EqualTo(3.0f));
    }

    [Test]
    public void SpawnProtection_CanBeReplaced()
    {
        var entity = _context.CreateEntity();
        entity.AddSpawnProtection(3.0f);

        // Replace overwrites the timer in place: 3.0 becomes 2.0, not the sum 5.0.
        entity.ReplaceSpawnProtection(2.0f);
        Assert.That(entity.spawnProtection.TimeLeft_s, Is.EqualTo(2.0f));
    }

    [Test]
    public void SpawnProtection_CanBeRemoved()
    {
        var entity = _context.CreateEntity();
        entity.AddSpawnProtection(3.0f);

        entity.RemoveSpawnProtection();
        Assert.That(entity.hasSpawnProtection, Is.False);
    }

    [Test]
    public void SpawnProtectionSystem_DecreasesTimer()
    {
        // This bare entity gets position, velocity and mass by hand. No asteroid exists, so only
        // the timer can change.
        var entity = _context.CreateEntity();
        entity.AddTransform2D(Math.Vector2.Zero, 0f);
        entity.AddVelocity(Math.Vector2.Zero, 0f);
        entity.AddMass(1000f, 100f);
        entity.AddSpawnProtection(3.0f);

        // For one 30 Hz tick, 3.0 - 0.0333 leaves about 2.9667 s. The assertion checks this within
        // 0.001 to absorb float rounding.
        const float deltaTime = 1.0f / 30.0f;
        const float capX = 1000f;
        const float capY = 1000f;
        var system = new SpawnProtectionSystem(_context, deltaTime, capX, capY);

        system.Execute();

        Assert.That(entity.spawnProtection.TimeLeft_s, Is.EqualTo(3.0f - deltaTime).Within(0.001f));
    }

    [Test]
    public void SpawnProtectionSystem_RemovesExpiredProtection()
    {
        var entity = _context.CreateEntity();
        entity.AddTransform2D(Math.Vector2.Zero, 0f);
        entity.AddVelocity(Math.Vector2.Zero, 0f);
        entity.AddMass(1000f, 100f);
        // With 0.01 s left and a 0.1 s tick, the timer would fall to -0.09. One Execute must
        // therefore remove the component.
        entity.AddSpawnProtection(0.01f);

        const float deltaTime = 0.1f;
        const float capX = 1000f;
        const float capY = 1000f;
        var system = new SpawnProtectionSystem(_context, deltaTime, capX, capY);

        system.Execute();

        Assert.That(entity.hasSpawnProtection, Is.False);
    }

    [Test]
    public void CollisionSystem_IgnoresShipsWithSpawnProtection()
    {
        var config = SharedPhysics.ToShipConfig();
        
        var protectedShip = EntityFactory.CreateShip(
            _context,
            config,
            new Math.Vector2(0f, 0f),
            0f);
        protectedShip.AddSpawnProtection(3.0f);
        
        float initialHp = protectedShip.health.Current_HP;

        // The asteroid centre sits one ship collision radius from the ship and has a 10 m radius,
        // so the two bodies already overlap by 10 m. It also moves at -10 m/s straight at the
        // ship.
        AsteroidFactory.CreateAsteroid(
            _context,
            position: new Math.Vector2(config.Geometry.CollisionRadius_m, 0f),
            velocity: new Math.Vector2(-10f, 0f),
            radius_m: 10f,
            density_kgm3: 2500f,
            asteroidType: 0);

        float deltaTime = 0.5f;
        var collisionSystem = new CollisionSystem(_context, deltaTime);
        collisionSystem.Execute();

        // Health must equal its starting value exactly, with no tolerance.
        Assert.That(protectedShip.health.Current_HP, Is.EqualTo(initialHp));
    }

    [Test]
    public void CollisionSystem_IgnoresShipPairsWithOneProtected()
    {
        var config = SharedPhysics.ToShipConfig();
        
        var ship1 = EntityFactory.CreateShip(
            _context,
            config,
            new Math.Vector2(0f, 0f),
            0f);
        ship1.AddSpawnProtection(3.0f);
        
        // Two ships one radius each need centres two radii apart to clear, so at 1.5 radii they
        // overlap by half a radius. Only ship1 is protected, yet both health values must stay
        // unchanged, so one protected ship exempts the whole pair.
        var ship2 = EntityFactory.CreateShip(
            _context,
            config,
            new Math.Vector2(config.Geometry.CollisionRadius_m * 1.5f, 0f),
            0f);

        float initialHp1 = ship1.health.Current_HP;
        float initialHp2 = ship2.health.Current_HP;

        float deltaTime = 0.5f;
        var collisionSystem = new CollisionSystem(_context, deltaTime);
        collisionSystem.Execute();

        Assert.That(ship1.health.Current_HP, Is.EqualTo(initialHp1));
        Assert.That(ship2.health.Current_HP, Is.EqualTo(initialHp2));
    }

    [Test]
    public void Unstuck_PushesEntityOutOfOverlap()
    {
        var config = SharedPhysics.ToShipConfig();
        
        var ship = EntityFactory.CreateShip(
            _context,
            config,
            new Math.Vector2(0f, 0f),
            0f);
        ship.AddSpawnProtection(0.01f);

        float asteroidRadius = 20f;
        // With R as the ship collision radius, the centres are R + 15 apart while the radii sum to
        // R + 20. The asteroid therefore overlaps the ship by 5 m along +X.
        AsteroidFactory.CreateAsteroid(
            _context,
            position: new Math.Vector2(config.Geometry.CollisionRadius_m + asteroidRadius - 5f, 0f),
            velocity: Math.Vector2.Zero,
            radius_m: asteroidRadius,
            density_kgm3: 2500f,
            asteroidType: 0);

        var initialPos = ship.transform2D.Position;

        // The 0.1 s tick expires the 0.01 s protection in this one Execute, which is when the push
        // out of the overlap is expected.
        var system = new SpawnProtectionSystem(_context, 0.1f, 10000f, 10000f);
        system.Execute();

        var displacement = (ship.transform2D.Position - initialPos).Magnitude;
        // The test requires more than 1 m of movement against a 5 m overlap, so it proves the push
        // but not full separation.
        Assert.That(displacement, Is.GreaterThan(1.0f), "Корабль должен быть вытолкнут");
        Assert.That(ship.hasSpawnProtection, Is.False, "Защита должна быть удалена");
    }

    [Test]
    public void Unstuck_AppliesImpulseInPushDirection()
    {
        var config = SharedPhysics.ToShipConfig();
        
        var ship = EntityFactory.CreateShip(
            _context,
            config,
            new Math.Vector2(0f, 0f),
            0f);
        ship.AddSpawnProtection(0.01f);

        float asteroidRadius = 20f;
        AsteroidFactory.CreateAsteroid(
            _context,
            position: new Math.Vector2(config.Geometry.CollisionRadius_m + asteroidRadius - 5f, 0f),
            velocity: Math.Vector2.Zero,
            radius_m: asteroidRadius,
            density_kgm3: 2500f,
            asteroidType: 0);

        var system = new SpawnProtectionSystem(_context, 0.1f, 10000f, 10000f);
        system.Execute();

        // The asteroid lies on +X, so a push away from it must leave the ship with negative X
        // velocity.
        Assert.That(ship.velocity.Linear.X, Is.LessThan(0), "Импульс должен быть направлен от астероида");
    }

    [Test]
    public void Unstuck_NoChangeWhenNoOverlap()
    {
        var config = SharedPhysics.ToShipConfig();
        
        var ship = EntityFactory.CreateShip(
            _context,
            config,
            new Math.Vector2(0f, 0f),
            0f);
        ship.AddSpawnProtection(0.01f);

        // The asteroid is about 1414 m away with a 10 m radius, so nothing overlaps. When
        // protection expires, position and X velocity must stay within 0.001 of their starting
        // values.
        AsteroidFactory.CreateAsteroid(
            _context,
            position: new Math.Vector2(1000f, 1000f),
            velocity: Math.Vector2.Zero,
            radius_m: 10f,
            density_kgm3: 2500f,
            asteroidType: 0);

        var initialPos = ship.transform2D.Position;
        var initialVel = ship.velocity.Linear;

        var system = new SpawnProtectionSystem(_context, 0.1f, 10000f, 10000f);
        system.Execute();

        Assert.That(ship.transform2D.Position.X, Is.EqualTo(initialPos.X).Within(0.001f));
        Assert.That(ship.transform2D.Position.Y, Is.EqualTo(initialPos.Y).Within(0.001f));
        Assert.That(ship.velocity.Linear.X, Is.EqualTo(initialVel.X).Within(0.001f));
    }

    [Test]
    public void FullSpawnCycle_ProtectionThenUnstuckThenCollisions()
    {
        var config = SharedPhysics.ToShipConfig();
        
        var ship = EntityFactory.CreateShip(
            _context,
            config,
            new Math.Vector2(0f, 0f),
            0f);
        // With 1/30 s ticks, two ticks leave 0.1 - 0.0667 ≈ 0.0333 s, so protection must still be
        // present after the loop.
        ship.AddSpawnProtection(0.1f);

        float initialHp = ship.health.Current_HP;

        // Placed at R + 5 with a 10 m radius, the asteroid overlaps the ship by 5 m and closes at
        // 20 m/s. Only the protection keeps health unchanged.
        AsteroidFactory.CreateAsteroid(
            _context,
            position: new Math.Vector2(config.Geometry.CollisionRadius_m + 5f, 0f),
            velocity: new Math.Vector2(-20f, 0f),
            radius_m: 10f,
            density_kgm3: 2500f,
            asteroidType: 0);

        var spawnProtection = new SpawnProtectionSystem(_context, 1.0f / 30.0f, 10000f, 10000f);
        var collision = new CollisionSystem(_context, 0.5f);

        // Within each tick the protection system runs before the collision system.
        for (int i = 0; i < 2; i++)
        {
            spawnProtection.Execute();
            collision.Execute();
        }

        Assert.That(ship.health.Current_HP, Is.EqualTo(initialHp), "Защита должна работать");
        Assert.That(ship.hasSpawnProtection, Is.True, "Защита ещё не истекла");

        // A timer of 0.001 s is shorter than one 1/30 s tick, so the next Execute must expire it.
        ship.ReplaceSpawnProtection(0.001f);
        spawnProtection.Execute();

        Assert.That(ship.hasSpawnProtection, Is.False, "Защита должна истечь");
    }
}
