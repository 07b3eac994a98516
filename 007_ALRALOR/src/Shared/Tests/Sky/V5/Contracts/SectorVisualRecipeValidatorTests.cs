/*
 * Checks that SectorVisualRecipeValidator.Validate accepts the reference recipe from
 * ReferenceSkyRecipeFactory.Create and rejects recipes built by overriding the factory's named
 * arguments. Each rejection test builds its own recipe, validates it, and looks for expected codes
 * in result.Errors rather than checking IsValid, so extra errors do not fail it. The last test
 * reads SectorVisualRecipe's public properties by reflection to keep forbidden names and types off
 * the recipe contract. No state is shared between tests.
 */
namespace ALRALOR.Shared.Tests.Sky.V5.Contracts;

using System;
using System.Linq;
using System.Reflection;
using NUnit.Framework;
using ALRALOR.Shared.Sky.V5.Contracts;

[TestFixture]
public sealed class SectorVisualRecipeValidatorTests
{
    [Test]
    public void CompleteReferenceRecipe_ExpressesAllStageTwoWorldData()
    {
        var recipe = ReferenceSkyRecipeFactory.Create();
        var result = SectorVisualRecipeValidator.Validate(recipe);

        // The failure message joins every reported error with "; ", so a broken reference recipe
        // shows all its problems at once.
        Assert.That(
            result.IsValid,
            Is.True,
            string.Join("; ", result.Errors));
        // The exact counts below (two bright stars, one constellation edge) are tied to the
        // factory's reference data, so changing that data means updating these asserts.
        Assert.That(recipe.FaintStars.PopulationCount, Is.GreaterThan(0));
        Assert.That(recipe.BrightStars.Stars, Has.Count.EqualTo(2));
        Assert.That(recipe.BrightStars.Constellations.Edges, Has.Count.EqualTo(1));
        Assert.That(
            recipe.CelestialObjects.Any(value =>
                value.Archetype == CelestialArchetype.MainSequenceStar),
            Is.True);
        // A null Planet makes the lifted comparison null > 0, which is false, so objects without a
        // planet never satisfy this check.
        Assert.That(
            recipe.CelestialObjects.Any(value => value.Planet?.Rings.Count > 0),
            Is.True);
        Assert.That(
            recipe.CelestialObjects.Any(value => value.Moon is not null),
            Is.True);
        Assert.That(recipe.BackgroundLandmarks, Is.Not.Empty);
        Assert.That(recipe.BackgroundModifiers, Is.Not.Empty);
        Assert.That(recipe.Provenance.Sources, Is.Not.Empty);
        Assert.That(recipe.Provenance.Licenses, Is.Not.Empty);
    }

    [Test]
    public void UnknownContractAndAnimationVersions_FailExplicitly()
    {
        var recipe = ReferenceSkyRecipeFactory.Create(
            schemaVersion: 99,
            componentVersion: 99,
            paletteVersion: 99,
            semanticsVersion: 99,
            animationVersion: "unknown-animation");

        var result = SectorVisualRecipeValidator.Validate(recipe);

        // SupersetOf requires all five codes to be present, which means the validator must report
        // every unknown version rather than stopping at the first one.
        Assert.That(
            result.Errors.Select(error => error.Code),
            Is.SupersetOf(new[]
            {
                SkyValidationCodes.UnknownSchemaVersion,
                SkyValidationCodes.UnknownComponentVersion,
                SkyValidationCodes.UnknownPaletteVersion,
                SkyValidationCodes.UnknownSemanticsVersion,
                SkyValidationCodes.UnknownAnimationVersion,
            }));
    }

    /// <summary>
    /// The two cases swap which version string ends in v9, and each expects the code for that
    /// version.
    /// </summary>
    [TestCase("radiance-v9", "composition-v1", SkyValidationCodes.UnknownRadianceVersion)]
    [TestCase("radiance-v1", "composition-v9", SkyValidationCodes.UnknownCompositionVersion)]
    public void UnknownNestedVersions_FailClosed(
        string radianceVersion,
        string compositionVersion,
        string expectedCode)
    {
        var result = SectorVisualRecipeValidator.Validate(
            ReferenceSkyRecipeFactory.Create(
                radianceVersion: radianceVersion,
                compositionVersion: compositionVersion));

        Assert.That(
            result.Errors.Select(error => error.Code),
            Does.Contain(expectedCode));
    }

    [TestCase(0)]
    [TestCase(1)]
    [TestCase(2)]
    public void UnknownClosedRecipeEnums_FailValidation(int enumClass)
    {
        // Casting 99 to each enum compiles even though the value is not a defined member, which
        // lets an out-of-range kind reach the validator.
        const byte unknown = 99;
        // enumClass picks which of the three background enums gets the unknown value, with the
        // discard arm covering case 2. All three cases expect the same InvalidBackground code.
        var recipe = enumClass switch
        {
            0 => ReferenceSkyRecipeFactory.Create(
                backgroundLayerKind: (SmoothBackgroundLayerKind)unknown),
            1 => ReferenceSkyRecipeFactory.Create(
                backgroundModifierKind: (BackgroundModifierKind)unknown),
            _ => ReferenceSkyRecipeFactory.Create(
                backgroundLandmarkKind: (BackgroundLandmarkKind)unknown),
        };

        var result = SectorVisualRecipeValidator.Validate(recipe);

        Assert.That(
            result.Errors.Select(error => error.Code),
            Does.Contain(SkyValidationCodes.InvalidBackground));
    }

