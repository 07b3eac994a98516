/*
 * Tests for the MVP-0 sandbox location, checked against mvp0.json: its config values, where the
 * player spawns, a station and inactive ship in the world snapshot, and above all the soft wall
 * that pushes bodies back from the world edge. The wall tests use two setups. Some call
 * GameWorld.Initialize and then run many Execute ticks of the full pipeline. Others skip
 * Initialize, build one SoftWallReturnSystem by hand and call its Execute once, so a single wall
 * step can be measured. Most single-step checks turn the velocity change into an effective
 * acceleration |Δv|/dt and compare it with a band around MaxReturnAccel_mps2. Every test that
 * builds a world finishes with DestroyAllEntities on its context.
 */
using System.Linq;
using NUnit.Framework;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.ECS.Serialization;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Paint;
using ALRALOR.Shared.Personal;
using ALRALOR.Shared.Physics;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Ships;

namespace ALRALOR.Shared.Tests.ECS;

/// <summary>
/// User Story 1: приём MVP-0 Sandbox.
///
/// Сценарий: локация 20×20 km с soft wall, c' = 5000 m/s; игрок спавнится
/// около центра, а стена плавно возвращает вылетевшие тела в playable area.
/// </summary>
[TestFixture]
public class Mvp0SandboxTests
{
    /// <summary>
    /// One tolerance shared across metres, m/s and rad/s assertions.
    /// SoftWall_SpeedExactlyAtEpsilon_NoDiscontinuity also uses it as a starting speed, so changing
    /// it changes that scenario as well as the tolerances.
    /// </summary>
    private const float Epsilon = 0.001f;

    /// <summary>
    /// AC #1: LocationConfig загружается из mvp0.json
    /// и содержит ровно те поля, которые специфицированы в User Story 1.
    /// </summary>
    [Test]
    public void Mvp0SandboxConfig_Has20kmAndCPrime5000()
    {
        // The tests below that load this file depend on these values: halfWidth = 20 000 / 2 = 10
        // 000 m, c' = 5000 m/s and a baseline wall acceleration of 200 m/s², which is 200 / 30 ≈
        // 6.67 m/s of Δv per 1/30 s tick.
        var config = WorldContentTestData.LoadLocation("mvp0.json");

        Assert.That(config.Name, Is.EqualTo("MVP-0 Sandbox"));
        // c' scales all the relativistic maths in the wall tests. At this value β = 0.9 means 4500
        // m/s and β = 0.5 means 2500 m/s.
        Assert.That(config.CPrime_mps, Is.EqualTo(5000.0f));
        Assert.That(config.WorldWidth_m, Is.EqualTo(20_000.0f));
        Assert.That(config.WorldHeight_m, Is.EqualTo(20_000.0f));
        Assert.That(config.BoundaryMode, Is.EqualTo(BoundaryMode.SoftWall));
        // Boundary mode and the toroidal flag are checked separately, so a config that sets
        // SoftWall but still reports toroidal fails here.
        Assert.That(config.IsToroidal, Is.False,
            "SoftWall location НЕ toroidal");

        Assert.That(config.SoftWall, Is.Not.Null);
        // The null-forgiving operator is sound because the line above is an NUnit assertion, and a
        // failed assertion throws before this dereference. The expected values are: activation
        // distance 1000 m, peak return acceleration 200 m/s², curve exponent 2.
        Assert.That(config.SoftWall!.ActivationDistance_m, Is.EqualTo(1000.0f));
        Assert.That(config.SoftWall.MaxReturnAccel_mps2, Is.EqualTo(200.0f));
        Assert.That(config.SoftWall.CurveExponent, Is.EqualTo(2.0f));
        // The spawn test uses this 200 m radius as its bound on distance from the origin.
        Assert.That(config.SpawnZoneRadius_m, Is.EqualTo(200.0f));
    }

    /// <summary>
    /// AC #2: Player спавнится внутри спавн-зоны радиуса
    /// `SpawnZoneRadius_m` от центра мира, с FA:ON.
    /// Linear velocity = 0 m/s, angular = 0 rad/s.
    /// </summary>
    [Test]
    public void Mvp0Sandbox_PlayerSpawnsInsideSandbox_FAOn_ZeroVelocity()
    {
        var config = WorldContentTestData.LoadLocation("mvp0.json");
        // The world is constructed without Initialize or Execute. The values checked below are
        // therefore the ones CreatePlayerEntity writes at spawn, not the result of any simulated
        // tick.
        var world = new GameWorld(config, deltaTime: 1f / 30f);
        // clientId 1 is just an identifier for the player being spawned. None of the assertions
        // depends on its value.
        var player = world.CreatePlayerEntity(clientId: 1);

        // The entity needs the Transform2D, Velocity and FlightAssist components before their
        // fields can be read below, so presence is asserted first.
        Assert.That(player.hasTransform2D, Is.True);
        Assert.That(player.hasVelocity, Is.True);
        Assert.That(player.hasFlightAssist, Is.True,
            "Player должен иметь FlightAssist");
        Assert.That(player.flightAssist.Enabled, Is.True,
            "Player spawn FA:ON по спеке §3");

        // All three velocity parts must be zero within Epsilon: X and Y of the linear velocity,
        // plus the angular rate.
        Assert.That(player.velocity.Linear.X, Is.EqualTo(0f).Within(Epsilon));
        Assert.That(player.velocity.Linear.Y, Is.EqualTo(0f).Within(Epsilon));
        Assert.That(player.velocity.Angular, Is.EqualTo(0f).Within(Epsilon));

        // The checks below compare absolute coordinates against half extents, so the playable area
        // is centred on the origin and spans (−10 000, 10 000) m on each axis.
        Vector2 pos = player.transform2D.Position;
        float halfWidth = config.WorldWidth_m / 2f;
        float halfHeight = config.WorldHeight_m / 2f;
        Assert.That(System.Math.Abs(pos.X), Is.LessThan(halfWidth));
        Assert.That(System.Math.Abs(pos.Y), Is.LessThan(halfHeight));

        // This is stricter than the half-extent checks: the distance from the origin must be at
        // most 200 + 0.001 m, with Epsilon absorbing float rounding on a spawn that lands exactly
        // on the rim.
        Assert.That(pos.Magnitude,
            Is.LessThanOrEqualTo(config.SpawnZoneRadius_m + Epsilon),
            "Player spawn внутри SpawnZoneRadius_m (100-200m от station)");

        // Removes every entity this test created from the world's context.
        world.Context.DestroyAllEntities();
    }

    /// <summary>
    /// AC #3: SoftWall — корабль за halfWidth (halfWidth + 100, v.X = 20 m/s)
    /// тормозится стеной: за 300 тиков outward velocity.X гасится (≤ Epsilon),
    /// на первых 30 тиках velocity.X монотонно убывает, а Position.X не
    /// превышает halfWidth + ActivationDistance.
    /// </summary>
    [Test]
    public void Mvp0Sandbox_SoftWall_ReturnsOutOfBoundsShipToPlayableArea()
    {
        var config = WorldContentTestData.LoadLocation("mvp0.json");
        float deltaTimeSeconds = 1f / 30f;
        // Full pipeline: Initialize and then one Execute per tick, so the wall runs together with
        // the other world systems rather than on its own.
        var world = new GameWorld(config, deltaTimeSeconds);
        world.Initialize();

        float halfWidth = config.WorldWidth_m / 2f;
        // The ship starts 100 m past the +X edge, at x = 10 100 m, moving further outward at 20
        // m/s.
        var startPos = new Vector2(halfWidth + 100f, 0f);
        var startVel = new Vector2(20f, 0f);

        // Every wall test builds its ship from the shared physics preset. Each test passes its own
        // networkId, and the assertions depend on none of these values.
        var shipConfig = SharedPhysics.ToShipConfig();
        var ship = EntityFactory.CreateShip(
            world.Context,
            shipConfig,
            startPos,
            0f,
            networkId: 999);
        // Only Velocity is overwritten here. The single-step tests below also overwrite Momentum
        // with the value RelativisticMath derives from the same velocity.
        ship.ReplaceVelocity(startVel, 0f);
        // Flight assist is switched off so the velocity changes being measured come from the wall
        // and the other world systems, not from flight assist correcting the ship.
        ship.flightAssist.Enabled = false;

        // Both history lists hold the starting value at index 0, so index i + 1 is the state after
        // tick i. The monotonic check below relies on this offset.
        var velocityHistory = new System.Collections.Generic.List<float>
        {
            startVel.X,
        };
        var posHistory = new System.Collections.Generic.List<float>
        {
            startPos.X,
        };

        // 300 ticks at 1/30 s is the 10 s window named in the assertion message.
        const int Ticks = 300;
        for (int i = 0; i < Ticks; i++)
        {
            world.Execute();
            velocityHistory.Add(ship.velocity.Linear.X);
            posHistory.Add(ship.transform2D.Position.X);
        }

        // (а) Outward velocity.X погашена.
        Assert.That(ship.velocity.Linear.X, Is.LessThanOrEqualTo(Epsilon),
            $"Velocity.X должна быть полностью погашена за 10s soft-wall (односторонняя стена). " +
            $"actual v.X = {ship.velocity.Linear.X} m/s.");

        // (б) Velocity.X монотонно убывает на первых 30 тиках.
        for (int i = 0; i < 30; i++)
        {
            // This compares 30 consecutive pairs, covering the first simulated second. Using
            // prevVel + Epsilon as the bound lets a value that stays the same, or rises by less
            // than 0.001 m/s, still count as not increasing.
            float prevVel = velocityHistory[i];
            float currVel = velocityHistory[i + 1];
            Assert.That(currVel, Is.LessThan(prevVel + Epsilon),
                $"Velocity.X должна монотонно убывать на тиках 0..30, но на тике {i}: " +
                $"vx[{i}]={prevVel} → vx[{i + 1}]={currVel}");
        }

        // (в) Position.X не превысил halfWidth + ActivationDistance.
        float maxAllowedX = halfWidth + config.SoftWall!.ActivationDistance_m + 1f;
        // The maximum is taken over the start and all 300 ticks, so an overshoot that later
        // recovers is still caught. The bound is 10 000 + 1000 + 1 = 11 001 m.
        float actualMaxX = posHistory.Max();
        Assert.That(actualMaxX, Is.LessThanOrEqualTo(maxAllowedX),
            $"Position.X не должна превышать halfWidth + ActivationDistance ({maxAllowedX}m), " +
            $"actual max = {actualMaxX}m");

        world.Context.DestroyAllEntities();
    }

