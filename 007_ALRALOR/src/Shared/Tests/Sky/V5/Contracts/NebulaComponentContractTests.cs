/*
 * Tests how the sky recipe contract handles its nebula component and constellation layout. Recipes
 * come from the reference factory, either pass through the binary codec and back or go to the
 * validator, and the tests check the restored fields, the reported error codes, or the identity
 * hashes built by SkyGenerationInput. The byte-level tests rely on the codec's layout: one
 * compares a version-1 encoding with a version-2 one, and another finds the family name in the
 * output and patches the DNA byte just before it.
 */
using System;
using System.Linq;
using NUnit.Framework;
using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Identity;
using ALRALOR.Shared.Sky.V5.Serialization;

namespace ALRALOR.Shared.Tests.Sky.V5.Contracts;

/// <summary>
/// Sky-nebula-lookdev-v2 §5.2, §5.3, §5.9. Covers codec round trips, validation, the palette catalog and
/// the identity hashes for the nebula component and the constellation layout. A nebula never reaches the
/// star input.
/// </summary>
[TestFixture]
public sealed class NebulaComponentContractTests
{
    /// <summary>
    /// Builds a nebula that passes validation when every argument is left at its default, as the
    /// last assertion of the palette-and-generator test shows; each test overrides one argument to
    /// break one rule.
    /// </summary>
    private static NebulaComponent Nebula(
        NebulaDna dna = NebulaDna.IonizationFront,
        int palette = NebulaPaletteCatalog.Current,
        string family = "PetrolNight",
        string generator = SkyNebulaVersions.Generator) => new(dna, palette, family, generator);

    /// <summary>
    /// Leaves constellations null unless given, so the nebula tests also cover a version-2 recipe
    /// with no layout.
    /// </summary>
    private static SectorVisualRecipe WithNebula(NebulaComponent? nebula, ConstellationLayout? constellations = null) =>
        // Sky-nebula-lookdev-v2-cs-5 §3.4: a recipe with a nebula is version 2.
        ReferenceSkyRecipeFactory.Create(componentVersion: 2, nebula: nebula, constellations: constellations);

    [Test]
    public void Codec_RoundTripsNebulaComponent()
    {
        var recipe = WithNebula(Nebula());
        var bytes = SectorVisualRecipeBinaryCodec.Serialize(recipe);

        var restored = SectorVisualRecipeBinaryCodec.Deserialize(bytes);

        // A restored recipe is expected to carry SkyContractVersions.Components as its version.
        Assert.That(restored.ComponentVersion, Is.EqualTo(SkyContractVersions.Components));
        Assert.That(restored.Nebula, Is.Not.Null);
        Assert.That(restored.Nebula!.Dna, Is.EqualTo(NebulaDna.IonizationFront));
        Assert.That(restored.Nebula.PaletteCatalogVersion, Is.EqualTo(NebulaPaletteCatalog.Current));
        Assert.That(restored.Nebula.FamilyId, Is.EqualTo("PetrolNight"));
        Assert.That(restored.Nebula.GeneratorVersion, Is.EqualTo(SkyNebulaVersions.Generator));
        Assert.That(restored.RegionSeed, Is.EqualTo(recipe.RegionSeed));
        Assert.That(restored.SectorSeed, Is.EqualTo(recipe.SectorSeed));
        // Serializing the restored recipe again must give exactly the same bytes, so the encoding
        // has one canonical form.
        Assert.That(SectorVisualRecipeBinaryCodec.Serialize(restored), Is.EqualTo(bytes));
    }

    [Test]
    public void Codec_Version2WithoutNebula_RoundTripsAsAbsent()
    {
        // A version-2 recipe with no nebula must come back with Nebula null, not as a
        // default-filled component.
        var bytes = SectorVisualRecipeBinaryCodec.Serialize(WithNebula(null));

        Assert.That(SectorVisualRecipeBinaryCodec.Deserialize(bytes).Nebula, Is.Null);
    }

