/*
 * Pins down the v7 sky input record. Factory methods build one valid baseline sky (SevernyLike)
 * from Sun, Planet, Galaxy and Moon builders, and the tests push it through SkyV7InputValidator,
 * SkyV7InputCodec and SkyV7InputHash. Round trips must restore every field and re-encode to
 * identical bytes, and each single legal edit of a view field must keep the input valid while
 * moving the hash. Byte-level tests serialize the baseline, find a field by searching for its
 * known little-endian bytes, patch it, and expect a specific decode error code. Meaning errors
 * must be reported with the same code by both the validator and the encoder.
 */
using System.IO;
using System.Reflection;
using System.Text;
using NUnit.Framework;
using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Serialization;
using ALRALOR.Shared.Sky.V7.Contracts;
using ALRALOR.Shared.Sky.V7.Identity;
using ALRALOR.Shared.Sky.V7.Serialization;

namespace ALRALOR.Shared.Tests.Sky.V7;

using Math = System.Math;

/// <summary>Контракт исходных данных неба v7 (PR-2.3-code-B).</summary>
[TestFixture]
public sealed class SkyV7InputContractTests
{
    /// <summary>
    /// Direction shared by the default sun and the illuminator. SevernyLike passes validation with
    /// it, so it meets the unit-length rule. The round-trip tests compare it for exact equality, so
    /// every component must survive encoding bit for bit.
    /// </summary>
    private static readonly SkyDirection SunDirection = new(-0.2578341604962998, 0.08715574274765817,
        0.9622501868990582);

    /// <summary>
    /// SeedFields runs each of these through every seed field: both ends of the ulong range plus
    /// two large values. A codec that routed seeds through double would lose low bits on large
    /// values, and the exact-equality round trip would catch that.
    /// </summary>
    private static readonly ulong[] EdgeSeeds =
    {
        0UL,
        ulong.MaxValue,
        BeyondDoublePrecision,
        9007199254740993UL
    };

    [Test]
    public void KernelV8_BumpsOnlyGeneratorAndRejectsOldWireVersion()
    {
        // Only the generator version is 2; the other three are 1. The golden test below relies on
        // Schema being 1 when it writes that value into the generator slot.
        Assert.That(SkyV7Versions.Generator, Is.EqualTo(2));
        Assert.That(SkyV7Versions.Schema, Is.EqualTo(1));
        Assert.That(SkyV7Versions.StarAlgorithm, Is.EqualTo(1));
        Assert.That(SkyV7Versions.SpeedSet, Is.EqualTo(1));

        // Arguments follow the header order: schema, generator, speed set, star algorithm.
        // Generator 1 is below the current value 2 and must be reported as unknown rather than
        // accepted.
        var result = SkyV7InputValidator.ValidateVersions(SkyV7Versions.Schema, 1, SkyV7Versions.SpeedSet,
            SkyV7Versions.StarAlgorithm);
        Assert.That(result.Errors.Select(e => e.Code), Does.Contain(SkyV7InputCodes.UnknownGeneratorVersion));
    }

    /// <summary>
    /// Default galaxy seed, also one of the edge seeds. Because it is a const, EdgeSeeds can use it
    /// even though it is declared later in the class.
    /// </summary>
    private const ulong BeyondDoublePrecision = 9586947105526180641UL;

    /// <summary>
    /// Scales a vector to unit length, so hand-typed approximations such as (-0.25, 0.09, 0.96)
    /// pass the validator's unit-direction rule. A zero vector divides 0 by 0 and yields NaN
    /// components.
    /// </summary>
    internal static SkyDirection Unit(double x, double y, double z)
    {
        var length = Math.Sqrt(x * x + y * y + z * z);
        return new SkyDirection(x / length, y / length, z / length);
    }

    /// <summary>
    /// Builds the primary star with every field overridable by name, so a hash case can vary one
    /// value and keep the rest at the baseline. The id is always "sun:main", and planet and moon
    /// data are null. Emission takes the temperature, linear color and luminosity arguments. When
    /// no appearance is given, a full default StarAppearance is attached.
    /// </summary>
    internal static CelestialObject Sun(StarAppearance? appearance = null, double temperature = 25000,
        SkyColor? linear = null, SkyDirection? direction = null, double radius = 0.0873, int priority = 100,
        CelestialArchetype archetype = CelestialArchetype.GiantStar, double luminosity = 1,
        CelestialAnimation? animation = null) =>
        new("sun:main", archetype, direction ?? SunDirection, radius, priority,
            new CelestialEmissionProfile(SkyContractVersions.Radiance, temperature, linear ?? new SkyColor(0.379, 0.512, 1), luminosity),
            animation ?? CelestialAnimation.Static(SkyContractVersions.Animation), null, null)
        {
            // SunAppearanceWith indexes into this appearance's Values() order: 0 Brightness, 1
            // LimbDarkening, up to 18 FaculaeAmount and 19 Seed, as the index table in
            // ViewFieldChanges uses it. LaneStrength, CellScale and CellContrast (13 to 15) are
            // not set here, so they keep StarAppearance's own defaults.
            Appearance = appearance ?? new StarAppearance
            {
                Brightness = 0.95,
                LimbDarkening = 0.45,
                CoronaIntensity = 0.4,
                CoronaOuterRadius = 1.8,
                CoronaIrregularity = 0.6,
                HaloIntensity = 0.9,
                HaloRadius = 4,
                MaxRadiance = 1,
                CoreWhite = 1.2,
                SurfaceStrength = 0.9,
                SurfaceScale = 8,
                SurfaceOctaves = 3,
                GranulationContrast = 0.4,
                SpotAmount = 0.15,
                SpotScale = 2.5,
                FaculaeAmount = 0.5,
                Seed = 24
            }
        };

    /// <summary>
    /// Fixed planet "planet:main" at radius 0.05 and priority 50, with no emission and no
    /// appearance. Only the surface profile, seed, atmosphere depth and rings can vary. A null
    /// rings argument becomes an empty array, so the planet always carries a ring list, which may
    /// be empty.
    /// </summary>
    internal static CelestialObject Planet(string profile = "ice:azure", ulong seed = 21, double atmosphere = 0.04,
        IEnumerable<OrientedRingData>? rings = null) =>
        new("planet:main", CelestialArchetype.Planet, new SkyDirection(0.38996010986123692,
            -0.062790519529313371, -0.91868844739348439), 0.05, 50, CelestialEmissionProfile.None,
            CelestialAnimation.Static(SkyContractVersions.Animation),
            planet: new PlanetData(profile, seed, atmosphere, rings ?? Array.Empty<OrientedRingData>()));

    /// <summary>
    /// The default arguments reproduce the first baseline galaxy exactly. A call that changes one
    /// argument therefore gives a galaxy that differs from the baseline in that field alone.
    /// </summary>
    internal static GalaxyComponent Galaxy(GalaxyKind kind = GalaxyKind.Spiral,
        SkyDirection? direction = null, double size = 9.4, double inclination = 25, double positionAngle = 309.1,
        double brightness = 1.3, ulong seed = BeyondDoublePrecision) =>
        new(kind, direction ?? new SkyDirection(-0.9718792017615411,
            -0.1357155724343044, -0.19243726401655903), size, inclination, positionAngle, brightness, seed);

    /// <summary>
    /// Second baseline galaxy, at 88.1 degrees inclination. It gives the count and order cases a
    /// galaxy to drop or swap.
    /// </summary>
    private static GalaxyComponent EdgeOnGalaxy() =>
        new(GalaxyKind.Spiral, new SkyDirection(0.84158009755501616,
            0.17880221511634966, 0.50967902376768076), 5.9, 88.1, 104.2, 1, 16756070781193522256UL);