    /// <summary>
    /// AC #4: Station + inactive Strizh появляются в ECS snapshot.
    /// Station = 1 entity с StationConfig + Transform2D.
    /// Inactive Strizh = 1 entity с InactiveShip + Transform2D, БЕЗ
    /// ShipConfig/Mass/Momentum/Velocity/ControlState/Health/FlightAssist.
    /// </summary>
    [Test]
    public void Mvp0Sandbox_StationAndInactiveStrizh_AppearInSnapshot()
    {
        var config = WorldContentTestData.LoadLocation("mvp0.json");

        // Construction alone, with no Initialize, so no world system has run before the fixtures
        // are added.
        var world = new GameWorld(config, deltaTime: 1f / 30f);

        // Both matchers must be empty before the fixtures are added. This proves the counts of
        // exactly one below come only from AddSnapshotFixtures, not from the location config.
        Assert.That(world.Context.GetEntities(GameMatcher.StationConfig), Is.Empty);
        Assert.That(world.Context.GetEntities(GameMatcher.InactiveShip), Is.Empty);

        AddSnapshotFixtures(world.Context);

        var stationEntities = world.Context.GetEntities(GameMatcher.StationConfig);
        Assert.That(stationEntities.Length, Is.EqualTo(1),
            "Должна быть ровно 1 station");
        Assert.That(stationEntities[0].hasTransform2D, Is.True,
            "Station имеет позицию");

        var inactiveShipEntities = world.Context.GetEntities(GameMatcher.InactiveShip);
        Assert.That(inactiveShipEntities.Length, Is.EqualTo(1),
            "Должен быть ровно 1 inactive Strizh");
        Assert.That(inactiveShipEntities[0].hasTransform2D, Is.True,
            "Inactive Strizh имеет позицию");

        // The inactive ship is expected to carry only InactiveShip and Transform2D. Each dynamic
        // component is checked for absence on its own so a failure names the component that leaked
        // in.
        var inactiveShip = inactiveShipEntities[0];
        Assert.That(inactiveShip.hasShipConfig, Is.False,
            "Inactive Strizh НЕ должен иметь ShipConfig (cross-model finding #2)");
        Assert.That(inactiveShip.hasMass, Is.False,
            "Inactive Strizh НЕ должен иметь Mass");
        Assert.That(inactiveShip.hasMomentum, Is.False,
            "Inactive Strizh НЕ должен иметь Momentum");
        Assert.That(inactiveShip.hasVelocity, Is.False,
            "Inactive Strizh НЕ должен иметь Velocity");
        Assert.That(inactiveShip.hasControlState, Is.False,
            "Inactive Strizh НЕ должен иметь ControlState");
        Assert.That(inactiveShip.hasHealth, Is.False,
            "Inactive Strizh НЕ должен иметь Health (DeathSystem не должен его трогать)");
        Assert.That(inactiveShip.hasFlightAssist, Is.False,
            "Inactive Strizh НЕ должен иметь FlightAssist");

        // Serialises the whole context for tick 1 with no processed commands, passing the location
        // config along with it.
        var snapshot = EntitySerializer.CreateWorldSnapshot(
            world.Context,
            tick: 1,
            lastProcessedCommandSeq: 0,
            config);

        // This is only a lower bound, so other entities in the context do not break the test as
        // long as both fixtures are serialised.
        Assert.That(snapshot.Entities.Count, Is.GreaterThanOrEqualTo(2),
            "Snapshot должен содержать как минимум station + inactive ship");

        // Every serialised entity must carry a Transform, not just the two fixtures.
        foreach (var entity in snapshot.Entities)
        {
            Assert.That(entity.Transform, Is.Not.Null,
                $"Entity {entity.EntityId} должна иметь Transform в snapshot");
        }

        world.Context.DestroyAllEntities();
    }

    /// <summary>
    /// AC #5: Asteroid field содержит 5-10 астероидов (спека §4).
    /// </summary>
    [Test]
    public void Mvp0Sandbox_AsteroidCount_InRange5To10()
    {
        var config = WorldContentTestData.LoadLocation("mvp0.json");

        Assert.That(config.AsteroidField, Is.Not.Null,
            "AsteroidField должен быть configured");
        // Inclusive range: 5 and 10 asteroids both pass.
        Assert.That(config.AsteroidField!.Count, Is.GreaterThanOrEqualTo(5),
            "Asteroid count должен быть >= 5 (по спеке §4)");
        Assert.That(config.AsteroidField.Count, Is.LessThanOrEqualTo(10),
            "Asteroid count должен быть <= 10 (по спеке §4)");
    }

    /// <summary>
    /// Full-pipeline check that the wall moves the ship smoothly. Over 100 ticks, each tick's
    /// displacement on each axis must be explained by the ship's speed, so the position never jumps
    /// back inside in one step.
    /// </summary>
    [Test]
    public void SoftWall_DoesNotTeleport()
    {
        var config = WorldContentTestData.LoadLocation("mvp0.json");
        float deltaTimeSeconds = 1f / 30f;
        var world = new GameWorld(config, deltaTimeSeconds);
        world.Initialize();

        float halfWidth = config.WorldWidth_m / 2f;
        // Starts 200 m past the +X edge, at x = 10 200 m, moving outward at 50 m/s.
        var startPos = new Vector2(halfWidth + 200f, 0f);
        var startVel = new Vector2(50f, 0f);
        var shipConfig = SharedPhysics.ToShipConfig();
        var ship = EntityFactory.CreateShip(
            world.Context, shipConfig, startPos, 0f, networkId: 998);
        ship.ReplaceVelocity(startVel, 0f);
        ship.flightAssist.Enabled = false;

        for (int tick = 0; tick < 100; tick++)
        {
            // Position and velocity are sampled right before each tick, so each comparison covers
            // exactly one Execute.
            var posBefore = ship.transform2D.Position;
            var velBefore = ship.velocity.Linear;

            world.Execute();

            var posAfter = ship.transform2D.Position;
            var velAfter = ship.velocity.Linear;

            float dx = posAfter.X - posBefore.X;
            float dy = posAfter.Y - posBefore.Y;
            // The larger of the speeds before and after the tick is used, so the bound holds
            // however the pipeline orders velocity and position updates within the tick.
            float maxV = System.MathF.Max(velBefore.Magnitude, velAfter.Magnitude);
            // Worked value at the starting speed: 50 × (1/30) + 0.05 ≈ 1.717 m per axis per tick.
            // The 0.05 m is slack for float rounding.
            float bound = maxV * deltaTimeSeconds + 0.05f;

            Assert.That(System.Math.Abs(dx), Is.LessThanOrEqualTo(bound),
                $"Тик {tick}: Δx={dx} > maxV*dt={bound} (vBefore={velBefore}, vAfter={velAfter}) → подозрение на teleport");
            Assert.That(System.Math.Abs(dy), Is.LessThanOrEqualTo(bound),
                $"Тик {tick}: Δy={dy} > maxV*dt={bound} → подозрение на teleport");
        }

        world.Context.DestroyAllEntities();
    }

    [Test]
    public void Mvp0Sandbox_SoftWall_ShipExactlyOnBoundary_NoNaN()
    {
        // The edge-case setup: a ship exactly on the +X edge with zero velocity, so both
        // penetration depth and speed are zero for the wall's first step.
        var config = WorldContentTestData.LoadLocation("mvp0.json");
        float deltaTimeSeconds = 1f / 30f;
        var world = new GameWorld(config, deltaTimeSeconds);
        world.Initialize();

        float halfWidth = config.WorldWidth_m / 2f;
        var startPos = new Vector2(halfWidth, 0f);
        var startVel = Vector2.Zero;

        var shipConfig = SharedPhysics.ToShipConfig();
        var ship = EntityFactory.CreateShip(
            world.Context, shipConfig, startPos, 0f, networkId: 997);
        ship.ReplaceVelocity(startVel, 0f);
        ship.flightAssist.Enabled = false;

        // A single full-pipeline tick is enough to expose a division by zero distance or zero
        // speed.
        world.Execute();

        var pos = ship.transform2D.Position;
        var vel = ship.velocity.Linear;

        // float.IsFinite rejects NaN as well as ±infinity. Position and velocity are each checked
        // on both axes.
        Assert.That(float.IsFinite(pos.X), Is.True,
            $"Position.X должна быть finite, получили {pos.X}");
        Assert.That(float.IsFinite(pos.Y), Is.True,
            $"Position.Y должна быть finite, получили {pos.Y}");
        Assert.That(float.IsNaN(pos.X), Is.False,
            "Position.X не должна быть NaN");
        Assert.That(float.IsNaN(pos.Y), Is.False,
            "Position.Y не должна быть NaN");

        Assert.That(float.IsFinite(vel.X), Is.True,
            $"Velocity.X должна быть finite, получили {vel.X}");
        Assert.That(float.IsFinite(vel.Y), Is.True,
            $"Velocity.Y должна быть finite, получили {vel.Y}");
        Assert.That(float.IsNaN(vel.X), Is.False,
            "Velocity.X не должна быть NaN");
        Assert.That(float.IsNaN(vel.Y), Is.False,
            "Velocity.Y не должна быть NaN");

        world.Context.DestroyAllEntities();
    }

    [Test]
    public void Mvp0Sandbox_SoftWall_DeepOutOfBounds_LowBetaEffectiveCapRespectsBaseline()
    {
        // This is the first single-step test. The world is never initialised, and only the
        // SoftWallReturnSystem built below acts on the ship.
        var config = WorldContentTestData.LoadLocation("mvp0.json");
        float deltaTimeSeconds = 1f / 30f;
        var world = new GameWorld(config, deltaTimeSeconds);

        float halfWidth = config.WorldWidth_m / 2f;
        // The ship sits 5000 m past the +X edge, far beyond the 1000 m activation distance, moving
        // outward at 50 m/s (β = 0.01 at c' 5000).
        var startPos = new Vector2(halfWidth + 5000f, 0f);
        var startVel = new Vector2(50f, 0f);

        var shipConfig = SharedPhysics.ToShipConfig();
        var ship = EntityFactory.CreateShip(
            world.Context, shipConfig, startPos, 0f, networkId: 996);
        ship.ReplaceVelocity(startVel, 0f);

        // Momentum is set from the same velocity, mass and c', so the two components describe the
        // same motion before the step. The re-sync test below checks they still agree after it.
        var momentum = RelativisticMath.VelocityToMomentum(
            startVel, ship.mass.Mass_kg, config.CPrime_mps);
        ship.ReplaceMomentum(momentum, 0f);
        ship.flightAssist.Enabled = false;

        // Constructor arguments are the world extents, the soft-wall settings, the tick length and
        // c'. These are the same values GameWorld receives through the config.
        var system = new SoftWallReturnSystem(
            world.Context,
            config.WorldWidth_m,
            config.WorldHeight_m,
            config.SoftWall!,
            deltaTimeSeconds,
            config.CPrime_mps);

        var velocityBefore = ship.velocity.Linear;

        // A single wall step with no other systems running, so the whole change in velocity is the
        // wall's.
        system.Execute();

        float deltaVx = ship.velocity.Linear.X - velocityBefore.X;
        // This converts one tick's Δv into an acceleration. For example, Δv_x = −6.667 m/s over
        // 1/30 s gives 200 m/s², exactly the baseline.
        float effectiveAccelX = System.MathF.Abs(deltaVx) / deltaTimeSeconds;
        float baseline = config.SoftWall.MaxReturnAccel_mps2;
        // Together with the lower check below, the accepted band is [180, 220] m/s², or a Δv_x of
        // about 6.0 to 7.33 m/s per tick.
        float maxAllowed = baseline * 1.1f;

        Assert.That(effectiveAccelX, Is.LessThanOrEqualTo(maxAllowed),
            $"На low-β effective dv/dt должен оставаться ≈ baseline ({baseline} m/s²) ± 10%, " +
            $"actual = {effectiveAccelX} m/s²");

        // The sign check matters because the magnitude checks use the absolute value and would
        // also accept an outward push.
        Assert.That(deltaVx, Is.LessThan(0f),
            "При выходе за +halfWidth velocity.X должна уменьшиться (accel внутрь)");

        Assert.That(effectiveAccelX, Is.GreaterThan(baseline * 0.90f),
            $"Cap должен дать effective accel ≈ baseline ({baseline} m/s²) ± 10%, " +
            $"actual = {effectiveAccelX} m/s² (cap не «промахнулся в ноль»)");

        world.Context.DestroyAllEntities();
    }

