using System.Linq;
using NUnit.Framework;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Tests.Helpers;

namespace ALRALOR.Shared.Tests.ECS;

[TestFixture]
public class GameWorldSpawnTests
{
    [Test]
    public void CreatePlayerEntity_SpawnsShipsWithinSpawnZoneAndWithoutOverlaps()
    {
        // At 1/30 s, one tick is about 33.3 ms. No tick is stepped in this test, so the value only
        // satisfies the constructor.
        const float fixedDt = 1f / 30f;
        LocationConfig location = new LocationConfig
        {
            Name = "Spawn Test",
            CPrime_mps = 1000,
            WorldWidth_m = 10000,
            WorldHeight_m = 10000,
            BoundaryMode = BoundaryMode.Toroidal,
            SpawnZoneRadius_m = 500,
            SpawnInvincibility_s = 0,
            AsteroidField = null
        };

        GameWorld world = new GameWorld(location, fixedDt);
        // Player ids start at 1, and each call adds one ship that must avoid all ships already
        // placed.
        GameEntity[] players = Enumerable.Range(1, 12)
            .Select(i => world.CreatePlayerEntity((uint)i))
            .ToArray();
        // The required gap is two collision radii plus a 5 m margin. For example, a 20 m radius
        // gives 45 m between ship centres.
        float minDist = players[0].shipConfig!.Config.Geometry.CollisionRadius_m * 2 + 5;

        foreach (GameEntity ship in players)
        {
            float r = ship.transform2D!.Position.Magnitude;
            // Magnitude is measured from the origin, so this treats the spawn zone as centred on
            // the world origin. The 0.001 slack is for float rounding.
            Assert.That(r, Is.LessThanOrEqualTo(location.SpawnZoneRadius_m + 0.001f));
        }

        float halfW = location.WorldWidth_m / 2f;
        float halfH = location.WorldHeight_m / 2f;
        for (int i = 0; i < players.Length; i++)
        {
            // Starting j at i + 1 checks each unordered pair once, so 12 ships give 66 pairs.
            for (int j = i + 1; j < players.Length; j++)
            {
                Vector2 a = players[i].transform2D!.Position;
                Vector2 b = players[j].transform2D!.Position;
                // The world is toroidal, so two ships near opposite edges are close through the
                // wrap. Plain subtraction would overstate that distance, so the shortest wrapped
                // delta is used. With a 10000 m world, halfW and halfH are 5000.
                Vector2 d = ToroidalWrapSystem.GetToroidalDelta(a, b, halfW, halfH);
                float dist = d.Magnitude;
                // The 0.001 slack absorbs float rounding in the position maths.
                Assert.That(dist, Is.GreaterThanOrEqualTo(minDist - 0.001f));
            }
        }

        // This clears every entity the world created, so later tests start from an empty context.
        world.Context.DestroyAllEntities();
    }

    [Test]
    public void CreatePlayerEntity_AddsSpawnProtectionWhenConfigured()
    {
        const float fixedDt = 1f / 30f;
        LocationConfig location = new LocationConfig
        {
            Name = "Spawn Protection Test",
            CPrime_mps = 1000,
            WorldWidth_m = 10000,
            WorldHeight_m = 10000,
            BoundaryMode = BoundaryMode.Toroidal,
            SpawnZoneRadius_m = 500,
            SpawnInvincibility_s = 2.5f,
            AsteroidField = null
        };

        GameWorld world = new GameWorld(location, fixedDt);
        GameEntity ship = world.CreatePlayerEntity(1);

        Assert.That(ship.hasSpawnProtection, Is.True);
        // No tick has run yet, so the timer must still hold the full configured duration.
        Assert.That(ship.spawnProtection!.TimeLeft_s, Is.EqualTo(location.SpawnInvincibility_s).Within(0.0001f));

        world.Context.DestroyAllEntities();
    }

    /// <summary>
    /// Спавн кораблей НЕ НА станции-ориентире, а на хордовом кольце.
    /// Корабль песочницы не должен лететь к Авроре долгие секунды сквозь столкновения.
    /// Контент грузит <see cref="WorldContentTestData.LoadPerekrestok"/>.
    /// </summary>
    [Test]
    public void CreatePlayerEntity_SpawnsNearAuroraInPerekrestok()
    {
        LocationConfig location = WorldContentTestData.LoadPerekrestok();
        Vector2 aurora = PerekrestokStations.Aurora;

        GameWorld world = new GameWorld(location, 1f / 30f);
        GameEntity ship = world.CreatePlayerEntity(1);

        float distanceToAurora = (ship.transform2D!.Position - aurora).Magnitude;
        Assert.That(
            distanceToAurora,
            Is.GreaterThanOrEqualTo(1000f),
            "Корабль не должен спавниться НА станции — нижняя граница кольца 1000 м.");
        Assert.That(
            distanceToAurora,
            Is.LessThanOrEqualTo(1600f),
            "Корабль не должен улетать дальше spawn-радиуса (~1500 м + допуск).");

        world.Context.DestroyAllEntities();
    }