    /// <summary>
    /// The baseline that every other test derives from with `with` expressions. It has BipolarWings
    /// wings on ReflectionMist, two galaxies (the most the codec accepts, see the count tests), a
    /// star field, the sun and one planet. It names the sun as primary and selects no speed set,
    /// which round-trips as "none". The byte tests locate fields by searching for 0.37, 1.3, 2.2
    /// and the first galaxy's x component, so those values must stay in the baseline.
    /// </summary>
    internal static SkyV7Input SevernyLike() => new()
    {
        Dna = NebulaDna.ReflectionMist,
        Look = SkyV7Look.BipolarWings,
        Wings = new SkyV7Wings(0.37, 2, 1, -35),
        PaletteCatalogVersion = 2,
        FamilyId = "Azure",
        RegionSeed = 202,
        ShapeSeed = 311,
        SectorSeed = 1,
        Shape = new NebulaShape
        {
            AzimuthDegrees = -16.4,
            ElevationDegrees = 6.4,
            Distance = 2.2,
            EdgeAngleDegrees = 0
        },
        Illuminator = new NebulaIlluminatorSource(SunDirection, 25000),
        Galaxies =
        [
            Galaxy(GalaxyKind.Spiral, null, 9.4, 25, 309.1, 1.3, BeyondDoublePrecision),
            EdgeOnGalaxy()
        ],
        Stars = new SkyV7StarField(17357386176853808775UL, 1.3, 0.35),
        CelestialObjects =
        [
            Sun(archetype: CelestialArchetype.GiantStar),
            Planet()
        ],
        PrimaryCelestialObjectId = "sun:main",
        SpeedSetId = SkyV7SpeedSets.NotSelected
    };

    /// <summary>
    /// Replaces the celestial list with the given sun plus a default planet. Celestial order does
    /// not affect the bytes, so putting the sun first carries no meaning.
    /// </summary>
    private static SkyV7Input WithSun(SkyV7Input input, CelestialObject sun) =>
        input with { CelestialObjects = new[] { sun, Planet() } };

    /// <summary>
    /// Mirror of WithSun. A default sun keeps the primary id "sun:main" resolvable, so only the
    /// planet differs from the baseline.
    /// </summary>
    private static SkyV7Input WithPlanet(SkyV7Input input, CelestialObject planet) =>
        input with
        {
            CelestialObjects = new[] { Sun(), planet }
        };

    /// <summary>
    /// Copies every constructor field except the id. Appearance is an init-only property outside
    /// the constructor, so it has to be copied explicitly or the clone would lose it.
    /// </summary>
    private static CelestialObject WithId(CelestialObject value, string id) =>
        new(id, value.Archetype, value.Direction, value.AngularRadius, value.CompositionPriority, value.Emission,
            value.Animation, value.Planet, value.Moon) { Appearance = value.Appearance };

    /// <summary>
    /// Builds the default sun with the given appearance. Passing null! yields a sun with no
    /// appearance at all, which the absent and present hash cases rely on.
    /// </summary>
    private static SkyV7Input WithSunAppearance(SkyV7Input input, StarAppearance appearance)
    {
        var sun = Sun();
        return WithSun(input, new CelestialObject(sun.Id, sun.Archetype, sun.Direction, sun.AngularRadius,
            sun.CompositionPriority, sun.Emission, sun.Animation, null, null) { Appearance = appearance });
    }

    /// <summary>
    /// Moon "moon:main" with a named parent. The moon cases use a baseline with two planets, so the
    /// parent can move between existing ids while the input stays valid.
    /// </summary>
    private static CelestialObject Moon(string parent = "planet:main", string profile = "moon:grey") =>
        new("moon:main", CelestialArchetype.Moon, Unit(0.4, 0.1, -0.9), 0.01, 20,
            CelestialEmissionProfile.None, CelestialAnimation.Static(SkyContractVersions.Animation),
            moon: new MoonData(parent, profile));

    /// <summary>
    /// Starts from a freshly built default sun's appearance, so edits here cannot leak into any
    /// other builder call. It overwrites one slot and rebuilds, optionally with an authored color.
    /// Example: index 0 with 2.5 gives Brightness 2.5 with every other value at its default, which
    /// the rings round-trip test checks.
    /// </summary>
    private static StarAppearance SunAppearanceWith(int index, double value, SkyColor? authored = null)
    {
        var values = Sun().Appearance!.Values();
        values[index] = value;
        return StarAppearance.FromValues(values, authored);
    }

    [Test]
    public void SevernyLikeInput_IsValid()
    {
        var result = SkyV7InputValidator.Validate(SevernyLike());

        // Every other test assumes this baseline is valid. On failure the message joins all
        // validator errors with "; ".
        Assert.That(result.IsValid, Is.True, string.Join("; ", result.Errors));
    }

    [Test]
    public void RoundTrip_RestoresEveryFieldAndTheSameBytes()
    {
        var original = SevernyLike();
        var bytes = SkyV7InputCodec.Serialize(original);
        var restored = SkyV7InputCodec.Deserialize(bytes);

        // Re-encoding the decoded record must give identical bytes. A field dropped or altered on
        // the way shows up here even if no assertion below names it.
        Assert.That(SkyV7InputCodec.Serialize(restored), Is.EqualTo(bytes));
        Assert.That(restored.SchemaVersion, Is.EqualTo(SkyV7Versions.Schema));
        Assert.That(restored.GeneratorVersion, Is.EqualTo(SkyV7Versions.Generator));
        Assert.That(restored.SpeedSetVersion, Is.EqualTo(SkyV7Versions.SpeedSet));
        Assert.That(restored.StarAlgorithmVersion, Is.EqualTo(SkyV7Versions.StarAlgorithm));
        Assert.That(restored.Dna, Is.EqualTo(NebulaDna.ReflectionMist));
        Assert.That(restored.Look, Is.EqualTo(SkyV7Look.BipolarWings));
        Assert.That(restored.Wings, Is.EqualTo(new SkyV7Wings(0.37, 2, 1, -35)));
        Assert.That(restored.PaletteCatalogVersion, Is.EqualTo(NebulaPaletteCatalog.Version2));
        Assert.That(restored.FamilyId, Is.EqualTo("Azure"));
        // ShapeSeed is ulong?, so the expected tuple casts 311 to match the nullable element type.
        Assert.That((restored.RegionSeed, restored.ShapeSeed, restored.SectorSeed), Is.EqualTo((202UL, (ulong?)311UL, 1UL)));
        Assert.That(restored.Shape!.AzimuthDegrees, Is.EqualTo(-16.4));
        Assert.That(restored.Shape.ElevationDegrees, Is.EqualTo(6.4));
        Assert.That(restored.Shape.Distance, Is.EqualTo(2.2));
        Assert.That(restored.Shape.EdgeAngleDegrees, Is.EqualTo(0));
        // The baseline shape never sets BendAmplitude, so it must come back null rather than 0.
        // Presence survives the round trip separately from the value.
        Assert.That(restored.Shape.BendAmplitude, Is.Null);
        Assert.That(restored.Illuminator!.Direction, Is.EqualTo(original.Illuminator!.Direction));
        Assert.That(restored.Illuminator.TemperatureKelvin, Is.EqualTo(25000));
        // Galaxies are compared in order, field by field, as tuples, because galaxy order is
        // significant (see the GalaxyOrder hash case).
        Assert.That(
            restored.Galaxies.Select(g => (g.Kind, g.Direction, g.AngularSizeDegrees, g.InclinationDegrees,
                g.PositionAngleDegrees, g.Brightness, g.Seed)),
            Is.EqualTo(original.Galaxies.Select(g => (g.Kind, g.Direction, g.AngularSizeDegrees, g.InclinationDegrees,
                g.PositionAngleDegrees, g.Brightness, g.Seed))));
        Assert.That(restored.Stars, Is.EqualTo(original.Stars));
        Assert.That(restored.PrimaryCelestialObjectId, Is.EqualTo("sun:main"));
        Assert.That(restored.SpeedSetId, Is.EqualTo("none"));

        // Objects are looked up by id, not by position, because the codec's output does not depend
        // on the authored celestial order.
        var sun = restored.CelestialObjects.Single(o => o.Id == "sun:main");
        Assert.That((sun.Archetype, sun.Direction, sun.AngularRadius, sun.CompositionPriority), Is.EqualTo(
            (CelestialArchetype.GiantStar, SunDirection, 0.0873, 100)));
        Assert.That((sun.Emission.RadianceVersion, sun.Emission.TemperatureKelvin, sun.Emission.LinearColor,
                sun.Emission.RelativeLuminosity),
            Is.EqualTo((SkyContractVersions.Radiance, 25000.0, new SkyColor(0.379, 0.512, 1), 1.0)));
        // The appearance must match a freshly built default one value for value. Without an
        // authored color, AuthoredColor stays null.
        Assert.That(sun.Appearance!.Values(), Is.EqualTo(Sun().Appearance!.Values()));
        Assert.That(sun.Appearance!.AuthoredColor, Is.Null);

        var planet = restored.CelestialObjects.Single(o => o.Id == "planet:main");
        Assert.That((planet.Planet!.SurfaceProfile, planet.Planet.SurfaceSeed, planet.Planet.AtmosphereDepth),
            Is.EqualTo(("ice:azure", 21UL, 0.04)));
        // The planet had no appearance, and it must not gain one on decode.
        Assert.That(planet.Appearance, Is.Null);
    }