    [Test]
    public void DuplicateBackgroundModifierIds_FailValidation()
    {
        // The two modifiers share only their id. Kind, direction and numbers all differ, so the id
        // collision alone must produce InvalidBackground.
        var duplicateModifiers = new[]
        {
            new BackgroundModifier(
                "modifier:duplicate",
                BackgroundModifierKind.StellarWind,
                new SkyDirection(0d, 1d, 0d),
                0.5,
                0.2),
            new BackgroundModifier(
                "modifier:duplicate",
                BackgroundModifierKind.DustVoid,
                new SkyDirection(1d, 0d, 0d),
                0.75,
                -0.1),
        };

        var result = SectorVisualRecipeValidator.Validate(
            ReferenceSkyRecipeFactory.Create(backgroundModifiers: duplicateModifiers));

        Assert.That(
            result.Errors.Select(error => error.Code),
            Does.Contain(SkyValidationCodes.InvalidBackground));
    }

    [Test]
    public void DuplicateBackgroundLandmarkIds_FailValidation()
    {
        // As with the modifiers, only the id matches here; kind, direction, value and source id
        // differ between the two landmarks.
        var duplicateLandmarks = new[]
        {
            new BackgroundLandmark(
                "landmark:duplicate",
                BackgroundLandmarkKind.Cultural,
                new SkyDirection(0d, -1d, 0d),
                20,
                "source:u2-world-composer"),
            new BackgroundLandmark(
                "landmark:duplicate",
                BackgroundLandmarkKind.Navigation,
                new SkyDirection(1d, 0d, 0d),
                30,
                "source:sky-v4-accepted-visual"),
        };

        var result = SectorVisualRecipeValidator.Validate(
            ReferenceSkyRecipeFactory.Create(backgroundLandmarks: duplicateLandmarks));

        Assert.That(
            result.Errors.Select(error => error.Code),
            Does.Contain(SkyValidationCodes.InvalidBackground));
    }

    /// <summary>
    /// Each case blanks exactly one of the three license fields, first as an empty string and then
    /// as a single space, so whitespace-only values must count as missing.
    /// </summary>
    [TestCase("", "Assets/StreamingAssets/ThirdPartyNotices/ALRALOR.txt", "visual-data")]
    [TestCase(" ", "Assets/StreamingAssets/ThirdPartyNotices/ALRALOR.txt", "visual-data")]
    [TestCase("LicenseRef-ALRALOR", "", "visual-data")]
    [TestCase("LicenseRef-ALRALOR", " ", "visual-data")]
    [TestCase("LicenseRef-ALRALOR", "Assets/StreamingAssets/ThirdPartyNotices/ALRALOR.txt", "")]
    [TestCase("LicenseRef-ALRALOR", "Assets/StreamingAssets/ThirdPartyNotices/ALRALOR.txt", " ")]
    public void IncompleteLicenseFields_FailRecipeValidation(
        string licenseId,
        string noticePath,
        string usage)
    {
        var result = SectorVisualRecipeValidator.Validate(
            ReferenceSkyRecipeFactory.Create(
                licenseId: licenseId,
                licenseNoticePath: noticePath,
                licenseUsage: usage));

        Assert.That(
            result.Errors.Select(error => error.Code),
            Does.Contain(SkyValidationCodes.InvalidProvenance));
    }

    [Test]
    public void NonFiniteEmissionOrComposition_FailsBeforeCanonicalSerialization()
    {
        // Two invalid values go into one recipe, and both codes are asserted below, so validation
        // must keep collecting errors past the celestial-object failure.
        var result = SectorVisualRecipeValidator.Validate(
            ReferenceSkyRecipeFactory.Create(
                mainCelestialTemperatureKelvin: double.NaN,
                compositionExposure: double.PositiveInfinity));

        Assert.That(
            result.Errors.Select(error => error.Code),
            Does.Contain(SkyValidationCodes.InvalidCelestialObject));
        Assert.That(
            result.Errors.Select(error => error.Code),
            Does.Contain(SkyValidationCodes.InvalidComposition));
    }

    [Test]
    public void RecipeContract_HasNoQualityObserverOrRuntimeResourceSurface()
    {
        var forbiddenFragments = new[]
        {
            "Quality",
            "Observer",
            "Velocity",
            "Camera",
            "Texture",
            "Material",
            "GameObject",
            "RenderTexture",
            "Cdn",
            "Auth",
            "GalaxyCoordinate",
        };
        // GetProperties() with no arguments returns only public properties, both instance and
        // static, so non-public members are not checked.
        var publicProperties = typeof(SectorVisualRecipe).GetProperties();

        foreach (var fragment in forbiddenFragments)
        {
            // Each fragment is matched case-insensitively against both the property name and the
            // full name of its type. For example, a property typed as a class whose full name
            // contains "Camera" fails even if the property name itself is harmless.
            Assert.That(
                publicProperties.Any(property =>
                    property.Name.Contains(fragment, StringComparison.OrdinalIgnoreCase)
                    || property.PropertyType.FullName!.Contains(fragment, StringComparison.OrdinalIgnoreCase)),
                Is.False,
                $"SectorVisualRecipe leaked forbidden surface fragment '{fragment}'.");
        }
    }
}