    /// <summary>
    /// Несколько игроков на хордовом кольце: каждый корабль около Авроры (кольцо ≥1000 м),
    /// слоты торцокольца и разведение по фазе (<c>SlotToPhase</c>, транспозиция i·k mod N)
    /// с минимальной дистанцией ≥ минимального зазора.
    /// На хордовом кольце корабли ЧЕСТНО СТАРТУЮТ РАЗДЕЛЬНО уже на старте (~317 м зазор при N=12),
    /// так что init-расталкивание не срабатывает вовсе — и не должно: столкновений на старте нет
    /// (MIN_GUARANTEED_SHIP_SPAWN_GAP_M = 100 м заведомо ниже мин. зазора соседей по хорде).
    /// </summary>
    [Test]
    public void CreatePlayerEntity_MultiplePlayersSpawnNearAuroraWithoutOverlap()
    {
        LocationConfig location = WorldContentTestData.LoadPerekrestok();
        Vector2 aurora = PerekrestokStations.Aurora;

        GameWorld world = new GameWorld(location, 1f / 30f);
        GameEntity[] players = Enumerable.Range(1, 5)
            .Select(i => world.CreatePlayerEntity((uint)i))
            .ToArray();
        float minDist = players[0].shipConfig!.Config.Geometry.CollisionRadius_m * 2 + 5;

        foreach (GameEntity ship in players)
        {
            float distanceToAurora = (ship.transform2D!.Position - aurora).Magnitude;
            Assert.That(
                distanceToAurora,
                Is.GreaterThanOrEqualTo(1000f),
                "Каждый корабль на кольце ≥1000 м — не НА станции.");
            Assert.That(
                distanceToAurora,
                Is.LessThanOrEqualTo(1600f),
                "Каждый корабль в пределах spawn-радиуса (~1500 м + допуск).");
        }

        // The pair checks below use plain Euclidean distance. They are only valid while this
        // location is non-toroidal, so this guard fails first instead of letting a wrapped world
        // pass or fail the overlap check misleadingly.
        Assert.That(
            location.IsToroidal,
            Is.False,
            "Перекрёсток (RadialSoft) не тороидален — overlap-проверка должна быть евклидовой.");
        for (int i = 0; i < players.Length; i++)
        {
            for (int j = i + 1; j < players.Length; j++)
            {
                Vector2 a = players[i].transform2D!.Position;
                Vector2 b = players[j].transform2D!.Position;
                float dist = (a - b).Magnitude;
                Assert.That(dist, Is.GreaterThanOrEqualTo(minDist - 0.001f));
            }
        }

        world.Context.DestroyAllEntities();
    }

    /// <summary>
    /// Регресс: песочница (<c>mvp0.json</c> — без станций и без FTUE-ориентира) спавнит корабль в центре мира.
    /// </summary>
    [Test]
    public void CreatePlayerEntity_Mvp0SandboxStillSpawnsAtCenter()
    {
        LocationConfig location = WorldContentTestData.LoadLocation("mvp0.json");
        GameWorld world = new GameWorld(location, 1f / 30f);

        GameEntity ship = world.CreatePlayerEntity(1);

        // A tight tolerance on both axes means this location allows no random offset from the
        // centre.
        Assert.That(ship.transform2D!.Position.X, Is.EqualTo(0f).Within(0.0001f));
        Assert.That(ship.transform2D.Position.Y, Is.EqualTo(0f).Within(0.0001f));

        world.Context.DestroyAllEntities();
    }

    /// <summary>
    /// Регресс: локация без маячковой станции (нет <c>near_station</c> и нет спавн-площадки) — фолбэк
    /// на центр + случайный поворот, корабль в радиусе спавн-зоны.
    /// </summary>
    [Test]
    public void CreatePlayerEntity_FallsBackToCenterWhenNoFtueStation()
    {
        // With Sector set to null there is no landmark station to anchor a ring, which forces the
        // centre fallback.
        LocationConfig location = new LocationConfig
        {
            Name = "No FTUE Station",
            CPrime_mps = 1000,
            WorldWidth_m = 10000,
            WorldHeight_m = 10000,
            BoundaryMode = BoundaryMode.Toroidal,
            SpawnZoneRadius_m = 500,
            SpawnInvincibility_s = 0,
            AsteroidField = null,
            Sector = null
        };

        GameWorld world = new GameWorld(location, 1f / 30f);

        GameEntity ship = world.CreatePlayerEntity(1);
        // Only the radius is checked here, because the fallback heading is random and cannot be
        // asserted.
        Assert.That(ship.transform2D!.Position.Magnitude, Is.LessThanOrEqualTo(location.SpawnZoneRadius_m + 0.001f));

        world.Context.DestroyAllEntities();
    }

