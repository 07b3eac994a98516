using System;
using NUnit.Framework;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.Math;

namespace ALRALOR.Shared.Tests.ECS;

/// <summary>
/// Unit-тесты AsteroidDampingSystem.
/// Проверяют линейное и угловое затухание астероидов без гравитации.
/// </summary>
[TestFixture]
public class AsteroidDampingTests
{
    private GameContext _context = null!;

    [SetUp]
    public void SetUp()
    {
        _context = new GameContext();
    }

    [TearDown]
    public void TearDown()
    {
        _context.DestroyAllEntities();
    }

    /// <summary>
    /// Проверяет что астероид с линейной скоростью получает стабильное
    /// затухание (damping). После deltaTime скорость должна уменьшиться на
    /// (1 - LinearDamping). Это гарантирует что астероиды не скользят бесконечно.
    /// </summary>
    [Test]
    public void AsteroidDamping_AppliesLinearDamping()
    {
        var asteroid = AsteroidFactory.CreateAsteroid(_context,
            Vector2.Zero,
            new Vector2(100f, 0f),  // 100 м/с вправо
            10f,
            2500f);

        var config = AsteroidTestProfiles.Default();
        var system = new AsteroidDampingSystem(_context, 1.0f, config);

        var initialSpeed = asteroid.velocity.Linear.Magnitude;

        system.Execute();

        var newSpeed = asteroid.velocity.Linear.Magnitude;
        // With dt = 1.0 and LinearDamping 0.02, 100 m/s should become 100 * 0.98 = 98 m/s; the 0.1
        // tolerance absorbs a per-second formula that differs slightly from plain multiplication.
        var expectedSpeed = initialSpeed * (1f - config.LinearDamping);
        Assert.That(newSpeed, Is.EqualTo(expectedSpeed).Within(0.1f));
    }

    /// <summary>
    /// Проверяет что линейный damping останавливает астероид когда скорость
    /// ниже threshold (MinVelocityThreshold_mps). Без этого астероиды скользили
    /// бы бесконечно даже при 0.01 м/с.
    /// </summary>
    [Test]
    public void AsteroidDamping_StopsAtMinimumThreshold()
    {
        var asteroid = AsteroidFactory.CreateAsteroid(_context,
            Vector2.Zero,
            new Vector2(0.5f, 0f),  // 0.5 м/с — ниже threshold 1.0
            10f,
            2500f);

        var config = AsteroidTestProfiles.Default();
        // A small dt is used so that damping alone would leave 0.5 m/s almost unchanged; reaching
        // zero proves the 1.0 m/s threshold cut applies.
        var system = new AsteroidDampingSystem(_context, 0.033f, config);

        system.Execute();

        Assert.That(asteroid.velocity.Linear.X, Is.EqualTo(0).Within(0.001f));
        Assert.That(asteroid.velocity.Linear.Y, Is.EqualTo(0).Within(0.001f));
    }

    /// <summary>
    /// Проверяет что угловая скорость ниже threshold обнуляется.
    /// </summary>
    [Test]
    public void AsteroidDamping_StopsAngularAtMinimumThreshold()
    {
        var asteroid = AsteroidFactory.CreateAsteroid(_context,
            Vector2.Zero,
            Vector2.Zero,
            10f,
            2500f);
        // 0.005 rad/s with dt 0.033 would barely decay by damping, so an Angular of zero can only
        // come from the threshold snap.
        asteroid.ReplaceVelocity(new Vector2(0f, 0f), 0.005f);  // 0.005 рад/с — ниже threshold

        var config = AsteroidTestProfiles.Default();
        var system = new AsteroidDampingSystem(_context, 0.033f, config);

        system.Execute();

        Assert.That(asteroid.velocity.Angular, Is.EqualTo(0).Within(0.0001f));
    }