    /// <summary>
    /// Tick budget for reversing an outward speed at the given acceleration:
    /// the coast time <c>speed / acceleration</c> plus a 6.5 s margin,
    /// converted to ticks and rounded up.
    /// </summary>
    private static int WallReversalTicks(float speed, float acceleration, float dt)
    {
        // This is the Newtonian time to stop at the given acceleration, plus 6.5 s, rounded up to
        // whole ticks. At β = 0.9 with c' 5000: 4500 / 200 = 22.5 s, plus 6.5 gives 29 s, or about
        // 870 ticks. With c' 3000: 2700 / 200 = 13.5 s, plus 6.5 gives 20 s, or about 600 ticks.
        return (int)System.MathF.Ceiling((speed / acceleration + 6.5f) / dt);
    }


    /// <summary>
    /// Ship at β=0.9 flying outward (FA:OFF), starting half an activation
    /// distance inside the wall, must reverse its velocity.X within the
    /// <see cref="WallReversalTicks"/> budget for both c' = 3000 and 5000 m/s.
    /// </summary>
    [TestCase(3000f)]
    [TestCase(5000f)]
    public void Mvp0Sandbox_SoftWall_HighBeta_ReversesWithinPhysicalBudget(float cPrime)
    {
        var config = WorldContentTestData.LoadLocation("mvp0.json");
        // c' is overridden on the loaded config before GameWorld is built. The world, the starting
        // speed and the momentum conversion all then use the test case's value.
        config.CPrime_mps = cPrime;

        float deltaTimeSeconds = 1f / 30f;
        float cp = config.CPrime_mps;

        var world = new GameWorld(config, deltaTimeSeconds);
        world.Initialize();

        float halfWidth = config.WorldWidth_m / 2f;
        // Starts half an activation distance inside the +X edge: 10 000 − 1000 / 2 = 9500 m.
        var startPos = new Vector2(
            halfWidth - config.SoftWall!.ActivationDistance_m / 2f, 0f);
        // 0.9 · c' gives 4500 m/s for the 5000 case and 2700 m/s for the 3000 case.
        var startVel = new Vector2(0.9f * cp, 0f);

        var shipConfig = SharedPhysics.ToShipConfig();
        var ship = EntityFactory.CreateShip(
            world.Context, shipConfig, startPos, 0f, networkId: 1006);
        ship.ReplaceVelocity(startVel, 0f);
        var momentum = RelativisticMath.VelocityToMomentum(
            startVel, ship.mass.Mass_kg, cp);
        ship.ReplaceMomentum(momentum, 0f);
        ship.flightAssist.Enabled = false;

        // The tick budget comes from the initial speed and the baseline acceleration, so it grows
        // with c'.
        int limit = WallReversalTicks(
            startVel.Magnitude,
            config.SoftWall.MaxReturnAccel_mps2,
            deltaTimeSeconds);
        bool reversed = false;
        int reversalTick = -1;
        // The loop stops at the first tick where velocity.X is no longer positive. reversalTick is
        // the zero-based loop index, so 0 means right after the first Execute.
        for (int i = 0; i < limit; i++)
        {
            world.Execute();
            if (ship.velocity.Linear.X <= 0f)
            {
                reversed = true;
                reversalTick = i;
                break;
            }
        }

        Assert.That(reversed, Is.True,
            $"Ship на β=0.9 outward должен развернуться (velocity.X ≤ 0) за ≤ {limit} тиков " +
            $"({limit * deltaTimeSeconds:F1}s). Финальная velocity.X = {ship.velocity.Linear.X} m/s. " +
            $"Если fail — γ-scaled cap не применён или применён неверно.");
        // This only writes to the NUnit output so the reversal time can be seen. It asserts
        // nothing.
        TestContext.WriteLine(
            $"Reversed at tick {reversalTick} ({reversalTick * deltaTimeSeconds:F2}s)");

        world.Context.DestroyAllEntities();
    }

    /// <summary>
    /// Anti-hard-bounce regression: at β=0.01 the effective |Δv|/dt must
    /// remain SOFT — ≤ baseline + 10% tolerance, not a hard bounce-back.
    /// </summary>
    [Test]
    public void Mvp0Sandbox_SoftWall_LowBeta_CapRemainsSoft()
    {
        var config = WorldContentTestData.LoadLocation("mvp0.json");
        float deltaTimeSeconds = 1f / 30f;
        float cp = config.CPrime_mps;

        var world = new GameWorld(config, deltaTimeSeconds);

        float halfWidth = config.WorldWidth_m / 2f;
        // The same deep-penetration position as the earlier single-step test, 5000 m past the +X
        // edge.
        var startPos = new Vector2(halfWidth + 5000f, 0f);
        // 0.01 · c' is 50 m/s at c' 5000. At this speed the relativistic factor is close to 1, so
        // the wall should act with its baseline strength.
        var startVel = new Vector2(0.01f * cp, 0f);

        var shipConfig = SharedPhysics.ToShipConfig();
        var ship = EntityFactory.CreateShip(
            world.Context, shipConfig, startPos, 0f, networkId: 1007);
        ship.ReplaceVelocity(startVel, 0f);
        var momentum = RelativisticMath.VelocityToMomentum(
            startVel, ship.mass.Mass_kg, cp);
        ship.ReplaceMomentum(momentum, 0f);
        ship.flightAssist.Enabled = false;

        var system = new SoftWallReturnSystem(
            world.Context,
            config.WorldWidth_m,
            config.WorldHeight_m,
            config.SoftWall!,
            deltaTimeSeconds,
            cp);

        var velocityBefore = ship.velocity.Linear;
        system.Execute();

        float deltaVx = ship.velocity.Linear.X - velocityBefore.X;
        float effectiveAccelX = System.MathF.Abs(deltaVx) / deltaTimeSeconds;
        float baseline = config.SoftWall.MaxReturnAccel_mps2;
        // Upper bound only: at most 220 m/s², which is about 7.33 m/s of Δv_x in one tick.
        float maxAllowed = baseline * 1.10f;

        // Should NOT exceed baseline by more than 10% — the wall stays
        // soft on low-β.
        Assert.That(effectiveAccelX, Is.LessThanOrEqualTo(maxAllowed),
            $"Anti-hard-bounce: на β=0.01 effective dv/dt должен оставаться soft ≈ baseline " +
            $"({baseline} m/s²) ± 10%, actual = {effectiveAccelX} m/s². " +
            $"Если fail — γ-scaling сделал стену hard bounce на низких β (регрессия design intent).");

        world.Context.DestroyAllEntities();
    }

    /// <summary>
    /// Parametric γ-scaled cap sanity: at β ∈ {0.0, 0.5, 0.9} the
    /// effective |Δv|/dt on the +halfWidth axis must stay within
    /// [baseline × 0.50, baseline × 1.20].
    /// </summary>
    [Test]
    [TestCase(0f)]
    [TestCase(0.5f)]
    [TestCase(0.9f)]
    public void Mvp0Sandbox_SoftWall_GammaScaledCap_AppliesAcrossBetaRange(float beta)
    {
        var config = WorldContentTestData.LoadLocation("mvp0.json");
        float deltaTimeSeconds = 1f / 30f;
        float cp = config.CPrime_mps;

        var world = new GameWorld(config, deltaTimeSeconds);

        float halfWidth = config.WorldWidth_m / 2f;
        // The wall is fully active here because the ship is 5000 m past the edge, far beyond the
        // 1000 m activation distance.
        var startPos = new Vector2(halfWidth + 5000f, 0f);
        // β=0 → velocity = 1 m/s.
        float vmag = beta > 0f ? beta * cp : 1.0f;
        // At c' 5000 the three cases start at 1, 2500 and 4500 m/s outward.
        var startVel = new Vector2(vmag, 0f);

        var shipConfig = SharedPhysics.ToShipConfig();
        var ship = EntityFactory.CreateShip(
            world.Context, shipConfig, startPos, 0f, networkId: 1008);
        ship.ReplaceVelocity(startVel, 0f);
        var momentum = RelativisticMath.VelocityToMomentum(
            startVel, ship.mass.Mass_kg, cp);
        ship.ReplaceMomentum(momentum, 0f);
        ship.flightAssist.Enabled = false;

        var system = new SoftWallReturnSystem(
            world.Context,
            config.WorldWidth_m,
            config.WorldHeight_m,
            config.SoftWall!,
            deltaTimeSeconds,
            cp);

        var velocityBefore = ship.velocity.Linear;
        system.Execute();

        float deltaVx = ship.velocity.Linear.X - velocityBefore.X;
        float effectiveAccelX = System.MathF.Abs(deltaVx) / deltaTimeSeconds;
        float baseline = config.SoftWall.MaxReturnAccel_mps2;

        // Upper bound: cap never exceeds baseline × 1.20.
        float maxAllowed = baseline * 1.20f;
        // Lower bound: cap never degenerates below 50% of baseline.
        float minAllowed = baseline * 0.50f;

        // The band is [100, 240] m/s², so Δv_x per tick must lie between about 3.33 and 8 m/s in
        // every β case.
        Assert.That(effectiveAccelX, Is.LessThanOrEqualTo(maxAllowed),
            $"β={beta}: effective dv/dt должен быть ≤ baseline·1.20 ({maxAllowed} m/s²), " +
            $"actual = {effectiveAccelX} m/s²");
        Assert.That(effectiveAccelX, Is.GreaterThanOrEqualTo(minAllowed),
            $"β={beta}: effective dv/dt должен быть ≥ baseline·0.50 ({minAllowed} m/s²), " +
            $"actual = {effectiveAccelX} m/s² (стена молчит — регрессия γ-scaling)");

        world.Context.DestroyAllEntities();
    }

    /// <summary>
    /// After soft-wall changes velocity, Momentum must be re-synced via
    /// RelativisticMath.VelocityToMomentum. Otherwise SolverSystem applies
    /// F·dt to a stale Momentum, overriding the wall's correction.
    ///
    /// Test: after a wall-correction tick, MomentumToVelocity(momentumAfter)
    /// must match velocityAfter within tolerance.
    /// </summary>
    [Test]
    public void Mvp0Sandbox_SoftWall_RemSyncsMomentumAfterVelocityChange()
    {
        var config = WorldContentTestData.LoadLocation("mvp0.json");
        float deltaTimeSeconds = 1f / 30f;
        var world = new GameWorld(config, deltaTimeSeconds);

        float halfWidth = config.WorldWidth_m / 2f;
        // The ship is 100 m past the +X edge, moving outward at 20 m/s. This lies inside the
        // activation distance, so the wall acts with a partial strength set by the curve.
        var startPos = new Vector2(halfWidth + 100f, 0f);
        var startVel = new Vector2(20f, 0f);

        var shipConfig = SharedPhysics.ToShipConfig();
        var ship = EntityFactory.CreateShip(
            world.Context, shipConfig, startPos, 0f, networkId: 995);
        ship.ReplaceVelocity(startVel, 0f);

        float mass = ship.mass.Mass_kg;
        var momentum = RelativisticMath.VelocityToMomentum(
            startVel, mass, config.CPrime_mps);
        ship.ReplaceMomentum(momentum, 0f);
        ship.flightAssist.Enabled = false;

        // The starting momentum is saved so the step's change in momentum can be checked
        // separately from its change in velocity.
        var momentumBeforeStep = ship.momentum.Linear;

        var system = new SoftWallReturnSystem(
            world.Context,
            config.WorldWidth_m,
            config.WorldHeight_m,
            config.SoftWall!,
            deltaTimeSeconds,
            config.CPrime_mps);

        system.Execute();

        var velocityAfterStep = ship.velocity.Linear;
        var momentumAfterStep = ship.momentum.Linear;

        // The momentum must itself have moved inward. Checking velocity alone would miss a step
        // that changes Velocity but leaves Momentum untouched.
        Assert.That(momentumAfterStep.X - momentumBeforeStep.X, Is.LessThan(0f),
            $"Momentum.X должен уменьшиться (accel inward от +halfWidth). " +
            $"momentumBefore.X={momentumBeforeStep.X}, momentumAfter.X={momentumAfterStep.X}");

        // Momentum is converted back with the same mass and c' and compared with the stored
        // Velocity on both axes, within 0.01 m/s. Matching values mean the two components were
        // left in step with each other.
        var velocityFromMomentum = RelativisticMath.MomentumToVelocity(
            momentumAfterStep, mass, config.CPrime_mps);

        Assert.That(velocityFromMomentum.X, Is.EqualTo(velocityAfterStep.X).Within(0.01f),
            $"Momentum re-sync: MomentumToVelocity(momentumAfter).X = {velocityFromMomentum.X} " +
            $"должно соответствовать velAfter.X = {velocityAfterStep.X}");
        Assert.That(velocityFromMomentum.Y, Is.EqualTo(velocityAfterStep.Y).Within(0.01f),
            $"Momentum re-sync: MomentumToVelocity(momentumAfter).Y = {velocityFromMomentum.Y} " +
            $"должно соответствовать velAfter.Y = {velocityAfterStep.Y}");

        world.Context.DestroyAllEntities();
    }