    [Test]
    public void Version1Recipe_KeepsPreviousBytesAndRejectsNebula()
    {
        var version1Recipe = ReferenceSkyRecipeFactory.Create(componentVersion: 1, nebula: null);

        var version2Recipe = WithNebula(null);
        var version1Bytes = SectorVisualRecipeBinaryCodec.Serialize(version1Recipe);
        var version2Bytes = SectorVisualRecipeBinaryCodec.Serialize(version2Recipe);

        // Even with no nebula, the version-2 encoding is exactly seven bytes longer than the
        // version-1 one.
        Assert.That(version2Bytes.Length, Is.EqualTo(version1Bytes.Length + 3 + 4));
        // The first eight bytes are left out of the comparison; after them the whole version-1
        // encoding must match the start of the version-2 remainder, so the extra bytes come after
        // the shared content.
        Assert.That(version2Bytes.Skip(8).Take(version1Bytes.Length - 8), Is.EqualTo(version1Bytes.Skip(8)));

        // A nebula is only allowed from version 2, so a version-1 recipe that has one is reported
        // as InvalidNebula.
        var invalid = SectorVisualRecipeValidator.Validate(
            ReferenceSkyRecipeFactory.Create(componentVersion: 1, nebula: Nebula()));

        Assert.That(invalid.Errors.Select(e => e.Code), Does.Contain(SkyValidationCodes.InvalidNebula));
    }

    [TestCase((byte)0, TestName = "Validator_RejectsNebulaDna0")]
    [TestCase((byte)7, TestName = "Validator_RejectsNebulaDna7")]
    [TestCase((byte)255, TestName = "Validator_RejectsNebulaDna255")]
    public void Validator_RejectsUnknownDna(byte dna)
    {
        // Casts the raw byte to the enum so values outside the defined members can reach the
        // validator.
        var recipe = WithNebula(Nebula((NebulaDna)dna));

        var result = SectorVisualRecipeValidator.Validate(recipe);

        Assert.That(result.Errors.Select(e => e.Code), Does.Contain(SkyValidationCodes.UnknownNebulaDna));
    }

    /// <summary>
    /// "indigodust" differs from the catalog's "IndigoDust" only in case, so family names must
    /// match case-sensitively; the empty string is rejected too.
    /// </summary>
    [TestCase("CrimsonDust")]
    [TestCase("indigodust")]
    [TestCase("")]
    public void Validator_RejectsUnknownFamily(string family)
    {
        var recipe = WithNebula(Nebula(family: family));

        var result = SectorVisualRecipeValidator.Validate(recipe);

        Assert.That(result.Errors.Select(e => e.Code), Does.Contain(SkyValidationCodes.UnknownNebulaFamily));
    }

    [Test]
    public void Validator_RejectsUnknownPaletteCatalogVersionAndEmptyGenerator()
    {
        // Catalog version 3 is not known, as the catalog test further down confirms.
        var unknownCatalog = WithNebula(Nebula(palette: 3));
        // A generator made only of whitespace counts as empty and is reported under the general
        // InvalidNebula code, not a code of its own.
        var emptyGenerator = WithNebula(Nebula(generator: " "));

        var resultCatalog = SectorVisualRecipeValidator.Validate(unknownCatalog);
        var resultGenerator = SectorVisualRecipeValidator.Validate(emptyGenerator);

        Assert.That(
            resultCatalog.Errors.Select(e => e.Code),
            Does.Contain(SkyValidationCodes.UnknownNebulaPaletteVersion));
        Assert.That(
            resultGenerator.Errors.Select(e => e.Code),
            Does.Contain(SkyValidationCodes.InvalidNebula));
        Assert.That(
            SectorVisualRecipeValidator.Validate(WithNebula(Nebula())).IsValid,
            Is.True);
    }

    [Test]
    public void Codec_RejectsUnknownDnaByteWithoutSilentMigration()
    {
        var bytes = SectorVisualRecipeBinaryCodec.Serialize(WithNebula(Nebula(family: "IndigoDust")));
        var familyName = System.Text.Encoding.UTF8.GetBytes("IndigoDust");
        var familyIndex = -1;
        // Scans backward from the last offset where the name still fits and stops at the first
        // hit, so it finds the last place the name appears.
        for (var i = bytes.Length - familyName.Length; i >= 0 && familyIndex < 0; i--)
        {
            if (bytes.AsSpan(i, familyName.Length).SequenceEqual(familyName))
            {
                familyIndex = i;
            }
        }

        // The DNA byte is taken to sit nine bytes before the family name; the next assertion
        // checks this by expecting the original value before the byte is changed.
        var dnaOffset = familyIndex - 4 - 4 - 1;
        Assert.That(bytes[dnaOffset], Is.EqualTo((byte)NebulaDna.IonizationFront));
        // Seven is also one of the values the validator rejects, so the codec has to throw
        // UnknownNebulaDna itself rather than map the byte to some other DNA.
        bytes[dnaOffset] = 7;

        var error = Assert.Throws<SkySerializationException>(() => SectorVisualRecipeBinaryCodec.Deserialize(bytes));
        Assert.That(error!.Code, Is.EqualTo(SkyValidationCodes.UnknownNebulaDna));
    }