    [Test]
    public void RoundTrip_KeepsRingsAuthoredColorAndArchetypeLookWithoutOptionalParts()
    {
        var ring = new OrientedRingData("ring:ice", 1.4, 2.2, Unit(0.1, 1, 0.2), 0.6);
        // Turns off every optional part at once: Archetype look with null wings, no shape seed,
        // shape or illuminator, and an empty galaxy list. ShockVeil is valid here only because
        // wings are null (see WingsOnShockVeil).
        var input = SevernyLike() with
        {
            Dna = NebulaDna.ShockVeil,
            Look = SkyV7Look.Archetype,
            Wings = null,
            ShapeSeed = null,
            Shape = null,
            Illuminator = null,
            Galaxies = [],
            CelestialObjects =
            [
                Sun(SunAppearanceWith(0, 2.5, new SkyColor(1, 0.8, 0.6))),
                Planet("ice:azure", 21, 0.04, new[] { ring })
            ]
        };
        var restored = SkyV7InputCodec.Deserialize(SkyV7InputCodec.Serialize(input));

        // Absent parts must decode as null, not as zero-filled objects. The casts give the tuple
        // nullable element types so that null compares correctly.
        Assert.That((restored.Look, restored.Wings, restored.ShapeSeed, restored.Shape, restored.Illuminator),
            Is.EqualTo((SkyV7Look.Archetype, (SkyV7Wings?)null, (ulong?)null, (NebulaShape?)null,
                (NebulaIlluminatorSource?)null)));
        Assert.That(restored.Galaxies, Is.Empty);

        var sun = restored.CelestialObjects.Single(o => o.Id == "sun:main");
        Assert.That(sun.Appearance!.Brightness, Is.EqualTo(2.5));
        Assert.That(sun.Appearance.AuthoredColor, Is.EqualTo(new SkyColor(1, 0.8, 0.6)));

        var restoredRing = restored.CelestialObjects.Single(o => o.Id == "planet:main").Planet!.Rings
            .Single();
        Assert.That(
            (restoredRing.MaterialProfile, restoredRing.InnerRadius, restoredRing.OuterRadius,
                restoredRing.Normal, restoredRing.Opacity),
            Is.EqualTo((ring.MaterialProfile, ring.InnerRadius, ring.OuterRadius, ring.Normal, ring.Opacity)));
    }

    [Test]
    public void SameInput_GivesSameBytesAndHash_AndCelestialOrderDoesNotMatter()
    {
        var original = SevernyLike();
        // The same celestial objects in reverse order.
        var other = SevernyLike() with
        {
            CelestialObjects = [Planet(), Sun()]
        };

        // Equal bytes show that the codec writes celestial objects in an order independent of the
        // list. The hash therefore cannot depend on authoring order.
        Assert.That(SkyV7InputCodec.Serialize(other), Is.EqualTo(SkyV7InputCodec.Serialize(original)));
        Assert.That(SkyV7InputHash.Of(other), Is.EqualTo(SkyV7InputHash.Of(original)));
        // The hash value is a 64-character string.
        Assert.That(SkyV7InputHash.Of(original).Value, Has.Length.EqualTo(64));
    }

    [Test]
    public void SevernyLikeRecord_FitsTheB2Limit()
    {
        var bytes = SkyV7InputCodec.Serialize(SevernyLike());

        // Prints the actual record size to the progress output, so growth of the record is visible
        // in runs.
        TestContext.Progress.WriteLine($"SkyV7Input «как у Северного»: {bytes.Length} байт");

        // 64 * 1024 = 65536 bytes is the codec's hard limit. The baseline sky must stay within
        // 4096 bytes, one sixteenth of it.
        Assert.That(SkyV7InputCodec.MaxRecordBytes, Is.EqualTo(64 * 1024));
        Assert.That(bytes.Length, Is.LessThanOrEqualTo(4096));
    }

    [TestCaseSource(nameof(ViewFieldChanges))]
    public void ViewField_ChangesTheHash(Func<SkyV7Input, SkyV7Input> prepare,
        Func<SkyV7Input, SkyV7Input> change)
    {
        // Базовый вход того же вида полон и годен.
        var baseline = prepare(SevernyLike());
        // The prepared baseline must itself be valid. Otherwise a hash difference could come from
        // an input that would never be accepted.
        Assert.That(SkyV7InputValidator.Validate(baseline).IsValid, Is.True);

        var changed = change(baseline);
        var result = SkyV7InputValidator.Validate(changed);
        Assert.That(result.IsValid, Is.True, string.Join("; ", result.Errors));
        // Both inputs are valid, so the test shows that a legal edit of one field alone moves the
        // hash.
        Assert.That(SkyV7InputHash.Of(changed), Is.Not.EqualTo(SkyV7InputHash.Of(baseline)));
    }

    /// <summary>
    /// Wraps one hash case. prepare defaults to identity, so most cases start from SevernyLike
    /// unchanged. The name prefix groups the cases in the runner.
    /// </summary>
    internal static TestCaseData HashChanges(string name, Func<SkyV7Input, SkyV7Input> change,
        Func<SkyV7Input, SkyV7Input>? baseline = null)
    {
        Func<SkyV7Input, SkyV7Input> same = i => i;
        return new TestCaseData(baseline ?? same, change).SetName($"HashChanges_{name}");
    }