    /// <summary>
    /// BoundaryMode.Hard locations have no boundary system: a ship outside
    /// the world at rest (FA:OFF) stays where it is after 30 ticks.
    /// </summary>
    [Test]
    public void Mvp0Sandbox_BoundaryModeHard_NoBoundarySystem()
    {
        // A location built in code rather than from a file: a 10 000 m square with c' 3000 and
        // Hard boundary mode. It has no SoftWall section, so halfWidth is 5000 m.
        var hardConfig = new LocationConfig
        {
            Name = "Test Hard Boundary",
            CPrime_mps = 3000f,
            WorldWidth_m = 10000f,
            WorldHeight_m = 10000f,
            BoundaryMode = BoundaryMode.Hard,
        };
        const float DeltaTimeSeconds = 1f / 30f;
        var world = new GameWorld(hardConfig, DeltaTimeSeconds);
        world.Initialize();

        float halfWidth = hardConfig.WorldWidth_m / 2f;
        // Starts at x = 10 000 m, a full half-width beyond the edge, at rest.
        var startPos = new Vector2(halfWidth + 5000f, 0f);

        var shipConfig = SharedPhysics.ToShipConfig();
        var ship = EntityFactory.CreateShip(
            world.Context, shipConfig, startPos, 0f, networkId: 1000);
        ship.ReplaceVelocity(Vector2.Zero, 0f);
        // With zero velocity and flight assist off, any movement over the 30 ticks would have to
        // come from some boundary handling.
        ship.flightAssist.Enabled = false;

        // 30 ticks of Hard-mode simulation: no boundary system → ship stays.
        for (int tick = 0; tick < 30; tick++)
        {
            world.Execute();
        }

        // Two checks follow: the ship must still be beyond the edge, and it must have drifted less
        // than 1 m over the 30 ticks (1 s).
        Vector2 endPos = ship.transform2D.Position;

        // Position should remain at startPos (velocity=0, no FA, no external accel).
        Assert.That(endPos.X, Is.GreaterThan(halfWidth),
            $"BoundaryMode.Hard: ship за пределами world должен остаться там (нет boundary-системы). " +
            $"Actual pos.X = {endPos.X}, halfWidth = {halfWidth}");
        Assert.That(System.Math.Abs(endPos.X - startPos.X), Is.LessThan(1.0f),
            $"BoundaryMode.Hard: position drift должен быть ~0 (velocity=0, нет внешних accel). " +
            $"Δx = {endPos.X - startPos.X}");

        world.Context.DestroyAllEntities();
    }

    /// <summary>
    /// Ship at β=0.9 outward (FA:OFF), starting one activation distance inside
    /// the wall, simulated for 1800 ticks: the wall must never raise the speed
    /// above initial · 1.05 nor the kinetic energy above initial · 1.10.
    /// </summary>
    [Test]
    public void Mvp0Sandbox_SoftWall_HighBeta_DoesNotPumpEnergy()
    {
        var config = WorldContentTestData.LoadLocation("mvp0.json");
        float deltaTimeSeconds = 1f / 30f;
        float cp = config.CPrime_mps;

        var world = new GameWorld(config, deltaTimeSeconds);
        world.Initialize();

        float halfWidth = config.WorldWidth_m / 2f;
        // Starts exactly one activation distance inside the +X edge, at x = 9000 m. At 4500 m/s
        // the ship reaches the wall zone within the first quarter second and then spends the run
        // interacting with it.
        var startPos = new Vector2(
            halfWidth - config.SoftWall!.ActivationDistance_m, 0f);
        var startVel = new Vector2(0.9f * cp, 0f);

        var shipConfig = SharedPhysics.ToShipConfig();
        var ship = EntityFactory.CreateShip(
            world.Context, shipConfig, startPos, 0f, networkId: 7744);
        ship.ReplaceVelocity(startVel, 0f);
        var momentum = RelativisticMath.VelocityToMomentum(
            startVel, ship.mass.Mass_kg, cp);
        ship.ReplaceMomentum(momentum, 0f);
        ship.flightAssist.Enabled = false;

        float betaInit = startVel.Magnitude / cp;
        // Worked value: β = 0.9 gives γ = 1 / √0.19 ≈ 2.294, so the initial kinetic energy (γ −
        // 1)·m·c'² ≈ 1.294·m·c'².
        float gammaInit = 1f / System.MathF.Sqrt(1f - betaInit * betaInit);
        float mass = ship.mass.Mass_kg;
        float keInit = (gammaInit - 1f) * mass * cp * cp;
        float maxKe = keInit;
        float maxSpeed = startVel.Magnitude;

        // 1800 ticks at 1/30 s is 60 s of simulated time. Peak speed and peak kinetic energy are
        // tracked across all of it, not only at the end.
        for (int tick = 0; tick < 1800; tick++)
        {
            world.Execute();
            float speed = ship.velocity.Linear.Magnitude;
            if (speed > maxSpeed)
            {
                maxSpeed = speed;
            }

            // KE is only evaluated below β=0.995, where γ stays numerically sane.
            float beta = speed / cp;
            if (beta < 0.995f)
            {
                float ke = (1f / System.MathF.Sqrt(1f - beta * beta) - 1f) * mass * cp * cp;
                if (ke > maxKe)
                {
                    maxKe = ke;
                }
            }
        }

        // The speed limit is 1.05 × 4500 = 4725 m/s. A β of 0.995 is 4975 m/s, so any tick skipped
        // by the energy check above already fails this speed check.
        Assert.That(maxSpeed, Is.LessThan(startVel.Magnitude * 1.05f),
            $"Soft-wall НЕ должна разгонять корабль выше начальной скорости. " +
            $"Initial speed = {startVel.Magnitude:F1} m/s, Max observed = {maxSpeed:F1} m/s " +
            $"(β_init={betaInit:F3}, β_max={maxSpeed / cp:F3}). " +
            $"Pre-fix bug: wall накачивает энергию через Newtonian Δv at relativistic speeds.");
        // The kinetic energy limit is 1.10 times its initial value. Both peaks start at their
        // initial values, so a run that only slows the ship passes.
        Assert.That(maxKe, Is.LessThan(keInit * 1.10f),
            $"Soft-wall НЕ должна накачивать kinetic energy. " +
            $"Initial KE = {keInit:E3} J, Max observed = {maxKe:E3} J " +
            $"(ratio = {maxKe / keInit:F3}).");

        world.Context.DestroyAllEntities();
    }

    /// <summary>
    /// Ship at β=0.9 flying diagonally outward toward the (+X, +Y) corner,
    /// starting 500 m inside both walls. Both velocity components must
    /// reverse within the <see cref="WallReversalTicks"/> budget, and the
    /// speed must never exceed initial · 1.05.
    /// </summary>
    [TestCase(3000f)]
    [TestCase(5000f)]
    public void Mvp0Sandbox_SoftWall_HighBeta_DiagonalEscape_ContainsBothAxes(float cPrime)
    {
        var config = WorldContentTestData.LoadLocation("mvp0.json");
        config.CPrime_mps = cPrime;

        float deltaTimeSeconds = 1f / 30f;
        float cp = config.CPrime_mps;

        var world = new GameWorld(config, deltaTimeSeconds);
        world.Initialize();

        float halfWidth  = config.WorldWidth_m  / 2f;
        float halfHeight = config.WorldHeight_m / 2f;

        // Start INSIDE both walls (−500, −500 m). Diagonal outward velocity
        // with |vel_total| = 0.9 · c'.
        var startPos = new Vector2(halfWidth - 500f, halfHeight - 500f);
        // Each axis gets 0.9 · c' / √2, which is about 3182 m/s at c' 5000 and about 1909 m/s at
        // c' 3000, so the total speed is 0.9 · c'.
        float αVel   = 0.9f * cp / System.MathF.Sqrt(2.0f);
        var startVel = new Vector2(αVel, αVel);
        float initialSpeed = startVel.Magnitude;

        var shipConfig = SharedPhysics.ToShipConfig();
        var ship = EntityFactory.CreateShip(
            world.Context, shipConfig, startPos, 0f, networkId: 2001);
        ship.ReplaceVelocity(startVel, 0f);

        var momentum = RelativisticMath.VelocityToMomentum(
            startVel, ship.mass.Mass_kg, cp);
        ship.ReplaceMomentum(momentum, 0f);
        ship.flightAssist.Enabled = false;

        // The budget is computed from the total speed, not from one axis, giving the same roughly
        // 870 or 600 ticks as the single-axis reversal test.
        int limit = WallReversalTicks(
            initialSpeed,
            config.SoftWall!.MaxReturnAccel_mps2,
            deltaTimeSeconds);
        bool reversedX = false;
        bool reversedY = false;
        int reversalTickX = -1;
        int reversalTickY = -1;
        float maxObservedSpeed = initialSpeed;

        for (int tick = 0; tick < limit; tick++)
        {
            world.Execute();
            var v = ship.velocity.Linear;
            // Each flag records only the first tick its axis reaches ≤ 0, so a later tick cannot
            // overwrite it. The loop does not break early, so the speed check covers the whole
            // budget.
            if (v.X <= 0f && !reversedX)
            {
                reversedX = true;
                reversalTickX = tick;
            }
            if (v.Y <= 0f && !reversedY)
            {
                reversedY = true;
                reversalTickY = tick;
            }
            // Anti-pump check per tick.
            float speed = v.Magnitude;
            // The speed ceiling is 1.05 × 0.9 · c', checked after every tick rather than only at
            // the end.
            if (speed > maxObservedSpeed) maxObservedSpeed = speed;
        }

        // Both axes must reverse within the tick budget.
        Assert.That(reversedX, Is.True,
            $"Диагональный β=0.9: velocity.X должен развернуться (≤ 0) за ≤ {limit} тиков. " +
            $"Финальная velocity.X = {ship.velocity.Linear.X} m/s.");
        Assert.That(reversedY, Is.True,
            $"Диагональный β=0.9: velocity.Y должен развернуться (≤ 0) за ≤ {limit} тиков. " +
            $"Финальная velocity.Y = {ship.velocity.Linear.Y} m/s.");

        // Max observed speed stays below initial · 1.05 (anti-pump).
        Assert.That(maxObservedSpeed, Is.LessThan(initialSpeed * 1.05f),
            $"Diagonal anti-pump: max |velocity| не должен превышать initial · 1.05. " +
            $"Initial = {initialSpeed:F1} m/s, max observed = {maxObservedSpeed:F1} m/s.");

        TestContext.WriteLine(
            $"Diagonal reversal: X at tick {reversalTickX}, Y at tick {reversalTickY}");

        world.Context.DestroyAllEntities();
    }