    [Test]
    public void Nebula_IsPartOfBackgroundInputNotOfStarInput()
    {
        // §5.9: a nebula change changes the background input, never the star catalog input.
        var withIndigo = SkyGenerationInput.Create(WithNebula(Nebula(family: "IndigoDust")));
        var withPetrol = SkyGenerationInput.Create(WithNebula(Nebula(family: "PetrolNight")));
        // Differs from withIndigo only in its DNA, while withPetrol differs only in its family.
        var withShockVeil = SkyGenerationInput.Create(WithNebula(Nebula(NebulaDna.ShockVeil, family: "IndigoDust")));

        Assert.That(withPetrol.SmoothBackgroundInputHash, Is.Not.EqualTo(withIndigo.SmoothBackgroundInputHash));
        Assert.That(withShockVeil.SmoothBackgroundInputHash, Is.Not.EqualTo(withIndigo.SmoothBackgroundInputHash));
        Assert.That(withPetrol.SectorVisualRecipeHash, Is.Not.EqualTo(withIndigo.SectorVisualRecipeHash));
        // A change of family leaves the star catalog hash unchanged while the background and
        // recipe hashes change.
        Assert.That(withPetrol.StarCatalogInputHash, Is.EqualTo(withIndigo.StarCatalogInputHash));
    }

    [Test]
    public void BakeKey_FaceSizeTakesPartInIdentity()
    {
        // Sky-nebula-lookdev-v2-cs-5 §5.9.
        var input = SkyGenerationInput.Create(WithNebula(Nebula()));
        // BakeKey compares by value: equal arguments give equal keys, and the face size alone (512
        // against 2048) is enough to make them differ.
        var k512 = new BakeKey(
            input.SmoothBackgroundInputHash,
            SkyNebulaVersions.Generator,
            SkyOutputProfile.StandaloneHdr,
            "env",
            512);

        Assert.That(
            new BakeKey(input.SmoothBackgroundInputHash, SkyNebulaVersions.Generator, SkyOutputProfile.StandaloneHdr, "env", 512), Is.EqualTo(k512));
        Assert.That(
            new BakeKey(input.SmoothBackgroundInputHash, SkyNebulaVersions.Generator, SkyOutputProfile.StandaloneHdr, "env", 2048), Is.Not.EqualTo(k512));
        // Two keys built without a face size still compare equal, so the constructor's default
        // value is applied the same way each time.
        Assert.That(
            new BakeKey(input.SmoothBackgroundInputHash, "g", SkyOutputProfile.BakeMasterHdr, "env"), Is.EqualTo(
            new BakeKey(input.SmoothBackgroundInputHash, "g", SkyOutputProfile.BakeMasterHdr, "env")));
    }