    private static IEnumerable<TestCaseData> ViewFieldChanges()
    {
        // Baseline for the bend cases: SerpentineVeil with Archetype look and no wings, and a
        // shape whose bend fields are present (amplitude 0.2, 2 half-waves), so each can be
        // changed alone.
        Func<SkyV7Input, SkyV7Input> bent = i => i with
        {
            Dna = NebulaDna.SerpentineVeil,
            Look = SkyV7Look.Archetype,
            Wings = null,
            Shape = new NebulaShape
            {
                AzimuthDegrees = -16.4,
                BendAmplitude = 0.2,
                BendHalfWaves = 2
            }
        };

        yield return HashChanges("ShapeBendAmplitude",
            i => i with
            {
                Shape = new NebulaShape
                {
                    AzimuthDegrees = -16.4,
                    BendAmplitude = 0.21,
                    BendHalfWaves = 2
                }
            }, baseline: bent);
        yield return HashChanges("ShapeBendHalfWaves",
            i => i with
            {
                Shape = new NebulaShape
                {
                    AzimuthDegrees = -16.4,
                    BendAmplitude = 0.2,
                    BendHalfWaves = 2.5
                }
            }, baseline: bent);
        yield return HashChanges("Dna",
            i => i with { Dna = NebulaDna.PlanetaryShell });
        // Switching to Archetype also drops the wings, because wings under the Archetype look are
        // invalid (WingsOnArchetypeLook).
        yield return HashChanges("Look",
            i => i with { Look = SkyV7Look.Archetype, Wings = null });
        yield return HashChanges("WingsLobe", i => i with { Wings = i.Wings! with { LobeSeparation = 0.38 } });
        yield return HashChanges("WingsGain", i => i with { Wings = i.Wings! with { Gain = 2.1 } });
        yield return HashChanges("WingsFormScale",
            i => i with { Wings = i.Wings! with { FormScale = 1.1 } });
        yield return HashChanges("WingsTilt",
            i => i with { Wings = i.Wings! with { TiltDegrees = -34 } });
        // Catalog version and family change together, so the pair stays valid under the validity
        // assertion.
        yield return HashChanges("PaletteCatalog",
            i => i with
            {
                PaletteCatalogVersion = 1,
                FamilyId = "IndigoDust"
            });
        yield return HashChanges("Family", i => i with { FamilyId = "Emerald" });
        yield return HashChanges("RegionSeed", i => i with { RegionSeed = 203 });
        yield return HashChanges("ShapeSeed", i => i with { ShapeSeed = 312 });
        // Absent and present seeds must hash differently, not just different seed values.
        yield return HashChanges("ShapeSeedAbsent", i => i with { ShapeSeed = null });
        yield return HashChanges("SectorSeed", i => i with { SectorSeed = 2 });
        yield return HashChanges("ShapeAzimuth",
            i => i with
            {
                Shape = new NebulaShape
                    { AzimuthDegrees = -16.5, ElevationDegrees = 6.4, Distance = 2.2, EdgeAngleDegrees = 0 }
            });
        yield return HashChanges("ShapeElevation",
            i => i with
            {
                Shape = new NebulaShape
                    { AzimuthDegrees = -16.4, ElevationDegrees = 6.5, Distance = 2.2, EdgeAngleDegrees = 0 }
            });
        yield return HashChanges("ShapeDistance",
            i => i with
            {
                Shape = new NebulaShape
                    { AzimuthDegrees = -16.4, ElevationDegrees = 6.4, Distance = 2.3, EdgeAngleDegrees = 0 }
            });
        yield return HashChanges("ShapeEdgeAngle",
            i => i with
            {
                Shape = new NebulaShape
                    { AzimuthDegrees = -16.4, ElevationDegrees = 6.4, Distance = 2.2, EdgeAngleDegrees = 1 }
            });
        // EdgeAngleDegrees is left unset. The baseline holds an explicit 0, so the hash must tell
        // an absent value from a present zero.
        yield return HashChanges("ShapeEdgeAngleAbsent",
            i => i with
            {
                Shape = new NebulaShape
                    { AzimuthDegrees = -16.4, ElevationDegrees = 6.4, Distance = 2.2 }
            });
        yield return HashChanges("ShapeAbsent", i => i with { Shape = null });
        // A nearby but distinct unit direction, built with Unit so that it stays valid.
        yield return HashChanges("IlluminatorDirection",
            i => i with { Illuminator = new NebulaIlluminatorSource(Unit(-0.25, 0.09, 0.96), 25000) });
        yield return HashChanges("IlluminatorTemperature",
            i => i with { Illuminator = new NebulaIlluminatorSource(SunDirection, 24000) });
        yield return HashChanges("IlluminatorAbsent", i => i with { Illuminator = null });
        yield return HashChanges("GalaxyKind",
            i => i with
            {
                Galaxies = new[] { Galaxy(GalaxyKind.Irregular, null, 9.4, 25, 309.1, 1.3, BeyondDoublePrecision), EdgeOnGalaxy() }
            });
        yield return HashChanges("GalaxyDirection",
            i => i with
            {
                Galaxies = new[]
                {
                    Galaxy(GalaxyKind.Spiral, Unit(-0.97, -0.14, -0.19), 9.4, 25, 309.1, 1.3, BeyondDoublePrecision),
                    EdgeOnGalaxy()
                }
            });
        yield return HashChanges("GalaxySize",
            i => i with
            {
                Galaxies = new[] { Galaxy(GalaxyKind.Spiral, null, 9.5, 25, 309.1, 1.3, BeyondDoublePrecision), EdgeOnGalaxy() }
            });
        yield return HashChanges("GalaxyInclination",
            i => i with
            {
                Galaxies = new[] { Galaxy(GalaxyKind.Spiral, null, 9.4, 26, 309.1, 1.3, BeyondDoublePrecision), EdgeOnGalaxy() }
            });
        yield return HashChanges("GalaxyPositionAngle",
            i => i with
            {
                Galaxies = new[] { Galaxy(GalaxyKind.Spiral, null, 9.4, 25, 309.2, 1.3, BeyondDoublePrecision), EdgeOnGalaxy() }
            });
        yield return HashChanges("GalaxyBrightness",
            i => i with
            {
                Galaxies = new[] { Galaxy(GalaxyKind.Spiral, null, 9.4, 25, 309.1, 1.4, BeyondDoublePrecision), EdgeOnGalaxy() }
            });
        yield return HashChanges("GalaxySeed",
            i => i with
            {
                Galaxies = new[] { Galaxy(GalaxyKind.Spiral, null, 9.4, 25, 309.1, 1.3, BeyondDoublePrecision + 1), EdgeOnGalaxy() }
            });
        // The same two galaxies swapped. Unlike celestial objects, galaxy order is part of the
        // record and must change the hash.
        yield return HashChanges("GalaxyOrder",
            i => i with { Galaxies = new[] { EdgeOnGalaxy(), Galaxy(GalaxyKind.Spiral, null, 9.4, 25, 309.1, 1.3, BeyondDoublePrecision) } });
        // Dropping the edge-on galaxy checks that the count itself is hashed.
        yield return HashChanges("GalaxyCount",
            i => i with { Galaxies = new[] { Galaxy(GalaxyKind.Spiral, null, 9.4, 25, 309.1, 1.3, BeyondDoublePrecision) } });
        yield return HashChanges("StarSeed", i => i with { Stars = i.Stars with { Seed = i.Stars.Seed + 1 } });
        yield return HashChanges("StarDensity",
            i => i with { Stars = i.Stars with { Density = 1.31 } });
        yield return HashChanges("StarHotFraction",
            i => i with { Stars = i.Stars with { HotFraction = 0.36 } });
        yield return HashChanges("SunArchetype",
            i => WithSun(i, Sun(archetype: CelestialArchetype.MainSequenceStar)));
        yield return HashChanges("SunDirection",
            i => WithSun(i, Sun(direction: Unit(-0.26, 0.09, 0.96))));
        yield return HashChanges("SunRadius",
            i => WithSun(i, Sun(radius: 0.09)));
        yield return HashChanges("SunPriority",
            i => WithSun(i, Sun(priority: 99)));
        yield return HashChanges("SunTemperature",
            i => WithSun(i, Sun(temperature: 24000)));
        yield return HashChanges("SunLinearColor",
            i => WithSun(i, Sun(linear: new SkyColor(0.38, 0.512, 1))));
        yield return HashChanges("SunLuminosity",
            i => WithSun(i, Sun(luminosity: 1.1)));
        // The baseline animation is Static. The next three cases change both fields, only the
        // phase offset, or only the period, so each field is covered on its own.
        yield return HashChanges("SunAnimation",
            i => WithSun(i, Sun(animation: new CelestialAnimation("sky-animation-v1", 0.25, 30))));
        yield return HashChanges("SunAnimationPhaseOffset01",
            i => WithSun(i, Sun(animation: new CelestialAnimation("sky-animation-v1", 0.25, 0))));
        yield return HashChanges("SunAnimationPeriodSeconds",
            i => WithSun(i, Sun(animation: new CelestialAnimation("sky-animation-v1", 0, 30))));
        yield return HashChanges("SunLimbDarkening",
            i => WithSun(i, Sun(SunAppearanceWith(1, 0.5))));
        yield return HashChanges("SunAppearanceSeed",
            i => WithSun(i, Sun(SunAppearanceWith(19, 25))));
        // Index 0 is set to 0.95, the default brightness, so only the authored color differs from
        // the baseline.
        yield return HashChanges("SunAuthoredColor",
            i => WithSun(i, Sun(SunAppearanceWith(0, 0.95, new SkyColor(1, 0.9, 0.8)))));
        // Remaining appearance fields, addressed by Values() index with a changed value. Foreach
        // variables are fresh on each iteration, so each lambda captures its own index and value.
        foreach (var (name, index, value) in new[]
                 {
                     ("Brightness", 0, 1.05), ("CoronaIntensity", 2, 0.5),
                     ("CoronaOuterRadius", 3, 1.9), ("CoronaIrregularity", 4, 0.7),
                     ("HaloIntensity", 5, 1.0), ("HaloRadius", 6, 4.1),
                     ("MaxRadiance", 7, 1.1), ("CoreWhite", 8, 1.3),
                     ("SurfaceStrength", 9, 1.0), ("SurfaceScale", 10, 8.1),
                     ("SurfaceOctaves", 11, 2), ("GranulationContrast", 12, 0.5),
                     ("LaneStrength", 13, 0.8), ("CellScale", 14, 1.6),
                     ("CellContrast", 15, 0.1), ("SpotAmount", 16, 0.25),
                     ("SpotScale", 17, 2.6), ("FaculaeAmount", 18, 0.6)
                 })
        {
            yield return HashChanges("SunAppearance" + name,
                i => WithSunAppearance(i, SunAppearanceWith(index, value)));
        }

        yield return HashChanges("SunAppearanceAbsent",
            i => WithSunAppearance(i, null!));
        // The reverse direction: the baseline sun has no appearance, and the change adds the
        // default one. Presence alone is shown to matter both ways.
        yield return HashChanges("SunAppearancePresent",
            i => WithSunAppearance(i, Sun().Appearance!),
            baseline: i => WithSunAppearance(i, null!));
        yield return HashChanges("PlanetProfile", i => WithPlanet(i,
            Planet("rocky:crimson-ash", 21, 0.04)));
        yield return HashChanges("PlanetSeed", i => WithPlanet(i,
            Planet("ice:azure", 22, 0.04)));
        yield return HashChanges("PlanetAtmosphere", i => WithPlanet(i,
            Planet("ice:azure", 21, 0.05)));
        // Adds a single ring to a planet that had none.
        yield return HashChanges("PlanetRing", i => WithPlanet(i,
            Planet("ice:azure", 21, 0.04, new[]
            {
                new OrientedRingData("ring:ice", 1.4, 2.2, Unit(0, 1, 0),
                    0.6)
            })));
        // Ringed baseline for the ring cases below. Each case changes exactly one ring field
        // against it.
        Func<SkyV7Input, SkyV7Input> ringed = i => WithPlanet(i,
            Planet("ice:azure", 21, 0.04, new[]
            {
                new OrientedRingData("ring:ice", 1.4, 2.2, Unit(0, 1, 0),
                    0.6)
            }));
        yield return HashChanges("RingMaterialProfile", i => WithPlanet(i,
            Planet("ice:azure", 21, 0.04, new[]
            {
                new OrientedRingData("ring:rock", 1.4, 2.2, Unit(0, 1, 0),
                    0.6)
            })), baseline: ringed);
        yield return HashChanges("RingInnerRadius", i => WithPlanet(i,
            Planet("ice:azure", 21, 0.04, new[]
            {
                new OrientedRingData("ring:ice", 1.5, 2.2, Unit(0, 1, 0),
                    0.6)
            })), baseline: ringed);
        yield return HashChanges("RingOuterRadius", i => WithPlanet(i,
            Planet("ice:azure", 21, 0.04, new[]
            {
                new OrientedRingData("ring:ice", 1.4, 2.3, Unit(0, 1, 0),
                    0.6)
            })), baseline: ringed);
        yield return HashChanges("RingNormal", i => WithPlanet(i,
            Planet("ice:azure", 21, 0.04, new[]
            {
                new OrientedRingData("ring:ice", 1.4, 2.2, Unit(0.1, 1, 0),
                    0.6)
            })), baseline: ringed);
        yield return HashChanges("RingOpacity", i => WithPlanet(i,
            Planet("ice:azure", 21, 0.04, new[]
            {
                new OrientedRingData("ring:ice", 1.4, 2.2, Unit(0, 1, 0),
                    0.7)
            })), baseline: ringed);
        // Baseline with a second planet (a clone under a new id) and a moon, so the moon's parent
        // can move to another existing planet.
        Func<SkyV7Input, SkyV7Input> withMoon = i => i with
        {
            CelestialObjects =
            [
                Sun(),
                Planet(),
                WithId(Planet(), "planet:second"),
                Moon()
            ]
        };
        yield return HashChanges("MoonParentCelestialObjectId",
            i => i with
            {
                CelestialObjects = i.CelestialObjects
                    .Select(o => o.Id == "moon:main" ? Moon(parent: "planet:second", profile: "moon:grey") : o)
                    .ToArray()
            }, baseline: withMoon);
        yield return HashChanges("MoonSurfaceProfile",
            i => i with
            {
                CelestialObjects = i.CelestialObjects
                    .Select(o => o.Id == "moon:main" ? Moon(parent: "planet:main", profile: "moon:ice") : o)
                    .ToArray()
            }, baseline: withMoon);
        // The baseline adds a second sun, so the primary can move to an id that exists and is a
        // star. PrimaryIsPlanet and PrimaryMissing show that the other choices are rejected.
        yield return HashChanges("PrimaryCelestialObjectId",
            i => i with { PrimaryCelestialObjectId = "sun:second" },
            baseline: i => i with
            {
                CelestialObjects =
                [
                    Sun(),
                    WithId(Sun(), "sun:second"),
                    Planet()
                ]
            });
        // Removes the planet and leaves only the sun, which remains a valid primary.
        yield return HashChanges("CelestialAbsent", i => i with { CelestialObjects = [Sun()] });
    }