    /// <summary>
    /// Asteroid (radius 20 m) 5000 m past +halfWidth, moving outward at
    /// 0.5·c': one wall step must push it inward with an effective
    /// |Δv|/dt ≤ baseline · 1.20, like a ship.
    /// </summary>
    [Test]
    public void SoftWall_MovingAsteroid_HighBeta_BehavesLikeShip()
    {
        var config = WorldContentTestData.LoadLocation("mvp0.json");
        float deltaTimeSeconds = 1f / 30f;
        float cp = config.CPrime_mps;

        var world = new GameWorld(config, deltaTimeSeconds);

        float halfWidth  = config.WorldWidth_m / 2f;
        var startPos = new Vector2(halfWidth + 5000f, 0f);
        // 0.5 · c' is 2500 m/s outward, from 5000 m past the +X edge.
        var startVel = new Vector2(0.5f * cp, 0f);

        // The asteroid gets its velocity directly from AsteroidFactory. Its mass is read back from
        // the Mass component below to set a matching momentum.
        var asteroid = AsteroidFactory.CreateAsteroid(
            world.Context,
            startPos,
            startVel,
            radius_m: 20f,
            density_kgm3: 2500f,
            asteroidType: 0);

        var momentum = RelativisticMath.VelocityToMomentum(
            startVel, asteroid.mass.Mass_kg, cp);
        asteroid.ReplaceMomentum(momentum, 0f);

        var system = new SoftWallReturnSystem(
            world.Context,
            config.WorldWidth_m,
            config.WorldHeight_m,
            config.SoftWall!,
            deltaTimeSeconds,
            cp);

        var velocityBefore = asteroid.velocity.Linear;
        system.Execute();

        float deltaVx = asteroid.velocity.Linear.X - velocityBefore.X;
        float effectiveAccelX = System.MathF.Abs(deltaVx) / deltaTimeSeconds;
        float baseline = config.SoftWall.MaxReturnAccel_mps2;
        // Upper bound of 240 m/s², which is about 8 m/s of Δv_x per tick. The sign check follows
        // separately.
        float maxAllowed = baseline * 1.20f;

        Assert.That(effectiveAccelX, Is.LessThanOrEqualTo(maxAllowed),
            $"Asteroid soft-wall envelope: effective dv/dt должен быть ≤ baseline · 1.20 ({maxAllowed} m/s²), " +
            $"actual = {effectiveAccelX} m/s². Asteroid должен подчиняться тому же γ³-scaled cap, что и ship.");
        Assert.That(deltaVx, Is.LessThan(0f),
            $"Anti-launch: asteroid за +halfWidth должен получить inward accel (Δv.X < 0). " +
            $"actual Δv.X = {deltaVx} m/s.");

        world.Context.DestroyAllEntities();
    }

    /// <summary>
    /// NaN velocity staged on a low-speed ship before a wall step: post-step
    /// velocity must be finite on both axes (the NaN is absorbed by
    /// <c>RelativisticMath.MomentumToVelocity</c>).
    /// </summary>
    [Test]
    public void SoftWall_NanVelocity_DocumentsCurrentBehavior()
    {
        var config = WorldContentTestData.LoadLocation("mvp0.json");
        float deltaTimeSeconds = 1f / 30f;
        float cp = config.CPrime_mps;

        var world = new GameWorld(config, deltaTimeSeconds);

        float halfWidth  = config.WorldWidth_m / 2f;
        // Starts 500 m inside the +X edge, at 9500 m, moving outward at 50 m/s.
        var startPos = new Vector2(halfWidth - 500f, 0f);
        var startVel = new Vector2(50f, 0f);

        var shipConfig = SharedPhysics.ToShipConfig();
        var ship = EntityFactory.CreateShip(
            world.Context, shipConfig, startPos, 0f, networkId: 2003);
        ship.ReplaceVelocity(startVel, 0f);
        var momentum = RelativisticMath.VelocityToMomentum(
            startVel, ship.mass.Mass_kg, cp);
        ship.ReplaceMomentum(momentum, 0f);
        ship.flightAssist.Enabled = false;

        // Stage a NaN velocity BEFORE Execute(); post-step velocity
        // must still be finite.
        ship.ReplaceVelocity(new Vector2(float.NaN, 0f), 0f);

        var system = new SoftWallReturnSystem(
            world.Context,
            config.WorldWidth_m,
            config.WorldHeight_m,
            config.SoftWall!,
            deltaTimeSeconds,
            cp);

        // One wall step. Only finiteness is asserted afterwards; no particular value is required.
        system.Execute();

        Vector2 velAfter = ship.velocity.Linear;
        Assert.That(float.IsFinite(velAfter.X), Is.True,
            $"DEFER U2-gj3s current behavior: NaN velocity.X absorbed дефакто-стражем в " +
            $"RelativisticMath.MomentumToVelocity (Newton clamp). Post-tick velocity.X должно быть finite. " +
            $"Если упало — defacto guard сломан, нужен явный guard в SoftWallReturnSystem. " +
            $"actual velocity.X = {velAfter.X}");
        Assert.That(float.IsFinite(velAfter.Y), Is.True,
            $"DEFER U2-gj3s current behavior: velocity.Y должно остаться finite. " +
            $"actual velocity.Y = {velAfter.Y}");

        world.Context.DestroyAllEntities();
    }

    /// <summary>
    /// Ship at β=0.99 5000 m past +halfWidth: one wall step must keep the
    /// velocity finite, its magnitude ≤ 0.991·c', and push velocity.X inward.
    /// </summary>
    [Test]
    public void Mvp0Sandbox_SoftWall_ExtremeBeta_NoNumericInstability()
    {
        var config = WorldContentTestData.LoadLocation("mvp0.json");
        float deltaTimeSeconds = 1f / 30f;
        float cp = config.CPrime_mps;

        var world = new GameWorld(config, deltaTimeSeconds);

        float halfWidth = config.WorldWidth_m / 2f;
        var startPos = new Vector2(halfWidth + 5000f, 0f);
        // 0.99 · c' is 4950 m/s outward, from 5000 m past the +X edge.
        var startVel = new Vector2(0.99f * cp, 0f);

        var shipConfig = SharedPhysics.ToShipConfig();
        var ship = EntityFactory.CreateShip(
            world.Context, shipConfig, startPos, 0f, networkId: 2004);
        ship.ReplaceVelocity(startVel, 0f);
        var momentum = RelativisticMath.VelocityToMomentum(
            startVel, ship.mass.Mass_kg, cp);
        ship.ReplaceMomentum(momentum, 0f);
        ship.flightAssist.Enabled = false;

        var velBefore = ship.velocity.Linear;

        var system = new SoftWallReturnSystem(
            world.Context,
            config.WorldWidth_m,
            config.WorldHeight_m,
            config.SoftWall!,
            deltaTimeSeconds,
            cp);

        system.Execute();

        var velAfter = ship.velocity.Linear;

        Assert.That(float.IsFinite(velAfter.X), Is.True,
            $"β=0.99 numeric stability: velocity.X должна быть finite, актуально = {velAfter.X}");
        Assert.That(float.IsFinite(velAfter.Y), Is.True,
            $"β=0.99 numeric stability: velocity.Y должна быть finite, актуально = {velAfter.Y}");
        // The speed after the step may be at most 0.991 · c' = 4955 m/s, only 5 m/s above the
        // starting speed. Together with the sign check, the step must slow the ship without
        // pushing it towards c'.
        Assert.That(velAfter.Magnitude, Is.LessThanOrEqualTo(0.991f * cp),
            $"β=0.99 cap: |velocity| должна быть ≤ 0.99c' + tolerance ({0.991f * cp} m/s), " +
            $"актуально = {velAfter.Magnitude} m/s.");
        Assert.That(velAfter.X - velBefore.X, Is.LessThan(0f),
            $"β=0.99 return path: Δvelocity.X должна быть < 0 (accel внутрь). " +
            $"Before = {velBefore.X}, After = {velAfter.X}.");

        world.Context.DestroyAllEntities();
    }

    /// <summary>
    /// Ship inside the activation band (halfWidth − 500) moving inward:
    /// the wall must change neither velocity nor momentum. The same ship
    /// moving outward must be braked.
    /// </summary>
    [Test]
    public void Mvp0Sandbox_SoftWall_SilentOnInwardMotion()
    {
        var config = WorldContentTestData.LoadLocation("mvp0.json");
        float deltaTimeSeconds = 1f / 30f;

        var world = new GameWorld(config, deltaTimeSeconds);

        float halfWidth = config.WorldWidth_m / 2f;
        // Starts 500 m inside the +X edge, at 9500 m, moving inward at 50 m/s.
        var startPos = new Vector2(halfWidth - 500f, 0f);
        var startVel = new Vector2(-50f, 0f);

        var shipConfig = SharedPhysics.ToShipConfig();
        var ship = EntityFactory.CreateShip(
            world.Context, shipConfig, startPos, 0f, networkId: 7745);
        ship.ReplaceVelocity(startVel, 0f);
        var momentum = RelativisticMath.VelocityToMomentum(
            startVel, ship.mass.Mass_kg, config.CPrime_mps);
        ship.ReplaceMomentum(momentum, 0f);
        ship.flightAssist.Enabled = false;

        var system = new SoftWallReturnSystem(
            world.Context,
            config.WorldWidth_m,
            config.WorldHeight_m,
            config.SoftWall!,
            deltaTimeSeconds,
            config.CPrime_mps);

        var velBefore = ship.velocity.Linear;
        var momentumBefore = ship.momentum.Linear;
        system.Execute();
        var velAfter = ship.velocity.Linear;
        var momentumAfter = ship.momentum.Linear;

        Assert.That(velAfter.X, Is.EqualTo(velBefore.X).Within(Epsilon),
            $"Стена не должна менять velocity при inward motion. " +
            $"Before={velBefore.X}, After={velAfter.X}, Δ={velAfter.X - velBefore.X}");
        // The momentum tolerance is 1 unit in the component's own units, not 0.001, because
        // momentum scales with the ship's mass.
        Assert.That(momentumAfter.X, Is.EqualTo(momentumBefore.X).Within(1f),
            $"Стена не должна менять momentum при inward motion. " +
            $"Before={momentumBefore.X}, After={momentumAfter.X}, Δ={momentumAfter.X - momentumBefore.X}");

        // The same system instance is reused with the motion flipped to 50 m/s outward. Velocity
        // and Momentum are both reset, so the second step starts consistent.
        var outwardVel = new Vector2(50f, 0f);
        ship.ReplaceVelocity(outwardVel, 0f);
        var outwardMomentum = RelativisticMath.VelocityToMomentum(
            outwardVel, ship.mass.Mass_kg, config.CPrime_mps);
        ship.ReplaceMomentum(outwardMomentum, 0f);

        var outBefore = ship.velocity.Linear;
        system.Execute();
        var outAfter = ship.velocity.Linear;

        // The outward step must lower velocity.X by more than 0.01 m/s, so a wall that stays
        // silent in both directions fails here.
        Assert.That(outAfter.X, Is.LessThan(outBefore.X - 0.01f),
            $"При outward velocity стена должна тормозить (Δv < 0). " +
            $"Before={outBefore.X}, After={outAfter.X}.");

        world.Context.DestroyAllEntities();
    }