    /// <summary>
    /// FTUE на Перекрёстке теперь спавнит на кольце, а НЕ на Авроре:
    /// корабль ≥1000 м от Авроры (нижняя граница кольца) и ≤~1600 м.
    /// </summary>
    [Test]
    public void CreatePlayerEntity_FtueSpawnIsOnRingNotOnStation()
    {
        LocationConfig location = WorldContentTestData.LoadPerekrestok();
        Vector2 aurora = PerekrestokStations.Aurora;

        GameWorld world = new GameWorld(location, 1f / 30f);
        GameEntity ship = world.CreatePlayerEntity(1);

        float distanceToAurora = (ship.transform2D!.Position - aurora).Magnitude;
        Assert.That(
            distanceToAurora,
            Is.GreaterThanOrEqualTo(1000f),
            "Спавн НЕ НА станции — дистанция от Авроры ≥1000 м.");
        Assert.That(
            distanceToAurora,
            Is.LessThanOrEqualTo(1600f),
            "Спавн в пределах spawn-радиуса ~1500 м (+допуск).");

        world.Context.DestroyAllEntities();
    }

    /// <summary>
    /// Несколько FTUE-спавнов (близость ≤250 м один от другого друг не перекрывает):
    /// все на кольце, каждый в пределах радиуса, минимальное расстояние ≥ минимального зазора.
    /// На хордовом кольце корабли ЧЕСТНО СТАРТУЮТ РАЗДЕЛЬНО уже на старте (~317 м зазор при N=12),
    /// так что init-расталкивание не срабатывает вовсе — и не должно: столкновений на старте нет
    /// (MIN_GUARANTEED_SHIP_SPAWN_GAP_M = 100 м заведомо ниже мин. зазора соседей по хорде).
    /// </summary>
    [Test]
    public void CreatePlayerEntity_FtueMultiSpawnAllOnRingNoOverlap()
    {
        LocationConfig location = WorldContentTestData.LoadPerekrestok();
        Vector2 aurora = PerekrestokStations.Aurora;

        GameWorld world = new GameWorld(location, 1f / 30f);
        GameEntity[] players = Enumerable.Range(1, 4)
            .Select(i => world.CreatePlayerEntity((uint)i))
            .ToArray();
        float minDist = players[0].shipConfig!.Config.Geometry.CollisionRadius_m * 2 + 5;

        foreach (GameEntity ship in players)
        {
            float distanceToAurora = (ship.transform2D!.Position - aurora).Magnitude;
            Assert.That(distanceToAurora, Is.GreaterThanOrEqualTo(1000f),
                "Каждый корабль на кольце ≥1000 м — не НА станции.");
            Assert.That(distanceToAurora, Is.LessThanOrEqualTo(1600f),
                "Каждый корабль в пределах spawn-радиуса ~1500 м (+допуск).");
        }

        for (int i = 0; i < players.Length; i++)
        {
            for (int j = i + 1; j < players.Length; j++)
            {
                Vector2 a = players[i].transform2D!.Position;
                Vector2 b = players[j].transform2D!.Position;
                float dist = (a - b).Magnitude;
                Assert.That(dist, Is.GreaterThanOrEqualTo(minDist - 0.001f));
            }
        }

        world.Context.DestroyAllEntities();
    }

    /// <summary>
    /// FTUE-корабль ориентирован носом НА станцию-ориентир (не случайный поворот):
    /// скалярное произведение forward·(станция−корабль) положительно.
    /// </summary>
    [Test]
    public void CreatePlayerEntity_FtueHeadingPointsAtStation()
    {
        LocationConfig location = WorldContentTestData.LoadPerekrestok();
        Vector2 aurora = PerekrestokStations.Aurora;

        GameWorld world = new GameWorld(location, 1f / 30f);
        GameEntity ship = world.CreatePlayerEntity(1);

        Vector2 pos = ship.transform2D!.Position;
        float rot = ship.transform2D!.Rotation;
        // Heading is taken as an angle in radians with 0 along +X. A positive dot product only
        // means the nose is less than a quarter turn off the station, not exactly aimed at it.
        Vector2 forward = new Vector2(System.MathF.Cos(rot), System.MathF.Sin(rot));
        Vector2 toStation = aurora - pos;
        float dot = forward.X * toStation.X + forward.Y * toStation.Y;
        Assert.That(dot, Is.GreaterThan(0f), "Корабль должен быть ориентирован носом НА станцию-ориентир.");

        world.Context.DestroyAllEntities();
    }
}