    [Test]
    public void FourVersions_LeadTheCanonicalBytes_AndTheSpeedSetIdEndsThem()
    {
        // schema, generator, speed set, star algorithm → SpeedSetId.
        var bytes = SkyV7InputCodec.Serialize(SevernyLike());

        // BitConverter reads in machine order, so the offsets below match the record only on a
        // little-endian machine.
        Assert.That(BitConverter.IsLittleEndian);
        // The header is four 32-bit integers at offsets 0, 4, 8 and 12, so any record shorter than
        // 16 bytes cannot hold it.
        Assert.That(BitConverter.ToInt32(bytes, 0), Is.EqualTo(SkyV7Versions.Schema));
        Assert.That(BitConverter.ToInt32(bytes, 4), Is.EqualTo(SkyV7Versions.Generator));
        Assert.That(BitConverter.ToInt32(bytes, 8), Is.EqualTo(SkyV7Versions.SpeedSet));
        Assert.That(BitConverter.ToInt32(bytes, 12), Is.EqualTo(SkyV7Versions.StarAlgorithm));

        // The speed set id is the last field: its UTF-8 bytes end the record, with a 4-byte length
        // just before them. For "none" that is a length of 4 followed by 4 bytes of text.
        var id = Encoding.UTF8.GetBytes(SkyV7SpeedSets.NotSelected);
        Assert.That(bytes.Skip(bytes.Length - id.Length), Is.EqualTo(id));
        Assert.That(BitConverter.ToInt32(bytes, bytes.Length - id.Length - 4), Is.EqualTo(id.Length));

        // Другая версия генератора: хеш обязан разойтись.
        var otherHeader = (byte[])bytes.Clone();
        // Flips the low bit of the generator slot's first byte, turning 2 into 3.
        // FromCanonicalBytes accepts the edited bytes and gives a different hash, so the version
        // is part of what is hashed.
        otherHeader[4] ^= 0b1;
        Assert.That(SkyV7InputHash.FromCanonicalBytes(otherHeader),
            Is.Not.EqualTo(SkyV7InputHash.FromCanonicalBytes(bytes)));
    }