    /// <summary>
    /// Ship 5000 m past +halfHeight with velocity (0.9·c', 1): the wall acts
    /// on Y, perpendicular to the near-c motion. |Δv_y| must stay below
    /// 10 m/s per tick, and the effective Δv_y/dt must lie in
    /// [baseline × 0.50, baseline × 1.20].
    /// </summary>
    [Test]
    public void SoftWall_PerpendicularVelocity_HighBeta_PerpCapAppliesGamma()
    {
        var config = WorldContentTestData.LoadLocation("mvp0.json");
        float deltaTimeSeconds = 1f / 30f;
        float cp = config.CPrime_mps;

        var world = new GameWorld(config, deltaTimeSeconds);

        float halfHeight = config.WorldHeight_m / 2f;
        // Start past +halfHeight; β=0.9 along X, velocity.Y = 1.0 outward.
        var startPos = new Vector2(0f, halfHeight + 5000f);
        // The wall acts on Y: 4500 m/s along X runs parallel to the +Y edge, and only 1 m/s is
        // outward.
        var startVel = new Vector2(0.9f * cp, 1.0f);

        var shipConfig = SharedPhysics.ToShipConfig();
        var ship = EntityFactory.CreateShip(
            world.Context, shipConfig, startPos, 0f, networkId: 3001);
        ship.ReplaceVelocity(startVel, 0f);
        var momentum = RelativisticMath.VelocityToMomentum(
            startVel, ship.mass.Mass_kg, cp);
        ship.ReplaceMomentum(momentum, 0f);
        ship.flightAssist.Enabled = false;

        var system = new SoftWallReturnSystem(
            world.Context,
            config.WorldWidth_m,
            config.WorldHeight_m,
            config.SoftWall!,
            deltaTimeSeconds,
            cp);

        var velocityBefore = ship.velocity.Linear;
        system.Execute();

        float deltaVy = ship.velocity.Linear.Y - velocityBefore.Y;
        float effectiveAccelY = System.MathF.Abs(deltaVy) / deltaTimeSeconds;
        float baseline = config.SoftWall.MaxReturnAccel_mps2;
        float maxAllowed = baseline * 1.20f;
        float minAllowed = baseline * 0.50f;

        TestContext.WriteLine(
            $"SoftWall_PerpendicularVelocity_HighBeta: Δv_y = {deltaVy:F4} m/s, " +
            $"effective accel_y = {effectiveAccelY:F2} m/s², baseline = {baseline}");

        // Worked numbers: baseline · dt ≈ 6.67 m/s. The band below, [100, 240] m/s², corresponds
        // to Δv_y between about 3.33 and 8 m/s per tick. This separate ceiling of 10 m/s applies
        // directly to the per-tick change.
        Assert.That(System.MathF.Abs(deltaVy), Is.LessThan(10.0f),
            $"Anti-regression (P2 cross-model finding): |Δv_y| должен быть < 10 m/s. " +
            $"Pre-fix: ≈ 34 m/s (perp cap отсутствовал → effective ≈ baseline·γ²). " +
            $"Post-fix: ≈ 6.7 m/s/tick (matches baseline·dt). actual = {System.MathF.Abs(deltaVy):F4} m/s.");
        Assert.That(effectiveAccelY, Is.LessThanOrEqualTo(maxAllowed),
            $"Perpendicular cap (baseline·γ): effective Δv_y/dt должен быть ≤ baseline·1.20 " +
            $"({maxAllowed} m/s²), actual = {effectiveAccelY:F2} m/s².");
        Assert.That(effectiveAccelY, Is.GreaterThanOrEqualTo(minAllowed),
            $"Critical: effective Δv_y/dt должен быть ≥ baseline·0.50 ({minAllowed} m/s²). " +
            $"Стена не работает на perp component — actual = {effectiveAccelY:F2} m/s².");

        world.Context.DestroyAllEntities();
    }

    /// <summary>
    /// Ship 5000 m past +halfWidth moving outward along X at 0.9·c'
    /// (collinear with the wall force): the effective Δv_x/dt must lie in
    /// [baseline × 0.80, baseline × 1.20] and point inward.
    /// </summary>
    [Test]
    public void SoftWall_CollinearVelocity_HighBeta_ParCapAppliesGammaCubed()
    {
        var config = WorldContentTestData.LoadLocation("mvp0.json");
        float deltaTimeSeconds = 1f / 30f;
        float cp = config.CPrime_mps;

        var world = new GameWorld(config, deltaTimeSeconds);

        float halfWidth = config.WorldWidth_m / 2f;
        // Start 5000 m past +halfWidth, pure x velocity.
        var startPos = new Vector2(halfWidth + 5000f, 0f);
        // Motion is entirely along X, the same direction as the +X wall's push, at 4500 m/s.
        var startVel = new Vector2(0.9f * cp, 0f);

        var shipConfig = SharedPhysics.ToShipConfig();
        var ship = EntityFactory.CreateShip(
            world.Context, shipConfig, startPos, 0f, networkId: 3002);
        ship.ReplaceVelocity(startVel, 0f);
        var momentum = RelativisticMath.VelocityToMomentum(
            startVel, ship.mass.Mass_kg, cp);
        ship.ReplaceMomentum(momentum, 0f);
        ship.flightAssist.Enabled = false;

        var system = new SoftWallReturnSystem(
            world.Context,
            config.WorldWidth_m,
            config.WorldHeight_m,
            config.SoftWall!,
            deltaTimeSeconds,
            cp);

        var velocityBefore = ship.velocity.Linear;
        system.Execute();

        float deltaVx = ship.velocity.Linear.X - velocityBefore.X;
        float effectiveAccelX = System.MathF.Abs(deltaVx) / deltaTimeSeconds;
        float baseline = config.SoftWall.MaxReturnAccel_mps2;
        float maxAllowed = baseline * 1.20f;
        // A tighter lower bound than the general β sweep: the band is [160, 240] m/s², or Δv_x of
        // about 5.33 to 8 m/s per tick.
        float minAllowed = baseline * 0.80f;

        TestContext.WriteLine(
            $"SoftWall_CollinearVelocity_HighBeta: Δv_x = {deltaVx:F4} m/s, " +
            $"effective accel_x = {effectiveAccelX:F2} m/s², baseline = {baseline}");

        Assert.That(effectiveAccelX, Is.LessThanOrEqualTo(maxAllowed),
            $"Collinear par cap: effective dv/dt должен быть ≤ baseline·1.20 ({maxAllowed} m/s²), " +
            $"actual = {effectiveAccelX:F2} m/s².");
        Assert.That(effectiveAccelX, Is.GreaterThanOrEqualTo(minAllowed),
            $"Collinear par cap: effective dv/dt должен быть ≥ baseline·0.80 ({minAllowed} m/s²) " +
            $"(сохранение iter 1-3 behavior на коллинеарной силе), actual = {effectiveAccelX:F2} m/s².");
        Assert.That(deltaVx, Is.LessThan(0f),
            $"Anti-launch: ship за +halfWidth → inward accel (Δv.X < 0). actual = {deltaVx:F4}.");

        world.Context.DestroyAllEntities();
    }

    /// <summary>
    /// Ship 5000 m past both +halfWidth and +halfHeight, moving diagonally
    /// outward at 0.9·c': each axis' effective |Δv|/dt must lie in
    /// [baseline × 0.40, baseline × 1.20], the total must stay
    /// ≤ baseline · γ³ · 1.20, and both components must point inward.
    /// </summary>
    [Test]
    public void SoftWall_DiagonalForce45Deg_HighBeta_BothComponentsCapped()
    {
        var config = WorldContentTestData.LoadLocation("mvp0.json");
        float deltaTimeSeconds = 1f / 30f;
        float cp = config.CPrime_mps;

        var world = new GameWorld(config, deltaTimeSeconds);

        float halfWidth = config.WorldWidth_m / 2f;
        float halfHeight = config.WorldHeight_m / 2f;
        // At (15 000, 15 000) the ship is 5000 m past both edges, so both axes are fully inside
        // the wall zone.
        var startPos = new Vector2(halfWidth + 5000f, halfHeight + 5000f);
        // About 3182 m/s per axis at c' 5000, so the total speed is 0.9 · c'.
        float axisVel = 0.9f * cp / System.MathF.Sqrt(2.0f);
        var startVel = new Vector2(axisVel, axisVel);

        var shipConfig = SharedPhysics.ToShipConfig();
        var ship = EntityFactory.CreateShip(
            world.Context, shipConfig, startPos, 0f, networkId: 3003);
        ship.ReplaceVelocity(startVel, 0f);
        var momentum = RelativisticMath.VelocityToMomentum(
            startVel, ship.mass.Mass_kg, cp);
        ship.ReplaceMomentum(momentum, 0f);
        ship.flightAssist.Enabled = false;

        var system = new SoftWallReturnSystem(
            world.Context,
            config.WorldWidth_m,
            config.WorldHeight_m,
            config.SoftWall!,
            deltaTimeSeconds,
            cp);

        var velocityBefore = ship.velocity.Linear;
        system.Execute();
        var velocityAfter = ship.velocity.Linear;

        float deltaVx = velocityAfter.X - velocityBefore.X;
        float deltaVy = velocityAfter.Y - velocityBefore.Y;
        float effectiveAccelX = System.MathF.Abs(deltaVx) / deltaTimeSeconds;
        float effectiveAccelY = System.MathF.Abs(deltaVy) / deltaTimeSeconds;
        float totalEffectiveAccel = new Vector2(deltaVx, deltaVy).Magnitude / deltaTimeSeconds;
        float baseline = config.SoftWall.MaxReturnAccel_mps2;

        // β is recomputed from the velocity. With γ ≈ 2.294 and γ³ ≈ 12.07, the total ceiling is
        // about 200 · 12.07 · 1.2 ≈ 2897 m/s².
        float beta = startVel.Magnitude / cp;
        float gamma = 1f / System.MathF.Sqrt(1f - beta * beta);
        float gammaCubed = gamma * gamma * gamma;
        float perAxisMax = baseline * 1.20f;
        // Per-axis band is [80, 240] m/s². Keeping both axes under 240 already limits the total to
        // about √2 · 240 ≈ 339 m/s².
        float perAxisMin = baseline * 0.40f;
        float totalMax = baseline * gammaCubed * 1.20f;

        TestContext.WriteLine(
            $"SoftWall_DiagonalForce45Deg_HighBeta: Δv_x = {deltaVx:F4}, Δv_y = {deltaVy:F4}, " +
            $"accel_x = {effectiveAccelX:F2}, accel_y = {effectiveAccelY:F2}, " +
            $"total accel = {totalEffectiveAccel:F2}, γ³·baseline = {baseline * gammaCubed:F2}");

        Assert.That(effectiveAccelX, Is.InRange(perAxisMin, perAxisMax),
            $"45° diagonal: per-axis |Δv_x|/dt должен быть в [{perAxisMin}, {perAxisMax}] m/s², " +
            $"actual = {effectiveAccelX:F2} m/s².");
        Assert.That(effectiveAccelY, Is.InRange(perAxisMin, perAxisMax),
            $"45° diagonal: per-axis |Δv_y|/dt должен быть в [{perAxisMin}, {perAxisMax}] m/s², " +
            $"actual = {effectiveAccelY:F2} m/s².");
        Assert.That(totalEffectiveAccel, Is.LessThanOrEqualTo(totalMax),
            $"45° diagonal upper envelope: total |Δv|/dt должен быть ≤ baseline·γ³·1.20 " +
            $"({totalMax:F2} m/s²), actual = {totalEffectiveAccel:F2} m/s².");
        Assert.That(deltaVx, Is.LessThan(0f),
            "Anti-launch: Δv_x должен быть inward (< 0).");
        Assert.That(deltaVy, Is.LessThan(0f),
            "Anti-launch: Δv_y должен быть inward (< 0).");

        world.Context.DestroyAllEntities();
    }