    /// <summary>
    /// Проверяет что при нулевом damping скорость астероида не меняется.
    /// </summary>
    [Test]
    public void AsteroidDamping_NoEffectWithZeroDamping()
    {
        var asteroid = AsteroidFactory.CreateAsteroid(_context,
            Vector2.Zero,
            new Vector2(100f, 50f),
            10f,
            2500f);

        // Profile с zero damping — ничего не должно происходить.
        var config = AsteroidTestProfiles.StressTest();
        var system = new AsteroidDampingSystem(_context, 1.0f, config);

        var initialVel = asteroid.velocity.Linear;
        system.Execute();
        var newVel = asteroid.velocity.Linear;

        Assert.That(newVel.X, Is.EqualTo(initialVel.X).Within(0.001f));
        Assert.That(newVel.Y, Is.EqualTo(initialVel.Y).Within(0.001f));
    }

    /// <summary>
    /// With zero damping and zero velocity threshold the asteroid still moves, and the angular
    /// threshold alone still snaps a slow spin to zero.
    /// </summary>
    [Test]
    public void AsteroidDamping_ZeroDampingStillIntegratesAndAppliesAngularThreshold()
    {
        var asteroid = AsteroidFactory.CreateAsteroid(_context, Vector2.Zero, new Vector2(100f, 0f), 10f, 2500f);
        asteroid.ReplaceVelocity(new Vector2(100f, 0f), 0.005f);
        var config = AsteroidTestProfiles.StressTest();
        config.MinAngularThreshold_radps = 0.01f;

        new AsteroidDampingSystem(_context, 1.0f, config).Execute();

        Assert.That(asteroid.transform2D.Position.X, Is.EqualTo(100f).Within(0.001f));
        Assert.That(asteroid.velocity.Angular, Is.EqualTo(0f));
    }

    /// <summary>
    /// Проверяет что угловой damping действительно замедляет вращение.
    /// </summary>
    [Test]
    public void AsteroidDamping_AppliesAngularDamping()
    {
        var asteroid = AsteroidFactory.CreateAsteroid(_context,
            Vector2.Zero,
            Vector2.Zero,
            10f,
            2500f);
        asteroid.ReplaceVelocity(new Vector2(0f, 0f), 1.0f);  // 1 рад/с вращения

        var config = AsteroidTestProfiles.Default();
        var system = new AsteroidDampingSystem(_context, 1.0f, config);

        system.Execute();

        // With AngularDamping 0.05 and dt = 1.0, 1 rad/s is expected to drop to 0.95 rad/s.
        var expectedAngular = 1.0f * (1f - config.AngularDamping);
        Assert.That(asteroid.velocity.Angular, Is.EqualTo(expectedAngular).Within(0.01f));
    }

    /// <summary>
    /// Регресс-тест экстремальной угловой скорости. Переполнение
    /// приводит к `rot = ±Infinity` + зависанию в `while (rot &lt; -π || rot &gt; π)`.
    /// Тест: angularVelocity = 1e9 + exception NOT thrown + rot FINITE после Execute.
    /// 5-секундный timeout защитный wrapper от hang.
    /// </summary>
    [Test]
    [CancelAfter(5000)]
    public void AsteroidDamping_ExtremeAngularVelocity_DoesNotHang()
    {
        var asteroid = AsteroidFactory.CreateAsteroid(_context,
            Vector2.Zero,
            Vector2.Zero,
            10f,
            2500f);
        asteroid.ReplaceVelocity(new Vector2(0f, 0f), 1e9f);  // экстремальная угловая скорость

        var config = AsteroidTestProfiles.Default();
        var system = new AsteroidDampingSystem(_context, 1.0f, config);

        // With 1e9 rad/s over a 1 s step, rotation becomes huge; a normalisation loop that
        // subtracts 2π at a time would barely move it, so the Timeout attribute turns a hang into
        // a failure.
        system.Execute();     // SHOULD NOT hang

        // After normalization: rot должен быть FINITE и в [-π, π].
        var rot = asteroid.transform2D.Rotation;
        Assert.That(float.IsFinite(rot), Is.True,
            "rot не конечно после интеграции экстремальной угловой скорости");
        // The 1e-3 slack allows float rounding at the ±π boundaries of the normalised range.
        Assert.That(rot, Is.InRange(-MathF.PI - 1e-3f, MathF.PI + 1e-3f),
            "rot не нормализован в [-π, π]");
    }