    [Category("LeftOut")]
    [Test]
    public void SevernyLikeHash_MatchesTheFrozenGolden()
    {
        // A frozen value. Any change to the baseline or to the byte layout changes it.
        Assert.That(SkyV7InputHash.Of(SevernyLike()).Value, Is.EqualTo(SevernyLikeGoldenHash));

        var oldHeader = SkyV7InputCodec.Serialize(SevernyLike());
        // Writes Schema, which is 1, over the generator slot at offset 4. This gives a record with
        // generator 1 whose hash must equal a second frozen value.
        BitConverter.GetBytes(SkyV7Versions.Schema).CopyTo(oldHeader, 4);
        Assert.That(SkyV7InputHash.FromCanonicalBytes(oldHeader).Value,
            Is.EqualTo("c22011fafc19c9f0335052d9e448e79959241ecd87cce9e7b5569bfd936028ff"));
    }

    private const string SevernyLikeGoldenHash =
        "f65f107428817f2ff8bdfb898b8bf28445fc965e21db096d41e7bca6f9b142db";

    /// <summary>
    /// Six cases per seed: region, shape, sector, stars, one galaxy, and the planet surface seed.
    /// Each case carries a setter and a getter for the field under test.
    /// </summary>
    private static IEnumerable<TestCaseData> SeedFields()
    {
        foreach (var seed in EdgeSeeds)
        {
            yield return new TestCaseData(seed, "region", (SkyV7Input i, ulong s) => i with { RegionSeed = s },
                    (SkyV7Input i) => i.RegionSeed)
                .SetName($"Seed_Region_{seed}");
            yield return new TestCaseData(seed, "shape", (SkyV7Input i, ulong s) => i with { ShapeSeed = s },
                    (SkyV7Input i) => i.ShapeSeed!.Value)
                .SetName($"Seed_Shape_{seed}");
            yield return new TestCaseData(seed, "sector", (SkyV7Input i, ulong s) => i with { SectorSeed = s },
                    (SkyV7Input i) => i.SectorSeed)
                .SetName($"Seed_Sector_{seed}");
            yield return new TestCaseData(seed, "stars", (SkyV7Input i, ulong s) => i with
                    { Stars = i.Stars with { Seed = s } },
                    (SkyV7Input i) => i.Stars.Seed)
                .SetName($"Seed_Stars_{seed}");
            // The galaxy list is cut to one, so Galaxies[0] is the galaxy under test.
            yield return new TestCaseData(seed, "galaxy", (SkyV7Input i, ulong s) => i with
                {
                    Galaxies = new[] { Galaxy(GalaxyKind.Spiral, null, 9.4, 25, 309.1, 1.3, s) }
                },
                (SkyV7Input i) => i.Galaxies[0].Seed).SetName($"Seed_Galaxy_{seed}");
            // The planet is found as the only object with planet data; the sun carries none.
            yield return new TestCaseData(seed, "planet",
                    (SkyV7Input i, ulong s) => WithPlanet(i, Planet("ice:azure", s, 0.04)),
                    (SkyV7Input i) => i.CelestialObjects.Single(o => o.Planet is not null).Planet!.SurfaceSeed)
                .SetName($"Seed_Planet_{seed}");
        }
    }

    [TestCaseSource(nameof(SeedFields))]
    public void Seed_SurvivesTheRoundTripExactly(ulong seed, string field, Func<SkyV7Input, ulong, SkyV7Input> set,
        Func<SkyV7Input, ulong> get)
    {
        var bytes = SkyV7InputCodec.Serialize(set(SevernyLike(), seed));

        // Exact ulong equality. Any rounding on the way would fail for the large edge values.
        Assert.That(get(SkyV7InputCodec.Deserialize(bytes)), Is.EqualTo(seed), field);
        // The seed's eight little-endian bytes must appear verbatim in the record, which shows it
        // is stored as a raw 64-bit integer.
        Assert.That(IndexOf(bytes, BitConverter.GetBytes(seed)),
            Is.GreaterThanOrEqualTo(0), field);
    }

    private static int IndexOf(byte[] haystack, byte[] needle, int from = 0)
    {
        // Linear scan that returns the first match at or after from, or -1. The bound stops where
        // fewer than needle.Length bytes remain. An empty needle matches at from.
        for (var i = from; i <= haystack.Length - needle.Length; i++)
        {
            if (haystack.AsSpan(i, needle.Length).SequenceEqual(needle))
            {
                return i;
            }
        }

        return -1;
    }

    private static byte[] Patch(byte[] bytes, double from, double to)
    {
        var patched = (byte[])bytes.Clone();
        // Only the first occurrence is patched. For example, 1.3 is both the first galaxy's
        // brightness and the star density, and whichever comes first in the record gets replaced.
        // The tests that use this expect the same error either way.
        var at = IndexOf(patched, BitConverter.GetBytes(from));

        // Fails with a clear message if the value is missing, rather than letting CopyTo write at
        // index -1.
        Assert.That(at, Is.GreaterThanOrEqualTo(0), $"{from} not found in the record");
        BitConverter.GetBytes(to).CopyTo(patched, at);
        return patched;
    }

    /// <summary>
    /// Assert.Throws fails the test unless SkySerializationException is thrown. The helper returns
    /// the exception's code so that cases can compare codes directly.
    /// </summary>
    private static string DecodeError(byte[] bytes) =>
        Assert.Throws<SkySerializationException>(() => SkyV7InputCodec.Deserialize(bytes))!.Code;

    private static string EncodeError(SkyV7Input input) =>
        Assert.Throws<SkySerializationException>(() => SkyV7InputCodec.Serialize(input))!.Code;

    [TestCase(0, SkyV7InputCodes.UnknownSchemaVersion)]
    [TestCase(4, SkyV7InputCodes.UnknownGeneratorVersion)]
    [TestCase(8, SkyV7InputCodes.UnknownSpeedSetVersion)]
    [TestCase(12, SkyV7InputCodes.UnknownStarAlgorithmVersion)]
    public void Decode_UnknownVersion_IsRejected(int offset, string code)
    {
        var bytes = SkyV7InputCodec.Serialize(SevernyLike());
        // Adds one to the int at the offset, e.g. generator 2 becomes 3. Each header slot must map
        // to its own error code.
        BitConverter.GetBytes(BitConverter.ToInt32(bytes, offset) + 1).CopyTo(bytes, offset);

        Assert.That(DecodeError(bytes), Is.EqualTo(code));
    }