    /// <summary>
    /// Low-β counterpart of the perpendicular test: velocity (50, 1) past
    /// +halfHeight; the effective Δv_y/dt must stay ≤ baseline · 1.10 and
    /// point inward.
    /// </summary>
    [Test]
    public void SoftWall_PerpendicularVelocity_LowBeta_PerpCapDegradesToBaseline()
    {
        var config = WorldContentTestData.LoadLocation("mvp0.json");
        float deltaTimeSeconds = 1f / 30f;
        float cp = config.CPrime_mps;

        var world = new GameWorld(config, deltaTimeSeconds);

        float halfHeight = config.WorldHeight_m / 2f;
        var startPos = new Vector2(0f, halfHeight + 5000f);
        // Slow counterpart of the perpendicular case: 50 m/s along X and 1 m/s outward past +Y,
        // both far below c'.
        var startVel = new Vector2(50f, 1.0f);

        var shipConfig = SharedPhysics.ToShipConfig();
        var ship = EntityFactory.CreateShip(
            world.Context, shipConfig, startPos, 0f, networkId: 3004);
        ship.ReplaceVelocity(startVel, 0f);
        var momentum = RelativisticMath.VelocityToMomentum(
            startVel, ship.mass.Mass_kg, cp);
        ship.ReplaceMomentum(momentum, 0f);
        ship.flightAssist.Enabled = false;

        var system = new SoftWallReturnSystem(
            world.Context,
            config.WorldWidth_m,
            config.WorldHeight_m,
            config.SoftWall!,
            deltaTimeSeconds,
            cp);

        var velocityBefore = ship.velocity.Linear;
        system.Execute();

        float deltaVy = ship.velocity.Linear.Y - velocityBefore.Y;
        float effectiveAccelY = System.MathF.Abs(deltaVy) / deltaTimeSeconds;
        float baseline = config.SoftWall.MaxReturnAccel_mps2;
        // Upper bound of 220 m/s², which is about 7.33 m/s of Δv_y per tick. The sign check
        // follows separately.
        float maxAllowed = baseline * 1.10f;

        TestContext.WriteLine(
            $"SoftWall_PerpendicularVelocity_LowBeta: Δv_y = {deltaVy:F4} m/s, " +
            $"effective accel_y = {effectiveAccelY:F2} m/s²");

        Assert.That(effectiveAccelY, Is.LessThanOrEqualTo(maxAllowed),
            $"Low-β perp cap: effective Δv_y/dt должен degenerate к baseline ({baseline} m/s²) " +
            $"± 10%, actual = {effectiveAccelY:F2} m/s². " +
            $"Если fail — γ-projection сломал low-β behavior.");
        Assert.That(deltaVy, Is.LessThan(0f),
            $"Anti-launch: ship за +halfHeight → inward accel (Δv_y < 0). actual = {deltaVy:F4}.");

        world.Context.DestroyAllEntities();
    }

    /// <summary>
    /// Scenario: scenario past both walls by 500 m with velocity (−50, +50):
    /// X moves inward, Y moves outward. The wall must brake Y
    /// (|Δv_y| &gt; 0.5 m/s) and must not speed up the inward X motion.
    /// </summary>
    [Test]
    public void SoftWall_MixedAxisInwardOutward_VelocityFrameSane()
    {
        var config = WorldContentTestData.LoadLocation("mvp0.json");
        float deltaTimeSeconds = 1f / 30f;

        var world = new GameWorld(config, deltaTimeSeconds);

        float halfWidth = config.WorldWidth_m / 2f;
        float halfHeight = config.WorldHeight_m / 2f;

        // pos 500 m past +halfWidth and +halfHeight.
        // vel.X = −50 (inward), vel.Y = +50 (outward).
        var startPos = new Vector2(halfWidth + 500f, halfHeight + 500f);
        // Only Y is outward here, so only the Y axis should see a braking push.
        var startVel = new Vector2(-50f, 50f);

        var shipConfig = SharedPhysics.ToShipConfig();
        var ship = EntityFactory.CreateShip(
            world.Context, shipConfig, startPos, 0f, networkId: 5001);
        ship.ReplaceVelocity(startVel, 0f);
        var momentum = RelativisticMath.VelocityToMomentum(
            startVel, ship.mass.Mass_kg, config.CPrime_mps);
        ship.ReplaceMomentum(momentum, 0f);
        ship.flightAssist.Enabled = false;

        var system = new SoftWallReturnSystem(
            world.Context,
            config.WorldWidth_m,
            config.WorldHeight_m,
            config.SoftWall!,
            deltaTimeSeconds,
            config.CPrime_mps);

        var velBefore = ship.velocity.Linear;
        system.Execute();
        var velAfter = ship.velocity.Linear;

        float deltaVx = velAfter.X - velBefore.X;
        float deltaVy = velAfter.Y - velBefore.Y;
        float effectiveAccelY = System.MathF.Abs(deltaVy) / deltaTimeSeconds;

        TestContext.WriteLine(
            $"SoftWall_MixedAxisInwardOutward: Δv_x = {deltaVx:F4}, Δv_y = {deltaVy:F4}, " +
            $"effective accel_y = {effectiveAccelY:F2} m/s² (vel_before={velBefore}, vel_after={velAfter})");

        // More than 0.5 m/s in one tick means an effective Y acceleration above 15 m/s².
        Assert.That(System.MathF.Abs(deltaVy), Is.GreaterThan(0.5f),
            $"Wall должна тормозить outward Y (не silent). |Δv_y| = {System.MathF.Abs(deltaVy):F4} m/s.");
        // X is already −50 m/s. It may not become more negative by more than 0.01 m/s, so the wall
        // must not push an axis that is already heading inward.
        Assert.That(velAfter.X, Is.GreaterThanOrEqualTo(velBefore.X - 0.01f),
            $"Pump-class regression (U2-7q44 class): wall НЕ должна разгонять inward X. " +
            $"vel_before.X = {velBefore.X}, vel_after.X = {velAfter.X}, Δ = {deltaVx:F4}.");

        world.Context.DestroyAllEntities();
    }

    /// <summary>
    /// Velocity with NaN on X only (Y = 50) past both walls: after a wall
    /// step both velocity components must be finite.
    /// </summary>
    [Test]
    public void SoftWall_PartialNanVelocity_FallsBackToUniformCap()
    {
        var config = WorldContentTestData.LoadLocation("mvp0.json");
        float deltaTimeSeconds = 1f / 30f;

        var world = new GameWorld(config, deltaTimeSeconds);

        float halfWidth = config.WorldWidth_m / 2f;
        float halfHeight = config.WorldHeight_m / 2f;
        // Past both edges by 500 m, with momentum set from the finite (50, 50) velocity before the
        // NaN is put into Velocity.
        var startPos = new Vector2(halfWidth + 500f, halfHeight + 500f);
        var startVel = new Vector2(50f, 50f);

        var shipConfig = SharedPhysics.ToShipConfig();
        var ship = EntityFactory.CreateShip(
            world.Context, shipConfig, startPos, 0f, networkId: 5002);
        ship.ReplaceVelocity(startVel, 0f);
        var momentum = RelativisticMath.VelocityToMomentum(
            startVel, ship.mass.Mass_kg, config.CPrime_mps);
        ship.ReplaceMomentum(momentum, 0f);
        ship.flightAssist.Enabled = false;

        // Only the X component becomes NaN. Y keeps its finite 50 m/s, so the step sees one valid
        // axis and one invalid one.
        ship.ReplaceVelocity(new Vector2(float.NaN, 50f), 0f);

        var system = new SoftWallReturnSystem(
            world.Context,
            config.WorldWidth_m,
            config.WorldHeight_m,
            config.SoftWall!,
            deltaTimeSeconds,
            config.CPrime_mps);

        system.Execute();

        Vector2 velAfter = ship.velocity.Linear;

        TestContext.WriteLine(
            $"SoftWall_PartialNanVelocity: vel_after = ({velAfter.X}, {velAfter.Y})");

        Assert.That(float.IsFinite(velAfter.X), Is.True,
            $"NaN guard fallback: velocity.X должна быть finite после Execute() (no NaN propagation). " +
            $"actual = {velAfter.X}.");
        Assert.That(float.IsFinite(velAfter.Y), Is.True,
            $"velocity.Y должна остаться finite. actual = {velAfter.Y}.");

        world.Context.DestroyAllEntities();
    }

    /// <summary>
    /// Ship 500 m past +halfWidth moving outward at a tiny speed
    /// (<see cref="Epsilon"/> m/s): the wall step must stay finite and
    /// apply an effective |Δv|/dt within baseline ± 10%.
    /// </summary>
    [Test]
    public void SoftWall_SpeedExactlyAtEpsilon_NoDiscontinuity()
    {
        var config = WorldContentTestData.LoadLocation("mvp0.json");
        float deltaTimeSeconds = 1f / 30f;
        float cp = config.CPrime_mps;

        var world = new GameWorld(config, deltaTimeSeconds);

        float halfWidth = config.WorldWidth_m / 2f;
        var startPos = new Vector2(halfWidth + 500f, 0f);
        // The ship is barely moving outward, at 0.001 m/s, from 500 m past the +X edge.
        var startVel = new Vector2(Epsilon, 0f);

        var shipConfig = SharedPhysics.ToShipConfig();
        var ship = EntityFactory.CreateShip(
            world.Context, shipConfig, startPos, 0f, networkId: 5003);
        ship.ReplaceVelocity(startVel, 0f);
        var momentum = RelativisticMath.VelocityToMomentum(
            startVel, ship.mass.Mass_kg, cp);
        ship.ReplaceMomentum(momentum, 0f);
        ship.flightAssist.Enabled = false;

        var system = new SoftWallReturnSystem(
            world.Context,
            config.WorldWidth_m,
            config.WorldHeight_m,
            config.SoftWall!,
            deltaTimeSeconds,
            cp);

        system.Execute();

        Vector2 velAfter = ship.velocity.Linear;

        // Δv is measured against startVel because nothing changes the ship between ReplaceVelocity
        // and Execute.
        float deltaVx = velAfter.X - startVel.X;
        float effectiveAccelX = System.MathF.Abs(deltaVx) / deltaTimeSeconds;
        float baseline = config.SoftWall.MaxReturnAccel_mps2;

        TestContext.WriteLine(
            $"SoftWall_SpeedExactlyAtEpsilon: vel_after = ({velAfter.X}, {velAfter.Y}), " +
            $"effective accel_x = {effectiveAccelX:F2} m/s² (baseline = {baseline})");

        // No NaN — the boundary must be handled deterministically.
        Assert.That(float.IsFinite(velAfter.X), Is.True,
            $"Boundary semantic: velocity.X должна быть finite на speed=EPSILON_SPEED. " +
            $"actual = {velAfter.X}.");
        Assert.That(float.IsNaN(velAfter.X), Is.False,
            $"Boundary semantic: velocity.X не должна быть NaN. " +
            $"actual = {velAfter.X}.");

        // Stays soft (cap ≤ baseline + 10%).
        Assert.That(effectiveAccelX, Is.LessThanOrEqualTo(baseline * 1.10f),
            $"Boundary semantic: effective dv/dt ≤ baseline·1.10 ({baseline * 1.10f} m/s²), " +
            $"actual = {effectiveAccelX:F2}.");
        // Must still act at full strength on this tiny speed.
        float minAllowed = baseline * 0.90f;
        // Together with the ceiling above, the band is [180, 220] m/s², or Δv_x of about 6 to 7.33
        // m/s per tick, even though the starting speed is almost zero.
        Assert.That(effectiveAccelX, Is.GreaterThanOrEqualTo(minAllowed),
            $"Boundary semantic: effective dv/dt ≥ baseline·0.90 ({minAllowed} m/s²), " +
            $"actual = {effectiveAccelX:F2}.");

        world.Context.DestroyAllEntities();
    }