    /// <summary>
    /// Проверяет что momentum обновляется после damping (L = v * m).
    /// </summary>
    [Test]
    public void AsteroidDamping_UpdatesMomentum()
    {
        var asteroid = AsteroidFactory.CreateAsteroid(_context,
            Vector2.Zero,
            new Vector2(100f, 0f),  // 100 м/с
            10f,
            2500f);

        var config = AsteroidTestProfiles.Default();
        var system = new AsteroidDampingSystem(_context, 1.0f, config);

        system.Execute();

        // Momentum is read after Execute and compared with the damped velocity times mass, so a
        // stale pre-damping momentum fails here.
        var expectedMomentum = asteroid.velocity.Linear * asteroid.mass.Mass_kg;
        // Tolerance is 1.0 because momentum values are large in absolute terms.
        Assert.That(asteroid.momentum.Linear.X, Is.EqualTo(expectedMomentum.X).Within(1.0f));
    }

    #region Config Validation

    /// <summary>
    /// Проверяет что AsteroidFieldConfig содержит правильные default значения damping.
    /// Защита от случайного изменения констант.
    /// </summary>
    [Test]
    public void AsteroidFieldConfig_DefaultHasDamping()
    {
        var config = AsteroidTestProfiles.Default();

        // These values anchor the expectations in the other tests: 2% linear, 5% angular,
        // restitution 0.8, stop below 1 m/s.
        Assert.That(config.LinearDamping, Is.EqualTo(0.02f));
        Assert.That(config.AngularDamping, Is.EqualTo(0.05f));
        Assert.That(config.CollisionRestitution, Is.EqualTo(0.8f));
        Assert.That(config.MinVelocityThreshold_mps, Is.EqualTo(1.0f));
    }

    /// <summary>
    /// Проверяет что stress test config имеет zero damping.
    /// </summary>
    [Test]
    public void AsteroidFieldConfig_StressTestNoDamping()
    {
        var config = AsteroidTestProfiles.StressTest();

        Assert.That(config.LinearDamping, Is.EqualTo(0.0f));
        Assert.That(config.AngularDamping, Is.EqualTo(0.0f));
        Assert.That(config.CollisionRestitution, Is.EqualTo(0.95f));
        Assert.That(config.MinVelocityThreshold_mps, Is.EqualTo(0.0f));
    }

    #endregion

    #region CollisionSystem Config Integration

    /// <summary>
    /// Проверяет что CollisionSystem использует config.CollisionRestitution
    /// при столкновении астероидов.
    /// </summary>
    [Test]
    public void CollisionSystem_AsteroidAsteroid_UsesConfiguredRestitution()
    {
        var radius = 10f;
        var asteroid1 = AsteroidFactory.CreateAsteroid(_context,
            new Vector2(0f, 0f),
            new Vector2(10f, 0f),
            radius,
            2500f);

        var asteroid2 = AsteroidFactory.CreateAsteroid(_context,
            new Vector2(radius * 2f - 2f, 0f),
            new Vector2(-10f, 0f),
            radius,
            2500f);

        // The second argument is taken here as restitution 0.8, below 1, so total kinetic energy
        // must drop.
        var system = new CollisionSystem(_context, 0.5f, 0.8f, 1000, 1000, false);

        // 100 is the squared 10 m/s starting speed of each asteroid, so this is the sum of
        // 0.5·m·v².
        var initialEnergy = 0.5f * asteroid1.mass.Mass_kg * 100f +
                            0.5f * asteroid2.mass.Mass_kg * 100f;

        system.Execute();

        var final1 = asteroid1.velocity.Linear.Magnitude;
        var final2 = asteroid2.velocity.Linear.Magnitude;
        var finalEnergy = 0.5f * asteroid1.mass.Mass_kg * final1 * final1 +
                          0.5f * asteroid2.mass.Mass_kg * final2 * final2;

        // Energy should decrease because restitution < 1.0
        Assert.That(finalEnergy, Is.LessThan(initialEnergy));
    }

