/*
 * Tests that a nebula's optional shape seed and shape feed through region derivation, recipe
 * validation, the binary codec and the smooth-background bake hash. Three helpers build the
 * inputs: a derived region with a fixed region seed, a nebula component, and a full sector recipe
 * that wraps it. Every other recipe field is held fixed, so any difference a test sees comes from
 * the nebula arguments alone.
 */
using System;
using System.Linq;
using NUnit.Framework;
using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Generation;
using ALRALOR.Shared.Sky.V5.Identity;
using ALRALOR.Shared.Sky.V5.Serialization;

namespace ALRALOR.Shared.Tests.Sky.V5.Bake;

using Math = System.Math;

/// <summary>
/// The nebula's SHAPE: WHERE it sits (<see cref="NebulaShape.AzimuthDegrees"/>/<see cref="NebulaShape.ElevationDegrees"/>,
/// over <see cref="NebulaShape.Distance"/>) and its edge angle (<see cref="NebulaShape.EdgeAngleDegrees"/>).
/// The shape seed and the shape both change the nebula and are part of the bake key.
/// </summary>
[TestFixture]
public sealed class NebulaShapeContractTests
{
    /// <summary>
    /// Region seed 202, the IndigoDust palette and the default layout are fixed; shapeSeed and
    /// shape pass through unchanged, and null leaves each one out of the recipe.
    /// </summary>
    private static NebulaRegion Region(NebulaDna dna, ulong? shapeSeed = null, NebulaShape? shape = null)
    {
        NebulaRegionRecipe recipe =
            new(202UL, dna, NebulaPaletteCatalog.IndigoDust, ConstellationLayout.Default, shapeSeed, shape);
        return NebulaRecipeDerivation.DeriveRegion(recipe);
    }

    /// <summary>
    /// Every sector field is a constant, so two recipes built here differ only in their nebula; the
    /// bake-key assertions below depend on this.
    /// </summary>
    private static SectorVisualRecipe Recipe(NebulaComponent nebula) => ReferenceSkyRecipeFactory.Create(
        1, 2, 1, 1,
        "sky-animation-v1", 0.75, 5778.0, 1.1,
        "radiance-v1", "composition-v1",
        "reflection-mist",
        SmoothBackgroundLayerKind.Nebula, BackgroundModifierKind.StellarWind, BackgroundLandmarkKind.Cultural,
        "LicenseRef-ALRALOR", "Assets/StreamingAssets/ThirdPartyNotices/ALRALOR.txt",
        "visual-data", 1, "catalog-a",
        nebula: nebula);

    /// <summary>
    /// The seed argument becomes the component's shape seed, and Shape is set through the
    /// initializer, so null gives a component with no shape.
    /// </summary>
    private static NebulaComponent Nebula(ulong? seed = null, NebulaShape? shape = null) =>
        new(NebulaDna.IonizationFront, 1, "IndigoDust", "sky-nebula-lookdev-v2-cs-5", seed) { Shape = shape };

    [Test]
    public void NoShapeSeedNoShape_DerivesExactlyAsBefore()
    {
        // Both DNA kinds are checked, so the equality must hold for each of them, not just one.
        foreach (NebulaDna dna in new[] { NebulaDna.IonizationFront, NebulaDna.ShockVeil })
        {
            NebulaRegion baseline = Region(dna);                  // seedless, no shape
            NebulaRegion explicitSame = Region(dna, 202UL);        // the region seed given explicitly, no shape
            // The DNA name is the failure message, so a failing run says which kind broke.
            Assert.That(explicitSame.Axis, Is.EqualTo(baseline.Axis), dna.ToString());
            Assert.That(explicitSame.NoiseSeed, Is.EqualTo(baseline.NoiseSeed));
            Assert.That(explicitSame.Palette.Anchors, Is.EqualTo(baseline.Palette.Anchors));
        }
    }

    [Test]
    public void ShapeSeed_ChangesTheNebula_NotTheConstellations()
    {
        // Both regions share region seed 202, which is why their constellation directions are
        // expected to match even though the axis and noise seed differ.
        NebulaRegion baseline = Region(NebulaDna.ShockVeil);        // seedless, no shape
        NebulaRegion shaped = Region(NebulaDna.IonizationFront, 311UL);

        Assert.That(shaped.Axis, Is.Not.EqualTo(baseline.Axis));
        Assert.That(shaped.NoiseSeed, Is.Not.EqualTo(baseline.NoiseSeed));

        // ── constellations follow the region seed, not the shape's ──
        var withoutShape = ConstellationGenerator.Generate(baseline, ConstellationLayout.Default);
        Assert.That(
            ConstellationGenerator.Generate(shaped, ConstellationLayout.Default).Select(s => s.Direction),
            Is.EqualTo(withoutShape.Select(s => s.Direction)),
            "constellations follow the region seed");
    }