    /// <summary>
    /// Ship at rest 5000 m past +halfWidth: one wall step must give
    /// |Δv_x| ≤ baseline·dt·1.10, pointing inward, with no Y motion.
    /// </summary>
    [Test]
    public void SoftWall_DeepPenetration_ZeroVelocity_UniformCap()
    {
        var config = WorldContentTestData.LoadLocation("mvp0.json");
        float deltaTimeSeconds = 1f / 30f;

        var world = new GameWorld(config, deltaTimeSeconds);

        float halfWidth = config.WorldWidth_m / 2f;
        var startPos = new Vector2(halfWidth + 5000f, 0f);
        // Zero starting velocity, 5000 m past the +X edge.
        var startVel = Vector2.Zero;

        var shipConfig = SharedPhysics.ToShipConfig();
        var ship = EntityFactory.CreateShip(
            world.Context, shipConfig, startPos, 0f, networkId: 5004);
        ship.ReplaceVelocity(startVel, 0f);
        var momentum = RelativisticMath.VelocityToMomentum(
            startVel, ship.mass.Mass_kg, config.CPrime_mps);
        ship.ReplaceMomentum(momentum, 0f);
        ship.flightAssist.Enabled = false;

        var system = new SoftWallReturnSystem(
            world.Context,
            config.WorldWidth_m,
            config.WorldHeight_m,
            config.SoftWall!,
            deltaTimeSeconds,
            config.CPrime_mps);

        var velocityBefore = ship.velocity.Linear;

        system.Execute();

        float deltaVx = ship.velocity.Linear.X - velocityBefore.X;
        // 200 · (1/30) · 1.1 ≈ 7.33 m/s is the largest Δv_x allowed in a single step.
        float maxAllowedAbsDvx = config.SoftWall.MaxReturnAccel_mps2 * deltaTimeSeconds * 1.10f;

        TestContext.WriteLine(
            $"SoftWall_DeepPenetration_ZeroVelocity: Δv_x = {deltaVx:F4}, " +
            $"|Δv_x| max allowed = {maxAllowedAbsDvx:F4} m/s, vel_after = ({ship.velocity.Linear.X}, {ship.velocity.Linear.Y})");

        Assert.That(System.MathF.Abs(deltaVx), Is.LessThanOrEqualTo(maxAllowedAbsDvx),
            $"Uniform-cap: |Δv_x| должно быть ≤ baseline·dt·1.10 ({maxAllowedAbsDvx:F4} m/s), " +
            $"actual = {System.MathF.Abs(deltaVx):F4} m/s.");
        Assert.That(deltaVx, Is.LessThan(0f),
            $"Inward direction: Δv_x должно быть < 0 (ship за +halfWidth). actual = {deltaVx:F4}.");
        // The push must stay on the X axis: velocity.Y must remain within 0.01 m/s of zero.
        Assert.That(ship.velocity.Linear.Y, Is.EqualTo(0f).Within(0.01f),
            $"No spurious Y motion: velocity.Y должна остаться 0. actual = {ship.velocity.Linear.Y:F4}.");

        world.Context.DestroyAllEntities();
    }

    /// <summary>
    /// Asteroid 5000 m past +halfHeight with velocity (0.5·c', 1): the wall
    /// acts on Y, perpendicular to the fast motion. Effective |Δv_y|/dt must
    /// stay ≤ baseline · 1.10 and point inward.
    /// </summary>
    [Test]
    public void SoftWall_AsteroidTangential_HighBeta_PerpCap()
    {
        var config = WorldContentTestData.LoadLocation("mvp0.json");
        float deltaTimeSeconds = 1f / 30f;
        float cp = config.CPrime_mps;

        var world = new GameWorld(config, deltaTimeSeconds);

        float halfHeight = config.WorldHeight_m / 2f;
        // β=0.5 along X (tangential to the +Y wall), start past +halfHeight.
        var startPos = new Vector2(0f, halfHeight + 5000f);
        // 2500 m/s along X runs parallel to the +Y edge; only the 1 m/s Y component moves outward.
        var startVel = new Vector2(0.5f * cp, 1.0f);

        var asteroid = AsteroidFactory.CreateAsteroid(
            world.Context,
            startPos,
            startVel,
            radius_m: 20f,
            density_kgm3: 2500f,
            asteroidType: 0);

        var momentum = RelativisticMath.VelocityToMomentum(
            startVel, asteroid.mass.Mass_kg, cp);
        asteroid.ReplaceMomentum(momentum, 0f);

        var system = new SoftWallReturnSystem(
            world.Context,
            config.WorldWidth_m,
            config.WorldHeight_m,
            config.SoftWall!,
            deltaTimeSeconds,
            cp);

        var velocityBefore = asteroid.velocity.Linear;
        system.Execute();

        float deltaVy = asteroid.velocity.Linear.Y - velocityBefore.Y;
        float effectiveAccelY = System.MathF.Abs(deltaVy) / deltaTimeSeconds;
        float baseline = config.SoftWall.MaxReturnAccel_mps2;
        // Upper bound of 220 m/s² on Y, the same ceiling the slow-ship perpendicular test uses.
        float maxAllowed = baseline * 1.10f;

        TestContext.WriteLine(
            $"SoftWall_AsteroidTangential_HighBeta: Δv_y = {deltaVy:F4} m/s, " +
            $"effective accel_y = {effectiveAccelY:F2} m/s² (baseline = {baseline})");

        Assert.That(effectiveAccelY, Is.LessThanOrEqualTo(maxAllowed),
            $"Asteroid perp cap: |Δv_y|/dt должен быть ≤ baseline·1.10 ({maxAllowed} m/s²), " +
            $"actual = {effectiveAccelY:F2} m/s².");
        Assert.That(deltaVy, Is.LessThan(0f),
            $"Inward: Δv_y должно быть < 0 (asteroid за +halfHeight → accel внутрь). " +
            $"actual = {deltaVy:F4}.");

        world.Context.DestroyAllEntities();
    }

    /// <summary>
    /// Ship past +halfWidth (500 m) and +halfHeight (5000 m) at 0.9·c' with
    /// velocity (−v, +v): X moves inward, Y outward. The wall must not slow
    /// the inward X motion and must brake Y.
    /// </summary>
    [Test]
    public void SoftWall_MixedAxisInwardOutward_HighBeta_DoesNotResistInwardCorrection()
    {
        var config = WorldContentTestData.LoadLocation("mvp0.json");
        float deltaTimeSeconds = 1f / 30f;
        float cp = config.CPrime_mps;

        var world = new GameWorld(config, deltaTimeSeconds);

        float halfWidth = config.WorldWidth_m / 2f;
        float halfHeight = config.WorldHeight_m / 2f;
        // 500 m past the +X edge and 5000 m past the +Y edge, so the wall acts with a different
        // strength on each axis.
        var startPos = new Vector2(halfWidth + 500f, halfHeight + 5000f);
        float axisVel = 0.9f * cp / System.MathF.Sqrt(2.0f);
        // About −3182 m/s on X, which is inward, and +3182 m/s on Y, which is outward, for a total
        // speed of 0.9 · c'.
        var startVel = new Vector2(-axisVel, axisVel);

        var shipConfig = SharedPhysics.ToShipConfig();
        var ship = EntityFactory.CreateShip(
            world.Context, shipConfig, startPos, 0f, networkId: 6001);
        ship.ReplaceVelocity(startVel, 0f);
        var momentum = RelativisticMath.VelocityToMomentum(
            startVel, ship.mass.Mass_kg, cp);
        ship.ReplaceMomentum(momentum, 0f);
        ship.flightAssist.Enabled = false;

        var system = new SoftWallReturnSystem(
            world.Context,
            config.WorldWidth_m,
            config.WorldHeight_m,
            config.SoftWall!,
            deltaTimeSeconds,
            cp);

        var velBefore = ship.velocity.Linear;
        system.Execute();
        var velAfter = ship.velocity.Linear;

        TestContext.WriteLine(
            $"SoftWall_MixedAxisInwardOutward: " +
            $"velBefore = ({velBefore.X:F4}, {velBefore.Y:F4}), " +
            $"velAfter = ({velAfter.X:F4}, {velAfter.Y:F4}), " +
            $"Δv = ({velAfter.X - velBefore.X:F6}, {velAfter.Y - velBefore.Y:F6})");

        // X is negative here, so a rise towards zero would slow the return. velAfter.X may exceed
        // velBefore.X by at most 0.01 m/s.
        Assert.That(velAfter.X, Is.LessThanOrEqualTo(velBefore.X + 0.01f),
            $"Mixed-axis inward-only invariant: X axis движется inward (vel.X={velBefore.X} < 0, " +
            $"pos.X={startPos.X} > 0). Wall НЕ должна замедлять inward correction. " +
            $"velBefore.X = {velBefore.X:F4}, velAfter.X = {velAfter.X:F4} " +
            $"(Δ = {velAfter.X - velBefore.X:F6}, tolerance = 0.01 m/s).");
        // Y must strictly decrease in the step. There is no tolerance, unlike the X check above.
        Assert.That(velAfter.Y, Is.LessThan(velBefore.Y),
            $"Mixed-axis: Y axis движется outward (vel.Y={velBefore.Y} > 0, pos.Y={startPos.Y} > 0). " +
            $"Wall ДОЛЖНА тормозить Y. velBefore.Y = {velBefore.Y:F4}, velAfter.Y = {velAfter.Y:F4}.");

        world.Context.DestroyAllEntities();
    }

    /// <summary>
    /// Adds one station at the origin and one inactive Strizh at (300, 0)
    /// for the snapshot test.
    /// </summary>
    private static void AddSnapshotFixtures(GameContext context)
    {
        // The station sits at the origin with zero velocity. It gets Transform2D so the snapshot
        // can serialise its Transform, plus the StationConfig component the test matches on.
        var station = context.CreateEntity();
        station.AddTransform2D(Vector2.Zero, 0f);
        station.AddVelocity(Vector2.Zero, 0f);
        // The arguments follow AddStationConfig's parameter order. The test reads none of them
        // back, relying only on the component being present. The name dictionary is keyed by "ru".
        station.AddStationConfig(
            1,
            new System.Collections.Generic.Dictionary<string, string>
            {
                ["ru"] = "MVP-0 Station",
            },
            Vector2.Zero,
            0f,
            StationSpecialization.Trade,
            new System.Collections.Generic.List<string>(),
            0f,
            "mvp0_placeholder",
            0f,
            0f,
            0f,
            0f,
            false,
            0f,
            0f,
            0f,
            0f,
            false,
            0,
            ""
        );

        // The inactive ship is placed at (300, 0) with rotation π and given only InactiveShip.
        // This matches the components the snapshot test expects and the ones it requires to be
        // absent.
        var inactiveShip = context.CreateEntity();
        inactiveShip.AddTransform2D(new Vector2(300f, 0f), System.MathF.PI);
        inactiveShip.AddInactiveShip();
    }
}