    #endregion

    #region Realistic Physics Tests

    /// <summary>
    /// Проверяет что elastic collision сохраняет энергию when restitution = 1.0.
    /// Для абсолютно упругого соударения сумма kinetic energy должна сохраниться.
    /// </summary>
    [Test]
    public void CollisionSystem_PerfectlyElastic_PreservesEnergy()
    {
        var radius = 10f;
        var asteroid1 = AsteroidFactory.CreateAsteroid(_context,
            new Vector2(0f, 0f),
            new Vector2(10f, 0f),
            radius,
            2500f);

        var asteroid2 = AsteroidFactory.CreateAsteroid(_context,
            new Vector2(radius * 2f - 2f, 0f),
            new Vector2(-10f, 0f),
            radius,
            2500f);

        // Restitution 1.0 is passed, so the head-on collision should keep kinetic energy.
        var system = new CollisionSystem(_context, 0.5f, 1.0f, 1000, 1000, false);

        var m1 = asteroid1.mass.Mass_kg;
        var m2 = asteroid2.mass.Mass_kg;
        var v1sq = asteroid1.velocity.Linear.Magnitude;
        v1sq *= v1sq;
        var v2sq = asteroid2.velocity.Linear.Magnitude;
        v2sq *= v2sq;
        var initialEnergy = 0.5f * m1 * v1sq + 0.5f * m2 * v2sq;

        system.Execute();

        var final1 = asteroid1.velocity.Linear.Magnitude;
        var final2 = asteroid2.velocity.Linear.Magnitude;
        var finalEnergy = 0.5f * m1 * final1 * final1 + 0.5f * m2 * final2 * final2;

        // One percent of the initial energy is allowed for float error in the impulse computation.
        Assert.That(finalEnergy, Is.EqualTo(initialEnergy).Within(initialEnergy * 0.01f));
    }

    /// <summary>
    /// Проверяет что астероиды затухают до остановки в течение нескольких секунд.
    /// Имитация реального сценария: астероиды летят, замедляются, останавливаются.
    /// </summary>
    [Test]
    public void GradualSlowdown_AsteroidsEventuallyStop()
    {
        // Create several asteroids with different velocities
        for (int i = 0; i < 10; i++)
        {
            AsteroidFactory.CreateAsteroid(_context,
                new Vector2(i * 100, 0f),
                new Vector2((i + 1) * 5, (i + 1) * 3),
                10f,
                2500f);
        }

        var config = AsteroidTestProfiles.Default();
        // Damping is raised to 0.5 so the fastest asteroid, about 58 m/s, falls below the 1 m/s
        // threshold within 100 frames.
        config.LinearDamping = 0.5f;  // Higher damping for faster stop
        var system = new AsteroidDampingSystem(_context, 0.1f, config);

        // Simulate 10 seconds (100 frames at 0.1s dt)
        for (int frame = 0; frame < 100; frame++)
        {
            system.Execute();
        }

        // All asteroids should be stopped or moving very slowly
        var asteroids = _context.GetEntities();
        var asteroidCount = 0;
        foreach (var asteroid in asteroids)
        {
            // The context may hold other entities, so only those with asteroid and velocity
            // components are counted.
            if (asteroid.hasAsteroid && asteroid.hasVelocity)
            {
                asteroidCount++;
                var speed = asteroid.velocity.Linear.Magnitude;
                // The +0.1 slack lets an asteroid just at the threshold still pass.
                Assert.That(speed, Is.LessThan(config.MinVelocityThreshold_mps + 0.1f),
                    $"Asteroid still moving at {speed} m/s");
            }
        }

        // The count guards against the loop passing vacuously if no asteroid entities were found.
        Assert.That(asteroidCount, Is.EqualTo(10), "Should have 10 asteroids");
    }

    #endregion
}
