/*
 * Checks that asteroid generation driven by JSON content matches the reference generator,
 * `HeadAsteroidFactory.GenerateField`. Each test first parses the same JSON a second time with
 * `JsonDocument`, separately from the loader, and compares the generation inputs field by field
 * with the typed config. It then builds a `GameWorld` from the config and compares its asteroid
 * entities with the reference output, one entity at a time. The "reopen" variants round-trip the
 * config through `ConfigJson.Options` before both checks. The reference field is still generated
 * from the original object, so any field lost during serialization shows up as a mismatch.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using NUnit.Framework;
using ALRALOR.Server.Config;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Serialization;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Paint;

namespace ALRALOR.Shared.Tests.Config;

[TestFixture]
public sealed class AsteroidContentCompatibilityTests
{
    /// <summary>
    /// The second argument is the exact number of asteroids both generators must produce; a sector
    /// with no field expects 0.
    /// </summary>
    [TestCase("bridgeport.json", 0)]
    [TestCase("perekrestok.json", 42)]
    [TestCase("severny.json", 123)]
    [TestCase("tianya.json", 60)]
    public void ProductionSectorLoadsAndKeepsHeadGeneration(string file, int count)
    {
        // The file is read from the test output directory, so the sector configs must be copied
        // beside the test assembly.
        var path = Path.Combine(AppContext.BaseDirectory, "configs", "sectors", file);
        // The raw document is disposed when the test ends, so its elements are only valid inside
        // this method.
        using var raw = JsonDocument.Parse(File.ReadAllText(path));

        var config = SectorConfigLoader.LoadFromFile(path);

        AssertGenerationInputs(config, raw.RootElement);
        AssertLegacyWorldMatchesHead(config, count);
    }

    [TestCase("testarena.json", 0)]
    [TestCase("combatzone.json", 0)]
    [TestCase("openspace.json", 0)]
    [TestCase("asteroidplayground.json", 1500)]
    [TestCase("smoothingtest.json", 500)]
    [TestCase("highdensitychaos.json", 1500)]
    [TestCase("mvp0.json", 8)]
    public void SyntheticWorldReopensAndKeepsHeadGeneration(string file, int count)
    {
        using var raw = JsonDocument.Parse(File.ReadAllText(WorldContentTestData.LocationFixturePath(file)));
        AssertReopenedWorldKeepsHeadGeneration(WorldContentTestData.LoadLocation(file), count, raw.RootElement);
    }

    [Test]
    public void ProductionPerekrestokReopensAndKeepsHeadGeneration()
    {
        using var raw = JsonDocument.Parse(File.ReadAllText(SectorTestPaths.CommittedPerekrestokJson));
        AssertReopenedWorldKeepsHeadGeneration(
            WorldContentTestData.LoadPerekrestok(),
            42,
            raw.RootElement);
    }

    /// <summary>
    /// Runs the input check on both the original and the round-tripped config against the same raw
    /// JSON. Passing `config` as the oracle makes the reference field come from the original
    /// object, not from the reopened one.
    /// </summary>
    private static void AssertReopenedWorldKeepsHeadGeneration(LocationConfig config, int count, JsonElement raw)
    {
        AssertGenerationInputs(config, raw);
        // The `!` covers a null result, which only happens if serialization wrote a JSON `null`.
        var reopened = JsonSerializer.Deserialize<LocationConfig>(
            JsonSerializer.Serialize(config, ConfigJson.Options), ConfigJson.Options)!;
        AssertGenerationInputs(reopened, raw);
        AssertLegacyWorldMatchesHead(reopened, count, config);
    }

    [TestCase("Default")]
    [TestCase("StressTest")]
    [TestCase("LowDensityTest")]
    public void UniformProfileFactoryKeepsHeadGeneration(string name)
    {
        // Any name outside the three cases throws, so a new test case needs a matching arm here.
        var profile = name switch
        {
            "Default" => AsteroidTestProfiles.Default(),
            "StressTest" => AsteroidTestProfiles.StressTest(),
            "LowDensityTest" => AsteroidTestProfiles.LowDensityTest(),
            _ => throw new ArgumentException(name),
        };
        // The playground location supplies world size and other settings; only its asteroid field
        // is swapped for the profile, whose own `Count` is the expected total.
        var config = WorldContentTestData.LoadLocation("asteroidplayground.json");
        config.AsteroidField = profile;
        AssertLegacyWorldMatchesHead(config, profile.Count);
    }

    // -- 1. JSON literal → LoadLocation → typed object. Structural equality,
    // not substring: numbers are parsed independently from the exact bytes.
    internal static void AssertGenerationInputs(LocationConfig actual, JsonElement expected)
    {
        AssertFloat(expected, "worldWidth_m", actual.WorldWidth_m);
        AssertFloat(expected, "worldHeight_m", actual.WorldHeight_m);
        AssertFloat(expected, "spawnZoneRadius_m", actual.SpawnZoneRadius_m);

        var field = expected.GetProperty("asteroidField");
        // The null state must match the JSON. `GetProperty` throws when the key is absent, so the
        // JSON must contain `asteroidField`, even if its value is null.
        Assert.That(actual.AsteroidField is null, Is.EqualTo(field.ValueKind == JsonValueKind.Null),
            "JSON asteroidField");
        if (actual.AsteroidField is { } profile)
        {
            Assert.That(profile.Seed, Is.EqualTo(field.GetProperty("seed").GetInt32()), "JSON seed");
            Assert.That(profile.Count, Is.EqualTo(field.GetProperty("count").GetInt32()), "JSON count");
            AssertFloat(field, "minRadius_m", profile.MinRadius_m);
            AssertFloat(field, "maxRadius_m", profile.MaxRadius_m);
            AssertFloat(field, "density_kgm3", profile.Density_kgm3);
            AssertFloat(field, "exclusionZoneRadius_m", profile.ExclusionZoneRadius_m);
            AssertFloat(field, "minSpeed_mps", profile.MinSpeed_mps);
            AssertFloat(field, "maxSpeed_mps", profile.MaxSpeed_mps);
            AssertFloat(field, "medianSpeed_mps", profile.MedianSpeed_mps);
            AssertFloat(field, "linearDamping", profile.LinearDamping);
            AssertFloat(field, "angularDamping", profile.AngularDamping);
            AssertFloat(field, "collisionRestitution", profile.CollisionRestitution);
            AssertFloat(field, "minVelocityThreshold_mps", profile.MinVelocityThreshold_mps);
            AssertFloat(field, "minAngularThreshold_radps", profile.MinAngularThreshold_radps);

            var clusters = field.GetProperty("clusters");
            Assert.That(profile.Clusters is null, Is.EqualTo(clusters.ValueKind == JsonValueKind.Null),
                "JSON clusters");
            if (profile.Clusters is { } actualClusters)
            {
                // Counts are checked before the loop, so `clusters[i]` cannot go past the JSON
                // array.
                Assert.That(actualClusters.Count, Is.EqualTo(clusters.GetArrayLength()),
                    "JSON cluster count");
                for (var i = 0; i < actualClusters.Count; i++)
                {
                    var cluster = clusters[i];
                    AssertPosition(cluster.GetProperty("center"), actualClusters[i].Center);
                    AssertFloat(cluster, "radius_m", actualClusters[i].Radius_m);
                    Assert.That(actualClusters[i].Count, Is.EqualTo(cluster.GetProperty("count").GetInt32()),
                        $"JSON cluster[{i}].count");
                }
            }
        }

        var sector = expected.GetProperty("sector");
        // When there is no sector, or no station has the flag set to true, the result is a default
        // `JsonElement`, whose `ValueKind` is `Undefined`. A missing flag counts as false on the
        // JSON side.
        var expectedStation = sector.ValueKind == JsonValueKind.Null
            ? default
            : sector.GetProperty("stations").EnumerateArray()
                .FirstOrDefault(station => station.TryGetProperty("suppressWelcomeDuringFtue", out var value)
                    && value.GetBoolean());
        var actualStation = actual.Sector?.Stations?
            .FirstOrDefault(station => station.SuppressWelcomeDuringFtue);
        // Only the first station with the FTUE flag is compared, and its presence must agree on
        // both sides before its position is checked.
        Assert.That(actualStation is null,
            Is.EqualTo(expectedStation.ValueKind == JsonValueKind.Undefined),
            "JSON FTUE station");
        if (actualStation is not null)
        {
            AssertPosition(expectedStation.GetProperty("position"), actualStation.Position);
        }
    }

    private static void AssertPosition(JsonElement expected, Vector2 actual)
    {
        AssertFloat(expected, "x", actual.X);
        AssertFloat(expected, "y", actual.Y);
    }

    private static void AssertFloat(JsonElement expected, string property, float actual)
    {
        // `GetSingle` turns the JSON number into a float on its own, and the comparison is exact,
        // with no tolerance.
        Assert.That(actual, Is.EqualTo(expected.GetProperty(property).GetSingle()),
            $"JSON {property}");
    }

    // -- 2. Loaded config (independent object) → legacy GameWorld → AsteroidField/DTO.
    private static void AssertLegacyWorldMatchesHead(LocationConfig config, int count,
        LocationConfig? oracleConfig = null)
    {
        // Sector validation only runs when a sector is present; location-only configs skip it.
        if (config.Sector is not null)
        {
            Assert.That(SectorConfigValidator.Validate(config).IsValid, Is.True);
        }
        // The null-conditional lets a config without an asteroid field pass. A field that sets
        // populations or a surface fails, because this comparison only covers the uniform
        // generator.
        Assert.That(config.AsteroidField?.Populations, Is.Null);
        Assert.That(config.AsteroidField?.Surface, Is.Null);
        // A fresh `GameContext` keeps the reference entities out of the world being tested.
        var expected = HeadAsteroidFactory.GenerateField(new GameContext(), oracleConfig ?? config);
        Assert.That(expected.Length, Is.EqualTo(count), "HEAD count");

        var world = new GameWorld(config, 1f / 30f, enableCollisions: false);
        // Sorting by `creationIndex` puts entities in creation order, so index `i` lines up with
        // `expected[i]`.
        var actual = world.GetAllEntities()
            .Where(e => e.hasAsteroid)
            .OrderBy(e => e.creationIndex)
            .ToArray();
        Assert.That(actual.Length, Is.EqualTo(count));
        for (var i = 0; i < count; i++)
        {
            Assert.That(actual[i].transform2D.Position.X, Is.EqualTo(expected[i].transform2D.Position.X),
                $"position[{i}].X");
            Assert.That(actual[i].transform2D.Position.Y, Is.EqualTo(expected[i].transform2D.Position.Y),
                $"position[{i}].Y");
            Assert.That(actual[i].velocity.Linear.X, Is.EqualTo(expected[i].velocity.Linear.X),
                $"velocity[{i}].X");
            Assert.That(actual[i].velocity.Linear.Y, Is.EqualTo(expected[i].velocity.Linear.Y),
                $"velocity[{i}].Y");
            Assert.That(actual[i].asteroid.Radius_m, Is.EqualTo(expected[i].asteroid.Radius_m),
                $"radius[{i}]");
            Assert.That(actual[i].asteroid.AsteroidType, Is.EqualTo(expected[i].asteroid.AsteroidType),
                $"type[{i}]");
            Assert.That(actual[i].mass.Mass_kg, Is.EqualTo(expected[i].mass.Mass_kg),
                $"mass[{i}]");

            Assert.That(actual[i].asteroid.Surface, Is.Null);
            // The DTO built from each entity must also carry no surface kind, not just the
            // component.
            Assert.That(EntitySerializer.ToAsteroidProto(actual[i]).HasSurfaceKind, Is.False);
        }
    }
}