    [Test]
    public void Shape_PlacesAndScalesTheNebula_KeepingTheRestOfTheSeed()
    {
        // The baseline has the same shape seed but no shape, so comparing palette and front
        // amplitude isolates what the shape alone changes.
        NebulaRegion baseline = Region(NebulaDna.IonizationFront, 311UL);
        NebulaRegion shaped = Region(NebulaDna.IonizationFront, 311UL,
            new NebulaShape { AzimuthDegrees = 100.0, ElevationDegrees = -10.0, Distance = 2.2, EdgeAngleDegrees = 0.0 });

        // WHERE: azimuth/elevation, BOTH signs (-10°).
        Assert.That(Math.Atan2(shaped.Axis.X, shaped.Axis.Z) * 180 / Math.PI, Is.EqualTo(100).Within(1e-9));
        // Atan2(X, Z) measures azimuth from +Z toward +X. Reading elevation as Asin(Y) only works
        // if Axis is unit length, so an exact -10 also checks the axis length.
        Assert.That(Math.Asin(shaped.Axis.Y) * 180 / Math.PI, Is.EqualTo(-10).Within(1e-9));

        // DISTANCE: the shape moves the centre out to the given distance.
        Assert.That(shaped.Center.Norm(), Is.EqualTo(2.2).Within(1e-12));

        // EDGE ANGLE: at 0° the front's normal lines up with the camera's second basis vector;
        // at 90° the edge turns vertical.
        SkyVec3 up = NebulaRecipeDerivation.Camera(shaped, 0, 0).Item2;
        // A dot product above 0.97 puts the normal within about 14° of the camera's second basis
        // vector.
        Assert.That(shaped.Front!.Normal.Dot(up), Is.GreaterThan(0.97));
        NebulaRegion vertical = Region(NebulaDna.IonizationFront, 311UL, new NebulaShape { AzimuthDegrees = 100.0, EdgeAngleDegrees = 90.0 });
        // An absolute dot below 0.2 means roughly 78° to 90° from that same vector. Only azimuth
        // and edge angle are set here.
        Assert.That(Math.Abs(vertical.Front!.Normal.Dot(up)), Is.LessThan(0.2), "90° — vertical edge");

        // ── everything else is the SEED's: colour jitter, edge relief ──
        Assert.That(shaped.Palette.Anchors, Is.EqualTo(baseline.Palette.Anchors),   "colour jitter is untouched");
        // Front is dereferenced on the baseline too, so both regions must derive a front.
        Assert.That(shaped.Front.Amplitude, Is.EqualTo(baseline.Front!.Amplitude),  "edge relief still from the seed");

        // The veil's filament sheets turn with the edge angle.
        NebulaRegion veil90 = Region(NebulaDna.ShockVeil, 104UL, new NebulaShape { EdgeAngleDegrees = 90.0 });
        // Only the edge angle differs between the two veils; every other shape field is null.
        NebulaRegion veil0  = Region(NebulaDna.ShockVeil, 104UL, new NebulaShape { EdgeAngleDegrees = 0.0 });
        Assert.That(veil90.Sheets[0].LongAxis, Is.Not.EqualTo(veil0.Sheets[0].LongAxis),
            "veil filaments turn with the edge angle");
    }

    [Test]
    public void Validator_RejectsShapeOutOfRange()
    {
        // A valid shape at Distance 2.0 passes first, so the failures below come from the bad
        // fields and not from the rest of the recipe.
        Assert.That(SectorVisualRecipeValidator.Validate(Recipe(Nebula(5UL, new NebulaShape { Distance = 2.0 }))).IsValid, Is.True);
        // Each bad shape breaks exactly one field. The test requires InvalidNebula to be among the
        // error codes, not to be the only one.
        foreach (var bad in new[]
                 {
                     new NebulaShape { Distance = 0.5 },                  // too close
                     new NebulaShape { Distance = 3.5 },                  // too far
                     new NebulaShape { ElevationDegrees = 80.0 },         // elevation out of range
                     new NebulaShape { AzimuthDegrees = 200.0 },          // azimuth out of range
                     new NebulaShape { EdgeAngleDegrees = double.NaN },   // not finite
                 })
            Assert.That(SectorVisualRecipeValidator.Validate(Recipe(Nebula(5UL, bad))).Errors.Select(e => e.Code),
                Does.Contain(SkyValidationCodes.InvalidNebula));
    }

    [Test]
    public void Codec_RoundTripsShapeSeedAndShape_AndTheBakeKeySeesThem()
    {
        // The bake key is the smooth-background input hash in its string form.
        static string Key(SectorVisualRecipe r) => SkyGenerationInput.Create(r).SmoothBackgroundInputHash.Value;
        var shaped = Recipe(Nebula(311UL, new NebulaShape { AzimuthDegrees = 165.0, Distance = 2.2 }));
        SectorVisualRecipe back = SectorVisualRecipeBinaryCodec.Deserialize(SectorVisualRecipeBinaryCodec.Serialize(shaped));
        Assert.That(back.Nebula!.ShapeSeed, Is.EqualTo(311UL));
        Assert.That(back.Nebula.Shape!.AzimuthDegrees, Is.EqualTo(165));
        // An unset elevation comes back as null rather than 0, so the codec keeps "not given"
        // distinct from zero.
        Assert.That(back.Nebula.Shape.ElevationDegrees, Is.Null);
        Assert.That(back.Nebula.Shape.Distance, Is.EqualTo(2.2));
        // Serializing the decoded recipe again must give identical bytes.
        Assert.That(SectorVisualRecipeBinaryCodec.Serialize(back), Is.EqualTo(SectorVisualRecipeBinaryCodec.Serialize(shaped)));

        // These two recipes differ only in shape seed, 311 against 312.
        Assert.That(Key(Recipe(Nebula(311UL))), Is.Not.EqualTo(Key(Recipe(Nebula(312UL)))), "shape seed is in the bake key");
        // A one-degree azimuth change, 165 to 166, must already change the key.
        Assert.That(Key(shaped), Is.Not.EqualTo(Key(Recipe(Nebula(311UL, new NebulaShape { AzimuthDegrees = 166.0, Distance = 2.2 })))),
            "composition is in the bake key");
    }
}
