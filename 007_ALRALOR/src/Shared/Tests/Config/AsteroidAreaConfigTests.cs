/*
 * Checks that asteroid-area location configs survive a JSON round trip through ConfigJson.Options
 * and then resolve to the same cluster and zone geometry. Two fixtures feed every test: Legacy
 * keeps cluster-based generation, and Canonical rewrites the same loaded location into one
 * population that names an environment instance by FieldId. Most tests serialize, sometimes edit
 * the JSON, deserialize, and then require SectorConfigValidator, AsteroidAreaConfig and
 * AsteroidFactory to agree. Damaged inputs must throw ArgumentException before any entity lands in
 * the GameContext, and must also fail validation. The last test compares generated rocks one by
 * one against HeadAsteroidFactory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.Fields;

namespace ALRALOR.Shared.Tests.Config;
using Server = ALRALOR.Server;
using ECS = ALRALOR.Shared.ECS;

[NUnit.Framework.TestFixture]
public sealed class AsteroidAreaConfigTests
{
    /// <summary>
    /// Later tests expect this fixture to resolve to clusters totalling 42 rocks, with a first
    /// cluster of radius 2400, and to exactly one zone.
    /// </summary>
    internal static LocationConfig Legacy() => WorldContentTestData.LoadPerekrestok();

    /// <summary>
    /// Builds the population form of the same location: clusters and natural zones are cleared, and
    /// geometry comes only from the environment section.
    /// </summary>
    private static LocationConfig Canonical()
    {
        var config = WorldContentTestData.LoadPerekrestok();
        // Later asserts show that the first instance of this section is an ellipse centred at (10,
        // 20) with radius 100 and carries a ResourceAreaInstancePayload.
        config.Sector!.Environment = Tests.Fields.FieldFamiliesA3Tests.Section();
        // Cleared so that ResolveZones yields nothing unless a ResourceAreaZones mapping exists,
        // and so that no natural zone overlaps the population area.
        config.Sector.Zones = Array.Empty<NaturalZoneData>();
        // Must be null: the "clusters" fault case shows that an empty cluster list next to
        // populations is already refused as ambiguous.
        config.AsteroidField!.Clusters = null;
        config.AsteroidField.Populations = new List<AsteroidPopulationConfig>
        {
            new() {
                // "ore" must match an environment instance id; the "absent" and "debris" fault
                // cases show that other ids are rejected.
                FieldId = "ore", Count = 2,
                Surface = new AsteroidSurface(AsteroidMaterial.Stone, AsteroidSurfaceState.Hard)
            }
        };
        return config;
    }

    /// <summary>
    /// With emptyMappings true, an empty ResourceAreaZones array must also be left out of the JSON.
    /// After reopening, empty and null therefore both read back as null.
    /// </summary>
    [NUnit.Framework.TestCase(false), NUnit.Framework.TestCase(true)]
    public void LegacyJsonOmitsUnspecifiedA3Properties(bool emptyMappings)
    {
        var config = Legacy();
        NUnit.Framework.Assert.That(config.Sector!.ResourceAreaZones, NUnit.Framework.Is.Null);
        if (emptyMappings) config.Sector.ResourceAreaZones = Array.Empty<ResourceAreaZoneConfig>();
        // Serialization must not write the population, surface or mapping keys when they were
        // never set, so legacy JSON keeps its old shape.
        var json = JsonSerializer.Serialize(config, Server.Config.ConfigJson.Options);
        using var document = JsonDocument.Parse(json);
        NUnit.Framework.Assert.That(document.RootElement.GetProperty("asteroidField").TryGetProperty("populations", out _),
            NUnit.Framework.Is.False);
        NUnit.Framework.Assert.That(document.RootElement.GetProperty("asteroidField").TryGetProperty("surface", out _),
            NUnit.Framework.Is.False);
        NUnit.Framework.Assert.That(document.RootElement.GetProperty("sector").TryGetProperty("resourceAreaZones", out _),
            NUnit.Framework.Is.False);
        // The reopened legacy config must still validate and resolve to its single zone without
        // any mapping present.
        var reopened = JsonSerializer.Deserialize<LocationConfig>(json, Server.Config.ConfigJson.Options)!;
        NUnit.Framework.Assert.That(reopened.Sector!.ResourceAreaZones, NUnit.Framework.Is.Null);
        NUnit.Framework.Assert.That(SectorConfigValidator.Validate(reopened).IsValid, NUnit.Framework.Is.True);
        NUnit.Framework.Assert.That(AsteroidAreaConfig.ResolveZones(reopened.Sector).Length, NUnit.Framework.Is.EqualTo(1));
    }

    /// <summary>
    /// Covers JSON that carries an explicit null for the mapping key, rather than no key at all,
    /// for both fixtures.
    /// </summary>
    [NUnit.Framework.TestCase(false), NUnit.Framework.TestCase(true)]
    public void ExplicitNullResourceZoneMappingsReopenAsNoMapping(bool canonical)
    {
        // SerializeToNode gives a mutable JsonNode tree, so the key can be set to a literal null
        // before reparsing.
        var json = JsonSerializer.SerializeToNode(canonical ? Canonical() : Legacy(), Server.Config.ConfigJson.Options)!;
        json["sector"]!["resourceAreaZones"] = null;
        var reopened = JsonSerializer.Deserialize<LocationConfig>(json.ToJsonString(), Server.Config.ConfigJson.Options)!;
        NUnit.Framework.Assert.That(reopened.Sector!.ResourceAreaZones, NUnit.Framework.Is.Null);
        NUnit.Framework.Assert.That(SectorConfigValidator.Validate(reopened).IsValid, NUnit.Framework.Is.True);
        // Resolved counts stay 2 for the canonical population and 42 for the legacy clusters, so a
        // null mapping changes nothing about generation.
        NUnit.Framework.Assert.That(
            AsteroidAreaConfig.ResolveClusters(reopened)!.Sum(cluster => cluster.Count),
            NUnit.Framework.Is.EqualTo(canonical ? 2 : 42));
        // Canonical gives 0 zones because its Zones array is empty and nothing maps the "ore"
        // field; legacy keeps its one zone.
        NUnit.Framework.Assert.That(AsteroidAreaConfig.ResolveZones(reopened.Sector).Length, NUnit.Framework.Is.EqualTo(canonical ? 0 : 1));
    }

    [NUnit.Framework.Test]
    public void CanonicalJsonPreservesPopulationSurfaceAndResourceZoneMapping()
    {
        var config = Canonical();
        // One mapping that ties the "ore" field to zone 1. Every property is set so that the round
        // trip below can check each one.
        config.Sector!.ResourceAreaZones = new[]
        {
            new ResourceAreaZoneConfig { FieldId = "ore", ZoneId = 1, VisibilityRange_m = 1200f, Seed = 42, DensityHint = .6f }
        };
        var json = JsonSerializer.Serialize(config, Server.Config.ConfigJson.Options);
        using var document = JsonDocument.Parse(json);
        var population = document.RootElement.GetProperty("asteroidField").GetProperty("populations")[0];
        // ConfigJson.Options writes these enums as their names, so the JSON holds the strings
        // "Stone" and "Hard" rather than numbers.
        NUnit.Framework.Assert.That(population.GetProperty("surface").GetProperty("material").GetString(), NUnit.Framework.Is.EqualTo("Stone"));
        NUnit.Framework.Assert.That(population.GetProperty("surface").GetProperty("state").GetString(), NUnit.Framework.Is.EqualTo("Hard"));
        NUnit.Framework.Assert.That(document.RootElement.GetProperty("sector").GetProperty("resourceAreaZones").GetArrayLength(), NUnit.Framework.Is.EqualTo(1));
        var reopened = JsonSerializer.Deserialize<LocationConfig>(json, Server.Config.ConfigJson.Options)!;
        NUnit.Framework.Assert.That(reopened.AsteroidField!.Populations!.Count, NUnit.Framework.Is.EqualTo(1));
        NUnit.Framework.Assert.That(reopened.AsteroidField.Populations[0].FieldId, NUnit.Framework.Is.EqualTo("ore"));
        NUnit.Framework.Assert.That(reopened.AsteroidField.Populations[0].Count, NUnit.Framework.Is.EqualTo(2));
        NUnit.Framework.Assert.That(reopened.AsteroidField.Populations[0].Surface!.Value.Material, NUnit.Framework.Is.EqualTo(AsteroidMaterial.Stone));
        NUnit.Framework.Assert.That(reopened.AsteroidField.Populations[0].Surface!.Value.State, NUnit.Framework.Is.EqualTo(AsteroidSurfaceState.Hard));
        var mapping = reopened.Sector!.ResourceAreaZones!.Single();
        NUnit.Framework.Assert.That(mapping.FieldId, NUnit.Framework.Is.EqualTo("ore"));
        NUnit.Framework.Assert.That(mapping.ZoneId, NUnit.Framework.Is.EqualTo(1));
        // Exact float equality holds because the value only goes through text and back.
        NUnit.Framework.Assert.That(mapping.VisibilityRange_m, NUnit.Framework.Is.EqualTo(1200f));
        NUnit.Framework.Assert.That(mapping.Seed, NUnit.Framework.Is.EqualTo(42));
        NUnit.Framework.Assert.That(mapping.DensityHint, NUnit.Framework.Is.EqualTo(.6f));
        NUnit.Framework.Assert.That(SectorConfigValidator.Validate(reopened).IsValid, NUnit.Framework.Is.True);
    }

    [NUnit.Framework.Test]
    public void LegacyJsonPreservesExplicitSurface()
    {
        // An explicit top-level surface on a legacy field must be written out and read back with
        // both material and state intact.
        var config = Legacy();
        config.AsteroidField!.Surface = new AsteroidSurface(AsteroidMaterial.Ice, AsteroidSurfaceState.Depleted);
        var json = JsonSerializer.Serialize(config, Server.Config.ConfigJson.Options);
        using var original = JsonDocument.Parse(json);
        NUnit.Framework.Assert.That(
            original.RootElement.GetProperty("asteroidField").GetProperty("surface").GetProperty("material").GetString(),
            NUnit.Framework.Is.EqualTo("Ice"));
        var reopened = JsonSerializer.Deserialize<LocationConfig>(json, Server.Config.ConfigJson.Options)!;
        NUnit.Framework.Assert.That(reopened.AsteroidField!.Surface!.Value.Material, NUnit.Framework.Is.EqualTo(AsteroidMaterial.Ice));
        NUnit.Framework.Assert.That(reopened.AsteroidField.Surface!.Value.State, NUnit.Framework.Is.EqualTo(AsteroidSurfaceState.Depleted));
    }

    /// <summary>
    /// Geometry for a population comes from the instance that its FieldId names; the population
    /// itself carries only FieldId, Count and Surface.
    /// </summary>
    [NUnit.Framework.Test]
    public void CanonicalPopulationResolvesGeometryOnlyFromFieldIdAndReopens()
    {
        var config = Canonical();
        // Resolves from the reopened copy, so the geometry is shown to survive JSON rather than
        // living only on the in-memory object.
        config = JsonSerializer.Deserialize<LocationConfig>(
            JsonSerializer.Serialize(config, Server.Config.ConfigJson.Options), Server.Config.ConfigJson.Options)!;
        var resolved = AsteroidAreaConfig.ResolveClusters(config)!;
        NUnit.Framework.Assert.That(resolved.Count, NUnit.Framework.Is.EqualTo(1));
        NUnit.Framework.Assert.That(resolved[0].Count, NUnit.Framework.Is.EqualTo(2));
        // Centre (10, 20) and radius 100 come from the instance's circular ellipse, which is
        // turned into a single cluster of 2.
        NUnit.Framework.Assert.That(resolved[0].Center.X, NUnit.Framework.Is.EqualTo(10f), "resolved center.X");
        NUnit.Framework.Assert.That(resolved[0].Center.Y, NUnit.Framework.Is.EqualTo(20f), "resolved center.Y");
        NUnit.Framework.Assert.That(resolved[0].Radius_m, NUnit.Framework.Is.EqualTo(100f));
        ((EllipseShape)config.Sector!.Environment!.Instances[0].Shape).SemiAxisAM = 200;
        // After only semi-axis A is stretched to 200, the shape is no longer a circle, and
        // resolving clusters from it must throw.
        NUnit.Framework.Assert.Catch<ArgumentException>(
            () => AsteroidAreaConfig.ResolveClusters(config), "А3 не включает новую эллиптическую расстановку");
    }

    /// <summary>
    /// Each case damages the canonical config in one way. Generation must throw, leave the context
    /// with no entities, and the validator must also report invalid.
    /// </summary>
    [NUnit.Framework.TestCase("clusters"), NUnit.Framework.TestCase("zone"), NUnit.Framework.TestCase("cold-zone"), NUnit.Framework.TestCase("dangling"), NUnit.Framework.TestCase("duplicate"), NUnit.Framework.TestCase("negative-count"), NUnit.Framework.TestCase("debris-population"), NUnit.Framework.TestCase("invalid-surface")]
    public void AmbiguousOrDamagedPopulationRefusesBeforeAnyEcsBody(string fault)
    {
        var config = Canonical();
        // Populations together with any cluster list, even an empty one, count as two geometry
        // sources.
        if (fault == "clusters") config.AsteroidField!.Clusters = new();
        // A natural zone placed exactly on the population area, whether gas cloud or cold region,
        // must be refused.
        if (fault is "zone" or "cold-zone")
            config.Sector!.Zones = new[] { new NaturalZoneData { ZoneId = 1, Center = new(10, 20),
                ZoneType = fault == "zone" ? ECS.Components.NaturalZoneType.GAS_CLOUD : ECS.Components.NaturalZoneType.COLD_REGION, Radius_m = 100 } };
        // A default-constructed AsteroidSurface counts as invalid, as opposed to a null one, which
        // is allowed.
        if (fault == "invalid-surface") config.AsteroidField!.Populations![0].Surface = new AsteroidSurface();
        if (fault == "dangling") config.AsteroidField!.Populations![0].FieldId = "absent";
        // A second population with the same FieldId is refused even though its count of 1 is valid
        // on its own.
        if (fault == "duplicate") config.AsteroidField!.Populations!.Add(new() { FieldId = "ore", Count = 1 });
        if (fault == "negative-count") config.AsteroidField!.Populations![0].Count = -1;
        if (fault == "debris-population") config.AsteroidField!.Populations![0].FieldId = "debris";
        // A fresh context lets the emptiness check prove that no bodies were created before the
        // exception.
        var context = new GameContext();
        NUnit.Framework.Assert.Catch<ArgumentException>(() => AsteroidFactory.GenerateField(context, config));
        NUnit.Framework.Assert.That(context.GetEntities(), NUnit.Framework.Is.Empty);
        NUnit.Framework.Assert.That(SectorConfigValidator.Validate(config).IsValid, NUnit.Framework.Is.False);
    }

    [NUnit.Framework.Test]
    public void MetadataProjectionHasOneGeometryAndNeverPublishesGenerationProfile()
    {
        var config = Canonical();
        // The mapping supplies zone id, seed, density and visibility, while its centre and radius
        // come from the instance geometry.
        config.Sector!.ResourceAreaZones = new[] { new ResourceAreaZoneConfig { FieldId = "ore", ZoneId = 1, Seed = 42, DensityHint = .6f, VisibilityRange_m = 0 } };
        var zones = AsteroidAreaConfig.ResolveZones(config.Sector);
        NUnit.Framework.Assert.That(zones.Length, NUnit.Framework.Is.EqualTo(1));
        NUnit.Framework.Assert.That(zones[0].Center.X, NUnit.Framework.Is.EqualTo(10f), "metadata center.X");
        NUnit.Framework.Assert.That(zones[0].Center.Y, NUnit.Framework.Is.EqualTo(20f), "metadata center.Y");
        NUnit.Framework.Assert.That(zones[0].Radius_m, NUnit.Framework.Is.EqualTo(100f));
        // Никакое чтение zone-based А3 не создавало своих колец в config.Sector.Zones.
        NUnit.Framework.Assert.That(config.Sector.Zones, NUnit.Framework.Is.Empty);
        NUnit.Framework.Assert.That(ALRALOR.Shared.ECS.Serialization.EntitySerializer.ToProto(config).AsteroidField, NUnit.Framework.Is.Null);
        // Writing the resolved zones back into Sector.Zones makes the population area also appear
        // as a zone, and ResolveClusters must then refuse.
        config.Sector.Zones = zones;
        NUnit.Framework.Assert.Catch<ArgumentException>(
            () => AsteroidAreaConfig.ResolveClusters(config));
    }

    [NUnit.Framework.Test]
    public void DescriptorWithLegacyGenerationAlsoRefusesWithoutPopulationList()
    {
        var config = Canonical();
        // With populations removed, the environment instance still describes an asteroid area, and
        // resolving without a population list must throw.
        config.AsteroidField!.Populations = null;
        NUnit.Framework.Assert.Catch<ArgumentException>(() => AsteroidAreaConfig.ResolveClusters(config));
    }

    /// <summary>
    /// A null surface is allowed for both layouts: the key is omitted, validation passes, and every
    /// generated body has no surface.
    /// </summary>
    [NUnit.Framework.TestCase(false), NUnit.Framework.TestCase(true)]
    public void PositivePopulationWithoutSurfaceGeneratesUnassignedBodies(bool canonical)
    {
        var config = canonical ? Canonical() : Legacy();
        if (canonical) config.AsteroidField!.Populations![0].Surface = null;
        else config.AsteroidField!.Surface = null;
        var json = JsonSerializer.Serialize(config, Server.Config.ConfigJson.Options);
        using var document = JsonDocument.Parse(json);
        var owner = document.RootElement.GetProperty("asteroidField");
        // In the canonical layout the surface key lives on the population entry, not on the
        // asteroidField object.
        if (canonical) owner = owner.GetProperty("populations")[0];
        NUnit.Framework.Assert.That(owner.TryGetProperty("surface", out _), NUnit.Framework.Is.False);
        config = JsonSerializer.Deserialize<LocationConfig>(json, Server.Config.ConfigJson.Options)!;
        NUnit.Framework.Assert.That(SectorConfigValidator.Validate(config).IsValid, NUnit.Framework.Is.True);
        // Expects 2 bodies for canonical and 42 for legacy, matching the resolved counts.
        var rocks = AsteroidFactory.GenerateField(new GameContext(), config);
        NUnit.Framework.Assert.That(rocks.Length, NUnit.Framework.Is.EqualTo(canonical ? 2 : 42));
        NUnit.Framework.Assert.That(rocks.All(r => r.asteroid!.Surface == null), NUnit.Framework.Is.True);
        // Each body's proto must also report no surface kind, so an unassigned surface is not sent
        // as a default value.
        NUnit.Framework.Assert.That(rocks.All(r => !ALRALOR.Shared.ECS.Serialization.EntitySerializer.ToAsteroidProto(r).HasSurfaceKind), NUnit.Framework.Is.True);
    }

    /// <summary>
    /// Each slot clears one nullable spring value on the instance payload. Any single missing value
    /// must stop generation before it makes any entity.
    /// </summary>
    [NUnit.Framework.TestCase(0), NUnit.Framework.TestCase(1), NUnit.Framework.TestCase(2)]
    public void MissingCanonicalSpringValueStillRefusesBeforeAnyEcsBody(int slot)
    {
        var config = Canonical();
        // The cast relies on the canonical section's first instance carrying a
        // ResourceAreaInstancePayload.
        var payload = (ResourceAreaInstancePayload)config.Sector!.Environment!.Instances[0].Payload;
        if (slot == 0) payload.ActivationDistance_m = null;
        if (slot == 1) payload.MaxReturnAccel_mps2 = null;
        if (slot == 2) payload.CurveExponent = null;
        var context = new GameContext();
        NUnit.Framework.Assert.Catch<ArgumentException>(
            () => AsteroidFactory.GenerateField(context, config));
        NUnit.Framework.Assert.That(context.GetEntities(), NUnit.Framework.Is.Empty);
        NUnit.Framework.Assert.That(SectorConfigValidator.Validate(config).IsValid, NUnit.Framework.Is.False);
    }

    [NUnit.Framework.Test]
    public void LegacyReadProjectionIsCopiedAndDoesNotBecomeSecondRuntimeSource()
    {
        var config = Legacy();
        // The legacy clusters are only read: the resolved list is a separate copy.
        var clusters = AsteroidAreaConfig.ResolveClusters(config)!;
        NUnit.Framework.Assert.That(clusters.Sum(x => x.Count), NUnit.Framework.Is.EqualTo(42));
        // Changing the resolved copy must leave the config's first cluster at its loaded 2400, so
        // edits cannot feed back into the runtime source.
        clusters[0].Radius_m = 1;
        NUnit.Framework.Assert.That(config.AsteroidField!.Clusters![0].Radius_m, NUnit.Framework.Is.EqualTo(2400f));
    }

    /// <summary>
    /// Turning each legacy cluster into an equivalent circular instance and population must
    /// reproduce HeadAsteroidFactory output exactly, body by body.
    /// </summary>
    [NUnit.Framework.Test]
    public void CanonicalCircleKeepsLegacyPopulationRngAndExclusionsExactly()
    {
        // The committed JSON file is the reference that AssertGenerationInputs checks both configs
        // against.
        using var committed = JsonDocument.Parse(File.ReadAllText(SectorTestPaths.CommittedPerekrestokJson));
        var legacy = Legacy();
        var canonical = Canonical();
        AsteroidContentCompatibilityTests.AssertGenerationInputs(legacy, committed.RootElement);
        var legacyClusters = legacy.AsteroidField!.Clusters!;
        // A serialize and deserialize pass copies the legacy asteroid field, so the canonical
        // config starts from identical generation inputs, checked again just below.
        canonical.AsteroidField = JsonSerializer.Deserialize<AsteroidFieldConfig>(
            JsonSerializer.Serialize(legacy.AsteroidField, Server.Config.ConfigJson.Options),
            Server.Config.ConfigJson.Options)!;
        AsteroidContentCompatibilityTests.AssertGenerationInputs(canonical, committed.RootElement);
        // Clusters and the top-level surface are then removed, so only the population list can
        // drive generation.
        canonical.AsteroidField.Clusters = null;
        canonical.AsteroidField.Surface = null;
        // Cluster n becomes population "p"+n with the same count, so the order of populations
        // follows the order of clusters.
        canonical.AsteroidField.Populations = legacyClusters
            .Select((c, n) => new AsteroidPopulationConfig { FieldId = "p" + n, Count = c.Count,
                Surface = new AsteroidSurface(AsteroidMaterial.Stone, AsteroidSurfaceState.Hard) })
            .ToList();
        // Stations are copied from legacy so that any exclusions around them are the same for both
        // runs.
        canonical.Sector!.Stations = legacy.Sector!.Stations;
        // Instance "p"+n uses cluster n's centre, with both semi-axes equal to its radius, so each
        // area is the same circle as before.
        canonical.Sector.Environment!.Instances = legacyClusters.Select((c, n) =>
            new FieldInstance("p" + n, "area", c.Center,
                new EllipseShape(c.Radius_m, c.Radius_m, 0), new StaticDrift(), null, null, null,
                new ResourceAreaInstancePayload(ResourceAreaContent.Ore, 12, 3, 2))).ToArray();
        // The reference run uses the legacy config in its own GameContext, so the two runs share
        // no state.
        var expectedRocks = HeadAsteroidFactory.GenerateField(new GameContext(), legacy);
        NUnit.Framework.Assert.That(expectedRocks.Length, NUnit.Framework.Is.EqualTo(42), "HEAD count");
        var actualRocks = AsteroidFactory.GenerateField(new GameContext(), canonical);
        NUnit.Framework.Assert.That(actualRocks.Length, NUnit.Framework.Is.EqualTo(42));
        // Index-by-index comparison with exact equality also requires both factories to emit
        // bodies in the same order and draw random values in the same sequence.
        for (var index = 0; index < expectedRocks.Length; index++)
        {
            NUnit.Framework.Assert.That(actualRocks[index].transform2D!.Position.X,
                NUnit.Framework.Is.EqualTo(expectedRocks[index].transform2D!.Position.X), $"position[{index}].X");
            NUnit.Framework.Assert.That(actualRocks[index].transform2D!.Position.Y,
                NUnit.Framework.Is.EqualTo(expectedRocks[index].transform2D!.Position.Y), $"position[{index}].Y");
            NUnit.Framework.Assert.That(actualRocks[index].velocity!.Linear.X,
                NUnit.Framework.Is.EqualTo(expectedRocks[index].velocity!.Linear.X), $"velocity[{index}].X");
            NUnit.Framework.Assert.That(actualRocks[index].velocity!.Linear.Y,
                NUnit.Framework.Is.EqualTo(expectedRocks[index].velocity!.Linear.Y), $"velocity[{index}].Y");
            NUnit.Framework.Assert.That(actualRocks[index].asteroid!.Radius_m,
                NUnit.Framework.Is.EqualTo(expectedRocks[index].asteroid!.Radius_m), $"radius[{index}]");
            NUnit.Framework.Assert.That(actualRocks[index].asteroid!.AsteroidType,
                NUnit.Framework.Is.EqualTo(expectedRocks[index].asteroid!.AsteroidType), $"type[{index}]");
            NUnit.Framework.Assert.That(actualRocks[index].mass!.Mass_kg,
                NUnit.Framework.Is.EqualTo(expectedRocks[index].mass!.Mass_kg), $"mass[{index}]");
        }
    }
}