    [Test]
    public void Encode_UnknownVersion_IsRejected()
    {
        // The encoder checks all four versions as well: schema 2, generator 0, speed set 2 and
        // star algorithm 2 each produce the code for their slot.
        Assert.That(EncodeError(SevernyLike() with { SchemaVersion = 2 }),
            Is.EqualTo(SkyV7InputCodes.UnknownSchemaVersion));
        Assert.That(EncodeError(SevernyLike() with { GeneratorVersion = 0 }),
            Is.EqualTo(SkyV7InputCodes.UnknownGeneratorVersion));
        Assert.That(EncodeError(SevernyLike() with { SpeedSetVersion = 2 }),
            Is.EqualTo(SkyV7InputCodes.UnknownSpeedSetVersion));
        Assert.That(EncodeError(SevernyLike() with { StarAlgorithmVersion = 2 }),
            Is.EqualTo(SkyV7InputCodes.UnknownStarAlgorithmVersion));
    }

    [Test]
    public void NaN_IsRejected()
    {
        // The decode side patches the stored 0.37 to NaN bits, which puts into the record a value
        // the encoder would never write.
        var input = SevernyLike();

        // 0.37 — LobeSeparation крыльев Северного.
        Assert.That(DecodeError(Patch(SkyV7InputCodec.Serialize(input), 0.37, double.NaN)),
            Is.EqualTo(SkyV7InputCodes.NonFiniteNumber));
        // Encode side: an object holding NaN is refused before any bytes are produced.
        Assert.That(EncodeError(input with { Wings = input.Wings! with { LobeSeparation = double.NaN } }),
            Is.EqualTo(SkyV7InputCodes.NonFiniteNumber));
    }

    [Test]
    public void Infinity_IsRejected()
    {
        var input = SevernyLike();

        // Whichever 1.3 occurs first becomes +infinity; the encode side below uses negative
        // infinity. Both must give NonFiniteNumber.
        Assert.That(DecodeError(Patch(SkyV7InputCodec.Serialize(input), 1.3, double.PositiveInfinity)),
            Is.EqualTo(SkyV7InputCodes.NonFiniteNumber));
        Assert.That(EncodeError(input with { Stars = input.Stars with { Density = double.NegativeInfinity } }),
            Is.EqualTo(SkyV7InputCodes.NonFiniteNumber));
    }

    [TestCase(3)]
    [TestCase(-1)]
    [TestCase(int.MaxValue)]
    public void Decode_WrongCount_IsRejected(int count)
    {
        var bytes = SkyV7InputCodec.Serialize(SevernyLike());
        // Finds the first galaxy by its x component, then steps back over the one byte before it
        // and the 4-byte count before that. The assertion that the count reads 2 guards this
        // layout.
        var at = IndexOf(bytes, BitConverter.GetBytes(-0.9718792017615411)) - 1 - 4;

        Assert.That(BitConverter.ToInt32(bytes, at), Is.EqualTo(2));
        BitConverter.GetBytes(count).CopyTo(bytes, at);
        // 3 is above the two-galaxy maximum, -1 is negative, and int.MaxValue is far more than the
        // remaining bytes could hold. All three must be rejected as a count.
        Assert.That(DecodeError(bytes), Is.EqualTo(SkyV7InputCodes.InvalidCount));
    }

    [Test]
    public void Encode_TooManyGalaxies_IsRejectedAsWrongCount()
    {
        // The encoder enforces the same two-galaxy limit with the same code as the decoder.
        Assert.That(EncodeError(SevernyLike() with
        {
            Galaxies = new[]
            {
                Galaxy(GalaxyKind.Spiral, null, 9.4, 25, 309.1, 1.3, BeyondDoublePrecision),
                Galaxy(GalaxyKind.Spiral, null, 9.4, 25, 309.1, 1.3, BeyondDoublePrecision),
                Galaxy(GalaxyKind.Spiral, null, 9.4, 25, 309.1, 1.3, BeyondDoublePrecision)
            }
        }), Is.EqualTo(SkyV7InputCodes.InvalidCount));
    }

    [Test]
    public void Decode_TruncatedRecord_IsRejected()
    {
        var bytes = SkyV7InputCodec.Serialize(SevernyLike());

        // Cases in order: one byte short of a full record; 10 bytes, which ends inside the 16-byte
        // version header; and an empty array.
        Assert.That(DecodeError(bytes.Take(bytes.Length - 1).ToArray()),
            Is.EqualTo(SkyV7InputCodes.TruncatedRecord));
        Assert.That(DecodeError(bytes.Take(10).ToArray()), Is.EqualTo(SkyV7InputCodes.TruncatedRecord));
        Assert.That(DecodeError(Array.Empty<byte>()), Is.EqualTo(SkyV7InputCodes.TruncatedRecord));
    }

    [Test]
    public void Decode_TrailingBytes_AreRejected()
    {
        // One extra zero byte after a valid record. The decoder must consume the record exactly.
        Assert.That(DecodeError(SkyV7InputCodec.Serialize(SevernyLike()).Concat(new byte[] { 0 }).ToArray()),
            Is.EqualTo(SkyV7InputCodes.TrailingBytes));
    }

    [Test]
    public void RecordLongerThanB2_IsRejected()
    {
        // 65537 zero bytes give RecordTooLarge, not an unknown schema version, so the size check
        // runs before the header is read.
        Assert.That(DecodeError(new byte[SkyV7InputCodec.MaxRecordBytes + 1]),
            Is.EqualTo(SkyV7InputCodes.RecordTooLarge));

        // Вход, длиннее B2, — и на выходе кодека.
        var longId = new string('s', 65536);
        var sun = Sun();
        // A 65536-character ASCII id is 65536 UTF-8 bytes by itself, so the record exceeds
        // MaxRecordBytes. The primary id points at this object, so size is the only fault.
        var tooLong = new CelestialObject(longId, sun.Archetype, sun.Direction, sun.AngularRadius,
            sun.CompositionPriority, sun.Emission, sun.Animation, null, null) { Appearance = sun.Appearance };

        Assert.That(EncodeError(SevernyLike() with
        {
            CelestialObjects = new[] { tooLong },
            PrimaryCelestialObjectId = longId
        }), Is.EqualTo(SkyV7InputCodes.RecordTooLarge));
    }

    [Test]
    public void NonUnitDirection_IsRejected()
    {
        var input = SevernyLike();

        // With x patched to -0.9, the first galaxy's length is about sqrt(0.81 + 0.0184 + 0.0370)
        // ≈ 0.930, not 1.
        Assert.That(DecodeError(Patch(SkyV7InputCodec.Serialize(input), -0.9718792017615411, -0.9)),
            Is.EqualTo(SkyV7InputCodes.NonUnitDirection));
        // (1, 1, 0) has length √2 ≈ 1.414 and (0, 0, 2) has length 2. The encoder rejects both the
        // illuminator and the sun direction.
        Assert.That(EncodeError(input with
        {
            Illuminator = new NebulaIlluminatorSource(new SkyDirection(1, 1, 0), 25000)
        }), Is.EqualTo(SkyV7InputCodes.NonUnitDirection));
        Assert.That(EncodeError(WithSun(input, Sun(direction: new SkyDirection(0, 0, 2)))),
            Is.EqualTo(SkyV7InputCodes.NonUnitDirection));
    }

    [Test]
    public void Decode_NonCanonicalRecord_IsRejected()
    {
        var bytes = SkyV7InputCodec.Serialize(SevernyLike());

        // 2 вместо 0/1 во флаге присутствия крыльев.
        var flag = (byte[])bytes.Clone();
        // Byte 18 is asserted to be 1 (wings present in the baseline) before it is changed. A
        // value of 2 is rejected as non-canonical rather than read as true.
        Assert.That(flag[18], Is.EqualTo(1), "wings presence flag");
        flag[18] = 2;
        Assert.That(DecodeError(flag), Is.EqualTo(SkyV7InputCodes.NonCanonicalRecord));

        // Отрицательный ноль вместо +0 в угле кромки, что идёт за дистанцией 2.2 и флагом присутствия.
        var pair = BitConverter.GetBytes(2.2).Concat(new byte[] { 1 }).Concat(BitConverter.GetBytes(0d)).ToArray();
        // Searches for 2.2, then presence flag 1, then +0.0, to locate the edge angle that follows
        // the distance.
        var at = IndexOf(bytes, pair);
        Assert.That(at, Is.GreaterThanOrEqualTo(0));

        var negativeZero = (byte[])bytes.Clone();
        // at + 8 skips the distance, + 1 skips the flag, and + 7 reaches the last byte of the
        // little-endian zero, which holds the sign bit. Setting 0x80 there makes -0.0. That equals
        // +0.0 numerically, so only a byte-level canonical check can catch it.
        negativeZero[at + 8 + 1 + 7] = 0b1000_0000;
        Assert.That(DecodeError(negativeZero), Is.EqualTo(SkyV7InputCodes.NonCanonicalRecord));
    }