    [Test]
    public void Codec_RoundTripsConstellationLayout_AndItKeysTheBackground()
    {
        // Uses integer arguments for some spacing values; the round-trip assertion expects them
        // back as the doubles 3.0 and 12.0.
        var layout = new ConstellationLayout(
            groupCount: 30,
            minStars: 5,
            maxStars: 8,
            magnitudeLimit: 4.5,
            minSpacingDegrees: 3,
            maxSpacingDegrees: 5.5,
            minGroupSeparationDegrees: 12,
            figures: ConstellationFigures.Chain | ConstellationFigures.Dipper);
        var recipe = ReferenceSkyRecipeFactory.Create(componentVersion: 2, nebula: Nebula(), constellations: layout);

        var bytes = SectorVisualRecipeBinaryCodec.Serialize(recipe);
        var restored = SectorVisualRecipeBinaryCodec.Deserialize(bytes).Constellations;

        Assert.That(restored, Is.Not.Null);
        // Comparing tuples checks every layout field and the combined figure flags in a single
        // assertion.
        Assert.That(
            (restored!.GroupCount, restored.MinStars, restored.MaxStars, restored.MagnitudeLimit, restored.MinSpacingDegrees, restored.MaxSpacingDegrees, restored.MinGroupSeparationDegrees, restored.Figures),
            Is.EqualTo((30, 5, 8, 4.5, 3.0, 5.5, 12.0, ConstellationFigures.Chain | ConstellationFigures.Dipper)));
        Assert.That(SectorVisualRecipeBinaryCodec.Serialize(SectorVisualRecipeBinaryCodec.Deserialize(bytes)), Is.EqualTo(bytes));

        // §3.6: a constellation change rewrites the background input.
        var without = WithNebula(Nebula());
        // The two recipes differ only in the layout, so the background hash must reflect it.
        Assert.That(
            SkyGenerationInput.Create(recipe).SmoothBackgroundInputHash,
            Is.Not.EqualTo(SkyGenerationInput.Create(without).SmoothBackgroundInputHash));
    }

    /// <summary>
    /// Each case changes one value from the baseline of 46 groups, 4 to 9 stars, limit 5.0 and all
    /// figures: zero groups, a minimum of 2 stars, a minimum above the maximum, a limit of 12.0, no
    /// figures, or a figure bit outside the defined flags.
    /// </summary>
    [TestCase(0, 4, 9, 5.0, ConstellationFigures.All, TestName = "Validator_RejectsLayout_NoGroups")]
    [TestCase(46, 2, 9, 5.0, ConstellationFigures.All, TestName = "Validator_RejectsLayout_TooFewStars")]
    [TestCase(46, 9, 4, 5.0, ConstellationFigures.All, TestName = "Validator_RejectsLayout_MinAboveMax")]
    [TestCase(46, 4, 9, 12.0, ConstellationFigures.All, TestName = "Validator_RejectsLayout_FaintLimit")]
    [TestCase(46, 4, 9, 5.0, ConstellationFigures.None, TestName = "Validator_RejectsLayout_NoFigures")]
    [TestCase(46, 4, 9, 5.0, (ConstellationFigures)0b1000000, TestName = "Validator_RejectsLayout_UnknownFigure")]
    public void Validator_RejectsInvalidConstellationLayout(
        int groups, int min, int max, double limit, ConstellationFigures figures)
    {
        // Spacing and separation stay fixed at valid values so only the case's own value can cause
        // the error.
        var recipe = WithNebula(Nebula(), new ConstellationLayout(
                groups, min, max, limit, minSpacingDegrees: 2.5, maxSpacingDegrees: 6.0, minGroupSeparationDegrees: 14.0, figures: figures));

        var result = SectorVisualRecipeValidator.Validate(recipe);

        Assert.That(result.Errors.Select(e => e.Code), Does.Contain(SkyValidationCodes.InvalidConstellations));
    }

    [Test]
    public void Version1Recipe_RejectsConstellations()
    {
        // Sky-nebula-lookdev-v2-cs-5 §8.2: constellations exist only from version 2.
        var recipe = ReferenceSkyRecipeFactory.Create(constellations: ConstellationLayout.Default);

        // The layout is reported under InvalidConstellations because constellations exist only
        // from version 2.
        var result = SectorVisualRecipeValidator.Validate(recipe);

        Assert.That(result.Errors.Select(e => e.Code), Does.Contain(SkyValidationCodes.InvalidConstellations));
    }

    [Test]
    public void PaletteCatalog_Version1IsFrozen()
    {
        // The current catalog must list exactly these two families in this order; adding, renaming
        // or reordering one fails the test.
        Assert.That(NebulaPaletteCatalog.Families(NebulaPaletteCatalog.Current).Select(f => f.Name).ToArray(), Is.EqualTo(new[] { "IndigoDust", "PetrolNight" }));
        Assert.That(NebulaPaletteCatalog.IsKnownVersion(3), Is.False);
        // Looking up an unknown family through Get throws instead of returning a validation code.
        Assert.Throws<ArgumentOutOfRangeException>(() => NebulaPaletteCatalog.Get(NebulaPaletteCatalog.Current, "CrimsonDust"));
    }
}