    /// <summary>
    /// Wraps one meaning-error case as a change applied to the baseline plus the code it must
    /// produce.
    /// </summary>
    internal static TestCaseData Invalid(string name, Func<SkyV7Input, SkyV7Input> change, string code) =>
        new TestCaseData(change, code).SetName($"Invalid_{name}");

    private static IEnumerable<TestCaseData> MeaningErrors()
    {
        // Each case breaks one rule of the valid baseline. These first five give InvalidLook:
        // wings on ShockVeil, BipolarWings without wings, wings under the Archetype look, an
        // undefined look value, and a zero form scale.
        yield return Invalid("WingsOnShockVeil",
            i => i with { Dna = NebulaDna.ShockVeil },
            SkyV7InputCodes.InvalidLook);
        yield return Invalid("WingsLookWithoutWings",
            i => i with { Wings = null },
            SkyV7InputCodes.InvalidLook);
        yield return Invalid("WingsOnArchetypeLook",
            i => i with { Look = SkyV7Look.Archetype },
            SkyV7InputCodes.InvalidLook);
        yield return Invalid("UnknownLook",
            i => i with { Look = (SkyV7Look)9 },
            SkyV7InputCodes.InvalidLook);
        yield return Invalid("WingsScale",
            i => i with { Wings = i.Wings! with { FormScale = 0 } },
            SkyV7InputCodes.InvalidLook);
        yield return Invalid("UnknownDna",
            i => i with { Dna = (NebulaDna)77 },
            SkyV7InputCodes.UnknownNebulaDna);
        yield return Invalid("UnknownFamily",
            i => i with { FamilyId = "Violet" },
            SkyV7InputCodes.UnknownPalette);
        yield return Invalid("UnknownPaletteCatalog",
            i => i with { PaletteCatalogVersion = 9 },
            SkyV7InputCodes.UnknownPalette);
        // A shape with only Distance = 5 set.
        yield return Invalid("ShapeRange",
            i => i with { Shape = new NebulaShape { Distance = 5 } },
            SkyV7InputCodes.InvalidShape);
        yield return Invalid("IlluminatorTemperature",
            i => i with { Illuminator = new NebulaIlluminatorSource(SunDirection, 0) },
            SkyV7InputCodes.InvalidIlluminator);
        yield return Invalid("GalaxyRange",
            i => i with
            {
                Galaxies = new[] { Galaxy(GalaxyKind.Spiral, null, 40, 25, 309.1, 1.3, BeyondDoublePrecision) }
            },
            SkyV7InputCodes.InvalidGalaxies);
        yield return Invalid("StarsHotFraction",
            i => i with { Stars = i.Stars with { HotFraction = 1.5 } },
            SkyV7InputCodes.InvalidStars);
        yield return Invalid("StarsDensity",
            i => i with { Stars = i.Stars with { Density = 0 } },
            SkyV7InputCodes.InvalidStars);
        yield return Invalid("PrimaryIsPlanet",
            i => i with { PrimaryCelestialObjectId = "planet:main" },
            SkyV7InputCodes.InvalidPrimaryCelestial);
        yield return Invalid("PrimaryMissing",
            i => i with { PrimaryCelestialObjectId = "sun:other" },
            SkyV7InputCodes.InvalidPrimaryCelestial);
        // A negative angular radius. The expected code is written as a literal string, not a
        // SkyV7InputCodes constant.
        yield return Invalid("CelestialRadius",
            i => WithSun(i, Sun(radius: -1)),
            "INVALID_CELESTIAL_OBJECT");
        yield return Invalid("UnknownSpeedSet",
            i => i with { SpeedSetId = "aurora" },
            SkyV7InputCodes.UnknownSpeedSet);
    }

    [TestCaseSource(nameof(MeaningErrors))]
    public void InvalidMeaning_IsRejectedWithReason(Func<SkyV7Input, SkyV7Input> change, string code)
    {
        var input = change(SevernyLike());

        // Ошибочный вход не проходит проверку и не сериализуется.
        Assert.That(SkyV7InputValidator.Validate(input).Errors.Select(e => e.Code), Does.Contain(code));
        // The encoder must throw with the same code the validator reports, so an input with a
        // meaning error cannot reach bytes.
        Assert.That(EncodeError(input), Is.EqualTo(code));
    }

    [Test]
    public void Input_HasNoExcludedFields()
    {
        // Property names are checked by substring. SpeedSetVersion, SpeedSetId and SectorSeed
        // contain "Speed" or "Sector", so they are listed as allowed.
        var forbidden = new[]
        {
            "Constellation", "H1", "World", "Hidden", "File", "Path", "Note", "Provenance", "Route",
            "Azimuth", "Velocity", "Speed", "Observer", "Light", "ScopeKey", "Revision", "Sector"
        };
        var allowed = new HashSet<string> { nameof(SkyV7Input.SpeedSetVersion), nameof(SkyV7Input.SpeedSetId),
            nameof(SkyV7Input.SectorSeed) };

        // Only public properties of SkyV7Input are checked; nested types such as NebulaShape,
        // which has AzimuthDegrees, are not.
        foreach (var property in typeof(SkyV7Input).GetProperties())
        {
            if (allowed.Contains(property.Name))
            {
                continue;
            }

            foreach (var word in forbidden)
            {
                Assert.That(property.Name, Does.Not.Contain(word),
                    $"SkyV7Input.{property.Name} looks like an excluded field.");
            }
        }
    }

    [Category("LeftOut")]
    [Test]
    public void ProductionSources_HaveNoUnityJsonReflectionOrProtoDependency()
    {
        var directory = new DirectoryInfo(TestContext.CurrentContext.TestDirectory);
        // Walks up from the test output folder until it finds the directory that contains
        // ALRALOR.sln.
        while (directory is not null &&
               !File.Exists(Path.Combine(directory.FullName, "ALRALOR.sln")))
        {
            // Parent is null at the filesystem root, which ends the loop; the assertion below then
            // fails with "repository root".
            directory = directory.Parent;
        }

        Assert.That(directory, Is.Not.Null, "repository root");

        // Collects every .cs file under src/shared/Sky/V7, including subfolders.
        var sources = Directory.EnumerateFiles(Path.Combine(directory!.FullName, "src", "shared", "Sky", "V7"),
            "*.cs", SearchOption.AllDirectories).ToArray();

        Assert.That(sources, Is.Not.Empty);

        var forbidden = new[] { "UnityEngine", "System.Text.Json", "System.Reflection", "Google.Protobuf" };

        foreach (var path in sources)
        {
            var text = File.ReadAllText(path);
            foreach (var dependency in forbidden)
            {
                // A plain substring check, so even a comment or string that names a dependency
                // fails the test.
                Assert.That(text, Does.Not.Contain(dependency), $"{path} depends on {dependency}.");
            }

            // Every source file needs a sibling .meta file next to it.
            Assert.That(File.Exists(path + ".meta"), Is.True, $"{path} needs a Unity .meta file.");
        }
    }
}
